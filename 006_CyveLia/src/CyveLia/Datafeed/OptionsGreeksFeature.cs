/*
 * Exposes two settings held by a native library as static properties, each wrapping one P/Invoke
 * getter or setter. Every accessor checks the native call's boolean result and throws
 * DatafeedException with ErrorCode.Unknown when it is false. No value is kept on the managed side,
 * so every read goes to the native library.
 */
namespace CyveLia.Datafeed
{
  using System.Runtime.InteropServices;

  public class OptionsGreeksFeature
  {
    /// <summary>
    /// MarshalAs I1 reads the native success flag as a one-byte boolean instead of the default
    /// four-byte Win32 BOOL.
    /// </summary>
    [DllImport("zennorex_vc141_x86_win32d")]
    [return: MarshalAsAttribute(UnmanagedType.I1)]
    private static extern bool OptGreeksFeature_get_update_interval(out uint interval);

    [DllImport("zennorex_vc141_x86_win32d")]
    [return: MarshalAsAttribute(UnmanagedType.I1)]
    private static extern bool OptGreeksFeature_set_update_interval(uint interval);

    [DllImport("zennorex_vc141_x86_win32d")]
    [return: MarshalAsAttribute(UnmanagedType.I1)]
    private static extern bool OptGreeksFeature_get_use_calculated_mid_price(out bool interval);

    [DllImport("zennorex_vc141_x86_win32d")]
    [return: MarshalAsAttribute(UnmanagedType.I1)]
    private static extern bool OptGreeksFeature_set_use_calculated_mid_price(bool interval);

    public static uint UpdateInterval
    {
      get
      {
        uint csInterval;
        // On a false return the out value is not used, because the getter throws first.
        if (!OptGreeksFeature_get_update_interval(out csInterval))
        {
          throw new DatafeedException(ErrorCode.Unknown, "UpdateInterval.get", "Wrapper failure in OptGreeks UpdateInterval property get");
        }
        return csInterval;
      }
      set
      {
        if (!OptGreeksFeature_set_update_interval(value))
        {
          throw new DatafeedException(ErrorCode.Unknown, "UpdateIntervl.set", "Wrapper failure in OptGreeks UpdateInterval property set");
        }
      }
    }

    /// <summary>
    /// Follows the same pattern as UpdateInterval: each read or write calls the native library and
    /// throws on a false result.
    /// </summary>
    public static bool UseCalculatedMidPrice
    {
      get
      {
        bool csInterval;
        if (!OptGreeksFeature_get_use_calculated_mid_price(out csInterval))
        {
          throw new DatafeedException(ErrorCode.Unknown, "UseCalculatedMidPrice.get", "Wrapper failure in OptGreeks UseCalculatedMidPrice property get");
        }
        return csInterval;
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
}
