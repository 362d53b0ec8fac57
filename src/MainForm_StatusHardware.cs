using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Diagnostics;
using System.Linq;
using Microsoft.Win32;

namespace CleanLite
{
    // ============================================================
    // 主窗体
    // ============================================================
    public partial class MainForm : Form
    {
        private void MarkSelectedAppAsRogue(DoubleBufferedListView lv)
        {
            // Marks are keyed by display name. Apps that share a name share the mark.
            InstalledApp app = GetSelectedApp(lv);
            if (app == null)
            {
                MessageBox.Show("请先在列表中选中一款软件。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            _rogueEngine.MarkAsUserRogue(app.DisplayName);
            // Risk is recomputed right after the mark so both lists redraw with the new rating.
            app.Risk = _rogueEngine.EvaluateApp(app, null);
            RenderAppList();
            RenderRoguePageLists();
            SetStatus("已标记为本地流氓软件：" + app.DisplayName);

            DialogResult res = MessageBox.Show(
                string.Format("已将【{0}】加入你的本地流氓黑名单（保存在独立 user_rules.json 中，在线更新不会被覆盖）。\n\n是否顺便复制该软件的特征信息，反馈给落影（support.example）以便后续收录进官方规则库？", app.DisplayName),
                "标记成功",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Information);
            if (res == DialogResult.Yes)
            {
                try
                {
                    // A clipboard failure is swallowed here. The mark was already saved above, so
                    // only the copy is lost.
                    Clipboard.SetText(_rogueEngine.BuildFeedbackText(app));
                    SetStatus("已复制软件特征信息到剪贴板，可粘贴反馈给落影");
                    MessageBox.Show("软件特征信息已复制到剪贴板！你可以直接粘贴发到 support.example 或公众号留言。", "已复制", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch { }
            }
        }

        private void MarkSelectedAppAsTrusted(DoubleBufferedListView lv)
        {
            InstalledApp app = GetSelectedApp(lv);
            if (app == null)
            {
                MessageBox.Show("请先在列表中选中一款软件。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Acts as a toggle: an app already trusted is cleared back to the default rules, and
            // any other app becomes trusted.
            if (_rogueEngine.IsUserTrusted(app.DisplayName))
            {
                _rogueEngine.ClearUserMark(app.DisplayName);
                app.Risk = _rogueEngine.EvaluateApp(app, null);
                RenderAppList();
                RenderRoguePageLists();
                SetStatus("已取消该软件的本地信任标记：" + app.DisplayName);
                MessageBox.Show(string.Format("已取消【{0}】的本地信任白名单，恢复默认体检规则。", app.DisplayName), "已恢复", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                _rogueEngine.MarkAsUserTrusted(app.DisplayName);
                app.Risk = _rogueEngine.EvaluateApp(app, null);
                RenderAppList();
                RenderRoguePageLists();
                SetStatus("已加入本地信任白名单：" + app.DisplayName);
                MessageBox.Show(string.Format("已将【{0}】设为本地信任白名单，以后体检不会再标红/标黄它。", app.DisplayName), "已设为信任", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void CopySelectedAppFeedback(DoubleBufferedListView lv)
        {
            InstalledApp app = GetSelectedApp(lv);
            if (app == null)
            {
                MessageBox.Show("请先选中一款软件。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                Clipboard.SetText(_rogueEngine.BuildFeedbackText(app));
                SetStatus("已复制特征反馈：" + app.DisplayName);
                MessageBox.Show("已将该软件的体检特征信息复制到剪贴板，可直接粘贴反馈给落影！", "复制成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("复制失败：" + ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // ============================================================
        // 用记事本打开本地规则文件
        // ============================================================
        private void OpenRuleFile(string fileName)
        {
            // Resolves to BaseDir\rules\fileName. fileName must be a bare name, because a rooted
            // value replaces the base under Path.Combine.
            string rulePath = Path.Combine(Path.Combine(SafetyGuard.BaseDir, "rules"), fileName);
            if (File.Exists(rulePath))
            {
                Process.Start("notepad.exe", rulePath);
            }
            else
            {
                MessageBox.Show("未找到规则文件：" + rulePath, "提示", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        // ============================================================
        // 以管理员身份重新启动并退出当前进程
        // ============================================================
        private void RestartAsAdministrator()
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = Application.ExecutablePath;
                // Verb "runas" only takes effect through the shell, so UseShellExecute has to stay
                // true.
                psi.UseShellExecute = true;
                psi.Verb = "runas"; // 触发 UAC 标准化提权申请
                // If the user declines the UAC prompt, Process.Start throws. Application.Exit is
                // then skipped and this instance keeps running.
                Process.Start(psi);
                Application.Exit();
            }
            catch
            {
                // 用户拒绝提权时忽略
            }
        }

        // ============================================================
        // 状态设置（安全批量控制）
        // ============================================================
        private void SetBusy(bool busy, string statusText)
        {
            // LoadHardwareOverviewAsync reads this flag to refuse starting a second task.
            _isBusy = busy;

            // 进度横幅显示状态
            _progressBanner.Visible = busy;
            _progressBar.IsActive = busy;
            // Cancel is only offered when the running task has a cancellation source.
            _btnCancelTask.Enabled = busy && _activeCts != null;

            if (busy)
            {
                // 精致动画启动
                if (_animTimer != null)
                {
                    _animTimer.Start();
                }
                // The bar starts at a small nonzero value so something is visible before the first
                // progress report.
                _progressBar.Value = 4;
                _lblProgressPercent.Text = "运行中";
                if (!string.IsNullOrEmpty(statusText))
                {
                    _lblProgressTitle.Text = statusText;
                    _lblStatus.Text = statusText;
                }
                // Keeps the percent label 12 scaled pixels to the left of the cancel button.
                _lblProgressPercent.Location = new Point(_btnCancelTask.Left - _lblProgressPercent.Width - UiTheme.S(12), UiTheme.S(8));
            }
            else
            {
                if (_animTimer != null) { _animTimer.Stop(); }
                _progressBar.Value = 0;
                _lblProgressPercent.Text = "0%";
                if (!string.IsNullOrEmpty(statusText))
                {
                    _lblStatus.Text = statusText;
                }
            }

            // All scan buttons are disabled while busy so only one background task runs at a time.
            _btnJunkScan.Enabled = !busy;
            _btnDiskScan.Enabled = !busy;
            _btnAppScan.Enabled = !busy;
            _btnStoreScanStatus.Enabled = !busy;
            _btnStoreDownloadInstall.Enabled = !busy;
            _btnRogueScan.Enabled = !busy;
            _btnStartupScan.Enabled = !busy;

            Cursor = Cursors.Default;
        }

        private void SetStatus(string text)
        {
            // Calls from worker threads are queued onto the UI thread and return before the label
            // changes.
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(SetStatus), text);
                return;
            }
            _lblStatus.Text = text;
            // The banner title only mirrors the status while the banner is shown.
            if (_progressBanner.Visible)
            {
                _lblProgressTitle.Text = text;
            }
        }

        private void UpdateProgressSafe(string text, int current, int total)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string, int, int>(UpdateProgressSafe), text, current, total);
                return;
            }
            _lblStatus.Text = text;
            _lblProgressTitle.Text = text;
            // Re-evaluated on every report, so the cancel button turns off as soon as cancellation
            // has been requested.
            _btnCancelTask.Enabled = _activeCts != null && !_activeCts.IsCancellationRequested;
            if (total > 0)
            {
                // Computed in double so current * 100 cannot overflow int. For example, 3 of 8
                // gives 37.5, which truncates to 37. The clamp covers current being past total or
                // negative. When total is 0 or less, the bar and label are left as they were.
                int pct = (int)((current * 100.0) / total);
                if (pct < 0) pct = 0;
                if (pct > 100) pct = 100;
                _progressBar.Value = pct;
                _lblProgressPercent.Text = pct + "%";
                _lblProgressPercent.Location = new Point(_btnCancelTask.Left - _lblProgressPercent.Width - UiTheme.S(12), UiTheme.S(8));
            }
        }

        // ---------- 页面辅助函数 ----------

        // ============================================================
        // 硬件总览首页（普通用户大白话 + 程序员一键复制完整参数）
        // ============================================================
        private Panel BuildHardwareHomePage()
        {
            Panel pnl = new Panel();
            pnl.Dock = DockStyle.Fill;
            pnl.BackColor = UiTheme.WinBg;

            Panel header = CreatePageHeader("本机硬件配置一览", "正在自动读取本机处理器、内存、显卡、主板与硬盘实时信息...", out _lblHwSummary);

            _btnHwCopy = UiTheme.CreatePrimaryButton("一键复制配置", 122);
            _btnHwRefresh = UiTheme.CreateSecondaryButton("重新检测", 94);

            _btnHwCopy.Click += delegate
            {
                // Does nothing until a hardware report has loaded at least once.
                if (_lastHwReport == null) return;
                try
                {
                    Clipboard.SetText(_lastHwReport.ToPlainText());
                    SetStatus("已复制本机完整硬件配置到剪贴板");
                    MessageBox.Show("已将本机完整硬件配置复制到剪贴板，可直接粘贴发送！", "复制成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("复制失败：" + ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };
            _btnHwRefresh.Click += delegate { LoadHardwareOverviewAsync(false); };

            header.Controls.Add(_btnHwCopy);
            header.Controls.Add(_btnHwRefresh);
            header.Resize += delegate
            {
                // Refresh sits on the right edge, with Copy 10 scaled pixels to its left, and both
                // sit 6 pixels down.
                _btnHwRefresh.Location = new Point(header.Width - _btnHwRefresh.Width, UiTheme.S(6));
                _btnHwCopy.Location = new Point(_btnHwRefresh.Left - _btnHwCopy.Width - UiTheme.S(10), UiTheme.S(6));
            };

            _hwScrollHost = new Panel();
            _hwScrollHost.Dock = DockStyle.Fill;
            _hwScrollHost.AutoScroll = true;
            _hwScrollHost.BackColor = UiTheme.WinBg;
            _hwScrollHost.Padding = new Padding(0, UiTheme.S(10), UiTheme.S(6), UiTheme.S(10));

            _hwCardsGrid = new Panel();
            _hwCardsGrid.Location = new Point(0, UiTheme.S(10));
            _hwCardsGrid.BackColor = UiTheme.WinBg;

            Panel cardCpu = CreateHwCard("处理器 · CPU", UiTheme.AccentBlue, out _valCpuMain, out _valCpuSub);
            Panel cardMem = CreateHwCard("内存 · RAM", UiTheme.HollyGreenStart, out _valMemMain, out _valMemSub);
            Panel cardGpu = CreateHwCard("显卡 · GPU", Color.FromArgb(124, 58, 237), out _valGpuMain, out _valGpuSub);
            Panel cardBoard = CreateHwCard("主板与 BIOS", UiTheme.Warning, out _valBoardMain, out _valBoardSub);
            Panel cardDisk = CreateHwCard("物理硬盘", Color.FromArgb(13, 148, 136), out _valDiskMain, out _valDiskSub);
            Panel cardOs = CreateHwCard("操作系统与运行状态", UiTheme.HollyCoral, out _valOsMain, out _valOsSub);

            // The order sets the grid position. Index i goes to row i / 2 and column i % 2, so CPU
            // and RAM form the top row.
            Panel[] cards = new Panel[] { cardCpu, cardMem, cardGpu, cardBoard, cardDisk, cardOs };
            for (int i = 0; i < cards.Length; i++) { _hwCardsGrid.Controls.Add(cards[i]); }

            _hwDrivesPanel = new Panel();
            _hwDrivesPanel.BackColor = UiTheme.WinBg;

            _hwScrollHost.Controls.Add(_hwCardsGrid);
            _hwScrollHost.Controls.Add(_hwDrivesPanel);

            _hwScrollHost.Resize += delegate { LayoutHardwareCards(cards); };
            LayoutHardwareCards(cards);

            pnl.Controls.Add(_hwScrollHost);
            // The Fill host is added before the header. WinForms lays out docking starting from
            // the last-added control, so the host only gets the space the header leaves.
            pnl.Controls.Add(header);

            return pnl;
        }

        private Panel CreateHwCard(string title, Color accentColor, out Label mainVal, out Label subVal)
        {
            Panel card = new Panel();
            card.BackColor = UiTheme.CardBg;
            card.Padding = new Padding(UiTheme.S(16), UiTheme.S(10), UiTheme.S(12), UiTheme.S(10));

            card.Paint += delegate(object s, PaintEventArgs pe)
            {
                pe.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // Width - 1 and Height - 1 keep the 1-pixel border inside the client area.
                Rectangle rr = new Rectangle(0, 0, card.Width - 1, card.Height - 1);
                using (GraphicsPath gp = UiTheme.CreateRoundedRect(rr, UiTheme.S(10)))
                {
                    using (SolidBrush br = new SolidBrush(UiTheme.CardBg))
                    using (Pen pen = new Pen(UiTheme.BorderColor, 1f))
                    {
                        // Corners outside the rounded path are cleared to the page color so the
                        // card looks rounded.
                        pe.Graphics.Clear(UiTheme.WinBg);
                        pe.Graphics.FillPath(br, gp);
                        pe.Graphics.DrawPath(pen, gp);
                    }
                }
                // The accent stripe is 4 wide at x = 3, inset 12 at the top and the bottom.
                Rectangle side = new Rectangle(UiTheme.S(3), UiTheme.S(12), UiTheme.S(4), card.Height - UiTheme.S(24));
                using (GraphicsPath sp = UiTheme.CreateRoundedRect(side, UiTheme.S(2)))
                {
                    using (SolidBrush sb = new SolidBrush(accentColor))
                    {
                        pe.Graphics.FillPath(sb, sp);
                    }
                }
            };

            Label lblTitle = new Label();
            lblTitle.Text = title;
            lblTitle.Font = UiTheme.FontSmall;
            lblTitle.ForeColor = accentColor;
            lblTitle.BackColor = Color.Transparent;
            lblTitle.AutoSize = true;
            lblTitle.Location = new Point(UiTheme.S(16), UiTheme.S(10));

            mainVal = new Label();
            mainVal.Text = "读取中...";
            mainVal.Font = UiTheme.FontSubtitle;
            mainVal.ForeColor = UiTheme.TextMain;
            mainVal.BackColor = Color.Transparent;
            mainVal.Location = new Point(UiTheme.S(16), UiTheme.S(31));
            mainVal.AutoEllipsis = true;

            subVal = new Label();
            subVal.Text = "";
            subVal.Font = UiTheme.FontSmall;
            subVal.ForeColor = UiTheme.TextSecondary;
            subVal.BackColor = Color.Transparent;
            subVal.Location = new Point(UiTheme.S(16), UiTheme.S(55));
            subVal.AutoEllipsis = true;

            // Out parameters cannot be captured by an anonymous method, so the Resize handler
            // works through these local copies.
            Label mRef = mainVal;
            Label sRef = subVal;
            card.Resize += delegate
            {
                // 28 is the 16 left padding plus 12 right padding. A 400-wide card gives 372
                // (minimum 120). The sub label fills the space below y = 60 (minimum 24).
                int inner = Math.Max(UiTheme.S(120), card.Width - UiTheme.S(28));
                mRef.Size = new Size(inner, UiTheme.S(22));
                sRef.Size = new Size(inner, Math.Max(UiTheme.S(24), card.Height - UiTheme.S(60)));
            };

            card.Controls.Add(lblTitle);
            card.Controls.Add(mainVal);
            card.Controls.Add(subVal);
            return card;
        }

        private void LayoutHardwareCards(Panel[] cards)
        {
            if (_hwScrollHost == null || _hwCardsGrid == null) return;

            // The usable width never drops below 520, so a narrow window scrolls instead of
            // squeezing the cards. With total 820 and gap 12, each card is (820 - 12) / 2 = 404
            // wide.
            int total = Math.Max(UiTheme.S(520), _hwScrollHost.ClientSize.Width - UiTheme.S(14));
            int gap = UiTheme.S(12);
            int cols = 2;
            // Fixed for six cards in two columns. Adding a card means changing rows too.
            int rows = 3;
            int cardW = (total - gap * (cols - 1)) / cols;
            int cardH = UiTheme.S(96);

            for (int i = 0; i < cards.Length; i++)
            {
                int row = i / cols;
                int col = i % cols;
                cards[i].SetBounds(col * (cardW + gap), row * (cardH + gap), cardW, cardH);
            }

            int sumH = rows * cardH + (rows - 1) * gap;
            _hwCardsGrid.SetBounds(0, UiTheme.S(8), total, sumH);
            // Drive rows start 14 below the card grid and share its width.
            _hwDrivesPanel.Location = new Point(0, _hwCardsGrid.Bottom + UiTheme.S(14));
            _hwDrivesPanel.Width = total;

            LayoutDriveRows();
        }

        private async void LoadHardwareOverviewAsync(bool silentIfBusy)
        {
            // Auto-start callers pass true to skip quietly. The refresh button passes false so the
            // user sees why nothing happened.
            if (_isBusy)
            {
                if (!silentIfBusy)
                {
                    MessageBox.Show("后台正在执行其他任务，请稍等。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                return;
            }

            SetBusy(true, "正在读取本机硬件配置…");

            try
            {
                // DoCollectHardware runs on a pool thread. Execution resumes on the UI thread,
                // which lets ApplyHardwareReport touch controls directly.
                HardwareReport report = await Task.Run(delegate { return DoCollectHardware(); });
                ApplyHardwareReport(report);
                SetStatus("硬件配置读取完成");
            }
            catch (Exception ex)
            {
                MessageBox.Show("读取本机硬件失败：" + ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                SetStatus("硬件读取失败");
            }
            finally
            {
                // Always clears the busy state, even when reading failed.
                SetBusy(false, null);
            }
        }

        private void ApplyHardwareReport(HardwareReport r)
        {
            _lastHwReport = r;

            _lblHwSummary.Text = string.Format(
                "计算机：{0}  ·  {1}  ·  本次开机已运行 {2}",
                r.ComputerName, r.OsName, r.UptimeText);

            _valCpuMain.Text = r.CpuName;
            _valCpuSub.Text = r.CpuDetail;

            _valMemMain.Text = r.MemorySummary;
            // An empty stick list shows fallback text instead of an empty string.
            _valMemSub.Text = (r.MemorySticks.Count > 0)
                ? string.Join("  |  ", r.MemorySticks.ToArray()) : "内存条插槽详情暂不可用";

            _valGpuMain.Text = (r.GpuList.Count > 0) ? r.GpuList[0] : "暂不可用";
            // The first adapter is the main value, and any others are listed as secondary.
            _valGpuSub.Text = (r.GpuList.Count > 1)
                ? "副显卡：" + string.Join(" / ", r.GpuList.Skip(1).ToArray()) : "已检测到主显示适配器";

            _valBoardMain.Text = r.Motherboard;
            _valBoardSub.Text = "BIOS：" + r.BiosInfo;

            _valDiskMain.Text = (r.PhysicalDisks.Count > 0) ? r.PhysicalDisks[0] : "暂不可用";
            // With a single physical disk, the logical partition count is shown instead.
            _valDiskSub.Text = (r.PhysicalDisks.Count > 1)
                ? string.Join("  |  ", r.PhysicalDisks.Skip(1).ToArray())
                : string.Format("共检测到 {0} 个逻辑分区", r.LogicalDrives.Count);

            _valOsMain.Text = r.OsName;
            _valOsSub.Text = "版本：" + r.OsBuild + "  ·  运行：" + r.UptimeText;

            BuildDriveUsageWidgets(r.LogicalDrives);
        }

        private void BuildDriveUsageWidgets(List<DriveUsageInfo> drives)
        {
            // All rows are rebuilt from the new report on every load; the old ones are disposed.
            foreach (Control old in _hwDrivesPanel.Controls.Cast<Control>().ToArray()) old.Dispose();
            _hwDrivesPanel.Controls.Clear();

            Label lblDHdr = new Label();
            lblDHdr.Text = "磁盘分区实时占用（C 盘空间紧张时可点右侧按钮一键分析）";
            lblDHdr.Font = UiTheme.FontSubtitle;
            lblDHdr.ForeColor = UiTheme.TextMain;
            lblDHdr.AutoSize = true;
            lblDHdr.Location = new Point(0, 0);
            _hwDrivesPanel.Controls.Add(lblDHdr);

            // The first row sits 28 below the header, and each following row adds 52 + 8. Three
            // drives end at y = 208, which makes the panel 218 tall.
            int y = UiTheme.S(28);
            int rowH = UiTheme.S(52);
            int gap = UiTheme.S(8);

            foreach (DriveUsageInfo d in drives)
            {
                // Keeps the click handler bound to this drive rather than the loop variable.
                DriveUsageInfo driveRef = d;
                Panel row = new Panel();
                row.Tag = driveRef;
                row.BackColor = UiTheme.CardBg;
                row.Location = new Point(0, y);
                row.Size = new Size(Math.Max(UiTheme.S(480), _hwDrivesPanel.Width), rowH);

                row.Paint += delegate(object s, PaintEventArgs pe)
                {
                    pe.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    Rectangle rr = new Rectangle(0, 0, row.Width - 1, row.Height - 1);
                    using (GraphicsPath gp = UiTheme.CreateRoundedRect(rr, UiTheme.S(9)))
                    {
                        using (SolidBrush br = new SolidBrush(UiTheme.CardBg))
                        using (Pen pen = new Pen(UiTheme.BorderColor, 1f))
                        {
                            pe.Graphics.Clear(UiTheme.WinBg);
                            pe.Graphics.FillPath(br, gp);
                            pe.Graphics.DrawPath(pen, gp);
                        }
                    }
                };

                Label lblName = new Label();
                lblName.Text = string.Format("{0}  {1}", d.Name, string.IsNullOrEmpty(d.VolumeLabel) ? "本地磁盘" : d.VolumeLabel);
                lblName.Font = UiTheme.FontBodyBold;
                lblName.ForeColor = UiTheme.TextMain;
                lblName.BackColor = Color.Transparent;
                lblName.AutoSize = true;
                lblName.Location = new Point(UiTheme.S(14), UiTheme.S(7));

                Label lblStat = new Label();
                lblStat.Text = string.Format("可用 {0} / 共 {1}  (已用 {2}%)",
                    FormatHelper.FormatBytes(d.FreeBytes),
                    FormatHelper.FormatBytes(d.TotalBytes),
                    d.UsedPercent);
                lblStat.Font = UiTheme.FontMonoSmall;
                // Same thresholds as the bar: 85% or more is red, 70% or more is yellow.
                lblStat.ForeColor = (d.UsedPercent >= 85) ? UiTheme.Danger : ((d.UsedPercent >= 70) ? UiTheme.Warning : UiTheme.TextSecondary);
                lblStat.BackColor = Color.Transparent;
                lblStat.AutoSize = true;

                Panel barHost = new Panel();
                barHost.BackColor = Color.Transparent;
                barHost.Location = new Point(UiTheme.S(14), UiTheme.S(31));
                barHost.Height = UiTheme.S(10);
                int pctVal = d.UsedPercent;

                barHost.Paint += delegate(object s, PaintEventArgs pe)
                {
                    pe.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    Rectangle rr = new Rectangle(0, 0, barHost.Width - 1, barHost.Height - 1);
                    // Half the bar height, with a minimum of 2, gives pill-shaped ends.
                    int radius = Math.Max(2, rr.Height / 2);
                    using (GraphicsPath gp = UiTheme.CreateRoundedRect(rr, radius))
                    using (SolidBrush bg = new SolidBrush(Color.FromArgb(228, 232, 240)))
                    {
                        pe.Graphics.FillPath(bg, gp);
                    }

                    // Nothing is filled at 0%, or while the bar is still too narrow to draw.
                    if (pctVal > 0 && rr.Width > 4)
                    {
                        // The fill is at least as wide as the bar is tall, so the rounded ends
                        // never overlap. With a width of 300, 37% fills 111, while 1% would give 3
                        // and is raised to the height. The Min below caps it at the full width.
                        int fillW = Math.Max(rr.Height, (int)Math.Round(rr.Width * (pctVal / 100.0)));
                        Rectangle fillRect = new Rectangle(0, 0, Math.Min(rr.Width, fillW), rr.Height);
                        Color fillColor = (pctVal >= 85) ? UiTheme.Danger : ((pctVal >= 70) ? UiTheme.Warning : UiTheme.AccentBlue);
                        using (GraphicsPath fgp = UiTheme.CreateRoundedRect(fillRect, radius))
                        using (SolidBrush fb = new SolidBrush(fillColor))
                        {
                            pe.Graphics.FillPath(fb, fgp);
                        }
                    }
                };

                RoundedButton btnAnalyze = UiTheme.CreateSmallSecondaryButton("分析此盘", 82);
                btnAnalyze.Height = UiTheme.S(28);
                btnAnalyze.Click += delegate
                {
                    SwitchPage(6);
                    SwitchToolboxSubTab(1);
                    SelectDiskTarget(driveRef.Name);
                };

                row.Controls.Add(lblName);
                row.Controls.Add(lblStat);
                row.Controls.Add(barHost);
                row.Controls.Add(btnAnalyze);

                row.Resize += delegate
                {
                    btnAnalyze.Location = new Point(row.Width - btnAnalyze.Width - UiTheme.S(12), (row.Height - btnAnalyze.Height) / 2);
                    lblStat.Location = new Point(btnAnalyze.Left - lblStat.Width - UiTheme.S(16), UiTheme.S(8));
                    // The bar ends 30 pixels short of the button (14 left inset plus 16 gap), with
                    // a minimum width of 120.
                    barHost.Width = Math.Max(UiTheme.S(120), btnAnalyze.Left - UiTheme.S(30));
                };
                // The row's size was set before the Resize handler was attached, so the handler
                // has not run yet. This lays the row out once now with the same rules.
                btnAnalyze.Location = new Point(row.Width - btnAnalyze.Width - UiTheme.S(12), (row.Height - btnAnalyze.Height) / 2);
                lblStat.Location = new Point(btnAnalyze.Left - lblStat.Width - UiTheme.S(16), UiTheme.S(8));
                barHost.Width = Math.Max(UiTheme.S(120), btnAnalyze.Left - UiTheme.S(30));

                _hwDrivesPanel.Controls.Add(row);
                y += rowH + gap;
            }

            _hwDrivesPanel.Height = y + UiTheme.S(10);
        }

        private void LayoutDriveRows()
        {
            if (_hwDrivesPanel == null) return;
            foreach (Control c in _hwDrivesPanel.Controls)
            {
                // Only drive rows are resized; the header label keeps its auto size. A width
                // change raises each row's Resize, which repositions its contents.
                if (c is Panel) { c.Width = _hwDrivesPanel.Width; }
            }
        }
    }
}
