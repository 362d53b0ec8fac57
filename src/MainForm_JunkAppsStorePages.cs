/*
 * Builds the junk, apps and store pages and fills their list views. Each builder returns a Fill
 * panel holding a header, a flow toolbar and a list view. The header has a title, a summary label
 * and right-aligned buttons placed again on every resize. Buttons are wired to the async flows
 * defined elsewhere in MainForm. Every row carries its model object in Tag, and the selection
 * helpers, evidence and folder actions read it back from there. The junk list keeps the checkboxes
 * and JunkScanItem.Selected in step, while the app list is rebuilt from the full scan each time
 * the search text or sort changes.
 */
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
    // 标签二、三、四界面：垃圾清理、软件卸载、软件安装
    // =========================================================================

    public partial class MainForm : Form
    {
        // --- 标签二：电脑垃圾清理 ---
        private Panel BuildJunkPage()
        {
            Panel root = new Panel() { Dock = DockStyle.Fill, BackColor = UiTheme.WinBg };

            // CreatePageHeader returns the summary label through out, which lets the scan and
            // clean flows write results into _lblJunkSummary.
            Panel header = CreatePageHeader("电脑垃圾清理", "点击右上角【开始扫描】，安全排查系统临时文件、浏览器缓存、日志与回收站垃圾。", out _lblJunkSummary);
            _btnJunkScan = UiTheme.CreatePrimaryButton("开始扫描", 104);
            _btnJunkClean = UiTheme.CreateDangerButton("一键清理勾选项", 136);
            // The clean button starts disabled, so only scanning is offered when the page first
            // opens.
            _btnJunkClean.Enabled = false;

            // The lambdas start the async flows without awaiting them, so each click returns to
            // the message loop at once.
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
            // The margin spaces the button inside the flow toolbar: 8 scaled pixels to its right
            // and 4 below. The other toolbar buttons use the same spacing.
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
                // Checking every row also sets Selected on every JunkScanItem, through the
                // ItemChecked handler.
                foreach (ListViewItem item in _lvJunk.Items) item.Checked = true;
            };

            RoundedButton btnEditRule = UiTheme.CreateSmallSecondaryButton("编辑清理规则", 108);
            btnEditRule.Margin = new Padding(0, 0, UiTheme.S(8), UiTheme.S(4));
            // The rules file is only opened for editing. The list is not reloaded here, so edits
            // show up the next time the rules are loaded.
            btnEditRule.Click += (s, e) => OpenRuleFile("junk_rules.json");

            toolbar.Controls.Add(btnSelectSafe);
            toolbar.Controls.Add(btnSelectAll);
            toolbar.Controls.Add(btnEditRule);

            _lvJunk = new DoubleBufferedListView();
            _lvJunk.Dock = DockStyle.Fill;
            // Checkboxes feed the Selected flag through the ItemChecked handler attached further
            // down.
            _lvJunk.CheckBoxes = true;
            // There are seven columns, in the same order as the name plus the six sub-items
            // AddJunkListItem adds. A change to either side needs the matching change to the
            // other.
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
            // i counts rows from zero and drives the zebra striping in AddJunkListItem.
            int i = 0;
            foreach (JunkRule r in rules)
            {
                // _junkItems and the list rows are kept in the same order, with exactly one item
                // for each rule.
                JunkScanItem it = new JunkScanItem() { Rule = r, Selected = r.defaultChecked };
                _junkItems.Add(it);
                AddJunkListItem(it, i++);
            }
        }

        private void AddJunkListItem(JunkScanItem it, int rowIndex)
        {
            // The first column shows the rule name, and Tag holds the JunkScanItem so the check
            // handler and the safe-only button can reach it.
            ListViewItem li = new ListViewItem(it.Rule.name);
            // The row starts with the item's current Selected value, so a rebuilt list keeps each
            // rule's default choice.
            li.Checked = it.Selected;
            li.Tag = it;

            // Odd rows get the zebra background, so rows 0, 2, 4 are white and rows 1, 3, 5 are
            // shaded.
            Color zebraColor = (rowIndex % 2 == 1) ? UiTheme.ZebraBg : Color.White;
            li.BackColor = zebraColor;
            // With item style off, each sub-item keeps its own colour and font. That is why every
            // sub-item below sets BackColor to the zebra colour itself.
            li.UseItemStyleForSubItems = false;

            // This uses the same case-insensitive safe test as the safe-only button. Any other
            // risk text is shown as on-demand, in the warning colour.
            bool isSafe = string.Equals(it.Rule.risk, "safe", StringComparison.OrdinalIgnoreCase);
            li.SubItems.Add(it.Rule.category).BackColor = zebraColor;

            ListViewItem.ListViewSubItem riskSub = li.SubItems.Add(isSafe ? "安全" : "按需");
            riskSub.ForeColor = isSafe ? UiTheme.Success : UiTheme.Warning;
            riskSub.BackColor = zebraColor;

            // File count and size use the monospaced font so their digits line up from row to row.
            ListViewItem.ListViewSubItem filesSub = li.SubItems.Add(it.FileCount.ToString());
            filesSub.Font = UiTheme.FontMono; filesSub.BackColor = zebraColor;

            ListViewItem.ListViewSubItem sizeSub = li.SubItems.Add(FormatHelper.FormatBytes(it.TotalBytes));
            sizeSub.Font = UiTheme.FontMono;
            // Sizes above 50 MiB (52,428,800 bytes) are highlighted in blue.
            sizeSub.ForeColor = it.TotalBytes > 50 * 1024 * 1024 ? UiTheme.AccentBlue : UiTheme.TextMain;
            sizeSub.BackColor = zebraColor;

            // StatusText is shown as the item holds it.
            li.SubItems.Add(it.StatusText).BackColor = zebraColor;
            ListViewItem.ListViewSubItem descSub = li.SubItems.Add(it.Rule.description);
            descSub.ForeColor = UiTheme.TextMuted; descSub.BackColor = zebraColor;

            _lvJunk.Items.Add(li);
        }

        // --- 标签三：软件卸载管家 ---
        private Panel BuildAppsPage()
        {
            Panel root = new Panel() { Dock = DockStyle.Fill, BackColor = UiTheme.WinBg };

            Panel header = CreatePageHeader("软件卸载管家", "默认不自动扫描以防低配卡顿。请点击右上角【开始扫描软件】读取已装程序。", out _lblAppSummary);
            _btnAppScan = UiTheme.CreatePrimaryButton("开始扫描软件", 126);
            // This button always runs the fast scan, without the rogue audit.
            _btnAppScan.Click += async (s, e) => await ScanAppsAsync(false);
            header.Controls.Add(_btnAppScan);
            // The single scan button is kept flush with the header's right edge.
            header.Resize += (s, e) => { _btnAppScan.Location = new Point(header.Width - _btnAppScan.Width, UiTheme.S(6)); };

            FlowLayoutPanel toolbar = CreateHorizontalToolbar();
            Label lblSearch = new Label(); lblSearch.Text = "搜索:"; lblSearch.ForeColor = UiTheme.TextMuted; lblSearch.AutoSize = true; lblSearch.Margin = new Padding(0, UiTheme.S(6), UiTheme.S(6), 0);
            _txtAppSearch = new TextBox(); _txtAppSearch.Width = UiTheme.S(155); _txtAppSearch.Font = UiTheme.FontBody; _txtAppSearch.BackColor = UiTheme.InputBg; _txtAppSearch.BorderStyle = BorderStyle.FixedSingle; _txtAppSearch.Margin = new Padding(0, UiTheme.S(3), UiTheme.S(8), UiTheme.S(4));
            // Each keystroke rebuilds the list from _allApps, so clearing the search brings every
            // scanned row back.
            _txtAppSearch.TextChanged += (s, e) => RenderAppList();

            _cboAppSort = new ComboBox(); _cboAppSort.DropDownStyle = ComboBoxStyle.DropDownList; _cboAppSort.Font = UiTheme.FontSmall; _cboAppSort.Width = UiTheme.S(134); _cboAppSort.Margin = new Padding(0, UiTheme.S(3), UiTheme.S(10), UiTheme.S(4));
            // The position of each entry is the sort index RenderAppList tests, so reordering
            // these entries changes which sort each one selects.
            _cboAppSort.Items.AddRange(new object[] { "按名称排序", "按风险从高到低", "按体积从大到小", "按安装日期最新" });
            _cboAppSort.SelectedIndex = 0;
            _cboAppSort.SelectedIndexChanged += (s, e) => RenderAppList();

            // Uninstall goes through UninstallSelectedAppAsync, which checks the selection and
            // then runs the shared uninstall flow.
            _btnAppUninstall = UiTheme.CreateSmallDangerButton("卸载并清残留", 104); _btnAppUninstall.Margin = new Padding(0, 0, UiTheme.S(8), UiTheme.S(4)); _btnAppUninstall.Click += (s, e) => UninstallSelectedAppAsync();
            _btnAppResidual = UiTheme.CreateSmallSecondaryButton("深度扫描残留", 100); _btnAppResidual.Margin = new Padding(0, 0, UiTheme.S(8), UiTheme.S(4)); _btnAppResidual.Click += (s, e) => RunManualResidualClean();
            _btnAppEvidence = UiTheme.CreateSmallSecondaryButton("流氓体检详情", 100); _btnAppEvidence.Margin = new Padding(0, 0, UiTheme.S(8), UiTheme.S(4)); _btnAppEvidence.Click += (s, e) => ShowSelectedAppEvidence();
            _btnAppOpenDir = UiTheme.CreateSmallSecondaryButton("打开目录", 74); _btnAppOpenDir.Margin = new Padding(0, 0, UiTheme.S(8), UiTheme.S(4)); _btnAppOpenDir.Click += (s, e) => OpenSelectedAppFolder();

            // Marking as rogue or trusted acts on the selected row of _lvApps. The danger and
            // green text colours set the two buttons apart.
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

            // Double-clicking a row shows its evidence, and rates the app first if it was never
            // analysed.
            _lvApps.DoubleClick += (s, e) => ShowSelectedAppEvidence();

            root.Controls.Add(_lvApps);
            root.Controls.Add(toolbar);
            root.Controls.Add(header);
            return root;
        }

        private void RenderAppList()
        {
            // Filtering always starts from the full scanned list. The LINQ query is deferred and
            // runs only in the foreach below.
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
            // Name sort uses the default string comparer, and risk sort breaks ties by name.
            // InstallDate is a string, so the last option orders by text, which follows date order
            // for a fixed-width year-first form such as yyyyMMdd.
            if (sortIdx == 0) filtered = filtered.OrderBy(a => a.DisplayName);
            else if (sortIdx == 1) filtered = filtered.OrderByDescending(a => a.Risk.Score).ThenBy(a => a.DisplayName);
            else if (sortIdx == 2) filtered = filtered.OrderByDescending(a => a.EstimatedBytes);
            else if (sortIdx == 3) filtered = filtered.OrderByDescending(a => a.InstallDate);

            // BeginUpdate and EndUpdate suppress a repaint for every added row while the list is
            // rebuilt.
            _lvApps.BeginUpdate();
            _lvApps.Items.Clear();
            // rowIndex counts the rows shown, not positions in _allApps, so the stripes still
            // alternate after filtering.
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
                // Unanalysed apps use the muted colour, and every other app takes the colour of
                // its risk level.
                riskSub.ForeColor = app.Risk.Evidences.Count == 0 ? UiTheme.TextMuted : UiTheme.RiskColor(app.Risk.Level);
                riskSub.BackColor = zebraColor;
                // Rogue-level rows also get a bold risk cell.
                if (app.Risk.Level == RiskLevel.Rogue) riskSub.Font = UiTheme.FontBodyBold;

                ListViewItem.ListViewSubItem versionSub = li.SubItems.Add(app.DisplayVersion);
                versionSub.Font = UiTheme.FontMonoSmall; versionSub.ForeColor = UiTheme.TextSecondary; versionSub.BackColor = zebraColor;

                // A missing publisher, size or location shows as a dash. Size is shown only when
                // it is above zero.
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
            // Tag is read back as InstalledApp. A row tagged with anything else yields null, which
            // every caller treats as no selection.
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
            // The evidence dialog is modal over the form and is disposed when it closes.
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
            // The folder opens only when the path exists. explorer.exe receives it as its
            // argument.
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

        // --- 标签四：软件安装应用商店 ---
        private Panel BuildStorePage()
        {
            Panel root = new Panel() { Dock = DockStyle.Fill, BackColor = UiTheme.WinBg };

            Panel header = CreatePageHeader("软件安装（全官网正版源）", "所有软件均直接从官方网站实时抓取最新安装包或经微软官方 Winget 源安装，绝无第三方高速下载器捆绑。", out _lblStoreSummary);
            _btnStoreScanStatus = UiTheme.CreatePrimaryButton("开始扫描本机状态", 136);
            _btnStoreEditCatalog = UiTheme.CreateSecondaryButton("自定义官网库", 116);
            // Checking status and editing the catalog sit in the header. Editing opens
            // software_store.json and does not reload the list.
            _btnStoreScanStatus.Click += (s, e) => RefreshStoreStatusAsync();
            _btnStoreEditCatalog.Click += (s, e) => OpenRuleFile("software_store.json");
            header.Controls.Add(_btnStoreScanStatus);
            header.Controls.Add(_btnStoreEditCatalog);
            header.Resize += (s, e) =>
            {
                // Buttons are placed right to left as on the junk page: the edit button at the
                // right edge, and the status button 10 scaled pixels to its left.
                _btnStoreEditCatalog.Location = new Point(header.Width - _btnStoreEditCatalog.Width, UiTheme.S(6));
                _btnStoreScanStatus.Location = new Point(_btnStoreEditCatalog.Left - _btnStoreScanStatus.Width - UiTheme.S(10), UiTheme.S(6));
            };

            FlowLayoutPanel toolbar = CreateHorizontalToolbar();
            Label lblSearch = new Label(); lblSearch.Text = "搜索:"; lblSearch.ForeColor = UiTheme.TextMuted; lblSearch.AutoSize = true; lblSearch.Margin = new Padding(0, UiTheme.S(6), UiTheme.S(6), 0);
            _txtStoreSearch = new TextBox(); _txtStoreSearch.Width = UiTheme.S(145); _txtStoreSearch.Font = UiTheme.FontBody; _txtStoreSearch.BackColor = UiTheme.InputBg; _txtStoreSearch.BorderStyle = BorderStyle.FixedSingle; _txtStoreSearch.Margin = new Padding(0, UiTheme.S(3), UiTheme.S(8), UiTheme.S(4));
            _txtStoreSearch.TextChanged += (s, e) => RenderStoreList();

            _cboStoreCategory = new ComboBox(); _cboStoreCategory.DropDownStyle = ComboBoxStyle.DropDownList; _cboStoreCategory.Font = UiTheme.FontSmall; _cboStoreCategory.Width = UiTheme.S(106); _cboStoreCategory.Margin = new Padding(0, UiTheme.S(3), UiTheme.S(10), UiTheme.S(4));
            _cboStoreCategory.Items.AddRange(new object[] { "全部分类", "实用工具", "浏览器", "聊天办公", "输入法", "影音图像", "安全与系统" });
            // Index 0, the all-categories entry, is selected at start. Each later change rebuilds
            // the list through RenderStoreList.
            _cboStoreCategory.SelectedIndex = 0;
            _cboStoreCategory.SelectedIndexChanged += (s, e) => RenderStoreList();

            _btnStoreDownloadInstall = UiTheme.CreateSmallPrimaryButton("官网抓取下载安装", 126); _btnStoreDownloadInstall.Margin = new Padding(0, 0, UiTheme.S(8), UiTheme.S(4)); _btnStoreDownloadInstall.Click += (s, e) => InstallSelectedOfficialAsync();
            // The winget and website buttons act on whichever store row is selected.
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

            // Double-clicking a row starts the same official download flow as the download button.
            _lvStore.DoubleClick += (s, e) => InstallSelectedOfficialAsync();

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
