using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CleanLite
{
    /// <summary>更新清单（官网 version.json），字段名与清单中的键一致。</summary>
    public class UpdateManifest
    {
        public string appVersion { get; set; }
        public string rulesVersion { get; set; }
        public string changelog { get; set; }
        public string exeUrl { get; set; }
        // 内联规则库：清单带了哪一份，热更新就覆盖哪一份 rules\*.json
        public RogueRuleConfig rogue_rules { get; set; }
        public SoftwareStoreConfig software_store { get; set; }
        public JunkRuleConfig junk_rules { get; set; }
    }

    public class UpdateCheckResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public UpdateManifest Manifest { get; set; }
        public bool HasNewApp { get; set; }
        public bool HasNewRules { get; set; }
        public string LocalAppVersion { get; set; }
        public string LocalRulesVersion { get; set; }
    }

    /// <summary>检查更新：清单地址取自 CleanLite.exe.config 的 VersionUrl。</summary>
    public class UpdateEngine
    {
        private static string RulesDir { get { return Path.Combine(SafetyGuard.BaseDir, "rules"); } }
        // 本地规则库版本：rules\rules_version.txt 中的一行文字，缺失时视为 0
        private static string RulesVersionPath { get { return Path.Combine(RulesDir, "rules_version.txt"); } }

        public UpdateCheckResult CheckForUpdates()
        {
            UpdateCheckResult result = new UpdateCheckResult
            {
                LocalAppVersion = Application.ProductVersion,
                LocalRulesVersion = File.Exists(RulesVersionPath) ? File.ReadAllText(RulesVersionPath, Encoding.UTF8).Trim() : "0"
            };
            string json;
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(ConfigurationManager.AppSettings["VersionUrl"]);
                req.UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) SymerelPCManager/1.0";
                req.Timeout = 12000;
                req.ReadWriteTimeout = 12000;
                req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    json = reader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                SafetyGuard.Log("UPDATE_CHECK_ERR", ex.Message);
                result.ErrorMessage = "无法连接落影官方更新服务器，请检查网络后重试。\n" + ex.Message;
                return result;
            }

            try
            {
                result.Manifest = new JavaScriptSerializer { MaxJsonLength = 10 * 1024 * 1024 }.Deserialize<UpdateManifest>(json);
            }
            catch (Exception ex) { SafetyGuard.Log("UPDATE_CHECK_ERR", "manifest: " + ex.Message); }
            if (result.Manifest == null || string.IsNullOrEmpty(result.Manifest.appVersion))
            {
                result.ErrorMessage = "更新清单格式无效，请稍后再试。";
                return result;
            }

            result.Success = true;
            result.HasNewApp = IsNewer(result.Manifest.appVersion, result.LocalAppVersion);
            result.HasNewRules = IsNewer(result.Manifest.rulesVersion, result.LocalRulesVersion);
            return result;
        }

        // 两边都是 x.y[.z[.w]] 时按版本号比较，否则按字符串序比较
        private static bool IsNewer(string remote, string local)
        {
            if (string.IsNullOrEmpty(remote)) return false;
            Version r, l;
            if (Version.TryParse(remote, out r) && Version.TryParse(local, out l)) return r > l;
            return string.CompareOrdinal(remote, local) > 0;
        }

        /// <summary>把清单内联的规则库写入 rules\*.json（从不触碰 user_rules.json），并记下新的规则库版本。</summary>
        public bool ApplyRulesUpdate(UpdateManifest manifest, out int updated, out string message)
        {
            updated = 0;
            try
            {
                JavaScriptSerializer ser = new JavaScriptSerializer { MaxJsonLength = 10 * 1024 * 1024 };
                object[] sets = { manifest.rogue_rules, manifest.software_store, manifest.junk_rules };
                string[] files = { "rogue_rules.json", "software_store.json", "junk_rules.json" };
                for (int i = 0; i < sets.Length; i++)
                {
                    if (sets[i] == null) continue;
                    File.WriteAllText(Path.Combine(RulesDir, files[i]), ser.Serialize(sets[i]));
                    updated++;
                }
                File.WriteAllText(RulesVersionPath, manifest.rulesVersion);
                message = $"规则库已热更新至 {manifest.rulesVersion}，共更新 {updated} 个规则文件。";
                SafetyGuard.Log("UPDATE_RULES", manifest.rulesVersion + " | files=" + updated);
                return true;
            }
            catch (Exception ex)
            {
                message = "规则库更新失败：" + ex.Message;
                SafetyGuard.Log("UPDATE_RULES_ERR", ex.Message);
                return false;
            }
        }
    }
}
