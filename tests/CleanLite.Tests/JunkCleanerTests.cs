/*
 * Runs the junk cleaner end to end against a throwaway folder tree. A test rules file holds one
 * directory rule and one recycle-bin rule; it drives a scan and then two cleans, one to the
 * recycle bin and one deleting outright. One matched file is held open through both cleans, and
 * the test checks counts, freed bytes, files left on disk and the log line. A second test feeds
 * SafetyGuard paths it must refuse and one temp file it must allow. The rules file and
 * XDG_DATA_HOME are swapped in the try block and always put back in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace CleanLite.Tests
{
    // The test classes that read or write the output folder's rules/ run alone, one at a time.
    // JunkCleanerTests swaps the program's rules file and points the recycle bin (stubs/env's
    // shell32 stand-in: $XDG_DATA_HOME/Trash) at a folder of its own, both restored afterwards.
    [CollectionDefinition("Rules", DisableParallelization = true)]
    public class RulesCollection { }

    [Collection("Rules")]
    public class JunkCleanerTests
    {
        /// <summary>
        /// Creates a zero-filled file of the given size, making parent folders as needed. It is
        /// backdated three days so it clears the rule's 24-hour minAgeHours.
        /// </summary>
        private static string Old(string path, int bytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, new byte[bytes]);
            File.SetLastWriteTime(path, DateTime.Now.AddDays(-3));
            return path;
        }

        [Fact]
        public void ScanFollowsTheRuleFileAndCleanRecyclesDeletesAndSkipsLockedFiles()
        {
            string root = Path.Combine(Path.GetTempPath(), "cltest_junk_" + Guid.NewGuid().ToString("N"));
            string junk = Path.Combine(root, "junk");
            string rulesPath = Path.Combine(SafetyGuard.BaseDir, "rules", "junk_rules.json");
            // The shipped rules text is kept so finally can write it back. When there was none,
            // finally deletes the test's file instead.
            string shipped = File.Exists(rulesPath) ? File.ReadAllText(rulesPath) : null;
            string xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            try
            {
                Old(Path.Combine(junk, "a.tmp"), 100);
                Old(Path.Combine(junk, "sub", "b.log"), 200);
                string locked = Old(Path.Combine(junk, "locked.tmp"), 400);
                Old(Path.Combine(junk, "c.txt"), 800);                  // pattern does not match
                Old(Path.Combine(junk, "keepme", "d.tmp"), 1600);       // excluded folder
                File.WriteAllBytes(Path.Combine(junk, "new.tmp"), new byte[3200]); // younger than minAgeHours
                Directory.CreateDirectory(Path.GetDirectoryName(rulesPath));
                File.WriteAllText(rulesPath, "{ \"rules\": [ { \"id\": \"t\", \"name\": \"测试\", \"risk\": \"safe\", \"defaultChecked\": true, "
                    + "\"type\": \"directory\", \"paths\": [ \"" + junk.Replace("\\", "\\\\") + "\" ], \"patterns\": [ \"*.tmp\", \"*.log\" ], "
                    + "\"excludeNames\": [ \"keepme\" ], \"minAgeHours\": 24 }, "
                    + "{ \"id\": \"bin\", \"name\": \"回收站\", \"risk\": \"safe\", \"defaultChecked\": true, \"type\": \"recycle_bin\" } ] }");
                // Points the recycle bin at root/xdg, which does not exist yet, so the bin row
                // starts at 0 files. Deleting root in finally also removes whatever was recycled.
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "xdg"));

                var engine = new JunkCleanerEngine();
                int lastStep = 0, steps = 0;
                // The progress callback gets one step per rule, so two rules end at step 2 of 2.
                List<JunkScanItem> items = engine.ScanAll(CancellationToken.None, (t, cur, total) => { lastStep = cur; steps = total; });
                Assert.Equal(2, items.Count);
                Assert.Equal(new[] { 2, 2 }, new[] { lastStep, steps });
                // Only a.tmp, b.log and locked.tmp match, giving 100 + 200 + 400 = 700 bytes.
                // c.txt fails the patterns, keepme is excluded and new.tmp is too young.
                Assert.Equal(3, items[0].FileCount);
                Assert.Equal(700, items[0].TotalBytes);
                Assert.Equal(0, items[1].FileCount);

                // The stream is opened with FileShare.None and held through both cleans, so
                // locked.tmp is counted as skipped each time rather than deleted.
                using (new FileStream(locked, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    JunkCleanerEngine.CleanSummary recycled = engine.CleanSelected(items, true, CancellationToken.None, null);
                    Assert.Equal(new[] { 2, 1 }, new[] { recycled.DeletedFiles, recycled.SkippedLockedFiles });
                    // 300 is a.tmp (100) plus b.log (200); the locked file's 400 bytes are not
                    // counted as freed.
                    Assert.Equal(300, recycled.FreedBytes);
                    Assert.False(File.Exists(Path.Combine(junk, "a.tmp")));
                    Assert.True(File.Exists(locked));

                    // The next scan's recycle-bin row holds the two files; cleaning without the
                    // recycle bin deletes the new old file, skips the locked one and empties the bin.
                    string e = Old(Path.Combine(junk, "e.tmp"), 50);
                    items = engine.ScanAll(CancellationToken.None, null);
                    Assert.Equal(new[] { 2, 2 }, new[] { items[0].FileCount, items[1].FileCount });
                    JunkCleanerEngine.CleanSummary deleted = engine.CleanSelected(items, false, CancellationToken.None, null);
                    // The 3 deleted files are e.tmp plus the two files recycled by the first
                    // clean.
                    Assert.Equal(new[] { 3, 1 }, new[] { deleted.DeletedFiles, deleted.SkippedLockedFiles });
                    Assert.False(File.Exists(e));
                    Assert.True(File.Exists(locked));
                }
                Assert.Equal(0, engine.ScanAll(CancellationToken.None, null)[1].FileCount);
                Assert.Contains("[DELETE_FILE] " + Path.Combine(junk, "e.tmp"), File.ReadAllText(SafetyGuard.LogFilePath));
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", xdg);
                if (shipped != null) File.WriteAllText(rulesPath, shipped); else File.Delete(rulesPath);
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void SafetyGuardRefusesEmptyRootProgramAndProtectedFolders()
        {
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string[] refused =
            {
                null, "", Path.GetPathRoot(SafetyGuard.BaseDir), SafetyGuard.BaseDir, profile, profile.ToUpperInvariant(),
                Path.Combine(profile, "Downloads"), Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
            };
            // Each refused path is checked with the second argument true and with it false,
            // matching the dir and file labels in the failure message. The upper-cased profile
            // shows the comparison ignores case.
            foreach (string p in refused)
            {
                Assert.False(SafetyGuard.IsSafeToDeletePath(p, true, true), "dir: " + p);
                Assert.False(SafetyGuard.IsSafeToDeletePath(p, false, true), "file: " + p);
            }
            string err;
            // An empty path also makes SafeDeleteFile itself return false and set a non-empty
            // error.
            Assert.False(SafetyGuard.SafeDeleteFile("", false, false, out err));
            Assert.NotEmpty(err);
            // A plain file under the temp folder is the allowed contrast to the refused list.
            Assert.True(SafetyGuard.IsSafeToDeletePath(Path.Combine(Path.GetTempPath(), "junk.tmp"), false, true));
        }
    }
}
