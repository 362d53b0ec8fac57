/*
 * Switches the main form to each of its seven pages in turn. For each one it checks, through
 * private fields, that exactly that page's panel is visible and that the title label shows that
 * page's title.
 */
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace CleanLite.Tests
{
    [Collection("Rules")]
    public class MainFormTests
    {
        [Fact]
        public void EachNavPageShowsItsPageAndTitle()
        {
            string[] pages = { "_pageHome", "_pageJunk", "_pageApps", "_pageStore", "_pageRogue", "_pageStartup", "_pageToolbox" };
            string[] titles = { "本机硬件概览", "垃圾清理", "软件卸载管家", "软件安装（官网正版）", "流氓软件与主页劫持体检", "开机启动项管理", "系统工具箱" };
            using (var form = new MainForm())
            {
                form.Show();
                for (int i = 0; i < pages.Length; i++)
                {
                    form.SwitchPageForPreview(i, false);
                    // Lets the form process pending messages so the switch is applied before
                    // visibility is read.
                    Application.DoEvents();
                    var visible = pages.Where(p => Field<Panel>(form, p).Visible).ToArray();
                    Assert.Equal(new[] { pages[i] }, visible);
                    Assert.Equal(titles[i], Field<Label>(form, "_lblWinTitle").Text);
                }
                form.Close();
            }
        }

        /// <summary>
        /// Reads a private instance field by name. A wrong name makes GetField return null, so the
        /// call throws.
        /// </summary>
        private static T Field<T>(MainForm form, string name)
        {
            return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }
    }
}
