/*
 * Shows a modal confirmation form listing an app's leftover files, registry keys or scheduled
 * tasks, with each row's checkbox starting from the item's Selected flag. When the clean button is
 * pressed, every row's checked state is written back into the same ResidualItem objects the caller
 * passed in, and the dialog closes with OK. The skip button closes with Cancel and leaves the
 * items unchanged. The caller reads the force option through ForceUnlockAndReboot.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace CleanLite
{
    public class ResidualCleanupDialog : Form
    {
        /// <summary>
        /// Holds the caller's own list rather than a copy, so the Selected values written back here
        /// are visible to the caller.
        /// </summary>
        private List<ResidualItem> _items;
        private DoubleBufferedListView _listView;
        private CheckBox _chkForce;

        /// <summary>
        /// Reads the checkbox itself rather than a saved value.
        /// </summary>
        public bool ForceUnlockAndReboot { get { return _chkForce.Checked; } }

        public ResidualCleanupDialog(InstalledApp app, List<ResidualItem> items)
        {
            _items = items;

            Text = "卸载残留深度清理确认 — " + app.DisplayName;
            ClientSize = new Size(UiTheme.S(780), UiTheme.S(500));
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = UiTheme.PaperMid;
            Font = UiTheme.FontBody;

            int margin = UiTheme.S(14);

            // The card is sized from ClientSize, so ClientSize must be set before this point; the
            // card fills the client area minus one margin on each side.
            Panel card = new Panel
            {
                Location = new Point(margin, margin),
                Size = new Size(ClientSize.Width - margin * 2, ClientSize.Height - margin * 2),
                BackColor = Color.White
            };
            card.Paint += (s, pe) =>
            {
                // Drawing to Width-1 and Height-1 keeps the right and bottom edges of the 1px
                // border inside the panel.
                using (Pen pen = new Pen(UiTheme.PaperLine, 1f))
                {
                    pe.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
                }
            };

            Label lbl = new Label
            {
                Text = string.Format("共发现 {0} 项可能残留的文件、注册表或后台计划任务。请核对勾选后再清理（删除注册表前会自动备份）：", items.Count),
                Location = new Point(UiTheme.S(18), UiTheme.S(14)),
                Size = new Size(card.Width - UiTheme.S(36), UiTheme.S(36)),
                ForeColor = UiTheme.TextMain
            };

            RoundedButton btnClean = UiTheme.CreateDangerButton("立即清理勾选残留", 148);
            RoundedButton btnSkip = UiTheme.CreateSecondaryButton("跳过不清理", 104);

            // The clean button is anchored to the card's bottom-right corner; the skip button sits
            // 10 scaled units to its left and shares its Top.
            btnClean.Location = new Point(card.Width - btnClean.Width - UiTheme.S(18), card.Height - btnClean.Height - UiTheme.S(14));
            btnSkip.Location = new Point(btnClean.Left - btnSkip.Width - UiTheme.S(10), btnClean.Top);

            // The list view's height is derived from this checkbox's Top, so the checkbox must be
            // created first.
            _chkForce = new CheckBox
            {
                Text = "强力模式：若文件被占用，尝试结束占用进程或加入【下次重启自动删除】",
                Location = new Point(UiTheme.S(18), btnClean.Top - UiTheme.S(28)),
                AutoSize = true,
                ForeColor = UiTheme.Warning
            };

            _listView = new DoubleBufferedListView
            {
                CheckBoxes = true,
                Location = new Point(UiTheme.S(18), UiTheme.S(54)),
                Size = new Size(card.Width - UiTheme.S(36), _chkForce.Top - UiTheme.S(64))
            };
            _listView.Columns.Add("类型", UiTheme.S(112));
            _listView.Columns.Add("残留路径 / 注册表键", UiTheme.S(360));
            _listView.Columns.Add("体积", UiTheme.S(84));
            _listView.Columns.Add("说明", UiTheme.S(150));

            int row = 0;
            foreach (var it in _items)
            {
                var li = new ListViewItem(it.KindText);
                li.Checked = it.Selected;
                li.Tag = it;
                // Alternate rows are shaded: row 0 is white, row 1 uses ZebraBg, row 2 is white
                // again.
                li.BackColor = (row % 2 == 1) ? UiTheme.ZebraBg : Color.White;
                li.SubItems.Add(it.PathOrKey);
                // A size of zero or less is shown as "-" instead of a formatted byte count.
                li.SubItems.Add(it.SizeBytes > 0 ? FormatHelper.FormatBytes(it.SizeBytes) : "-");
                li.SubItems.Add(it.Detail);
                _listView.Items.Add(li);
                row++;
            }

            btnSkip.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            btnClean.Click += (s, e) => {
                // Each row's Tag links it back to its item; rows whose Tag is not a ResidualItem
                // are skipped.
                foreach (ListViewItem li in _listView.Items)
                {
                    var it = li.Tag as ResidualItem;
                    if (it != null) it.Selected = li.Checked;
                }
                DialogResult = DialogResult.OK;
                Close();
            };

            card.Controls.Add(lbl);
            card.Controls.Add(_listView);
            card.Controls.Add(_chkForce);
            card.Controls.Add(btnSkip);
            card.Controls.Add(btnClean);

            Controls.Add(card);
        }
    }
}
