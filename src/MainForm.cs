/*
 * Builds the disk-space analysis panel and the toolbox card sections, arranges the toolbox cards
 * in a three-column grid, and runs the background jobs for junk scanning and cleaning, software
 * listing with an optional rogue audit, startup scanning, the store catalog, update checks and
 * hardware collection. The three async handlers share one pattern: they return at once while
 * _isBusy is set, create a fresh _activeCts, call SetBusy(true, ...), run the heavy work through
 * Task.Run, and then apply the results to list views and labels after the await. Each ends with
 * SetBusy(false, null) in a finally block. Load and Resize rerun the shell, menu-bar and term-bar
 * layouts, and two timers drive the progress animation and the clock.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace CleanLite
{
    /// <summary>
    /// 主窗体：整个"落影电脑管家"的 WinForms 界面层。
    /// </summary>
    public partial class MainForm : Form
    {
        // ============================================================
        //  面板构建 —— 空间分析
        // ============================================================

        private Panel BuildDiskSpaceContentPanel()
        {
            // The panel is a top toolbar above a horizontal split, with the folder ranking on top
            // and the large-file ranking below. The combos, buttons, summary label and both list
            // views are kept in fields so that scan and action handlers can reach them after this
            // method returns.
            Panel panel = new Panel();
            panel.Dock = DockStyle.Fill;
            panel.BackColor = UiTheme.WinBg;

            FlowLayoutPanel topBar = CreateHorizontalToolbar();

            Label lblTarget = new Label();
            lblTarget.Text = "分析目标:";
            lblTarget.ForeColor = UiTheme.TextMuted;
            lblTarget.AutoSize = true;
            lblTarget.Margin = new Padding(0, UiTheme.S(6), UiTheme.S(6), 0);

            _cboDiskTarget = new ComboBox();
            _cboDiskTarget.DropDownStyle = ComboBoxStyle.DropDownList;
            _cboDiskTarget.Font = UiTheme.FontSmall;
            _cboDiskTarget.Width = UiTheme.S(155);
            _cboDiskTarget.Margin = new Padding(0, UiTheme.S(3), UiTheme.S(8), UiTheme.S(4));
            // This runs only after _cboDiskTarget has been assigned, so the method can reach the
            // new combo through the field.
            PopulateDiskTargets();

            _btnDiskChooseDir = UiTheme.CreateSmallSecondaryButton("自定义目录", 88);
            _btnDiskChooseDir.Margin = new Padding(0, 0, UiTheme.S(10), UiTheme.S(4));
            // The using block disposes the dialog on every path. Only a confirmed, non-empty path
            // reaches SelectDiskTarget, so cancelling leaves the current target unchanged.
            _btnDiskChooseDir.Click += delegate
            {
                using (FolderBrowserDialog dlg = new FolderBrowserDialog())
                {
                    dlg.Description = "选择要分析空间占用的文件夹";
                    if (dlg.ShowDialog(this) == DialogResult.OK && !String.IsNullOrEmpty(dlg.SelectedPath))
                    {
                        SelectDiskTarget(dlg.SelectedPath);
                    }
                }
            };

            Label lblThreshold = new Label();
            lblThreshold.Text = "大文件阈值:";
            lblThreshold.ForeColor = UiTheme.TextMuted;
            lblThreshold.AutoSize = true;
            lblThreshold.Margin = new Padding(0, UiTheme.S(6), UiTheme.S(6), 0);

            _cboDiskThreshold = new ComboBox();
            _cboDiskThreshold.DropDownStyle = ComboBoxStyle.DropDownList;
            _cboDiskThreshold.Font = UiTheme.FontSmall;
            _cboDiskThreshold.Width = UiTheme.S(90);
            _cboDiskThreshold.Margin = new Padding(0, UiTheme.S(3), UiTheme.S(10), UiTheme.S(4));
            // The items are display strings, not numbers. Whatever reads the threshold must map
            // the selected text or index back to a byte count.
            _cboDiskThreshold.Items.AddRange(new object[] { "50 MB", "100 MB", "200 MB", "500 MB", "1 GB" });
            // Index 1 makes "100 MB" the default threshold.
            _cboDiskThreshold.SelectedIndex = 1;

            _btnDiskScan = UiTheme.CreateSmallPrimaryButton("开始分析空间", 112);
            _btnDiskScan.Margin = new Padding(0, 0, UiTheme.S(8), UiTheme.S(4));
            _btnDiskScan.Click += delegate { RunDiskScanAsync(); };

            _lblDiskSummary = new Label();
            _lblDiskSummary.Text = "";
            _lblDiskSummary.ForeColor = UiTheme.AccentBlue;
            _lblDiskSummary.Font = UiTheme.FontSmall;
            _lblDiskSummary.AutoSize = true;
            _lblDiskSummary.Margin = new Padding(UiTheme.S(4), UiTheme.S(6), 0, 0);

            topBar.Controls.Add(lblTarget);
            topBar.Controls.Add(_cboDiskTarget);
            topBar.Controls.Add(_btnDiskChooseDir);
            topBar.Controls.Add(lblThreshold);
            topBar.Controls.Add(_cboDiskThreshold);
            topBar.Controls.Add(_btnDiskScan);
            topBar.Controls.Add(_lblDiskSummary);

            // SplitterDistance gives the folder ranking a top pane 185 scaled pixels tall, and the
            // file ranking takes the rest.
            SplitContainer split = new SplitContainer();
            split.Dock = DockStyle.Fill;
            split.Orientation = Orientation.Horizontal;
            split.SplitterDistance = UiTheme.S(185);
            split.BackColor = UiTheme.WinBg;

            Panel top = new Panel();
            top.Dock = DockStyle.Fill;
            top.Padding = new Padding(0, UiTheme.S(4), 0, UiTheme.S(6));

            Panel topBar2 = new Panel();
            topBar2.Dock = DockStyle.Top;
            topBar2.Height = UiTheme.S(34);

            Label ltTop = new Label();
            ltTop.Text = "大文件夹占用排行（双击打开目录查看）";
            ltTop.Font = UiTheme.FontSubtitle;
            ltTop.ForeColor = UiTheme.TextMain;
            ltTop.AutoSize = true;
            ltTop.Location = new Point(0, UiTheme.S(6));

            RoundedButton btnOpenTopDir = UiTheme.CreateSmallSecondaryButton("打开选中文件夹", 112);
            btnOpenTopDir.Click += delegate { OpenSelectedTopFolder(); };

            topBar2.Controls.Add(ltTop);
            topBar2.Controls.Add(btnOpenTopDir);
            // The title label has a fixed position on the left, while this handler keeps the
            // button pinned to the bar's right edge each time the bar changes width.
            topBar2.Resize += delegate { btnOpenTopDir.Location = new Point(topBar2.Width - btnOpenTopDir.Width, UiTheme.S(2)); };

            _lvTopFolders = new DoubleBufferedListView();
            _lvTopFolders.Dock = DockStyle.Fill;
            _lvTopFolders.MultiSelect = false;
            _lvTopFolders.Columns.Add("文件夹路径", UiTheme.S(460));
            _lvTopFolders.Columns.Add("占用体积", UiTheme.S(115));
            _lvTopFolders.Columns.Add("占比", UiTheme.S(80));
            _lvTopFolders.Columns.Add("文件数", UiTheme.S(95));
            _lvTopFolders.DoubleClick += delegate { OpenSelectedTopFolder(); };

            // The fill control is added before the top-docked bar. WinForms docks controls from
            // the end of the collection, so the bar claims the top strip first and the list fills
            // what remains. Reversing the order would let the list sit under the bar.
            top.Controls.Add(_lvTopFolders);
            top.Controls.Add(topBar2);
            split.Panel1.Controls.Add(top);

            Panel bottom = new Panel();
            bottom.Dock = DockStyle.Fill;
            bottom.Padding = new Padding(0, UiTheme.S(6), 0, 0);

            Panel botBar = new Panel();
            botBar.Dock = DockStyle.Top;
            botBar.Height = UiTheme.S(34);

            Label ltBot = new Label();
            ltBot.Text = "大文件排行榜（受系统安全保护，不会误删系统关键文件）";
            ltBot.Font = UiTheme.FontSubtitle;
            ltBot.ForeColor = UiTheme.TextMain;
            ltBot.AutoSize = true;
            ltBot.Location = new Point(0, UiTheme.S(6));

            RoundedButton btnLocateFile = UiTheme.CreateSmallSecondaryButton("定位文件", 82);
            btnLocateFile.Click += delegate { LocateSelectedLargeFile(); };

            RoundedButton btnDelLargeFile = UiTheme.CreateSmallDangerButton("安全移入回收站", 112);
            btnDelLargeFile.Click += delegate { RecycleSelectedLargeFile(); };

            botBar.Controls.Add(ltBot);
            botBar.Controls.Add(btnLocateFile);
            botBar.Controls.Add(btnDelLargeFile);
            // The delete button is placed first because the locate button's position is computed
            // from its Left. The locate button ends up 8 scaled pixels to the left of the delete
            // button, and both hug the right edge.
            botBar.Resize += delegate
            {
                btnDelLargeFile.Location = new Point(botBar.Width - btnDelLargeFile.Width, UiTheme.S(2));
                btnLocateFile.Location = new Point(btnDelLargeFile.Left - btnLocateFile.Width - UiTheme.S(8), UiTheme.S(2));
            };

            _lvLargeFiles = new DoubleBufferedListView();
            _lvLargeFiles.Dock = DockStyle.Fill;
            _lvLargeFiles.MultiSelect = false;
            _lvLargeFiles.Columns.Add("文件名", UiTheme.S(220));
            _lvLargeFiles.Columns.Add("文件体积", UiTheme.S(100));
            _lvLargeFiles.Columns.Add("最后修改", UiTheme.S(118));
            _lvLargeFiles.Columns.Add("完整路径", UiTheme.S(380));
            _lvLargeFiles.DoubleClick += delegate { LocateSelectedLargeFile(); };

            bottom.Controls.Add(_lvLargeFiles);
            bottom.Controls.Add(botBar);
            split.Panel2.Controls.Add(bottom);

            // This uses the same docking order as above, so the toolbar takes the top and the
            // split fills the rest.
            panel.Controls.Add(split);
            panel.Controls.Add(topBar);
            return panel;
        }

        // ============================================================
        //  面板构建 —— 实用工具箱（分区网格卡片）
        // ============================================================

        private class ToolCardSpec
        {
            /// <summary>
            /// One spec describes one toolbox card: the button title, a description line, the
            /// colour used for the button text, and the action run when any part of the card is
            /// clicked.
            /// </summary>
            public string Title;
            public string Desc;
            public Color Accent;
            public Action OnClick;
            /// <summary>
            /// When IsClassicMenuRef or IsFileExtRef is set, CreateToolGridSection stores that
            /// card's button in _btnTweakClassicMenu or _btnTweakFileExt so it can be reached
            /// later.
            /// </summary>
            public bool IsClassicMenuRef;
            public bool IsFileExtRef;

            /// <summary>
            /// This shorter constructor leaves both reference flags false.
            /// </summary>
            public ToolCardSpec(string title, string desc, Color accent, Action onClick)
            {
                Title = title; Desc = desc; Accent = accent; OnClick = onClick;
            }
            public ToolCardSpec(string title, string desc, Color accent, Action onClick, bool classicRef, bool extRef)
            {
                Title = title; Desc = desc; Accent = accent; OnClick = onClick;
                IsClassicMenuRef = classicRef; IsFileExtRef = extRef;
            }
        }

        /// <summary>构建一个工具分区：顶部一行分区标题，下面是网格卡片集合</summary>
        private Panel CreateToolGridSection(string headerText, ToolCardSpec[] specs, List<Control> collector)
        {
            // The header label and then the grid panel are appended to collector in that order.
            // LayoutToolboxSections walks that list, stacking each Label and placing each Panel's
            // cards, so the order is what puts a header above its grid. The grid is given no size
            // here; the layout pass sets its bounds.
            Label lblHeader = new Label();
            lblHeader.Text = headerText;
            lblHeader.Font = UiTheme.FontSubtitle;
            lblHeader.ForeColor = UiTheme.TextMain;
            lblHeader.AutoSize = true;
            collector.Add(lblHeader);

            Panel grid = new Panel();
            grid.BackColor = UiTheme.WinBg;

            foreach (ToolCardSpec spec in specs)
            {
                // Each closure below captures this per-iteration copy, so every card runs its own
                // spec's action rather than a shared loop variable.
                ToolCardSpec localSpec = spec;
                Panel card = new Panel();
                card.BackColor = UiTheme.CardBg;
                card.Cursor = Cursors.Hand;
                // The painter clears the corner areas to the window background and then fills and
                // outlines a rounded rectangle. The width-1/height-1 rectangle keeps the 1-pixel
                // border's right and bottom edges inside the client area.
                card.Paint += delegate(object s, PaintEventArgs pe)
                {
                    pe.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    Rectangle r = new Rectangle(0, 0, card.Width - 1, card.Height - 1);
                    using (GraphicsPath path = UiTheme.CreateRoundedRect(r, UiTheme.S(9)))
                    using (SolidBrush fill = new SolidBrush(UiTheme.CardBg))
                    using (Pen pen = new Pen(UiTheme.BorderColor, 1))
                    {
                        pe.Graphics.Clear(UiTheme.WinBg);
                        pe.Graphics.FillPath(fill, path);
                        pe.Graphics.DrawPath(pen, path);
                    }
                };

                RoundedButton btn = UiTheme.CreateSmallSecondaryButton(localSpec.Title, 110);
                btn.NormalBackColor = Color.FromArgb(245, 247, 252);
                btn.HoverBackColor = Color.FromArgb(229, 238, 252);
                btn.ForeColor = localSpec.Accent;
                btn.Font = UiTheme.FontBodyBold;
                btn.Height = UiTheme.S(30);
                btn.Location = new Point(UiTheme.S(12), UiTheme.S(10));
                // The button, the description and the card itself all run the same action, so a
                // click anywhere on the card works. A null OnClick leaves the card inert instead
                // of throwing.
                btn.Click += delegate { if (localSpec.OnClick != null) localSpec.OnClick(); };

                // If more than one spec sets the same flag, the field ends up holding the button
                // of the last such card built.
                if (localSpec.IsClassicMenuRef) _btnTweakClassicMenu = btn;
                if (localSpec.IsFileExtRef) _btnTweakFileExt = btn;

                Label desc = new Label();
                desc.Text = localSpec.Desc;
                desc.Font = UiTheme.FontSmall;
                desc.ForeColor = UiTheme.TextMuted;
                desc.BackColor = Color.Transparent;
                desc.Location = new Point(UiTheme.S(12), UiTheme.S(46));
                desc.AutoEllipsis = true;
                desc.Click += delegate { if (localSpec.OnClick != null) localSpec.OnClick(); };

                card.Click += delegate { if (localSpec.OnClick != null) localSpec.OnClick(); };
                // The button and description widths track the card width minus a 12-pixel margin
                // on each side, with a floor of 100 scaled pixels. For example, a card 200 wide
                // gives controls 176 wide. The description height stays fixed at 32.
                card.Resize += delegate
                {
                    btn.Width = Math.Max(UiTheme.S(100), card.Width - UiTheme.S(24));
                    desc.Size = new Size(Math.Max(UiTheme.S(100), card.Width - UiTheme.S(24)), UiTheme.S(32));
                };

                card.Controls.Add(btn);
                card.Controls.Add(desc);
                grid.Controls.Add(card);
            }

            collector.Add(grid);
            return grid;
        }

        /// <summary>按固定三列排布网格卡片（卡片高度固定，总高度按实际行数计算，从而支持溢出滚动）</summary>
        private void LayoutToolboxSections(List<Control> sections)
        {
            // This does nothing until the scroll host exists.
            if (_toolboxScrollHost == null) return;

            // Usable width is the host's client width minus 18, but never less than 520 scaled. If
            // S returns its input unchanged, a client width of 800 gives availableW 782 and cardW
            // (782 − 2×10) / 3 = 254, with integer division dropping any remainder.
            int availableW = Math.Max(UiTheme.S(520), _toolboxScrollHost.ClientSize.Width - UiTheme.S(18));
            const int columns = 3;
            int gap = UiTheme.S(10);
            int cardW = (availableW - gap * (columns - 1)) / columns;
            int cardH = UiTheme.S(84);
            int y = UiTheme.S(6);

            foreach (Control c in sections)
            {
                // Labels are stacked at their own height plus an 8-pixel gap, and Panels are
                // treated as card grids. Controls of any other type get no position and add no
                // height.
                if (c is Label)
                {
                    c.Location = new Point(0, y);
                    y += c.Height + UiTheme.S(8);
                }
                else if (c is Panel)
                {
                    Panel grid = (Panel)c;
                    int count = grid.Controls.Count;
                    for (int i = 0; i < count; i++)
                    {
                        // Cards fill row by row. With 7 cards, index 4 sits at row 1, column 1,
                        // and rows = (7 + 2) / 3 = 3.
                        int row = i / columns;
                        int col = i % columns;
                        grid.Controls[i].SetBounds(col * (cardW + gap), row * (cardH + gap), cardW, cardH);
                    }
                    int rows = (count + columns - 1) / columns;
                    // For 3 rows, gridH = 3×84 + 2×10 = 272. Math.Max keeps an empty grid at
                    // height 0 instead of −gap.
                    int gridH = rows * cardH + Math.Max(0, rows - 1) * gap;
                    grid.SetBounds(0, y, availableW, gridH);
                    // An 18-pixel gap separates each grid from the next section header.
                    y += gridH + UiTheme.S(18);
                }
            }
        }

        // ============================================================
        //  窗体事件
        // ============================================================

        private void MainForm_Load(object sender, EventArgs e)
        {
            // The junk-rule and store-catalog views are filled first, then the window chrome is
            // laid out, and finally the hardware overview load starts with the flag set to true.
            LoadInitialJunkRuleView();
            LoadInitialStoreCatalogView();
            LayoutWindowShell();
            LayoutTopMenuBar();
            LayoutTermBar();
            LoadHardwareOverviewAsync(true);
        }

        private void MainForm_Resize(object sender, EventArgs e)
        {
            // Only the shell, menu bar and term bar are relaid out here. The toolbox grid is
            // positioned by LayoutToolboxSections, which this handler does not call.
            LayoutWindowShell();
            LayoutTopMenuBar();
            LayoutTermBar();
        }

        // ============================================================
        //  垃圾清理 —— 扫描与批量清理（异步 + 防重入）
        // ============================================================

        private List<JunkScanItem> DoJunkScan()
        {
            // This runs on a worker thread and reads _activeCts at call time. Callers must create
            // the token source before starting it, because a stale or null source would hand the
            // wrong token to the engine.
            return _junkEngine.ScanAll(_activeCts.Token, UpdateProgressSafe);
        }

        private async void RunJunkScanAsync()
        {
            // A second request while any busy job is running is ignored rather than queued.
            if (_isBusy) return;
            _activeCts = new CancellationTokenSource();
            SetBusy(true, "正在扫描系统垃圾与浏览器缓存...");
            // The clean button stays disabled for the whole scan. It is re-enabled only by the
            // success path below, so a failed scan leaves it off.
            _btnJunkClean.Enabled = false;
            try
            {
                // The await resumes on the form's UI context, so the list view and labels below
                // are updated on the UI thread.
                _junkItems = await Task.Run(() => DoJunkScan());

                _lvJunk.BeginUpdate();
                _lvJunk.Items.Clear();
                long grandTotal = 0;
                long selectedTotal = 0;
                int totalCount = 0;
                int rowIndex = 0;
                // grandTotal sums every group, while selectedTotal sums only the checked ones. For
                // example, a checked 300 MB group and an unchecked 200 MB group report 500 MB
                // found and 300 MB selected.
                foreach (JunkScanItem item in _junkItems)
                {
                    AddJunkListItem(item, rowIndex++);
                    grandTotal += item.TotalBytes;
                    totalCount += item.FileCount;
                    if (item.Selected) selectedTotal += item.TotalBytes;
                }
                _lvJunk.EndUpdate();

                _lblJunkSummary.Text = String.Format("扫描完成：共发现 {0} 个垃圾文件（合计 {1}），当前已勾选 {2}。",
                    totalCount, FormatHelper.FormatBytes(grandTotal), FormatHelper.FormatBytes(selectedTotal));
                // Cleaning is offered only when at least one file was found.
                _btnJunkClean.Enabled = totalCount > 0;

                // The navigation badge shows the total found and is cleared when nothing was
                // found. Invalidate makes the nav item repaint with the new badge.
                _navJunk.BadgeText = grandTotal > 0 ? FormatHelper.FormatBytes(grandTotal) : "";
                _navJunk.BadgeColor = UiTheme.AccentBlue;
                _navJunk.Invalidate();

                SetStatus("scan done — found " + FormatHelper.FormatBytes(grandTotal));
            }
            catch (Exception ex)
            {
                MessageBox.Show("扫描出错：" + ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally { SetBusy(false, null); }
        }

        // ============================================================
        //  垃圾清理 —— 静默清理
        // ============================================================

        private async void RunJunkCleanAsync()
        {
            if (_isBusy) return;
            // Only checked groups that actually contain files or bytes count. A checked but empty
            // group alone does not allow a clean to start.
            int selectedGroups = _junkItems.Count(i => i.Selected && (i.FileCount > 0 || i.TotalBytes > 0));
            if (selectedGroups == 0)
            {
                MessageBox.Show("没有勾选包含垃圾文件的项目。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The safe-mode checkbox is read here on the UI thread, and the worker uses the
            // captured value instead of touching the control. It decides between recycling and
            // permanent deletion, and it also chooses the confirmation text.
            bool toRecycle = _chkSafeMode.Checked;
            string confirmText = toRecycle
                ? "确认清理已勾选的垃圾项吗？\n\n安全模式已开启：清理的文件会优先移入回收站（回收站本身除外）。"
                : "确认【永久删除】已勾选的垃圾项吗？删除后无法从回收站找回。";
            if (MessageBox.Show(confirmText, "确认清理", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            _activeCts = new CancellationTokenSource();
            SetBusy(true, "正在静默清理已勾选的垃圾项...");

            try
            {
                // CleanSelected receives the same _junkItems list that the rows are rebuilt from
                // afterwards, so the redrawn list reflects whatever state the engine leaves in
                // those items.
                Func<JunkCleanerEngine.CleanSummary> work = delegate
                {
                    return _junkEngine.CleanSelected(_junkItems, toRecycle, _activeCts.Token, UpdateProgressSafe);
                };
                JunkCleanerEngine.CleanSummary summary = await Task.Run(work);

                _lvJunk.BeginUpdate();
                _lvJunk.Items.Clear();
                int rowIndex = 0;
                foreach (JunkScanItem item in _junkItems) AddJunkListItem(item, rowIndex++);
                _lvJunk.EndUpdate();

                _lblJunkSummary.Text = String.Format("清理完成：已清理 {0} 项，释放空间 {1}（跳过正在占用的文件 {2} 个）。",
                    summary.DeletedFiles, FormatHelper.FormatBytes(summary.FreedBytes), summary.SkippedLockedFiles);

                // The badge is cleared after every successful clean, whether or not bytes remain
                // in groups that were not checked.
                _navJunk.BadgeText = "";
                _navJunk.Invalidate();

                SetStatus("cleaned " + summary.DeletedFiles + " files, freed " + FormatHelper.FormatBytes(summary.FreedBytes));
                // The dialog repeats the summary label's text so the result is also shown modally.
                MessageBox.Show(_lblJunkSummary.Text, "清理完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("清理出错：" + ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally { SetBusy(false, null); }
        }

        // ============================================================
        //  软件管理
        // ============================================================

        private async void RunSoftwareLoadAsync(bool withDeepRogueAudit)
        {
            if (_isBusy) return;
            _activeCts = new CancellationTokenSource();
            SetBusy(true, "正在重新读取软件清单与厂商签名...");
            try
            {
                // The installed-app list is loaded first. With the deep audit on, one system
                // snapshot of startup items and scheduled tasks is built once and every app is
                // scored against it. Progress is reported on every tenth app and on the last one:
                // with 25 apps, updates go out at counts 1, 11, 21 and 25.
                Func<List<InstalledApp>> work = delegate
                {
                    List<InstalledApp> apps = _softwareEngine.LoadInstalledApps();
                    if (withDeepRogueAudit)
                    {
                        // Math.Max(1, ...) keeps the progress total above zero when no apps were
                        // found.
                        UpdateProgressSafe("collecting startup items & scheduled tasks...", 1, Math.Max(1, apps.Count));
                        RogueDetectorEngine.SystemAuditSnapshot snapshot = _rogueEngine.BuildSnapshot(_startupEngine);
                        for (int i = 0; i < apps.Count; i++)
                        {
                            apps[i].Risk = _rogueEngine.EvaluateApp(apps[i], snapshot);
                            if (i % 10 == 0 || i == apps.Count - 1)
                                UpdateProgressSafe("auditing: " + apps[i].DisplayName, i + 1, apps.Count);
                        }
                    }
                    return apps;
                };
                // _allApps is replaced only when the work succeeds; an exception leaves the
                // previous list in place. Invalidate repaints the form but does not rebuild any
                // list here.
                _allApps = await Task.Run(work);
                Invalidate();
            }
            catch (Exception ex)
            {
                MessageBox.Show("读取软件清单失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally { SetBusy(false, null); }
        }

        // ============================================================
        //  启动管理（静态分析，不 Process.Kill / KillProcessTree 任何进程）
        // ============================================================

        private List<StartupItem> DoStartupScan()
        {
            // Each loaded item is passed to EvaluateStartupItem in turn, and then the same list is
            // returned.
            List<StartupItem> items = _startupEngine.LoadAllStartupItems();
            for (int i = 0; i < items.Count; i++)
                _rogueEngine.EvaluateStartupItem(items[i]);
            return items;
        }
        private static bool IsStartupEnabled(StartupItem s) { return s.IsEnabled; }
        /// <summary>
        /// Any risk level other than Safe counts as risky.
        /// </summary>
        private static bool IsStartupRisky(StartupItem s) { return s.RiskLevel != RiskLevel.Safe; }

        // ============================================================
        //  应用商店
        // ============================================================

        private void LoadStoreCatalog()
        {
            // The catalog must be loaded before CheckInstalledStatus, because that call marks
            // installed state on the _storeApps entries it is given, using the software engine.
            _storeApps = _storeEngine.LoadCatalog();
            _storeEngine.CheckInstalledStatus(_storeApps, _softwareEngine);
        }
        private static bool IsStoreAppInstalled(OfficialAppItem a) { return a.IsInstalled; }

        // ============================================================
        //  检查软件更新
        // ============================================================

        private UpdateCheckResult DoCheckUpdates()
        {
            return _updateEngine.CheckForUpdates();
        }

        // ============================================================
        //  硬件检测
        // ============================================================

        private HardwareReport DoCollectHardware()
        {
            return _hwEngine.Collect();
        }

        // ============================================================
        //  定时器
        // ============================================================

        private void AnimationTimer_Tick(object sender, EventArgs e)
        {
            // 驱动进度条动画的每帧推进
            if (_progressBar != null && _progressBar.IsActive)
                _progressBar.AdvanceAnimation();
        }
        /// <summary>
        /// Each tick refreshes the clock display through UpdateClockText.
        /// </summary>
        private void ClockTimer_Tick(object sender, EventArgs e)
        {
            UpdateClockText();
        }
    }
}
