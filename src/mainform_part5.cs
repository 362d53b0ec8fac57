using System;
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Text;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Management;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Security.Cryptography;


namespace CleanLite
{
    // =========================================================================
    // mainform_part5.cs - 标签二、三、四界面逻辑合并
    // =========================================================================

    public partial class MainForm : Form
    {
        // --- 标签二：电脑垃圾清理 ---
        private Panel BuildJunkPage()
        {
            Panel root = new Panel() { Dock = DockStyle.Fill, BackColor = UiTheme.WinBg };

            Panel header = CreatePageHeader("电脑垃圾清理", "点击右上角【开始扫描】，安全排查系统临时文件、浏览器缓存、日志与回收站垃圾。", out _lblJunkSummary);
            _btnJunkScan = UiTheme.CreatePrimaryButton("开始扫描", 104);
            _btnJunkClean = UiTheme.CreateDangerButton("一键清理勾选项", 136);
            _btnJunkClean.Enabled = false;

            _btnJunkScan.Click += (s, e) => RunJunkScanAsync();
            _btnJunkClean.Click += (s, e) => RunJunkCleanAsync();

            header.Controls.Add(_btnJunkScan);
            header.Controls.Add(_btnJunkClean);
            header.Resize += (s, e) =>
            {
                // The clean button is pinned to the right edge first, and the scan button is then
                // placed 10 scaled pixels to its left. That order matters because the second
                // position reads _btnJunkClean.Left.
                _btnJunkClean.Location = new Point(header.Width - _btnJunkClean.Width, UiTheme.S(6));
                _btnJunkScan.Location = new Point(_btnJunkClean.Left - _btnJunkScan.Width - UiTheme.S(10), UiTheme.S(6));
            };

            FlowLayoutPanel toolbar = CreateHorizontalToolbar();
            RoundedButton btnSelectSafe = UiTheme.CreateSmallSecondaryButton("仅勾选安全项", 108);
            btnSelectSafe.Margin = new Padding(0, 0, UiTheme.S(8), UiTheme.S(4));
            btnSelectSafe.Click += (s, e) =>
            {
                foreach (ListViewItem item in _lvJunk.Items)
                {
                    JunkScanItem it = item.Tag as JunkScanItem;
                    // Rules that are not "safe" (case-insensitive) are actively unchecked, not
                    // left as they were.
                    if (it != null) item.Checked = string.Equals(it.Rule.risk, "safe", StringComparison.OrdinalIgnoreCase);
                }
            };

            RoundedButton btnSelectAll = UiTheme.CreateSmallSecondaryButton("全选", 64);
            btnSelectAll.Margin = new Padding(0, 0, UiTheme.S(8), UiTheme.S(4));
            btnSelectAll.Click += (s, e) =>
            {
                foreach (ListViewItem item in _lvJunk.Items) item.Checked = true;
            };

            RoundedButton btnEditRule = UiTheme.CreateSmallSecondaryButton("编辑清理规则", 108);
            btnEditRule.Margin = new Padding(0, 0, UiTheme.S(8), UiTheme.S(4));
            btnEditRule.Click += (s, e) => OpenRuleFile("junk_rules.json");

            toolbar.Controls.Add(btnSelectSafe);
            toolbar.Controls.Add(btnSelectAll);
            toolbar.Controls.Add(btnEditRule);

            _lvJunk = new DoubleBufferedListView();
            _lvJunk.Dock = DockStyle.Fill;
            _lvJunk.CheckBoxes = true;
            _lvJunk.Columns.Add("清理项目", UiTheme.S(210));
            _lvJunk.Columns.Add("分类", UiTheme.S(115));
            _lvJunk.Columns.Add("安全级别", UiTheme.S(76));
            _lvJunk.Columns.Add("文件数", UiTheme.S(68));
            _lvJunk.Columns.Add("可释放体积", UiTheme.S(94));
            _lvJunk.Columns.Add("状态", UiTheme.S(92));
            _lvJunk.Columns.Add("说明", UiTheme.S(210));

            _lvJunk.ItemChecked += (s, e) =>
            {
                JunkScanItem it = e.Item.Tag as JunkScanItem;
                // The clean step reads JunkScanItem.Selected, not the checkboxes, so every check
                // change has to be copied back to the item.
                if (it != null) it.Selected = e.Item.Checked;
            };

            // The Fill list is added first so that it only takes the space left over by the header
            // and toolbar added after it.
            root.Controls.Add(_lvJunk);
            root.Controls.Add(toolbar);
            root.Controls.Add(header);
            return root;
        }

        private void LoadInitialJunkRuleView()
        {
            // Rebuilding from the rules discards scan results: counts go back to zero and each
            // check resets to the rule's defaultChecked.
            List<JunkRule> rules = _junkEngine.LoadRules();
            _junkItems.Clear();
            _lvJunk.Items.Clear();
            int i = 0;
            foreach (JunkRule r in rules)
            {
                JunkScanItem it = new JunkScanItem() { Rule = r, Selected = r.defaultChecked };
                _junkItems.Add(it);
                AddJunkListItem(it, i++);
            }
        }

        private void AddJunkListItem(JunkScanItem it, int rowIndex)
        {
            ListViewItem li = new ListViewItem(it.Rule.name);
            li.Checked = it.Selected;
            li.Tag = it;

            // Odd rows get the zebra background, so rows 0, 2, 4 are white and rows 1, 3, 5 are
            // shaded.
            Color zebraColor = (rowIndex % 2 == 1) ? UiTheme.ZebraBg : Color.White;
            li.BackColor = zebraColor;
            // With item style off, each sub-item keeps its own colour and font. That is why every
            // sub-item below sets BackColor to the zebra colour itself.
            li.UseItemStyleForSubItems = false;

            bool isSafe = string.Equals(it.Rule.risk, "safe", StringComparison.OrdinalIgnoreCase);
            li.SubItems.Add(it.Rule.category).BackColor = zebraColor;

            ListViewItem.ListViewSubItem riskSub = li.SubItems.Add(isSafe ? "安全" : "按需");
            riskSub.ForeColor = isSafe ? UiTheme.Success : UiTheme.Warning;
            riskSub.BackColor = zebraColor;

            ListViewItem.ListViewSubItem filesSub = li.SubItems.Add(it.FileCount.ToString());
            filesSub.Font = UiTheme.FontMono; filesSub.BackColor = zebraColor;

            ListViewItem.ListViewSubItem sizeSub = li.SubItems.Add(FormatHelper.FormatBytes(it.TotalBytes));
            sizeSub.Font = UiTheme.FontMono;
            // Sizes above 50 MiB (52,428,800 bytes) are highlighted in blue.
            sizeSub.ForeColor = it.TotalBytes > 50 * 1024 * 1024 ? UiTheme.AccentBlue : UiTheme.TextMain;
            sizeSub.BackColor = zebraColor;

            li.SubItems.Add(it.StatusText).BackColor = zebraColor;
            ListViewItem.ListViewSubItem descSub = li.SubItems.Add(it.Rule.description);
            descSub.ForeColor = UiTheme.TextMuted; descSub.BackColor = zebraColor;

            _lvJunk.Items.Add(li);
        }

        private async void RunJunkScanAsync()
        {
            _btnJunkScan.Enabled = false;
            _btnJunkClean.Enabled = false;
            // The rows are cleared while the scan runs and rebuilt from _junkItems afterwards, so
            // the list never shows half-updated counts.
            _lvJunk.Items.Clear();
            _lblJunkSummary.Text = "正在全力扫描垃圾文件，请稍候...";

            // ScanAll runs on a pool thread and fills the FileCount and TotalBytes of the items in
            // _junkItems. Controls may only be touched through Invoke until the await returns.
            await Task.Run(() =>
            {
                _junkEngine.ScanAll(_junkItems, (current, total) =>
                {
                    // Invoke is synchronous, so the worker waits for each label update before it
                    // scans the next rule.
                    this.Invoke((Action)(() =>
                    {
                        // The guard lets a final report with current equal to total pass without
                        // indexing past the end of _junkItems. Progress indices are read as
                        // positions in _junkItems.
                        if (current < total)
                        {
                            string ruleName = _junkItems[current].Rule.name;
                            _lblJunkSummary.Text = string.Format("系统极速扫描中 [{0}/{1}]：{2}", current + 1, total, ruleName);
                        }
                    }));
                });
            });

            // Rows are re-added in _junkItems order so that each row index matches its item and
            // the zebra striping stays in step.
            int i = 0;
            foreach (JunkScanItem it in _junkItems) AddJunkListItem(it, i++);

            long bytes = _junkItems.Sum(x => x.TotalBytes);
            int files = _junkItems.Sum(x => x.FileCount);
            _lblJunkSummary.Text = string.Format("扫描完成，找到 {0}，可安全清理大量无用垃圾。", FormatHelper.FormatBytes(bytes));
            _btnJunkScan.Enabled = true;
            // Cleaning is offered only when the scan found at least one file.
            _btnJunkClean.Enabled = files > 0;
            UpdateStatus();
        }

        private async void RunJunkCleanAsync()
        {
            // The selection comes from the items' Selected flags. An empty selection stops here
            // before any confirmation.
            List<JunkScanItem> selected = _junkItems.Where(x => x.Selected).ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show("请至少勾选一个清理项目。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }

            // The extra warning line appears only when at least one selected rule has danger set.
            string riskDanger = selected.Exists(x => x.Rule.danger) ? "包含按需勾选项，可能清理预设存储/备份内容。\r\n" : "";
            if (MessageBox.Show("将执行清理删除操作（进入回收站，可放心安全恢复）：\r\n" + riskDanger + "\r\n是否确认清理？",
                "确认清理垃圾", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            _btnJunkScan.Enabled = false;
            _btnJunkClean.Enabled = false;
            _lblJunkSummary.Text = "正在清理选中的垃圾文件...";

            await Task.Run(() =>
            {
                // A failing item is logged and skipped, so one bad rule does not stop the rest
                // from being cleaned.
                foreach (JunkScanItem it in selected)
                {
                    try
                    {
                        _junkEngine.CleanItem(it);
                    }
                    catch (Exception ex)
                    {
                        // AddLog runs on the UI thread because this loop is on a pool thread.
                        this.Invoke((Action)(() => AddLog("清理项出错 " + it.Rule.name + ": " + ex.Message)));
                    }
                }
            });

            // Each item counts its CleanedBytes when that is positive, otherwise its scanned
            // TotalBytes. For example, one item that cleaned 30 MB and one that cleaned 0 with 12
            // MB scanned add up to 42 MB.
            long freed = selected.Sum(x => x.CleanedBytes > 0 ? x.CleanedBytes : x.TotalBytes);
            AddLog("垃圾清理执行完毕。共释放磁盘空间：" + FormatHelper.FormatBytes(freed));
            AddHistory("Junk", "清理垃圾", FormatHelper.FormatBytes(freed), "success", "完成清理");

            // Resetting the view clears the scan counts. The clean button stays disabled until the
            // next scan.
            LoadInitialJunkRuleView();
            _lblJunkSummary.Text = "清理完成！成功释放磁盘空间：" + FormatHelper.FormatBytes(freed);
            _btnJunkScan.Enabled = true;
            UpdateStatus();
        }

        // --- 标签三：软件卸载管家 ---
        private Panel BuildAppsPage()
        {
            Panel root = new Panel() { Dock = DockStyle.Fill, BackColor = UiTheme.WinBg };

            Panel header = CreatePageHeader("软件卸载管家", "默认不自动扫描以防低配卡顿。请点击右上角【开始扫描软件】读取已装程序。", out _lblAppSummary);
            _btnAppScan = UiTheme.CreatePrimaryButton("开始扫描软件", 126);
            _btnAppScan.Click += (s, e) => ScanAppsAsync(false);
            header.Controls.Add(_btnAppScan);
            // The single scan button is kept flush with the header's right edge.
            header.Resize += (s, e) => { _btnAppScan.Location = new Point(header.Width - _btnAppScan.Width, UiTheme.S(6)); };

            FlowLayoutPanel toolbar = CreateHorizontalToolbar();
            Label lblSearch = new Label(); lblSearch.Text = "搜索:"; lblSearch.ForeColor = UiTheme.TextMuted; lblSearch.AutoSize = true; lblSearch.Margin = new Padding(0, UiTheme.S(6), UiTheme.S(6), 0);
            _txtAppSearch = new TextBox(); _txtAppSearch.Width = UiTheme.S(155); _txtAppSearch.Font = UiTheme.FontBody; _txtAppSearch.BackColor = UiTheme.InputBg; _txtAppSearch.BorderStyle = BorderStyle.FixedSingle; _txtAppSearch.Margin = new Padding(0, UiTheme.S(3), UiTheme.S(8), UiTheme.S(4));
            _txtAppSearch.TextChanged += (s, e) => RenderAppList();

            _cboAppSort = new ComboBox(); _cboAppSort.DropDownStyle = ComboBoxStyle.DropDownList; _cboAppSort.Font = UiTheme.FontSmall; _cboAppSort.Width = UiTheme.S(134); _cboAppSort.Margin = new Padding(0, UiTheme.S(3), UiTheme.S(10), UiTheme.S(4));
            _cboAppSort.Items.AddRange(new object[] { "按名称排序", "按风险从高到低", "按体积从大到小", "按安装日期最新" });
            _cboAppSort.SelectedIndex = 0;
            _cboAppSort.SelectedIndexChanged += (s, e) => RenderAppList();

            _btnAppUninstall = UiTheme.CreateSmallDangerButton("卸载并清残留", 104); _btnAppUninstall.Margin = new Padding(0, 0, UiTheme.S(8), UiTheme.S(4)); _btnAppUninstall.Click += (s, e) => UninstallSelectedAppAsync();
            _btnAppResidual = UiTheme.CreateSmallSecondaryButton("深度扫描残留", 100); _btnAppResidual.Margin = new Padding(0, 0, UiTheme.S(8), UiTheme.S(4)); _btnAppResidual.Click += (s, e) => ScanResidualsOnlyForSelectedAppAsync();
            _btnAppEvidence = UiTheme.CreateSmallSecondaryButton("流氓体检详情", 100); _btnAppEvidence.Margin = new Padding(0, 0, UiTheme.S(8), UiTheme.S(4)); _btnAppEvidence.Click += (s, e) => ShowSelectedAppEvidence();
            _btnAppOpenDir = UiTheme.CreateSmallSecondaryButton("打开目录", 74); _btnAppOpenDir.Margin = new Padding(0, 0, UiTheme.S(8), UiTheme.S(4)); _btnAppOpenDir.Click += (s, e) => OpenSelectedAppFolder();

            RoundedButton btnRogue = UiTheme.CreateSmallSecondaryButton("标记流氓", 74); btnRogue.ForeColor = UiTheme.Danger; btnRogue.Margin = new Padding(0, 0, UiTheme.S(6), UiTheme.S(4)); btnRogue.Click += (s, e) => MarkSelectedAppAsRogue(_lvApps);
            RoundedButton btnTrust = UiTheme.CreateSmallSecondaryButton("设为信任", 74); btnTrust.ForeColor = UiTheme.HollyGreenEnd; btnTrust.Margin = new Padding(0, 0, 0, UiTheme.S(4)); btnTrust.Click += (s, e) => MarkSelectedAppAsTrusted(_lvApps);

            toolbar.Controls.Add(lblSearch);
            toolbar.Controls.Add(_txtAppSearch);
            toolbar.Controls.Add(_cboAppSort);
            toolbar.Controls.Add(_btnAppUninstall);
            toolbar.Controls.Add(_btnAppResidual);
            toolbar.Controls.Add(_btnAppEvidence);
            toolbar.Controls.Add(_btnAppOpenDir);
            toolbar.Controls.Add(btnRogue);
            toolbar.Controls.Add(btnTrust);

            _lvApps = new DoubleBufferedListView();
            _lvApps.Dock = DockStyle.Fill;
            _lvApps.MultiSelect = false;
            _lvApps.Columns.Add("软件名称", UiTheme.S(230));
            _lvApps.Columns.Add("风险状态", UiTheme.S(104));
            _lvApps.Columns.Add("版本", UiTheme.S(92));
            _lvApps.Columns.Add("发布商", UiTheme.S(150));
            _lvApps.Columns.Add("占用体积", UiTheme.S(86));
            _lvApps.Columns.Add("安装日期", UiTheme.S(90));
            _lvApps.Columns.Add("安装目录", UiTheme.S(220));

            _lvApps.DoubleClick += (s, e) => ShowSelectedAppEvidence();

            root.Controls.Add(_lvApps);
            root.Controls.Add(toolbar);
            root.Controls.Add(header);
            return root;
        }

        /// <summary>
        /// Every call shown here passes false, so the deep rogue analysis runs only when a caller
        /// asks for it.
        /// </summary>
        private async void ScanAppsAsync(bool withDeepRogueAudit)
        {
            _lvApps.Items.Clear();
            _lblAppSummary.Text = "正在全力扫描当前电脑已安装的应用程序列表，请稍候...";

            await Task.Run(() =>
            {
                // The installed-program list is read on a pool thread and replaces _allApps as a
                // whole.
                _allApps = _rogueEngine.ScanInstalledApps();
            });

            if (withDeepRogueAudit)
            {
                await _rogueEngine.RunDeepAnalysisAsync(_allApps, (cur, total) =>
                {
                    // Any failure while showing progress is ignored so that the analysis itself
                    // keeps running.
                    try
                    {
                        this.Invoke((Action)(() =>
                        {
                            string appName = _allApps[cur].DisplayName;
                            // Names longer than 15 characters are cut to 14 plus an ellipsis. A
                            // 20-character name shows its first 14 characters followed by "……".
                            if (appName.Length > 15) appName = appName.Substring(0, 14) + "……";
                            _lblAppSummary.Text = string.Format("深度流氓体检中 [{0}/{1}]：分析进程和开机自启：{2}", cur + 1, total, appName);
                        }));
                    }
                    catch { }
                });
            }

            RenderAppList();
            _btnAppScan.Enabled = true;
            UpdateStatus();
        }

        private void RenderAppList()
        {
            IEnumerable<InstalledApp> filtered = _allApps;
            string kw = (_txtAppSearch.Text ?? "").Trim();
            if (!string.IsNullOrEmpty(kw))
            {
                // The keyword matches the name or the publisher, case-insensitively. Null fields
                // never match.
                filtered = filtered.Where(a => (a.DisplayName != null && a.DisplayName.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0) || (a.Publisher != null && a.Publisher.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0));
            }

            // The indices follow the order of the entries added to _cboAppSort. Any other index
            // leaves the filtered order as it is.
            int sortIdx = _cboAppSort.SelectedIndex;
            if (sortIdx == 0) filtered = filtered.OrderBy(a => a.DisplayName);
            else if (sortIdx == 1) filtered = filtered.OrderByDescending(a => a.Risk.Score).ThenBy(a => a.DisplayName);
            else if (sortIdx == 2) filtered = filtered.OrderByDescending(a => a.EstimatedBytes);
            else if (sortIdx == 3) filtered = filtered.OrderByDescending(a => a.InstallDate);

            // BeginUpdate and EndUpdate suppress a repaint for every added row while the list is
            // rebuilt.
            _lvApps.BeginUpdate();
            _lvApps.Items.Clear();
            int rowIndex = 0;
            foreach (InstalledApp app in filtered)
            {
                Color zebraColor = (rowIndex % 2 == 1) ? UiTheme.ZebraBg : Color.White;

                ListViewItem li = new ListViewItem(app.DisplayName);
                li.Tag = app;
                li.BackColor = zebraColor;
                li.UseItemStyleForSubItems = false;

                // An app with no evidences counts as not analysed. A positive score shows the
                // level label and the score, and a zero score shows as normal.
                string riskText = app.Risk.Evidences.Count == 0 ? "未分析" : (app.Risk.Score > 0 ? string.Format("{0} ({1}分)", app.Risk.LevelLabel, app.Risk.Score) : "正常");
                ListViewItem.ListViewSubItem riskSub = li.SubItems.Add(riskText);
                riskSub.ForeColor = app.Risk.Evidences.Count == 0 ? UiTheme.TextMuted : UiTheme.RiskColor(app.Risk.Level);
                riskSub.BackColor = zebraColor;
                if (app.Risk.Level == RiskLevel.Rogue) riskSub.Font = UiTheme.FontBodyBold;

                ListViewItem.ListViewSubItem versionSub = li.SubItems.Add(app.DisplayVersion);
                versionSub.Font = UiTheme.FontMonoSmall; versionSub.ForeColor = UiTheme.TextSecondary; versionSub.BackColor = zebraColor;

                li.SubItems.Add(string.IsNullOrEmpty(app.Publisher) ? "-" : app.Publisher).BackColor = zebraColor;
                ListViewItem.ListViewSubItem sizeSub = li.SubItems.Add(app.EstimatedBytes > 0 ? FormatHelper.FormatBytes(app.EstimatedBytes) : "-");
                sizeSub.Font = UiTheme.FontMonoSmall; sizeSub.BackColor = zebraColor;

                ListViewItem.ListViewSubItem dateSub = li.SubItems.Add(app.InstallDate);
                dateSub.Font = UiTheme.FontMonoSmall; dateSub.ForeColor = UiTheme.TextMuted; dateSub.BackColor = zebraColor;

                ListViewItem.ListViewSubItem locSub = li.SubItems.Add(string.IsNullOrEmpty(app.InstallLocation) ? "-" : app.InstallLocation);
                locSub.ForeColor = UiTheme.TextMuted; locSub.BackColor = zebraColor;

                _lvApps.Items.Add(li);
                rowIndex++;
            }
            _lvApps.EndUpdate();
        }

        private InstalledApp GetSelectedApp(DoubleBufferedListView lv)
        {
            // MultiSelect is off, so the first selected item is the only one.
            if (lv.SelectedItems.Count == 0) return null;
            return lv.SelectedItems[0].Tag as InstalledApp;
        }

        private void ShowSelectedAppEvidence()
        {
            InstalledApp app = GetSelectedApp(_lvApps);
            if (app == null)
            {
                MessageBox.Show("请先在列表中选中一款软件。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            // An app that was never analysed is rated now, without the deep-analysis data.
            // Rebuilding the list drops the selection, but the dialog below still uses the app
            // held here.
            if (app.Risk.Evidences.Count == 0)
            {
                app.Risk = _rogueEngine.EvaluateApp(app, null);
                RenderAppList();
            }
            using (RogueEvidenceDialog dlg = new RogueEvidenceDialog(app))
            {
                dlg.ShowDialog(this);
            }
        }

        private void OpenSelectedAppFolder()
        {
            InstalledApp app = GetSelectedApp(_lvApps);
            if (app == null) return;
            string path = app.InstallLocation;
            // When no install location is recorded, the folder of the main executable is used
            // instead.
            if (string.IsNullOrEmpty(path) && !string.IsNullOrEmpty(app.MainExecutablePath)) path = Path.GetDirectoryName(app.MainExecutablePath);
            if (!string.IsNullOrEmpty(path) && Directory.Exists(path)) Process.Start("explorer.exe", path);
            else MessageBox.Show("未找到该软件的安装目录。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        private async void UninstallSelectedAppAsync()
        {
            InstalledApp app = GetSelectedApp(_lvApps);
            if (app == null)
            {
                MessageBox.Show("请先在列表中选中要卸载的软件。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            await RunUninstallFlowAsync(app);
        }

        private async Task RunUninstallFlowAsync(InstalledApp app)
        {
            // Any answer other than Yes aborts before anything is uninstalled.
            if (MessageBox.Show(string.Format("您即将全自动卸载软件：【{0}】。\r\n落影电脑管家将：\r\n1. 触发官方标准卸载命令。\r\n2. 拦截全幅广告/自动弹出页面窗口。\r\n3. 静默清理安装目录、残留注册表键值和开机自启项。\r\n\r\n确认一键全自动卸载吗？", app.DisplayName),
                "执行一键卸载", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

            // The uninstall button is disabled only while this flow runs and is re-enabled once
            // the report has been shown.
            _btnAppUninstall.Enabled = false;
            _lblAppSummary.Text = string.Format("正在全自动卸载应用与残留：{0} ...", app.DisplayName);

            RogueUninstallResult result = await _rogueEngine.UninstallAppAggressive(app);

            AddLog("卸载执行报告:\r\n" + result.Report);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("【" + app.DisplayName + "】卸载并自适应清理结果：");
            sb.AppendLine();
            sb.AppendLine("成功卸载程序: " + (result.UninstallerSuccess ? "是" : "否"));
            if (!string.IsNullOrEmpty(result.UninstallerMessage)) sb.AppendLine("详情: " + result.UninstallerMessage);
            sb.AppendLine();
            sb.AppendLine("发现残留病灶项: " + result.FoundLeftovers.Count + " 项");
            sb.AppendLine("成功清除残留: " + result.LeftoversRemoved + " 项");
            sb.AppendLine("强制清理残留注册表/文件夹: " + result.LeftoversFailed + " 项");

            if (result.FoundLeftovers.Count > 0)
            {
                sb.AppendLine("\r\n已清理的残留路径示例:");
                // At most 8 leftover entries are listed. The totals above count all of them.
                for (int i = 0; i < Math.Min(result.FoundLeftovers.Count, 8); i++)
                    sb.AppendLine("  - " + result.FoundLeftovers[i].Description + " (" + result.FoundLeftovers[i].Path + ")");
            }

            MessageBox.Show(sb.ToString(), "卸载及残留清理报告", MessageBoxButtons.OK, MessageBoxIcon.Information);

            _lblAppSummary.Text = "软件卸载清理完成！";
            _btnAppUninstall.Enabled = true;
            // The list is rescanned so the removed program drops out. The call is not awaited and
            // skips the deep analysis.
            ScanAppsAsync(false);
        }

        private async void ScanResidualsOnlyForSelectedAppAsync()
        {
            InstalledApp app = GetSelectedApp(_lvApps);
            if (app == null) { MessageBox.Show("请先选中要扫描残留的软件。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk); return; }

            _btnAppResidual.Enabled = false;
            _lblAppSummary.Text = "正在进行深度全盘检索残留文件和注册表键：" + app.DisplayName;

            // The residual scan runs on a pool thread. Its result is used only after the await,
            // back on the UI thread.
            List<ResidualItem> resList = await Task.Run(() => ResidualCleaner.DeepResidualScan(app));

            if (resList.Count == 0)
            {
                MessageBox.Show(string.Format("深度扫描完成！均未在系统中发现【{0}】的残留文件或空注册表！", app.DisplayName), "扫描结果", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine(string.Format("深度扫描完成，发现【{0}】的 {1} 项残留病灶：", app.DisplayName, resList.Count));
                // Only the first 10 findings are listed, followed by a note when more exist.
                for (int i = 0; i < Math.Min(resList.Count, 10); i++)
                    sb.AppendLine(string.Format("  [{0}]: {1}", resList[i].Type, resList[i].Description));
                if (resList.Count > 10) sb.AppendLine("... 更多项不再显示");

                if (MessageBox.Show(sb.ToString() + "\r\n是否立即一键清理全部残留文件及垃圾键？", "发现残留提示", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    // The count includes only items for which RemoveResidual returned true. It is
                    // written inside the task and read after the await.
                    int freed = 0;
                    await Task.Run(() =>
                    {
                        foreach (ResidualItem item in resList) { if (ResidualCleaner.RemoveResidual(item)) freed++; }
                    });
                    AddLog("甩干残留键" + freed + "个: " + app.DisplayName);
                    MessageBox.Show(string.Format("清理完毕！成功从电脑中甩干了 {0} 个应用残留痕迹。", freed), "清理成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }

            _lblAppSummary.Text = "残留扫描完成。";
            _btnAppResidual.Enabled = true;
        }

        // --- 标签四：软件安装应用商店 ---
        private Panel BuildStorePage()
        {
            Panel root = new Panel() { Dock = DockStyle.Fill, BackColor = UiTheme.WinBg };

            Panel header = CreatePageHeader("软件安装（全官网正版源）", "所有软件均直接从官方网站实时抓取最新安装包或经微软官方 Winget 源安装，绝无第三方高速下载器捆绑。", out _lblStoreSummary);
            _btnStoreScanStatus = UiTheme.CreatePrimaryButton("开始扫描本机状态", 136);
            _btnStoreEditCatalog = UiTheme.CreateSecondaryButton("自定义官网库", 116);
            _btnStoreScanStatus.Click += (s, e) => ScanStoreInstalledStatusAsync();
            _btnStoreEditCatalog.Click += (s, e) => OpenRuleFile("software_store.json");
            header.Controls.Add(_btnStoreScanStatus);
            header.Controls.Add(_btnStoreEditCatalog);
            header.Resize += (s, e) =>
            {
                _btnStoreEditCatalog.Location = new Point(header.Width - _btnStoreEditCatalog.Width, UiTheme.S(6));
                _btnStoreScanStatus.Location = new Point(_btnStoreEditCatalog.Left - _btnStoreScanStatus.Width - UiTheme.S(10), UiTheme.S(6));
            };

            FlowLayoutPanel toolbar = CreateHorizontalToolbar();
            Label lblSearch = new Label(); lblSearch.Text = "搜索:"; lblSearch.ForeColor = UiTheme.TextMuted; lblSearch.AutoSize = true; lblSearch.Margin = new Padding(0, UiTheme.S(6), UiTheme.S(6), 0);
            _txtStoreSearch = new TextBox(); _txtStoreSearch.Width = UiTheme.S(145); _txtStoreSearch.Font = UiTheme.FontBody; _txtStoreSearch.BackColor = UiTheme.InputBg; _txtStoreSearch.BorderStyle = BorderStyle.FixedSingle; _txtStoreSearch.Margin = new Padding(0, UiTheme.S(3), UiTheme.S(8), UiTheme.S(4));
            _txtStoreSearch.TextChanged += (s, e) => RenderStoreList();

            _cboStoreCategory = new ComboBox(); _cboStoreCategory.DropDownStyle = ComboBoxStyle.DropDownList; _cboStoreCategory.Font = UiTheme.FontSmall; _cboStoreCategory.Width = UiTheme.S(106); _cboStoreCategory.Margin = new Padding(0, UiTheme.S(3), UiTheme.S(10), UiTheme.S(4));
            _cboStoreCategory.Items.AddRange(new object[] { "全部分类", "实用工具", "浏览器", "聊天办公", "输入法", "影音图像", "安全与系统" });
            _cboStoreCategory.SelectedIndex = 0;
            _cboStoreCategory.SelectedIndexChanged += (s, e) => RenderStoreList();

            _btnStoreDownloadInstall = UiTheme.CreateSmallPrimaryButton("官网抓取下载安装", 126); _btnStoreDownloadInstall.Margin = new Padding(0, 0, UiTheme.S(8), UiTheme.S(4)); _btnStoreDownloadInstall.Click += (s, e) => DownloadAndInstallSelectedOfficialAppAsync();
            _btnStoreWingetInstall = UiTheme.CreateSmallSecondaryButton("微软Winget安装", 112); _btnStoreWingetInstall.Margin = new Padding(0, 0, UiTheme.S(8), UiTheme.S(4)); _btnStoreWingetInstall.Click += (s, e) => WingetInstallSelectedOfficialApp();
            _btnStoreOpenOfficial = UiTheme.CreateSmallSecondaryButton("直达官方网站", 98); _btnStoreOpenOfficial.Margin = new Padding(0, 0, UiTheme.S(8), UiTheme.S(4)); _btnStoreOpenOfficial.Click += (s, e) => OpenSelectedOfficialWebsite();
            _btnStoreOpenDownloadDir = UiTheme.CreateSmallSecondaryButton("下载目录", 76); _btnStoreOpenDownloadDir.Margin = new Padding(0, 0, 0, UiTheme.S(4));
            // Errors from opening the download folder are ignored.
            _btnStoreOpenDownloadDir.Click += (s, e) => { try { Process.Start("explorer.exe", SoftwareStoreEngine.DownloadDir); } catch { } };

            toolbar.Controls.Add(lblSearch);
            toolbar.Controls.Add(_txtStoreSearch);
            toolbar.Controls.Add(_cboStoreCategory);
            toolbar.Controls.Add(_btnStoreDownloadInstall);
            toolbar.Controls.Add(_btnStoreWingetInstall);
            toolbar.Controls.Add(_btnStoreOpenOfficial);
            toolbar.Controls.Add(_btnStoreOpenDownloadDir);

            _lvStore = new DoubleBufferedListView();
            _lvStore.Dock = DockStyle.Fill;
            _lvStore.MultiSelect = false;
            _lvStore.Columns.Add("软件名称", UiTheme.S(180));
            _lvStore.Columns.Add("分类", UiTheme.S(82));
            _lvStore.Columns.Add("本机状态", UiTheme.S(76));
            _lvStore.Columns.Add("官方域名来源", UiTheme.S(125));
            _lvStore.Columns.Add("获取方式", UiTheme.S(115));
            _lvStore.Columns.Add("软件简介", UiTheme.S(275));

            _lvStore.DoubleClick += (s, e) => DownloadAndInstallSelectedOfficialAppAsync();

            root.Controls.Add(_lvStore);
            root.Controls.Add(toolbar);
            root.Controls.Add(header);
            return root;
        }

        private void LoadInitialStoreCatalogView()
        {
            // The catalog is loaded first, then shown through the current search and category
            // filters.
            _storeApps = _storeEngine.LoadCatalog();
            RenderStoreList();
        }
    }
}
