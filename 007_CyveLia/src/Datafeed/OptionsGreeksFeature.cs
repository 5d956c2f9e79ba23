/*
 * Exposes two process-wide settings of the native options greeks feature, an update interval and a
 * calculated mid-price mode, as static properties. Each get or set forwards straight to an
 * exported function of the 32-bit native library, and nothing is cached on the managed side, so
 * every read returns whatever the library holds at that moment. The native calls report success
 * through a one-byte boolean return, and any false result becomes a DatafeedException with
 * ErrorCode.Unknown that names the property and accessor.
 */
using System.Runtime.InteropServices;

namespace CyveLia.Datafeed
{
    /// <summary>
    /// Holds no instance state, so both settings are used without creating an instance.
    /// </summary>
    public class OptionsGreeksFeature
    {
        // Get and set the interval, in seconds, should be set before connecting
        [DllImport("fdsrtc_vc141_x86_win32", EntryPoint="OptGreeksFeature_get_update_interval")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool OptGreeksFeature_get_update_interval(out uint interval);

        [DllImport("fdsrtc_vc141_x86_win32", EntryPoint="OptGreeksFeature_set_update_interval")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool OptGreeksFeature_set_update_interval(uint interval);

        public static uint UpdateInterval {
            get {
                uint interval;

                // The out value is returned only after the call reports success; on failure it is
                // discarded and the exception is thrown instead.
                if (!OptGreeksFeature_get_update_interval(out interval)) {
                    throw new DatafeedException(ErrorCode.Unknown, "UpdateInterval.get",
                                        "Wrapper failure in OptGreeks UpdateInterval property get");
                }
                return interval;
            }
            set {
                // The value is passed through unchecked, so zero or any other uint goes to the
                // library unchanged.
                if (!OptGreeksFeature_set_update_interval(value)) {
                    throw new DatafeedException(ErrorCode.Unknown, "UpdateIntervl.set",
                                        "Wrapper failure in OptGreeks UpdateInterval property set");
                }
            }
        }

        // Get and set the mode to use calculated mid-price in NBBO calculations
        [DllImport("fdsrtc_vc141_x86_win32", EntryPoint="OptGreeksFeature_get_use_calculated_mid_price")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool OptGreeksFeature_get_use_calculated_mid_price(out bool interval);

        [DllImport("fdsrtc_vc141_x86_win32", EntryPoint="OptGreeksFeature_set_use_calculated_mid_price")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool OptGreeksFeature_set_use_calculated_mid_price(bool interval);

        /// <summary>
        /// Reads and writes go through separate native exports, so setting the value and then
        /// reading it back makes two library calls.
        /// </summary>
        public static bool UseCalculatedMidPrice {
            get {
                bool value;

                if (!OptGreeksFeature_get_use_calculated_mid_price(out value)) {
                    throw new DatafeedException(ErrorCode.Unknown, "UseCalculatedMidPrice.get",
                                        "Wrapper failure in OptGreeks UseCalculatedMidPrice property get");
                }
                return value;
            }
            set {
                if (!OptGreeksFeature_set_use_calculated_mid_price(value)) {
                    throw new DatafeedException(ErrorCode.Unknown, "UseCalculatedMidPrice.set",
                                        "Wrapper failure in OptGreeks UseCalculatedMidPrice property set");
                }
            }
        }
    }
}
