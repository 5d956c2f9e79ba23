using System;			// for IntPtr

namespace CyveLia.Datafeed {

	/// <summary>
	/// Delegate publish messages
	/// </summary>
	public delegate void OnMessageDelegate(RTSubscription sub, RTMessage msg, RTRecord rec);

	/// <summary>
	/// Delegate for control messages
	/// </summary>
	public delegate void ControlMessageDelegate(bool isConnected, RTMessage msg);

	/// <summary>
	/// Delegate for retry or disconnect notification
	/// </summary>
	public delegate void NotifyDelegate();

	/// <summary>
	/// Symbol type enum, currently supported as input parameters for subscription requests
	/// </summary>
	public enum SymbolType
	{
		/// <summary>
		/// Unknown is 0, so default(SymbolType) is Unknown.
		/// </summary>
		Unknown = 0,
		Native = 1,
		CUSIP = 2,
		ISIN = 3,
		SEDOL = 4
	};

	/// <summary>
	/// Type of requests
	/// </summary>
	public enum RequestType
	{
		/// <summary>
		/// No member is 0, so default(RequestType) names no request type.
		/// </summary>
		Watch = 1,
		Snap = 2,
		Cancel = 3,
		Login = 4,
		Logout = 5
	};
}
