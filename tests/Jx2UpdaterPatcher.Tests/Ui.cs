using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jx2UpdaterPatcher.Tests
{
    // Drives the real MainForm as Program runs it; its members are private and reached by reflection.
    internal static class Ui
    {
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        public static T Get<T>(MainForm form, string field)
        {
            return (T)typeof(MainForm).GetField(field, Private).GetValue(form);
        }

        public static object Call(MainForm form, string method, params object[] args)
        {
            return typeof(MainForm).GetMethod(method, Private).Invoke(form, args);
        }

        // Shows the window and waits until the search for the game folder on opening is done.
        public static MainForm Open()
        {
            MainForm form = new MainForm();
            // Under Mono, Load can run before the form records its UI thread, and the detection's
            // Invoke then runs on the pool thread. Creating the handle first records it.
            IntPtr handle = form.Handle;
            form.Show();
            PumpUntil(() => Get<ProgressBar>(form, "progressBar").Style == ProgressBarStyle.Continuous);
            return form;
        }

        // Pumps messages until done() holds, for at most 30 seconds. A message box would wait for
        // a click: one that opens is closed at once, and the test fails.
        public static void PumpUntil(Func<bool> done)
        {
            string boxSeen = null;
            using (System.Windows.Forms.Timer boxCloser = new System.Windows.Forms.Timer())
            {
                boxCloser.Interval = 100;
                boxCloser.Tick += (s, e) =>
                {
                    foreach (Form f in Application.OpenForms)
                    {
                        if (!(f is MainForm))
                        {
                            boxSeen = f.Text;
                            f.Close();
                            return;
                        }
                    }
                };
                boxCloser.Start();
                DateTime deadline = DateTime.Now.AddSeconds(30);
                while (!done() && boxSeen == null && DateTime.Now < deadline)
                {
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
            }
            Assert.Null(boxSeen);
            Assert.True(done(), "timed out");
        }

        public static string NewFolder(params string[] files)
        {
            string dir = Path.Combine(Path.GetTempPath(), "jx2test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (string file in files)
            {
                string path = Path.Combine(dir, file);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, "");
            }
            return dir;
        }
    }
}
