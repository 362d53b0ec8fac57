/*
 * Builds the system toolbox page: a header, a two-button tab strip, and two stacked Fill panels,
 * of which SwitchToolboxSubTab shows only one. The tools tab is a grid of cards that start
 * built-in Windows tools or flip two per-user Explorer settings under HKEY_CURRENT_USER. Each
 * toggle reads the current registry state, writes the inverse, logs it and relabels its card from
 * a fresh read. The disk tab's helpers fill the drive and threshold choices and render a
 * DiskAnalysisResult into two list views whose rows carry their source item in Tag. The remaining
 * helpers act on the selected row by opening Explorer or, after confirmation, moving the file to
 * the recycle bin.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CleanLite
{
    public partial class MainForm : Form
    {
        // ============================================================
        //  标签七：系统工具箱（系统工具 / 空间分析 两个子标签）
        // ============================================================

        private const string ClassicMenuClsidKey = @"Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}";
        /// <summary>
        /// Like the CLSID key above, this key is opened under HKEY_CURRENT_USER, so both toggles
        /// change settings for the current user only.
        /// </summary>
        private const string ExplorerAdvancedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";

        /// <summary>
        /// Creates the page once and stores the tab buttons, scroll host and disk panel in fields
        /// that SwitchToolboxSubTab and the other methods use later. The two toggle cards take
        /// their first caption from a registry read made while the page is built.
        /// </summary>
        private Panel BuildSystemToolboxPage()
        {
            Panel root = new Panel() { Dock = DockStyle.Fill, BackColor = UiTheme.WinBg };
            Label subtitle;
            Panel header = CreatePageHeader("系统工具箱", "一键打开 Windows 自带的常用管理工具，切换两项常用设置，或分析磁盘空间占用。", out subtitle);

            FlowLayoutPanel tabStrip = CreateHorizontalToolbar();
            _btnToolboxTabTools = UiTheme.CreateSmallSecondaryButton("系统工具", 96);
            _btnToolboxTabTools.Margin = new Padding(0, 0, UiTheme.S(8), UiTheme.S(4));
            _btnToolboxTabTools.Click += (s, e) => SwitchToolboxSubTab(0);
            _btnToolboxTabDisk = UiTheme.CreateSmallSecondaryButton("空间分析", 96);
            _btnToolboxTabDisk.Margin = new Padding(0, 0, UiTheme.S(8), UiTheme.S(4));
            _btnToolboxTabDisk.Click += (s, e) => SwitchToolboxSubTab(1);
            tabStrip.Controls.Add(_btnToolboxTabTools);
            tabStrip.Controls.Add(_btnToolboxTabDisk);

            // AutoScroll lets the card sections grow past the visible height and scroll instead of
            // being clipped.
            _toolboxScrollHost = new Panel() { Dock = DockStyle.Fill, AutoScroll = true, BackColor = UiTheme.WinBg };
            List<Control> sections = new List<Control>();
            Color teal = Color.FromArgb(13, 148, 136);
            Color violet = Color.FromArgb(124, 58, 237);
            CreateToolGridSection("Windows 自带工具", new ToolCardSpec[]
            {
                new ToolCardSpec("任务管理器", "查看进程、性能占用，结束无响应的程序", UiTheme.AccentBlue, () => LaunchSystemTool("taskmgr.exe", "")),
                new ToolCardSpec("设备管理器", "查看硬件设备状态，更新或回滚驱动", teal, () => LaunchSystemTool("mmc.exe", "devmgmt.msc")),
                new ToolCardSpec("服务", "启动、停止系统服务，修改启动类型", violet, () => LaunchSystemTool("mmc.exe", "services.msc")),
                new ToolCardSpec("注册表编辑器", "高级用户直接查看和修改注册表", UiTheme.Danger, () => LaunchSystemTool("regedit.exe", "")),
                new ToolCardSpec("系统信息", "完整的硬件资源、组件与软件环境清单", UiTheme.AccentBlue, () => LaunchSystemTool("msinfo32.exe", "")),
                new ToolCardSpec("磁盘清理", "Windows 自带的系统文件与更新缓存清理", UiTheme.Success, () => LaunchSystemTool("cleanmgr.exe", "")),
                new ToolCardSpec("系统配置", "引导选项与启动服务排查", UiTheme.Warning, () => LaunchSystemTool("msconfig.exe", ""))
            }, sections);
            CreateToolGridSection("常用系统设置（重启资源管理器或重新登录后生效）", new ToolCardSpec[]
            {
                new ToolCardSpec(ClassicMenuStateText(), "Win11 右键菜单直接显示完整旧版菜单，点击切换", violet, ToggleClassicContextMenu, true, false),
                new ToolCardSpec(FileExtStateText(), "在资源管理器中显示 .exe、.txt 等文件扩展名，点击切换", teal, ToggleFileExtensions, false, true)
            }, sections);
            foreach (Control c in sections) _toolboxScrollHost.Controls.Add(c);
            // The sections are laid out again on every resize of the host, so the grid reflows to
            // the current width. The lambda captures the same list whose controls were just added.
            _toolboxScrollHost.Resize += (s, e) => LayoutToolboxSections(sections);

            _toolboxDiskTab = BuildDiskSpaceContentPanel();

            // The Fill panels are added first so they only take the space left by the strip and header.
            root.Controls.Add(_toolboxScrollHost);
            root.Controls.Add(_toolboxDiskTab);
            root.Controls.Add(tabStrip);
            // Added last, the header is docked first and so sits above the tab strip.
            root.Controls.Add(header);
            // This call must come after both panels are assigned, because it touches both of them.
            // It opens the page on the tools tab and paints the tab colors.
            SwitchToolboxSubTab(0);
            return root;
        }

        /// <summary>0 = 系统工具，1 = 空间分析</summary>
        public void SwitchToolboxSubTab(int index)
        {
            // Any index other than 0 or 1 hides both panels and draws both tabs as inactive.
            _toolboxScrollHost.Visible = (index == 0);
            _toolboxDiskTab.Visible = (index == 1);
            RoundedButton[] tabs = { _btnToolboxTabTools, _btnToolboxTabDisk };
            for (int i = 0; i < tabs.Length; i++)
            {
                bool active = (i == index);
                RoundedButton tab = tabs[i];
                tab.NormalBackColor = active ? UiTheme.AccentBlue : Color.White;
                tab.HoverBackColor = active ? UiTheme.AccentBlueHover : Color.FromArgb(238, 242, 248);
                tab.ForeColor = active ? Color.White : UiTheme.TextMain;
                // Invalidate asks for a repaint so the new colors show at once.
                tab.Invalidate();
            }
        }

        /// <summary>
        /// Hands the file name and arguments to Process.Start, for example mmc.exe with
        /// services.msc for the services console. Any start failure becomes a warning box naming
        /// the file rather than an exception.
        /// </summary>
        private void LaunchSystemTool(string fileName, string arguments)
        {
            try
            {
                Process.Start(fileName, arguments);
            }
            catch (Exception ex)
            {
                MessageBox.Show("无法启动 " + fileName + "：" + ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // ---------- 两项系统设置 ----------

        /// <summary>InprocServer32 存在（默认值为空）时，Win11 右键直接显示经典菜单</summary>
        internal static bool IsClassicContextMenuEnabled()
        {
            // Only the existence of the InprocServer32 subkey is checked; its value is not read,
            // and a missing key yields false.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(ClassicMenuClsidKey + @"\InprocServer32")) return k != null;
        }

        internal static void SetClassicContextMenu(bool enable)
        {
            // Enabling creates the subkey, along with any missing parent keys, and writes an empty
            // string to its unnamed default value. Disabling removes the whole CLSID tree with
            // throwOnMissingSubKey set to false, so turning it off when it is already off raises
            // no error.
            if (enable)
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(ClassicMenuClsidKey + @"\InprocServer32")) k.SetValue("", "");
            }
            else
            {
                // Deleting the CLSID key brings back the new Windows 11 menu.
                Registry.CurrentUser.DeleteSubKeyTree(ClassicMenuClsidKey, false);
            }
        }

        internal static bool IsFileExtensionShown()
        {
            // A missing Advanced key also counts as hidden. Only a stored value of exactly 0
            // counts as shown, so 1 or any other number reads as hidden.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(ExplorerAdvancedKey))
            {
                // A missing value means Windows' default, which hides extensions.
                return k != null && Convert.ToInt32(k.GetValue("HideFileExt", 1)) == 0;
            }
        }

        internal static void SetFileExtensionShown(bool show)
        {
            // Writes a DWORD, 0 to show and 1 to hide, creating the Advanced key if it does not
            // exist.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(ExplorerAdvancedKey)) k.SetValue("HideFileExt", show ? 0 : 1, RegistryValueKind.DWord);
        }

        /// <summary>
        /// Captions always come from a live registry read, never from a cached flag.
        /// </summary>
        private static string ClassicMenuStateText()
        {
            return IsClassicContextMenuEnabled() ? "经典右键菜单：已开启" : "经典右键菜单：未开启";
        }

        private static string FileExtStateText()
        {
            return IsFileExtensionShown() ? "文件扩展名：已显示" : "文件扩展名：已隐藏";
        }

        private void ToggleClassicContextMenu()
        {
            try
            {
                // The state is read again here instead of being taken from the caption, so a
                // change made outside this program is still inverted correctly.
                bool enable = !IsClassicContextMenuEnabled();
                SetClassicContextMenu(enable);
                // The log entry is written only after the write succeeds; a thrown write skips it
                // and shows the warning instead.
                SafetyGuard.Log("TWEAK_CLASSIC_MENU", enable ? "on" : "off");
            }
            catch (Exception ex)
            {
                MessageBox.Show("修改右键菜单设置失败：" + ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            // This runs after the try/catch on both paths, so after a failed write the caption
            // still shows what the registry actually holds.
            _btnTweakClassicMenu.Text = ClassicMenuStateText();
            _btnTweakClassicMenu.Invalidate();
        }

        private void ToggleFileExtensions()
        {
            try
            {
                // Same read, invert, write and log sequence as the classic menu toggle, applied to
                // HideFileExt.
                bool show = !IsFileExtensionShown();
                SetFileExtensionShown(show);
                SafetyGuard.Log("TWEAK_FILE_EXT", show ? "show" : "hide");
            }
            catch (Exception ex)
            {
                MessageBox.Show("修改文件扩展名设置失败：" + ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            _btnTweakFileExt.Text = FileExtStateText();
            _btnTweakFileExt.Invalidate();
        }

        // ---------- 空间分析辅助 ----------

        private void PopulateDiskTargets()
        {
            // Lists only fixed drives that report ready, in GetDrives order; removable, network
            // and optical drives are left out.
            _cboDiskTarget.Items.Clear();
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                if (d.DriveType == DriveType.Fixed && d.IsReady) _cboDiskTarget.Items.Add(d.Name);
            }
            // With no qualifying drive, the combo stays empty and unselected.
            if (_cboDiskTarget.Items.Count > 0) _cboDiskTarget.SelectedIndex = 0;
        }

        private void SelectDiskTarget(string path)
        {
            // Reuses an exact existing entry, otherwise appends the path. Items.Add returns the
            // new index, so either way the path ends up selected; a folder not yet listed is added
            // after the drive roots.
            int idx = _cboDiskTarget.FindStringExact(path);
            if (idx < 0) idx = _cboDiskTarget.Items.Add(path);
            _cboDiskTarget.SelectedIndex = idx;
        }

        private long GetSelectedThresholdBytes()
        {
            // Same order as the combo's items: 50 MB, 100 MB, 200 MB, 500 MB, 1 GB.
            long[] megabytes = { 50, 100, 200, 500, 1024 };
            int i = _cboDiskThreshold.SelectedIndex;
            // An index outside the table, such as -1 when nothing is selected, falls back to 100
            // MB. For example, index 3 gives 500 × 1024 × 1024 = 524,288,000 bytes, and index 4
            // gives 1,073,741,824.
            return (i >= 0 && i < megabytes.Length ? megabytes[i] : 100) * 1024L * 1024L;
        }

        private void RenderDiskAnalysis(DiskAnalysisResult result)
        {
            // Both lists are rebuilt from scratch between BeginUpdate and EndUpdate, so they are
            // not redrawn once per row.
            _lvTopFolders.BeginUpdate();
            _lvTopFolders.Items.Clear();
            foreach (DiskFolderUsageItem f in result.TopFolders)
            {
                ListViewItem li = new ListViewItem(f.FullPath);
                // Tag keeps the source item, so the open, locate and recycle actions read FullPath
                // back from the selected row.
                li.Tag = f;
                // Count is read before the item is added, so the first row is white, the second
                // zebra, the third white again, and so on.
                li.BackColor = (_lvTopFolders.Items.Count % 2 == 1) ? UiTheme.ZebraBg : Color.White;
                li.SubItems.Add(FormatHelper.FormatBytes(f.SizeBytes));
                // One decimal place is shown, so 12.34 becomes 12.3%. The file count uses group
                // separators.
                li.SubItems.Add(f.Percent.ToString("0.0") + "%");
                li.SubItems.Add(f.FileCount.ToString("N0"));
                _lvTopFolders.Items.Add(li);
            }
            _lvTopFolders.EndUpdate();

            _lvLargeFiles.BeginUpdate();
            _lvLargeFiles.Items.Clear();
            foreach (DiskLargeFileItem f in result.LargeFiles)
            {
                // The first column shows only the file name; the full path goes into the last
                // column.
                ListViewItem li = new ListViewItem(Path.GetFileName(f.FullPath));
                li.Tag = f;
                li.BackColor = (_lvLargeFiles.Items.Count % 2 == 1) ? UiTheme.ZebraBg : Color.White;
                li.SubItems.Add(FormatHelper.FormatBytes(f.SizeBytes));
                li.SubItems.Add(f.LastWriteTime.ToString("yyyy-MM-dd HH:mm"));
                li.SubItems.Add(f.FullPath);
                _lvLargeFiles.Items.Add(li);
            }
            _lvLargeFiles.EndUpdate();
        }

        private void OpenSelectedTopFolder()
        {
            if (_lvTopFolders.SelectedItems.Count == 0)
            {
                MessageBox.Show("请先在排行中选中一个文件夹。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            // Only the first selected row is used.
            DiskFolderUsageItem f = (DiskFolderUsageItem)_lvTopFolders.SelectedItems[0].Tag;
            // The path is quoted so a folder with spaces reaches Explorer as one argument. Start
            // failures are ignored without a message.
            try { Process.Start("explorer.exe", "\"" + f.FullPath + "\""); } catch { }
        }

        private void LocateSelectedLargeFile()
        {
            if (_lvLargeFiles.SelectedItems.Count == 0)
            {
                MessageBox.Show("请先在大文件列表中选中一个文件。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            DiskLargeFileItem f = (DiskLargeFileItem)_lvLargeFiles.SelectedItems[0].Tag;
            // Explorer's /select, switch opens the containing folder with this file highlighted.
            try { Process.Start("explorer.exe", "/select,\"" + f.FullPath + "\""); } catch { }
        }

        private void RecycleSelectedLargeFile()
        {
            if (_lvLargeFiles.SelectedItems.Count == 0)
            {
                MessageBox.Show("请先在大文件列表中选中一个文件。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            ListViewItem li = _lvLargeFiles.SelectedItems[0];
            DiskLargeFileItem f = (DiskLargeFileItem)li.Tag;
            // Any answer other than Yes returns before the file is touched.
            if (MessageBox.Show("确定将该文件移入回收站吗？\n\n" + f.FullPath + "\n体积：" + FormatHelper.FormatBytes(f.SizeBytes), "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            string error;
            // The row is removed only when SafeDeleteFile reports success. On failure the row
            // stays and the returned error text is shown.
            if (SafetyGuard.SafeDeleteFile(f.FullPath, true, false, out error))
            {
                _lvLargeFiles.Items.Remove(li);
                SetStatus("recycled: " + f.FullPath);
            }
            else
            {
                MessageBox.Show("未能移入回收站：" + error, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
