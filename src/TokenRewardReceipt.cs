using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace LormeTia {
    /// <summary>Leaves a record of a claimed reward in the data folder, for TaldaNo to find.</summary>
    internal static class TokenRewardReceipt {
        /// <summary>
        /// Writes token-reward-receipt.json with the phone, the reward type and the UTC claim time,
        /// creating the data folder if needed. A failure throws.
        /// </summary>
        internal static void Save(string dataRoot, string phone, string rewardType) {
            Directory.CreateDirectory(dataRoot);
            var receipt = new Dictionary<string, object> {
                {"phone", phone}, {"rewardType", rewardType}, {"claimedAt", DateTime.UtcNow.ToString("o")}
            };
            File.WriteAllText(Path.Combine(dataRoot, "token-reward-receipt.json"), new JavaScriptSerializer().Serialize(receipt), new UTF8Encoding(false));
        }
    }
}
