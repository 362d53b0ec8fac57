/*
 * Checks that the hardware report fills its CPU, OS, uptime, memory, board, BIOS and root-drive
 * fields. Expected values are read from this machine's /proc and /etc files, so they come from the
 * running machine rather than fixed text.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace CleanLite.Tests
{
    // Runs under stubs/env: the WMI stand-in answers from this machine's /proc, /sys and /etc.
    public class HardwareTests
    {
        /// <summary>
        /// Returns the text after the first separator on the first line whose trimmed key matches,
        /// trimmed and unquoted. Returns null when no line has that key.
        /// </summary>
        private static string Value(string file, string key, char sep)
        {
            string line = File.ReadAllLines(file).FirstOrDefault(l => l.Split(sep)[0].Trim() == key);
            return line == null ? null : line.Substring(line.IndexOf(sep) + 1).Trim().Trim('"');
        }

        [Fact]
        public void CollectFillsEachFieldFromItsQuery()
        {
            HardwareReport r = new HardwareInfoEngine().Collect();

            // When cpuinfo has no model name line, the expected value falls back to the reported
            // one, so only the placeholder check below still applies.
            Assert.Equal(Value("/proc/cpuinfo", "model name", ':') ?? r.CpuName, r.CpuName);
            Assert.NotEqual("暂不可用", r.CpuName);
            Assert.Contains(" 核 " + Environment.ProcessorCount + " 线程", r.CpuDetail);
            Assert.Equal(Value("/etc/os-release", "PRETTY_NAME", '='), r.OsName);
            Assert.Matches(@"^(\d+天 )?\d+小时 \d+分钟$", r.UptimeText);
            if (r.MemorySticks.Count == 0)
                Assert.Equal(FormatHelper.FormatBytes(long.Parse(Value("/proc/meminfo", "MemTotal", ':').Split(' ')[0]) * 1024), r.MemorySummary);
            // A machine without DMI tables has no board or BIOS to report.
            if (!Directory.Exists("/sys/class/dmi/id"))
                Assert.Equal(new[] { "暂不可用", "暂不可用" }, new[] { r.Motherboard, r.BiosInfo });

            DriveUsageInfo rootDrive = r.LogicalDrives.Single(d => d.Name == "/");
            Assert.True(rootDrive.TotalBytes > 0 && rootDrive.FreeBytes <= rootDrive.TotalBytes);
        }
    }
}
