/*
 * Event handlers and helpers for the main form's rogue-software, startup, update, hardware and
 * disk-space tabs. Most handlers follow one pattern: return early while `_isBusy` is set, call
 * `SetBusy(true, ...)`, run the blocking engine call inside `Task.Run`, then, back on the UI
 * thread after the await, store the result in a form field, render it, and clear the busy state in
 * `finally`. Background loops report progress through `UpdateProgressSafe` rather than touching
 * controls directly. The hardware refresh is the exception: it never sets the busy flag, so it can
 * run alongside other work.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Management;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CleanLite
{
    public partial class MainForm : Form
    {
        #region ----------  Rogue scan  ----------
        /// <summary>
        /// Uninstalls the app selected in the rogue list through the shared uninstall flow; with no
        /// selection nothing happens.
        /// </summary>
        private async void BtnRogueUninstall_Click(object sender, EventArgs e)
        {
            InstalledApp app = GetSelectedApp(_lvRogueApps);
            if (app == null) return;
            await RunUninstallFlowAsync(app);
        }

        private async void BtnRogueScan_Click(object sender, EventArgs e)
        {
            // The busy guard stops a second scan from starting while one is still running.
            if (_isBusy) return;

            // 重新加载流氓特征规则库（规则库更新后无需重启程序即可立即生效）
            _rogueEngine.ReloadRules();
            SetBusy(true, "running full rogue & shortcut hijack analysis...");

            try
            {
                // These locals are filled inside the worker delegate and read only after the
                // await, which guarantees the delegate has finished.
                List<InstalledApp> apps = null;
                List<ShortcutHijackItem> hijacks = null;

                await Task.Run(delegate
                {
                    apps = _softwareEngine.LoadInstalledApps();
                    // One audit snapshot is built per scan and shared by every app evaluation, so
                    // the startup audit is not repeated for each app.
                    RogueDetectorEngine.SystemAuditSnapshot auditSnapshot = _rogueEngine.BuildSnapshot(_startupEngine);
                    for (int i = 0; i < apps.Count; i++)
                    {
                        apps[i].Risk = _rogueEngine.EvaluateApp(apps[i], auditSnapshot);
                        // 每 8 个刷新一次进度
                        if (i % 8 == 0 || i == apps.Count - 1)
                            UpdateProgressSafe($"analyzing: {apps[i].DisplayName}", i + 1, Math.Max(1, apps.Count));
                    }
                    // The shortcut hijack scan runs on the same worker after all apps are rated,
                    // so the progress bar ends before it starts.
                    hijacks = _rogueEngine.ScanBrowserShortcutHijacks();
                });

                // The shared lists are replaced only after the whole background job succeeds; if
                // it throws, the previous `_allApps` and `_hijacks` stay in place.
                _allApps = apps;
                _hijacks = hijacks;
                // The general app list is re-rendered too, because each app now carries a fresh
                // `Risk` value.
                RenderAppList();
                RenderRoguePageLists();
                SetStatus("rogue analysis complete");
            }
            catch (Exception ex)
            {
                MessageBox.Show("流氓体检失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                SetBusy(false, null);
            }
        }
        #endregion

        #region ---------- startup ----------
        private async void BtnStartupScan_Click(object sender, EventArgs e)
        {
            if (_isBusy) return;
            SetBusy(true, "scanning startup entries & logon tasks...");
            try
            {
                _allStartups = await Task.Run(() => DoStartupScan());
                RenderStartupList();

                int enabled = _allStartups.Count(i => i.IsEnabled);
                // Any risky item counts as a warning, as does any disabled item.
                int warnings = _allStartups.Count(i => IsStartupRisky(i) || !IsStartupEnabled(i));
                _lblStartupSummary.Text = $"扫描完成：共 {_allStartups.Count} 个启动项 · 已启用 {enabled} 个 · 已禁用 {_allStartups.Count - enabled} 个 · 需留意 {warnings} 个（双击切换）";
                // The badge shows the enabled count and is blank when no item is enabled.
                _navStartup.BadgeText = enabled > 0 ? enabled.ToString() : "";
                _navStartup.BadgeColor = UiTheme.HollyGreenEnd;
                // The badge text and color are set directly, so the nav item is invalidated to
                // repaint it.
                _navStartup.Invalidate();
                SetStatus($"loaded {_allStartups.Count} startup items (enabled={enabled})");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"加载启动项失败：{ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                SetBusy(false, null);
            }
        }
        #endregion

        #region ---------- update helpers ----------
        private async void BtnCheckUpdates_Click(object sender, EventArgs e)
        {
            if (_isBusy) return;
            SetBusy(true, "正在连接落影官方更新源检查规则库与新版本...");

            try
            {
                UpdateCheckResult res = await Task.Run(delegate { return _updateEngine.CheckForUpdates(); });

                // Busy is cleared before any dialog is shown, so the form is not left in the busy
                // state while a message box waits; the `finally` block calls it again on every
                // path.
                SetBusy(false, null);

                if (!res.Success)
                {
                    MessageBox.Show(res.ErrorMessage, "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                if (!res.HasNewRules && !res.HasNewApp)
                {
                    MessageBox.Show($"当前已是最新版本！\n\n程序版本：v{res.LocalAppVersion}\n规则库版本：{res.LocalRulesVersion}", "已是最新", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    SetStatus($"already up to date (v{res.LocalAppVersion} / rules {res.LocalRulesVersion})");
                    return;
                }

                // When both kinds of update exist, the rules update is offered first and the
                // program update after it.
                if (res.HasNewRules)
                {
                    string msg = $"发现最新规则库版本：{res.Manifest.rulesVersion}（当前：{res.LocalRulesVersion}）\n更新说明：{res.Manifest.changelog ?? "更新流氓特征库与官网软件目录"}\n\n是否立即在线热更新规则库？（无需重启，且绝不会覆盖你自己的自定义流氓/信任标记）";
                    if (MessageBox.Show(msg, "发现规则库更新", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    {
                        SetBusy(true, "正在下载并校验最新规则库...");
                        int updated = 0;
                        string resultMsg = string.Empty;
                        // The count and message come back through locals captured by the worker
                        // delegate; the message is shown whether or not the apply succeeded.
                        bool ok = await Task.Run(delegate { return _updateEngine.ApplyRulesUpdate(res.Manifest, out updated, out resultMsg); });
                        SetBusy(false, null);
                        if (ok)
                        {
                            // After a successful apply, the rogue rules are reloaded and the
                            // junk-rule and store catalog views are rebuilt, so the new rules take
                            // effect without a restart.
                            _rogueEngine.ReloadRules();
                            LoadInitialJunkRuleView();
                            LoadInitialStoreCatalogView();
                            SetStatus("规则库已热更新至 " + res.Manifest.rulesVersion);
                        }
                        MessageBox.Show(resultMsg, ok ? "规则库更新完成" : "更新提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }

                // A new program version is offered only when the manifest carries a download URL.
                if (res.HasNewApp && !string.IsNullOrEmpty(res.Manifest.exeUrl))
                {
                    string msg = $"发现【evreria】新版 v{res.Manifest.appVersion}（当前 v{res.LocalAppVersion}）\n更新内容：{res.Manifest.changelog ?? "功能升级与优化"}\n\n是否立即打开浏览器下载新版？";
                    if (MessageBox.Show(msg, "发现程序新版本", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    {
                        // The URL is handed to `Process.Start` to be opened by the shell; any
                        // exception from that launch is ignored.
                        try { Process.Start(res.Manifest.exeUrl); } catch { }
                    }
                }
            }
            finally
            {
                SetBusy(false, null);
            }
        }
        #endregion

        #region ---------- hardware ----------
        /// <summary>
        /// When `silentIfBusy` is false the refresh runs even while another task is busy, because
        /// this method never sets or checks the busy state in that case.
        /// </summary>
        private async void RefreshHardwareReportAsync(bool silentIfBusy = false)
        {
            if (_isBusy && silentIfBusy) return;
            _lblHwSummary.Text = "正在读取本机实时硬件配置与磁盘分区容量...";
            SetStatus("reading hardware profile...");

            try
            {
                HardwareReport report = await Task.Run(delegate { return DoCollectHardware(); });
                ApplyHardwareReport(report);
                SetStatus($"hardware profile ready — {report.CpuName}");
            }
            catch (Exception ex)
            {
                // Errors are reported in the summary label instead of a dialog, so a silent
                // refresh never shows a pop-up.
                _lblHwSummary.Text = "硬件信息读取部分受限：" + ex.Message;
            }
        }
        #endregion

        #region ---------- scan ----------
        private async void RunDiskScanAsync()
        {
            if (_isBusy) return;

            // With no drive selected, the scan falls back to `C:\`.
            string target = _cboDiskTarget.SelectedItem == null ? "C:\\" : _cboDiskTarget.SelectedItem.ToString();
            long minBytes = GetSelectedThresholdBytes();

            // A fresh token source is made for each scan and its token is passed to `Analyze`;
            // after the await, the same source is checked for a stop request.
            _activeCts = new CancellationTokenSource();
            SetBusy(true, "正在分析磁盘空间占用：" + target + " ...");

            try
            {
                DiskAnalysisResult result = null;

                await Task.Run(delegate
                {
                    result = _diskEngine.Analyze(target, minBytes, _activeCts.Token, delegate(string msg, int cur, int tot)
                    {
                        UpdateProgressSafe(msg, cur, tot);
                    });
                });

                _lastDiskResult = result;
                RenderDiskAnalysis(result);
                // A stop does not skip rendering: the result is still shown, and the summary adds
                // a note that the scan was stopped manually.
                string stopped = _activeCts.IsCancellationRequested ? "（已手动停止，展示已扫描部分）" : "";
                _lblDiskSummary.Text = $"分析完成{stopped}：共扫描 {result.TotalScannedFiles} 个文件（可访问总计 {FormatHelper.FormatBytes(result.TotalScannedBytes)}），发现 {result.LargeFiles.Count} 个超大文件。";
                SetStatus("disk analysis complete: " + result.TargetRoot);
            }
            catch (Exception ex)
            {
                MessageBox.Show("空间分析出错：" + ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // The token source is dropped before busy is cleared, so no stale source is left
                // once the scan ends.
                _activeCts = null;
                SetBusy(false, null);
            }
        }
        #endregion
    }
}
