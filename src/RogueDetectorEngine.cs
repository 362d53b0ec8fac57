/*
 * Scores installed programs and startup entries for signs of unwanted software, using a keyword
 * rule file and the user's own trusted/rogue name lists, both loaded on first use and cached in
 * fields. A typical pass calls BuildSnapshot once to collect startup items, scheduled tasks and
 * non-Windows service paths, then calls EvaluateApp for each program with that snapshot.
 * EvaluateApp adds points per rule, counts persistence found under the install folder, and maps
 * the total to Safe, Caution or Rogue. User marks override the rules: a trusted name returns score
 * 0 at once, and a rogue mark lifts the score to at least 88. EvaluateStartupItem and
 * ScanBrowserShortcutHijacks reuse the same case-insensitive substring matcher, and ReloadRules
 * clears both caches.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace CleanLite
{
    // 对外暴露的分析引擎
    public class RogueDetectorEngine
    {
        /// <summary>
        /// Cached rule file; null until LoadRules runs, and set back to null by ReloadRules.
        /// </summary>
        private RogueRuleConfig _rules;
        /// <summary>
        /// Cached user lists shared by every mark and check method; edits change this object in
        /// memory and SaveUserRules writes it out.
        /// </summary>
        private UserCustomRules _userRules;
        // Set when user_rules.json exists but could not be read; SaveUserRules then leaves it as it is.
        private bool _userRulesUnreadable;

        // 本地保存的“手动反馈名单”文件路径（rules\user_rules.json）
        private static string UserRulesPath { get { return Path.Combine(Path.Combine(SafetyGuard.BaseDir, "rules"), "user_rules.json"); } }

        // 读取手动反馈名单；文件缺失或解析失败时返回空名单
        public UserCustomRules LoadUserRules()
        {
            // Once loaded, the file is not read again until ReloadRules clears the cache, so edits
            // made to the file outside the program go unseen until then.
            if (_userRules != null) return _userRules;

            // Cleared before each fresh read so a successful reload after an earlier failure
            // allows saving again.
            _userRulesUnreadable = false;
            if (File.Exists(UserRulesPath))
            {
                try
                {
                    string json = File.ReadAllText(UserRulesPath, Encoding.UTF8);
                    JavaScriptSerializer ser = new JavaScriptSerializer();
                    UserCustomRules loaded = ser.Deserialize<UserCustomRules>(json);
                    if (loaded != null)
                    {
                        // Either list may be absent from the JSON; both are filled in here because
                        // the check and mark methods loop over them and call RemoveAll without
                        // null checks.
                        if (loaded.customRogueApps == null) loaded.customRogueApps = new List<string>();
                        if (loaded.trustedApps == null) loaded.trustedApps = new List<string>();
                        _userRules = loaded;
                        return _userRules;
                    }
                } catch (Exception ex) { _userRulesUnreadable = true; SafetyGuard.Log("USER_RULES_READ_FAIL", ex.Message); }
            }

            // A missing or unparsable file gives empty lists. SaveUserRules writes them only over
            // a missing file, never over one that could not be read.
            _userRules = new UserCustomRules();
            return _userRules;
        }

        // 保存手动反馈名单到 rules\user_rules.json
        public void SaveUserRules()
        {
            try
            {
                // This writes the cached instance. Errors are swallowed, so if the write fails, or
                // the file could not be read, a mark still applies in memory for this session.
                UserCustomRules rules = LoadUserRules();
                // A file that exists but failed to parse is left untouched, so the user's hand
                // edits are not replaced by the empty lists.
                if (_userRulesUnreadable) return;
                string dir = Path.GetDirectoryName(UserRulesPath);
                // The rules folder is created on the first save if it is missing.
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                JavaScriptSerializer ser = new JavaScriptSerializer();
                File.WriteAllText(UserRulesPath, ser.Serialize(rules), Encoding.UTF8);
            }
            catch { }
        }

        public bool IsUserMarkedRogue(string appName)
        {
            if (string.IsNullOrEmpty(appName)) return false;
            UserCustomRules rules = LoadUserRules();
            // Only the input is trimmed; stored entries are compared as stored, ignoring case, so
            // " Foo " matches a stored "foo" but not a stored " foo".
            foreach (string r in rules.customRogueApps) if (string.Equals(r, appName.Trim(), StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        public bool IsUserTrusted(string appName)
        {
            if (string.IsNullOrEmpty(appName)) return false;
            UserCustomRules rules = LoadUserRules();
            foreach (string t in rules.trustedApps) if (string.Equals(t, appName.Trim(), StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        /// <summary>
        /// Marking as rogue first removes the name from the trusted list, so after any mark call a
        /// name sits in at most one of the two lists.
        /// </summary>
        public void MarkAsUserRogue(string appName)
        {
            if (string.IsNullOrEmpty(appName)) return;
            string clean = appName.Trim();
            UserCustomRules rules = LoadUserRules();
            rules.trustedApps.RemoveAll(s => string.Equals(s, clean, StringComparison.OrdinalIgnoreCase));
            // The duplicate check reads the same cached object, so adding "App" twice still leaves
            // one entry.
            if (!IsUserMarkedRogue(clean)) rules.customRogueApps.Add(clean);
            SaveUserRules();
            SafetyGuard.Log("USER_MARK_ROGUE", clean);
        }
        public void MarkAsUserTrusted(string appName)
        {
            if (string.IsNullOrEmpty(appName)) return;
            string clean = appName.Trim();
            UserCustomRules rules = LoadUserRules();
            rules.customRogueApps.RemoveAll(s => string.Equals(s, clean, StringComparison.OrdinalIgnoreCase));
            if (!IsUserTrusted(clean)) rules.trustedApps.Add(clean);
            SaveUserRules();
            SafetyGuard.Log("USER_MARK_TRUSTED", clean);
        }
        /// <summary>
        /// Removes the name from both lists and saves; unlike the two mark methods it writes no log
        /// entry.
        /// </summary>
        public void ClearUserMark(string appName)
        {
            if (string.IsNullOrEmpty(appName)) return;
            string clean = appName.Trim();
            UserCustomRules rules = LoadUserRules();
            rules.customRogueApps.RemoveAll(s => string.Equals(s, clean, StringComparison.OrdinalIgnoreCase));
            rules.trustedApps.RemoveAll(s => string.Equals(s, clean, StringComparison.OrdinalIgnoreCase));
            SaveUserRules();
        }

        // 生成一段用户可直接复制、用于反馈/上报误判的纯文本特征摘要
        public string BuildFeedbackText(InstalledApp app)
        {
            // app.Risk must be non-null, since the signer and score lines read it without a check;
            // empty fields are shown as fixed placeholder words instead of blanks.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("【evreria · 疑似流氓软件特征反馈】");
            sb.AppendLine("软件名称：" + (app.DisplayName ?? ""));
            sb.AppendLine("版本号：" + (app.DisplayVersion ?? ""));
            sb.AppendLine("注册表发布商：" + (string.IsNullOrEmpty(app.Publisher) ? "无" : app.Publisher));
            sb.AppendLine("数字签名主体：" + (string.IsNullOrEmpty(app.Risk.SignerName) ? "无签名" : app.Risk.SignerName));
            sb.AppendLine("安装目录：" + (string.IsNullOrEmpty(app.InstallLocation) ? "未知" : app.InstallLocation));
            sb.AppendLine("卸载命令：" + (string.IsNullOrEmpty(app.UninstallString) ? "缺失" : app.UninstallString));
            sb.AppendLine("当前体检评分：" + app.Risk.Score + " / 100 (" + app.Risk.LevelLabel + ")");
            if (app.Risk.Evidences != null && app.Risk.Evidences.Count > 0)
            {
                // Evidence lines are joined with a full-width semicolon into one line of text.
                sb.AppendLine("检测线索：" + string.Join("；", app.Risk.Evidences.ToArray()));
            }
            return sb.ToString();
        }

        public RogueRuleConfig LoadRules()
        {
            // A failed or missing rule file still caches an empty config, so it is not retried
            // until ReloadRules.
            if (_rules != null) return _rules;

            string path = Path.Combine(Path.Combine(SafetyGuard.BaseDir, "rules"), "rogue_rules.json");
            if (File.Exists(path))
            {
                try
                {
                    string json = File.ReadAllText(path, Encoding.UTF8);
                    // The length limit is raised to 10 * 1024 * 1024 = 10,485,760 characters so a
                    // large rule file deserializes instead of throwing.
                    var ser = new JavaScriptSerializer { MaxJsonLength = 10 * 1024 * 1024 };
                    RogueRuleConfig loaded = ser.Deserialize<RogueRuleConfig>(json);
                    if (loaded != null) { _rules = loaded; return _rules; }
                }
                catch (Exception ex) { SafetyGuard.Log("RULE_LOAD_ERR", "rogue_rules.json: " + ex.Message); }
            }
            _rules = new RogueRuleConfig();
            return _rules;
        }

        /// <summary>
        /// Both caches are dropped before reloading, and LoadUserRules resets the unreadable flag,
        /// so one call refreshes both sources.
        /// </summary>
        public void ReloadRules() { _rules = null; _userRules = null; LoadRules(); LoadUserRules(); }

        // ---------- 流氓关联分析核心 ----------
        public class SystemAuditSnapshot
        {
            public List<StartupItem> StartupItems { get; set; }
            public List<ScheduledTaskInfo> ScheduledTasks { get; set; }
            public List<string> ServicePaths { get; set; }
            /// <summary>
            /// Lists start empty so that a query that throws in BuildSnapshot leaves an empty list
            /// and EvaluateApp can loop over it without null checks.
            /// </summary>
            public SystemAuditSnapshot()
            {
                StartupItems = new List<StartupItem>();
                ScheduledTasks = new List<ScheduledTaskInfo>();
                ServicePaths = new List<string>();
            }
        }

        public SystemAuditSnapshot BuildSnapshot(StartupManagerEngine startupEngine)
        {
            SystemAuditSnapshot snapshot = new SystemAuditSnapshot();
            // Each query is wrapped separately, so one failing source does not stop the others
            // from being collected.
            try { snapshot.StartupItems = startupEngine.LoadAllStartupItems(); } catch { }
            try { snapshot.ScheduledTasks = startupEngine.QueryNonMicrosoftScheduledTasks(); } catch { }
            // No wrapper is needed here because the method catches its own errors and returns what
            // it gathered.
            snapshot.ServicePaths = QueryNonSystemServicePaths();
            return snapshot;
        }

        private List<string> QueryNonSystemServicePaths()
        {
            List<string> paths = new List<string>();
            try
            {
                // Service paths under this folder are treated as system services and skipped.
                string sysRoot = SafetyGuard.NormalizePath(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
                using (var searcher = new System.Management.ManagementObjectSearcher("SELECT PathName FROM Win32_Service"))
                {
                    foreach (System.Management.ManagementObject svc in searcher.Get())
                    {
                        object pn = svc["PathName"];
                        if (pn != null)
                        {
                            // PathName holds a full command line, possibly quoted and with
                            // arguments; only the executable path is kept.
                            string path = WinApi.ExtractExePathFromCommand(pn.ToString());
                            if (!string.IsNullOrEmpty(path))
                            {
                                // The trailing separator keeps neighbouring folders apart: with a
                                // root of C:\Windows, a path in C:\WindowsApps is kept. If the
                                // root is empty, every service path is kept.
                                if (string.IsNullOrEmpty(sysRoot) || !path.StartsWith(sysRoot + "\\", StringComparison.OrdinalIgnoreCase))
                                {
                                    paths.Add(path);
                                }
                            }
                        }
                    }
                }
            }
            catch { }
            // On a WMI error the paths gathered before the failure are still returned.
            return paths;
        }

        // ---------- 驻留与广告弹窗深度特征评估 ----------
        public RogueAssessment EvaluateApp(InstalledApp app, SystemAuditSnapshot snapshot)
        {
            RogueRuleConfig rules = LoadRules();
            RogueAssessment ass = new RogueAssessment();

            string dname = app.DisplayName ?? string.Empty;
            string pub = app.Publisher ?? string.Empty;
            // The normalized install path is the prefix used by the temp-folder, persistence and
            // ad-module rules below.
            string installPath = SafetyGuard.NormalizePath(app.InstallLocation);

            // A user-trusted name skips every rule and is reported as a trusted vendor even
            // without any signature.
            if (IsUserTrusted(dname))
            {
                ass.Score = 0;
                ass.Level = RiskLevel.Safe;
                ass.IsTrustedVendor = true;
                ass.Evidences.Add("已由你手动设为【本地信任白名单】（不随规则库在线更新被覆盖）");
                return ass;
            }

            bool manuallyMarkedRogue = IsUserMarkedRogue(dname);

            // ---------- 数字签名是否有效 ----------
            bool signatureValid = false;
            string signerName = string.Empty;
            // The signature is inspected only when the main executable exists; otherwise
            // SignatureValid and SignerName keep their defaults.
            if (!string.IsNullOrEmpty(app.MainExecutablePath) && File.Exists(app.MainExecutablePath))
            {
                WinApi.InspectDigitalSignature(app.MainExecutablePath, out signatureValid, out signerName);
                ass.SignatureValid = signatureValid;
                ass.SignerName = signerName;
            }

            bool isTrustedVendor = false;
            // A valid signature from a listed publisher makes the vendor trusted. The registry
            // publisher is used only when no main executable path is known, so a path to a missing
            // file makes neither test pass.
            if (signatureValid && MatchesAny(signerName, rules.trustedPublishers))
            {
                isTrustedVendor = true;
            }
            else if (string.IsNullOrEmpty(app.MainExecutablePath) && MatchesAny(pub, rules.trustedPublishers))
            {
                isTrustedVendor = true;
            }
            ass.IsTrustedVendor = isTrustedVendor;

            // Points add up across rules and are clamped and graded at the end; for example, a
            // keyword hit (48) plus no uninstall command (18) gives 66, which is Rogue.
            int score = 0;

            // ---------- 规则一：已知流氓关键词特征匹配 ----------
            string matchedKeyword = FindMatchedKeyword(dname, rules.knownRogueKeywords);
            if (!string.IsNullOrEmpty(matchedKeyword))
            {
                score += 48;
                ass.Evidences.Add(string.Format("命中已知高风险/常见捆绑弹窗特征库（关键词：{0}）", matchedKeyword));
            }

            // Publisher and signer are searched as one string, so a hit in either adds 40 once,
            // not twice.
            string matchedPubKeyword = FindMatchedKeyword(pub + " " + signerName, rules.knownRoguePublishers);
            if (!string.IsNullOrEmpty(matchedPubKeyword))
            {
                score += 40;
                ass.Evidences.Add(string.Format("发布商或签名命中常见捆绑推广厂商名单（{0}）", matchedPubKeyword));
            }

            // ---------- 规则二：卸载特征缺失或失效 ----------
            if (string.IsNullOrEmpty(app.UninstallString) && string.IsNullOrEmpty(app.QuietUninstallString))
            {
                score += 18;
                ass.Evidences.Add("缺少标准卸载命令（疑似故意隐藏卸载入口）");
            }
            else if (!string.IsNullOrEmpty(app.UninstallString))
            {
                string uninstallPath = WinApi.ExtractExePathFromCommand(app.UninstallString);
                // Commands run through msiexec or rundll32 are not checked for a missing file; for
                // other uninstallers a path that no longer exists adds 15.
                if (!string.IsNullOrEmpty(uninstallPath) && uninstallPath.IndexOf("msiexec", StringComparison.OrdinalIgnoreCase) < 0 && uninstallPath.IndexOf("rundll32", StringComparison.OrdinalIgnoreCase) < 0 && !File.Exists(uninstallPath))
                {
                    score += 15;
                    ass.Evidences.Add("卸载程序文件已丢失或路径失效");
                }
            }

            // ---------- 规则三：安装在临时目录 ----------
            if (!string.IsNullOrEmpty(installPath))
            {
                string tmp = SafetyGuard.NormalizePath(Path.GetTempPath());
                // This is a plain prefix test on the normalized temp path.
                if (!string.IsNullOrEmpty(tmp) && installPath.StartsWith(tmp, StringComparison.OrdinalIgnoreCase))
                {
                    score += 25;
                    ass.Evidences.Add("软件藏匿在系统临时目录中（常见于流氓推广或静默安装程序）");
                }
            }

            // ---------- 深度驻留特征识别 ----------
            int startupCount = 0;
            int taskCount = 0;
            int svcCount = 0;

            // Install paths of six characters or fewer are skipped; a drive root such as C:\ would
            // otherwise count every startup item, task and service on that drive.
            if (snapshot != null && !string.IsNullOrEmpty(installPath) && installPath.Length > 6)
            {
                foreach (StartupItem item in snapshot.StartupItems)
                {
                    // Only enabled entries count, and the added separator stops C:\App from
                    // matching C:\Apple.
                    if (item.IsEnabled && !string.IsNullOrEmpty(item.TargetFilePath) && item.TargetFilePath.StartsWith(installPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        startupCount++;
                }

                foreach (ScheduledTaskInfo task in snapshot.ScheduledTasks)
                {
                    // Tasks match when the install folder appears anywhere in the command, so a
                    // path passed as an argument to another program also counts.
                    if (task.IsEnabled && !string.IsNullOrEmpty(task.TaskToRun) && task.TaskToRun.IndexOf(installPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) >= 0)
                        taskCount++;
                }

                foreach (string svcPath in snapshot.ServicePaths)
                {
                    if (svcPath.StartsWith(installPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        svcCount++;
                }
            }

            // Untrusted apps get 18 for one task and 28 for two or more; trusted vendors get 5
            // whatever the count.
            if (taskCount > 0)
            {
                int taskScore = isTrustedVendor ? 5 : (taskCount >= 2 ? 28 : 18);
                score += taskScore;
                ass.Evidences.Add(string.Format("检测到 {0} 个后台计划任务定时拉起该软件", taskCount));
            }

            // Startup entries plus services add 22, or 5 if trusted. Startup entries alone add 10,
            // or 0 if trusted. Services alone add 10, or nothing if trusted.
            if (startupCount > 0 && svcCount > 0)
            {
                int comboScore = isTrustedVendor ? 5 : 22;
                score += comboScore;
                ass.Evidences.Add(string.Format("同时挂载了开机自启（{0}项）与后台系统服务（{1}项），常驻驻留较强", startupCount, svcCount));
            }
            else if (startupCount > 0)
            {
                int startupScore = isTrustedVendor ? 0 : 10;
                score += startupScore;
                ass.Evidences.Add(string.Format("存在 {0} 项开机自动启动项", startupCount));
            }
            else if (svcCount > 0 && !isTrustedVendor)
            {
                score += 10;
                ass.Evidences.Add(string.Format("注册了 {0} 个后台常驻 Windows 服务", svcCount));
            }

            // ---------- 数字签名无效或缺失 ----------
            if (!isTrustedVendor && !string.IsNullOrEmpty(app.MainExecutablePath) && File.Exists(app.MainExecutablePath))
            {
                // Only untrusted apps with an existing main executable are checked: no signer adds
                // 15, a named but invalid signature adds 22, and a valid but unlisted signer adds
                // nothing.
                if (string.IsNullOrEmpty(signerName))
                {
                    score += 15;
                    ass.Evidences.Add("主程序缺少数字签名（无法验证官方来源）");
                }
                else if (!signatureValid)
                {
                    score += 22;
                    ass.Evidences.Add(string.Format("主程序数字签名校验未通过或已失效（签名主体：{0}）", signerName));
                }
            }

            // ---------- 广告弹窗模块特征 ----------
            if (!string.IsNullOrEmpty(installPath) && Directory.Exists(installPath) && SafetyGuard.IsSafeAppInstallDirectory(installPath))
            {
                // Ad modules are looked for only in existing folders that SafetyGuard accepts; one
                // match adds 15, two or more add 25.
                List<string> adModules = ScanAdModules(installPath, rules.adPopupModuleKeywords);
                if (adModules.Count > 0)
                {
                    int adScore = adModules.Count >= 2 ? 25 : 15;
                    score += adScore;
                    ass.Evidences.Add(string.Format("安装目录发现疑似广告/新闻弹窗组件：{0}", string.Join(", ", adModules.ToArray())));
                }
            }

            // ---------- 兜底修正与防误判 ----------
            if (isTrustedVendor)
            {
                // A trusted vendor with no keyword hit and no manual rogue mark is capped at 15,
                // so persistence alone cannot push it past Safe.
                if (string.IsNullOrEmpty(matchedKeyword) && string.IsNullOrEmpty(matchedPubKeyword) && !manuallyMarkedRogue)
                {
                    score = Math.Min(score, 15);
                }
            }

            if (manuallyMarkedRogue)
            {
                // The 88 floor comes after the trusted cap, so a manual rogue mark always ends in
                // the Rogue band, and its evidence is put first.
                score = Math.Max(score, 88);
                ass.Evidences.Insert(0, "已由你手动标记为【本地流氓软件黑名单】");
            }

            // The rule points can add up to well over 100, for example 48 + 40 + 18 + 25 + 28 + 22
            // + 22 + 25 = 228.
            if (score > 100) score = 100;
            ass.Score = score;

            // Bands: 55 and above is Rogue, 25 to 54 is Caution, below 25 is Safe.
            if (score >= 55) ass.Level = RiskLevel.Rogue;
            else if (score >= 25) ass.Level = RiskLevel.Caution;
            else ass.Level = RiskLevel.Safe;

            // A result with no findings still carries one line, naming the signer or, failing
            // that, the registry publisher for trusted vendors.
            if (ass.Evidences.Count == 0)
            {
                if (isTrustedVendor)
                    ass.Evidences.Add(string.Format("已通过可信厂商校验（{0}），未发现流氓驻留特征", string.IsNullOrEmpty(signerName) ? pub : signerName));
                else
                    ass.Evidences.Add("未发现明显流氓驻留、弹窗或篡改特征");
            }

            return ass;
        }

        // ---------- 评估驻留项 ----------
        public void EvaluateStartupItem(StartupItem item)
        {
            RogueRuleConfig rules = LoadRules();
            int score = 0;
            List<string> ev = new List<string>();

            // Name, command and publisher are joined so a keyword in any of them matches; a hit
            // adds 60, enough for Rogue by itself.
            string combined = (item.Name ?? "") + " " + (item.Command ?? "") + " " + (item.Publisher ?? "");
            string matchedKeyword = FindMatchedKeyword(combined, rules.knownRogueKeywords);
            if (!string.IsNullOrEmpty(matchedKeyword))
            {
                score += 60;
                ev.Add("命中流氓特征(" + matchedKeyword + ")");
            }

            string tmp = SafetyGuard.NormalizePath(Path.GetTempPath());
            // A target in the temp folder adds 45; with no signature (25) that makes 70, which is
            // Rogue.
            if (!string.IsNullOrEmpty(item.TargetFilePath) && !string.IsNullOrEmpty(tmp) && item.TargetFilePath.StartsWith(tmp, StringComparison.OrdinalIgnoreCase))
            {
                score += 45;
                ev.Add("指向临时目录");
            }

            if (!string.IsNullOrEmpty(item.TargetFilePath) && File.Exists(item.TargetFilePath))
            {
                bool signatureValid;
                string signer;
                WinApi.InspectDigitalSignature(item.TargetFilePath, out signatureValid, out signer);
                // An untrusted signer, or an invalid signature with a signer name, adds nothing
                // here.
                if (signatureValid && MatchesAny(signer, rules.trustedPublishers))
                {
                    // A trusted valid signature sets the score to zero only when no keyword
                    // matched. Otherwise the keyword and temp points stay with their evidence, and
                    // the item can still be Rogue.
                    if (string.IsNullOrEmpty(matchedKeyword)) { score = 0; ev.Clear(); }
                    ev.Add("正规厂商签名");
                }
                else if (string.IsNullOrEmpty(signer))
                {
                    score += 25;
                    ev.Add("无数字签名");
                }
            }
            else if (!string.IsNullOrEmpty(item.TargetFilePath))
            {
                // A target path that does not exist adds 25, enough for Caution by itself.
                score += 25;
                ev.Add("目标文件已丢失(无效残留)");
            }

            // Same bands as EvaluateApp; the result is written onto the item instead of being
            // returned.
            if (score >= 55) item.RiskLevel = RiskLevel.Rogue;
            else if (score >= 25) item.RiskLevel = RiskLevel.Caution;
            else item.RiskLevel = RiskLevel.Safe;

            // Items with no findings get a fixed default note.
            item.RiskNote = ev.Count > 0 ? string.Join("；", ev.ToArray()) : "常规启动项";
        }

        // ---------- 浏览器快捷方式劫持扫描 ----------
        public List<ShortcutHijackItem> ScanBrowserShortcutHijacks()
        {
            RogueRuleConfig rules = LoadRules();
            List<ShortcutHijackItem> results = new List<ShortcutHijackItem>();

            // Target file names are compared exactly, after lowercasing, against this list.
            string[] targetBrowsers = new string[] { "chrome.exe", "msedge.exe", "firefox.exe", "iexplore.exe", "360se.exe", "360chrome.exe", "qqbrowser.exe", "sogouexplorer.exe", "brave.exe", "opera.exe" };
            List<string> dirs = new List<string>();
            dirs.Add(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            dirs.Add(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory));
            // Taskbar-pinned shortcuts are scanned along with the user and shared desktops.
            dirs.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft\Internet Explorer\Quick Launch\User Pinned\TaskBar"));

            foreach (string dir in dirs)
            {
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) continue;

                try
                {
                    string[] links = Directory.GetFiles(dir, "*.lnk");
                    foreach (string link in links)
                    {
                        string target, arguments;
                        // Shortcuts without arguments are skipped, since only added arguments are
                        // looked at.
                        if (WinApi.ReadShortcut(link, out target, out arguments) && !string.IsNullOrEmpty(target) && !string.IsNullOrEmpty(arguments))
                        {
                            string fileName = Path.GetFileName(target).ToLowerInvariant();
                            bool isBrowser = false;
                            for (int i = 0; i < targetBrowsers.Length; i++)
                            {
                                if (fileName == targetBrowsers[i]) { isBrowser = true; break; }
                            }

                            if (isBrowser)
                            {
                                string argLower = arguments.ToLowerInvariant();
                                bool hasUrl = argLower.Contains("http://") || argLower.Contains("https://");
                                string matchedKeyword = FindMatchedKeyword(argLower, rules.suspiciousBrowserUrlKeywords);

                                // Any http or https address counts even when no rule keyword
                                // matches.
                                if (hasUrl || !string.IsNullOrEmpty(matchedKeyword))
                                {
                                    ShortcutHijackItem item = new ShortcutHijackItem();
                                    item.ShortcutPath = link;
                                    item.TargetPath = target;
                                    item.Arguments = arguments;
                                    // When a keyword matched, the reason names it; otherwise a
                                    // generic URL reason is used.
                                    item.Reason = !string.IsNullOrEmpty(matchedKeyword) ? string.Format("快捷方式被附加可疑推广/导航网址参数（命中：{0}）", matchedKeyword) : "浏览器快捷方式被附加了启动网址参数（常见主页劫持手法）";
                                    results.Add(item);
                                }
                            }
                        }
                    }
                }
                catch { }
            }
            return results;
        }

        // ---------- 工具方法：弹窗组件扫描 ----------
        private List<string> ScanAdModules(string dir, List<string> keywords)
        {
            List<string> found = new List<string>();
            // With no keywords there is nothing to match, so the folder is not read.
            if (keywords == null || keywords.Count == 0) return found;

            try
            {
                List<string> scanDirs = new List<string>();
                scanDirs.Add(dir);
                string[] subDirs = Directory.GetDirectories(dir);
                // Only the folder itself and the first 15 subfolders returned are scanned, one
                // level deep.
                for (int i = 0; i < Math.Min(subDirs.Length, 15); i++) scanDirs.Add(subDirs[i]);

                foreach (string d in scanDirs)
                {
                    string[] files;
                    // A subfolder that cannot be listed is skipped and the rest are still scanned.
                    try { files = Directory.GetFiles(d, "*.exe"); } catch { continue; }
                    foreach (string f in files)
                    {
                        string fileName = Path.GetFileName(f);
                        string matched = FindMatchedKeyword(fileName, keywords);
                        // The same file name found in several folders is listed once (the check is
                        // case-sensitive).
                        if (!string.IsNullOrEmpty(matched) && !found.Contains(fileName))
                        {
                            found.Add(fileName);
                            // The scan stops at five names, which is more than the two needed for
                            // the top ad score.
                            if (found.Count >= 5) return found;
                        }
                    }
                }
            }
            catch { }
            return found;
        }

        private bool MatchesAny(string text, List<string> list)
        {
            // Used for trusted-publisher checks, so a signer that only contains a listed name also
            // counts as trusted.
            return !string.IsNullOrEmpty(FindMatchedKeyword(text, list));
        }

        private string FindMatchedKeyword(string text, List<string> list)
        {
            // Returns the first non-empty keyword, in list order, found anywhere in the text
            // ignoring case; null or empty text, or a null list, gives an empty string.
            if (string.IsNullOrEmpty(text) || list == null) return string.Empty;
            foreach (string k in list)
            {
                if (!string.IsNullOrEmpty(k) && text.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0)
                    return k;
            }
            return string.Empty;
        }
    }
}
