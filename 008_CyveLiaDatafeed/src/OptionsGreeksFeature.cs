/*
 * Exposes two settings of the native options-greeks feature as static properties that hold no
 * managed state. Each accessor makes one native call, and the native side reports success as a
 * one-byte bool. A false result becomes a DatafeedException with ErrorCode.Unknown and the
 * accessor's name. Otherwise a getter returns the value the native call wrote to its out
 * parameter.
 */
namespace CyveLia.Datafeed
{
    public class OptionsGreeksFeature
    {
        /// <summary>
        /// With I1 marshalling, the native return is read as a single byte: zero means failure and
        /// any other value means success.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32")]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
        private static extern bool OptGreeksFeature_get_update_interval(out uint interval);
        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32")]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
        private static extern bool OptGreeksFeature_set_update_interval(uint interval);
        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32")]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
        private static extern bool OptGreeksFeature_get_use_calculated_mid_price(out bool interval);
        [System.Runtime.InteropServices.DllImport("fdsrtc_vc143_win32")]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
        private static extern bool OptGreeksFeature_set_use_calculated_mid_price(bool interval);

        /// <summary>
        /// No range check is made here. Any uint, including zero, goes straight to the native
        /// setter, and an exception follows only if that call returns false.
        /// </summary>
        public static uint UpdateInterval
        {
            get
            {
                uint v;
                if (!OptGreeksFeature_get_update_interval(out v))
                    throw new DatafeedException(CyveLia.Datafeed.ErrorCode.Unknown, "UpdateInterval.get",
                        "Wrapper failure in OptGreeks UpdateInterval property get");
                return v;
            }
            set
            {
                if (!OptGreeksFeature_set_update_interval(value))
                    throw new DatafeedException(CyveLia.Datafeed.ErrorCode.Unknown, "UpdateIntervl.set",
                        "Wrapper failure in OptGreeks UpdateInterval property set");
            }
        }
        /// <summary>
        /// Works the same way as UpdateInterval: one native call per access, with a false return
        /// turned into a DatafeedException.
        /// </summary>
        public static bool UseCalculatedMidPrice
        {
	        get
	        {
                bool v;
                if (!OptGreeksFeature_get_use_calculated_mid_price(out v))
                    throw new DatafeedException(CyveLia.Datafeed.ErrorCode.Unknown, "UseCalculatedMidPrice.get",
                        "Wrapper failure in OptGreeks UseCalculatedMidPrice property get");
                return v;
	        }
	        set
	        {
                if (!OptGreeksFeature_set_use_calculated_mid_price(value))
                    throw new DatafeedException(CyveLia.Datafeed.ErrorCode.Unknown, "UseCalculatedMidPrice.set",
                        "Wrapper failure in OptGreeks UseCalculatedMidPrice property set");
            }
        }
    }
}
