// Stands in for Windows' WMI (System.Management) under Mono: answers the WQL SELECTs that CleanLite
// sends (Win32_OperatingSystem, _Processor, _PhysicalMemory, _VideoController, _BaseBoard, _BIOS,
// _DiskDrive, _Service) from this machine's /proc, /sys, /etc/os-release and systemd unit files.
// A source this machine lacks gives no object, or a null property; nothing is made up.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
    internal static class WmiProvider
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        internal static List<ManagementBaseObject> Run(string wql)
        {
            // Only a bare "SELECT columns FROM class" matches, so a query with a WHERE clause,
            // which WMI answers, fails here with "Invalid query".
            Match m = Regex.Match(wql, @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!m.Success) throw new ManagementException("Invalid query");
            List<Dictionary<string, object>> rows;
            switch (m.Groups[2].Value.ToLowerInvariant())
            {
                case "win32_operatingsystem": rows = OperatingSystem(); break;
                case "win32_processor": rows = Processors(); break;
                case "win32_physicalmemory": rows = MemoryModules(); break;
                case "win32_videocontroller": rows = VideoControllers(); break;
                case "win32_baseboard": rows = Dmi("Manufacturer", "board_vendor", "Product", "board_name"); break;
                case "win32_bios": rows = Bios(); break;
                case "win32_diskdrive": rows = DiskDrives(); break;
                case "win32_service": rows = Services(); break;
                default: throw new ManagementException("Invalid class");
            }
            List<ManagementBaseObject> result = new List<ManagementBaseObject>();
            foreach (Dictionary<string, object> row in rows)
            {
                ManagementObject o = new ManagementObject();
                foreach (string col in m.Groups[1].Value.Split(','))
                {
                    string name = col.Trim();
                    if (name == "*")
                    {
                        // "*" copies only the few properties this provider fills, not the full
                        // property set of the class as on Windows.
                        foreach (KeyValuePair<string, object> kv in row) o.Properties[kv.Key] = kv.Value;
                        continue;
                    }
                    object value;
                    row.TryGetValue(name, out value);
                    // A selected name the row lacks is stored as null, so the indexer never throws
                    // "Not found" for it. A property Windows would fill reads as null here, and so
                    // does an unknown name that WMI rejects with "Invalid query".
                    o.Properties[name] = value;
                }
                result.Add(o);
            }
            return result;
        }

        private static List<Dictionary<string, object>> OperatingSystem()
        {
            Dictionary<string, string> os = KeyValues("/etc/os-release", '=');
            Dictionary<string, string> mem = KeyValues("/proc/meminfo", ':');
            string up = Read("/proc/uptime");
            string memKb = Get(mem, "MemTotal");
            Dictionary<string, object> row = new Dictionary<string, object>();
            row["Caption"] = Get(os, "PRETTY_NAME");
            row["Version"] = Get(os, "VERSION_ID");
            row["BuildNumber"] = Get(os, "BUILD_ID");
            // Windows gives the boot time in local time with its own UTC offset. Here it is always
            // UTC with "+000", and ManagementDateTimeConverter turns it back into the same local
            // instant.
            row["LastBootUpTime"] = up == null ? null
                : Cim(DateTime.UtcNow - TimeSpan.FromSeconds(double.Parse(up.Split(' ')[0], Inv)));
            row["TotalVisibleMemorySize"] = memKb == null ? null : (object)ulong.Parse(memKb.Split(' ')[0], Inv);
            return new List<Dictionary<string, object>> { row };
        }

        // One Win32_Processor per physical package: cores are distinct thread-sibling sets,
        // threads the online CPUs of that package.
        private static List<Dictionary<string, object>> Processors()
        {
            Dictionary<string, string> info = KeyValues("/proc/cpuinfo", ':');
            string name = Get(info, "model name") ?? Get(info, "Hardware");
            if (name == null && Get(info, "CPU part") != null)
                name = "CPU implementer " + Get(info, "CPU implementer") + ", part " + Get(info, "CPU part");
            object mhz = null;
            string maxKhz = Read("/sys/devices/system/cpu/cpu0/cpufreq/cpuinfo_max_freq");
            // MaxClockSpeed is the cpufreq maximum in kHz divided by 1000, so 3600000 gives 3600.
            // Without it, the value is the current "cpu MHz" of the first cpuinfo entry, not the
            // rated speed that Windows reports.
            if (maxKhz != null) mhz = (uint)(ulong.Parse(maxKhz, Inv) / 1000);
            else if (Get(info, "cpu MHz") != null) mhz = (uint)Math.Round(double.Parse(Get(info, "cpu MHz"), Inv));

            SortedDictionary<string, Dictionary<string, object>> packages = new SortedDictionary<string, Dictionary<string, object>>();
            Dictionary<string, HashSet<string>> cores = new Dictionary<string, HashSet<string>>();
            foreach (int n in CpuList(Read("/sys/devices/system/cpu/online")))
            {
                string topo = "/sys/devices/system/cpu/cpu" + n + "/topology/";
                string pkg = Read(topo + "physical_package_id") ?? "";
                if (!packages.ContainsKey(pkg))
                {
                    packages[pkg] = new Dictionary<string, object> { { "Name", name }, { "MaxClockSpeed", mhz }, { "NumberOfLogicalProcessors", 0u } };
                    cores[pkg] = new HashSet<string>();
                }
                packages[pkg]["NumberOfLogicalProcessors"] = (uint)packages[pkg]["NumberOfLogicalProcessors"] + 1;
                string siblings = Read(topo + "thread_siblings_list");
                if (siblings != null) cores[pkg].Add(siblings);
            }
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            foreach (KeyValuePair<string, Dictionary<string, object>> p in packages)
            {
                // With no topology files NumberOfCores is null, where Windows always gives a
                // number.
                p.Value["NumberOfCores"] = cores[p.Key].Count > 0 ? (object)(uint)cores[p.Key].Count : null;
                rows.Add(p.Value);
            }
            if (rows.Count == 0 && name != null)
                rows.Add(new Dictionary<string, object> { { "Name", name }, { "MaxClockSpeed", mhz } });
            return rows;
        }

        // Memory modules are the SMBIOS type 17 entries the kernel exposes; empty slots are skipped.
        private static List<Dictionary<string, object>> MemoryModules()
        {
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            string dir = "/sys/firmware/dmi/entries";
            if (!Directory.Exists(dir)) return rows;
            List<string> entries = new List<string>(Directory.GetDirectories(dir, "17-*"));
            entries.Sort(delegate(string a, string b) { return SuffixNumber(a).CompareTo(SuffixNumber(b)); });
            foreach (string e in entries)
            {
                byte[] b;
                try { b = File.ReadAllBytes(Path.Combine(e, "raw")); }
                catch { continue; }
                Dictionary<string, object> row = MemoryDevice(b);
                if (row != null) rows.Add(row);
            }
            return rows;
        }

        private static Dictionary<string, object> MemoryDevice(byte[] b)
        {
            int len = b.Length > 1 ? b[1] : 0;
            if (b.Length < len || len < 0x0E) return null;
            int size = Word(b, 0x0C);
            if (size == 0 || size == 0xFFFF) return null;
            ulong bytes;
            if (size == 0x7FFF && len >= 0x20) bytes = (ulong)(BitConverter.ToUInt32(b, 0x1C) & 0x7FFFFFFF) << 20;
            else if ((size & 0x8000) != 0) bytes = (ulong)(size & 0x7FFF) << 10;
            else bytes = (ulong)size << 20;
            Dictionary<string, object> row = new Dictionary<string, object>();
            row["Capacity"] = bytes;
            row["Speed"] = len >= 0x17 && Word(b, 0x15) != 0 ? (object)(uint)Word(b, 0x15) : null;
            row["ConfiguredClockSpeed"] = len >= 0x22 && Word(b, 0x20) != 0 ? (object)(uint)Word(b, 0x20) : null;
            row["Manufacturer"] = len >= 0x18 ? SmbiosString(b, len, b[0x17]) : null;
            return row;
        }

        private static List<Dictionary<string, object>> VideoControllers()
        {
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            if (!Directory.Exists("/sys/class/drm")) return rows;
            List<string> cards = new List<string>(Directory.GetDirectories("/sys/class/drm", "card*"));
            cards.Sort(StringComparer.Ordinal);
            foreach (string card in cards)
            {
                if (!Regex.IsMatch(Path.GetFileName(card), @"^card\d+$")) continue;
                string dev = card + "/device/";
                string driver = Get(KeyValues(dev + "uevent", '='), "DRIVER");
                string vendor = Read(dev + "vendor"), device = Read(dev + "device");
                string ids = vendor != null && device != null ? "[" + vendor.Replace("0x", "") + ":" + device.Replace("0x", "") + "]" : null;
                if (driver == null && ids == null) continue;
                string vram = Read(dev + "mem_info_vram_total");
                Dictionary<string, object> row = new Dictionary<string, object>();
                // Name is the kernel driver plus the "[vendor:device]" PCI ids, not the adapter's
                // product name that Windows reports.
                row["Name"] = (driver + " " + ids).Trim();
                row["AdapterRAM"] = vram == null ? null : (object)(uint)Math.Min(uint.MaxValue, ulong.Parse(vram, Inv));
                rows.Add(row);
            }
            return rows;
        }

        private static List<Dictionary<string, object>> Bios()
        {
            List<Dictionary<string, object>> rows = Dmi("Manufacturer", "bios_vendor", "SMBIOSBIOSVersion", "bios_version");
            DateTime date;
            string raw = Read("/sys/class/dmi/id/bios_date");
            if (rows.Count > 0 && raw != null && DateTime.TryParseExact(raw, "MM/dd/yyyy", Inv, DateTimeStyles.None, out date))
                rows[0]["ReleaseDate"] = Cim(date);
            return rows;
        }

        // One object from /sys/class/dmi/id: pairs of (WMI property, dmi file); none if all are absent.
        private static List<Dictionary<string, object>> Dmi(params string[] map)
        {
            Dictionary<string, object> row = new Dictionary<string, object>();
            bool any = false;
            for (int i = 0; i < map.Length; i += 2)
            {
                string v = Read("/sys/class/dmi/id/" + map[i + 1]);
                row[map[i]] = v;
                any |= v != null;
            }
            return any ? new List<Dictionary<string, object>> { row } : new List<Dictionary<string, object>>();
        }

        private static List<Dictionary<string, object>> DiskDrives()
        {
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            List<string> disks = new List<string>(Directory.GetDirectories("/sys/block"));
            disks.Sort(StringComparer.Ordinal);
            foreach (string disk in disks)
            {
                string name = Path.GetFileName(disk);
                if (name.StartsWith("loop") || name.StartsWith("ram") || name.StartsWith("zram") || name.StartsWith("sr")
                    || !Directory.Exists(disk + "/device")) continue;
                // The device path says how the disk hangs on the machine, in Windows' InterfaceType terms
                // (SATA shows as IDE there, NVMe and virtio as SCSI).
                string path = ReadLink(disk) ?? "";
                bool usb = path.Contains("/usb");
                string sectors = Read(disk + "/size");
                Dictionary<string, object> row = new Dictionary<string, object>();
                row["Model"] = Read(disk + "/device/model");
                // Size is the exact capacity, because sysfs counts 512-byte sectors. Windows
                // instead rounds Size down to whole cylinders, so its value is a little smaller.
                row["Size"] = sectors == null ? null : (object)(ulong.Parse(sectors, Inv) * 512);
                row["InterfaceType"] = usb ? "USB" : path.Contains("/ata") ? "IDE" : "SCSI";
                row["MediaType"] = Read(disk + "/removable") == "1" ? "Removable Media" : usb ? "External hard disk media" : "Fixed hard disk media";
                rows.Add(row);
            }
            return rows;
        }

        // Services are the systemd unit files; templates and symlinks (aliases, masks) are skipped,
        // and /etc overrides /lib as systemd does.
        private static List<Dictionary<string, object>> Services()
        {
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            HashSet<string> seen = new HashSet<string>();
            foreach (string dir in new string[] { "/etc/systemd/system", "/lib/systemd/system" })
            {
                if (!Directory.Exists(dir)) continue;
                List<string> units = new List<string>(Directory.GetFiles(dir, "*.service"));
                units.Sort(StringComparer.Ordinal);
                foreach (string unit in units)
                {
                    string name = Path.GetFileNameWithoutExtension(unit);
                    if (name.EndsWith("@") || (File.GetAttributes(unit) & FileAttributes.ReparsePoint) != 0 || !seen.Add(name)) continue;
                    string exec = null;
                    foreach (string line in File.ReadAllLines(unit))
                    {
                        string t = line.Trim();
                        if (!t.StartsWith("ExecStart=")) continue;
                        exec = t.Substring(10).TrimStart('-', '@', ':', '+', '!').Trim();
                        if (exec.Length > 0) break;
                        exec = null;
                    }
                    // Each service has only Name and PathName, so State, StartMode and the other
                    // properties Windows fills read as null. PathName is the first non-empty
                    // ExecStart with its leading prefix characters stripped.
                    rows.Add(new Dictionary<string, object> { { "Name", name }, { "PathName", exec } });
                }
            }
            return rows;
        }

        // ---------- helpers ----------

        private static string Cim(DateTime utc)
        {
            return utc.ToString("yyyyMMddHHmmss.ffffff", Inv) + "+000";
        }

        private static string Read(string path)
        {
            try
            {
                string s = File.ReadAllText(path).Trim();
                return s.Length > 0 ? s : null;
            }
            catch
            {
                return null;
            }
        }

        // "key<sep>value" lines; the first occurrence of a key wins; quotes around values are dropped.
        private static Dictionary<string, string> KeyValues(string path, char sep)
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            string text = Read(path);
            if (text == null) return d;
            foreach (string line in text.Split('\n'))
            {
                int i = line.IndexOf(sep);
                if (i <= 0) continue;
                string key = line.Substring(0, i).Trim();
                if (!d.ContainsKey(key)) d[key] = line.Substring(i + 1).Trim().Trim('"');
            }
            return d;
        }

        private static string Get(Dictionary<string, string> d, string key)
        {
            string v;
            return d.TryGetValue(key, out v) && v.Length > 0 ? v : null;
        }

        // "0-3,6,8-9" to the CPU numbers.
        private static List<int> CpuList(string list)
        {
            List<int> cpus = new List<int>();
            if (list == null) return cpus;
            foreach (string part in list.Split(','))
            {
                string[] r = part.Split('-');
                int from = int.Parse(r[0], Inv), to = int.Parse(r[r.Length - 1], Inv);
                for (int n = from; n <= to; n++) cpus.Add(n);
            }
            return cpus;
        }

        private static int SuffixNumber(string path)
        {
            string s = Path.GetFileName(path);
            return int.Parse(s.Substring(s.IndexOf('-') + 1), Inv);
        }

        private static int Word(byte[] b, int offset)
        {
            return b[offset] | (b[offset + 1] << 8);
        }

        private static string SmbiosString(byte[] b, int len, int index)
        {
            if (index == 0) return null;
            string[] strings = Encoding.ASCII.GetString(b, len, b.Length - len).Split('\0');
            return index <= strings.Length && strings[index - 1].Trim().Length > 0 ? strings[index - 1].Trim() : null;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int readlink(string path, byte[] buf, int bufsiz);

        private static string ReadLink(string path)
        {
            byte[] buf = new byte[4096];
            int n = readlink(path, buf, buf.Length);
            return n > 0 ? Encoding.UTF8.GetString(buf, 0, n) : null;
        }
    }
}
