/*
 * Tests ReportMetadata.Build and ReadComputerInfoSafely against JSON files written into a
 * temporary folder of their own. xUnit builds a new instance of the class for each test, so each
 * test gets a fresh folder: the constructor creates it with an install/resources subfolder, and
 * Dispose deletes the whole tree. Build's arguments are the data root, the uninstaller path, an
 * explicit version and whether the report is "other reasons" feedback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace LormeTia.Tests {
    public sealed class ReportMetadataTests : IDisposable {
        /// <summary>
        /// A GUID in "N" format gives 32 hex digits with no hyphens, so parallel tests never share
        /// files.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "lormetia-" + Guid.NewGuid().ToString("N"));

        public ReportMetadataTests() {
            Directory.CreateDirectory(Path.Combine(folder, "install", "resources"));
        }

        public void Dispose() {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// The relative paths use forward slashes, which Path.Combine accepts on Windows; no
        /// encoding is given, so the file is written as UTF-8 without a BOM.
        /// </summary>
        private void Write(string relative, string json) {
            File.WriteAllText(Path.Combine(folder, relative), json);
        }

        /// <summary>
        /// The uninstaller sits under folder/install, so Build looks for the channel files in
        /// install/resources next to it.
        /// </summary>
        private string Channel() {
            return (string)ReportMetadata.Build(folder, Path.Combine(folder, "install", "Uninstall.exe"), "1.0", true)["clientChannel"];
        }

        [Fact]
        public void ChannelFallsBackFromClientChannelToPromotionToDefault() {
            // Order of fallbacks: with no files the channel is "default"; a client channel of only
            // spaces counts as missing, so the promotion code wins; a non-blank client channel
            // wins over both. The last assertion expects installDir to be the uninstaller's
            // folder.
            Assert.Equal("default", Channel());
            Write("install/resources/client-channel.json", "{\"channel\":\" \"}");
            Write("install/resources/promotion-package.json", "{\"channelCode\":\"promo\"}");
            Assert.Equal("promo", Channel());
            Write("install/resources/client-channel.json", "{\"channel\":\"store\"}");
            Assert.Equal("store", Channel());
            Assert.Equal(Path.Combine(folder, "install"), ReportMetadata.Build(folder, Path.Combine(folder, "install", "Uninstall.exe"), "", true)["installDir"]);
        }

        [Fact]
        public void InstallRecordFromTheDataRootIsUsedAndAnExplicitVersionWins() {
            Write("install-reported.json", "{\"version\":\"0.9\",\"installerName\":\"TaldaNo-Setup.exe\",\"installedAt\":\"2026-01-02\"}");
            // The uninstaller path and version are empty here, so installDir stays empty and both
            // version fields come from install-reported.json in the data root.
            var recorded = ReportMetadata.Build(folder, "", "", true);
            Assert.Equal("0.9", recorded["installVersion"]);
            Assert.Equal("0.9", recorded["version"]);
            Assert.Equal("TaldaNo-Setup.exe", recorded["installerName"]);
            Assert.Equal("2026-01-02", recorded["installedAt"]);
            Assert.Equal("", recorded["installDir"]);
            var given = ReportMetadata.Build(folder, "", "2.0", true);
            Assert.Equal("2.0", given["installVersion"]);
            Assert.Equal("2.0", given["version"]);
        }

        [Fact]
        public void OtherReasonsLeavesOutEventAndUninstalledAt() {
            Write("usage-record.json", "{\"lastUsedAt\":\"2026-03-04\"}");
            // With true, the feedback report must leave out event and uninstalledAt; with false it
            // adds event "uninstall", and uninstalledAt must equal clientNowAt.
            var feedback = ReportMetadata.Build(folder, "", "1.0", true);
            Assert.False(feedback.ContainsKey("event") || feedback.ContainsKey("uninstalledAt"));
            Assert.Equal("2026-03-04", feedback["lastUsedAt"]);
            var uninstall = ReportMetadata.Build(folder, "", "1.0", false);
            Assert.Equal("uninstall", uninstall["event"]);
            Assert.Equal(uninstall["clientNowAt"], uninstall["uninstalledAt"]);
        }

        [Fact]
        public void ComputerInfoFallsBackToThePlaceholderOnAFailureOrATimeout() {
            var read = new Dictionary<string, object> { {"System", "read"} };
            // Assert.Same checks that a reader finishing in time has its dictionary returned as it
            // is.
            Assert.Same(read, ReportMetadata.ReadComputerInfoSafely(() => read, 10000));
            var release = new ManualResetEventSlim();
            var failed = ReportMetadata.ReadComputerInfoSafely(() => { throw new InvalidOperationException(); }, 10000);
            // The reader blocks on the event, so the 50 ms limit runs out first; Set afterwards
            // frees the blocked thread so it does not wait forever.
            var slow = ReportMetadata.ReadComputerInfoSafely(() => { release.Wait(); return read; }, 50);
            release.Set();
            foreach (var placeholder in new[] { failed, slow }) {
                Assert.Equal(19, placeholder.Count);
                Assert.Equal("windows", placeholder["System"]);
                Assert.Equal("win32", placeholder["Platform"]);
                Assert.Equal("", placeholder["MachineGuid"]);
            }
        }
    }
}
