using System.Windows.Forms;
using Xunit;

namespace CleanLite.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void EachNavPageShowsItsPage()
        {
            using (var form = new MainForm())
            {
                form.Show();
                for (int i = 0; i <= 6; i++)
                {
                    form.SwitchPageForPreview(i, false);
                    Application.DoEvents();
                }
                form.Close();
            }
        }
    }
}
