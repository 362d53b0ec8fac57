/*
 * Holds the main form's shared state and its borderless window frame. This covers one long-lived
 * engine per feature, the data lists the pages fill, the busy flag and cancellation source used by
 * long tasks, and the controls the page builders create. The constructor sets up a scaled
 * borderless window, builds the layout, shows the first page and starts a one-second clock timer;
 * the animation timer is only configured there. Because there is no system frame, dragging and
 * maximising are done by hand, with a polling timer and a saved restore rectangle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace CleanLite
{
    /// <summary>
    /// 主窗体核心：字段、构造与无边框窗口的拖动/最大化
    /// </summary>
    public partial class MainForm : Form
    {
        // ---------- 引擎 ----------
        private readonly JunkCleanerEngine _junkEngine = new JunkCleanerEngine();
        /// <summary>
        /// Each engine is created once with the form and shared by all pages. _startupEngine is
        /// also passed into software scans and residual cleanups.
        /// </summary>
        private readonly SoftwareManagerEngine _softwareEngine = new SoftwareManagerEngine();
        private readonly RogueDetectorEngine _rogueEngine = new RogueDetectorEngine();
        private readonly StartupManagerEngine _startupEngine = new StartupManagerEngine();
        private readonly SoftwareStoreEngine _storeEngine = new SoftwareStoreEngine();
        private readonly UpdateEngine _updateEngine = new UpdateEngine();
        private readonly HardwareInfoEngine _hwEngine = new HardwareInfoEngine();
        private readonly DiskSpaceEngine _diskEngine = new DiskSpaceEngine();

        // ---------- 数据 ----------
        private List<JunkScanItem> _junkItems = new List<JunkScanItem>();
        private List<InstalledApp> _allApps = new List<InstalledApp>();
        private List<StartupItem> _allStartups = new List<StartupItem>();
        private List<OfficialAppItem> _storeApps = new List<OfficialAppItem>();
        private List<ShortcutHijackItem> _hijacks = new List<ShortcutHijackItem>();
        /// <summary>
        /// These hold the latest report and disk result, and stay null until they are first
        /// assigned.
        /// </summary>
        private HardwareReport _lastHwReport;
        private DiskAnalysisResult _lastDiskResult;

        // ---------- 状态 ----------
        private CancellationTokenSource _activeCts;
        /// <summary>
        /// Every long operation returns early while this is set, so only one runs at a time.
        /// </summary>
        private bool _isBusy;
        /// <summary>
        /// Hand-rolled maximise state. _restoreBounds holds the bounds to return to and is
        /// meaningful only while this is true.
        /// </summary>
        private bool _isCustomMaximized;
        private Rectangle _restoreBounds;
        private System.Windows.Forms.Timer _animTimer;
        private System.Windows.Forms.Timer _clockTimer;

        // ---------- 窗口外壳 ----------
        private Panel _osMenuBar, _windowShell, _winTitleBar, _termBar, _sidebar, _navScrollPanel, _contentHost;
        private Label _lblBrandOs, _lblBrandSub, _lblClock, _lblAdminBadge, _lblWinTitle, _lblRightHint, _lblPrompt, _lblStatus;
        private LinkLabel _lnkSite;
        private WindowsCaptionButtons _winCaptionBtns;
        private CheckBox _chkSafeMode;
        private RoundedButton _btnElevate;
        private SymerelNavItem _navHome, _navJunk, _navApps, _navStore, _navRogue, _navStartup, _navToolbox;

        // ---------- 进度横幅 ----------
        private Panel _progressBanner;
        private Label _lblProgressTitle, _lblProgressPercent;
        private RoundedButton _btnCancelTask;
        private ModernProgressBar _progressBar;

        // ---------- 页面 ----------
        private Panel _pageHome, _pageJunk, _pageApps, _pageStore, _pageRogue, _pageStartup, _pageToolbox;

        // 硬件概览
        private Label _lblHwSummary;
        private RoundedButton _btnHwCopy, _btnHwRefresh;
        private Panel _hwScrollHost, _hwCardsGrid, _hwDrivesPanel;
        private Label _valCpuMain, _valCpuSub, _valMemMain, _valMemSub, _valGpuMain, _valGpuSub;
        private Label _valBoardMain, _valBoardSub, _valDiskMain, _valDiskSub, _valOsMain, _valOsSub;

        // 垃圾清理
        private Label _lblJunkSummary;
        private RoundedButton _btnJunkScan, _btnJunkClean;
        private DoubleBufferedListView _lvJunk;

        // 软件卸载
        private Label _lblAppSummary;
        private RoundedButton _btnAppScan, _btnAppUninstall, _btnAppResidual, _btnAppEvidence, _btnAppOpenDir;
        private TextBox _txtAppSearch;
        private ComboBox _cboAppSort;
        private DoubleBufferedListView _lvApps;

        // 软件安装
        private Label _lblStoreSummary;
        private RoundedButton _btnStoreScanStatus, _btnStoreEditCatalog, _btnStoreDownloadInstall, _btnStoreWingetInstall, _btnStoreOpenOfficial, _btnStoreOpenDownloadDir;
        private TextBox _txtStoreSearch;
        private ComboBox _cboStoreCategory;
        private DoubleBufferedListView _lvStore;

        // 流氓体检
        private Label _lblRogueSummary;
        private RoundedButton _btnRogueScan;
        private DoubleBufferedListView _lvRogueApps, _lvHijacks;

        // 开机启动项
        private Label _lblStartupSummary;
        private RoundedButton _btnStartupScan;
        private DoubleBufferedListView _lvStartup;

        // 系统工具箱 / 空间分析
        private Panel _toolboxScrollHost, _toolboxDiskTab;
        private RoundedButton _btnToolboxTabTools, _btnToolboxTabDisk, _btnTweakClassicMenu, _btnTweakFileExt;
        private ComboBox _cboDiskTarget, _cboDiskThreshold;
        private RoundedButton _btnDiskScan, _btnDiskChooseDir;
        private Label _lblDiskSummary;
        private DoubleBufferedListView _lvTopFolders, _lvLargeFiles;

        public MainForm()
        {
            Text = "落影电脑管家";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(UiTheme.S(1180), UiTheme.S(760));
            MinimumSize = new Size(UiTheme.S(980), UiTheme.S(640));
            BackColor = UiTheme.MenuBarBg;
            Font = UiTheme.FontBody;
            DoubleBuffered = true;

            BuildLayout();
            SwitchPage(0);

            Load += MainForm_Load;
            Resize += MainForm_Resize;

            _animTimer = new System.Windows.Forms.Timer();
            // The animation timer ticks every 30 ms once started, but it is not started here.
            _animTimer.Interval = 30;
            _animTimer.Tick += AnimationTimer_Tick;

            _clockTimer = new System.Windows.Forms.Timer();
            _clockTimer.Interval = 1000;
            _clockTimer.Tick += ClockTimer_Tick;
            // The clock starts, and the text is set at once so the label is filled before the
            // first one-second tick.
            _clockTimer.Start();
            UpdateClockText();
        }

        /// <summary>按住菜单栏/标题栏拖动无边框窗口：左键松开前窗口跟随鼠标</summary>
        private void StartWindowDrag()
        {
            // Dragging is ignored while maximised, so the window stays on the work area it fills.
            if (_isCustomMaximized) return;
            // The grab point and window origin are captured once, and each 15 ms tick moves the
            // window by the cursor's offset. For example, grabbing at (500,300) with the window at
            // (100,50) and moving to (520,310) places it at (120,60).
            Point grab = Cursor.Position;
            Point origin = Location;
            System.Windows.Forms.Timer follow = new System.Windows.Forms.Timer();
            follow.Interval = 15;
            follow.Tick += delegate
            {
                // Polling the button state, not mouse-up events, ends the drag even when the
                // button is released outside the form. The timer then stops and disposes itself.
                if ((Control.MouseButtons & MouseButtons.Left) == 0)
                {
                    follow.Stop();
                    follow.Dispose();
                    return;
                }
                Point now = Cursor.Position;
                Location = new Point(origin.X + now.X - grab.X, origin.Y + now.Y - grab.Y);
            };
            follow.Start();
        }

        /// <summary>最大化到屏幕工作区 / 还原</summary>
        private void ToggleMaximize()
        {
            if (!_isCustomMaximized)
            {
                // Current bounds are saved before maximising so the next call can restore them
                // exactly.
                _restoreBounds = Bounds;
                // WorkingArea of the screen holding the form leaves out the taskbar.
                Bounds = Screen.FromControl(this).WorkingArea;
                _isCustomMaximized = true;
            }
            else
            {
                Bounds = _restoreBounds;
                _isCustomMaximized = false;
            }
            // Both branches end here, so the caption glyph and the shell bars always follow the
            // new bounds.
            _winCaptionBtns.IsMaximized = _isCustomMaximized;
            _winCaptionBtns.Invalidate();
            LayoutWindowShell();
            LayoutTopMenuBar();
            LayoutTermBar();
        }
    }
}
