using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace LormeTia {
    /// <summary>Talks to the retention server for the uninstall wizard: account check, reward claim and report.</summary>
    internal sealed class RetentionApi {
        private const string CheckPath = "/api/v1/client/uninstall/check";
        private const string ClaimPath = "/api/v1/client/uninstall/retention-claim";
        private const string ReportPath = "/api/v1/client/uninstall/report";
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer();

        /// <summary>
        /// The server address; TALDANO_API_BASE_URL replaces it when set, for example to point the
        /// wizard at a local stand-in.
        /// </summary>
        private static string ApiBaseUrl {
            get {
                string configured = Environment.GetEnvironmentVariable("TALDANO_API_BASE_URL");
                return (string.IsNullOrWhiteSpace(configured) ? "https://www.vendor-service.example" : configured.Trim()).TrimEnd('/');
            }
        }

        /// <summary>Reads the phone stored in usage-record.json under the data root, or an empty string.</summary>
        internal static string ReadPhone(string dataRoot) {
            return ReportMetadata.Text(ReportMetadata.ReadJson(Path.Combine(dataRoot, "usage-record.json")), "phone").Trim();
        }

        /// <summary>Looks up the account; null when the server knows no account for this phone.</summary>
        internal RetentionState Query(string phone) {
            var data = Value(Post(CheckPath, new Dictionary<string, object> { {"phone", phone} }, 2000), "data") as Dictionary<string, object>;
            if (data == null) return null;
            return new RetentionState {
                Audience = Convert.ToInt32(Value(data, "audience"), CultureInfo.InvariantCulture),
                Balance = Convert.ToDecimal(Value(data, "balance"), CultureInfo.InvariantCulture),
                IsRecharged = Convert.ToBoolean(Value(data, "isRecharged"), CultureInfo.InvariantCulture),
                CanClaimToken = Convert.ToBoolean(Value(data, "canClaimToken"), CultureInfo.InvariantCulture),
                CanClaimCash = Convert.ToBoolean(Value(data, "canClaimCash"), CultureInfo.InvariantCulture)
            };
        }

        /// <summary>Claims a reward (token_5 or cash_3); the answer's message is the result page's title.</summary>
        internal Dictionary<string, object> Claim(string phone, string rewardType) {
            return Post(ClaimPath, new Dictionary<string, object> { {"phone", phone}, {"rewardType", rewardType} }, 3500);
        }

        /// <summary>
        /// Sends the report metadata with the phone, the reasons and the suggestion. Feedback from
        /// the "other reasons" page sends its tags as otherReasons, the uninstall survey as
        /// uninstallReasons.
        /// </summary>
        internal void Report(string phone, string[] reasons, string suggestion, bool otherReasons, Dictionary<string, object> metadata) {
            var body = new Dictionary<string, object>(metadata);
            body["phone"] = phone;
            body[otherReasons ? "otherReasons" : "uninstallReasons"] = reasons;
            body["suggestion"] = suggestion;
            Post(ReportPath, body, 3000);
        }

        private static object Value(Dictionary<string, object> source, string key) {
            object value; return source.TryGetValue(key, out value) ? value : null;
        }

        /// <summary>
        /// Posts JSON and returns the answer. An HTTP error status still carries the server's JSON.
        /// Any status other than 1 throws with the server's message; no answer at all throws with a
        /// hint to check the network.
        /// </summary>
        private Dictionary<string, object> Post(string path, Dictionary<string, object> body, int timeout) {
            string text;
            try {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var payload = Encoding.UTF8.GetBytes(serializer.Serialize(body));
                var request = (HttpWebRequest)WebRequest.Create(ApiBaseUrl + path);
                request.Method = "POST"; request.ContentType = "application/json; charset=utf-8"; request.Accept = "application/json";
                request.Timeout = timeout; request.ReadWriteTimeout = timeout; request.ContentLength = payload.Length;
                using (var stream = request.GetRequestStream()) stream.Write(payload, 0, payload.Length);
                using (var response = request.GetResponse()) text = ReadBody(response);
            } catch (WebException exception) when (exception.Response != null) {
                using (var response = exception.Response) text = ReadBody(response);
            } catch (Exception exception) {
                throw new InvalidOperationException("无法连接服务器，请检查网络连接后重试。", exception);
            }
            Dictionary<string, object> answer;
            try { answer = serializer.DeserializeObject(text) as Dictionary<string, object>; } catch { answer = null; }
            if (ReportMetadata.Text(answer, "status") != "1") {
                string message = ReportMetadata.Text(answer, "message");
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(message) ? "服务暂时不可用，请稍后重试。" : message);
            }
            return answer;
        }

        private static string ReadBody(WebResponse response) {
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) return reader.ReadToEnd();
        }
    }
}
