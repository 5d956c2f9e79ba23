/*
 * Exposes the native options greeks settings as two static properties, with no state kept on the
 * managed side. Each get or set goes straight to a native call that reports success as a one-byte
 * bool. A false result throws a DatafeedException with ErrorCode.Unknown and the accessor name.
 */
using System.Runtime.InteropServices;
namespace CyveLia.Datafeed
{
  /// <summary>
  /// A user-friendly class to use with C#
  /// that exposes the configuration of the native
  /// options greeks feature through the (extern "C")-wrapped datafeed API.
  /// </summary>
  public class OptionsGreeksFeature
  {
    #region "C imports"

    /// <summary>
    /// The interval comes back through the out parameter, while the return value reports only
    /// whether the call succeeded.
    /// </summary>
    [DllImport("fdsrtc_vc143_win32d", CharSet = CharSet.Ansi)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool OptGreeksFeature_get_update_interval(out uint interval);

    [DllImport("fdsrtc_vc143_win32d", CharSet = CharSet.Ansi)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool OptGreeksFeature_set_update_interval(uint interval);

    /// <summary>
    /// The bool out parameter has no MarshalAs attribute, so it uses the default four-byte Win32
    /// BOOL marshaling, while the return value is one byte.
    /// </summary>
    [DllImport("fdsrtc_vc143_win32d", CharSet = CharSet.Ansi)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool OptGreeksFeature_get_use_calculated_mid_price(out bool interval);

    [DllImport("fdsrtc_vc143_win32d", CharSet = CharSet.Ansi)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool OptGreeksFeature_set_use_calculated_mid_price(bool interval);
    #endregion


    /// <summary>
    /// config "Update Interval (seconds)" parameter
    /// </summary>
    public static uint UpdateInterval
    {
      get
      {
        uint interval;
        // A false return throws before the out value is used, so callers never receive an
        // unconfirmed interval.
        if (!OptGreeksFeature_get_update_interval(out interval))
        {
          throw new DatafeedException(ErrorCode.Unknown, "UpdateInterval.get", "Wrapper failure in OptGreeks UpdateInterval property get");
        }
        return interval;
      }
      set
      {
        // The value is passed through unchecked; whether zero or very large intervals are accepted
        // depends on the native setter's result.
        if (!OptGreeksFeature_set_update_interval(value))
        {
          throw new DatafeedException(ErrorCode.Unknown, "UpdateIntervl.set", "Wrapper failure in OptGreeks UpdateInterval property set");
        }
      }

    }

    /// <summary>
    /// config "Use Calculated Mid-Price (OUT-ONLY)" parameter
    /// </summary>
    public static bool UseCalculatedMidPrice
    {
      get
      {
        bool interval;
        // The flag is returned only after the native call reports success.
        if (!OptGreeksFeature_get_use_calculated_mid_price(out interval))
        {
          throw new DatafeedException(ErrorCode.Unknown, "UseCalculatedMidPrice.get", "Wrapper failure in OptGreeks UseCalculatedMidPrice property get");
        }
        return interval;
      }
      set
      {
        if (!OptGreeksFeature_set_use_calculated_mid_price(value))
        {
          throw new DatafeedException(ErrorCode.Unknown, "UseCalculatedMidPrice.set", "Wrapper failure in OptGreeks UseCalculatedMidPrice property set");
        }
      }

    }
  }
}  // namespace CyveLia.Datafeed
