namespace CyveLia.Datafeed
{
    /// <summary>Request type for realtime transactions</summary>
    public enum RequestType
    {
        /// <summary>Watch list request.</summary>
        Watch = 1,

        /// <summary>Snapshot request.</summary>
        Snap = 2,

        /// <summary>Cancel request.</summary>
        Cancel = 3,

        /// <summary>Login request.</summary>
        Login = 4,

        /// <summary>Logout request.</summary>
        Logout = 5
    }
}
