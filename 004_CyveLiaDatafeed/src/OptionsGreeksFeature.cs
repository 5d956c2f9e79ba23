using System.Runtime.InteropServices;

namespace CyveLia.Datafeed
{
    /// <summary> 
    ///  emulated options greeks feature via the System Status API
    /// </summary>
    public class OptionsGreeksFeature
    {
        /// <!--PRIVATE-->

        /// <summary> 
        ///  Get the time interval on which feature messages should be sent
        /// </summary>
        /// <param name="interval">time interval in seconds</param>
        /// <returns>true on success, false on a failure</returns>
        [DllImport("zennorex_vc141_x86_win64d", CharSet = CharSet.Ansi)]
        [return: MarshalAsAttribute(UnmanagedType.I1)]
        private static extern bool OptGreeksFeature_get_update_interval(out uint interval);

        /// <summary> 
        /// Set the time interval in seconds for feature messages
        /// </summary>
        /// <param name="interval"> time interval in seconds</param>
        /// <returns> true on success, false on failure</returns>
        [DllImport("zennorex_vc141_x86_win64d", CharSet = CharSet.Ansi)]
        [return: MarshalAsAttribute(UnmanagedType.I1)]
        private static extern bool OptGreeksFeature_set_update_interval(uint interval);


        /// <summary> 
        ///  Get the calculated mid  flag which is true if the mid price used in the greek calculation is calculated
        ///  and false if the feature calculates the mid price from the bid and ask prices for any greek calulation
        /// </summary>
        /// <param name="interval">true if calculated midprice is used, false if the mid price is calculated</param>
        /// <returns>true on success, false on a failure</returns>
        [DllImport("zennorex_vc141_x86_win64d", CharSet = CharSet.Ansi)]
        [return: MarshalAsAttribute(UnmanagedType.I1)]
        private static extern bool OptGreeksFeature_get_use_calculated_mid_price(out bool interval);

        /// <summary> 
        /// Set the calculated mid price flag, if true use the calculated mid price for greek computation
        /// and if false calculate a mid price from the bid and ask prices
        /// </summary>
        /// <param name="interval"> true if the calculated mid price should be used </param>
        /// <returns> true on success, false on failure</returns>
        [DllImport("zennorex_vc141_x86_win64d", CharSet = CharSet.Ansi)]
        [return: MarshalAsAttribute(UnmanagedType.I1)]
        private static extern bool OptGreeksFeature_set_use_calculated_mid_price(bool interval);

        /// <!--PUBLIC-->

        /// <summary>
        /// Get the time interval in seconds for feature messages
        /// </summary>
        /// <returns>Time interval in seconds</returns>
        /// <exception cref="DatafeedException">Default on an error</exception>
        public static uint UpdateInterval
        {
            // Reads the interval from the native library each time; nothing is cached here, so two
            // reads can differ if the library changes it in between.
            get
            {
                // Filled only by the native call; its value is returned only when that call
                // reports success.
                uint interval;

                // A false result becomes an exception, so callers never see a partial or default
                // interval.
                if (!OptionsGreeksFeature.OptGreeksFeature_get_update_interval(out interval))
                {
                    // The native call gives no error code, so every failure is reported as
                    // ErrorCode.Unknown.
                    throw new DatafeedException(ErrorCode.Unknown, "UpdateInterval.get", "Wrapper failure in OptGreeks UpdateInterval property get");
                }

                return interval;
            }


            set
            {

                // The value goes to the library unchecked; zero or any other range rule is left to
                // the native side, and a rejected value surfaces as the exception below.
                if (!OptionsGreeksFeature.OptGreeksFeature_set_update_interval(value))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "UpdateIntervl.set", "Wrapper failure in OptGreeks UpdateInterval property set");
                }

            }
        }

        /// <summary>
        /// <para> Get the calculated mid price flag, true if the mid price used in calculation was a valid calculated mid price</para>
        /// <para> and false if the mid price was calculated by the feature</para> 
        /// </summary>
        /// <returns> true if calculated mid price is used in calculations, and false if its calculated by the emulator </returns>
        /// <exception cref="DatafeedException">Default on an error</exception>
        public static bool UseCalculatedMidPrice
        {
            // The out flag is marshalled as a bool, while the return value is forced to a one-byte
            // I1, so the two use different native sizes.
            get
            {
                bool calc;

                // As with the interval, a failed read throws rather than returning false, because
                // false is a valid flag value here.
                if (!OptionsGreeksFeature.OptGreeksFeature_get_use_calculated_mid_price(out calc))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "UseCalculatedMidPrice.get", "Wrapper failure in OptGreeks UseCalculatedMidPrice property get");
                }

                return calc;
            }

            set
            {
                // The setting is applied globally through a static native call, so it affects
                // every user of the feature in the process.
                if (!OptionsGreeksFeature.OptGreeksFeature_set_use_calculated_mid_price(value))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "UseCalculatedMidPrice.set", "Wrapper failure in OptGreeks UseCalculatedMidPrice property set");
                }
            }
        }
    }

}
