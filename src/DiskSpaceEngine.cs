/*
 * Walks a target folder to total its file sizes, split them across the first-level subfolders, and
 * collect files at or above a size threshold. Analyze first counts the files lying directly in the
 * root. It then walks each first-level folder depth-first with an explicit stack. ScanFiles adds
 * every readable file to the shared result, and also to the current folder's usage item when one
 * is passed. Percentages are filled in only after every walk has ended, because they divide by the
 * grand total. Both lists are then sorted largest first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace CleanLite
{
    public class DiskLargeFileItem
    {
        public string FullPath { get; set; }
        public long SizeBytes { get; set; }
        public DateTime LastWriteTime { get; set; }
    }

    public class DiskFolderUsageItem
    {
        public string FullPath { get; set; }
        public long SizeBytes { get; set; }
        public double Percent { get; set; }
        public int FileCount { get; set; }
    }

    public class DiskAnalysisResult
    {
        public string TargetRoot { get; set; }
        public int TotalScannedFiles { get; set; }
        public long TotalScannedBytes { get; set; }
        /// <summary>不小于阈值的文件，按体积从大到小</summary>
        public List<DiskLargeFileItem> LargeFiles { get; set; }
        /// <summary>目标下每个一级文件夹的占用，按体积从大到小</summary>
        public List<DiskFolderUsageItem> TopFolders { get; set; }

        public DiskAnalysisResult()
        {
            LargeFiles = new List<DiskLargeFileItem>();
            TopFolders = new List<DiskFolderUsageItem>();
        }
    }

    /// <summary>
    /// 空间分析：统计目标下各一级文件夹的占用，并找出超过阈值的大文件。
    /// 不跟随联接点/符号链接，无权限的目录静默跳过；取消时返回已扫描的部分。
    /// </summary>
    public class DiskSpaceEngine
    {
        /// <summary>
        /// Cancellation is checked only between folders and directories, so a directory already
        /// being listed is finished first. The result then holds whatever was counted so far.
        /// onProgress receives a message, a 1-based folder index and the folder count.
        /// </summary>
        public DiskAnalysisResult Analyze(string root, long minFileBytes, CancellationToken token, Action<string, int, int> onProgress)
        {
            DiskAnalysisResult result = new DiskAnalysisResult();
            result.TargetRoot = root;
            Stopwatch watch = Stopwatch.StartNew();

            DirectoryInfo rootDir = new DirectoryInfo(root);
            List<DirectoryInfo> firstLevel = new List<DirectoryInfo>();
            // If the root's files or its folder list cannot be read, the error is logged and the
            // walk continues with whatever first-level folders were collected before the failure,
            // possibly none.
            try
            {
                // Files lying directly in the target count toward the totals but belong to no
                // first-level folder.
                ScanFiles(rootDir, minFileBytes, result, null);
                foreach (DirectoryInfo sub in rootDir.GetDirectories())
                {
                    if ((sub.Attributes & FileAttributes.ReparsePoint) == 0) firstLevel.Add(sub);
                }
            }
            catch (Exception ex)
            {
                SafetyGuard.Log("DISK_SCAN_SKIP", root + " | " + ex.Message);
            }

            for (int i = 0; i < firstLevel.Count && !token.IsCancellationRequested; i++)
            {
                DirectoryInfo top = firstLevel[i];
                onProgress?.Invoke($"正在扫描 {top.FullName}  |  已扫 {result.TotalScannedFiles:N0} 个文件 ({FormatHelper.FormatBytes(result.TotalScannedBytes)}) · {(int)watch.Elapsed.TotalSeconds}秒（大目录文件较多，请耐心等待或点右侧停止）", i + 1, firstLevel.Count);

                // The usage item is added before its walk, so it stays in TopFolders with its
                // partial sum if cancellation stops the walk.
                DiskFolderUsageItem usage = new DiskFolderUsageItem { FullPath = top.FullName };
                result.TopFolders.Add(usage);

                Stack<DirectoryInfo> stack = new Stack<DirectoryInfo>();
                stack.Push(top);
                while (stack.Count > 0 && !token.IsCancellationRequested)
                {
                    DirectoryInfo cur = stack.Pop();
                    // A directory that cannot be listed is skipped together with its whole
                    // subtree. Files already counted from it stay counted.
                    try
                    {
                        ScanFiles(cur, minFileBytes, result, usage);
                        foreach (DirectoryInfo sub in cur.GetDirectories())
                        {
                            // Junctions and symbolic links are not followed, so a link cannot loop
                            // the walk or count another folder's space twice.
                            if ((sub.Attributes & FileAttributes.ReparsePoint) == 0) stack.Push(sub);
                        }
                    }
                    catch { }
                }
            }

            foreach (DiskFolderUsageItem f in result.TopFolders)
            {
                // For example, a folder holding 300 bytes out of 1,200 scanned gets 25.0. The
                // total also includes root-level files, so folder percentages can add up to less
                // than 100.
                f.Percent = result.TotalScannedBytes > 0 ? f.SizeBytes * 100.0 / result.TotalScannedBytes : 0;
            }
            result.TopFolders.Sort((a, b) => b.SizeBytes.CompareTo(a.SizeBytes));
            result.LargeFiles.Sort((a, b) => b.SizeBytes.CompareTo(a.SizeBytes));
            return result;
        }

        private static void ScanFiles(DirectoryInfo dir, long minFileBytes, DiskAnalysisResult result, DiskFolderUsageItem usage)
        {
            foreach (FileInfo file in dir.GetFiles())
            {
                long len;
                // A file whose length cannot be read is skipped entirely and adds to no total or
                // count.
                try { len = file.Length; } catch { continue; }
                result.TotalScannedFiles++;
                result.TotalScannedBytes += len;
                if (usage != null)
                {
                    usage.FileCount++;
                    usage.SizeBytes += len;
                }
                // The threshold is inclusive, so a minFileBytes of 0 or less lists every file.
                if (len >= minFileBytes)
                {
                    result.LargeFiles.Add(new DiskLargeFileItem { FullPath = file.FullName, SizeBytes = len, LastWriteTime = file.LastWriteTime });
                }
            }
        }
    }
}
