// Stands in for Windows' reg.exe (Console Registry Tool), only for what CleanLite runs:
//   reg.exe export "KEY" "FILE" /y
// (SafetyGuard.BackupRegistryKey). It exports KEY of Mono's registry (HKCU and HKLM are
// kept as files under Mono) with all its subkeys to FILE in the format Windows writes:
// UTF-16LE with BOM, CRLF, "Windows Registry Editor Version 5.00", one [key] block per key.
// KEY starts with HKCU, HKLM, HKCR, HKU or their long names (HKEY_CURRENT_USER, ...).
// Exit code 0 on success, 1 on a missing key or bad arguments (message on stderr).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace CleanLiteStubs
{
    public static class Reg
    {
        public static int Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            // Only export is handled. Query, add, delete, import and the other reg.exe operations
            // all fail here with the syntax error.
            if (args.Length < 3 || !args[0].Equals("export", StringComparison.OrdinalIgnoreCase))
            {
                return Fail("错误: 无效语法。\n键入 \"REG EXPORT /?\" 了解用法。");
            }
            bool overwrite = false;
            // Only /y is accepted after the file name. The real tool also takes /reg:32 and
            // /reg:64, which are syntax errors here.
            for (int i = 3; i < args.Length; i++)
            {
                if (args[i].Equals("/y", StringComparison.OrdinalIgnoreCase)) overwrite = true;
                else return Fail("错误: 无效语法。\n键入 \"REG EXPORT /?\" 了解用法。");
            }

            string keyPath = args[1].Trim('\\');
            string hiveName = keyPath;
            string subPath = string.Empty;
            int slash = keyPath.IndexOf('\\');
            if (slash >= 0)
            {
                hiveName = keyPath.Substring(0, slash);
                subPath = keyPath.Substring(slash + 1).Trim('\\');
            }
            string longHive;
            RegistryKey hive = ResolveHive(hiveName, out longHive);
            if (hive == null) return Fail("错误: 无效项名。\n键入 \"REG EXPORT /?\" 了解用法。");

            RegistryKey key = subPath.Length == 0 ? hive : hive.OpenSubKey(subPath);
            if (key == null) return Fail("错误: 系统找不到指定的注册表项或值。");

            string file = args[2];
            // Without /y an existing file fails at once, where reg.exe asks whether to overwrite
            // it.
            if (File.Exists(file) && !overwrite) return Fail("错误: 文件已存在。请用 /y 覆盖。");

            StringBuilder sb = new StringBuilder();
            sb.Append("Windows Registry Editor Version 5.00\r\n\r\n");
            WriteKey(sb, key, subPath.Length == 0 ? longHive : longHive + "\\" + subPath);
            try
            {
                File.WriteAllText(file, sb.ToString(), new UnicodeEncoding(false, true));
            }
            catch (Exception ex)
            {
                return Fail("错误: " + ex.Message);
            }
            Console.WriteLine("操作成功完成。");
            return 0;
        }

        private static int Fail(string message)
        {
            Console.Error.WriteLine(message);
            return 1;
        }

        private static RegistryKey ResolveHive(string name, out string longName)
        {
            switch (name.ToUpperInvariant())
            {
                case "HKCU":
                case "HKEY_CURRENT_USER":
                    longName = "HKEY_CURRENT_USER";
                    return Registry.CurrentUser;
                case "HKLM":
                case "HKEY_LOCAL_MACHINE":
                    longName = "HKEY_LOCAL_MACHINE";
                    return Registry.LocalMachine;
                case "HKCR":
                case "HKEY_CLASSES_ROOT":
                    longName = "HKEY_CLASSES_ROOT";
                    return Registry.ClassesRoot;
                case "HKU":
                case "HKEY_USERS":
                    longName = "HKEY_USERS";
                    return Registry.Users;
            }
            longName = null;
            return null;
        }

        /// <summary>One [key] block, its values, a blank line, then its subkeys in name order.</summary>
        private static void WriteKey(StringBuilder sb, RegistryKey key, string fullName)
        {
            sb.Append('[').Append(fullName).Append("]\r\n");
            foreach (string name in key.GetValueNames())
            {
                string head = name.Length == 0 ? "@=" : "\"" + Escape(name) + "\"=";
                RegistryValueKind kind = key.GetValueKind(name);
                object value = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                switch (kind)
                {
                    case RegistryValueKind.String:
                        sb.Append(head).Append('"').Append(Escape((string)value)).Append("\"\r\n");
                        break;
                    case RegistryValueKind.DWord:
                        sb.Append(head).Append("dword:").Append(unchecked((uint)Convert.ToInt32(value)).ToString("x8")).Append("\r\n");
                        break;
                    case RegistryValueKind.QWord:
                        AppendHex(sb, head + "hex(b):", BitConverter.GetBytes(Convert.ToInt64(value)));
                        break;
                    case RegistryValueKind.ExpandString:
                        AppendHex(sb, head + "hex(2):", Encoding.Unicode.GetBytes((string)value + "\0"));
                        break;
                    case RegistryValueKind.MultiString:
                        AppendHex(sb, head + "hex(7):", Encoding.Unicode.GetBytes(string.Join("\0", (string[])value) + "\0\0"));
                        break;
                    default:
                        // REG_NONE and any other kind fall to plain "hex:" here, where reg.exe
                        // writes "hex(0):" or "hex(N):" with the type number. Data that is not a
                        // byte array exports as no bytes.
                        AppendHex(sb, head + "hex:", value as byte[] ?? new byte[0]);
                        break;
                }
            }
            sb.Append("\r\n");

            string[] subNames = key.GetSubKeyNames();
            Array.Sort(subNames, StringComparer.OrdinalIgnoreCase);
            foreach (string subName in subNames)
            {
                using (RegistryKey sub = key.OpenSubKey(subName))
                {
                    if (sub != null) WriteKey(sb, sub, fullName + "\\" + subName);
                }
            }
        }

        private static string Escape(string s)
        {
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>Comma-separated hex bytes; a line is continued with ",\" and two spaces before it passes 80 columns.</summary>
        private static void AppendHex(StringBuilder sb, string head, byte[] bytes)
        {
            sb.Append(head);
            int column = head.Length;
            for (int i = 0; i < bytes.Length; i++)
            {
                if (i > 0)
                {
                    sb.Append(',');
                    column++;
                    if (column + 2 > 78)
                    {
                        sb.Append("\\\r\n  ");
                        column = 2;
                    }
                }
                sb.Append(bytes[i].ToString("x2"));
                column += 2;
            }
            sb.Append("\r\n");
        }
    }
}
