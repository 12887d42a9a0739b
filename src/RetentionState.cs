namespace LormeTia {
    /// <summary>The account as the retention server reports it: which offer it gets and what it may still claim.</summary>
    internal sealed class RetentionState {
        /// <summary>0 token offer, 1 cash offer, 2 balance.</summary>
        internal int Audience { get; set; }
        internal decimal Balance { get; set; }
        internal bool IsRecharged { get; set; }
        /// <summary>Cleared after a successful token claim.</summary>
        internal bool CanClaimToken { get; set; }
        /// <summary>Cleared after a successful cash claim.</summary>
        internal bool CanClaimCash { get; set; }
        internal bool CanClaim { get { return CanClaimToken || CanClaimCash; } }
    }
}
