/*
 * Exposes two options-greeks settings as static properties that read and write native global
 * state; the class holds no instance data. Each getter and setter makes one native call and turns
 * a false return into a DatafeedException with ErrorCode.Unknown, so a failed read never hands
 * back a default value.
 */
using System;
using System.Runtime.InteropServices;

namespace CyveLia.Datafeed {

public class OptionsGreeksFeature {

  [DllImport("fdsrtc_vc143_win64d", EntryPoint = "OptGreeksFeature_get_update_interval")]
  [return: MarshalAs(UnmanagedType.I1)]
  private static extern bool OptGreeksFeature_get_update_interval(out UInt32 interval);

  [DllImport("fdsrtc_vc143_win64d", EntryPoint = "OptGreeksFeature_set_update_interval")]
  [return: MarshalAs(UnmanagedType.I1)]
  private static extern bool OptGreeksFeature_set_update_interval(UInt32 interval);

  [DllImport("fdsrtc_vc143_win64d", EntryPoint = "OptGreeksFeature_get_use_calculated_mid_price")]
  [return: MarshalAs(UnmanagedType.I1)]
  private static extern bool OptGreeksFeature_get_use_calculated_mid_price(out bool interval);

  [DllImport("fdsrtc_vc143_win64d", EntryPoint = "OptGreeksFeature_set_use_calculated_mid_price")]
  [return: MarshalAs(UnmanagedType.I1)]
  private static extern bool OptGreeksFeature_set_use_calculated_mid_price(bool interval);

  public static UInt32 UpdateInterval {
    get {
      UInt32 temp;
      // The out value is returned only when the native call reports success.
      if (!OptGreeksFeature_get_update_interval(out temp)) {
        throw new DatafeedException(ErrorCode.Unknown, "UpdateInterval.get", "Wrapper failure in OptGreeks UpdateInterval property get");
      }
      return temp;
    }
    set {
      // The value is passed on unchanged with no managed range check, so zero or any other UInt32
      // reaches the native setter.
      if (!OptGreeksFeature_set_update_interval(value)) {
        throw new DatafeedException(ErrorCode.Unknown, "UpdateIntervl.set", "Wrapper failure in OptGreeks UpdateInterval property set");
      }
    }
  }
  
  public static bool UseCalculatedMidPrice {
    get {
      bool temp;
      if (!OptGreeksFeature_get_use_calculated_mid_price(out temp)) {
        throw new DatafeedException(ErrorCode.Unknown, "UseCalculatedMidPrice.get", "Wrapper failure in OptGreeks UseCalculatedMidPrice property get");
      }
      return temp;
    }
    set {
      // As with UpdateInterval, a false result throws, and no managed copy of the flag is kept
      // that could fall out of step with the native setting.
      if (!OptGreeksFeature_set_use_calculated_mid_price(value)) {
        throw new DatafeedException(ErrorCode.Unknown, "UseCalculatedMidPrice.set", "Wrapper failure in OptGreeks UseCalculatedMidPrice property set");
      }
    }
  }

} // end of class definition

} // close namespace
