/*
 * Tests the software manager against seeded registry keys, files, a desktop shortcut and a
 * scheduled task. It covers four things: the installed-apps list filtering and deduplicating
 * uninstall entries; residual scanning finding and cleaning what one app left behind, with .reg
 * backups; a registry key being kept when its backup cannot be written; and rogue scoring adding
 * fixed points per signal, with user marks overriding them. Every seeded name carries a
 * per-instance random id, so the tests can pick out their own entries and remove them in finally
 * whether or not an assertion failed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace CleanLite.Tests
{
    // Seeds Mono's registry and files, so these run under stubs/env (reg.exe for the backups).
    [Collection("Rules")]
    public class SoftwareManagerTests
    {
        private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own eight-hex-digit id
        /// for key names, files and the task path.
        /// </summary>
        private readonly string _id = "cltest_" + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// Takes alternating name and value arguments and creates the key if it is missing. An int
        /// value such as EstimatedSize is stored as a DWORD.
        /// </summary>
        private static void SetValues(RegistryKey root, string path, params object[] nv)
        {
            using (RegistryKey k = root.CreateSubKey(path))
                for (int i = 0; i < nv.Length; i += 2) k.SetValue((string)nv[i], nv[i + 1]);
        }

        [Fact]
        public void LoadInstalledAppsHidesUpdatesAndComponentsAndListsEachNameVersionOnce()
        {
            string wow = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
            string name = "CleanLite Test " + _id;
            try
            {
                // Of these eight entries only _a, _kblong and _user should be listed. _dup repeats
                // _a's name and version under WOW6432Node, _sys is a system component, _upd is a
                // security update and _child names a parent key. _kb's name is only a KB number,
                // while _kblong's name has more text after it and stays.
                SetValues(Registry.LocalMachine, Uninstall + "\\" + _id + "_a", "DisplayName", name, "DisplayVersion", "1.0", "EstimatedSize", 2048);
                SetValues(Registry.LocalMachine, wow + "\\" + _id + "_dup", "DisplayName", name, "DisplayVersion", "1.0");
                SetValues(Registry.CurrentUser, Uninstall + "\\" + _id + "_user", "DisplayName", name + " User", "DisplayVersion", "2.0");
                SetValues(Registry.CurrentUser, Uninstall + "\\" + _id + "_kblong", "DisplayName", "KB1234567 Tool");
                SetValues(Registry.LocalMachine, Uninstall + "\\" + _id + "_sys", "DisplayName", name + " Runtime", "SystemComponent", 1);
                SetValues(Registry.LocalMachine, Uninstall + "\\" + _id + "_kb", "DisplayName", "KB5031234");
                SetValues(Registry.LocalMachine, wow + "\\" + _id + "_upd", "DisplayName", name + " Patch", "ReleaseType", "Security Update");
                SetValues(Registry.CurrentUser, Uninstall + "\\" + _id + "_child", "DisplayName", name + " Hotfix", "ParentKeyName", _id + "_user");

                var mine = new SoftwareManagerEngine().LoadInstalledApps()
                    .Where(a => a.KeyId.StartsWith(_id, StringComparison.OrdinalIgnoreCase)).ToList();
                // Strips the id and lower-cases the rest, so the check ignores list order and
                // key-name case.
                string[] keys = mine.Select(a => a.KeyId.Substring(_id.Length).ToLowerInvariant()).OrderBy(k => k).ToArray();
                Assert.Equal(new[] { "_a", "_kblong", "_user" }, keys);
                InstalledApp first = mine.First(a => a.KeyId.EndsWith("_a", StringComparison.OrdinalIgnoreCase));
                // Of the duplicated pair, the entry kept is _a from the native Uninstall key, and
                // its hive reads HKLM.
                Assert.Equal("HKLM", first.RegistryHive);
                // EstimatedSize is in KB: 2048 × 1024 = 2,097,152 bytes.
                Assert.Equal(2048L * 1024, first.EstimatedBytes);
            }
            finally
            {
                // DeleteSubKeyTree with false does not throw for a key that was never created, so
                // cleanup still works after an early failure.
                foreach (string s in new[] { "_a", "_sys", "_kb" }) Registry.LocalMachine.DeleteSubKeyTree(Uninstall + "\\" + _id + s, false);
                foreach (string s in new[] { "_dup", "_upd" }) Registry.LocalMachine.DeleteSubKeyTree(wow + "\\" + _id + s, false);
                foreach (string s in new[] { "_user", "_kblong", "_child" }) Registry.CurrentUser.DeleteSubKeyTree(Uninstall + "\\" + _id + s, false);
            }
        }

        /// <summary>
        /// Runs schtasks.exe from PATH and waits for it. The exit code is not checked, so a failed
        /// create only shows up later as a missing residual.
        /// </summary>
        private static void Schtasks(string args)
        {
            using (Process p = Process.Start(new ProcessStartInfo("schtasks.exe", args) { UseShellExecute = false })) p.WaitForExit();
        }

        [Fact]
        public void ResidualsOfAnUninstalledAppAreFoundAndCleanedWithRegistryBackup()
        {
            // sibling is the install path with 2 appended, so its path starts with installDir's as
            // plain text. Residual matching must still not treat it as inside installDir.
            string installDir = Path.Combine(Path.GetTempPath(), _id), sibling = installDir + "2";
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // Remembered so finally removes the desktop folder only if this test created it and it
            // is still empty.
            bool madeDesktop = !Directory.Exists(desktop);
            string lnk = Path.Combine(desktop, _id + ".lnk"), siblingLnk = Path.Combine(desktop, _id + "2.lnk");
            string run = @"Software\Microsoft\Windows\CurrentVersion\Run", task = "\\" + _id + "\\Updater";
            try
            {
                Directory.CreateDirectory(installDir);
                File.WriteAllText(Path.Combine(installDir, "main.exe"), "MZ");
                Directory.CreateDirectory(desktop);
                StartupRogueTests.WriteLnk(lnk, Path.Combine(installDir, "main.exe"), null);
                // Another program in a sibling folder whose name starts with this one's.
                Directory.CreateDirectory(sibling);
                StartupRogueTests.WriteLnk(siblingLnk, Path.Combine(sibling, "main.exe"), null);
                SetValues(Registry.CurrentUser, run, _id + "2", Path.Combine(sibling, "main.exe"));
                SetValues(Registry.CurrentUser, Uninstall + "\\" + _id, "DisplayName", _id + " App", "InstallLocation", installDir);
                SetValues(Registry.CurrentUser, @"Software\" + _id, "Theme", "dark");
                string exe = "\"" + Path.Combine(installDir, "main.exe") + "\"";
                // The Run value quotes the exe and adds an argument, so matching has to take the
                // path out of a full command line.
                SetValues(Registry.CurrentUser, run, _id, exe + " /tray");
                // The exe's quotes are escaped as \" so the whole /tr value reaches schtasks as
                // one argument: the quoted path followed by /update.
                Schtasks("/create /tn \"" + task + "\" /tr \"" + exe.Replace("\"", "\\\"") + " /update\" /sc ONLOGON /f");

                var engine = new SoftwareManagerEngine();
                InstalledApp app = engine.LoadInstalledApps().Single(a => a.KeyId.Equals(_id, StringComparison.OrdinalIgnoreCase));
                var startup = new StartupManagerEngine();
                var residuals = engine.ScanResiduals(app, startup);
                string uninstallKey = @"HKCU\" + app.RegistrySubKey;
                Assert.Contains(residuals, r => r.Kind == ResidualKind.RegistryKey && r.PathOrKey.Equals(uninstallKey, StringComparison.OrdinalIgnoreCase));
                // The key was written as Software\<id> but is reported as SOFTWARE, so the
                // comparison ignores case.
                Assert.Contains(residuals, r => r.Kind == ResidualKind.RegistryKey && r.PathOrKey.Equals(@"HKCU\SOFTWARE\" + _id, StringComparison.OrdinalIgnoreCase));
                Assert.Contains(residuals, r => r.Kind == ResidualKind.Shortcut && r.PathOrKey == lnk);
                Assert.Contains(residuals, r => r.Kind == ResidualKind.StartupEntry && r.PathOrKey.EndsWith(@"\Run\" + _id, StringComparison.OrdinalIgnoreCase));
                Assert.Contains(residuals, r => r.Kind == ResidualKind.ScheduledTask && r.PathOrKey == task);
                Assert.DoesNotContain(residuals, r => r.PathOrKey == siblingLnk || r.PathOrKey.EndsWith(@"\Run\" + _id + "2", StringComparison.OrdinalIgnoreCase));

                System.Collections.Generic.List<string> messages;
                engine.CleanResiduals(residuals, false, false, startup, out messages);
                // After cleaning, every found item is gone: both registry keys, the shortcut, the
                // app's Run value and its task. The sibling's shortcut and Run value stay.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(app.RegistrySubKey)) Assert.Null(k);
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\" + _id)) Assert.Null(k);
                Assert.False(File.Exists(lnk));
                Assert.True(File.Exists(siblingLnk));
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(run)) Assert.Equal(new object[] { null, Path.Combine(sibling, "main.exe") }, new[] { k.GetValue(_id), k.GetValue(_id + "2") });
                Assert.DoesNotContain(startup.QueryNonMicrosoftScheduledTasks(), t => t.TaskName == task);
                // Each removed registry key leaves a reg_*_<id>.reg backup in BackupDir, and
                // exactly one of them has _Uninstall_ in its name.
                string[] backups = Directory.GetFiles(SafetyGuard.BackupDir, "reg_*_" + _id + ".reg");
                string text = File.ReadAllText(backups.Single(f => f.Contains("_Uninstall_")));
                // The backups are deleted before the remaining assertions, so a failing assertion
                // does not leave them behind.
                foreach (string f in backups) File.Delete(f);
                Assert.Contains(backups, f => f.EndsWith("_HKCU_SOFTWARE_" + _id + ".reg", StringComparison.Ordinal));
                Assert.StartsWith("Windows Registry Editor Version 5.00", text);
                // The export escapes each backslash in a value as two, the way .reg files do, so
                // the expected text doubles them.
                Assert.Contains("\"InstallLocation\"=\"" + installDir.Replace("\\", "\\\\") + "\"", text);
            }
            finally
            {
                // Every removal here tolerates a missing target, so this block can run after any
                // failed step above.
                Registry.CurrentUser.DeleteSubKeyTree(Uninstall + "\\" + _id, false);
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\" + _id, false);
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(run, true)) if (k != null) { k.DeleteValue(_id, false); k.DeleteValue(_id + "2", false); }
                Schtasks("/delete /tn \"" + task + "\" /f");
                foreach (string f in new[] { lnk, siblingLnk }) if (File.Exists(f)) File.Delete(f);
                if (madeDesktop && Directory.Exists(desktop) && !Directory.EnumerateFileSystemEntries(desktop).Any()) Directory.Delete(desktop);
                foreach (string d in new[] { installDir, sibling }) if (Directory.Exists(d)) Directory.Delete(d, true);
            }
        }

        [Fact]
        public void RegistryKeyIsKeptWhenItsBackupFails()
        {
            // Without reg.exe on PATH the export cannot run, so no backup file is made.
            string path = Environment.GetEnvironmentVariable("PATH"), key = @"Software\" + _id, run = @"Software\Microsoft\Windows\CurrentVersion\Run";
            try
            {
                SetValues(Registry.CurrentUser, key, "Theme", "dark");
                SetValues(Registry.CurrentUser, run, _id, "/opt/" + _id + "/tray.exe");
                var startup = new StartupManagerEngine();
                StartupItem item = startup.LoadAllStartupItems().Single(i => i.Name == _id);
                // Rebuilds PATH without any folder that holds reg.exe. This happens after the
                // startup item is loaded, so only the deletions below lose the export.
                Environment.SetEnvironmentVariable("PATH", string.Join(Path.PathSeparator.ToString(), path.Split(Path.PathSeparator).Where(d => !File.Exists(Path.Combine(d, "reg.exe")))));
                string error;
                // The backup fails, so the key is not deleted and the call returns false.
                Assert.False(SafetyGuard.SafeDeleteRegistryKey(@"HKCU\" + key, out error));
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(key)) Assert.NotNull(k);
                // Removing a Run startup item also depends on that backup: it fails and the value
                // stays.
                Assert.False(startup.DeleteStartupItem(item, out error));
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(run)) Assert.NotNull(k.GetValue(_id));
                // A key that is already gone needs no backup.
                Assert.True(SafetyGuard.SafeDeleteRegistryKey(@"HKCU\" + key + "_gone", out error));
            }
            finally
            {
                // PATH is restored first so later tests can run reg.exe again.
                Environment.SetEnvironmentVariable("PATH", path);
                Registry.CurrentUser.DeleteSubKeyTree(key, false);
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(run, true)) k.DeleteValue(_id, false);
            }
        }

        [Fact]
        public void EvaluateAppScoresKeywordsUninstallerTempFolderTrustAndUserMarks()
        {
            var rogue = new RogueDetectorEngine();
            RogueRuleConfig rules = rogue.LoadRules();
            // A folder outside the temp folder, such as /opt on Linux, which adds no
            // install-location points.
            string other = Path.Combine(Path.GetPathRoot(Path.GetTempPath()), "opt");
            Func<string, string, string, string, RogueAssessment> eval = (name, pub, dir, uninstall) =>
                rogue.EvaluateApp(new InstalledApp { DisplayName = name, Publisher = pub, InstallLocation = dir, UninstallString = uninstall }, null);
            // An msiexec uninstall string adds no uninstaller points, so a case that uses it
            // together with other scores only the signal under test.
            string okUninstall = "msiexec.exe /x {0}";

            // The self-test's synthetic app must score Rogue with the shipped rules.
            Assert.Equal(RiskLevel.Rogue, eval("2345高速下载器弹窗版", "上海二三四五", Path.GetTempPath(), "").Level);
            // Points per signal, with the others neutral: a known keyword inside the name 48, a
            // known publisher 40, an empty uninstall string 18, an uninstaller file that does not
            // exist 15, and an install folder under temp 25.
            Assert.Equal(48, eval("x " + rules.knownRogueKeywords[0] + " x", "", other, okUninstall).Score);
            Assert.Equal(40, eval("Plain Tool", rules.knownRoguePublishers[0], other, okUninstall).Score);
            Assert.Equal(18, eval("Plain Tool", "", other, "").Score);
            Assert.Equal(15, eval("Plain Tool", "", other, "\"C:\\NoSuch\\unins000.exe\" /S").Score);
            Assert.Equal(25, eval("Plain Tool", "", Path.Combine(Path.GetTempPath(), "plain"), okUninstall).Score);

            // A trusted publisher caps the structural points (18 + 25) at 15.
            RogueAssessment trusted = eval("Plain Tool", rules.trustedPublishers[0], Path.GetTempPath(), "");
            Assert.True(trusted.IsTrustedVendor);
            Assert.Equal(15, trusted.Score);

            // Marking writes to user_rules.json, so it is saved here and restored, or removed, in
            // finally.
            string path = Path.Combine(Path.Combine(SafetyGuard.BaseDir, "rules"), "user_rules.json");
            string saved = File.Exists(path) ? File.ReadAllText(path) : null;
            string markName = "CleanLite Marked " + Guid.NewGuid().ToString("N");
            try
            {
                // Marking by display name adds the name to customRogueApps and persists it, so a
                // fresh engine reads it back. The mark lifts an otherwise neutral app to Rogue at
                // 88.
                rogue.MarkAsUserRogue(markName);
                RogueAssessment marked = eval(markName, "", other, okUninstall);
                Assert.Equal(RiskLevel.Rogue, marked.Level);
                Assert.Equal(88, marked.Score);
                Assert.Contains(markName, new RogueDetectorEngine().LoadUserRules().customRogueApps);
                // A user trust mark overrides every signal of the synthetic app above, giving Safe
                // with a score of 0.
                rogue.MarkAsUserTrusted("2345高速下载器弹窗版");
                RogueAssessment trust = eval("2345高速下载器弹窗版", "上海二三四五", Path.GetTempPath(), "");
                Assert.Equal(RiskLevel.Safe, trust.Level);
                Assert.Equal(0, trust.Score);

                // A user_rules.json that cannot be read is kept as it is, not saved over with empty lists.
                string unreadable = "{\"customRogueApps\":[\"" + markName + "\"";
                File.WriteAllText(path, unreadable);
                // A fresh engine is used so the mark loads the broken file from disk.
                new RogueDetectorEngine().MarkAsUserTrusted("Other " + markName);
                Assert.Equal(unreadable, File.ReadAllText(path));
            }
            finally
            {
                if (saved == null) File.Delete(path); else File.WriteAllText(path, saved, Encoding.UTF8);
            }
        }
    }
}
