/*
 * Defines the shared data types for the program: enums for kinds of leftovers, risk levels and
 * startup sources, and property classes for installed apps, their risk assessments, junk-cleaning
 * rules and scan results, store entries, residual items, rogue-detection keyword lists, user
 * lists, scheduled tasks, shortcut hijacks and startup entries. The classes hold no logic beyond
 * constructors that pre-create lists or nested objects and two read-only properties that turn enum
 * values into Chinese display labels. They link by containment: InstalledApp holds a
 * RogueAssessment, JunkScanItem wraps a JunkRule, and the config classes hold lists of rules or
 * apps.
 */
using System.Collections.Generic;
using System.IO;

namespace CleanLite
{
    public enum ResidualKind
    {
        Directory,
        File,
        RegistryKey,
        Shortcut,
        StartupEntry,
        ScheduledTask
    }

    public enum RiskLevel
    {
        Safe,
        Caution,
        Rogue
    }

    public enum StartupSourceType
    {
        RegistryHKCU,
        RegistryHKLM,
        RegistryHKLM32,
        UserStartupFolder,
        CommonStartupFolder,
        ScheduledTask
    }

    public class InstalledApp
    {
        public string KeyId { get; set; }
        public string RegistryHive { get; set; }
        public string RegistrySubKey { get; set; }
        public string DisplayName { get; set; }
        public string DisplayVersion { get; set; }
        public string Publisher { get; set; }
        public string InstallDate { get; set; }
        public string InstallLocation { get; set; }
        public string UninstallString { get; set; }
        public string QuietUninstallString { get; set; }
        public string DisplayIcon { get; set; }
        public string MainExecutablePath { get; set; }
        public long EstimatedBytes { get; set; }
        /// <summary>
        /// Never null right after construction, because the constructor below creates an empty
        /// RogueAssessment. Callers can set Score, Level and Evidences on it directly.
        /// </summary>
        public RogueAssessment Risk { get; set; }

        public InstalledApp() { Risk = new RogueAssessment(); }
    }

    public class RogueAssessment
    {
        /// <summary>
        /// No range is enforced here. Any int is accepted, and Level is stored separately rather
        /// than derived from Score.
        /// </summary>
        public int Score { get; set; }
        public RiskLevel Level { get; set; }
        public bool IsTrustedVendor { get; set; }
        public bool SignatureValid { get; set; }
        public string SignerName { get; set; }
        public List<string> Evidences { get; set; }

        public string LevelLabel
        {
            // Rogue and Caution each get their own label. Any other value, including Safe, falls
            // through to the last label.
            get { return Level == RiskLevel.Rogue ? "疑似流氓" : (Level == RiskLevel.Caution ? "需留意" : "安全"); }
        }

        public RogueAssessment() { Evidences = new List<string>(); }
    }

    public class JunkRule
    {
        public string id { get; set; }
        public string category { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public string risk { get; set; }
        public bool defaultChecked { get; set; }
        public string type { get; set; }
        public List<string> paths { get; set; }
        public List<string> patterns { get; set; }
        public List<string> excludeNames { get; set; }
        public int minAgeHours { get; set; }

        /// <summary>
        /// Only paths is created here. patterns and excludeNames stay null until assigned, so code
        /// that reads them has to allow for null. minAgeHours defaults to 0.
        /// </summary>
        public JunkRule() { paths = new List<string>(); }
    }

    public class JunkRuleConfig
    {
        /// <summary>
        /// With no constructor, rules is null on a new JunkRuleConfig until it is assigned.
        /// </summary>
        public List<JunkRule> rules { get; set; }
    }

    public class JunkScanItem
    {
        public JunkRule Rule { get; set; }
        public bool Selected { get; set; }
        public int FileCount { get; set; }
        public long TotalBytes { get; set; }
        public string StatusText { get; set; }
        public List<string> MatchedFiles { get; set; }

        /// <summary>
        /// MatchedFiles starts empty. FileCount and TotalBytes are separate properties, and this
        /// class does not keep them in step with the list.
        /// </summary>
        public JunkScanItem() { MatchedFiles = new List<string>(); }
    }

    public class OfficialAppItem
    {
        public string id { get; set; }
        public string name { get; set; }
        public string category { get; set; }
        public string description { get; set; }
        public string officialDomain { get; set; }
        public string downloadPageUrl { get; set; }
        public string directUrlPattern { get; set; }
        public string directDownloadUrl { get; set; }
        public string wingetId { get; set; }
        public List<string> matchInstalledKeywords { get; set; }

        /// <summary>
        /// Unlike the lowercase fields above, these four use PascalCase names. They start as false,
        /// false, null and null until set.
        /// </summary>
        public bool StatusChecked { get; set; }
        public bool IsInstalled { get; set; }
        public string ActionStatus { get; set; }
        public string ResolvedUrl { get; set; }
    }

    public class SoftwareStoreConfig
    {
        public List<OfficialAppItem> apps { get; set; }
    }

    public class ResidualItem
    {
        public ResidualKind Kind { get; set; }
        public string PathOrKey { get; set; }
        public string Detail { get; set; }
        public long SizeBytes { get; set; }
        public bool Selected { get; set; }

        public string KindText
        {
            get
            {
                // The default branch returns the scheduled-task label. It therefore covers
                // ScheduledTask and any other value not listed above.
                switch (Kind)
                {
                    case ResidualKind.Directory: return "残留文件夹";
                    case ResidualKind.File: return "残留文件";
                    case ResidualKind.RegistryKey: return "注册表项";
                    case ResidualKind.Shortcut: return "快捷方式";
                    case ResidualKind.StartupEntry: return "开机启动项";
                    default: return "计划任务";
                }
            }
        }

        /// <summary>
        /// New residual items start selected, so they count as checked until something clears
        /// Selected.
        /// </summary>
        public ResidualItem() { Selected = true; }
    }

    public class RogueRuleConfig
    {
        /// <summary>
        /// With no constructor, all five keyword lists are null on a new instance until assigned.
        /// </summary>
        public List<string> trustedPublishers { get; set; }
        public List<string> knownRogueKeywords { get; set; }
        public List<string> knownRoguePublishers { get; set; }
        public List<string> adPopupModuleKeywords { get; set; }
        public List<string> suspiciousBrowserUrlKeywords { get; set; }
    }

    public class UserCustomRules
    {
        public List<string> customRogueApps { get; set; }
        public List<string> trustedApps { get; set; }

        /// <summary>
        /// Both lists start empty rather than null, so callers can add to them or enumerate them
        /// right away.
        /// </summary>
        public UserCustomRules() { customRogueApps = new List<string>(); trustedApps = new List<string>(); }
    }

    public class ScheduledTaskInfo
    {
        public string TaskName { get; set; }
        public string TaskToRun { get; set; }
        public bool IsEnabled { get; set; }
    }

    public class ShortcutHijackItem
    {
        public string ShortcutPath { get; set; }
        public string TargetPath { get; set; }
        public string Arguments { get; set; }
        public string Reason { get; set; }
    }

    public class StartupItem
    {
        public string Name { get; set; }
        public string Command { get; set; }
        public string TargetFilePath { get; set; }
        public string Publisher { get; set; }
        public StartupSourceType SourceType { get; set; }
        public string SourceLocation { get; set; }
        public bool IsEnabled { get; set; }
        /// <summary>
        /// This property has the same name as its enum type, which C# allows. It holds one of Safe,
        /// Caution or Rogue, and RiskNote carries any accompanying text.
        /// </summary>
        public RiskLevel RiskLevel { get; set; }
        public string RiskNote { get; set; }
    }
}
