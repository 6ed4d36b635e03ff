/*
 * These tests check how the window finds and judges a game folder, and that it survives being
 * closed mid-work. One test plants a MuiCache value named after a game.exe path under the current
 * user's registry and expects the search on opening to fill in that folder. Another types folders
 * into the path box and reads the status colour and update button state for each. The crash test
 * drives the window from a separate Mono script process, because the test host would ignore
 * pool-thread exceptions, and it requires exit code 0.
 */
using System.Diagnostics;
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
            // The value name is the full executable path followed by ".FriendlyAppName", so the
            // folder can be recovered from the name alone.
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
                    // Passing false means no exception is thrown if the value is already gone.
                    key.DeleteValue(valueName, false);
                }
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void TypingAFolderChecksIt()
        {
            // The check accepts two layouts: so2game.exe with data/settings.pak, and game.exe with
            // data/serverlist.pak.
            string so2game = Ui.NewFolder("so2game.exe", "data/settings.pak");
            string game = Ui.NewFolder("game.exe", "data/serverlist.pak");
            string noData = Ui.NewFolder("game.exe");
            MainForm form = Ui.Open();
            TextBox txtPath = Ui.Get<TextBox>(form, "txtPath");
            Label lblStatus = Ui.Get<Label>(form, "lblStatus");
            Button btnUpdate = Ui.Get<Button>(form, "btnUpdate");

            // A path that does not exist gives red status and disables the update button.
            txtPath.Text = Path.Combine(game, "missing");
            Assert.Equal(Color.DarkRed, lblStatus.ForeColor);
            Assert.False(btnUpdate.Enabled);

            txtPath.Text = so2game;
            Assert.Equal(Color.DarkGreen, lblStatus.ForeColor);
            Assert.True(btnUpdate.Enabled);

            // Going through a missing path first makes the next assignment a real text change and
            // clears the earlier green state. Otherwise a stale result could pass the check.
            txtPath.Text = Path.Combine(game, "missing");
            txtPath.Text = game;
            Assert.Equal(Color.DarkGreen, lblStatus.ForeColor);
            Assert.True(btnUpdate.Enabled);

            txtPath.Text = Path.Combine(game, "missing");
            txtPath.Text = noData;
            // game.exe without a data folder is shown in orange, yet updating is still allowed.
            Assert.Equal(Color.DarkOrange, lblStatus.ForeColor);
            Assert.True(btnUpdate.Enabled);

            form.Close();
            foreach (string dir in new[] { so2game, game, noData })
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void ClosingTheWindowWhileWorkRunsLeavesNoCrash()
        {
            // The test host ignores exceptions on pool threads, so the window is driven from a
            // plain Mono process, which such an exception ends with exit code 255.
            string dir = Ui.NewFolder();
            // The script sits beside the folder rather than inside it, so deleting the folder does
            // not remove the script.
            string script = dir + ".csx";
            File.WriteAllText(script, string.Join("\n",
                "LoadAssembly(\"System.Windows.Forms\");",
                "var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;",
                "var t = System.Reflection.Assembly.LoadFrom(@\"" + typeof(MainForm).Assembly.Location + "\").GetType(\"Jx2UpdaterPatcher.MainForm\");",
                "var form = (System.Windows.Forms.Form)Activator.CreateInstance(t);",
                "form.Show();",
                "form.Close();",
                // The search on opening and an update both end after the window is closed.
                "t.GetMethod(\"MainForm_Load\", flags).Invoke(form, new object[] { form, EventArgs.Empty });",
                "((System.Windows.Forms.TextBox)t.GetField(\"txtPath\", flags).GetValue(form)).Text = @\"" + dir + "\";",
                "t.GetMethod(\"BtnUpdate_Click\", flags).Invoke(form, new object[] { form, EventArgs.Empty });",
                "System.Threading.Thread.Sleep(3000);"));
            // csharp is Mono's C# shell. With UseShellExecute off it is started directly, and its
            // exit code can be read.
            Process tool = Process.Start(new ProcessStartInfo("csharp", script) { UseShellExecute = false });
            Assert.True(tool.WaitForExit(30000));
            // Exit code 0 shows that no pool-thread exception ended the process after the window
            // had closed.
            Assert.Equal(0, tool.ExitCode);
            File.Delete(script);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void CloseButtonClosesTheWindow()
        {
            MainForm form = Ui.Open();
            Ui.Get<Button>(form, "btnClose").PerformClick();
            // Closing a shown, non-modal form disposes it, so IsDisposed confirms the button
            // closed the window.
            Assert.True(form.IsDisposed);
        }
    }
}
