/*
 * Tests for the disk space analyser and two Explorer registry tweaks. The analyser test builds a
 * temp tree of files with set lengths plus a symbolic link pointing back up the tree, then checks
 * totals, folder ranking, the large-file list and an early stop on cancel. The tweak test toggles
 * each setting, checks the raw registry values and the read-back methods, and restores the prior
 * state afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace CleanLite.Tests
{
    public class ToolboxDiskTests
    {
        // The tests run under Mono on Linux; a looping directory link is made with libc.
        [DllImport("libc", SetLastError = true)]
        private static extern int symlink(string target, string linkPath);

        /// <summary>
        /// SetLength gives the file its size without writing data; the expected totals below are
        /// built from these lengths.
        /// </summary>
        private static void MakeFile(string path, long size)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (FileStream fs = File.Create(path)) fs.SetLength(size);
        }

        [Fact]
        public void AnalyzeRanksFoldersListsLargeFilesSkipsLinksAndStopsOnCancel()
        {
            const long MB = 1024 * 1024;
            string root = Path.Combine(Path.GetTempPath(), "cl_disk_" + Guid.NewGuid().ToString("N"));
            try
            {
                MakeFile(Path.Combine(root, "Big", "Deep", "a.bin"), 3 * MB);
                MakeFile(Path.Combine(root, "Big", "b.bin"), 2 * MB);
                MakeFile(Path.Combine(root, "Small", "c.txt"), MB / 2);
                MakeFile(Path.Combine(root, "top.bin"), MB);
                // Big/Deep/loop resolves to Big; following it would recurse and count files twice,
                // so the exact totals below show that links are skipped.
                Assert.Equal(0, symlink("..", Path.Combine(root, "Big", "Deep", "loop")));

                var engine = new DiskSpaceEngine();
                // MB is the large-file threshold.
                DiskAnalysisResult r = engine.Analyze(root, MB, CancellationToken.None, null);
                Assert.Equal(4, r.TotalScannedFiles);
                // 3 + 2 + 0.5 + 1 = 6.5 MB over 4 files; top.bin counts in the totals but belongs
                // to no folder.
                Assert.Equal(6 * MB + MB / 2, r.TotalScannedBytes);
                Assert.Equal(new[] { "Big", "Small" }, r.TopFolders.Select(f => Path.GetFileName(f.FullPath)));
                Assert.Equal(5 * MB, r.TopFolders[0].SizeBytes);
                Assert.Equal(2, r.TopFolders[0].FileCount);
                // 5 MB out of 6.5 MB is about 76.923 percent, compared to three decimals.
                Assert.Equal(5 * 100.0 / 6.5, r.TopFolders[0].Percent, 3);
                // At or over the threshold, biggest first; the half-megabyte file stays out.
                Assert.Equal(new[] { "a.bin", "b.bin", "top.bin" }, r.LargeFiles.Select(f => Path.GetFileName(f.FullPath)));

                var cts = new CancellationTokenSource();
                // Cancelling from the progress callback at its second count must stop the scan
                // early, yet both top folders are still returned.
                DiskAnalysisResult part = engine.Analyze(root, MB, cts.Token, (msg, cur, tot) => { if (cur == 2) cts.Cancel(); });
                Assert.Equal(2, part.TopFolders.Count);
                Assert.True(part.TotalScannedFiles < r.TotalScannedFiles);
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void TweaksWriteTheirRegistryValuesAndReadThemBack()
        {
            // The classic-menu tweak writes this key, with its InprocServer32 default value set to
            // an empty string.
            const string clsid = @"Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}";
            const string adv = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";
            bool classicBefore = MainForm.IsClassicContextMenuEnabled();
            object extBefore;
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(adv)) extBefore = k == null ? null : k.GetValue("HideFileExt");
            // Keys the test creates (absent on a fresh Mono registry) are removed afterwards.
            string[] created = new[] { @"Software\Classes", adv }.Where(p => { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(p)) return k == null; }).ToArray();
            try
            {
                MainForm.SetClassicContextMenu(true);
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(clsid + @"\InprocServer32")) Assert.Equal("", k.GetValue(""));
                Assert.True(MainForm.IsClassicContextMenuEnabled());
                MainForm.SetClassicContextMenu(false);
                // Turning the tweak off removes the whole CLSID key, not just the value.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(clsid)) Assert.Null(k);
                Assert.False(MainForm.IsClassicContextMenuEnabled());

                MainForm.SetFileExtensionShown(true);
                // HideFileExt is 0 when extensions are shown and 1 when they are hidden.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(adv)) Assert.Equal(0, k.GetValue("HideFileExt"));
                Assert.True(MainForm.IsFileExtensionShown());
                MainForm.SetFileExtensionShown(false);
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(adv)) Assert.Equal(1, k.GetValue("HideFileExt"));
                Assert.False(MainForm.IsFileExtensionShown());
            }
            finally
            {
                // Restores the earlier menu state, then HideFileExt as a DWORD, or deletes it if
                // it was absent before.
                MainForm.SetClassicContextMenu(classicBefore);
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(adv))
                {
                    if (extBefore == null) k.DeleteValue("HideFileExt", false);
                    else k.SetValue("HideFileExt", extBefore, RegistryValueKind.DWord);
                }
                // created was worked out before any write, so only keys this test brought into
                // being are removed.
                foreach (string p in created) Registry.CurrentUser.DeleteSubKeyTree(p, false);
            }
        }
    }
}
