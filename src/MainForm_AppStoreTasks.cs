/*
 * Runs the long operations of the app list, uninstall and store pages. Each one checks the shared
 * _isBusy flag and sets busy state with SetBusy. It does its engine work on a pool thread with
 * Task.Run, then shows results with message boxes after the await resumes on the form. The
 * uninstall flow chains the uninstaller, a residual scan, an optional cleanup dialog and a fresh
 * app scan. The store install resolves an official download URL and falls back to winget or the
 * website when none is found. Each flow clears busy state in finally, including after early
 * returns inside the try.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CleanLite
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// withDeepRogueAudit selects the slower scan that also scores rogue behaviour. Only in
        /// that case are the rogue page lists rebuilt and the risk levels counted for the summary.
        /// </summary>
        private async Task ScanAppsAsync(bool withDeepRogueAudit = false)
        {
            // Returns silently while another operation is running, so repeated clicks cannot start
            // overlapping scans.
            if (_isBusy) return;
            SetBusy(true, withDeepRogueAudit ? "scanning apps & auditing rogue behavior..." : "fast scanning installed applications...");
            try
            {
                // _allApps is replaced only when the scan returns. If it throws, the previous list
                // and view stay as they were and a warning is shown.
                _allApps = await Task.Run(() => _softwareEngine.ScanInstalledApps(_startupEngine, withDeepRogueAudit));
                RenderAppList();
                if (withDeepRogueAudit)
                {
                    RenderRoguePageLists();
                    int rogueCount = _allApps.Count(a => a.Risk.Level == RiskLevel.Rogue);
                    int cautionCount = _allApps.Count(a => a.Risk.Level == RiskLevel.Caution);
                    _lblAppSummary.Text = string.Format("共 {0} 款软件 · 疑似流氓 {1} 款 · 需留意 {2} 款（双击查看体检证据）", _allApps.Count, rogueCount, cautionCount);
                }
                else
                {
                    _lblAppSummary.Text = string.Format("快速扫描完成：共找到 {0} 款已安装软件（如需深度流氓打分，可前往【流氓体检】点击开始分析）", _allApps.Count);
                }
                SetStatus("loaded " + _allApps.Count + " installed apps");
            }
            catch (Exception ex)
            {
                MessageBox.Show("扫描软件列表失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                SetBusy(false, null);
            }
        }


        /// <summary>
        /// With no selected row this only shows a hint. Otherwise it hands the app to the shared
        /// uninstall flow.
        /// </summary>
        private async void RunUninstallFlow()
        {
            InstalledApp app = GetSelectedApp(_lvApps);
            if (app == null) { MessageBox.Show("请先选中要卸载的软件。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            await RunUninstallFlowAsync(app);
        }

        private async Task RunUninstallFlowAsync(InstalledApp app)
        {
            // The busy check comes before the confirmation, so the user is never asked while
            // another task is running.
            if (_isBusy) return;
            string explain = string.Format("确定要卸载【{0}】吗？\n\n程序会先调用官方卸载器，卸载完成后自动为你扫描并清理残留文件、注册表和自启任务。",
                app.DisplayName);
            DialogResult ask = MessageBox.Show(explain, "确认卸载", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (ask != DialogResult.Yes) return;

            SetBusy(true, "waiting for uninstaller: " + app.DisplayName);
            string msg = string.Empty;
            try
            {
                // msg is an out parameter filled on the pool thread and read only after the await.
                // A false result just shows msg as a hint, and the residual scan runs either way.
                bool completed = await Task.Run(() => _softwareEngine.LaunchUninstallerAndWait(app, false, out msg));
                if (!completed) MessageBox.Show(msg, "卸载提示", MessageBoxButtons.OK, MessageBoxIcon.Information);

                SetStatus("scanning leftovers & registry residuals...");
                List<ResidualItem> candidates = await Task.Run(() => _softwareEngine.ScanResiduals(app, _startupEngine));
                // Busy state is cleared before any dialog so the form stays usable while
                // candidates are reviewed. The call in finally only repeats it.
                SetBusy(false, null);

                if (candidates.Count > 0)
                {
                    using (var dlg = new ResidualCleanupDialog(app, candidates))
                    {
                        if (dlg.ShowDialog(this) == DialogResult.OK)
                        {
                            List<string> logs;
                            // Cleanup runs on the UI thread with the safe-mode checkbox and the
                            // dialog's force-unlock choice. Only the first 8 log lines go into the
                            // message, so with 20 lines, 12 are left out.
                            int done = _softwareEngine.CleanResiduals(candidates, _chkSafeMode.Checked, dlg.ForceUnlockAndReboot, _startupEngine, out logs);
                            string summary = string.Format("已完成残留清理：成功处理 {0} 项。", done);
                            if (logs.Count > 0) summary += "\n\n详情：\n" + string.Join("\n", logs.Take(8).ToArray());
                            MessageBox.Show(summary, "残留清理结果", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                }
                else
                {
                    MessageBox.Show("软件卸载完成，未检测到明显残留文件或注册表项！", "清理完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                // The list is rescanned after every outcome so the removed app drops out.
                // ScanAppsAsync returns at once while _isBusy is set, so this relies on the
                // SetBusy(false) call above.
                await ScanAppsAsync(false);
            }
            finally
            {
                SetBusy(false, null);
            }
        }

        /// <summary>
        /// Uses the same residual scan and cleanup dialog as the uninstall flow, but runs no
        /// uninstaller. The app list is rescanned only when cleanup is confirmed.
        /// </summary>
        private async void RunManualResidualClean()
        {
            if (_isBusy) return;
            InstalledApp app = GetSelectedApp(_lvApps);
            if (app == null) { MessageBox.Show("请先选中一款软件。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            SetBusy(true, "scanning residuals for " + app.DisplayName);
            try
            {
                List<ResidualItem> candidates = await Task.Run(() => _softwareEngine.ScanResiduals(app, _startupEngine));
                SetBusy(false, null);

                // The early return inside try still runs the finally block.
                if (candidates.Count == 0)
                {
                    MessageBox.Show("未扫描到可清理的残留项。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                using (var dlg = new ResidualCleanupDialog(app, candidates))
                {
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                    {
                        List<string> logs;
                        int done = _softwareEngine.CleanResiduals(candidates, _chkSafeMode.Checked, dlg.ForceUnlockAndReboot, _startupEngine, out logs);
                        string summary = string.Format("已清理 {0} 项。", done);
                        if (logs.Count > 0) summary += "\n\n" + string.Join("\n", logs.Take(8).ToArray());
                        MessageBox.Show(summary, "清理结果", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        await ScanAppsAsync(false);
                    }
                }
            }
            finally
            {
                SetBusy(false, null);
            }
        }

        // ------------------------------------------------------------------
        // Software store — official download + winget + launch
        // ------------------------------------------------------------------
        private async void RefreshStoreStatusAsync()
        {
            // The catalog loads on a pool thread. Rendering and the installed count run on the UI
            // thread after the await.
            if (_isBusy) return;
            SetBusy(true, "checking which official apps are already installed...");
            try
            {
                await Task.Run(() => LoadStoreCatalog());
                RenderStoreList();
                // For example, 40 catalog entries with 12 installed gives a summary of 40, 12 and
                // 28.
                int installed = _storeApps.Count(IsStoreAppInstalled);
                _lblStoreSummary.Text = string.Format("检测完成：精选官网库共 {0} 款正版软件，本机已安装 {1} 款，未安装 {2} 款。",
                    _storeApps.Count, installed, _storeApps.Count - installed);
                SetStatus("store status checked (" + installed + " installed)");
            }
            finally
            {
                SetBusy(false, null);
            }
        }

        private async void InstallSelectedOfficialAsync()
        {
            if (_isBusy) return;
            OfficialAppItem app = GetSelectedStoreApp();
            if (app == null) { MessageBox.Show("请先在列表中选中一款要安装的软件。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

            // A new token source is created for each install, and the download receives its token.
            _activeCts = new CancellationTokenSource();
            SetBusy(true, "正在连接官方网站：" + app.officialDomain + " ...");
            try
            {
                // URL resolution runs off the UI thread, and its explanation text is discarded.
                string url = await Task.Run(() =>
                {
                    string resolvedExplain;
                    return _storeEngine.ResolveOfficialDownloadUrl(app, out resolvedExplain);
                });

                // An empty URL means no direct link was resolved. Busy state is cleared before any
                // prompt, and this branch always returns after offering the alternatives.
                if (string.IsNullOrEmpty(url))
                {
                    SetBusy(false, null);
                    // Winget is offered only when it is available and the catalog entry has a
                    // winget id. Yes installs through winget, No opens the website, and Cancel
                    // does nothing.
                    if (_storeEngine.IsWingetAvailable() && !string.IsNullOrEmpty(app.wingetId))
                    {
                        DialogResult useWinget = MessageBox.Show(
                            string.Format("【{0}】官方网站（{1}）采用动态防直链下载。\n\n是否改用【微软官方 Winget 源】从官网自动抓取校验并安装？\n（选“否”将直接打开软件官方网站下载页）", app.name, app.officialDomain),
                            "选择官方安装方式", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                        if (useWinget == DialogResult.Yes)
                        {
                            string explain;
                            _storeEngine.LaunchOfficialWingetInstall(app, out explain);
                            SetStatus("launched official winget install for " + app.name);
                        }
                        else if (useWinget == DialogResult.No)
                        {
                            OpenSelectedOfficialWebsite();
                        }
                    }
                    else if (MessageBox.Show(string.Format("【{0}】官网（{1}）未提供免校验静态直链，是否立即打开其官方网站下载页？", app.name, app.officialDomain), "直达官网下载", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    {
                        OpenSelectedOfficialWebsite();
                    }
                    return;
                }

                SetStatus("resolved official url: " + url);
                string localPath = string.Empty, dlError = string.Empty;
                // UpdateProgressSafe receives download progress. localPath and dlError are read
                // only after the await.
                bool ok = await Task.Run(() => _storeEngine.DownloadFromOfficial(app, url,
                    _activeCts.Token, UpdateProgressSafe, out localPath, out dlError));
                SetBusy(false, null);

                // Success also needs the file to exist on disk, so a true result with no file goes
                // to the failure prompt.
                if (ok && File.Exists(localPath))
                {
                    SetStatus("downloaded official installer: " + Path.GetFileName(localPath));
                    DialogResult go = MessageBox.Show(
                        string.Format("已从官网（{0}）成功下载原版安装包：\n{1}\n\n是否立即运行官方安装程序？", app.officialDomain, localPath),
                        "官网下载完成", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                    // UseShellExecute lets the shell start the downloaded installer, and this
                    // happens only after the user agrees.
                    if (go == DialogResult.Yes) Process.Start(new ProcessStartInfo { FileName = localPath, UseShellExecute = true });
                }
                else if (MessageBox.Show(dlError + "\n\n是否改用微软官方 Winget 安装或打开官方网站下载页？", "直链下载未完成",
                         MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    OpenSelectedOfficialWebsite();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("官网下载安装失败：" + ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                SetBusy(false, null);
            }
        }
    }
}
