/*
 * Guards every deletion the program makes and records each action in a plain-text log. A static
 * constructor builds, once on first use, two lists from the special folders: paths protected only
 * as themselves and paths whose whole tree is protected. Inputs go through NormalizePath before
 * any comparison, IsSafeToDeletePath is the gate the file, batch and directory delete methods call
 * first, and locked or failing files are skipped or optionally queued for deletion at reboot.
 * Registry keys are exported to a .reg file with reg.exe before deletion, and the delete goes
 * ahead only if that backup exists or the key is already absent.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Text;

namespace CleanLite
{
    /// <summary>
    /// 统一文件删除保护 + 操作日志（Undo/安全删除防线）
    /// 所有删除/清理动作必须经过此类的安全检查，静默降级占用文件。
    /// </summary>
    public static class SafetyGuard
    {
        /// <summary>
        /// Folders listed here cannot be deleted themselves, but their contents can; the local
        /// application data folder is protected, for example, while files inside its Temp subfolder
        /// pass.
        /// </summary>
        private static readonly HashSet<string> ProtectedExactPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Each entry protects itself and everything below it, matched on a backslash boundary.
        /// </summary>
        private static readonly List<string> ProtectedPrefixes = new List<string>();
        /// <summary>
        /// Serializes log appends from concurrent threads of this process so lines do not
        /// interleave.
        /// </summary>
        private static readonly object LogLock = new object();

        static SafetyGuard()
        {
            InitProtectedPaths();
        }

        public static string BaseDir => AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Each read creates the backups folder if it is missing, so anything that reads
        /// LogFilePath or writes a backup can rely on the folder existing.
        /// </summary>
        public static string BackupDir
        {
            get
            {
                string dir = Path.Combine(BaseDir, "backups");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                return dir;
            }
        }
        public static string LogFilePath => Path.Combine(BackupDir, "operation_log.txt");

        /// <summary>
        /// Folders unavailable on this machine come back empty from GetFolderPath, stay empty after
        /// normalization and are left out of both lists.
        /// </summary>
        private static void InitProtectedPaths()
        {
            string win = NormalizePath(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
            string sys = NormalizePath(Environment.GetFolderPath(Environment.SpecialFolder.System));
            string prog = NormalizePath(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
            string prog86 = NormalizePath(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
            string progData = NormalizePath(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            string userProfile = NormalizePath(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            string roaming = NormalizePath(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            string local = NormalizePath(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            string desktop = NormalizePath(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            string documents = NormalizePath(Environment.GetFolderPath(Environment.SpecialFolder.Personal));
            string pictures = NormalizePath(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
            string videos = NormalizePath(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos));
            string music = NormalizePath(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic));
            // The parent of the profile, e.g. C:\Users for C:\Users\name, so the folder holding
            // all profiles is itself protected.
            string usersRoot = string.IsNullOrEmpty(userProfile) ? "" : NormalizePath(Path.GetDirectoryName(userProfile));
            string selfDir = NormalizePath(BaseDir);

            string[] exact = new string[] {
                win, sys, prog, prog86, progData, userProfile, roaming, local,
                desktop, documents, pictures, videos, music, usersRoot, selfDir,
                NormalizePath(Path.Combine(userProfile, "Downloads"))
            };

            foreach (string p in exact)
                if (!string.IsNullOrEmpty(p)) ProtectedExactPaths.Add(p);

            // 核心系统目录整棵树不允许删除
            if (!string.IsNullOrEmpty(sys)) ProtectedPrefixes.Add(sys);
            // The Windows folder itself is only an exact entry, so its other subfolders such as
            // Temp can be cleaned; only these listed subtrees are blocked entirely.
            if (!string.IsNullOrEmpty(win))
            {
                ProtectedPrefixes.Add(NormalizePath(Path.Combine(win, "SysWOW64")));
                ProtectedPrefixes.Add(NormalizePath(Path.Combine(win, "WinSxS")));
                ProtectedPrefixes.Add(NormalizePath(Path.Combine(win, "Boot")));
                ProtectedPrefixes.Add(NormalizePath(Path.Combine(win, "SystemApps")));
            }

            // 用户核心个人文件夹不允许被删除（只允许清理临时目录）
            if (!string.IsNullOrEmpty(documents)) ProtectedPrefixes.Add(documents);
            if (!string.IsNullOrEmpty(pictures)) ProtectedPrefixes.Add(pictures);
            if (!string.IsNullOrEmpty(videos)) ProtectedPrefixes.Add(videos);
            if (!string.IsNullOrEmpty(music)) ProtectedPrefixes.Add(music);

            // 自身程序目录
            if (!string.IsNullOrEmpty(selfDir)) ProtectedPrefixes.Add(selfDir);
        }

        /// <summary>规范化路径：展开环境变量、转绝对路径、去尾"\"。</summary>
        public static string NormalizePath(string path)
        {
            // Any failure yields an empty string, which IsSafeToDeletePath treats as unsafe.
            if (string.IsNullOrEmpty(path)) return string.Empty;
            try
            {
                // Surrounding whitespace and double quotes are removed before %VAR% expansion, and
                // GetFullPath resolves a relative path against the current directory.
                string expanded = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));
                string full = Path.GetFullPath(expanded);
                // Trailing backslashes are cut, so "C:\" becomes "C:" and "%TEMP%\" compares equal
                // to "%TEMP%".
                return full.TrimEnd('\\');
            }
            catch { return string.Empty; }
        }

        /// <summary>判断某个路径是否可以安全删除。</summary>
        /// <param name="allowTopLevelDirectory">
        /// 若为 true，允许删除位于盘符下一级的目录（例如 D:\旧文件夹）。
        /// 受保护的目录本身及其保护范围仍不可删除。
        /// </param>
        public static bool IsSafeToDeletePath(string path, bool isDirectory, bool allowTopLevelDirectory)
        {
            string norm = NormalizePath(path);
            // An empty result means normalization failed. Because the trailing backslash is
            // removed, a drive root arrives as "C:", and the length test that follows refuses it
            // along with any path of three characters or fewer, while "D:\a" at four passes.
            if (string.IsNullOrEmpty(norm)) return false;

            // 根目录保护
            if (norm.Length <= 3) return false;

            if (ProtectedExactPaths.Contains(norm)) return false;

            foreach (string prefix in ProtectedPrefixes)
            {
                if (string.IsNullOrEmpty(prefix)) continue;
                // Appending the backslash keeps sibling names apart: the System32 prefix blocks
                // "C:\Windows\System32\x.dll" but not a folder named "C:\Windows\System32Old".
                if (norm.Equals(prefix, StringComparison.OrdinalIgnoreCase) ||
                    norm.StartsWith(prefix + "\\", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            // A drive-level folder such as "D:\Old" splits into two segments and is refused as a
            // directory unless allowTopLevelDirectory is true; files never reach this refusal.
            string[] segs = norm.Split('\\');
            if (isDirectory && segs.Length <= 2)
            {
                if (!allowTopLevelDirectory) return false;
            }

            return true;
        }

        /// <summary>
        /// 卸载安装目录保护。
        /// 支持从 Program Files / Program Files (x86) 下卸载软件（真实软件具有足够的路径深度）。
        /// 不允许删除根目录本身、Windows 目录、Program Files 目录本身等。
        /// </summary>
        public static bool IsSafeAppInstallDirectory(string installDir)
        {
            string norm = NormalizePath(installDir);
            // Passing false for allowTopLevelDirectory already refuses two-segment folders such as
            // "D:\App".
            if (!IsSafeToDeletePath(norm, true, false)) return false;

            string[] segs = norm.Split('\\');
            // 绝对路径至少形如 C:\App\... 至少 3 段
            if (segs.Length < 3) return false;

            string win = NormalizePath(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
            // Any folder under Windows is refused here, including subfolders IsSafeToDeletePath
            // alone would allow, such as one below its Temp folder. "C:\Program Files\App" has
            // three segments and passes, while "C:\Program Files" itself is an exact protected
            // path.
            if (!string.IsNullOrEmpty(win) && norm.StartsWith(win + "\\", StringComparison.OrdinalIgnoreCase)) return false;

            return true;
        }

        /// <summary>静默尝试删除文件：先检查安全性, 再处理占用。</summary>
        public static bool SafeDeleteFile(string filePath, bool sendToRecycleBin, bool scheduleRebootIfLocked, out string error)
        {
            error = string.Empty;
            if (!IsSafeToDeletePath(filePath, false, true))
            {
                error = "受系统安全保护，已阻止删除该路径";
                Log("BLOCKED_FILE", filePath + " | " + error);
                return false;
            }

            // A missing file counts as success, so callers see true for paths that are already
            // gone.
            if (!File.Exists(filePath)) return true;

            // Lock state is checked before any attempt. When reboot scheduling succeeds the method
            // returns true while error still describes the outcome, so a non-empty error does not
            // by itself mean failure.
            if (WinApi.IsFileLocked(filePath))
            {
                if (scheduleRebootIfLocked && WinApi.ScheduleDeleteOnReboot(filePath))
                {
                    error = "文件正在被占用，已加入【下次重启自动删除】队列";
                    Log("REBOOT_DELETE_FILE", filePath);
                    return true;
                }
                error = "文件正被其他程序占用，已静默跳过";
                return false;
            }

            try
            {
                if (sendToRecycleBin)
                {
                    if (!WinApi.SilentSendToRecycleBin(new string[] { filePath }))
                    {
                        if (scheduleRebootIfLocked && WinApi.ScheduleDeleteOnReboot(filePath))
                        {
                            error = "文件正在被占用，已加入【下次重启自动删除】队列";
                            Log("REBOOT_DELETE_FILE", filePath);
                            return true;
                        }
                        error = "移入回收站失败或文件被占用，已跳过";
                        return false;
                    }
                }
                else
                {
                    // Resetting attributes lets read-only files be deleted, which File.Delete
                    // would otherwise refuse.
                    File.SetAttributes(filePath, FileAttributes.Normal);
                    File.Delete(filePath);
                }
                Log(sendToRecycleBin ? "RECYCLE_FILE" : "DELETE_FILE", filePath);
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, not only a lock, leads to reboot scheduling when that flag is
                // set.
                if (scheduleRebootIfLocked && WinApi.ScheduleDeleteOnReboot(filePath))
                {
                    error = "文件正在被占用，已加入【下次重启自动删除】队列";
                    Log("REBOOT_DELETE_FILE", filePath);
                    return true;
                }
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// 批量回收文件（一次 Shell 操作，极速），返回成功数量。
        /// 被占用的文件会被静默跳过。
        /// </summary>
        public static int SafeBatchRecycleFiles(List<string> filePaths, out int skippedCount)
        {
            // Unsafe and locked paths add to skippedCount, while files that no longer exist are
            // dropped without counting either way.
            skippedCount = 0;
            List<string> validPaths = new List<string>();
            foreach (string path in filePaths)
            {
                // 扫描阶段已过安全校验，这里只防一些极端情况
                if (!IsSafeToDeletePath(path, false, true))
                {
                    skippedCount++;
                    continue;
                }
                if (!File.Exists(path)) continue;
                if (WinApi.IsFileLocked(path))
                {
                    skippedCount++;
                    continue;
                }
                validPaths.Add(path);
            }

            if (validPaths.Count == 0) return 0;

            if (WinApi.SilentSendToRecycleBin(validPaths))
            {
                // Success of the shell call is checked per file: each path still present
                // afterwards counts as skipped. For 5 paths with 1 locked and 1 missing, 3 are
                // sent; if one of those remains, the result is 2 sent and 2 skipped.
                int sent = 0;
                foreach (string p in validPaths)
                    if (!File.Exists(p)) sent++; else skippedCount++;
                Log("RECYCLE_BATCH", $"count={sent}, skipped={skippedCount}");
                return sent;
            }

            // 批量失败则降级为逐个单删
            int success = 0;
            string err;
            // If the single shell call fails, each path is retried alone through SafeDeleteFile
            // with recycling and no reboot scheduling.
            foreach (string vp in validPaths)
            {
                if (SafeDeleteFile(vp, true, false, out err)) success++; else skippedCount++;
            }
            return success;
        }

        /// <summary>静默尝试删除目录：先检查安全性, 再处理占用。</summary>
        public static bool SafeDeleteDirectory(string dirPath, bool sendToRecycleBin, bool scheduleRebootIfLocked, out string error)
        {
            error = string.Empty;
            // Passing false for allowTopLevelDirectory means drive-level folders such as "D:\Old"
            // are refused here.
            if (!IsSafeToDeletePath(dirPath, true, false))
            {
                error = "受系统安全保护，已阻止删除该目录";
                Log("BLOCKED_DIR", dirPath + " | " + error);
                return false;
            }

            // A missing folder counts as success.
            if (!Directory.Exists(dirPath)) return true;

            try
            {
                if (sendToRecycleBin)
                {
                    bool moved = WinApi.SilentSendToRecycleBin(new string[] { dirPath });
                    // A failed shell call whose folder is nevertheless gone falls through and is
                    // logged as recycled.
                    if (!moved && Directory.Exists(dirPath))
                    {
                        // recycle failed or locked, try partial delete fallback
                        if (scheduleRebootIfLocked)
                        {
                            // Returns true once files are recycled or queued, even though part of
                            // the folder may remain until the next restart.
                            ScheduleDirectoryFilesForReboot(dirPath, true);
                            error = "部分文件被占用，已加入【下次重启自动删除】队列";
                            Log("REBOOT_DELETE_DIR", dirPath);
                            return true;
                        }
                        error = "目录中有文件被占用，已静默跳过";
                        return false;
                    }
                }
                else
                {
                    Directory.Delete(dirPath, true);
                }
                Log(sendToRecycleBin ? "RECYCLE_DIR" : "DELETE_DIR", dirPath);
                return true;
            }
            catch (Exception ex)
            {
                // Here the fallback follows the caller's recycle choice, so a failed permanent
                // delete continues file by file with File.Delete.
                if (scheduleRebootIfLocked)
                {
                    ScheduleDirectoryFilesForReboot(dirPath, sendToRecycleBin);
                    error = "部分文件被占用，已加入【下次重启自动删除】队列";
                    Log("REBOOT_DELETE_DIR", dirPath);
                    return true;
                }
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// This works depth first. Files are deleted (or recycled, when the recycle bin was asked
        /// for) or queued before subfolders are processed, and the folder itself is queued after
        /// its contents. The non-recursive Delete only succeeds once the folder is empty. Errors
        /// while listing are swallowed.
        /// </summary>
        private static void ScheduleDirectoryFilesForReboot(string dirPath, bool sendToRecycleBin)
        {
            try
            {
                foreach (string f in Directory.GetFiles(dirPath))
                {
                    if (sendToRecycleBin)
                    {
                        // A file the shell fails to recycle is queued for reboot; the queue result
                        // is not checked.
                        if (!WinApi.SilentSendToRecycleBin(new string[] { f })) WinApi.ScheduleDeleteOnReboot(f);
                        continue;
                    }
                    try { File.Delete(f); }
                    catch { WinApi.ScheduleDeleteOnReboot(f); }
                }
                foreach (string d in Directory.GetDirectories(dirPath))
                {
                    ScheduleDirectoryFilesForReboot(d, sendToRecycleBin);
                }
                try { Directory.Delete(dirPath, false); }
                catch { WinApi.ScheduleDeleteOnReboot(dirPath); }
            }
            catch { }
        }

        /// <summary>注册表删除前自动备份：将该子树导出为 .reg，存入 backups 目录。</summary>
        public static string BackupRegistryKey(string fullRegPath)
        {
            try
            {
                // Backslashes and slashes become underscores and colons are dropped to form a
                // file-name part; longer names keep their last 80 characters, so the most specific
                // key names survive. The millisecond timestamp keeps backups of the same key
                // apart.
                string safeName = fullRegPath.Replace("\\", "_").Replace(":", "").Replace("/", "_");
                if (safeName.Length > 80) safeName = safeName.Substring(safeName.Length - 80);
                string fileName = $"reg_{DateTime.Now:yyyyMMdd_HHmmss_fff}_{safeName}.reg";
                string filePath = Path.Combine(BackupDir, fileName);

                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = "reg.exe",
                    Arguments = $"export {QuoteArgument(fullRegPath)} {QuoteArgument(filePath)} /y",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using (Process proc = Process.Start(psi))
                {
                    // The wait is capped at 5 seconds; an export still running then is stopped and
                    // its partly written file removed. Success is judged only by the .reg file
                    // existing, not by the exit code.
                    if (!proc.WaitForExit(5000))
                    {
                        proc.Kill();
                        proc.WaitForExit();
                        File.Delete(filePath);
                    }
                }
                if (File.Exists(filePath))
                {
                    Log("BACKUP_REG", fullRegPath + " -> " + filePath);
                    return filePath;
                }
            }
            catch { }
            // Any failure, including a failed start or an export that left no file, returns an
            // empty string, which SafeDeleteRegistryKey treats as no backup.
            return string.Empty;
        }

        /// <summary>将单个参数按命令行规则加引号并转义。</summary>
        private static string QuoteArgument(string value)
        {
            // Quotes one argument by the Windows command-line parsing rules: backslashes stay
            // literal unless they precede a quote, where they are doubled and one more escapes the
            // quote, and a trailing run is doubled before the closing quote. C:\dir\ becomes
            // "C:\dir\\", and a"b becomes "a\"b".
            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char ch in value)
            {
                // Backslashes are held back until the next character shows whether they precede a
                // quote.
                if (ch == '\\') { backslashes++; continue; }
                sb.Append('\\', ch == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                sb.Append(ch);
            }
            // Doubling the trailing run stops the closing quote from being read as escaped.
            sb.Append('\\', backslashes * 2);
            return sb.Append('"').ToString();
        }

        /// <summary>安全删除注册表子项（先备份）。</summary>
        public static bool SafeDeleteRegistryKey(string fullRegPath, out string error)
        {
            error = string.Empty;
            if (string.IsNullOrEmpty(fullRegPath)) { error = "路径为空"; return false; }

            // A path needs a hive plus at least two key levels. "HKCU\Software" has two parts and
            // is refused, while "HKCU\Software\App" is allowed.
            string[] parts = fullRegPath.Split('\\');
            if (parts.Length < 3)
            {
                error = "受保护的核心注册表节点，禁止删除";
                Log("BLOCKED_REG", fullRegPath);
                return false;
            }

            // 自动备份整个子树
            string backupPath = BackupRegistryKey(fullRegPath);

            try
            {
                // An unknown hive ends here with no log entry; the backup attempt has already run
                // by this point.
                RegistryKey root = ResolveRootHive(parts[0]);
                if (root == null) { error = "无法识别的注册表根键"; return false; }
                string subKey = string.Join("\\", parts, 1, parts.Length - 1);
                // A key that still exists is deleted only once its backup file was written.
                if (string.IsNullOrEmpty(backupPath))
                {
                    // With no backup file, a key that exists blocks the deletion, while a key
                    // already absent continues to the delete.
                    using (RegistryKey existing = root.OpenSubKey(subKey))
                        if (existing != null) { error = "注册表备份失败，已取消删除"; Log("BLOCKED_REG", fullRegPath + " | " + error); return false; }
                }
                // With throwOnMissingSubKey false a missing key raises no error, so deleting an
                // absent key returns true.
                root.DeleteSubKeyTree(subKey, false);
                Log("DELETE_REG", fullRegPath);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Accepts the short or long name of three hives, ignoring case and surrounding spaces; any
        /// other hive, such as HKEY_USERS, returns null.
        /// </summary>
        public static RegistryKey ResolveRootHive(string hiveName)
        {
            if (string.IsNullOrEmpty(hiveName)) return null;
            string canonical = hiveName.Trim().ToUpperInvariant();
            if (canonical == "HKCU" || canonical == "HKEY_CURRENT_USER") return Registry.CurrentUser;
            if (canonical == "HKLM" || canonical == "HKEY_LOCAL_MACHINE") return Registry.LocalMachine;
            if (canonical == "HKCR" || canonical == "HKEY_CLASSES_ROOT") return Registry.ClassesRoot;
            return null;
        }

        /// <summary>写操作日志（纯文本形式保存到 backups/operation_log.txt）。</summary>
        public static void Log(string action, string detail)
        {
            // Logging failures are swallowed so a delete never fails because its log line could
            // not be written.
            try
            {
                lock (LogLock)
                {
                    // One line per entry: a timestamp to the second, the action tag in brackets,
                    // then the detail.
                    string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{action}] {detail}{Environment.NewLine}";
                    File.AppendAllText(LogFilePath, line, Encoding.UTF8);
                }
            }
            catch { }
        }
    }
}
