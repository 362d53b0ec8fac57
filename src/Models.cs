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

    /// <summary>
    /// Self-test counts as Safe every app that is neither Rogue nor Caution.
    /// </summary>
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
}
