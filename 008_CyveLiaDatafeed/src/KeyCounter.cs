/*
 * Wraps a native key/counter object through P/Invoke and holds its handle in mImpl. Constructors
 * create the native object empty, from two strings, or as a copy of another instance. Each
 * constructor throws DatafeedException if the native call returns a null handle. The Key and
 * Counter getters read native strings through out pointers and copy them into managed strings.
 * Dispose or the finalizer deletes the native object once, after which both getters throw
 * ObjectDisposedException.
 */
using System;
using System.Runtime.InteropServices;

namespace CyveLia.Datafeed
{
    public class KeyCounter : IDisposable
    {
        [DllImport("fdsrtc_vc143_win32")]
        private static extern IntPtr KeyCounter_new();

        [DllImport("fdsrtc_vc143_win32")]
        private static extern IntPtr KeyCounter_new_from_args(IntPtr key, IntPtr counter);

        [DllImport("fdsrtc_vc143_win32")]
        private static extern IntPtr KeyCounter_new_copy(IntPtr other);

        [DllImport("fdsrtc_vc143_win32")]
        private static extern IntPtr KeyCounter_new_move(IntPtr other);

        [DllImport("fdsrtc_vc143_win32")]
        private static extern void KeyCounter_delete(IntPtr k);

        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool KeyCounter_get_key(IntPtr k, out IntPtr key);

        [DllImport("fdsrtc_vc143_win32")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool KeyCounter_get_counter(IntPtr k, out IntPtr counter);

        /// <summary>
        /// Handle to the native object, owned by this instance and released by Dispose. It is
        /// nonzero whenever a constructor returns normally.
        /// </summary>
        internal IntPtr mImpl;
        internal bool disposed = false;

        public KeyCounter()
        {
            mImpl = KeyCounter_new();
            if (mImpl == IntPtr.Zero)
                throw new DatafeedException(CyveLia.Datafeed.ErrorCode.Unknown, "KeyCounter", "Failed to create new noarg KeyCounter");
            this.disposed = false;
        }

        public KeyCounter(string key, string counter)
        {
            // Null arguments are sent as empty strings. Both ANSI buffers are freed as soon as the
            // native constructor returns, so the native side must copy the text rather than keep
            // these pointers.
            IntPtr k = Marshal.StringToHGlobalAnsi(key ?? "");
            IntPtr c = Marshal.StringToHGlobalAnsi(counter ?? "");
            mImpl = KeyCounter_new_from_args(k, c);
            Marshal.FreeHGlobal(k);
            Marshal.FreeHGlobal(c);
            if (mImpl == IntPtr.Zero)
                throw new DatafeedException(CyveLia.Datafeed.ErrorCode.Unknown, "KeyCounter", "Failed to create new KeyCounter from arguments (" + key + "," + counter + ")");
            this.disposed = false;
        }

        public KeyCounter(KeyCounter other)
        {
            // A null, disposed or handle-less source produces a fresh empty object instead of a
            // copy, so this constructor does not throw on such input.
            if (other == null || other.disposed || other.mImpl == IntPtr.Zero)
            {
                mImpl = KeyCounter_new();
            }
            else
            {
                mImpl = KeyCounter_new_copy(other.mImpl);
            }
            if (mImpl == IntPtr.Zero)
                throw new DatafeedException(CyveLia.Datafeed.ErrorCode.Unknown, "KeyCounter", "Failed to create new KeyCounter from Copy");
            this.disposed = false;
        }

        /// <summary>
        /// SuppressFinalize stops the finalizer from calling Dispose(false) later. That call would
        /// be a no-op anyway, because disposed is already true.
        /// </summary>
        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        protected void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                // The disposed flag makes repeated calls do nothing, so the native object is
                // deleted once. Both disposing paths release only this native handle.
                if (mImpl != IntPtr.Zero) KeyCounter_delete(mImpl);
                this.disposed = true;
            }
        }
        ~KeyCounter() { Dispose(false); }

        public string Key
        {
            get
            {
                if (this.disposed) { throw new ObjectDisposedException("KeyCounter", "Key property called on Disposed KeyCounter"); }
                IntPtr v;
                if (!KeyCounter_get_key(mImpl, out v))
                    throw new DatafeedException(CyveLia.Datafeed.ErrorCode.Unknown, "Key.get", "KeyCounter Key property failed");
                // A successful native call that yields a null pointer is returned as an empty
                // string, not null.
                if (v == IntPtr.Zero)
                    return "";
                return Marshal.PtrToStringAnsi(v);
            }
        }
        public string Counter
        {
            get
            {
                if (this.disposed) { throw new ObjectDisposedException("KeyCounter", "Counter property called on Disposed KeyCounter"); }
                IntPtr v;
                if (!KeyCounter_get_counter(mImpl, out v))
                    throw new DatafeedException(CyveLia.Datafeed.ErrorCode.Unknown, "Counter.get", "KeyCounter Counter property failed");
                if (v == IntPtr.Zero)
                    return "";
                return Marshal.PtrToStringAnsi(v);
            }
        }

        public override string ToString()
        {
            // Reads both properties, so it throws ObjectDisposedException on a disposed instance.
            // For key "A" and counter "1" it returns "Key: A\nCounter: 1".
            return "Key: " + Key + "\nCounter: " + Counter;
        }
    }
}
