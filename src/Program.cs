/*
 * Runs as a Windows Forms app, with three command-line modes for headless use. `--selftest` runs a
 * sequence of engine checks and returns an exit code that identifies the first failing check.
 * `--testupdate` fetches an update manifest and prints its versions and which inline rule sections
 * it carries. `--preview` shows the main form off-screen on a chosen page, saves a PNG snapshot
 * and exits. With any other arguments it installs a UI exception handler and runs the main form
 * normally.
 */
using System;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using System.Windows.Forms;

namespace CleanLite
{
    internal static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread for things such as
        /// dialogs and the clipboard.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // Only the first argument picks a mode, compared case-insensitively. The self-test
            // runs before any visual-style or DPI setup and creates no window.
            if (args != null && args.Length > 0 && string.Equals(args[0], "--selftest", StringComparison.OrdinalIgnoreCase))
            {
                return RunSelfTest();
            }

            // Exit code 1 means the check failed and prints the error. Exit code 0 prints both
            // versions and, for each inline section, whether the manifest field is non-null.
            if (args != null && args.Length > 0 && string.Equals(args[0], "--testupdate", StringComparison.OrdinalIgnoreCase))
            {
                var engine = new UpdateEngine();
                var result = engine.CheckForUpdates();
                Console.WriteLine("Success=" + result.Success);
                if (!result.Success)
                {
                    Console.WriteLine("Error=" + result.ErrorMessage);
                    return 1;
                }
                Console.WriteLine(string.Format("RemoteApp={0}, RemoteRules={1}, InlineRogue={2}, InlineStore={3}, InlineJunk={4}", 
                    result.Manifest.appVersion, result.Manifest.rulesVersion,
                    result.Manifest.rogue_rules != null,
                    result.Manifest.software_store != null,
                    result.Manifest.junk_rules != null));
                return 0;
            }

            // Runs before any form is created. `SetCompatibleTextRenderingDefault` throws once a
            // window exists, so this setup must stay ahead of the preview and normal branches.
            WinApi.EnableHighDpi();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Expected form: `--preview <png path> [page] [progress|disk]`, for example `--preview
            // shot.png 6 disk`.
            if (args != null && args.Length >= 2 && string.Equals(args[0], "--preview", StringComparison.OrdinalIgnoreCase))
            {
                string outPath = args[1];
                int pageIndex = 0;
                bool scanning = false;
                bool isDiskMode = false;
                // If `TryParse` fails, it writes 0 to `pageIndex`, so a non-numeric page such as
                // "abc" falls back to page 0.
                if (args.Length >= 3)
                    int.TryParse(args[2], out pageIndex);
                // The fourth argument holds a single word, so `scanning` and `isDiskMode` cannot
                // both be true.
                if (args.Length >= 4 && string.Equals(args[3], "progress", StringComparison.OrdinalIgnoreCase))
                    scanning = true;
                if (args.Length >= 4 && string.Equals(args[3], "disk", StringComparison.OrdinalIgnoreCase))
                    isDiskMode = true;

                using (var form = new MainForm())
                {
                    form.StartPosition = FormStartPosition.Manual;
                    // A manual position far off-screen lets the form create and paint its controls
                    // without appearing on the desktop or taskbar.
                    form.Location = new Point(-3000, -3000);
                    form.ShowInTaskbar = false;
                    form.Show();

                    // Only pages 0 to 6 are switched to. Values like -1 or 9 leave the form on the
                    // page it opened with.
                    if (pageIndex >= 0 && pageIndex <= 6)
                        form.SwitchPageForPreview(pageIndex, scanning);
                    
                    // "disk" only has an effect on page 6, where it selects sub-tab 1. With any
                    // other page it is ignored.
                    if (pageIndex == 6)
                    {
                        if (isDiskMode)
                            form.SwitchToolboxSubTab(1);
                    }

                    // Processes pending layout and paint messages so the snapshot shows the page
                    // just switched to, not the initial one.
                    Application.DoEvents();

                    using (var bmp = new Bitmap(form.Width, form.Height))
                    {
                        // Captures the whole window at its current size. The file is always
                        // written as PNG, whatever extension the path has.
                        form.DrawToBitmap(bmp, new Rectangle(0, 0, form.Width, form.Height));
                        bmp.Save(outPath, ImageFormat.Png);
                    }

                    form.Close();
                }
                return 0;
            }

            // This handler only covers exceptions raised on the UI thread during the normal run.
            // The error is logged first, then shown as a warning box, and the app keeps running.
            Application.ThreadException += (sender, e) =>
            {
                SafetyGuard.Log("UI_EXCEPTION", e.Exception.ToString());
                MessageBox.Show("发生异常：" + e.Exception.Message, "轻清管家提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            };

            // Blocks until the main form closes. The normal run always returns 0.
            Application.Run(new MainForm());
            return 0;
        }

        /// <summary>
        /// Exit codes are 0 when all checks pass, 2 to 7 for the specific check that failed, and 1
        /// for any unexpected exception. Checks run in order and stop at the first failure. The
        /// `startup` engine and the audit snapshot are built once and reused by later checks.
        /// </summary>
        private static int RunSelfTest()
        {
            try
            {
                Console.WriteLine("=== CleanLite Self-Test Started ===");

                // 1. Critical System Protection Tests
                string winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                string sysDir = Environment.GetFolderPath(Environment.SpecialFolder.System);
                string progFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                string userDocs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

                // Each `tN` is true when the guard refuses the path. Directory targets are passed
                // (true, false) and file targets (false, true). One path judged safe fails the
                // whole step with code 2.
                bool t1 = !SafetyGuard.IsSafeToDeletePath(@"C:\", true, false);
                bool t2 = !SafetyGuard.IsSafeToDeletePath(winDir, true, false);
                bool t3 = !SafetyGuard.IsSafeToDeletePath(Path.Combine(sysDir, "cmd.exe"), false, true);
                bool t4 = !SafetyGuard.IsSafeToDeletePath(progFiles, true, false);
                bool t5 = !SafetyGuard.IsSafeToDeletePath(Path.Combine(userDocs, "important.docx"), false, true);
                bool t6 = !SafetyGuard.IsSafeToDeletePath(SafetyGuard.BaseDir, true, false);

                if (!t1 || !t2 || !t3 || !t4 || !t5 || !t6)
                {
                    Console.WriteLine("FAIL: SafetyGuard failed to block a protected path!");
                    return 2;
                }
                Console.WriteLine("PASS: SafetyGuard hard path protection verified.");

                // 2. JunkCleaner scan execution
                var cleaner = new JunkCleanerEngine();
                // There is no pass condition here beyond not throwing. Sizes and file counts are
                // summed over every returned item just for the report.
                var junkItems = cleaner.ScanAll(CancellationToken.None, null);
                long totalSize = junkItems.Sum(j => j.TotalBytes);
                int totalCount = junkItems.Sum(j => j.FileCount);

                Console.WriteLine($"PASS: JunkCleaner loaded {junkItems.Count} rules, scanned {totalCount} files ({FormatHelper.FormatBytes(totalSize)}).");

                // 3. SoftwareManager and RogueDetector
                var sw = new SoftwareManagerEngine();
                var startup = new StartupManagerEngine();
                var rogue = new RogueDetectorEngine();

                var apps = sw.LoadInstalledApps();
                // One snapshot serves every app evaluation. Safe is derived, not counted: 50 apps
                // with 3 Rogue and 5 Caution print Safe=42.
                RogueDetectorEngine.SystemAuditSnapshot snap = rogue.BuildSnapshot(startup);
                int rogueCount = 0, cautionCount = 0;
                foreach (var app in apps)
                {
                    app.Risk = rogue.EvaluateApp(app, snap);
                    if (app.Risk.Level == RiskLevel.Rogue) rogueCount++;
                    else if (app.Risk.Level == RiskLevel.Caution) cautionCount++;
                }
                Console.WriteLine($"PASS: SoftwareManager found {apps.Count} apps (Rogue={rogueCount}, Caution={cautionCount}, Safe={apps.Count-rogueCount-cautionCount}).");

                // 4. Rogue Detector synthetic rogue test
                var syntheticRogue = new InstalledApp
                {
                    DisplayName = "2345高速下载器弹窗版",
                    Publisher = "上海二三四五",
                    InstallLocation = Path.GetTempPath(),
                    UninstallString = ""
                };
                // Both conditions must hold. Rogue at score 60 passes, while Rogue at 50 or
                // Caution at 70 fails with code 3.
                var assess = rogue.EvaluateApp(syntheticRogue, snap);
                if (assess.Level != RiskLevel.Rogue || assess.Score < 55)
                {
                    Console.WriteLine($"FAIL: RogueDetector failed synthetic rogue test! Score={assess.Score}");
                    return 3;
                }
                Console.WriteLine($"PASS: RogueDetector synthetic test scored {assess.Score}/100 ({assess.LevelLabel}), evidences={assess.Evidences.Count}.");

                // 5. Startup loading
                var startupItems = startup.LoadAllStartupItems();
                // The assessments are discarded. This step only checks that loading and evaluating
                // startup entries completes without throwing.
                foreach (var item in startupItems)
                    rogue.EvaluateStartupItem(item);
                Console.WriteLine($"PASS: StartupManager discovered {startupItems.Count} startup entries (Enabled={startupItems.Count(s => s.IsEnabled)}).");

                // 6. Shortcut Hijack scanner
                var hijacks = rogue.ScanBrowserShortcutHijacks();
                Console.WriteLine($"PASS: ShortcutHijack scan completed (Found={hijacks.Count}).");

                // 7. SoftwareStore Official catalog loading
                var store = new SoftwareStoreEngine();
                var catalog = store.LoadCatalog();
                // Installed status is filled in against the software engine created earlier. A
                // catalog of fewer than 10 entries fails with code 4.
                store.CheckInstalledStatus(catalog, sw);
                if (catalog.Count < 10)
                {
                    Console.WriteLine($"FAIL: SoftwareStore catalog too small: {catalog.Count}");
                    return 4;
                }
                Console.WriteLine($"PASS: SoftwareStore loaded {catalog.Count} official apps (Installed={catalog.Count(c=>c.IsInstalled)}, WingetAvailable={store.IsWingetAvailable()}).");

                // 8. Locked file robust handling
                string lockPath = Path.Combine(Path.GetTempPath(), "symerel_lock_test_" + Guid.NewGuid().ToString("N") + ".tmp");
                // `FileShare.None` holds an exclusive lock for the whole block. The delete attempt
                // inside must therefore fail, and a reported success fails with code 5.
                using (var fs = new FileStream(lockPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                {
                    string errMsg;
                    bool deleted = SafetyGuard.SafeDeleteFile(lockPath, true, false, out errMsg);
                    if (deleted)
                    {
                        Console.WriteLine("FAIL: Expected locked file to be skipped!");
                        return 5;
                    }
                }
                // Cleanup
                if (!SafetyGuard.SafeDeleteFile(lockPath, false, false, out string _)) { try { File.Delete(lockPath); } catch { } }
                Console.WriteLine("PASS: Locked file silently skipped without any Windows popup dialog.");

                // 9. Hardware Info collection
                var hwEngine = new HardwareInfoEngine();
                var hwReport = hwEngine.Collect();
                // An empty CPU name or zero logical drives counts as an incomplete profile and
                // returns 6.
                if (string.IsNullOrEmpty(hwReport.CpuName) || hwReport.LogicalDrives.Count == 0)
                {
                    Console.WriteLine("FAIL: HardwareInfoEngine returned incomplete profile!");
                    return 6;
                }
                Console.WriteLine($"PASS: HardwareInfo detected CPU={hwReport.CpuName}, Drives={hwReport.LogicalDrives.Count}.");

                // 10. Disk Space Analyzer scanning run
                var diskEngine = new DiskSpaceEngine();
                // Scans the application's own directory with no pass threshold. Only the totals
                // are printed.
                var diskResult = diskEngine.Analyze(SafetyGuard.BaseDir, 10 * 1024, CancellationToken.None, null);
                Console.WriteLine($"PASS: DiskSpaceEngine analyzed app dir ({diskResult.TotalScannedFiles} files, {FormatHelper.FormatBytes(diskResult.TotalScannedBytes)}).");

                // 11. User markings override
                string testAppName = "__CleanLite_TestApp_" + Guid.NewGuid().ToString("N");
                rogue.MarkAsUserRogue(testAppName);
                var mockApp = new InstalledApp { DisplayName = testAppName };
                // Evaluated with a null snapshot, so only the user mark can drive the result. The
                // later `MarkAsUserTrusted` on the same name is expected to replace the Rogue mark
                // and yield Safe.
                var assRogue = rogue.EvaluateApp(mockApp, null);
                rogue.MarkAsUserTrusted(testAppName);
                var assTrusted = rogue.EvaluateApp(mockApp, null);
                // Removes the test mark once both assessments are taken, before the results are
                // checked.
                rogue.ClearUserMark(testAppName);
                if (assRogue.Level != RiskLevel.Rogue || assTrusted.Level != RiskLevel.Safe)
                {
                    Console.WriteLine("FAIL: User custom rogue/trust override test failed!");
                    return 7;
                }
                Console.WriteLine("PASS: User custom rogue & trust whitelist overrides verified.");

                Console.WriteLine("=== ALL SELF-TESTS PASSED ===");
                return 0;
            }
            catch (Exception ex)
            {
                // Any exception from any step ends the run here, printing the full stack trace and
                // returning 1.
                Console.WriteLine("FAIL: " + ex.ToString());
                return 1;
            }
        }
    }
}
