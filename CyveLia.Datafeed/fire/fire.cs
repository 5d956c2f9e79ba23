using System;

namespace fire
{
    /// <summary>
    /// The names that fire_csharp.cs (006) declares its imports with: the native library they bind
    /// to, the one the rest of the wrapper imports.
    /// </summary>
    public partial class fire
    {
        internal const string DllName = CyveLia.Datafeed.RTVersion.FDSRTC_LIB_NAME;
    }

    /// <summary>
    /// A native <c>const char*</c> argument, passed as the pointer itself.
    /// </summary>
    public struct const_char_p
    {
        public IntPtr Pointer;
    }
}
