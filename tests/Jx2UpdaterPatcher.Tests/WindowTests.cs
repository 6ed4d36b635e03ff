using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Jx2UpdaterPatcher.Tests
{
    public class WindowTests
    {
        private const string MuiCache = @"Software\Classes\Local Settings\Software\Microsoft\Windows\Shell\MuiCache";

        [Fact]
        public void OpeningFindsTheGameFolderNamedInMuiCache()
        {
            string dir = Ui.NewFolder("game.exe", "data/serverlist.pak");
            string valueName = Path.Combine(dir, "game.exe") + ".FriendlyAppName";
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(MuiCache))
            {
                key.SetValue(valueName, "game");
            }
            try
            {
                MainForm form = Ui.Open();
                Assert.Equal(dir, Ui.Get<TextBox>(form, "txtPath").Text);
                Assert.Equal(Color.DarkGreen, Ui.Get<Label>(form, "lblStatus").ForeColor);
                Assert.True(Ui.Get<Button>(form, "btnUpdate").Enabled);
                form.Close();
            }
            finally
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(MuiCache, true))
                {
                    key.DeleteValue(valueName, false);
                }
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void TypingAFolderChecksIt()
        {
            string so2game = Ui.NewFolder("so2game.exe", "data/settings.pak");
            string game = Ui.NewFolder("game.exe", "data/serverlist.pak");
            string noData = Ui.NewFolder("game.exe");
            MainForm form = Ui.Open();
            TextBox txtPath = Ui.Get<TextBox>(form, "txtPath");
            Label lblStatus = Ui.Get<Label>(form, "lblStatus");
            Button btnUpdate = Ui.Get<Button>(form, "btnUpdate");

            txtPath.Text = Path.Combine(game, "missing");
            Assert.Equal(Color.DarkRed, lblStatus.ForeColor);
            Assert.False(btnUpdate.Enabled);

            txtPath.Text = so2game;
            Assert.Equal(Color.DarkGreen, lblStatus.ForeColor);
            Assert.True(btnUpdate.Enabled);

            txtPath.Text = Path.Combine(game, "missing");
            txtPath.Text = game;
            Assert.Equal(Color.DarkGreen, lblStatus.ForeColor);
            Assert.True(btnUpdate.Enabled);

            txtPath.Text = Path.Combine(game, "missing");
            txtPath.Text = noData;
            Assert.Equal(Color.DarkOrange, lblStatus.ForeColor);
            Assert.True(btnUpdate.Enabled);

            form.Close();
            foreach (string dir in new[] { so2game, game, noData })
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void CloseButtonClosesTheWindow()
        {
            MainForm form = Ui.Open();
            Ui.Get<Button>(form, "btnClose").PerformClick();
            Assert.True(form.IsDisposed);
        }
    }
}
