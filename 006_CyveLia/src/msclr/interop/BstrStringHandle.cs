/*
 * Copies a string into a native BSTR and gives its pointer to the caller. The BSTR is freed on
 * Dispose or, failing that, at finalization.
 */
using System;
using System.Runtime.InteropServices;

namespace msclr.interop
{
    internal class BstrStringHandle : context_node_base, IDisposable
    {
        private IntPtr _ip;

        /// <summary>
        /// The pointer written to _to_object stays valid only until this handle is released.
        /// </summary>
        public unsafe BstrStringHandle(char** _to_object, string from)
        {
            _ip = Marshal.StringToBSTR(from);
            *_to_object = (char*)_ip.ToPointer();
        }

        private void release()
        {
            // Reset after freeing, so a second dispose does nothing.
            if (_ip != IntPtr.Zero)
            {
                Marshal.FreeBSTR(_ip);
                _ip = IntPtr.Zero;
            }
        }

        ~BstrStringHandle()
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
