/*
 * Starts the message loop and runs a single MainForm window until it closes.
 */
using System;
using System.Windows.Forms;

namespace Jx2UpdaterPatcher
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.Run(new MainForm());
        }
    }
}
