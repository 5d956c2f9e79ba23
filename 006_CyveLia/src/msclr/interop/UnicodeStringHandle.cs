/*
 * Copies a string into HGlobal memory as UTF-16, writes its address to the caller's pointer, and
 * frees that memory on Dispose or at finalization.
 */
using System;
using System.Runtime.InteropServices;

namespace msclr.interop
{
    internal class UnicodeStringHandle : context_node_base, IDisposable
    {
        private IntPtr _ip;

        /// <summary>
        /// The caller's pointer dangles once this handle is released, so the handle must outlive
        /// every native use of the string.
        /// </summary>
        public unsafe UnicodeStringHandle(char** _to_object, string _from_object)
        {
            _ip = Marshal.StringToHGlobalUni(_from_object);
            *_to_object = (char*)_ip.ToPointer();
        }

        private void release()
        {
            // Reset to zero after freeing, so a second Dispose does nothing.
            if (_ip != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_ip);
                _ip = IntPtr.Zero;
            }
        }

        ~UnicodeStringHandle()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            release();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
