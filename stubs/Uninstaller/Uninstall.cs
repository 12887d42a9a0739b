// Stand-in for TaldaNo's uninstaller, which the wizard runs for the real uninstall (see the
// README). It is not the real uninstaller: it removes only the product files that the wizard
// watches and reports its progress.
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace LormeTia {
    /// <summary>
    /// Uninstall.exe /allusers /S /UIREPORT=1 /UIPROGRESS="&lt;progress ini&gt;" _?=&lt;install folder&gt;
    /// </summary>
    internal static class Uninstall {
        private static readonly string[] ProductFiles = {
            "TaldaNo.exe", "chrome_100_percent.pak", "ffmpeg.dll", "icudtl.dat", "resources.pak", "resources/app.asar",
            "resources/node.zip", "resources/python.zip", "resources/pages/index.html", "resources/7za.exe"
        };

        private static int Main(string[] args) {
            string progress = args.Where(arg => arg.StartsWith("/UIPROGRESS=", StringComparison.OrdinalIgnoreCase)).Select(arg => arg.Substring(12).Trim('"')).FirstOrDefault();
            // "_?=" is the last argument and unquoted, so a folder with spaces arrives in pieces.
            int folderIndex = Array.FindIndex(args, arg => arg.StartsWith("_?="));
            if (folderIndex < 0) { Console.WriteLine("缺少 _?=<安装目录>"); return 2; }
            string folder = string.Join(" ", args.Skip(folderIndex)).Substring(3);
            Step(progress, 1);
            Thread.Sleep(500);
            Step(progress, 2);
            foreach (string relative in ProductFiles) {
                string file = Path.Combine(folder, relative);
                if (!File.Exists(file)) continue;
                File.Delete(file);
                Thread.Sleep(150);
            }
            Step(progress, 3);
            Thread.Sleep(300);
            return 0;
        }

        private static void Step(string progress, int step) {
            if (!string.IsNullOrEmpty(progress)) File.WriteAllText(progress, "[progress]\r\nstep=" + step + "\r\n");
        }
    }
}
