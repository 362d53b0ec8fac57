/*
 * Fills the software-install list from _storeApps, filtered by a search keyword and a category
 * box. It also handles the actions on the selected row: opening the app's site or starting a
 * Winget install through _storeEngine. GetSelectedStoreApp is shared by both actions and returns
 * null when nothing is selected. Each action then shows a prompt instead of continuing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace CleanLite
{
    public partial class MainForm
    {
        // --- 标签四：软件安装列表与操作 ---
        private void RenderStoreList()
        {
            // The Where calls are lazy. Both filters are applied only when the foreach below
            // enumerates the result.
            IEnumerable<OfficialAppItem> filtered = _storeApps;
            // A null text is treated as empty, so a blank box keeps every app.
            string kw = (_txtStoreSearch.Text ?? "").Trim();
            if (!string.IsNullOrEmpty(kw))
            {
                // The keyword matches the name, the description or the official domain.
                filtered = filtered.Where(a => (a.name != null && a.name.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0) || (a.description != null && a.description.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0) || (a.officialDomain != null && a.officialDomain.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0));
            }
            // Index 0 is 全部分类; any other entry keeps only that category.
            if (_cboStoreCategory.SelectedIndex > 0)
            {
                // Category matching is an exact, case-sensitive string equality with the selected
                // item's text.
                string cat = _cboStoreCategory.SelectedItem.ToString();
                filtered = filtered.Where(a => a.category == cat);
            }

            _lvStore.BeginUpdate();
            _lvStore.Items.Clear();
            int rowIndex = 0;
            foreach (OfficialAppItem app in filtered)
            {
                // rowIndex is incremented at the end of the loop body, so the first row is white
                // and the second is shaded.
                Color zebraColor = (rowIndex % 2 == 1) ? UiTheme.ZebraBg : Color.White;

                ListViewItem li = new ListViewItem(app.name);
                li.Tag = app;
                li.BackColor = zebraColor;
                li.UseItemStyleForSubItems = false;

                li.SubItems.Add(app.category ?? "-").BackColor = zebraColor;

                ListViewItem.ListViewSubItem statusSub = li.SubItems.Add(string.IsNullOrEmpty(app.ActionStatus) ? "未检测" : app.ActionStatus);
                // Apps not yet checked are muted, installed ones use the success colour, and
                // checked but not installed ones use the secondary colour.
                statusSub.ForeColor = !app.StatusChecked ? UiTheme.TextMuted : (app.IsInstalled ? UiTheme.Success : UiTheme.TextSecondary);
                statusSub.BackColor = zebraColor;

                ListViewItem.ListViewSubItem domainSub = li.SubItems.Add(app.officialDomain ?? "-");
                domainSub.Font = UiTheme.FontMonoSmall; domainSub.ForeColor = UiTheme.AccentBlue; domainSub.BackColor = zebraColor;

                // The ways to get the app follow the fields the catalog sets for it.
                List<string> ways = new List<string>();
                // Scraping is listed only when both the download page and the direct-URL pattern
                // are set.
                if (!string.IsNullOrEmpty(app.downloadPageUrl) && !string.IsNullOrEmpty(app.directUrlPattern)) ways.Add("抓取");
                if (!string.IsNullOrEmpty(app.directDownloadUrl)) ways.Add("直链");
                if (!string.IsNullOrEmpty(app.wingetId)) ways.Add("Winget");
                // For example, an app with a direct URL and a Winget id shows "直链/Winget". An app
                // with neither of the three shows 官网下载页.
                li.SubItems.Add(ways.Count > 0 ? string.Join("/", ways.ToArray()) : "官网下载页").BackColor = zebraColor;

                ListViewItem.ListViewSubItem descSub = li.SubItems.Add(app.description ?? "");
                descSub.ForeColor = UiTheme.TextSecondary; descSub.BackColor = zebraColor;

                _lvStore.Items.Add(li);
                rowIndex++;
            }
            _lvStore.EndUpdate();
        }

        private OfficialAppItem GetSelectedStoreApp()
        {
            if (_lvStore.SelectedItems.Count == 0) return null;
            return _lvStore.SelectedItems[0].Tag as OfficialAppItem;
        }

        private void OpenSelectedOfficialWebsite()
        {
            OfficialAppItem app = GetSelectedStoreApp();
            if (app == null)
            {
                MessageBox.Show("请先在列表中选中一款软件。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            // The download page is preferred. Without one, the site is built from the official
            // domain over https.
            string url = !string.IsNullOrEmpty(app.downloadPageUrl) ? app.downloadPageUrl : "https://" + app.officialDomain;
            try
            {
                // UseShellExecute must be true for a URL to open in the default browser rather
                // than being run as a program.
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
                SetStatus("opened official site: " + url);
            }
            catch (Exception ex)
            {
                MessageBox.Show("无法打开官方网站：" + url + "\n\n" + ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        private void WingetInstallSelectedOfficialApp()
        {
            OfficialAppItem app = GetSelectedStoreApp();
            if (app == null)
            {
                MessageBox.Show("请先在列表中选中一款要安装的软件。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            string message;
            // The engine supplies a message on both success and failure. The result only chooses
            // the dialog icon.
            bool ok = _storeEngine.LaunchOfficialWingetInstall(app, out message);
            MessageBox.Show(message, "微软 Winget 安装", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Exclamation);
        }
    }
}
