/*
 * These tests run the update end to end through the real window. A temporary game folder goes into
 * the path box, the update button is clicked, and the files left behind are checked once the
 * window has closed. The copied updater is compared byte for byte with the resource embedded in
 * the tool, or with a copy placed beside the test binaries, which wins. One test starts two
 * processes in sibling folders whose names share a prefix and checks that stopping processes by
 * folder ends only the one inside.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace Jx2UpdaterPatcher.Tests
{
    public class UpdateTests
    {
        private static byte[] EmbeddedAutoUpdate()
        {
            // The embedded updater is the baseline that the deployed AutoUpdate.exe must match
            // when no copy sits beside the tool.
            using (Stream s = typeof(MainForm).Assembly.GetManifestResourceStream("Jx2UpdaterPatcher.AutoUpdate.exe"))
            using (MemoryStream m = new MemoryStream())
            {
                s.CopyTo(m);
                return m.ToArray();
            }
        }

        // Sets the folder, leaves auto-start ticked, clicks CẬP NHẬT NGAY and waits for the window to close.
        private static void UpdateThroughWindow(string dir)
        {
            MainForm form = Ui.Open();
            Ui.Get<TextBox>(form, "txtPath").Text = dir;
            Assert.True(Ui.Get<CheckBox>(form, "chkAutoStart").Checked);
            Ui.Get<Button>(form, "btnUpdate").PerformClick();
            // Waiting for disposal means the update ran to its end with auto-start ticked, since
            // the window only closes then.
            Ui.PumpUntil(() => form.IsDisposed);
        }

        [Fact]
        public void UpdateDeploysAutoUpdateWritesConfigPatchesServerListsAndCloses()
        {
            string dir = Ui.NewFolder("game.exe", "data/settings/server_list.ini");
            string ini = Path.Combine(dir, "data", "settings", "server_list.ini");
            File.WriteAllText(ini, "[Server]\r\n0_Address=198.51.100.7\r\nBackup=203.0.113.20\r\nOld=203.0.113.30\r\n");
            // The archive is three bytes, the 12-character old address in ASCII, then the bytes 0,
            // 9, 8 and 7.
            byte[] pak = new byte[] { 1, 2, 3 }.Concat(Encoding.ASCII.GetBytes("203.0.113.20")).Concat(new byte[] { 0, 9, 8, 7 }).ToArray();
            string pakPath = Path.Combine(dir, "data", "serverlist.pak");
            File.WriteAllBytes(pakPath, pak);
            // A separate MainForm resolves the target address, so the expected values do not
            // depend on the window under test.
            string ip = (string)Ui.Call(new MainForm(), "ResolveTargetServerIp");

            UpdateThroughWindow(dir);

            Assert.Equal(EmbeddedAutoUpdate(), File.ReadAllBytes(Path.Combine(dir, "AutoUpdate.exe")));
            Assert.Contains("\"manifestUrl\": \"https://update-server.example/client-updates/tauri/manifest.json\"", File.ReadAllText(Path.Combine(dir, "client-build.json")));
            // Every key's value is replaced whatever its name, and the CRLF line endings and
            // section header stay as they were.
            Assert.Equal("[Server]\r\n0_Address=" + ip + "\r\nBackup=" + ip + "\r\nOld=" + ip + "\r\n", File.ReadAllText(ini));
            // The expected archive overwrites 13 bytes from offset 3 with the target address
            // padded with spaces. That covers the 12 old characters and the zero after them, while
            // the leading three bytes and the trailing 9, 8, 7 stay.
            Encoding.ASCII.GetBytes(ip.PadRight(13, ' ')).CopyTo(pak, 3);
            Assert.Equal(pak, File.ReadAllBytes(pakPath));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void AutoUpdateBesideTheToolWinsAndAFolderWithoutServerListsStillUpdates()
        {
            string beside = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AutoUpdate.exe");
            // The extra byte 42 makes the copy beside the tool differ from the embedded one, so
            // the assertion shows which one was deployed.
            byte[] besideBytes = EmbeddedAutoUpdate().Concat(new byte[] { 42 }).ToArray();
            File.WriteAllBytes(beside, besideBytes);
            string dir = Ui.NewFolder();
            try
            {
                UpdateThroughWindow(dir);

                Assert.Equal(besideBytes, File.ReadAllBytes(Path.Combine(dir, "AutoUpdate.exe")));
                Assert.True(File.Exists(Path.Combine(dir, "client-build.json")));
                // A folder with no server lists gets no data folder created in it.
                Assert.False(Directory.Exists(Path.Combine(dir, "data")));
            }
            finally
            {
                File.Delete(beside);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void StoppingProcessesSparesASiblingFolderWithTheSamePrefix()
        {
            string dir = Ui.NewFolder();
            string sibling = dir + "-old";
            Directory.CreateDirectory(sibling);
            // The sleep binary is copied under the name game.exe, so its process name is "game".
            // The test needs a Unix-like host.
            File.Copy("/bin/sleep", Path.Combine(dir, "game.exe"));
            File.Copy("/bin/sleep", Path.Combine(sibling, "game.exe"));
            Process inside = Process.Start(Path.Combine(dir, "game.exe"), "60");
            Process other = Process.Start(Path.Combine(sibling, "game.exe"), "60");
            try
            {
                // Both processes must be listed by name before stopping them, or the call could
                // run before either is visible.
                Ui.PumpUntil(() => Process.GetProcessesByName("game").Count(p => p.Id == inside.Id || p.Id == other.Id) == 2);

                Ui.Call(new MainForm(), "KillProcessesInFolder", dir);

                Assert.True(inside.WaitForExit(5000));
                // The sibling path is dir followed by "-old", so a plain string prefix match on
                // paths would wrongly include it.
                Assert.False(other.HasExited);
            }
            finally
            {
                foreach (Process p in new[] { inside, other })
                {
                    // Survivors are killed so both folders can be deleted.
                    if (!p.HasExited) p.Kill();
                }
                Directory.Delete(dir, true);
                Directory.Delete(sibling, true);
            }
        }
    }
}
