/*
 * Checks that the assembly holding ReportMetadata embeds the icon and each illustration the wizard
 * loads.
 */
using Xunit;

namespace LormeTia.Tests {
    public sealed class WizardResourceTests {
        [Fact]
        public void TheProgramHoldsTheIconAndEveryIllustrationTheWizardAsksFor() {
            // Names are compared whole, so each resource must be embedded under exactly this name,
            // not a namespace-prefixed one.
            var names = typeof(ReportMetadata).Assembly.GetManifestResourceNames();
            foreach (string name in new[] { "brand.ico", "answer-v2.png", "balance-reward-scene.png", "brand-deepseek-color.png", "brand-kimi.png", "brand-minimax-color.png", "brand-qwen-color.png", "cash.png", "cash-detail.png", "cash-reward-envelope.png", "cash-reward-scene.png", "conversation.png", "discover.png", "farewell.png", "feedback-v2.png", "later-v2.png", "performance-v2.png", "survey.png", "token.png", "token-detail.png", "token-reward-gift.png", "token-reward-scene.png", "tutorial-v2.png" })
                Assert.Contains(name, names);
        }
    }
}
