/*
 * Tests for the startup manager and the rogue detector. They cover Run values in both registry
 * hives with their StartupApproved state, risk ratings of hand-built items, shortcut scanning of
 * hand-written .lnk files on the desktop, and scheduled tasks read through the schtasks.exe that
 * stubs/env provides, whose task list is seeded as files. Each test tags its fixtures with a
 * random GUID fragment and filters results by it, so entries already on the machine don't disturb
 * the assertions. Each also removes what it wrote in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace CleanLite.Tests
{
    /// <summary>
    /// xUnit runs tests in one collection one at a time, so these never overlap with other "Rules"
    /// tests that touch the same registry keys and rule files.
    /// </summary>
    [Collection("Rules")]
    public class StartupRogueTests
    {
        private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private const string ApprovedRun = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";

        /// <summary>
        /// Returns the first byte of the named binary value under StartupApproved\Run, which the
        /// assertions use as the on/off marker; it throws if the key or value is absent.
        /// </summary>
        private static byte ApprovedByte(RegistryKey root, string name)
        {
            using (RegistryKey k = root.OpenSubKey(ApprovedRun)) return ((byte[])k.GetValue(name))[0];
        }

        [Fact]
        public void RunValuesLoadWithTheirStateAndTheSwitchWritesStartupApprovedInTheirHive()
        {
            // An eight-hex-digit random suffix keeps the value name unique, so it can't collide
            // with real Run entries.
            string name = "CLTest" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The quoted path followed by /background checks that the loader strips the quotes and
            // arguments to get TargetFilePath.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey)) k.SetValue(name, "\"/opt/cltest_missing/tray.exe\" /background");
            // A leading 3 must load as disabled; only the first byte is asserted on, the rest is
            // filler.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(ApprovedRun)) k.SetValue(name, new byte[] { 3, 0, 0, 0, 9, 9, 9, 9, 9, 9, 9, 9 }, RegistryValueKind.Binary);
            // The HKLM value gets no StartupApproved entry and must still load as enabled; the "M"
            // suffix keeps the two names apart.
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(RunKey)) k.SetValue(name + "M", "/opt/cltest_missing/agent.exe");
            try
            {
                StartupManagerEngine engine = new StartupManagerEngine();
                List<StartupItem> items = engine.LoadAllStartupItems();
                StartupItem user = items.Single(i => i.Name == name);
                StartupItem machine = items.Single(i => i.Name == name + "M");
                Assert.Equal(StartupSourceType.RegistryHKCU, user.SourceType);
                Assert.Equal("/opt/cltest_missing/tray.exe", user.TargetFilePath);
                Assert.False(user.IsEnabled);
                Assert.Equal(StartupSourceType.RegistryHKLM, machine.SourceType);
                Assert.True(machine.IsEnabled);

                string msg;
                // Enabling must rewrite the first approved byte to 2 in HKCU, the hive the item
                // was loaded from.
                Assert.True(engine.SetStartupItemEnabled(user, true, out msg));
                Assert.Equal(2, ApprovedByte(Registry.CurrentUser, name));
                // Disabling the machine item must write its approved value in HKLM rather than
                // HKCU, with a first byte of 3.
                Assert.True(engine.SetStartupItemEnabled(machine, false, out msg));
                Assert.Equal(3, ApprovedByte(Registry.LocalMachine, name + "M"));
                // Reloading proves the switched states come back from the registry, not just from
                // the item objects.
                items = engine.LoadAllStartupItems();
                Assert.True(items.Single(i => i.Name == name).IsEnabled);
                Assert.False(items.Single(i => i.Name == name + "M").IsEnabled);
            }
            finally
            {
                // DeleteValue with false doesn't throw if the value is already gone; the HKLM
                // approved key may not exist if the test stopped before disabling, so that one is
                // null-checked.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey, true)) k.DeleteValue(name, false);
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(ApprovedRun, true)) k.DeleteValue(name, false);
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(RunKey, true)) k.DeleteValue(name + "M", false);
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(ApprovedRun, true)) if (k != null) k.DeleteValue(name + "M", false);
            }
        }

        [Fact]
        public void StartupItemsAreRatedWithTheShippedRules()
        {
            RogueDetectorEngine rogue = new RogueDetectorEngine();
            string dir = Path.Combine(Path.GetTempPath(), "cltest_" + Guid.NewGuid().ToString("N"));
            string exe = Path.Combine(dir, "tray.exe");
            Directory.CreateDirectory(dir);
            // The two bytes "MZ" make a file that exists but carries no signature, so the item
            // trips both the temp-folder and the no-signature checks.
            File.WriteAllText(exe, "MZ");
            try
            {
                StartupItem inTemp = new StartupItem { Name = "Tray", Command = exe, TargetFilePath = exe };
                StartupItem missing = new StartupItem { Name = "Updater", Command = "/opt/cltest_missing/up.exe", TargetFilePath = "/opt/cltest_missing/up.exe" };
                // The name carries a rule keyword and there is no command at all, so a Rogue
                // rating shows that keyword matching works on the name alone.
                StartupItem keyword = new StartupItem { Name = "2345看图王 自启助手", Command = "" };
                StartupItem plain = new StartupItem { Name = "Plain", Command = "" };
                // EvaluateStartupItem sets RiskLevel and RiskNote on each item in place.
                foreach (StartupItem i in new[] { inTemp, missing, keyword, plain }) rogue.EvaluateStartupItem(i);
                Assert.Equal(RiskLevel.Rogue, inTemp.RiskLevel);
                // The note joins both reasons, temp folder first, with a full-width semicolon.
                Assert.Equal("指向临时目录；无数字签名", inTemp.RiskNote);
                // A target file that doesn't exist rates only Caution, not Rogue.
                Assert.Equal(RiskLevel.Caution, missing.RiskLevel);
                Assert.Equal(RiskLevel.Rogue, keyword.RiskLevel);
                Assert.Equal(RiskLevel.Safe, plain.RiskLevel);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        /// <summary>A minimal MS-SHLLINK file: header, LinkInfo with LocalBasePath, optional arguments.</summary>
        internal static void WriteLnk(string path, string target, string arguments)
        {
            // The target is stored as NUL-terminated ASCII, so this helper can only write ASCII
            // paths.
            byte[] basePath = Encoding.ASCII.GetBytes(target + "\0");
            // head is the LinkInfo header size and volume the volume block size; the base path
            // follows both.
            const int head = 0x1C, volume = 0x11;
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                // The header opens with its own size, 0x4C, and then the GUID.
                w.Write(0x4C);
                w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
                // 0x20 is set only when arguments are given, matching the string appended at the
                // end.
                w.Write(0x02 | 0x80 | (arguments != null ? 0x20 : 0));
                // Zero-fills the rest of the 0x4C-byte header: 4 (size) + 16 (GUID) + 4 (flags) =
                // 24 bytes are already written.
                w.Write(new byte[0x4C - 24]);
                // The first value is the LinkInfo total size; the offsets that follow point at the
                // volume block, the base path and, last, the zero byte written after the path. For
                // "C:/Program Files/Player/player.exe" (34 characters, 35 bytes with NUL) the size
                // is 28 + 17 + 35 + 1 = 81.
                foreach (int v in new[] { head + volume + basePath.Length + 1, head, 1, head, head + volume, 0, head + volume + basePath.Length }) w.Write(v);
                // These four ints plus the zero byte below make the 17 (0x11) bytes of the volume
                // block; the last one, 0x10, is the offset of that zero byte.
                foreach (int v in new[] { volume, 3, 0, 0x10 }) w.Write(v);
                w.Write((byte)0);
                w.Write(basePath);
                // The last LinkInfo offset points at this byte, an empty string.
                w.Write((byte)0);
                if (arguments != null)
                {
                    // Arguments are a UTF-16 character count followed by the UTF-16LE text, with
                    // no terminator.
                    w.Write((ushort)arguments.Length);
                    w.Write(Encoding.Unicode.GetBytes(arguments));
                }
            }
        }

        [Fact]
        public void BrowserShortcutsWithAUrlArgumentAreReported()
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // On a machine with no desktop folder the test makes one, and removes it afterwards
            // only if it made it.
            bool created = !Directory.Exists(desktop);
            Directory.CreateDirectory(desktop);
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            string hijacked = Path.Combine(desktop, "CLTest Chrome " + tag + ".lnk");
            string clean = Path.Combine(desktop, "CLTest Chrome plain " + tag + ".lnk");
            string other = Path.Combine(desktop, "CLTest Player " + tag + ".lnk");
            // Only this Chrome shortcut with a URL argument should be reported; the Chrome one
            // without arguments and the non-browser one with a URL must not be.
            WriteLnk(hijacked, "C:/Program Files/Google/Chrome/Application/chrome.exe", "https://www.hao123.com/?tn=cltest");
            WriteLnk(clean, "C:/Program Files/Google/Chrome/Application/chrome.exe", null);
            WriteLnk(other, "C:/Program Files/Player/player.exe", "https://example.com/");
            try
            {
                // Filtering by tag ignores any real shortcuts on the desktop.
                List<ShortcutHijackItem> found = new RogueDetectorEngine().ScanBrowserShortcutHijacks().Where(h => h.ShortcutPath.Contains(tag)).ToList();
                ShortcutHijackItem item = Assert.Single(found);
                Assert.Equal(hijacked, item.ShortcutPath);
                Assert.Equal("https://www.hao123.com/?tn=cltest", item.Arguments);
                // The reason must name the site taken from the argument.
                Assert.Contains("hao123", item.Reason);
            }
            finally
            {
                foreach (string f in new[] { hijacked, clean, other }) File.Delete(f);
                if (created) Directory.Delete(desktop);
            }
        }

        [Fact]
        public void ScheduledTasksAreReadAndSwitchedThroughSchtasks()
        {
            // STUBS_STATE is set by stubs/env; the schtasks.exe found there keeps its tasks as
            // files under a tasks folder.
            string state = Environment.GetEnvironmentVariable("STUBS_STATE");
            Assert.False(string.IsNullOrEmpty(state), "run the tests under stubs/env (schtasks.exe stand-in)");
            string dir = Path.Combine(state, "tasks");
            Directory.CreateDirectory(dir);
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            // A logon task, a daily task and a task authored by Microsoft Corporation; only the
            // first two are non-Microsoft, and only the logon one should become a startup item.
            string logon = @"\CLTest" + tag + @"\Tray", daily = @"\CLTest" + tag + @"\Report", ms = @"\CLTest" + tag + "Maintenance";
            // The Tray command's quoted path contains a comma, which checks that the command
            // survives parsing of the schtasks output intact.
            string[] files =
            {
                Seed(dir, tag + "_1", logon, "alice", "\"C:\\Apps\\Tray, Inc\\tray.exe\" /min", "Ready", "At logon time"),
                Seed(dir, tag + "_2", daily, "alice", "C:\\Apps\\report.exe", "Disabled", "Daily"),
                Seed(dir, tag + "_3", ms, "Microsoft Corporation", "C:\\Windows\\system32\\defrag.exe", "Ready", "At system start up")
            };
            try
            {
                StartupManagerEngine engine = new StartupManagerEngine();
                // Ordering by name puts \Report before \Tray, so tasks[0] is the disabled daily
                // task and tasks[1] the logon task; the Microsoft-authored task must be absent.
                List<ScheduledTaskInfo> tasks = engine.QueryNonMicrosoftScheduledTasks().Where(t => t.TaskName.Contains(tag)).OrderBy(t => t.TaskName).ToList();
                Assert.Equal(new[] { daily, logon }, tasks.Select(t => t.TaskName));
                Assert.False(tasks[0].IsEnabled);
                Assert.Equal("\"C:\\Apps\\Tray, Inc\\tray.exe\" /min", tasks[1].TaskToRun);
                Assert.True(tasks[1].IsEnabled);

                // Only the logon-triggered task becomes a startup item, and its target path drops
                // the quotes and /min.
                StartupItem item = Assert.Single(engine.LoadAllStartupItems(), i => i.SourceLocation.Contains(tag));
                Assert.Equal(StartupSourceType.ScheduledTask, item.SourceType);
                Assert.Equal(logon, item.SourceLocation);
                Assert.Equal("C:\\Apps\\Tray, Inc\\tray.exe", item.TargetFilePath);

                string msg;
                // Disabling and then enabling leaves the task as it was seeded, and each switch is
                // checked through a fresh query.
                foreach (bool enable in new[] { false, true })
                {
                    Assert.True(engine.SetStartupItemEnabled(item, enable, out msg));
                    Assert.Equal(enable, engine.QueryNonMicrosoftScheduledTasks().Single(t => t.TaskName == logon).IsEnabled);
                }
            }
            finally
            {
                // Only the seed files are deleted; the tasks folder under STUBS_STATE stays.
                foreach (string f in files) File.Delete(f);
            }
        }

        /// <summary>
        /// Writes one task as key=value lines into a .task file and returns its path for cleanup.
        /// </summary>
        private static string Seed(string dir, string file, string name, string author, string command, string state, string trigger)
        {
            string path = Path.Combine(dir, file + ".task");
            File.WriteAllText(path, "name=" + name + "\nauthor=" + author + "\ncommand=" + command + "\nstate=" + state + "\ntrigger=" + trigger + "\n");
            return path;
        }
    }
}
