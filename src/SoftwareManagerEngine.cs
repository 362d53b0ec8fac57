/*
 * Builds the installed-software list from the Windows Uninstall registry keys, runs a chosen
 * program's own uninstaller, and then finds and removes what it left behind. LoadInstalledApps
 * reads three hive/path pairs into one sorted, de-duplicated list of InstalledApp records, and
 * ScanInstalledApps can add a risk score to each one. After LaunchUninstallerAndWait returns,
 * ScanResiduals uses the same InstalledApp to collect leftover directories, registry keys,
 * shortcuts, startup entries and scheduled tasks as ResidualItem objects. CleanResiduals then
 * deletes only the items marked Selected. The PathOrKey strings built during the scan are the
 * exact keys the clean step uses to find each item again, so the two methods must keep matching
 * formats.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using System.Diagnostics;

namespace CleanLite
{
    public class SoftwareManagerEngine
    {
        /// <summary>
        /// Native 64-bit view of the Uninstall key; the 32-bit path below is the WOW6432Node
        /// redirect of the same list, so both must be read to see every machine-wide program.
        /// </summary>
        private const string UninstallPath64 = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        private const string UninstallPath32 = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// The calls below run in a fixed order and share one dedup set, so the first source to
        /// report a DisplayName|DisplayVersion pair wins. HKLM 64-bit comes first, then the 32-bit
        /// view, then HKCU. For example, a per-user copy of "Foo|1.0" is dropped when HKLM already
        /// listed it.
        /// </summary>
        public List<InstalledApp> LoadInstalledApps()
        {
            var list = new List<InstalledApp>();
            var dedup = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            
            ReadUninstallKey(Registry.LocalMachine, "HKLM", UninstallPath64, list, dedup);
            ReadUninstallKey(Registry.LocalMachine, "HKLM", UninstallPath32, list, dedup);
            ReadUninstallKey(Registry.CurrentUser, "HKCU", UninstallPath64, list, dedup);

            // Sorts by name with ordinal, case-insensitive comparison, so "alpha" and "Alpha" sort
            // together.
            list.Sort((a, b) => string.Compare(a.DisplayName, b.DisplayName, StringComparison.OrdinalIgnoreCase));
            return list;
        }

        /// <summary>读取已装软件；需要深度体检时用同一份系统快照为每款软件打分。</summary>
        public List<InstalledApp> ScanInstalledApps(StartupManagerEngine startupEngine, bool withDeepRogueAudit)
        {
            // A single snapshot is built once and shared by every app in the loop, so the system
            // is not probed again for each program. It is only built when the deep audit is
            // requested.
            List<InstalledApp> apps = LoadInstalledApps();
            if (withDeepRogueAudit)
            {
                RogueDetectorEngine rogue = new RogueDetectorEngine();
                RogueDetectorEngine.SystemAuditSnapshot snapshot = rogue.BuildSnapshot(startupEngine);
                foreach (InstalledApp app in apps) app.Risk = rogue.EvaluateApp(app, snapshot);
            }
            return apps;
        }

        /// <summary>
        /// Adds one InstalledApp for each subkey that passes the hide filters below. The outer try
        /// covers a missing or unreadable parent key, and the inner try means a failure on one
        /// entry skips only that entry.
        /// </summary>
        private void ReadUninstallKey(RegistryKey root, string hiveLabel, string subKeyPath, List<InstalledApp> list, HashSet<string> dedup)
        {
            try
            {
                using (var parent = root.OpenSubKey(subKeyPath, false))
                {
                    if (parent == null) return;
                    foreach (var keyId in parent.GetSubKeyNames())
                    {
                        try
                        {
                            using (var sub = parent.OpenSubKey(keyId, false))
                            {
                                if (sub == null) continue;

                                // 1. 过滤系统更新/系统组件（隐藏级过滤，不在卸载列表显示）
                                var sysComponent = sub.GetValue("SystemComponent");
                                // The value is compared through ToString, so a DWORD 1 and a
                                // string "1" are both treated as system components and hidden.
                                if (sysComponent != null && sysComponent.ToString() == "1") continue;

                                var parentName = sub.GetValue("ParentKeyName");
                                // Any non-empty ParentKeyName marks an entry attached to another
                                // product, such as a patch or sub-component, so it is left out of
                                // the list.
                                if (parentName != null && !string.IsNullOrEmpty(parentName.ToString())) continue;

                                // 展示层：补丁 / ReleaseType / DisplayName / SystemComponent 四层强规则隐藏过滤
                                string displayName = GetStr(sub, "DisplayName");
                                if (string.IsNullOrWhiteSpace(displayName)) continue;
                                // Hides short KB-style patch names: "KB1234567" has 9 characters
                                // and is skipped, while a longer name such as "KB Tools Suite Pro"
                                // (18 characters) is kept.
                                if (displayName.StartsWith("KB", StringComparison.OrdinalIgnoreCase) && displayName.Length < 14) continue;

                                string releaseType = GetStr(sub, "ReleaseType");
                                // A substring test, so both "Update" and "Security Update" release
                                // types are hidden.
                                if (releaseType.IndexOf("Update", StringComparison.OrdinalIgnoreCase) >= 0) continue;

                                string version = GetStr(sub, "DisplayVersion");

                                // 使用 DisplayName + '|' + DisplayVersion 双重去重
                                string dedupKey = displayName.Trim() + "|" + version.Trim();
                                if (dedup.Contains(dedupKey)) continue;
                                dedup.Add(dedupKey);

                                var app = new InstalledApp();
                                app.KeyId = keyId;
                                app.RegistryHive = hiveLabel;
                                app.RegistrySubKey = subKeyPath + "\\" + keyId;
                                app.DisplayName = displayName.Trim();
                                // A missing version is shown as "-", but the dedup key above uses
                                // the empty string.
                                app.DisplayVersion = string.IsNullOrEmpty(version) ? "-" : version.Trim();
                                app.Publisher = GetStr(sub, "Publisher").Trim();
                                app.InstallDate = FormatHelper.FormatInstallDate(GetStr(sub, "InstallDate"));
                                // Quotes are stripped because some installers store the location
                                // wrapped in quotes, and the Directory.Exists checks used later
                                // would fail on a quoted path.
                                app.InstallLocation = GetStr(sub, "InstallLocation").Trim().Trim('"');
                                app.UninstallString = GetStr(sub, "UninstallString").Trim();
                                app.QuietUninstallString = GetStr(sub, "QuietUninstallString").Trim();
                                app.DisplayIcon = GetStr(sub, "DisplayIcon").Trim();

                                var sizeKb = sub.GetValue("EstimatedSize");
                                long kb;
                                // EstimatedSize is in kilobytes. A value of 2048 becomes 2048 *
                                // 1024 = 2,097,152 bytes. Missing, unparsable or zero values leave
                                // EstimatedBytes unchanged.
                                if (sizeKb != null && long.TryParse(sizeKb.ToString(), out kb) && kb > 0)
                                {
                                    app.EstimatedBytes = kb * 1024;
                                }

                                // 自动探测主进程路径
                                app.MainExecutablePath = ResolveMainExe(app);
                                // When no install location is registered, the folder of the
                                // resolved executable is used, but only if SafetyGuard accepts it.
                                // Later residual scans then delete that folder, so the guard check
                                // here matters.
                                if (string.IsNullOrEmpty(app.InstallLocation) && !string.IsNullOrEmpty(app.MainExecutablePath) && File.Exists(app.MainExecutablePath))
                                {
                                    string dir = Path.GetDirectoryName(app.MainExecutablePath);
                                    if (SafetyGuard.IsSafeAppInstallDirectory(dir)) 
                                        app.InstallLocation = dir;
                                }

                                list.Add(app);
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Tries three sources in order and returns the first existing .exe, or an empty string if
        /// none is found. Step 3 depends on InstallLocation, which at this point is only the
        /// registry value, not the fallback set afterwards.
        /// </summary>
        private string ResolveMainExe(InstalledApp app)
        {
            // 1. 从 DisplayIcon 提取 (最可靠，通常指向待卸载软件自身的 exe)
            if (!string.IsNullOrEmpty(app.DisplayIcon))
            {
                string icon = app.DisplayIcon;
                int comma = icon.LastIndexOf(',');
                // Removes the icon index. For example, "\"C:\\App\\a.exe\",0" becomes
                // "\"C:\\App\\a.exe\"", and the trim then gives C:\App\a.exe. A comma at position
                // 0 is not treated as an index separator.
                if (comma > 0) icon = icon.Substring(0, comma);
                icon = icon.Trim('"', ' ');
                if (icon.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(icon))
                    return icon;
            }

            // 2. 从卸载命令中推断 (排除 msiexec)
            if (!string.IsNullOrEmpty(app.UninstallString))
            {
                string exePath = WinApi.ExtractExePathFromCommand(app.UninstallString);
                // msiexec is excluded because an MSI uninstall command points at the shared
                // Windows installer, not at the program itself.
                if (!string.IsNullOrEmpty(exePath) && exePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) &&
                    exePath.IndexOf("msiexec", StringComparison.OrdinalIgnoreCase) < 0 &&
                    File.Exists(exePath))
                {
                    return exePath;
                }
            }

            // 3. 取安装目录下的首个 exe
            if (!string.IsNullOrEmpty(app.InstallLocation) && Directory.Exists(app.InstallLocation))
            {
                try
                {
                    var files = Directory.GetFiles(app.InstallLocation, "*.exe");
                    // Takes whatever file GetFiles returns first among the top-level .exe files.
                    // Subfolders are not searched.
                    if (files.Length > 0) return files[0];
                }
                catch { }
            }
            return string.Empty;
        }

        /// <summary>
        /// Turns any registry value into a string and never returns null, so callers can Trim or
        /// IndexOf without checking.
        /// </summary>
        private string GetStr(RegistryKey key, string name) 
        { 
            object val = key.GetValue(name);
            return val == null ? string.Empty : val.ToString();
        }

        /// <summary>
        /// Prefers QuietUninstallString only when asked and when one exists, and otherwise uses
        /// UninstallString. It blocks the calling thread for up to ten minutes plus 1.5 seconds. It
        /// returns true as soon as the process was started, whatever its exit code and whether or
        /// not the wait ran out. The message text tells the user that a residual scan follows.
        /// </summary>
        public bool LaunchUninstallerAndWait(InstalledApp app, bool preferQuiet, out string message)
        {
            message = string.Empty;
            string cmdLine = (preferQuiet && !string.IsNullOrEmpty(app.QuietUninstallString)) ? app.QuietUninstallString : app.UninstallString;
            if (string.IsNullOrEmpty(cmdLine))
            {
                message = "该软件没有注册标准卸载命令，可直接执行【深度清理残留】来强制移除。";
                return false;
            }

            try
            {
                string fileName, arguments;
                SplitCommandLine(cmdLine, out fileName, out arguments);

                // UseShellExecute lets the shell resolve .msi, .bat and .cmd targets as well as
                // plain executables.
                var psi = new ProcessStartInfo { FileName = fileName, Arguments = arguments, UseShellExecute = true };
                SafetyGuard.Log("LAUNCH_UNINSTALL", app.DisplayName + " | " + cmdLine);
                var proc = Process.Start(psi);
                // If Process.Start returns no process object, nothing is awaited, but the method
                // still reports success.
                if (proc != null)
                {
                    proc.WaitForExit(600000); // 阻塞等待最多 10 分钟
                    Thread.Sleep(1500); // 确保残留进程释放
                    proc.Dispose();
                }
                
                message = "卸载程序已执行完毕，正在为你扫描可能遗留的文件与注册表残留...";
                return true;
            }
            catch (Exception ex)
            {
                message = "启动卸载程序失败：" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Splits a raw uninstall command into an executable and its arguments after expanding
        /// environment variables. Three cases are tried in order: a leading quoted path, the first
        /// known extension, and the first space. If nothing matches, the whole command is the file
        /// name.
        /// </summary>
        private void SplitCommandLine(string cmd, out string fileName, out string arguments)
        {
            cmd = Environment.ExpandEnvironmentVariables(cmd.Trim());
            fileName = cmd;
            arguments = string.Empty;

            if (cmd.StartsWith("\""))
            {
                int secondQuote = cmd.IndexOf('"', 1);
                if (secondQuote > 1)
                {
                    fileName = cmd.Substring(1, secondQuote - 1).Trim();
                    arguments = cmd.Substring(secondQuote + 1).Trim();
                    return;
                }
            }

            string lower = cmd.ToLowerInvariant();
            string[] exts = { ".exe", ".msi", ".bat", ".cmd" };
            foreach (var ext in exts)
            {
                int idx = lower.IndexOf(ext);
                if (idx > 0)
                {
                    int end = idx + ext.Length;
                    fileName = cmd.Substring(0, end).Trim('"', ' ');
                    arguments = cmd.Substring(end).Trim();
                    return;
                }
            }

            // Last resort for unquoted commands with no known extension. The split happens at the
            // first space, so a path containing spaces is cut at that point.
            int space = cmd.IndexOf(' ');
            if (space > 0)
            {
                fileName = cmd.Substring(0, space).Trim();
                arguments = cmd.Substring(space + 1).Trim();
            }
        }

        /// <summary>
        /// Collects candidate leftovers for one app. The seen set is shared with the directory and
        /// shortcut steps so the same path is not listed twice. It does not delete anything, and
        /// every item is only a suggestion for CleanResiduals.
        /// </summary>
        public List<ResidualItem> ScanResiduals(InstalledApp app, StartupManagerEngine startupEngine)
        {
            var residuals = new List<ResidualItem>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // 1. 安装路径残留
            if (!string.IsNullOrEmpty(app.InstallLocation) && Directory.Exists(app.InstallLocation) && SafetyGuard.IsSafeAppInstallDirectory(app.InstallLocation))
            {
                AddDirResidual(app.InstallLocation, "软件原安装目录", residuals, seen);
            }

            // 2. AppData / ProgramData / Local 残留目录生成
            List<string> tokens = BuildSafeFolderTokens(app);
            string[] baseDirs = {
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
            };

            foreach (var bd in baseDirs)
            {
                if (string.IsNullOrEmpty(bd) || !Directory.Exists(bd)) continue;
                foreach (var token in tokens)
                {
                    string candidate = Path.Combine(bd, token);
                    if (Directory.Exists(candidate) && SafetyGuard.IsSafeAppInstallDirectory(candidate))
                    {
                        AddDirResidual(candidate, "应用数据残留目录", residuals, seen);
                    }
                }
            }

            // 3. 注册表残留
            string uninstallKeyPath = app.RegistryHive + "\\" + app.RegistrySubKey;
            if (RegistryKeyExists(app.RegistryHive, app.RegistrySubKey))
            {
                residuals.Add(new ResidualItem { Kind = ResidualKind.RegistryKey, PathOrKey = uninstallKeyPath, Detail = "卸载列表残留注册表项" });
            }

            foreach (var token in tokens)
            {
                // Tokens shorter than four characters are skipped, so very short names do not
                // match unrelated SOFTWARE subkeys.
                if (token.Length < 4) continue;
                string swPath = @"SOFTWARE\" + token;
                if (RegistryKeyExists("HKCU", swPath)) residuals.Add(new ResidualItem { Kind = ResidualKind.RegistryKey, PathOrKey = @"HKCU\" + swPath, Detail = "当前用户软件配置注册表残留" });
                if (RegistryKeyExists("HKLM", swPath)) residuals.Add(new ResidualItem { Kind = ResidualKind.RegistryKey, PathOrKey = @"HKLM\" + swPath, Detail = "全局软件配置注册表残留" });
            }

            // 4. 桌面/开始菜单中指向安装目录的快捷方式检测
            ScanResidualShortcuts(app, tokens, residuals, seen);

            // 5. 自启项 & 计划任务残留检测
            if (startupEngine != null && !string.IsNullOrEmpty(app.InstallLocation) && app.InstallLocation.Length > 6)
            {
                string normInstall = SafetyGuard.NormalizePath(app.InstallLocation);
                try
                {
                    var allStartups = startupEngine.LoadAllStartupItems();
                    // Adding the directory separator to the prefix stops C:\App from matching
                    // C:\Apple\x.exe.
                    var associated = allStartups.Where(s => !string.IsNullOrEmpty(s.TargetFilePath) && s.TargetFilePath.StartsWith(normInstall + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)).ToList();
                    foreach (var ass in associated)
                    {
                        residuals.Add(new ResidualItem
                        {
                            Kind = ass.SourceType == StartupSourceType.ScheduledTask ? ResidualKind.ScheduledTask : ResidualKind.StartupEntry,
                            PathOrKey = ass.SourceType == StartupSourceType.ScheduledTask ? ass.SourceLocation : ass.SourceLocation + "\\" + ass.Name,
                            Detail = "关联自启/任务: " + ass.Name
                        });
                    }

                    var tasks = startupEngine.QueryNonMicrosoftScheduledTasks();
                    foreach (var tk in tasks)
                    {
                        // This is a substring match inside the task's command line, not a prefix
                        // match, because TaskToRun can start with quotes or an interpreter before
                        // the path.
                        if (!string.IsNullOrEmpty(tk.TaskToRun) && tk.TaskToRun.IndexOf(normInstall + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            // Skips tasks already added from the startup list above, comparing the
                            // task name case-insensitively.
                            if (!residuals.Any(r => r.Kind == ResidualKind.ScheduledTask && r.PathOrKey.Equals(tk.TaskName, StringComparison.OrdinalIgnoreCase)))
                            {
                                residuals.Add(new ResidualItem { Kind = ResidualKind.ScheduledTask, PathOrKey = tk.TaskName, Detail = "关联后台计划任务: " + tk.TaskToRun });
                            }
                        }
                    }
                }
                catch { }
            }

            return residuals;
        }

        /// <summary>
        /// Checks only the top level of the user and common Desktop and Start Menu Programs
        /// folders; subfolders are not searched. A shortcut is listed when its resolved target lies
        /// inside the install directory. If the install path is six characters or shorter, no
        /// shortcut matches.
        /// </summary>
        private void ScanResidualShortcuts(InstalledApp app, List<string> tokens, List<ResidualItem> residuals, HashSet<string> seen)
        {
            string[] scanDirs = {
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms)
            };

            string installNorm = SafetyGuard.NormalizePath(app.InstallLocation);

            foreach (var sd in scanDirs)
            {
                if (string.IsNullOrEmpty(sd) || !Directory.Exists(sd)) continue;
                try
                {
                    var lnks = Directory.GetFiles(sd, "*.lnk");
                    foreach (var lnk in lnks)
                    {
                        string target, args;
                        if (WinApi.ReadShortcut(lnk, out target, out args))
                        {
                            if (string.IsNullOrEmpty(target)) continue;
                            
                            bool match = (!string.IsNullOrEmpty(installNorm) && installNorm.Length > 6 && target.StartsWith(installNorm + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));

                            if (match && !seen.Contains(lnk)) 
                            {
                                seen.Add(lnk);
                                residuals.Add(new ResidualItem
                                {
                                    Kind = ResidualKind.Shortcut,
                                    PathOrKey = lnk,
                                    Detail = "指向已卸载目录的快捷方式"
                                });
                            }
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns up to two names, the install folder name and the display name without a trailing
        /// " (...)" part. Each must be at least four characters long and not a generic or vendor
        /// word from the case-insensitive forbidden set. For example, "C:\Program Files\FooBar\"
        /// and "FooBar (x64)" both give "FooBar", which is added only once.
        /// </summary>
        private List<string> BuildSafeFolderTokens(InstalledApp app)
        {
            var forbidden = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Microsoft", "Windows", "System", "Common", "Program", "Software", "App", "Application",
                "Client", "Setup", "Installer", "Bin", "Data", "Temp", "Users", "Public", "Default",
                "Google", "Intel", "NVIDIA", "AMD", "Adobe", "Tencent"
            };

            var list = new List<string>();
            if (!string.IsNullOrEmpty(app.InstallLocation))
            {
                string dirName = Path.GetFileName(app.InstallLocation.TrimEnd('\\'));
                if (!string.IsNullOrEmpty(dirName) && dirName.Length >= 4 && !forbidden.Contains(dirName)) list.Add(dirName);
            }
            if (!string.IsNullOrEmpty(app.DisplayName))
            {
                string name = app.DisplayName.Trim();
                int bk = name.IndexOf(" (", StringComparison.Ordinal);
                // A bracket is only removed when more than three characters come before it, so a
                // name like "Foo (Beta)" keeps its full text and still has to pass the length and
                // forbidden checks.
                if (bk > 3) name = name.Substring(0, bk).Trim();
                
                if (name.Length >= 4 && !forbidden.Contains(name) && !list.Contains(name))
                {
                    list.Add(name);
                }
            }
            return list;
        }

        /// <summary>
        /// Paths are normalized before the seen check, so two spellings of the same folder produce
        /// a single item. The size is a capped estimate over at most 1500 files.
        /// </summary>
        private void AddDirResidual(string dirPath, string detail, List<ResidualItem> residuals, HashSet<string> seen)
        {
            string norm = SafetyGuard.NormalizePath(dirPath);
            if (string.IsNullOrEmpty(norm) || seen.Contains(norm)) return;
            seen.Add(norm);

            var item = new ResidualItem { Kind = ResidualKind.Directory, PathOrKey = norm, Detail = detail };
            item.SizeBytes = EstimateDirectorySize(norm, 1500);
            residuals.Add(item);
        }

        /// <summary>
        /// Adds up file sizes with an explicit stack rather than recursion, and stops once maxFiles
        /// files have been counted. A file counts toward the limit even if its length could not be
        /// read. Folders that cannot be read are skipped, so the result can be an undercount.
        /// </summary>
        public static long EstimateDirectorySize(string dir, int maxFiles)
        {
            long size = 0;
            int count = 0;
            try
            {
                Stack<string> stack = new Stack<string>();
                stack.Push(dir);
                while (stack.Count > 0 && count < maxFiles)
                {
                    string cur = stack.Pop();
                    try
                    {
                        foreach (var file in Directory.GetFiles(cur))
                        {
                            try { size += new FileInfo(file).Length; } catch { }
                            count++;
                            if (count >= maxFiles) break;
                        }
                        foreach (var sub in Directory.GetDirectories(cur))
                        {
                            // Reparse points such as junctions and symlinks are not entered, which
                            // prevents loops and counting folders outside the tree.
                            try { if ((File.GetAttributes(sub) & FileAttributes.ReparsePoint) == 0) stack.Push(sub); } catch { }
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return size;
        }

        /// <summary>
        /// Returns false for an unknown hive label or any access error, so the scan never fails
        /// just because a key could not be opened.
        /// </summary>
        private bool RegistryKeyExists(string hive, string subPath)
        {
            try
            {
                RegistryKey root = SafetyGuard.ResolveRootHive(hive);
                if (root == null) return false;
                using (var k = root.OpenSubKey(subPath, false)) return k != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// Processes only items with Selected set and returns how many were removed. Failures are
        /// reported in messages. Successful file and folder deletions add a message only when the
        /// guard returns text, and successful registry and task deletions add none. A StartupEntry
        /// item is silently ignored when startupEngine is null.
        /// </summary>
        public int CleanResiduals(List<ResidualItem> items, bool sendToRecycleBin, bool forceUnlockAndRebootDelete, StartupManagerEngine startupEngine, out List<string> messages)
        {
            messages = new List<string>();
            int successCount = 0;

            foreach (var item in items)
            {
                if (!item.Selected) continue;

                if (item.Kind == ResidualKind.Directory)
                {
                    // 尝试先结束锁定目录的残留进程，避免 Access Denied / 文件被占用
                    if (forceUnlockAndRebootDelete) TryTerminateProcessesInsideDirectory(item.PathOrKey);

                    string msg;
                    bool ok = SafetyGuard.SafeDeleteDirectory(item.PathOrKey, sendToRecycleBin, forceUnlockAndRebootDelete, out msg);
                    if (ok) { successCount++; if (!string.IsNullOrEmpty(msg)) messages.Add(item.PathOrKey + " -> " + msg); }
                    else messages.Add("失败: " + item.PathOrKey + " (" + msg + ")");
                }
                else if (item.Kind == ResidualKind.File || item.Kind == ResidualKind.Shortcut)
                {
                    string msg;
                    bool ok = SafetyGuard.SafeDeleteFile(item.PathOrKey, sendToRecycleBin, forceUnlockAndRebootDelete, out msg);
                    if (ok) { successCount++; if (!string.IsNullOrEmpty(msg)) messages.Add(item.PathOrKey + " -> " + msg); }
                    else messages.Add("失败: " + item.PathOrKey + " (" + msg + ")");
                }
                else if (item.Kind == ResidualKind.RegistryKey)
                {
                    string msg;
                    bool ok = SafetyGuard.SafeDeleteRegistryKey(item.PathOrKey, out msg);
                    if (ok) successCount++; else messages.Add("注册表清理失败: " + item.PathOrKey + " (" + msg + ")");
                }
                else if (item.Kind == ResidualKind.ScheduledTask)
                {
                    string msg;
                    bool ok = StartupManagerEngine.DeleteScheduledTaskByName(item.PathOrKey, out msg);
                    if (ok) successCount++; else messages.Add("计划任务清理失败: " + item.PathOrKey + " (" + msg + ")");
                }
                else if (item.Kind == ResidualKind.StartupEntry && startupEngine != null)
                {
                    // The startup list is reloaded for each entry, and the entry is found by the
                    // same SourceLocation + "\" + Name string that ScanResiduals stored.
                    var allStartups = startupEngine.LoadAllStartupItems();
                    var target = allStartups.FirstOrDefault(s => (s.SourceLocation + "\\" + s.Name).Equals(item.PathOrKey, StringComparison.OrdinalIgnoreCase));
                    string msg;
                    if (target != null && startupEngine.DeleteStartupItem(target, out msg)) successCount++;
                    else messages.Add("自启项清理跳过: " + item.PathOrKey);
                }
            }
            return successCount;
        }

        /// <summary>
        /// Kills every other process whose main executable lies under the directory, waiting up to
        /// three seconds for each. Paths shorter than eight characters are refused, so a drive root
        /// or other very short path cannot select most running programs.
        /// </summary>
        private void TryTerminateProcessesInsideDirectory(string dirPath)
        {
            try
            {
                var normDir = SafetyGuard.NormalizePath(dirPath);
                if (string.IsNullOrEmpty(normDir) || normDir.Length < 8) return;

                int selfPid = Process.GetCurrentProcess().Id;
                var procs = Process.GetProcesses();
                foreach (var p in procs)
                {
                    try
                    {
                        // The current process is skipped so the tool does not kill itself when it
                        // runs from inside the target folder.
                        if (p.Id == selfPid) continue;
                        // Reading MainModule can throw for protected processes or ones of a
                        // different bitness. The catch below skips those processes and continues
                        // the loop.
                        string moduleFile = p.MainModule != null ? p.MainModule.FileName : string.Empty;
                        if (!string.IsNullOrEmpty(moduleFile) && moduleFile.StartsWith(normDir + "\\", StringComparison.OrdinalIgnoreCase))
                        {
                            p.Kill();
                            p.WaitForExit(3000);
                            SafetyGuard.Log("KILL_LOCKING_PROC", moduleFile);
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }
    }
}
