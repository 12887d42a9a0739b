using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace LormeTia.Tests {
    /// <summary>Starts the stand-in retention server on a free loopback port and points the wizard at it.</summary>
    public sealed class RetentionServerFixture : IDisposable {
        internal readonly string Folder = Path.Combine(Path.GetTempPath(), "lormetia-" + Guid.NewGuid().ToString("N"));
        internal readonly string ReportsFile;
        internal readonly string BaseUrl;
        private readonly RetentionServer server;

        public RetentionServerFixture() {
            Directory.CreateDirectory(Folder);
            ReportsFile = Path.Combine(Folder, "reports.jsonl");
            // The base URL has no trailing slash, because RetentionApi appends paths that start
            // with one; HttpListener needs a prefix that ends in "/", hence the "/" added on the
            // next line.
            BaseUrl = "http://127.0.0.1:" + FreePort();
            string accounts = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.json");
            server = new RetentionServer(BaseUrl + "/", accounts, ReportsFile);
            server.Start();
            // The variable is process-wide, so a test that changes it must put it back, as the
            // unreachable-server test does in its finally block.
            Environment.SetEnvironmentVariable("TALDANO_API_BASE_URL", BaseUrl);
        }

        /// <summary>
        /// Binding to port 0 lets the system pick an unused port, which is released again right
        /// away for the caller to use.
        /// </summary>
        internal static int FreePort() {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose() {
            server.Stop();
            Directory.Delete(Folder, true);
        }
    }

    public sealed class RetentionApiTests : IClassFixture<RetentionServerFixture> {
        private readonly RetentionServerFixture fixture;
        private readonly RetentionApi api = new RetentionApi();

        public RetentionApiTests(RetentionServerFixture fixture) {
            this.fixture = fixture;
        }

        [Fact]
        public void QueryReadsTheAccountAndReturnsNullForAnUnknownPhone() {
            RetentionState state = api.Query("13800000001");
            Assert.Equal(1, state.Audience);
            Assert.Equal(12.5m, state.Balance);
            Assert.False(state.IsRecharged);
            Assert.True(state.CanClaimCash && !state.CanClaimToken);
            Assert.Null(api.Query("13900000000"));
        }

        [Fact]
        public void ClaimSucceedsOnceAndIsThenRefused() {
            // The first claim answers status 1 with a message naming the Token reward. The repeat
            // gets HTTP 409 with status 0; Post still reads that error body and throws with the
            // server's message.
            Dictionary<string, object> result = api.Claim("13800000000", "token_5");
            Assert.Contains("Token", (string)result["message"]);
            var repeat = Assert.Throws<InvalidOperationException>(() => api.Claim("13800000000", "token_5"));
            Assert.Equal("已领取过该奖励", repeat.Message);
            RetentionState state = api.Query("13800000000");
            Assert.False(state.CanClaim);
        }

        [Fact]
        public void ReportSendsTheMetadataWithTheReasonsUnderTheRightKey() {
            string dataRoot = Path.Combine(fixture.Folder, "report");
            Directory.CreateDirectory(dataRoot);
            api.Report("13800000001", new[] { "界面优化" }, "希望更快", true, ReportMetadata.Build(dataRoot, "", "1.2.0", true));
            api.Report("13800000001", new[] { "收费太贵" }, "", false, ReportMetadata.Build(dataRoot, "", "1.2.0", false));
            var serializer = new JavaScriptSerializer();
            var reports = File.ReadAllLines(fixture.ReportsFile, Encoding.UTF8).Select(line => (Dictionary<string, object>)serializer.DeserializeObject(line)).ToList();
            var feedback = reports.Single(report => report.ContainsKey("otherReasons"));
            Assert.Equal(new object[] { "界面优化" }, feedback["otherReasons"]);
            Assert.Equal("希望更快", feedback["suggestion"]);
            Assert.Equal("13800000001", feedback["phone"]);
            Assert.Equal("1.2.0", feedback["version"]);
            Assert.False(feedback.ContainsKey("uninstallReasons") || feedback.ContainsKey("event"));
            var uninstall = reports.Single(report => report.ContainsKey("uninstallReasons"));
            Assert.Equal(new object[] { "收费太贵" }, uninstall["uninstallReasons"]);
            Assert.Equal("uninstall", uninstall["event"]);
        }

        [Fact]
        public void AnUnreachableServerAsksTheUserToCheckTheNetwork() {
            try {
                Environment.SetEnvironmentVariable("TALDANO_API_BASE_URL", "http://127.0.0.1:" + RetentionServerFixture.FreePort());
                var exception = Assert.Throws<InvalidOperationException>(() => api.Query("13800000001"));
                Assert.Contains("网络", exception.Message);
            } finally {
                Environment.SetEnvironmentVariable("TALDANO_API_BASE_URL", fixture.BaseUrl);
            }
        }

        [Fact]
        public void ReadPhoneTrimsTheStoredPhoneAndIsEmptyWithoutARecord() {
            string dataRoot = Path.Combine(fixture.Folder, "phone");
            Directory.CreateDirectory(dataRoot);
            // UTF8Encoding(true) writes a byte order mark, so this also checks that a BOM and the
            // surrounding spaces do not reach the phone.
            File.WriteAllText(Path.Combine(dataRoot, "usage-record.json"), "{\"phone\":\" 13800000001 \"}", new UTF8Encoding(true));
            Assert.Equal("13800000001", RetentionApi.ReadPhone(dataRoot));
            Assert.Equal("", RetentionApi.ReadPhone(Path.Combine(fixture.Folder, "missing")));
        }

        [Fact]
        public void ReceiptIsWrittenIntoANewDataFolderAndAFailureThrows() {
            string dataRoot = Path.Combine(fixture.Folder, "receipt", "DClaude");
            TokenRewardReceipt.Save(dataRoot, "13800000000", "token_5");
            var receipt = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(Path.Combine(dataRoot, "token-reward-receipt.json")));
            Assert.Equal("13800000000", receipt["phone"]);
            Assert.Equal("token_5", receipt["rewardType"]);
            // The "o" format of a UTC time ends in "Z", so parsing with RoundtripKind must give a
            // UTC kind.
            Assert.Equal(DateTimeKind.Utc, DateTime.Parse((string)receipt["claimedAt"], null, System.Globalization.DateTimeStyles.RoundtripKind).Kind);
            // The path given is the receipt file itself, so Directory.CreateDirectory fails with
            // an IOException because a file with that name exists; ThrowsAny also accepts
            // subclasses.
            Assert.ThrowsAny<IOException>(() => TokenRewardReceipt.Save(Path.Combine(dataRoot, "token-reward-receipt.json"), "13800000000", "token_5"));
        }
    }
}
