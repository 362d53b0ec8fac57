/*
 * Finds, checks and fetches installers listed in a JSON catalog, and defines two plain data types
 * for drive usage and a hardware summary. The catalog is loaded from the rules folder, and each
 * entry is marked installed by matching its keywords against installed program names. A download
 * URL is resolved by scraping the entry's page with its regex, falling back to a fixed link.
 * DownloadFromOfficial then streams that URL into the downloads folder through a temporary file,
 * while LaunchOfficialWingetInstall hands installation to winget in a console window instead.
 * HardwareReport gathers already-formatted strings and DriveUsageInfo values and renders them as
 * one text block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Media;
using System.Drawing.Drawing2D;

namespace CleanLite
{
    public class SoftwareStoreEngine
    {
        /// <summary>
        /// Runs once, before the type is first used, and sets process-wide ServicePointManager
        /// options that affect every HttpWebRequest in the process. Any exception is swallowed, so
        /// type initialization never fails.
        /// </summary>
        static SoftwareStoreEngine()
        {
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                ServicePointManager.DefaultConnectionLimit = 10;
            }
            catch { }
        }

        /// <summary>
        /// Each read of the property checks for the folder and creates it if it is missing, so
        /// callers can write into it directly.
        /// </summary>
        public static string DownloadDir
        {
            get
            {
                string dir = Path.Combine(SafetyGuard.BaseDir, "downloads");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>
        /// Reads rules/software_store.json under the base directory. A missing file, a failed parse
        /// or an empty apps list all yield a new empty list; only an exception is logged.
        /// </summary>
        public List<OfficialAppItem> LoadCatalog()
        {
            string file = Path.Combine(Path.Combine(SafetyGuard.BaseDir, "rules"), "software_store.json");
            if (File.Exists(file))
            {
                try
                {
                    string json = File.ReadAllText(file, Encoding.UTF8);
                    // The serializer's default length limit is raised to 10 MB, so large catalogs
                    // still deserialize.
                    JavaScriptSerializer ser = new JavaScriptSerializer { MaxJsonLength = 10 * 1024 * 1024 };
                    SoftwareStoreConfig config = ser.Deserialize<SoftwareStoreConfig>(json);
                    if (config != null && config.apps != null && config.apps.Count > 0)
                        return config.apps;
                }
                catch (Exception ex) { SafetyGuard.Log("STORE_LOAD_ERR", ex.Message); }
            }
            return new List<OfficialAppItem>();
        }

        /// <summary>
        /// Marks an entry installed when any non-empty keyword appears, ignoring case, anywhere in
        /// any installed DisplayName. For example, the keyword "player" matches "Media Player 12".
        /// Entries without keywords always end up not installed.
        /// </summary>
        public void CheckInstalledStatus(List<OfficialAppItem> catalog, SoftwareManagerEngine swEngine)
        {
            // The installed list is loaded once, then scanned for each keyword of each entry,
            // stopping at the first hit.
            List<InstalledApp> installed = swEngine.LoadInstalledApps();
            foreach (var app in catalog)
            {
                bool isInst = false;
                if (app.matchInstalledKeywords != null)
                {
                    foreach (var kw in app.matchInstalledKeywords)
                    {
                        if (string.IsNullOrEmpty(kw)) continue;
                        foreach (var installedApp in installed)
                        {
                            if (!string.IsNullOrEmpty(installedApp.DisplayName) &&
                                installedApp.DisplayName.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                isInst = true; break;
                            }
                        }
                        if (isInst) break;
                    }
                }
                // All three status fields are set for every entry, whether matched or not.
                app.StatusChecked = true;
                app.IsInstalled = isInst;
                app.ActionStatus = isInst ? "已安装" : "未安装";
            }
        }

        /// <summary>
        /// Runs winget --version with no window and reports true only on exit code 0. If the
        /// program is absent or cannot start, the catch returns false.
        /// </summary>
        public bool IsWingetAvailable()
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "winget.exe";
                psi.Arguments = "--version";
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                using (Process p = Process.Start(psi))
                {
                    // The wait is capped at 3 seconds. If the process is still running then,
                    // reading ExitCode throws, and the catch turns that into false.
                    p.WaitForExit(3000);
                    return p.ExitCode == 0;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Tries three sources in order and always sets sourceExplain. First, if both a page URL
        /// and a regex are set, it scrapes the page; second, it uses the fixed directDownloadUrl;
        /// third, it returns an empty string with advice to use winget or the website.
        /// </summary>
        public string ResolveOfficialDownloadUrl(OfficialAppItem app, out string sourceExplain)
        {
            sourceExplain = string.Empty;
            if (!string.IsNullOrEmpty(app.downloadPageUrl) && !string.IsNullOrEmpty(app.directUrlPattern))
            {
                try
                {
                    // Timeouts are 12 seconds, and the body is decoded as UTF-8 whatever charset
                    // the page declares.
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(app.downloadPageUrl);
                    req.UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) SymerelPCManager/1.0";
                    req.Timeout = 12000;
                    req.ReadWriteTimeout = 12000;
                    req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    using (Stream stream = resp.GetResponseStream())
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        string html = reader.ReadToEnd();
                        // Only the first match is used, and the whole match, not a capture group,
                        // becomes the link.
                        Match m = Regex.Match(html, app.directUrlPattern, RegexOptions.IgnoreCase);
                        if (m.Success)
                        {
                            string finalUrl = CombineOfficialUrl(app.downloadPageUrl, m.Value.Trim());
                            if (IsValidHttpUrl(finalUrl))
                            {
                                // ResolvedUrl is written only on success, so a failed resolution
                                // leaves any earlier value untouched.
                                app.ResolvedUrl = finalUrl;
                                sourceExplain = "已从官网页面实时抓取最新安装包直链";
                                SafetyGuard.Log("STORE_SCRAPE_OK", app.name + " -> " + finalUrl);
                                return finalUrl;
                            }
                        }
                    }
                }
                catch (Exception ex) { SafetyGuard.Log("STORE_SCRAPE_WARN", app.name + " | " + ex.Message); }
            }

            // The fixed link must also parse as an absolute http or https URL, or the method falls
            // through to the empty result.
            if (!string.IsNullOrEmpty(app.directDownloadUrl) && IsValidHttpUrl(app.directDownloadUrl))
            {
                app.ResolvedUrl = app.directDownloadUrl;
                sourceExplain = "使用官方网站稳定直链";
                return app.directDownloadUrl;
            }

            sourceExplain = "该软件官网采用动态校验下载，建议使用微软官方 Winget 一键安装或直达官网下载";
            return string.Empty;
        }

        private string CombineOfficialUrl(string basePageUrl, string matched)
        {
            if (matched.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                matched.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                return matched;
            if (matched.StartsWith("//")) return "https:" + matched;
            try
            {
                Uri baseUri = new Uri(basePageUrl);
                return new Uri(baseUri, matched).AbsoluteUri;
            }
            catch { return "https://" + matched.TrimStart('/'); }
        }

        /// <summary>
        /// Accepts only absolute URIs whose scheme is http or https; relative paths and other
        /// schemes return false.
        /// </summary>
        private bool IsValidHttpUrl(string url)
        {
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return false;
            return u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp;
        }

        /// <summary>
        /// On success, returns true with the saved installer path. Every failure returns false with
        /// error set; exceptions are logged and never propagate.
        /// </summary>
        public bool DownloadFromOfficial(OfficialAppItem app, string url, CancellationToken token, Action<string, int, int> onProgress, out string localFilePath, out string error)
        {
            localFilePath = string.Empty; error = string.Empty;
            if (!IsValidHttpUrl(url)) { error = "下载地址无效"; return false; }
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) SymerelPCManager/1.0";
                req.AllowAutoRedirect = true;
                req.Timeout = 20000;
                req.ReadWriteTimeout = 30000;

                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    long total = resp.ContentLength;
                    // The name is inferred from the final URL after redirects, so a redirect to a
                    // named installer supplies that name.
                    string fileName = InferInstallerFileName(app, resp.ResponseUri.AbsoluteUri, resp.Headers["Content-Disposition"]);
                    string savePath = Path.Combine(DownloadDir, fileName);
                    // Data goes to a ".downloading" file first, so an interrupted transfer never
                    // carries the installer's final name.
                    string tempPath = savePath + ".downloading";

                    using (Stream input = resp.GetResponseStream())
                    using (FileStream output = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        byte[] buffer = new byte[32 * 1024];
                        long read = 0;
                        int n;
                        int lastPct = -1;
                        while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            // Cancellation is checked after each 32 KB read, so at most one more
                            // chunk is fetched after the request.
                            if (token.IsCancellationRequested)
                            {
                                // The stream is closed before the delete because the file was
                                // opened with FileShare.None.
                                output.Close();
                                try { File.Delete(tempPath); } catch { }
                                error = "已取消下载"; return false;
                            }
                            output.Write(buffer, 0, n);
                            read += n;

                            if (total > 0)
                            {
                                // Progress is reported only when the whole percentage changes, so
                                // at most 101 callbacks. For example, 2,621,440 of 10,485,760
                                // bytes gives 25%. The callback runs on the downloading thread.
                                int pct = (int)Math.Min(100, (read * 100 / total));
                                if (pct != lastPct)
                                {
                                    lastPct = pct;
                                    if (onProgress != null) onProgress(string.Format("正在从官网下载 {0}: {1} / {2} ({3}%)", app.name, FormatHelper.FormatBytes(read), FormatHelper.FormatBytes(total), pct), pct, 100);
                                }
                            }
                            else
                            {
                                // When ContentLength is unknown (-1), every chunk reports the byte
                                // count with a fixed value of 50.
                                if (onProgress != null) onProgress(string.Format("正在从官网下载 {0}: 已下载 {1}", app.name, FormatHelper.FormatBytes(read)), 50, 100);
                            }
                        }
                    }

                    FileInfo fi = new FileInfo(tempPath);
                    // Anything under 64 KB (65,536 bytes), such as an HTML error page, is deleted
                    // and treated as a failed download.
                    if (!fi.Exists || fi.Length < 64 * 1024)
                    {
                        try { File.Delete(tempPath); } catch { }
                        error = "下载到的文件体积异常，可能官网开启了防直链验证，请改用 Winget 安装或打开官网下载。";
                        return false;
                    }

                    // Any existing file with the same name is removed first, because File.Move
                    // does not overwrite. If that delete fails, Move throws into the catch below.
                    if (File.Exists(savePath)) { try { File.Delete(savePath); } catch { } }
                    File.Move(tempPath, savePath);
                    localFilePath = savePath;
                    SafetyGuard.Log("STORE_DOWNLOAD_OK", app.name + " | " + resp.ResponseUri.Host + " -> " + savePath);
                    return true;
                }
            }
            catch (Exception ex)
            {
                error = "官网下载失败：" + ex.Message;
                SafetyGuard.Log("STORE_DOWNLOAD_ERR", app.name + " | " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Picks the first name that ends in .exe or .msi: first the Content-Disposition filename,
        /// then the last segment of the final URL path, and otherwise the catalog id plus
        /// "_official_setup.exe".
        /// </summary>
        private string InferInstallerFileName(OfficialAppItem app, string finalUrl, string contentDisposition)
        {
            if (!string.IsNullOrEmpty(contentDisposition))
            {
                // The capture stops at a quote or semicolon, so attachment;
                // filename="setup_x64.exe" yields setup_x64.exe.
                Match m = Regex.Match(contentDisposition, "filename=\"?([^\";]+)\"?", RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    string fn = SanitizeFileName(m.Groups[1].Value.Trim());
                    if (fn.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || fn.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
                        return fn;
                }
            }
            try
            {
                string name = Path.GetFileName(new Uri(finalUrl).AbsolutePath);
                if (!string.IsNullOrEmpty(name) && (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)))
                    return SanitizeFileName(name);
            }
            catch { }
            return SanitizeFileName(app.id + "_official_setup.exe");
        }

        /// <summary>
        /// Replaces every character from GetInvalidFileNameChars, which includes both slash
        /// characters, with '_', so the result stays a single name inside DownloadDir.
        /// </summary>
        private string SanitizeFileName(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name;
        }

        /// <summary>
        /// Requires a wingetId, otherwise it returns false with a message pointing to the website.
        /// </summary>
        public bool LaunchOfficialWingetInstall(OfficialAppItem app, out string message)
        {
            message = string.Empty;
            if (string.IsNullOrEmpty(app.wingetId))
            {
                message = "该软件未配置微软 Winget 官方包 ID，请直接打开官网下载。";
                return false;
            }
            try
            {
                // The /k switch keeps the console open after the commands finish. The && chain
                // runs winget only if the preceding echo commands succeed, using -e for an exact
                // id match, the winget source only, and both agreements accepted so no prompt
                // interrupts.
                string cmd = string.Format(
                    "/k title 落影电脑管家 - 微软官方源安装 {0} && echo 正在通过微软官方 Winget 源从官网获取并校验安装 {0} ({1})... && echo. && winget install --id {1} -e --source winget --accept-package-agreements --accept-source-agreements && echo. && echo 安装流程已结束，可关闭此窗口。", app.name, app.wingetId);
                // True is returned as soon as the console starts; winget's own result is never
                // observed here.
                Process.Start(new ProcessStartInfo { FileName = "cmd.exe", Arguments = cmd, UseShellExecute = true });
                SafetyGuard.Log("STORE_WINGET_INSTALL", app.name + " | " + app.wingetId);
                message = "已启动微软官方 Winget 安装窗口（自动从软件官网获取并校验数字签名/哈希）。";
                return true;
            }
            catch (Exception ex)
            {
                message = "启动 Winget 失败：" + ex.Message;
                return false;
            }
        }
    }

    /// <summary>
    /// Plain holder for one volume's sizes; the two derived properties are computed on each read.
    /// </summary>
    public class DriveUsageInfo
    {
        public string Name { get; set; }
        public string VolumeLabel { get; set; }
        public string Format { get; set; }
        public long TotalBytes { get; set; }
        public long FreeBytes { get; set; }
        /// <summary>
        /// Clamped at zero, so a free value larger than the total never gives a negative number.
        /// </summary>
        public long UsedBytes { get { return Math.Max(0, TotalBytes - FreeBytes); } }
        public int UsedPercent
        {
            get
            {
                if (TotalBytes <= 0) return 0;
                // Returns 0 when the total is unknown, and otherwise rounds and caps the result at
                // 100. For example, a total of 500 GB with 123 GB free gives 377 / 500 = 75.4%,
                // which rounds to 75.
                return (int)Math.Min(100, Math.Round(UsedBytes * 100.0 / TotalBytes));
            }
        }
    }

    public class HardwareReport
    {
        public string ComputerName { get; set; }
        public string OsName { get; set; }
        public string OsBuild { get; set; }
        public string UptimeText { get; set; }
        public string CpuName { get; set; }
        public string CpuDetail { get; set; }
        public string MemorySummary { get; set; }
        public List<string> MemorySticks { get; set; }
        public List<string> GpuList { get; set; }
        public string Motherboard { get; set; }
        public string BiosInfo { get; set; }
        public List<string> PhysicalDisks { get; set; }
        public List<DriveUsageInfo> LogicalDrives { get; set; }

        /// <summary>
        /// All lists start empty, so ToPlainText can loop over them even when nothing was
        /// collected.
        /// </summary>
        public HardwareReport()
        {
            MemorySticks = new List<string>();
            GpuList = new List<string>();
            PhysicalDisks = new List<string>();
            LogicalDrives = new List<DriveUsageInfo>();
        }

        /// <summary>
        /// Builds a fixed-order text block with one line per field and an indented "  - " line per
        /// list entry. Scalar fields print as they are, so an unset one leaves its label with
        /// nothing after it.
        /// </summary>
        public string ToPlainText()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("====== 落影电脑管家 · 本机硬件配置清单 ======");
            sb.AppendLine("计算机名：" + ComputerName);
            sb.AppendLine("操作系统：" + OsName + " (" + OsBuild + ")");
            sb.AppendLine("本次开机已运行：" + UptimeText);
            sb.AppendLine("处理器 (CPU)：" + CpuName + " | " + CpuDetail);
            sb.AppendLine("内存 (RAM)：" + MemorySummary);
            foreach (string mem in MemorySticks) sb.AppendLine("  - " + mem);
            // An empty GPU list prints a not-available placeholder. Volumes without a label get a
            // default local-disk label in the partition lines below.
            sb.AppendLine("显卡 (GPU)：" + (GpuList.Count > 0 ? string.Join(" / ", GpuList.ToArray()) : "暂不可用"));
            sb.AppendLine("主板：" + Motherboard);
            sb.AppendLine("BIOS：" + BiosInfo);
            sb.AppendLine("物理硬盘：");
            foreach (string d in PhysicalDisks) sb.AppendLine("  - " + d);
            sb.AppendLine("分区容量：");
            foreach (var v in LogicalDrives) sb.AppendLine(string.Format("  - {0} ({1}) 已用 {2} / 共 {3} ({4}%)", v.Name, string.IsNullOrEmpty(v.VolumeLabel) ? "本地磁盘" : v.VolumeLabel, FormatHelper.FormatBytes(v.UsedBytes), FormatHelper.FormatBytes(v.TotalBytes), v.UsedPercent));
            return sb.ToString();
        }
    }
}
