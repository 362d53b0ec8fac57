/*
 * Builds the main window's whole control tree in code and keeps it positioned. A top menu bar goes
 * directly on the form; a bordered window shell holds a title bar, a bottom terminal-style status
 * bar, a left sidebar with navigation items and a fixed control area, and a content host that
 * stacks seven pages under a hidden progress banner. Label positions are computed by hand: Resize
 * handlers or explicit calls after text changes center them vertically or chain them left to
 * right. SwitchPage keeps page visibility, window title and nav highlight in step using one index
 * from 0 to 6. The layout helpers do nothing until BuildLayout has created their panels.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Management;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CleanLite
{
    public partial class MainForm
    {
        /// <summary>
        /// Creates every control and wires its events, but sets almost no positions; the Layout*
        /// helpers do that later. _sidebar must get its width before headLine and the nav items are
        /// sized, because both read _sidebar.Width once here. The admin state is also read once
        /// here, so the badge, elevate button and hint describe the process as it was at build
        /// time.
        /// </summary>
        private void BuildLayout()
        {
            // 顶部办公系统菜单栏
            _osMenuBar = new Panel();
            _osMenuBar.Dock = DockStyle.Top;
            _osMenuBar.Height = UiTheme.S(36);
            _osMenuBar.BackColor = UiTheme.MenuBarBg;
            _osMenuBar.Paint += delegate(object s, PaintEventArgs pe)
            {
                // 冬青浅草图标 + 菜单底边分隔线
                int ic = UiTheme.S(18);
                // Centers the icon vertically: with a bar 36 high and an icon 18, the top is (36 -
                // 18) / 2 = 9. The menu bar's labels are placed from S(40) onward, which leaves
                // room for the icon.
                UiTheme.DrawHollyIcon(pe.Graphics, UiTheme.S(14), (_osMenuBar.Height - ic) / 2, ic);
                using (Pen hl = new Pen(UiTheme.PaperLine, 1f))
                    pe.Graphics.DrawLine(hl, 0, _osMenuBar.Height - 1, _osMenuBar.Width, _osMenuBar.Height - 1);
            };
            // Only a left-button press starts a drag. The same handler is repeated on the brand
            // labels because a label takes its own mouse events and does not pass them to the bar
            // beneath it.
            _osMenuBar.MouseDown += delegate(object s, MouseEventArgs e){
                if (e.Button == MouseButtons.Left) StartWindowDrag();
            };
            _osMenuBar.DoubleClick += delegate { ToggleMaximize(); };

            _lblBrandOs = new Label();
            _lblBrandOs.Text = "落影电脑管家";
            _lblBrandOs.Font = UiTheme.FontBodyBold;
            _lblBrandOs.ForeColor = UiTheme.PaperInk;
            _lblBrandOs.AutoSize = true;
            _lblBrandOs.MouseDown += delegate(object s, MouseEventArgs e){
                if (e.Button == MouseButtons.Left) StartWindowDrag();
            };
            _lblBrandSub = new Label();
            _lblBrandSub.Text = "简洁无广 · 官方正版 · 流氓体检";
            _lblBrandSub.Font = UiTheme.FontSmall;
            _lblBrandSub.ForeColor = Color.FromArgb(120, 104, 82);
            _lblBrandSub.AutoSize = true;
            _lblBrandSub.MouseDown += delegate(object s, MouseEventArgs e){
                if (e.Button == MouseButtons.Left) StartWindowDrag();
            };

            // 官网链接
            _lnkSite = new LinkLabel();
            _lnkSite.Text = "pcmanager.example";
            _lnkSite.Font = UiTheme.FontMonoSmall;
            _lnkSite.LinkColor = Color.FromArgb(110, 92, 68);
            _lnkSite.ActiveLinkColor = UiTheme.AccentBlue;
            _lnkSite.LinkBehavior = LinkBehavior.HoverUnderline;
            _lnkSite.AutoSize = true;
            _lnkSite.Click += delegate {
                // Starting a URL opens it with the shell's default handler; any failure is
                // swallowed so a missing browser cannot crash the UI.
                try { Process.Start("https://pcmanager.example/"); } catch { }
            };

            _lblClock = new Label();
            _lblClock.Font = UiTheme.FontMonoSmall;
            _lblClock.ForeColor = UiTheme.PaperInk;
            _lblClock.AutoSize = true;

            // 管理员状态徽章 —— 标准模式时可点击恢复管理员权限
            bool isAdmin = WinApi.IsAdministrator();
            _lblAdminBadge = new Label();
            // Only in standard mode does the badge get a hand cursor and a click handler that
            // restarts elevated; in admin mode it is a plain label.
            _lblAdminBadge.Text = isAdmin ? "● 管理员模式" : "○ 标准模式";
            _lblAdminBadge.Font = UiTheme.FontSmall;
            _lblAdminBadge.ForeColor = isAdmin ? UiTheme.HollyGreenEnd : UiTheme.Warning;
            _lblAdminBadge.AutoSize = true;
            _lblAdminBadge.Cursor = isAdmin ? Cursors.Default : Cursors.Hand;
            if (!isAdmin)
                _lblAdminBadge.Click += delegate { RestartAsAdministrator(); };

            // Windows 标准标题栏按钮（─ □ ✕）
            _winCaptionBtns = new WindowsCaptionButtons();
            // One pixel shorter than the bar so the buttons, placed at y = 0, do not cover the
            // separator line drawn on the bar's bottom row.
            _winCaptionBtns.Height = _osMenuBar.Height - 1;
            _winCaptionBtns.MinimizeClicked += delegate { WindowState = FormWindowState.Minimized; };
            _winCaptionBtns.MaximizeClicked += delegate { ToggleMaximize(); };
            _winCaptionBtns.CloseClicked += delegate { Close(); };

            _osMenuBar.Controls.Add(_lblBrandOs);
            _osMenuBar.Controls.Add(_lblBrandSub);
            _osMenuBar.Controls.Add(_lnkSite);
            _osMenuBar.Controls.Add(_lblAdminBadge);
            _osMenuBar.Controls.Add(_lblClock);
            _osMenuBar.Controls.Add(_winCaptionBtns);

            // 独立桌面窗口壳体
            _windowShell = new Panel();
            _windowShell.BackColor = UiTheme.WinBg;
            // DrawRectangle with Width - 1 and Height - 1 keeps the right and bottom edges inside
            // the client area; the full size would draw them one pixel outside.
            _windowShell.Paint += delegate(object s, PaintEventArgs pe)
            {
                // 窗口边框线
                using (Pen bp = new Pen(UiTheme.PaperLine, 1f))
                    pe.Graphics.DrawRectangle(bp, 0, 0, _windowShell.Width - 1, _windowShell.Height - 1);
            };

            // 窗口内置标题栏
            _winTitleBar = new Panel();
            _winTitleBar.Dock = DockStyle.Top;
            _winTitleBar.Height = UiTheme.S(38);
            _winTitleBar.BackColor = UiTheme.WinTitleBar;
            _winTitleBar.Paint += delegate(object s, PaintEventArgs pe)
            {
                // 底部细线
                using (Pen bp = new Pen(UiTheme.BorderColor, 1f))
                    pe.Graphics.DrawLine(bp, 0, _winTitleBar.Height - 1, _winTitleBar.Width, _winTitleBar.Height - 1);
            };
            _winTitleBar.MouseDown += delegate(object s, MouseEventArgs e){
                if (e.Button == MouseButtons.Left) StartWindowDrag();
            };
            _winTitleBar.DoubleClick += delegate { ToggleMaximize(); };

            _lblWinTitle = new Label();
            _lblWinTitle.Text = "垃圾清理";
            _lblWinTitle.Font = UiTheme.FontSubtitle;
            _lblWinTitle.ForeColor = UiTheme.TextMain;
            _lblWinTitle.AutoSize = true;
            _lblWinTitle.MouseDown += delegate(object s, MouseEventArgs e){
                if (e.Button == MouseButtons.Left) StartWindowDrag();
            };

            _lblRightHint = new Label();
            _lblRightHint.Text = "按需扫描模式 · 防低配卡顿 · 安全防误删已开启";
            _lblRightHint.Font = UiTheme.FontSmall;
            _lblRightHint.ForeColor = UiTheme.HollyGreenEnd;
            _lblRightHint.AutoSize = true;

            _winTitleBar.Controls.Add(_lblWinTitle);
            _winTitleBar.Controls.Add(_lblRightHint);
            // Re-centers the title and right-aligns the hint whenever the bar's width changes, for
            // example when the shell is resized.
            _winTitleBar.Resize += delegate { LayoutWinTitleBar(); };

            // 窗口底部嵌入式终端
            _termBar = new Panel();
            _termBar.Dock = DockStyle.Bottom;
            _termBar.Height = UiTheme.S(32);
            _termBar.BackColor = UiTheme.TermBg;

            _lblPrompt = new Label();
            _lblPrompt.Text = "user@pcmanager ~ $";
            _lblPrompt.Font = UiTheme.FontMonoSmall;
            _lblPrompt.ForeColor = UiTheme.TermMint;
            _lblPrompt.AutoSize = true;

            _lblStatus = new Label();
            _lblStatus.Text = "ready — 按需扫描模式已就绪，点击各页面【开始扫描/分析】后才会启动检测";
            _lblStatus.Font = UiTheme.FontMonoSmall;
            _lblStatus.ForeColor = UiTheme.TermText;
            _lblStatus.AutoSize = true;

            _termBar.Controls.Add(_lblPrompt);
            _termBar.Controls.Add(_lblStatus);
            // Re-centers prompt and status text on resize. The status label starts wherever the
            // prompt label's right edge is.
            _termBar.Resize += delegate { LayoutTermBar(); };

            // 左侧侧边导航栏
            _sidebar = new Panel();
            _sidebar.Dock = DockStyle.Left;
            // Fixed sidebar width. The header divider and every nav item are sized from this value
            // once, so changing it later would not resize them.
            _sidebar.Width = UiTheme.S(236);
            _sidebar.BackColor = UiTheme.SidebarBg;
            _sidebar.Paint += delegate(object s, PaintEventArgs pe)
            {
                using (Pen slp = new Pen(UiTheme.BorderColor, 1f))
                    pe.Graphics.DrawLine(slp, _sidebar.Width - 1, 0, _sidebar.Width - 1, _sidebar.Height);
            };

            // 侧边栏顶部品牌：小鹿头像 + 品牌名 + 标语
            Panel sideHeader = new Panel();
            sideHeader.Dock = DockStyle.Top;
            sideHeader.Height = UiTheme.S(68);
            sideHeader.BackColor = UiTheme.SidebarBg;

            SymerelAvatar sideAvatar = new SymerelAvatar();
            sideAvatar.Location = new Point(UiTheme.S(16), UiTheme.S(13));

            Label lblSideName = new Label();
            lblSideName.Text = "落影电脑管家";
            lblSideName.Font = UiTheme.FontSubtitle;
            lblSideName.ForeColor = UiTheme.TextMain;
            lblSideName.AutoSize = true;
            // Name and slogan both start S(10) to the right of the avatar's right edge, so they
            // follow the avatar's size; the two rows sit at S(13) and S(35).
            lblSideName.Location = new Point(sideAvatar.Right + UiTheme.S(10), UiTheme.S(13));

            Label lblSideSlogan = new Label();
            lblSideSlogan.Text = "轻量纯净 · 官网正版";
            lblSideSlogan.Font = UiTheme.FontSmall;
            lblSideSlogan.ForeColor = UiTheme.TextMuted;
            lblSideSlogan.AutoSize = true;
            lblSideSlogan.Location = new Point(sideAvatar.Right + UiTheme.S(10), UiTheme.S(35));

            Panel headLine = new Panel();
            headLine.BackColor = UiTheme.BorderColor;
            headLine.Location = new Point(UiTheme.S(14), UiTheme.S(64));
            headLine.Size = new Size(_sidebar.Width - UiTheme.S(28), 1);

            sideHeader.Controls.Add(sideAvatar);
            sideHeader.Controls.Add(lblSideName);
            sideHeader.Controls.Add(lblSideSlogan);
            sideHeader.Controls.Add(headLine);

            // 侧边栏中部滚动导航区
            _navScrollPanel = new Panel();
            _navScrollPanel.Dock = DockStyle.Fill;
            _navScrollPanel.AutoScroll = true;
            _navScrollPanel.BackColor = UiTheme.SidebarBg;
            _navScrollPanel.Padding = new Padding(0, UiTheme.S(4), 0, UiTheme.S(4));

            // Item i is placed at navTop + i * navPitch. Items are S(48) high, so with a pitch of
            // S(52) neighbouring items are separated by S(4). The last index, 6, reaches navTop +
            // 6 * navPitch + S(48); AutoScroll shows a scrollbar once that exceeds the visible
            // height.
            int navTop = UiTheme.S(6);        // 第一锚点
            int navPitch = UiTheme.S(52);     // 每项纵向间距
            // The last argument is the page index that SwitchPage receives when the item is
            // clicked. It must match both the page order and the labels array in SwitchPage.
            _navHome = CreateNavItem("硬件概览", "配置信息 · 磁盘状态", navTop, 0);
            _navJunk = CreateNavItem("垃圾清理", "临时文件 · 浏览器缓存", navTop + navPitch, 1);
            _navApps = CreateNavItem("软件卸载", "已装程序 · 残留深清", navTop + navPitch * 2, 2);
            _navStore = CreateNavItem("软件安装", "官网直链 · 零捆绑安装", navTop + navPitch * 3, 3);
            _navRogue = CreateNavItem("流氓体检", "风险打分 · 主页劫持", navTop + navPitch * 4, 4);
            _navStartup = CreateNavItem("开机启动项", "安全禁用 · 计划任务", navTop + navPitch * 5, 5);
            _navToolbox = CreateNavItem("系统工具箱", "系统工具 · 空间分析", navTop + navPitch * 6, 6);

            _navScrollPanel.Controls.Add(_navHome);
            _navScrollPanel.Controls.Add(_navJunk);
            _navScrollPanel.Controls.Add(_navApps);
            _navScrollPanel.Controls.Add(_navStore);
            _navScrollPanel.Controls.Add(_navRogue);
            _navScrollPanel.Controls.Add(_navStartup);
            _navScrollPanel.Controls.Add(_navToolbox);

            // 侧边栏底部固定控制区（不随滚动导航而滚动，保证快捷按钮常驻屏幕底部）
            Panel sideBottom = new Panel();
            sideBottom.Dock = DockStyle.Bottom;
            // The bottom area's height is fixed. Its children are placed by absolute y offsets
            // (10, 38, 74, 112), and the last one is S(24) tall, so it ends at S(136), inside the
            // S(144).
            sideBottom.Height = UiTheme.S(144);
            sideBottom.BackColor = Color.FromArgb(234, 234, 238);
            sideBottom.Paint += delegate(object s, PaintEventArgs pe)
            {
                using (Pen slp = new Pen(UiTheme.BorderColor, 1f))
                    pe.Graphics.DrawLine(slp, 0, 0, sideBottom.Width, 0);
            };

            // Usable width is the sidebar width minus S(16) of margin on each side. Every control
            // in the bottom area starts at x = S(16).
            int sideInner = _sidebar.Width - UiTheme.S(32);
            _chkSafeMode = new CheckBox();
            _chkSafeMode.Text = "安全删除（先进回收站）";
            _chkSafeMode.Checked = true;
            _chkSafeMode.ForeColor = UiTheme.TextMain;
            _chkSafeMode.Font = UiTheme.FontSmall;
            _chkSafeMode.Location = new Point(UiTheme.S(16), UiTheme.S(10));
            _chkSafeMode.AutoSize = true;

            // The two buttons share the row with an S(8) gap. If sideInner were 205, sideHalf
            // would be (205 - 8) / 2 = 98 and the right button 205 - 98 - 8 = 99. The odd pixel
            // goes to the right button, and 98 + 8 + 99 fills exactly 205.
            int sideHalf = (sideInner - UiTheme.S(8)) / 2;
            RoundedButton sideBackup = UiTheme.CreateSmallSecondaryButton("备份与日志", 80);
            sideBackup.Width = sideHalf;
            sideBackup.Height = UiTheme.S(29);
            sideBackup.Location = new Point(UiTheme.S(16), UiTheme.S(38));
            sideBackup.Click += delegate
            {
                // Opens Explorer at the backup directory; if that fails, nothing is reported.
                try { Process.Start("explorer.exe", SafetyGuard.BackupDir); } catch { }
            };

            RoundedButton sideUpdate = UiTheme.CreateSmallSecondaryButton("检查更新", 80);
            sideUpdate.Width = sideInner - sideHalf - UiTheme.S(8);
            sideUpdate.Height = UiTheme.S(29);
            sideUpdate.ForeColor = UiTheme.AccentBlue;
            sideUpdate.Location = new Point(sideBackup.Right + UiTheme.S(8), UiTheme.S(38));
            sideUpdate.Click += BtnCheckUpdates_Click;

            // 以管理员身份重启
            _btnElevate = isAdmin
                ? UiTheme.CreateEmeraldButton("已获管理员权限", 160)
                : UiTheme.CreateSmallPrimaryButton("以管理员身份重启", 160);
            // In admin mode the button is disabled and shows the green granted style. Otherwise it
            // uses the warning colour with a darker hover shade, so the unelevated state stands
            // out.
            _btnElevate.Width = sideInner;
            _btnElevate.Height = UiTheme.S(30);
            _btnElevate.Enabled = !isAdmin;
            if (!isAdmin)
            {
                _btnElevate.NormalBackColor = UiTheme.Warning;
                _btnElevate.HoverBackColor = Color.FromArgb(172, 102, 8);
            }
            _btnElevate.Location = new Point(UiTheme.S(16), UiTheme.S(74));
            _btnElevate.Click += delegate { RestartAsAdministrator(); };

            Label lblElevateHint = new Label();
            lblElevateHint.Text = isAdmin
                ? "已具备系统目录与全局自启权限"
                : "清理系统目录/全局软件建议提权";
            lblElevateHint.ForeColor = UiTheme.TextMuted;
            // This hint uses an explicit font, not a theme font, and a fixed size of sideInner by
            // S(24), so longer text wraps inside that box instead of growing the label.
            lblElevateHint.Font = new Font("Microsoft YaHei UI", 7.8f);
            lblElevateHint.Location = new Point(UiTheme.S(16), UiTheme.S(112));
            lblElevateHint.Size = new Size(sideInner, UiTheme.S(24));

            sideBottom.Controls.Add(_chkSafeMode);
            sideBottom.Controls.Add(sideBackup);
            sideBottom.Controls.Add(sideUpdate);
            sideBottom.Controls.Add(_btnElevate);
            sideBottom.Controls.Add(lblElevateHint);

            // 填充与停靠
            _sidebar.Controls.Add(_navScrollPanel);
            _sidebar.Controls.Add(sideHeader);
            _sidebar.Controls.Add(sideBottom);

            // 主内容滚动区
            _contentHost = new Panel();
            _contentHost.Dock = DockStyle.Fill;
            _contentHost.BackColor = UiTheme.WinBg;
            // The padding insets every docked child, the pages and the progress banner included,
            // from the content area's edges.
            _contentHost.Padding = new Padding(UiTheme.S(24), UiTheme.S(14), UiTheme.S(24), UiTheme.S(14));

            // 贯穿页头的进度条
            _progressBanner = BuildProgressBanner();

            // 构建各个独立页面
            _pageHome = BuildHardwareHomePage();
            _pageJunk = BuildJunkPage();
            _pageApps = BuildAppsPage();
            _pageStore = BuildStorePage();
            _pageRogue = BuildRoguePage();
            _pageStartup = BuildStartupPage();
            _pageToolbox = BuildSystemToolboxPage();

            // Every page is added and stays in the tree; SwitchPage shows exactly one by toggling
            // Visible, so page state survives switching.
            _contentHost.Controls.Add(_pageHome);
            _contentHost.Controls.Add(_pageJunk);
            _contentHost.Controls.Add(_pageApps);
            _contentHost.Controls.Add(_pageStore);
            _contentHost.Controls.Add(_pageRogue);
            _contentHost.Controls.Add(_pageStartup);
            _contentHost.Controls.Add(_pageToolbox);
            _contentHost.Controls.Add(_progressBanner);

            // 组装：先在窗口壳体内部组装，再把壳体挂到主窗口；
            // 菜单栏直接挂 Form 并置顶
            _windowShell.Controls.Add(_contentHost);
            _windowShell.Controls.Add(_sidebar);
            _windowShell.Controls.Add(_winTitleBar);
            _windowShell.Controls.Add(_termBar);

            // The shell is not docked. LayoutWindowShell places it with explicit bounds below the
            // menu bar, while the docked menu bar takes the form's top edge.
            this.Controls.Add(_windowShell);
            this.Controls.Add(_osMenuBar);
        }

        /// <summary>顶部菜单栏内各元素排版</summary>
        private void LayoutTopMenuBar()
        {
            // Returns early if called before BuildLayout has run. The left group is chained: each
            // label starts a fixed gap after the previous label's right edge, and each is
            // vertically centered by (barH - height) / 2.
            if (_osMenuBar == null) return;
            int barH = _osMenuBar.Height;
            _lblBrandOs.Location = new Point(UiTheme.S(40), (barH - _lblBrandOs.Height) / 2);
            _lblBrandSub.Location = new Point(_lblBrandOs.Right + UiTheme.S(12), (barH - _lblBrandSub.Height) / 2);
            _lnkSite.Location = new Point(_lblBrandSub.Right + UiTheme.S(14), (barH - _lnkSite.Height) / 2);

            // 右上角：窗口标题按钮（─ □ ✕）→ 时钟 → 管理员徽章，由右向左排
            _winCaptionBtns.Location = new Point(_osMenuBar.Width - _winCaptionBtns.Width, 0);
            _lblClock.Location = new Point(_winCaptionBtns.Left - _lblClock.Width - UiTheme.S(16), (barH - _lblClock.Height) / 2);
            _lblAdminBadge.Location = new Point(_lblClock.Left - _lblAdminBadge.Width - UiTheme.S(16), (barH - _lblAdminBadge.Height) / 2);
        }

        /// <summary>窗口标题栏右侧提示文案贴右</summary>
        private void LayoutWinTitleBar()
        {
            // Like LayoutTopMenuBar, this is a no-op until the title bar exists. The hint's x is
            // computed from its own current width, so it must run after the hint's text has been
            // set.
            if (_winTitleBar == null) return;
            int barH = _winTitleBar.Height;
            _lblWinTitle.Location = new Point(UiTheme.S(18), (barH - _lblWinTitle.Height) / 2);
            _lblRightHint.Location = new Point(_winTitleBar.Width - _lblRightHint.Width - UiTheme.S(18), (barH - _lblRightHint.Height) / 2);
        }

        /// <summary>窗上浮动进度条 —— 扫描/清理/卸载/安装期间贯穿置顶，带一键停止</summary>
        private Panel BuildProgressBanner()
        {
            // Starts hidden and is docked to the top of the content host. The bottom padding
            // leaves an S(10) gap between the card and the page below it.
            Panel banner = new Panel();
            banner.Dock = DockStyle.Top;
            banner.Height = UiTheme.S(68);
            banner.BackColor = UiTheme.WinBg;      // 融入窗口背景
            banner.Padding = new Padding(0, 0, 0, UiTheme.S(10));
            banner.Visible = false;

            // 浮动卡片：雾蓝圆角 + 蓝色发丝线
            Panel card = new Panel();
            card.Dock = DockStyle.Fill;
            card.BackColor = Color.FromArgb(241, 246, 254);
            // The whole card is cleared to the window background before the rounded path is filled
            // and outlined. This makes the four corners outside the radius match the surroundings
            // instead of the card's own flat back colour.
            card.Paint += delegate(object s, PaintEventArgs pe)
            {
                Graphics g = pe.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Rectangle r = new Rectangle(0, 0, card.Width - 1, card.Height - 1);
                using (GraphicsPath path = UiTheme.CreateRoundedRect(r, UiTheme.S(10)))
                using (SolidBrush fill = new SolidBrush(Color.FromArgb(241, 246, 254)))
                using (Pen line = new Pen(Color.FromArgb(191, 214, 248), 1f))
                {
                    g.Clear(UiTheme.WinBg);
                    g.FillPath(fill, path);
                    g.DrawPath(line, path);
                }
            };

            _lblProgressTitle = new Label();
            _lblProgressTitle.Text = "正在处理...";
            _lblProgressTitle.Font = UiTheme.FontBodyBold;
            _lblProgressTitle.ForeColor = UiTheme.TextMain;
            _lblProgressTitle.BackColor = Color.Transparent;
            _lblProgressTitle.AutoSize = true;

            _lblProgressPercent = new Label();
            _lblProgressPercent.Text = "0%";
            _lblProgressPercent.Font = new Font("Consolas", 11f, FontStyle.Bold);
            _lblProgressPercent.ForeColor = UiTheme.AccentBlue;
            _lblProgressPercent.BackColor = Color.Transparent;
            _lblProgressPercent.AutoSize = true;

            _btnCancelTask = UiTheme.CreateSmallSecondaryButton("停止", 58);
            _btnCancelTask.Height = UiTheme.S(24);
            _btnCancelTask.Click += delegate
            {
                // Cancels only when a token source exists and has not been cancelled already, so
                // repeated clicks do nothing. The button is disabled and the title changed at
                // once, which shows the request while the running work stops.
                if (_activeCts != null && !_activeCts.IsCancellationRequested)
                {
                    _activeCts.Cancel();
                    _lblProgressTitle.Text = "正在停止当前操作...";
                    _btnCancelTask.Enabled = false;
                }
            };

            _progressBar = new ModernProgressBar();
            _progressBar.Height = UiTheme.S(12);

            card.Controls.Add(_lblProgressTitle);
            card.Controls.Add(_lblProgressPercent);
            card.Controls.Add(_btnCancelTask);
            card.Controls.Add(_progressBar);

            // Positions are recomputed on every resize. The percent label is anchored S(12) left
            // of the cancel button, and because the label auto-sizes, its x depends on the current
            // text width.
            card.Resize += delegate
            {
                int cardPad = UiTheme.S(14);
                _lblProgressTitle.Location = new Point(cardPad, UiTheme.S(8));
                _btnCancelTask.Location = new Point(card.Width - _btnCancelTask.Width - cardPad, UiTheme.S(6));
                _lblProgressPercent.Location = new Point(_btnCancelTask.Left - _lblProgressPercent.Width - UiTheme.S(12), UiTheme.S(8));
                // 贴住卡片底边
                _progressBar.Location = new Point(cardPad, card.Height - _progressBar.Height - UiTheme.S(10));
                // The bar never gets narrower than S(120), even when the card is smaller than that
                // plus the padding; it is then clipped rather than shrunk.
                _progressBar.Width = Math.Max(UiTheme.S(120), card.Width - cardPad * 2);
            };

            banner.Controls.Add(card);
            return banner;
        }

        /// <summary>底部终端栏状态文字垂直居中对齐</summary>
        private void LayoutTermBar()
        {
            if (_termBar == null) return;
            int barH = _termBar.Height;
            _lblPrompt.Location = new Point(UiTheme.S(14), (barH - _lblPrompt.Height) / 2);
            _lblStatus.Location = new Point(_lblPrompt.Right + UiTheme.S(8), (barH - _lblStatus.Height) / 2);
        }

        /// <summary>窗口壳体自适应重新排版大小</summary>
        private void LayoutWindowShell()
        {
            // The margin shrinks from S(12) to S(6) while _isCustomMaximized is set. The shell
            // starts below the menu bar plus that margin. If S gave the raw values, a 1000 by 700
            // client with a 36-high menu bar would give bounds (12, 48, 976, 640). A 400 by 300
            // minimum applies when the client is too small.
            if (_windowShell == null) return;
            int margin = _isCustomMaximized ? UiTheme.S(6) : UiTheme.S(12);
            int topY = _osMenuBar.Height + margin;
            _windowShell.SetBounds(margin, topY,
                Math.Max(UiTheme.S(400), ClientSize.Width - margin * 2),
                Math.Max(UiTheme.S(300), ClientSize.Height - topY - margin));
            // The shell's size has just changed, so the title bar's right-aligned hint is
            // re-placed explicitly.
            LayoutWinTitleBar();
        }

        private void UpdateClockText()
        {
            if (_lblClock == null) return;
            // Indexed by DayOfWeek, whose numeric values run from Sunday = 0 to Saturday = 6, so
            // the array must start with Sunday.
            string[] weekNames = new string[] { "周日", "周一", "周二", "周三", "周四", "周五", "周六" };
            DateTime n = DateTime.Now;
            // Shows month, day, weekday name and 24-hour time. For example, the 5th of March, a
            // Tuesday, at 14:07 gives month 3, day 5, the Tuesday entry and 14:07.
            _lblClock.Text = string.Format("{0}月{1}日 {2} {3:HH:mm}", n.Month, n.Day, weekNames[(int)n.DayOfWeek], n);
            // The clock label auto-sizes, so its width can change with the text; the right-side
            // group is re-chained from the caption buttons so the badge moves with it.
            LayoutTopMenuBar();   // 文字宽度变化后重排右上角图标/标签
        }

        /// <summary>
        /// pageIndex is a parameter, so each click handler captures its own copy and each item
        /// switches to its own page. Width is derived from _sidebar.Width, which must already be
        /// set.
        /// </summary>
        private SymerelNavItem CreateNavItem(string title, string sub, int top, int pageIndex)
        {
            SymerelNavItem item = new SymerelNavItem();
            item.TitleText = title;
            item.SubText = sub;
            item.Location = new Point(UiTheme.S(11), top);
            item.Width = _sidebar.Width - UiTheme.S(24);
            item.Height = UiTheme.S(48);
            item.Click += delegate { SwitchPage(pageIndex); };
            return item;
        }

        /// <summary>无界面截图导出模式：切换到指定页，填充示例互动内容</summary>
        public void SwitchPageForPreview(int index, bool showProgressSample)
        {
            SwitchPage(index);
            // Page 0 needs a hardware report to show anything. If none has been applied yet, one
            // is collected synchronously on the calling thread and applied before returning.
            if (index == 0 && _lastHwReport == null)
                ApplyHardwareReport(_hwEngine.Collect());
            if (showProgressSample)
            {
                // 预览导出：单独置顶盖住标题区
                _progressBanner.Visible = true;
                _progressBar.IsActive = true;
                _lblProgressTitle.Text = @"正在扫描 ...\Users\admin\AppData  |  已扫 64,820 个文件 (28.4 GB) · 9秒（大目录文件较多，请耐心等待或点右侧停止）";
                _lblProgressPercent.Text = "92%";
                _progressBar.Value = 92;
                _btnCancelTask.Enabled = true;
                // 预览时窗口先显示后才填示例数据，Dock.Top 不会重新排版，手动贴右
                _progressBanner.PerformLayout();
                if (_progressBanner.Controls.Count > 0)
                {
                    Control card = _progressBanner.Controls[0];
                    int pad = UiTheme.S(14);
                    _lblProgressPercent.Location = new Point(_btnCancelTask.Left - _lblProgressPercent.Width - UiTheme.S(12), UiTheme.S(8));
                    _progressBar.Width = Math.Max(UiTheme.S(120), card.Width - pad * 2);
                }
            }
        }

        /// <summary>
        /// Hides every page except the chosen one and then reads labels[index]. An index outside 0
        /// to 6 therefore leaves all pages hidden and throws IndexOutOfRangeException before any
        /// nav highlight changes.
        /// </summary>
        private void SwitchPage(int index)
        {
            // 页面切换
            _pageHome.Visible = (index == 0);
            _pageJunk.Visible = (index == 1);
            _pageApps.Visible = (index == 2);
            _pageStore.Visible = (index == 3);
            _pageRogue.Visible = (index == 4);
            _pageStartup.Visible = (index == 5);
            _pageToolbox.Visible = (index == 6);

            // 窗口标题
            string[] labels = new string[] { "本机硬件概览", "垃圾清理", "软件卸载管家", "软件安装（官网正版）", "流氓软件与主页劫持体检", "开机启动项管理", "系统工具箱" };
            _lblWinTitle.Text = labels[index];
            // The title label auto-sizes to its new text, and the hint's right-aligned position is
            // recomputed after it.
            LayoutWinTitleBar();   // 标题文字变化后重排右侧提示，避免压住

            // 导航项高亮
            _navHome.IsActive = (index == 0);
            _navJunk.IsActive = (index == 1);
            _navApps.IsActive = (index == 2);
            _navStore.IsActive = (index == 3);
            _navRogue.IsActive = (index == 4);
            _navStartup.IsActive = (index == 5);
            _navToolbox.IsActive = (index == 6);
        }

        /// <summary>
        /// Returns the header panel and hands back the subtitle label through summaryLabel, so the
        /// caller can later overwrite that line with its own summary text.
        /// </summary>
        private Panel CreatePageHeader(string heading, string subtitle, out Label summaryLabel)
        {
            Panel header = new Panel();
            header.Dock = DockStyle.Top;
            header.Height = UiTheme.S(80);
            header.BackColor = UiTheme.WinBg;
            header.Paint += delegate(object s, PaintEventArgs pe)
            {
                // A translucent dark line (alpha 40) drawn at Height - 2 with a 1.5 pen, so the
                // whole stroke stays inside the panel's bottom edge.
                using (Pen p = new Pen(Color.FromArgb(40, 29, 29, 31), 1.5f))
                {
                    pe.Graphics.DrawLine(p, 0, header.Height - 2, header.Width, header.Height - 2);
                }
            };

            Label lblHeading = new Label();
            lblHeading.Text = heading;
            lblHeading.Font = UiTheme.FontHero;
            lblHeading.ForeColor = UiTheme.TextMain;
            lblHeading.AutoSize = true;
            lblHeading.Location = new Point(0, UiTheme.S(2));

            summaryLabel = new Label();
            summaryLabel.Text = subtitle;
            summaryLabel.Font = UiTheme.FontBody;
            summaryLabel.ForeColor = UiTheme.TextSecondary;
            summaryLabel.AutoSize = true;
            summaryLabel.Location = new Point(UiTheme.S(2), UiTheme.S(45));

            header.Controls.Add(lblHeading);
            header.Controls.Add(summaryLabel);
            return header;
        }

        /// <summary>通用横向排列工具栏</summary>
        private FlowLayoutPanel CreateHorizontalToolbar()
        {
            // Auto-sizes to its contents and can shrink as well as grow, but never below S(44)
            // high. With WrapContents on, buttons that don't fit on one row move to a new row and
            // the docked toolbar grows taller.
            FlowLayoutPanel fl = new FlowLayoutPanel();
            fl.Dock = DockStyle.Top;
            fl.AutoSize = true;
            fl.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            fl.MinimumSize = new Size(0, UiTheme.S(44));
            fl.BackColor = UiTheme.WinBg;
            fl.FlowDirection = FlowDirection.LeftToRight;
            fl.WrapContents = true;
            fl.Padding = new Padding(0, UiTheme.S(8), 0, UiTheme.S(6));
            return fl;
        }
    }
}
