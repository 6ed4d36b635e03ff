// Stand-in for the game's own updater (AutoUpdate.exe), which can't be had here.
// It only reports where it runs and the manifest URL it was given; no network.
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Jx2UpdaterPatcher
{
    internal static class Program
    {
        private static void Main()
        {
            string dir = Directory.GetCurrentDirectory();
            Console.WriteLine("AutoUpdate.exe (bản thay thế, không phải trình cập nhật thật của game)");
            Console.WriteLine("Thư mục: " + dir);

            string configPath = Path.Combine(dir, "client-build.json");
            Match m = File.Exists(configPath)
                ? Regex.Match(File.ReadAllText(configPath), "\"manifestUrl\"\\s*:\\s*\"([^\"]*)\"")
                : Match.Empty;
            Console.WriteLine(m.Success ? "manifestUrl: " + m.Groups[1].Value : "Không có client-build.json với manifestUrl.");
        }
    }
}
