/*
 * Builds a HardwareReport from a series of WMI queries plus the local fixed drives. Collect first
 * sets every text field to the not-available marker. It then runs each query in its own try block,
 * so a failing class is logged and only leaves its own fields at the marker while the others still
 * fill in. Query copies each result set into a list before its searcher is disposed. Text, TextOr
 * and ToLong turn null properties into empty text, a fallback or zero, and the formatting code
 * tests for those values to decide what to show.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;

namespace CleanLite
{
    /// <summary>
    /// 硬件概览：通过 WMI 读取系统、处理器、内存、显卡、主板/BIOS、物理硬盘，
    /// 再用 DriveInfo 读取各本地分区容量。每项查询单独失败时只把该项留作“暂不可用”。
    /// </summary>
    public class HardwareInfoEngine
    {
        private const string NotAvailable = "暂不可用";

        public HardwareReport Collect()
        {
            HardwareReport r = new HardwareReport();
            r.ComputerName = Environment.MachineName;
            r.OsName = NotAvailable;
            r.OsBuild = NotAvailable;
            r.UptimeText = NotAvailable;
            r.CpuName = NotAvailable;
            r.CpuDetail = NotAvailable;
            r.MemorySummary = NotAvailable;
            r.Motherboard = NotAvailable;
            r.BiosInfo = NotAvailable;

            // This is declared outside the OS block so the memory section can fall back to it
            // later. TotalVisibleMemorySize is reported in kilobytes, hence the multiply by 1024.
            long visibleMemoryBytes = 0;
            try
            {
                foreach (ManagementBaseObject o in Query("SELECT Caption, Version, BuildNumber, LastBootUpTime, TotalVisibleMemorySize FROM Win32_OperatingSystem"))
                {
                    r.OsName = TextOr(o["Caption"], NotAvailable);
                    string build = Text(o["BuildNumber"]);
                    // When BuildNumber is empty, only the version text is shown, with no trailing
                    // Build part. If Version is empty the marker is used, and the build part is
                    // still appended when there is one.
                    r.OsBuild = TextOr(o["Version"], NotAvailable) + (build.Length > 0 ? " Build " + build : "");
                    visibleMemoryBytes = ToLong(o["TotalVisibleMemorySize"]) * 1024;
                    if (o["LastBootUpTime"] != null)
                    {
                        // Uptime is the local time now minus the converted boot time. For example,
                        // 1 day 3 hours 5 minutes shows the day part first, and the day part is
                        // left out entirely when the uptime is under a day.
                        TimeSpan up = DateTime.Now - ManagementDateTimeConverter.ToDateTime(o["LastBootUpTime"].ToString());
                        r.UptimeText = (up.Days > 0 ? up.Days + "天 " : "") + up.Hours + "小时 " + up.Minutes + "分钟";
                    }
                }
            }
            catch (Exception ex) { SafetyGuard.Log("HW_OS_ERR", ex.Message); }

            try
            {
                // Cores and threads are summed over every processor object, so a multi-socket
                // machine shows the combined count. Only the first non-empty name is kept, and the
                // clock is the highest one reported.
                long cores = 0, threads = 0, mhz = 0;
                foreach (ManagementBaseObject o in Query("SELECT Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed FROM Win32_Processor"))
                {
                    if (r.CpuName == NotAvailable) r.CpuName = TextOr(o["Name"], NotAvailable);
                    cores += ToLong(o["NumberOfCores"]);
                    threads += ToLong(o["NumberOfLogicalProcessors"]);
                    mhz = Math.Max(mhz, ToLong(o["MaxClockSpeed"]));
                }
                List<string> parts = new List<string>();
                if (cores > 0 || threads > 0) parts.Add(cores + " 核 " + threads + " 线程");
                // MaxClockSpeed is in MHz, so 3600 is shown as 3.60 GHz.
                if (mhz > 0) parts.Add((mhz / 1000.0).ToString("0.00") + " GHz");
                if (parts.Count > 0) r.CpuDetail = string.Join(" · ", parts.ToArray());
            }
            catch (Exception ex) { SafetyGuard.Log("HW_CPU_ERR", ex.Message); }

            try
            {
                long total = 0;
                foreach (ManagementBaseObject o in Query("SELECT Capacity, Speed, ConfiguredClockSpeed, Manufacturer FROM Win32_PhysicalMemory"))
                {
                    long capacity = ToLong(o["Capacity"]);
                    long speed = ToLong(o["Speed"]);
                    // Speed falls back to ConfiguredClockSpeed when Speed is missing or zero. A
                    // module with neither value gets no @ MHz suffix.
                    if (speed <= 0) speed = ToLong(o["ConfiguredClockSpeed"]);
                    total += capacity;
                    r.MemorySticks.Add(TextOr(o["Manufacturer"], "未知品牌") + " " + FormatHelper.FormatBytes(capacity)
                        + (speed > 0 ? " @ " + speed + " MHz" : ""));
                }
                // The summary is the formatted sum of all module capacities followed by the module
                // count in full-width brackets. If no module is returned, the marker stays.
                if (r.MemorySticks.Count > 0) r.MemorySummary = FormatHelper.FormatBytes(total) + "（" + r.MemorySticks.Count + " 条）";
            }
            catch (Exception ex) { SafetyGuard.Log("HW_MEM_ERR", ex.Message); }
            // This runs outside the memory try block, so the visible-memory figure is also used
            // when the module query throws. A partial module list from a failure mid-loop is kept
            // as it is.
            if (r.MemorySticks.Count == 0 && visibleMemoryBytes > 0) r.MemorySummary = FormatHelper.FormatBytes(visibleMemoryBytes);

            try
            {
                foreach (ManagementBaseObject o in Query("SELECT Name, AdapterRAM FROM Win32_VideoController"))
                {
                    long ram = ToLong(o["AdapterRAM"]);
                    r.GpuList.Add(TextOr(o["Name"], "未知显卡") + (ram > 0 ? "（" + FormatHelper.FormatBytes(ram) + "）" : ""));
                }
            }
            catch (Exception ex) { SafetyGuard.Log("HW_GPU_ERR", ex.Message); }

            try
            {
                // With several board objects the last one wins. Manufacturer and product are
                // joined and trimmed, so the marker remains only when both are empty.
                foreach (ManagementBaseObject o in Query("SELECT Manufacturer, Product FROM Win32_BaseBoard"))
                    r.Motherboard = TextOr((Text(o["Manufacturer"]) + " " + Text(o["Product"])).Trim(), NotAvailable);
            }
            catch (Exception ex) { SafetyGuard.Log("HW_BOARD_ERR", ex.Message); }

            try
            {
                foreach (ManagementBaseObject o in Query("SELECT Manufacturer, SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS"))
                {
                    string bios = (Text(o["Manufacturer"]) + " " + Text(o["SMBIOSBIOSVersion"])).Trim();
                    // ReleaseDate 是 CIM 日期（yyyyMMdd…），直接取日期部分，避免时区换算把日期挪一天
                    string date = Text(o["ReleaseDate"]);
                    if (date.Length >= 8) bios += "（" + date.Substring(0, 4) + "-" + date.Substring(4, 2) + "-" + date.Substring(6, 2) + "）";
                    // As with the board, the last BIOS object overwrites earlier ones.
                    r.BiosInfo = TextOr(bios, NotAvailable);
                }
            }
            catch (Exception ex) { SafetyGuard.Log("HW_BIOS_ERR", ex.Message); }

            try
            {
                foreach (ManagementBaseObject o in Query("SELECT Model, Size, InterfaceType, MediaType FROM Win32_DiskDrive"))
                {
                    List<string> parts = new List<string>();
                    parts.Add(TextOr(o["Model"], "未知型号"));
                    long size = ToLong(o["Size"]);
                    if (size > 0) parts.Add(FormatHelper.FormatBytes(size));
                    // Trimming spaces and slashes drops the separator when one side is empty. For
                    // example, "SCSI / " becomes "SCSI", and two empty values produce nothing, so
                    // no bus part is added.
                    string bus = (Text(o["InterfaceType"]) + " / " + Text(o["MediaType"])).Trim(' ', '/');
                    if (bus.Length > 0) parts.Add(bus);
                    r.PhysicalDisks.Add(string.Join(" · ", parts.ToArray()));
                }
            }
            catch (Exception ex) { SafetyGuard.Log("HW_DISK_ERR", ex.Message); }

            try
            {
                foreach (DriveInfo d in DriveInfo.GetDrives())
                {
                    // Only fixed drives that report ready are listed, which leaves out removable,
                    // network and optical drives. An exception on any drive stops the loop, and
                    // drives already added are kept.
                    if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                    DriveUsageInfo u = new DriveUsageInfo();
                    u.Name = d.Name;
                    u.VolumeLabel = d.VolumeLabel;
                    u.Format = d.DriveFormat;
                    u.TotalBytes = d.TotalSize;
                    u.FreeBytes = d.TotalFreeSpace;
                    r.LogicalDrives.Add(u);
                }
            }
            catch (Exception ex) { SafetyGuard.Log("HW_DRIVE_ERR", ex.Message); }

            return r;
        }

        /// <summary>执行一条 WQL 查询，返回全部结果对象</summary>
        private static List<ManagementBaseObject> Query(string wql)
        {
            // Every result object is gathered into the list before the using blocks dispose the
            // searcher and the collection.
            List<ManagementBaseObject> list = new List<ManagementBaseObject>();
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(wql))
            using (ManagementObjectCollection results = searcher.Get())
            {
                foreach (ManagementBaseObject o in results) list.Add(o);
            }
            return list;
        }

        private static string Text(object v)
        {
            return v == null ? "" : v.ToString().Trim();
        }

        private static string TextOr(object v, string fallback)
        {
            string s = Text(v);
            return s.Length > 0 ? s : fallback;
        }

        private static long ToLong(object v)
        {
            // A null value becomes 0, and every caller treats 0 as unknown through its
            // greater-than-zero checks.
            return v == null ? 0 : Convert.ToInt64(v);
        }
    }
}
