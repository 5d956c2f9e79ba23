using System;
using System.Runtime.InteropServices;

namespace CyveLia.Datafeed
{
    /// <summary>
    /// This class contains the properties for the Options Greeks feature 
    /// </summary>
    /// <note>
    /// Do not use this type. Use <see cref="Subscription"/> 
    /// and the <see cref="Subscription.Attach(Listener{OptionsGreeksUpdate})"/>.
    /// </note>
    
    public class OptionsGreeksFeature
    {
   
        /// <summary>
        /// Each native call returns a one-byte success flag (marshalled as I1) rather than
        /// throwing; the properties below turn a false result into a DatafeedException.
        /// </summary>
        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "OptGreeksFeature_get_update_interval")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool OptGreeksFeature_get_update_interval(out UInt32 interval);

        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "OptGreeksFeature_set_update_interval")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool OptGreeksFeature_set_update_interval(UInt32 interval);

        /// <summary>
        /// The out parameter carries the current flag value, not an interval, despite its name.
        /// </summary>
        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "OptGreeksFeature_get_use_calculated_mid_price")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool OptGreeksFeature_get_use_calculated_mid_price(out bool interval);

        /// <summary>
        /// The parameter carries the new flag value; the return value is still only the success
        /// flag.
        /// </summary>
        [DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "OptGreeksFeature_set_use_calculated_mid_price")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool OptGreeksFeature_set_use_calculated_mid_price(bool interval);

        /// <summary>
        /// Gets or sets the OG update interval in milliseconds
        /// </summary>
        /// <note>
        /// Valid time intervals can be 0,150,200,250,300,1000. 
        /// Other values will be coerced to the next higher value in the list. 
        /// Values > 1000 will be coerced to 1000.
        ///  NOTE- Setting to 0 disables OG updates.
        /// </note>
        public static UInt32 UpdateInterval
        {
            // Every read goes to the native library, so the value is not cached and reflects any
            // change made elsewhere in the process.
            get
            {
                UInt32 interval;
                // On failure the out value is not used; the exception is raised before it could be
                // returned.
                if (!OptGreeksFeature_get_update_interval(out interval))
                {
                    throw new DatafeedException(ErrorCode.Unknown
                        , "UpdateInterval.get"
                        , "Wrapper failure in OptGreeks UpdateInterval property get");
                }
                return interval;
            }
            set
            {
                // The value is passed through unchecked; any coercion to a supported interval
                // happens natively, so reading back may return a different number than was set.
                if (!OptGreeksFeature_set_update_interval(value))
                {
                    throw new DatafeedException(ErrorCode.Unknown
                        , "UpdateIntervl.set"
                        , "Wrapper failure in OptGreeks UpdateInterval property set");
                }
            }
        }

        /// <summary>
        /// Used to represent the User Preference. Setting this to true will allow the calculation when appropriate.
        /// When set to false, all updates with null mid will be based on the bid and ask prices
        /// </summary>
        public static bool UseCalculatedMidPrice
        {
            get
            {
                bool useCalculatedMidPrice;
                if (!OptGreeksFeature_get_use_calculated_mid_price(out useCalculatedMidPrice))
                {
                    throw new DatafeedException(ErrorCode.Unknown
                        , "UseCalculatedMidPrice.get"
                        , "Wrapper failure in OptGreeks UseCalculatedMidPrice property get");
                }
                return useCalculatedMidPrice;
            }
             
            set
            {
                // This setting is process-wide, so changing it affects every subscription sharing
                // the native library.
                if (!OptGreeksFeature_set_use_calculated_mid_price(value))
                {
                    throw new DatafeedException(ErrorCode.Unknown
                        , "UseCalculatedMidPrice.set"
                        , "Wrapper failure in OptGreeks UseCalculatedMidPrice property set");
                }
            }
        }

    }
}
