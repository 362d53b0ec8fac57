/*
 * Builds and fills two pages of the main form: a rogue-software check page and a startup-items
 * page. Each Build method creates its controls and stores the lists, buttons and summary label in
 * form fields. Each Render method later clears those lists and refills them from _allApps,
 * _hijacks or _allStartups. The Build method must therefore run before its Render method.
 * Double-clicking a rogue app opens its evidence dialog. Double-clicking a startup entry flips its
 * enabled state through _startupEngine and then redraws the list.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace CleanLite
{
    // =========================================================================
    // 标签五（流氓体检）与标签六（开机启动项）
    // =========================================================================

    public partial class MainForm : Form
    {
        // --- 流氓体检 ---
        private Panel BuildRoguePage()
        {
            Panel root = new Panel() { Dock = DockStyle.Fill, BackColor = UiTheme.WinBg };

            Panel header = CreatePageHeader("流氓软件体检", "综合关键词特征、卸载入口、驻留行为、数字签名与弹窗组件打分，并排查浏览器快捷方式主页劫持。", out _lblRogueSummary);
            _btnRogueScan = UiTheme.CreatePrimaryButton("开始流氓体检", 126);
            _btnRogueScan.Click += BtnRogueScan_Click;
            header.Controls.Add(_btnRogueScan);
            // The scan button is a child of the header, so each resize pins it to the header's
            // right edge, UiTheme.S(6) from the top.
            header.Resize += (s, e) => { _btnRogueScan.Location = new Point(header.Width - _btnRogueScan.Width, UiTheme.S(6)); };

            FlowLayoutPanel toolbar = CreateHorizontalToolbar();
            RoundedButton btnUninstall = UiTheme.CreateSmallDangerButton("卸载", 64); btnUninstall.Margin = new Padding(0, 0, UiTheme.S(8), UiTheme.S(4)); btnUninstall.Click += BtnRogueUninstall_Click;
            // The lambdas read the _lvRogueApps field when clicked, not when created, so they see
            // the list assigned a few lines below.
            RoundedButton btnRogue = UiTheme.CreateSmallSecondaryButton("标记流氓", 74); btnRogue.ForeColor = UiTheme.Danger; btnRogue.Margin = new Padding(0, 0, UiTheme.S(8), UiTheme.S(4)); btnRogue.Click += (s, e) => MarkSelectedAppAsRogue(_lvRogueApps);
            RoundedButton btnTrust = UiTheme.CreateSmallSecondaryButton("设为信任", 74); btnTrust.ForeColor = UiTheme.HollyGreenEnd; btnTrust.Margin = new Padding(0, 0, UiTheme.S(8), UiTheme.S(4)); btnTrust.Click += (s, e) => MarkSelectedAppAsTrusted(_lvRogueApps);
            RoundedButton btnCopy = UiTheme.CreateSmallSecondaryButton("复制特征反馈", 100); btnCopy.Margin = new Padding(0, 0, 0, UiTheme.S(4)); btnCopy.Click += (s, e) => CopySelectedAppFeedback(_lvRogueApps);
            toolbar.Controls.Add(btnUninstall);
            toolbar.Controls.Add(btnRogue);
            toolbar.Controls.Add(btnTrust);
            toolbar.Controls.Add(btnCopy);

            _lvRogueApps = new DoubleBufferedListView();
            _lvRogueApps.Dock = DockStyle.Fill;
            _lvRogueApps.MultiSelect = false;
            _lvRogueApps.Columns.Add("软件名称", UiTheme.S(220));
            _lvRogueApps.Columns.Add("风险等级", UiTheme.S(120));
            _lvRogueApps.Columns.Add("发布商", UiTheme.S(150));
            _lvRogueApps.Columns.Add("主要线索（双击查看全部体检证据）", UiTheme.S(380));
            // GetSelectedApp returns null when nothing is selected, so a double-click on empty
            // space opens no dialog.
            _lvRogueApps.DoubleClick += (s, e) =>
            {
                InstalledApp app = GetSelectedApp(_lvRogueApps);
                if (app == null) return;
                using (RogueEvidenceDialog dlg = new RogueEvidenceDialog(app)) dlg.ShowDialog(this);
            };

            Label lblHijack = new Label();
            lblHijack.Text = "浏览器快捷方式劫持（桌面 / 任务栏中被附加网址参数的浏览器快捷方式）";
            lblHijack.Font = UiTheme.FontSubtitle;
            lblHijack.ForeColor = UiTheme.TextMain;
            lblHijack.Dock = DockStyle.Top;
            lblHijack.Height = UiTheme.S(34);
            lblHijack.TextAlign = ContentAlignment.MiddleLeft;

            _lvHijacks = new DoubleBufferedListView();
            _lvHijacks.Dock = DockStyle.Fill;
            _lvHijacks.MultiSelect = false;
            _lvHijacks.Columns.Add("快捷方式", UiTheme.S(240));
            _lvHijacks.Columns.Add("目标程序", UiTheme.S(200));
            _lvHijacks.Columns.Add("附加参数", UiTheme.S(200));
            _lvHijacks.Columns.Add("判定原因", UiTheme.S(280));

            SplitContainer split = new SplitContainer();
            split.Dock = DockStyle.Fill;
            split.Orientation = Orientation.Horizontal;
            split.BackColor = UiTheme.WinBg;
            split.Panel1.Controls.Add(_lvRogueApps);
            split.Panel2.Controls.Add(_lvHijacks);
            // Controls added later are docked first, so the top-docked label is added after the
            // fill list and claims its strip before the list takes the rest.
            split.Panel2.Controls.Add(lblHijack);
            // 上方软件列表占约三分之二高度
            split.SizeChanged += (s, e) => { if (split.Height > UiTheme.S(200)) split.SplitterDistance = split.Height * 2 / 3; };

            // The fill split is added first so it takes only the space left over by the header and
            // toolbar added after it.
            root.Controls.Add(split);
            root.Controls.Add(toolbar);
            root.Controls.Add(header);
            return root;
        }

        /// <summary>
        /// Rebuilds both rogue-page lists and the summary text from the current scan results, then
        /// updates the badge on the rogue navigation item.
        /// </summary>
        private void RenderRoguePageLists()
        {
            _lvRogueApps.BeginUpdate();
            _lvRogueApps.Items.Clear();
            int rowIndex = 0;
            // Safe apps are left out. The rest are listed by score from highest to lowest, and
            // equal scores are sorted by name.
            foreach (InstalledApp app in _allApps.Where(a => a.Risk.Level != RiskLevel.Safe).OrderByDescending(a => a.Risk.Score).ThenBy(a => a.DisplayName))
            {
                // The post-increment makes the first row (index 0) white and the second one
                // zebra-shaded, alternating from there.
                Color zebraColor = (rowIndex++ % 2 == 1) ? UiTheme.ZebraBg : Color.White;
                ListViewItem li = new ListViewItem(app.DisplayName);
                li.Tag = app;
                li.BackColor = zebraColor;
                // Turning this off lets each subitem keep its own colours and font. Because the
                // row colour no longer carries over, each subitem sets the zebra background again.
                li.UseItemStyleForSubItems = false;

                // For example, a level label with a score of 75 shows as that label followed by
                // "(75分)".
                ListViewItem.ListViewSubItem riskSub = li.SubItems.Add(string.Format("{0} ({1}分)", app.Risk.LevelLabel, app.Risk.Score));
                riskSub.ForeColor = UiTheme.RiskColor(app.Risk.Level);
                riskSub.BackColor = zebraColor;
                if (app.Risk.Level == RiskLevel.Rogue) riskSub.Font = UiTheme.FontBodyBold;

                li.SubItems.Add(string.IsNullOrEmpty(app.Publisher) ? "-" : app.Publisher).BackColor = zebraColor;
                // Only the first evidence line fits in the column. The full list is shown in
                // RogueEvidenceDialog on double-click.
                ListViewItem.ListViewSubItem evSub = li.SubItems.Add(app.Risk.Evidences.Count > 0 ? app.Risk.Evidences[0] : "");
                evSub.ForeColor = UiTheme.TextSecondary; evSub.BackColor = zebraColor;
                _lvRogueApps.Items.Add(li);
            }
            _lvRogueApps.EndUpdate();

            _lvHijacks.BeginUpdate();
            _lvHijacks.Items.Clear();
            rowIndex = 0;
            // Hijacks are listed in the order they appear in _hijacks, with no filter or sorting.
            foreach (ShortcutHijackItem h in _hijacks)
            {
                Color zebraColor = (rowIndex++ % 2 == 1) ? UiTheme.ZebraBg : Color.White;
                ListViewItem li = new ListViewItem(h.ShortcutPath);
                li.Tag = h;
                li.BackColor = zebraColor;
                li.UseItemStyleForSubItems = false;
                li.SubItems.Add(h.TargetPath).BackColor = zebraColor;
                ListViewItem.ListViewSubItem argSub = li.SubItems.Add(h.Arguments);
                argSub.ForeColor = UiTheme.Danger; argSub.BackColor = zebraColor;
                ListViewItem.ListViewSubItem reasonSub = li.SubItems.Add(h.Reason);
                reasonSub.ForeColor = UiTheme.TextSecondary; reasonSub.BackColor = zebraColor;
                _lvHijacks.Items.Add(li);
            }
            _lvHijacks.EndUpdate();

            // The counts cover all of _allApps, not just the rows shown, though the list above
            // already holds exactly the non-Safe apps.
            int rogueCount = _allApps.Count(a => a.Risk.Level == RiskLevel.Rogue);
            int cautionCount = _allApps.Count(a => a.Risk.Level == RiskLevel.Caution);
            _lblRogueSummary.Text = string.Format("共分析 {0} 款软件 · 疑似流氓 {1} 款 · 需留意 {2} 款 · 快捷方式劫持 {3} 处（双击软件查看体检证据）", _allApps.Count, rogueCount, cautionCount, _hijacks.Count);
            // An empty badge text is used when there are no rogue apps.
            _navRogue.BadgeText = rogueCount > 0 ? rogueCount.ToString() : "";
            _navRogue.BadgeColor = UiTheme.Danger;
            // Changing the badge properties alone does not trigger a repaint, so the item is
            // invalidated to redraw.
            _navRogue.Invalidate();
        }

        // --- 开机启动项 ---
        private Panel BuildStartupPage()
        {
            Panel root = new Panel() { Dock = DockStyle.Fill, BackColor = UiTheme.WinBg };

            Panel header = CreatePageHeader("开机启动项", "点击右上角【扫描启动项】读取注册表 Run 键、启动文件夹与登录/开机计划任务；双击任一项即可启用或禁用。", out _lblStartupSummary);
            _btnStartupScan = UiTheme.CreatePrimaryButton("扫描启动项", 116);
            _btnStartupScan.Click += BtnStartupScan_Click;
            header.Controls.Add(_btnStartupScan);
            header.Resize += (s, e) => { _btnStartupScan.Location = new Point(header.Width - _btnStartupScan.Width, UiTheme.S(6)); };

            _lvStartup = new DoubleBufferedListView();
            _lvStartup.Dock = DockStyle.Fill;
            _lvStartup.MultiSelect = false;
            _lvStartup.Columns.Add("启动项名称", UiTheme.S(150));
            _lvStartup.Columns.Add("状态", UiTheme.S(60));
            _lvStartup.Columns.Add("风险评估", UiTheme.S(270));
            _lvStartup.Columns.Add("来源", UiTheme.S(140));
            _lvStartup.Columns.Add("命令行", UiTheme.S(330));
            _lvStartup.DoubleClick += (s, e) =>
            {
                if (_lvStartup.SelectedItems.Count == 0) return;
                // Tag holds the StartupItem placed there by RenderStartupList.
                StartupItem item = (StartupItem)_lvStartup.SelectedItems[0].Tag;
                string msg;
                // Asks the engine to set the opposite of the current state. On failure the warning
                // shows the engine's message and the list is left untouched. On success the whole
                // list is re-rendered so the state column is redrawn, and the same message goes to
                // the status bar.
                if (!_startupEngine.SetStartupItemEnabled(item, !item.IsEnabled, out msg))
                {
                    MessageBox.Show(msg, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                RenderStartupList();
                SetStatus(msg);
            };

            root.Controls.Add(_lvStartup);
            root.Controls.Add(header);
            return root;
        }

        /// <summary>
        /// Refills the startup list in the order of _allStartups. It is called after a scan and
        /// after each successful toggle.
        /// </summary>
        private void RenderStartupList()
        {
            _lvStartup.BeginUpdate();
            _lvStartup.Items.Clear();
            int rowIndex = 0;
            foreach (StartupItem item in _allStartups)
            {
                Color zebraColor = (rowIndex++ % 2 == 1) ? UiTheme.ZebraBg : Color.White;
                ListViewItem li = new ListViewItem(item.Name);
                li.Tag = item;
                li.BackColor = zebraColor;
                li.UseItemStyleForSubItems = false;

                ListViewItem.ListViewSubItem stateSub = li.SubItems.Add(item.IsEnabled ? "已启用" : "已禁用");
                stateSub.ForeColor = item.IsEnabled ? UiTheme.Success : UiTheme.TextMuted;
                stateSub.BackColor = zebraColor;

                // Rogue maps to 高危, Caution to 留意, and every other level to 正常. The level label is
                // prefixed to the engine's risk note.
                string level = item.RiskLevel == RiskLevel.Rogue ? "高危" : (item.RiskLevel == RiskLevel.Caution ? "留意" : "正常");
                ListViewItem.ListViewSubItem riskSub = li.SubItems.Add(level + "：" + item.RiskNote);
                riskSub.ForeColor = UiTheme.RiskColor(item.RiskLevel);
                riskSub.BackColor = zebraColor;

                ListViewItem.ListViewSubItem srcSub = li.SubItems.Add(GetStartupSourceText(item.SourceType));
                srcSub.ForeColor = UiTheme.TextSecondary; srcSub.BackColor = zebraColor;
                ListViewItem.ListViewSubItem cmdSub = li.SubItems.Add(item.Command);
                cmdSub.Font = UiTheme.FontMonoSmall; cmdSub.ForeColor = UiTheme.TextMuted; cmdSub.BackColor = zebraColor;
                _lvStartup.Items.Add(li);
            }
            _lvStartup.EndUpdate();
        }

        /// <summary>
        /// Each registry or startup-folder source gets its own label. Any other value, including
        /// the scheduled-task sources, falls to the default label 计划任务.
        /// </summary>
        private static string GetStartupSourceText(StartupSourceType type)
        {
            switch (type)
            {
                case StartupSourceType.RegistryHKCU: return "注册表 HKCU\\Run";
                case StartupSourceType.RegistryHKLM: return "注册表 HKLM\\Run";
                case StartupSourceType.RegistryHKLM32: return "注册表 HKLM\\Run (32位)";
                case StartupSourceType.UserStartupFolder: return "用户启动文件夹";
                case StartupSourceType.CommonStartupFolder: return "公共启动文件夹";
                default: return "计划任务";
            }
        }
    }
}
