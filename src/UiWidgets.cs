/*
 * Owner-drawn WinForms widgets that paint themselves with GDI+ using colours, fonts, sizes and
 * rounded-rectangle paths taken from UiTheme. Each control repaints through OnPaint from a few
 * private flags. Mouse handlers flip those flags and call Invalidate, so the next paint shows the
 * new state. Most controls enable user painting, double buffering, redraw on resize and
 * transparent backgrounds, which keeps their rounded shapes from flickering or leaving square
 * corners. ModernProgressBar animates only while something outside keeps calling AdvanceAnimation.
 * RogueEvidenceDialog lays out an InstalledApp's risk result as a read-only text report.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace CleanLite
{
    /// <summary>
    /// 圆角阴影按钮
    /// </summary>
    public class RoundedButton : Control
    {
        /// <summary>
        /// Setting Radius or any of the colours below does not call Invalidate, so a change shows
        /// on the next repaint, not at once.
        /// </summary>
        public int Radius { get; set; }
        public Color NormalBackColor { get; set; }
        public Color HoverBackColor { get; set; }
        public Color BorderColor { get; set; }
        /// <summary>
        /// _hover and _pressed together pick the fill colour in OnPaint; they are only changed by
        /// the mouse overrides below.
        /// </summary>
        private bool _hover;
        private bool _pressed;

        public RoundedButton()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
            Radius = UiTheme.S(9);
            NormalBackColor = UiTheme.AccentBlue;
            HoverBackColor = UiTheme.AccentBlueHover;
            BorderColor = Color.Transparent;
            ForeColor = Color.White;
            Font = UiTheme.FontBody;
            Size = new Size(UiTheme.S(110), UiTheme.S(34));
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving also clears _pressed, so dragging off a held button drops the darkened look at
        /// once.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { _hover = false; _pressed = false; Invalidate(); base.OnMouseLeave(e); }
        /// <summary>
        /// Only the left button sets the pressed state; OnMouseUp clears it for any button.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) { _pressed = true; Invalidate(); } base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { _pressed = false; Invalidate(); base.OnMouseUp(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // One pixel is taken off the width and height so the anti-aliased edge and the
            // optional 1px border stay inside the client area.
            Rectangle rect = new Rectangle(0, 0, Width - 1, Height - 1);
            // A disabled button ignores hover and uses a fixed light grey. The pressed darkening
            // below also applies only when enabled.
            Color bg = Enabled ? (_hover ? HoverBackColor : NormalBackColor) : Color.FromArgb(226, 228, 232);
            if (_pressed && Enabled)
            {
                bg = ControlPaint.Dark(bg, 0.06f);
            }

            using (GraphicsPath path = UiTheme.CreateRoundedRect(rect, Radius))
            {
                using (SolidBrush brush = new SolidBrush(bg))
                {
                    g.FillPath(brush, path);
                    // The border is drawn only for a non-transparent BorderColor, which is the
                    // default set in the constructor.
                    if (BorderColor != Color.Transparent)
                    {
                        using (Pen pen = new Pen(BorderColor, 1f))
                        {
                            g.DrawPath(pen, path);
                        }
                    }
                }
            }

            Color fg = Enabled ? ForeColor : UiTheme.TextMuted;
            // The text is centred on one line and cut with an ellipsis, so a long label never
            // wraps out of the pill.
            TextRenderer.DrawText(g, Text, Font, rect, fg, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
        }
    }

    /// <summary>
    /// 侧边栏导航选项
    /// </summary>
    public class SymerelNavItem : Control
    {
        public string TitleText { get; set; }
        public string SubText { get; set; }
        public string BadgeText { get; set; }
        public Color BadgeColor { get; set; }
        private bool _hover;
        /// <summary>
        /// _active is set from outside through IsActive, whose setter repaints at once. _hover
        /// follows the mouse.
        /// </summary>
        private bool _active;

        public bool IsActive { get { return _active; } set { _active = value; Invalidate(); } }

        public SymerelNavItem()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
            Size = new Size(UiTheme.S(212), UiTheme.S(58));
            BadgeColor = UiTheme.Danger;
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // The highlight starts one pixel down and is three pixels shorter than the control,
            // leaving a thin gap between stacked items.
            Rectangle rect = new Rectangle(0, 1, Width - 1, Height - 3);
            if (_active || _hover)
            {
                Color bg = _active ? UiTheme.SidebarActiveBg : UiTheme.SidebarHoverBg;
                using (GraphicsPath path = UiTheme.CreateRoundedRect(rect, UiTheme.S(10)))
                using (SolidBrush brush = new SolidBrush(bg))
                {
                    g.FillPath(brush, path);
                }
            }

            if (_active)
            {
                int radius = UiTheme.S(10);
                // The accent bar is inset vertically by the corner radius on both ends. With a
                // radius of 10 and a height of 58 it runs from y 10 to y 48, 38 pixels tall.
                Rectangle accentRect = new Rectangle(UiTheme.S(3), radius, UiTheme.S(4), Height - radius * 2);
                using (GraphicsPath path = UiTheme.CreateRoundedRect(accentRect, UiTheme.S(2)))
                using (SolidBrush brush = new SolidBrush(UiTheme.AccentBlue))
                {
                    g.FillPath(brush, path);
                }
            }

            int pad = UiTheme.S(15);
            int halfY = Height / 2;
            // A wider right margin is kept only when a badge is shown, so the title's ellipsis
            // stops before the badge pill.
            int rightPad = string.IsNullOrEmpty(BadgeText) ? UiTheme.S(8) : UiTheme.S(54);

            // The title fills the upper half and the subtitle the lower half. Only the title row
            // is narrowed for the badge, because the badge sits near the top.
            Rectangle titleRect = new Rectangle(pad, UiTheme.S(3), Width - pad - rightPad, halfY - UiTheme.S(1));
            TextRenderer.DrawText(g, TitleText ?? "", _active ? UiTheme.FontBodyBold : UiTheme.FontBody, titleRect, UiTheme.TextMain, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);

            Rectangle subRect = new Rectangle(pad, halfY, Width - pad - UiTheme.S(6), halfY - UiTheme.S(3));
            // The subtitle font is created and disposed on every paint rather than taken from
            // UiTheme.
            using (Font subFont = new Font("Microsoft YaHei UI", 7.8f))
            {
                TextRenderer.DrawText(g, SubText ?? "", subFont, subRect, UiTheme.TextMuted, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
            }

            if (!string.IsNullOrEmpty(BadgeText))
            {
                Size bsz = TextRenderer.MeasureText(BadgeText, UiTheme.FontMonoSmall);
                // The badge is at least S(22) wide, otherwise text width plus S(10). If those are
                // 22 and 10, a 30-pixel text gives a 40-wide pill and a 5-pixel text stays at 22.
                int bw = Math.Max(UiTheme.S(22), bsz.Width + UiTheme.S(10));
                int bh = UiTheme.S(18);
                Rectangle br = new Rectangle(Width - bw - UiTheme.S(10), UiTheme.S(10), bw, bh);
                // A corner radius of half the height rounds the badge ends fully into a pill.
                using (GraphicsPath path = UiTheme.CreateRoundedRect(br, bh / 2))
                using (SolidBrush brush = new SolidBrush(BadgeColor))
                {
                    g.FillPath(brush, path);
                }
                TextRenderer.DrawText(g, BadgeText, UiTheme.FontMonoSmall, br, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
            }
        }
    }

    /// <summary>
    /// 头像图标
    /// </summary>
    public class SymerelAvatar : Control
    {
        public string Monogram { get; set; }
        public SymerelAvatar()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
            Size = new Size(UiTheme.S(40), UiTheme.S(40));
            Monogram = "落";
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The circle is inset by one pixel and shrunk by three so its anti-aliased rim is not
            // clipped at the control edges.
            Rectangle rect = new Rectangle(1, 1, Width - 3, Height - 3);

            // The gradient runs at 145 degrees across the circle, and the monogram is drawn
            // centred on top of it.
            using (LinearGradientBrush brush = new LinearGradientBrush(rect, UiTheme.HollyGreenStart, UiTheme.HollyGreenEnd, 145f))
            {
                g.FillEllipse(brush, rect);
            }

            using (Font f = new Font("Microsoft YaHei UI", 12.5f, FontStyle.Bold))
            {
                TextRenderer.DrawText(g, Monogram, f, rect, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
            }
        }
    }

    /// <summary>
    /// Windows 风窗口控制按钮
    /// </summary>
    public class WindowsCaptionButtons : Control
    {
        /// <summary>
        /// IsMaximized only chooses which glyph the middle button draws; setting it does not
        /// repaint.
        /// </summary>
        public bool IsMaximized { get; set; }
        public event EventHandler MinimizeClicked;
        public event EventHandler MaximizeClicked;
        public event EventHandler CloseClicked;

        /// <summary>
        /// Index of the hovered button: 0 minimize, 1 maximize/restore, 2 close, or -1 for none.
        /// Clicks are routed by this value.
        /// </summary>
        private int _hoverIdx = -1;
        public WindowsCaptionButtons()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
            Size = new Size(UiTheme.S(138), UiTheme.S(36));
            Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Splits the width into three equal columns and gives any remainder to the last one. At
        /// width 140, bw is 46, so the columns are 46, 46 and 48 pixels wide.
        /// </summary>
        private Rectangle GetBtnRect(int idx)
        {
            int bw = Width / 3;
            int x = idx * bw;
            int width = (idx == 2) ? Width - x : bw;
            return new Rectangle(x, 0, width, Height);
        }

        /// <summary>
        /// The hover index comes from hit-testing the pointer against all three columns. The
        /// control repaints only when the index changes, not on every move.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            int newHover = -1;
            for (int i = 0; i < 3; i++)
            {
                if (GetBtnRect(i).Contains(e.Location)) { newHover = i; break; }
            }
            if (newHover != _hoverIdx) { _hoverIdx = newHover; Invalidate(); }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e) { _hoverIdx = -1; Invalidate(); base.OnMouseLeave(e); }

        /// <summary>
        /// The click goes to the button under the last mouse move, not to a fresh hit test of
        /// e.Location. Each event fires only if it has a handler.
        /// </summary>
        protected override void OnMouseClick(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                if (_hoverIdx == 0 && MinimizeClicked != null) MinimizeClicked(this, EventArgs.Empty);
                else if (_hoverIdx == 1 && MaximizeClicked != null) MaximizeClicked(this, EventArgs.Empty);
                else if (_hoverIdx == 2 && CloseClicked != null) CloseClicked(this, EventArgs.Empty);
            }
            base.OnMouseClick(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            for (int i = 0; i < 3; i++)
            {
                Rectangle r = GetBtnRect(i);
                bool isHover = (_hoverIdx == i);
                if (isHover)
                {
                    // Close hovers in red with a white glyph; the other two hover in a light
                    // neutral tone.
                    Color bgHover = (i == 2) ? Color.FromArgb(232, 17, 35) : Color.FromArgb(228, 221, 204);
                    using (SolidBrush brush = new SolidBrush(bgHover)) { g.FillRectangle(brush, r); }
                }

                Color iconColor = (isHover && i == 2) ? Color.White : UiTheme.PaperInk;
                int cx = r.X + r.Width / 2;
                int cy = r.Y + r.Height / 2;
                int d = UiTheme.S(5);

                // The pen is never thinner than 1.2 and grows with UiTheme.DpiScale above that.
                using (Pen p = new Pen(iconColor, Math.Max(1.2f, UiTheme.DpiScale)))
                {
                    if (i == 0)
                    {
                        g.DrawLine(p, cx - d, cy, cx + d, cy);
                    }
                    else if (i == 1)
                    {
                        if (!IsMaximized)
                        {
                            // Anti-aliasing is switched off for the square and back on afterwards,
                            // so the box edges stay crisp and later glyphs still draw smoothly.
                            g.SmoothingMode = SmoothingMode.None;
                            g.DrawRectangle(p, cx - d, cy - d, d * 2, d * 2);
                            g.SmoothingMode = SmoothingMode.AntiAlias;
                        }
                        else
                        {
                            // The restore glyph is a front square of side 2d minus smallD, shifted
                            // down by smallD. The two lines after it trace the top and right edges
                            // of a second square behind it.
                            g.SmoothingMode = SmoothingMode.None;
                            int smallD = UiTheme.S(2);
                            int side = d * 2 - smallD;
                            g.DrawRectangle(p, cx - d, cy - d + smallD, side, side);
                            g.DrawLine(p, cx - d + smallD, cy - d, cx + d, cy - d);
                            g.DrawLine(p, cx + d, cy - d, cx + d, cy + d - smallD);
                            g.SmoothingMode = SmoothingMode.AntiAlias;
                        }
                    }
                    else
                    {
                        // The close glyph is two diagonals across the same 2d by 2d box used by
                        // the other glyphs.
                        g.DrawLine(p, cx - d, cy - d, cx + d, cy + d);
                        g.DrawLine(p, cx + d, cy - d, cx - d, cy + d);
                    }
                }
            }
        }
    }

    /// <summary>
    /// 膨胀式发光进度条
    /// </summary>
    public class ModernProgressBar : Control
    {
        private int _value;
        /// <summary>
        /// Left edge of the moving highlight in pixels. It can be negative and can run past Width;
        /// the fill path clips it in OnPaint.
        /// </summary>
        private int _shimmerOffset;
        private bool _isActive;

        public int Value
        {
            get { return _value; }
            set
            {
                // Values are clamped to 0–100, so 150 is stored as 100 and -5 as 0. The control
                // repaints only when the clamped value actually changes.
                int v = Math.Max(0, Math.Min(100, value));
                if (v != _value) { _value = v; Invalidate(); }
            }
        }

        public bool IsActive
        {
            get { return _isActive; }
            set
            {
                _isActive = value;
                Invalidate();
            }
        }

        /// <summary>
        /// Moves the highlight one step per call. Something outside, such as a timer, must keep
        /// calling it. It does nothing while inactive or hidden.
        /// </summary>
        public void AdvanceAnimation()
        {
            if (!_isActive || !Visible) return;
            _shimmerOffset += UiTheme.S(18);
            // Once the highlight has moved S(160) past the right edge, it restarts S(120) to the
            // left of the bar so it enters again from off-screen.
            if (_shimmerOffset > Width + UiTheme.S(160))
            {
                _shimmerOffset = -UiTheme.S(120);
            }
            Invalidate();
        }

        public ModernProgressBar()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
            Height = UiTheme.S(12);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle fullRect = new Rectangle(0, 0, Width - 1, Height - 1);
            // The corner radius is half the track height, but at least 2, which rounds the ends
            // into a capsule.
            int r = Math.Max(2, fullRect.Height / 2);

            using (GraphicsPath bgPath = UiTheme.CreateRoundedRect(fullRect, r))
            using (SolidBrush bgBrush = new SolidBrush(Color.FromArgb(224, 232, 245)))
            {
                g.FillPath(bgBrush, bgPath);
            }

            // Nothing is filled at 0 or when the track is too narrow to hold a rounded fill.
            if (_value > 0 && fullRect.Width > 4)
            {
                // The fill is never narrower than the track height, so its rounded ends stay
                // intact. With a 300-wide, 11-high track, 1% gives 3, which is raised to 11. The
                // next line caps the fill at the full width.
                int fillW = Math.Max(fullRect.Height, (int)Math.Round(fullRect.Width * (_value / 100.0)));
                fillW = Math.Min(fullRect.Width, fillW);
                Rectangle fillRect = new Rectangle(0, 0, fillW, fullRect.Height);

                using (GraphicsPath fillPath = UiTheme.CreateRoundedRect(fillRect, r))
                using (LinearGradientBrush fillBrush = new LinearGradientBrush(fillRect, UiTheme.AccentBlue, UiTheme.HollyGreenStart, 0f))
                {
                    g.FillPath(fillBrush, fillPath);
                    // The shimmer shows only while active and once the fill is wider than S(24).
                    // Clipping to the fill path keeps the highlight inside the filled part.
                    if (_isActive && fillW > UiTheme.S(24))
                    {
                        g.SetClip(fillPath);
                        int glowW = UiTheme.S(90);
                        Rectangle glowRect = new Rectangle(_shimmerOffset, 0, glowW, fullRect.Height);
                        // The constructor's two transparent end colours are replaced by
                        // InterpolationColors: transparent, 115-alpha white at the centre,
                        // transparent, giving a soft band.
                        using (LinearGradientBrush lg = new LinearGradientBrush(glowRect, Color.FromArgb(0, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 0f))
                        {
                            ColorBlend cb = new ColorBlend();
                            cb.Colors = new Color[] { Color.FromArgb(0, 255, 255, 255), Color.FromArgb(115, 255, 255, 255), Color.FromArgb(0, 255, 255, 255) };
                            cb.Positions = new float[] { 0f, 0.5f, 1f };
                            lg.InterpolationColors = cb;
                            g.FillRectangle(lg, glowRect);
                        }
                        // The clip is reset so later drawing on this Graphics is not limited to
                        // the fill shape.
                        g.ResetClip();
                    }
                }
            }
        }
    }

    /// <summary>
    /// 防止双缓冲闪烁的 ListView
    /// </summary>
    public class DoubleBufferedListView : ListView
    {
        public DoubleBufferedListView()
        {
            // DoubleBuffered is protected on Control, so a subclass is needed to turn it on for a
            // ListView.
            DoubleBuffered = true;
            FullRowSelect = true;
            HideSelection = false;
            GridLines = false;
            View = View.Details;
            BorderStyle = BorderStyle.FixedSingle;
            BackColor = Color.White;
            ForeColor = UiTheme.TextMain;
            Font = UiTheme.FontBody;
        }
    }

    /// <summary>
    /// 软件卸载流氓特征体检证据详情弹窗
    /// </summary>
    public class RogueEvidenceDialog : Form
    {
        /// <summary>
        /// app and app.Risk must be non-null, because their members are read directly while the
        /// dialog is built.
        /// </summary>
        public RogueEvidenceDialog(InstalledApp app)
        {
            Text = "流氓特征体检详情 — " + app.DisplayName;
            ClientSize = new Size(UiTheme.S(660), UiTheme.S(460));
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = UiTheme.PaperMid;
            Font = UiTheme.FontBody;

            int pad = UiTheme.S(14);
            Panel card = new Panel();
            card.Location = new Point(pad, pad);
            card.Size = new Size(ClientSize.Width - pad * 2, ClientSize.Height - pad * 2);
            card.BackColor = Color.White;
            // The white card has no border style of its own, so a 1px outline is painted inside
            // its bounds on each Paint.
            card.Paint += delegate(object s, PaintEventArgs pe)
            {
                using (Pen p = new Pen(UiTheme.PaperLine, 1f))
                {
                    pe.Graphics.DrawRectangle(p, 0, 0, card.Width - 1, card.Height - 1);
                }
            };

            Panel header = new Panel();
            // The header is docked to the top of the card, so its height, set explicitly here,
            // decides where the text box begins.
            header.Dock = DockStyle.Top;
            header.Height = UiTheme.S(80);
            header.BackColor = UiTheme.WinTitleBar;

            Label lblName = new Label();
            lblName.Text = app.DisplayName + "  (" + app.DisplayVersion + ")";
            lblName.Font = UiTheme.FontTitle;
            lblName.ForeColor = UiTheme.TextMain;
            lblName.AutoSize = true;
            lblName.Location = new Point(UiTheme.S(18), UiTheme.S(12));

            Label lblRisk = new Label();
            // An empty publisher is shown with a placeholder. The line is coloured by
            // UiTheme.RiskColor for the risk level.
            lblRisk.Text = string.Format("体检结论：{0}  ·  风险评分：{1} / 100  ·  发布商：{2}",
                app.Risk.LevelLabel, app.Risk.Score, string.IsNullOrEmpty(app.Publisher) ? "未知" : app.Publisher);
            lblRisk.Font = UiTheme.FontBody;
            lblRisk.ForeColor = UiTheme.RiskColor(app.Risk.Level);
            lblRisk.AutoSize = true;
            lblRisk.Location = new Point(UiTheme.S(18), UiTheme.S(46));

            header.Controls.Add(lblName);
            header.Controls.Add(lblRisk);

            RoundedButton btnClose = UiTheme.CreatePrimaryButton("我知道了", 104);
            // The close button is placed in the card's bottom-right corner. This position must be
            // known before sizing the text box, which fills the space above it.
            btnClose.Location = new Point(card.Width - btnClose.Width - UiTheme.S(18), card.Height - btnClose.Height - UiTheme.S(14));
            btnClose.Click += delegate { Close(); };

            TextBox txt = new TextBox();
            txt.Multiline = true;
            txt.ReadOnly = true;
            txt.ScrollBars = ScrollBars.Vertical;
            txt.BackColor = UiTheme.CardBg;
            txt.ForeColor = UiTheme.TextMain;
            txt.BorderStyle = BorderStyle.FixedSingle;
            txt.Font = UiTheme.FontBody;
            txt.Location = new Point(UiTheme.S(18), header.Height + UiTheme.S(14));
            // The text box height runs from S(14) below the header to S(12) above the button,
            // since S(26) minus the S(14) top offset leaves S(12).
            txt.Size = new Size(card.Width - UiTheme.S(36), btnClose.Top - header.Height - UiTheme.S(26));

            List<string> lines = new List<string>();
            lines.Add("【判定依据与体检证据】");
            // Evidence entries are numbered from 1 in list order. With an empty list the section
            // shows only its heading.
            for (int i = 0; i < app.Risk.Evidences.Count; i++)
            {
                lines.Add(string.Format("  {0}. {1}", i + 1, app.Risk.Evidences[i]));
            }
            lines.Add("");
            lines.Add("【程序基本信息】");
            // The signature line shows a placeholder when there is no signer. Otherwise it shows
            // the signer and whether the signature checked as valid.
            lines.Add("  • 数字签名：" + (string.IsNullOrEmpty(app.Risk.SignerName) ? "无数字签名" : app.Risk.SignerName + (app.Risk.SignatureValid ? " (有效)" : " (校验未通过)")));
            lines.Add("  • 安装目录：" + (string.IsNullOrEmpty(app.InstallLocation) ? "未记录" : app.InstallLocation));
            lines.Add("  • 主程序路径：" + (string.IsNullOrEmpty(app.MainExecutablePath) ? "未定位" : app.MainExecutablePath));
            lines.Add("  • 卸载命令：" + (string.IsNullOrEmpty(app.UninstallString) ? "缺失" : app.UninstallString));
            lines.Add("  • 注册表位置：" + app.RegistryHive + "\\" + app.RegistrySubKey);

            txt.Text = string.Join(Environment.NewLine, lines.ToArray());
            // The caret is put at the start with nothing selected, so the report opens scrolled to
            // the top.
            txt.SelectionStart = 0; txt.SelectionLength = 0;

            // Adding the header first gives it the top dock slot. The text box and button use
            // fixed coordinates worked out from its height.
            card.Controls.Add(header);
            card.Controls.Add(txt);
            card.Controls.Add(btnClose);
            Controls.Add(card);
        }
    }
}
