// Stand-in for the retention server that the uninstall wizard talks to (see the README). It is not
// the real service: accounts come from a JSON file, claims are kept in memory and reports are
// appended to a file, one JSON line each.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace LormeTia {
    /// <summary>
    /// Answers check, retention-claim and report as RetentionApi expects:
    /// {"status":1|0, "message":…, "data":…}. Requests are served one at a time.
    /// </summary>
    internal sealed class RetentionServer {
        private readonly HttpListener listener = new HttpListener();
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer();
        private readonly Dictionary<string, object> accounts;
        private readonly HashSet<string> claims = new HashSet<string>();
        private readonly string reportsFile;

        /// <summary>Reads the accounts (phone → audience, balance, isRecharged) and binds the prefix.</summary>
        internal RetentionServer(string prefix, string accountsFile, string reportsFile) {
            accounts = (Dictionary<string, object>)serializer.DeserializeObject(File.ReadAllText(accountsFile, Encoding.UTF8).TrimStart('\uFEFF'));
            this.reportsFile = reportsFile;
            listener.Prefixes.Add(prefix);
        }

        /// <summary>RetentionServer.exe [prefix] [accounts.json] [reports file]</summary>
        private static void Main(string[] args) {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8765/";
            string accountsFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.json");
            string reportsFile = args.Length > 2 ? args[2] : "reports.jsonl";
            new RetentionServer(prefix, accountsFile, reportsFile).Start();
            Console.WriteLine("挽留服务替身已启动：" + prefix + "（Ctrl+C 退出）");
            Thread.Sleep(Timeout.Infinite);
        }

        internal void Start() {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        internal void Stop() {
            listener.Close();
        }

        private void Serve() {
            while (true) {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch { return; }
                int code = 200;
                Dictionary<string, object> answer;
                try {
                    string text;
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) text = reader.ReadToEnd();
                    var body = serializer.DeserializeObject(text) as Dictionary<string, object>;
                    if (body == null) throw new InvalidDataException("请求体不是 JSON 对象");
                    answer = Answer(context.Request.Url.AbsolutePath, body, ref code);
                } catch (Exception exception) {
                    code = 400; answer = Reply(0, "请求无效：" + exception.Message, null);
                }
                try {
                    var payload = Encoding.UTF8.GetBytes(serializer.Serialize(answer));
                    context.Response.StatusCode = code;
                    context.Response.ContentType = "application/json; charset=utf-8";
                    context.Response.ContentLength64 = payload.Length;
                    context.Response.OutputStream.Write(payload, 0, payload.Length);
                    context.Response.Close();
                } catch { }
            }
        }

        private Dictionary<string, object> Answer(string path, Dictionary<string, object> body, ref int code) {
            string phone = Convert.ToString(Value(body, "phone"));
            var account = Value(accounts, phone) as Dictionary<string, object>;
            if (path == "/api/v1/client/uninstall/check") {
                return Reply(1, "ok", account == null ? null : new Dictionary<string, object> {
                    {"audience", Value(account, "audience")}, {"balance", Value(account, "balance")}, {"isRecharged", Value(account, "isRecharged")},
                    {"canClaimToken", CanClaim(phone, account, "token_5")}, {"canClaimCash", CanClaim(phone, account, "cash_3")}
                });
            }
            if (path == "/api/v1/client/uninstall/retention-claim") {
                string rewardType = Convert.ToString(Value(body, "rewardType"));
                string reward = rewardType == "token_5" ? "5 元 Token" : rewardType == "cash_3" ? "3 元现金红包" : null;
                if (account == null) { code = 404; return Reply(0, "未找到该账户", null); }
                if (reward == null) { code = 400; return Reply(0, "未知的奖励类型", null); }
                if (claims.Contains(phone + "|" + rewardType)) { code = 409; return Reply(0, "已领取过该奖励", null); }
                if (!CanClaim(phone, account, rewardType)) { code = 403; return Reply(0, "该账户没有此奖励", null); }
                claims.Add(phone + "|" + rewardType);
                return Reply(1, "已领取 " + reward, null);
            }
            if (path == "/api/v1/client/uninstall/report") {
                File.AppendAllText(reportsFile, serializer.Serialize(body) + Environment.NewLine, new UTF8Encoding(false));
                return Reply(1, "ok", null);
            }
            code = 404;
            return Reply(0, "未知的接口", null);
        }

        /// <summary>
        /// What this account may still claim: the token offer (audience 0) token_5, the cash offer
        /// (audience 1) cash_3, each once; the balance audience (2) nothing.
        /// </summary>
        private bool CanClaim(string phone, Dictionary<string, object> account, string rewardType) {
            int audience = Convert.ToInt32(Value(account, "audience"));
            return audience == (rewardType == "token_5" ? 0 : 1) && !claims.Contains(phone + "|" + rewardType);
        }

        private static object Value(Dictionary<string, object> source, string key) {
            object value; return source.TryGetValue(key, out value) ? value : null;
        }

        private static Dictionary<string, object> Reply(int status, string message, object data) {
            return new Dictionary<string, object> { {"status", status}, {"message", message}, {"data", data} };
        }
    }
}
