// Stand-in for the setup host that starts the installer window with --hosted-install (see the
// README). It is not the real setup: it creates the requested folder and reports progress, but
// installs nothing.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace LormeTia {
    /// <summary>
    /// SetupHost.exe &lt;control.ini&gt;: waits for the window's [request] action; on install it
    /// writes [progress] step=1…7 and then [result] code; it ends after a success or on cancel.
    /// After a failure it waits until the window has deleted the file, then for the next request.
    /// </summary>
    internal static class SetupHost {
        private static int Main(string[] args) {
            if (args.Length < 1) { Console.WriteLine("用法：SetupHost.exe <control.ini>"); return 2; }
            string control = Path.GetFullPath(args[0]);
            Console.WriteLine("安装宿主替身，进程号 " + Process.GetCurrentProcess().Id + "，等待 " + control);
            while (true) {
                string action;
                while ((action = Read(control, "action")) != "install") {
                    if (action == "cancel") { Console.WriteLine("已取消"); return 0; }
                    Thread.Sleep(200);
                }
                // The window's [request] is kept byte for byte; the host's sections follow it in the
                // same encoding.
                byte[] request = File.ReadAllBytes(control);
                bool unicode = request.Length > 1 && request[0] == 0xFF && request[1] == 0xFE;
                string sections = "\r\n";
                int code = 0;
                try {
                    Directory.CreateDirectory(Read(control, "path"));
                    for (int step = 1; step <= 7; step++) {
                        sections = "\r\n[progress]\r\nstep=" + step + "\r\n";
                        Write(control, request, unicode, sections);
                        Thread.Sleep(400);
                    }
                } catch (Exception exception) {
                    Console.WriteLine(exception.Message);
                    code = 1;
                }
                Write(control, request, unicode, sections + "[result]\r\ncode=" + code + "\r\n");
                Console.WriteLine("安装结果 " + code);
                if (code == 0) return 0;
                // After a failure the window shows its error page and deletes the file; a retry
                // writes a new request.
                while (File.Exists(control)) Thread.Sleep(200);
            }
        }

        /// <summary>A key of the [request] section, or null while the file or the key is missing.</summary>
        private static string Read(string control, string key) {
            string section = null;
            try {
                foreach (string raw in File.ReadAllText(control, Encoding.Default).Split('\n')) {
                    string line = raw.Trim();
                    if (line.StartsWith("[")) section = line.Trim('[', ']').Trim();
                    else if (string.Equals(section, "request", StringComparison.OrdinalIgnoreCase) && line.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase)) return line.Substring(key.Length + 1).Trim();
                }
            } catch (IOException) { }
            return null;
        }

        private static void Write(string control, byte[] request, bool unicode, string sections) {
            byte[] tail = (unicode ? Encoding.Unicode : Encoding.ASCII).GetBytes(sections);
            byte[] all = new byte[request.Length + tail.Length];
            request.CopyTo(all, 0);
            tail.CopyTo(all, request.Length);
            File.WriteAllBytes(control, all);
        }
    }
}
