/*
 * Builds a flat key/value report about an uninstall. It merges three JSON sources (usage record,
 * install record, channel file) with machine details. ReadJson and Text turn any missing or
 * malformed file into empty strings, so every report key is always present. Machine details are
 * read on a worker task under a time limit, and placeholders are used when that read fails or
 * takes too long.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace LormeTia {
    /// <summary>Builds a Windows-only uninstall report.</summary>
    internal static class ReportMetadata {
        internal static Dictionary<string, object> Build(string dataRoot, string uninstaller, string version, bool otherReasons) {
            var usage = ReadJson(Path.Combine(dataRoot, "usage-record.json"));
            // The copy under common application data wins; the dataRoot copy is read only when the
            // first returns null, meaning it is missing, unreadable or not a JSON object.
            var reported = ReadJson(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PriraTra", "install-reported.json"))
                ?? ReadJson(Path.Combine(dataRoot, "install-reported.json"));
            // A relative uninstaller path is resolved against the current directory before its
            // folder is taken.
            string installDir = string.IsNullOrWhiteSpace(uninstaller) ? string.Empty : Path.GetDirectoryName(Path.GetFullPath(uninstaller));
            string channel = string.Empty;
            if (!string.IsNullOrWhiteSpace(installDir)) {
                // The channel comes from client-channel.json "channel", then
                // promotion-package.json "channelCode", and the report uses "default" when both
                // are blank.
                channel = Text(ReadJson(Path.Combine(installDir, "resources", "client-channel.json")), "channel");
                if (string.IsNullOrWhiteSpace(channel)) channel = Text(ReadJson(Path.Combine(installDir, "resources", "promotion-package.json")), "channelCode");
            }
            // A non-blank version argument wins over the recorded one, and the same value fills
            // both installVersion and version.
            string installVersion = string.IsNullOrWhiteSpace(version) ? Text(reported, "version") : version;
            // The "o" format gives a round-trip UTC timestamp ending in Z; one value is shared by
            // clientNowAt and uninstalledAt.
            string now = DateTime.UtcNow.ToString("o");
            var item = new Dictionary<string, object> {
                {"lastUsedAt", Text(usage, "lastUsedAt")}, {"firstUsedAt", Text(usage, "firstUsedAt")},
                {"lastOpenedAt", Text(usage, "lastOpenedAt")}, {"firstOpenedAt", Text(usage, "firstOpenedAt")},
                {"lastReminderShownAt", Text(usage, "lastReminderShownAt")}, {"clientChannel", string.IsNullOrWhiteSpace(channel) ? "default" : channel},
                {"installVersion", installVersion}, {"installerName", Text(reported, "installerName")}, {"installedAt", Text(reported, "installedAt")},
                {"version", installVersion}, {"clientNowAt", now}, {"platform", "win32"}, {"installDir", installDir}, {"silent", true},
                {"computerInfo", ReadComputerInfoSafely(ReadComputerInfo, 2000)}
            };
            // When otherReasons is true, the event and uninstalledAt keys are left out entirely.
            if (!otherReasons) { item["event"] = "uninstall"; item["uninstalledAt"] = now; }
            return item;
        }

        internal static Dictionary<string, object> ReadJson(string path) {
            try {
                var value = new System.Web.Script.Serialization.JavaScriptSerializer()
                    .DeserializeObject(File.ReadAllText(path, Encoding.UTF8).TrimStart('\uFEFF'));
                return value as Dictionary<string, object>;
            } catch { return null; }
        }
        internal static string Text(Dictionary<string, object> source, string key) {
            object value; return source != null && source.TryGetValue(key, out value) ? Convert.ToString(value) ?? string.Empty : string.Empty;
        }

        internal static Dictionary<string, object> ReadComputerInfoSafely(Func<Dictionary<string, object>> read, int timeoutMilliseconds) {
            var item = new Dictionary<string, object>();
            // The placeholders use the same key set as ReadComputerInfo, so the report has the
            // same shape whether or not the real read succeeds.
            foreach (string key in new[] { "MachineGuid", "SID", "UUID", "Manufacturer", "Model", "BIOSSerialNumber", "BaseBoardSerialNumber", "ComputerName", "UserName", "UserDomain", "System", "HostName", "Platform", "Arch", "OSRelease", "OSVersion", "MemoryBytes", "CPU", "CPUCores" }) item[key] = string.Empty;
            item["System"] = "windows"; item["Platform"] = "win32";
            try {
                // Wrapping read turns its exceptions into null. If Wait times out, the task keeps
                // running in the background and its result is discarded.
                var task = System.Threading.Tasks.Task.Run(new Func<Dictionary<string, object>>(delegate() { try { return read(); } catch { return null; } }));
                if (task.Wait(timeoutMilliseconds) && task.Result != null) return task.Result;
            } catch { }
            return item;
        }

        /// <summary>Collects machine details for the report. Unavailable sources remain empty.</summary>
        private static Dictionary<string, object> ReadComputerInfo() {
            var item = new Dictionary<string, object> {
                {"MachineGuid", ""}, {"SID", ""}, {"UUID", ""}, {"Manufacturer", ""}, {"Model", ""},
                {"BIOSSerialNumber", ""}, {"BaseBoardSerialNumber", ""}, {"ComputerName", Environment.MachineName},
                {"UserName", Environment.UserName}, {"UserDomain", Environment.UserDomainName}, {"System", "windows"},
                {"HostName", Environment.MachineName}, {"Platform", "win32"}, {"Arch", Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? ""},
                {"OSRelease", Environment.OSVersion.Version.ToString()}, {"OSVersion", Environment.OSVersion.VersionString},
                {"MemoryBytes", ""}, {"CPU", ""}, {"CPUCores", Environment.ProcessorCount.ToString()}
            };
            // A missing Cryptography key or a missing value leaves MachineGuid empty instead of
            // failing.
            try { using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) if (key != null) item["MachineGuid"] = Convert.ToString(key.GetValue("MachineGuid")) ?? ""; } catch { }
            try { using (var identity = WindowsIdentity.GetCurrent()) item["SID"] = identity.User.Value; } catch { }
            // Source properties map to report keys by position, so both arrays must have the same
            // length and order; here TotalPhysicalMemory becomes MemoryBytes.
            ReadManagement(item, "SELECT Manufacturer, Model, TotalPhysicalMemory FROM Win32_ComputerSystem", new[] { "Manufacturer", "Model", "TotalPhysicalMemory" }, new[] { "Manufacturer", "Model", "MemoryBytes" });
            ReadManagement(item, "SELECT UUID FROM Win32_ComputerSystemProduct", new[] { "UUID" }, new[] { "UUID" });
            ReadManagement(item, "SELECT SerialNumber FROM Win32_BIOS", new[] { "SerialNumber" }, new[] { "BIOSSerialNumber" });
            ReadManagement(item, "SELECT SerialNumber FROM Win32_BaseBoard", new[] { "SerialNumber" }, new[] { "BaseBoardSerialNumber" });
            ReadManagement(item, "SELECT Name, NumberOfLogicalProcessors FROM Win32_Processor", new[] { "Name", "NumberOfLogicalProcessors" }, new[] { "CPU", "CPUCores" });
            return item;
        }

        private static void ReadManagement(Dictionary<string, object> target, string query, string[] sources, string[] names) {
            try {
                using (var searcher = new ManagementObjectSearcher(query)) {
                    // Each query gets its own two-second limit; the five queries run one after
                    // another.
                    searcher.Options.Timeout = TimeSpan.FromSeconds(2);
                    using (var result = searcher.Get()) foreach (ManagementObject item in result) using (item) {
                        // Only the first returned object is used because of the break below; a
                        // null property keeps the value already in the dictionary.
                        for (int i = 0; i < sources.Length; i++) if (item[sources[i]] != null) target[names[i]] = Convert.ToString(item[sources[i]]);
                        break;
                    }
                }
            }
            catch { }
        }
    }
}
