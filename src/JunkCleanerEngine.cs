/*
 * Finds and removes junk files by rules read from rules\junk_rules.json under the program folder,
 * or by two built-in rules when that file is missing, unreadable or holds no rules. ScanAll walks
 * each rule's folders, or queries the recycle bin, and fills one JunkScanItem per rule with the
 * matched paths, the file count and the total size. CleanSelected then consumes those items,
 * deleting or recycling their files through SafetyGuard and rewriting each item's counts and
 * status. Because CleanSelected relies on the scan's MatchedFiles lists and empties them
 * afterwards, cleaning again needs a fresh scan.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace CleanLite
{
    /// <summary>垃圾扫描与清理引擎（规则文件由 rules\junk_rules.json 提供）。</summary>
    public class JunkCleanerEngine
    {
        /// <summary>
        /// Totals for one CleanSelected call, summed across every selected item; recycle-bin items
        /// add the counts and bytes their scan reported rather than a fresh measurement.
        /// </summary>
        public class CleanSummary
        {
            public int DeletedFiles { get; set; }
            public int SkippedLockedFiles { get; set; }
            public long FreedBytes { get; set; }
        }

        /// <summary>
        /// Parse errors are logged and then fall through to the built-in rules; a file that parses
        /// to null or to an empty rule list also falls back, but without a log entry.
        /// </summary>
        public List<JunkRule> LoadRules()
        {
            string rulesPath = Path.Combine(Path.Combine(SafetyGuard.BaseDir, "rules"), "junk_rules.json");
            if (File.Exists(rulesPath))
            {
                try
                {
                    string json = File.ReadAllText(rulesPath, Encoding.UTF8);
                    System.Web.Script.Serialization.JavaScriptSerializer serializer =
                        new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 10485760 };
                    JunkRuleConfig config = serializer.Deserialize<JunkRuleConfig>(json);
                    if (config != null && config.rules != null && config.rules.Count > 0)
                        return config.rules;
                }
                catch (Exception ex)
                {
                    SafetyGuard.Log("RULE_LOAD_ERR", "junk_rules.json: " + ex.Message);
                }
            }

            // 兜底极简规则（仅 user_temp + recycle_bin）
            List<JunkRule> fallback = new List<JunkRule>();
            // Temp files younger than one hour are left alone, because minAgeHours = 1 makes the
            // scan skip anything written within the last hour.
            fallback.Add(new JunkRule
            {
                id = "user_temp", category = "系统垃圾", name = "当前用户临时文件",
                description = "系统和软件运行时产生的临时缓存文件", risk = "safe", defaultChecked = true,
                type = "directory", paths = new List<string> { "%TEMP%" },
                patterns = new List<string> { "*.*" }, minAgeHours = 1
            });
            // This rule has no paths: its type sends ScanAll to the shell recycle-bin query
            // instead of a folder walk.
            fallback.Add(new JunkRule
            {
                id = "recycle_bin", category = "系统垃圾", name = "Windows 回收站",
                description = "已删除并存放在回收站中的文件", risk = "safe", defaultChecked = true,
                type = "recycle_bin"
            });
            return fallback;
        }

        /// <summary>按规则逐项扫描，返回每条规则的扫描结果。</summary>
        public List<JunkScanItem> ScanAll(CancellationToken token, Action<string, int, int> onProgress)
        {
            // Rules are read from disk again on every scan, so edits to the JSON file apply to the
            // next scan.
            List<JunkRule> rules = LoadRules();
            List<JunkScanItem> results = new List<JunkScanItem>();
            for (int idx = 0; idx < rules.Count; idx++)
            {
                // Cancellation is checked only between rules here; a rule cut short inside
                // ScanRuleDirectories is still added to results with the files found so far.
                if (token.IsCancellationRequested) break;
                JunkRule rule = rules[idx];
                // The callback receives a one-based position, e.g. 2 and 5 while the second of
                // five rules is scanned.
                onProgress?.Invoke("正在扫描: " + rule.name, idx + 1, rules.Count);

                JunkScanItem item = new JunkScanItem();
                item.Rule = rule;
                // Preselection comes from the rule; CleanSelected later acts only on items whose
                // Selected flag is true.
                item.Selected = rule.defaultChecked;
                if (string.Equals(rule.type, "recycle_bin", StringComparison.OrdinalIgnoreCase))
                {
                    long bytes, count;
                    WinApi.QueryRecycleBin(out bytes, out count);
                    item.TotalBytes = bytes;
                    // The shell reports a long count; it is clamped so a very large count cannot
                    // overflow the int field.
                    item.FileCount = (int)Math.Min(count, int.MaxValue);
                    item.StatusText = item.FileCount > 0 ? "可清空" : "已清空";
                }
                else
                {
                    ScanRuleDirectories(rule, item, token);
                    item.StatusText = item.FileCount > 0 ? "发现垃圾" : "很干净";
                }
                results.Add(item);
            }
            return results;
        }

        /// <summary>
        /// Walks every path of the rule depth-first with an explicit stack, adding each qualifying
        /// file to item. A file must pass the exclusion list, SafetyGuard's file safety check,
        /// de-duplication and the age limit. A listing error for one pattern or one folder is
        /// swallowed so the rest of the tree is still scanned.
        /// </summary>
        private void ScanRuleDirectories(JunkRule rule, JunkScanItem item, CancellationToken token)
        {
            // For minAgeHours 24 the cutoff is now minus 24 hours, and a file last written 3 hours
            // ago is later skipped; a zero or negative value gives a cutoff of now, but the age
            // test below only runs when minAgeHours is positive.
            DateTime cutoff = DateTime.Now.AddHours(-Math.Max(0, rule.minAgeHours));
            // A rule with no patterns matches every file.
            List<string> patterns = (rule.patterns != null && rule.patterns.Count > 0)
                ? rule.patterns
                : new List<string> { "*.*" };
            // A file matched by two patterns, such as "*.*" and "*.tmp", or reached from two
            // paths, is added once.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (string rawPath in rule.paths)
            {
                if (token.IsCancellationRequested) return;
                // Variables such as %TEMP% are expanded here; a path that cannot be normalized or
                // does not exist is skipped.
                string root = SafetyGuard.NormalizePath(rawPath);
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) continue;

                Stack<string> pending = new Stack<string>();
                pending.Push(root);
                while (pending.Count > 0 && !token.IsCancellationRequested)
                {
                    string dir = pending.Pop();
                    // An excluded folder is skipped together with its whole subtree, because its
                    // subfolders are never pushed.
                    if (IsExcludedPath(dir, rule.excludeNames)) continue;

                    foreach (string pattern in patterns)
                    {
                        try
                        {
                            string[] files = Directory.GetFiles(dir, pattern);
                            foreach (string file in files)
                            {
                                if (token.IsCancellationRequested) return;
                                // The checks short-circuit, so a file enters seen only after
                                // passing exclusion and safety; entering it before the age test
                                // means a file too young for one pattern is not examined again for
                                // the next, which would give the same answer.
                                if (IsExcludedPath(file, rule.excludeNames) || !SafetyGuard.IsSafeToDeletePath(file, false, true) || !seen.Add(file)) continue;
                                try
                                {
                                    FileInfo info = new FileInfo(file);
                                    // LastWriteTime is local time, matching the DateTime.Now
                                    // cutoff.
                                    if (rule.minAgeHours > 0 && info.LastWriteTime > cutoff) continue;
                                    item.MatchedFiles.Add(file);
                                    item.FileCount++;
                                    // The size is read at scan time; CleanSelected later subtracts
                                    // the bytes it actually freed from this total.
                                    item.TotalBytes += info.Length;
                                }
                                catch { }
                            }
                        }
                        catch { }
                    }

                    try
                    {
                        // Subfolders are pushed in listing order and popped in reverse, so the
                        // walk order is not alphabetical.
                        foreach (string sub in Directory.GetDirectories(dir))
                        {
                            try
                            {
                                // 跳过符号链接/目录联接
                                if ((File.GetAttributes(sub) & FileAttributes.ReparsePoint) != 0) continue;
                                pending.Push(sub);
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Case-insensitive substring test against the whole path, not just the last name: an
        /// exclude entry "cache" excludes both "C:\Temp\Cache\a.tmp" and "C:\Temp\mycache.log". A
        /// null or empty list excludes nothing, and empty entries are ignored.
        /// </summary>
        private bool IsExcludedPath(string path, List<string> excludes)
        {
            if (excludes == null || excludes.Count == 0) return false;
            foreach (string exclude in excludes)
            {
                if (!string.IsNullOrEmpty(exclude) && path.IndexOf(exclude, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>清理所有已勾选的扫描项，返回清理汇总。</summary>
        public CleanSummary CleanSelected(List<JunkScanItem> items, bool sendToRecycleBin, CancellationToken token, Action<string, int, int> onProgress)
        {
            // Recycling hands matched files to SafetyGuard in batches of this size; for 250 files
            // the batches are 120, 120 and 10.
            const int BatchSize = 120;
            CleanSummary summary = new CleanSummary();

            // Progress denominator: each selected recycle-bin item counts one step, each other
            // item counts its file count with a minimum of one. Two items, the recycle bin and a
            // folder rule with 250 files, give 251.
            int totalSteps = 0;
            foreach (JunkScanItem item in items)
            {
                if (!item.Selected) continue;
                if (string.Equals(item.Rule.type, "recycle_bin", StringComparison.OrdinalIgnoreCase))
                    totalSteps++;
                else
                    totalSteps += Math.Max(1, item.MatchedFiles.Count);
            }
            // Keeps the progress denominator above zero when nothing is selected.
            if (totalSteps == 0) totalSteps = 1;

            int processed = 0;
            foreach (JunkScanItem item in items)
            {
                if (token.IsCancellationRequested) break;
                if (!item.Selected) continue;

                if (string.Equals(item.Rule.type, "recycle_bin", StringComparison.OrdinalIgnoreCase))
                {
                    if (onProgress != null) onProgress("正在清空回收站...", ++processed, totalSteps);
                    // Emptying is attempted only if the scan found something; an already empty bin
                    // keeps its status.
                    if (item.FileCount > 0 || item.TotalBytes > 0)
                    {
                        if (WinApi.EmptyRecycleBin())
                        {
                            summary.DeletedFiles += item.FileCount;
                            summary.FreedBytes += item.TotalBytes;
                            item.FileCount = 0;
                            item.TotalBytes = 0;
                            item.StatusText = "已清空";
                            SafetyGuard.Log("EMPTY_RECYCLE_BIN", "OK");
                        }
                        else
                        {
                            item.StatusText = "跳过/无权限";
                        }
                    }
                    continue;
                }

                int cleaned = 0;
                int skipped = 0;
                long freed = 0;

                // Recycling goes through one shell call per batch; the other branch deletes
                // permanently, one file at a time.
                if (sendToRecycleBin)
                {
                    for (int start = 0; start < item.MatchedFiles.Count; start += BatchSize)
                    {
                        if (token.IsCancellationRequested) break;
                        int batchCount = Math.Min(BatchSize, item.MatchedFiles.Count - start);
                        List<string> batch = new List<string>(batchCount);
                        Dictionary<string, long> sizes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                        for (int k = 0; k < batchCount; k++)
                        {
                            string file = item.MatchedFiles[start + k];
                            try
                            {
                                // Files that vanished since the scan, or whose size cannot be
                                // read, are left out of both the batch and sizes.
                                if (File.Exists(file))
                                {
                                    sizes[file] = new FileInfo(file).Length;
                                    batch.Add(file);
                                }
                            }
                            catch { }
                        }

                        int batchSkipped;
                        int batchSent = SafetyGuard.SafeBatchRecycleFiles(batch, out batchSkipped);
                        // Freed bytes are counted per file by whether it is gone after the batch,
                        // using sizes measured just before, so a file the shell left behind adds
                        // nothing.
                        foreach (KeyValuePair<string, long> entry in sizes)
                        {
                            if (!File.Exists(entry.Key))
                            {
                                freed += entry.Value;
                                summary.FreedBytes += entry.Value;
                            }
                        }
                        cleaned += batchSent;
                        skipped += batchSkipped;
                        summary.DeletedFiles += batchSent;
                        summary.SkippedLockedFiles += batchSkipped;
                        // Progress advances by the whole batch, including files dropped because
                        // they no longer existed.
                        processed += batchCount;
                        onProgress?.Invoke(string.Format("正在静默清理 {0} ({1}/{2})...", item.Rule.name,
                            Math.Min(start + batchCount, item.MatchedFiles.Count), item.MatchedFiles.Count), processed, totalSteps);
                    }
                }
                else
                {
                    for (int k = 0; k < item.MatchedFiles.Count; k++)
                    {
                        if (token.IsCancellationRequested) break;
                        string file = item.MatchedFiles[k];
                        processed++;
                        // Progress is reported on every 40th step and on the item's last file;
                        // processed runs across all items, so the 40 is counted globally.
                        if (processed % 40 == 0 || k == item.MatchedFiles.Count - 1)
                            onProgress?.Invoke("正在清理: " + item.Rule.name, processed, totalSteps);

                        long size;
                        try
                        {
                            // A file already gone is counted neither as cleaned nor as skipped.
                            if (!File.Exists(file)) continue;
                            size = new FileInfo(file).Length;
                        }
                        catch { continue; }

                        string err;
                        // Passing false for both flags means a permanent delete with no reboot
                        // scheduling, so a locked file is counted as skipped.
                        if (SafetyGuard.SafeDeleteFile(file, false, false, out err))
                        {
                            cleaned++;
                            freed += size;
                            summary.DeletedFiles++;
                            summary.FreedBytes += size;
                        }
                        else
                        {
                            skipped++;
                            summary.SkippedLockedFiles++;
                        }
                    }
                }

                // After cleaning, FileCount holds only the skipped files, TotalBytes drops by the
                // freed bytes with a floor of zero, and MatchedFiles is emptied. For a scan of 100
                // files totalling 50 MB where 90 files of 45 MB are freed, the item shows 10 files
                // and 5 MB.
                item.FileCount = skipped;
                item.TotalBytes = Math.Max(0, item.TotalBytes - freed);
                item.MatchedFiles.Clear();
                if (cleaned > 0 && skipped == 0)
                    item.StatusText = string.Format("已清理 {0} 项", cleaned);
                else if (cleaned > 0 && skipped > 0)
                    item.StatusText = string.Format("已清 {0} 项 (跳过占用 {1})", cleaned, skipped);
                else if (skipped > 0)
                    item.StatusText = string.Format("跳过 {0} 项(占用或需管理员)", skipped);
                else
                    item.StatusText = "无需清理";
            }
            return summary;
        }
    }
}
