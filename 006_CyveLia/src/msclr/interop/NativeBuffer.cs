using System;

namespace msclr.interop
{
    internal class NativeBuffer : context_node_base, IDisposable
    {
        private unsafe sbyte* _ptr;

        /// <summary>
        /// The buffer is deleted on both Dispose and finalization; the pointer is cleared
        /// afterwards.
        /// </summary>
        private unsafe void release()
        {
            if (_ptr != null)
            {
                NativeMethods.Delete((void*)_ptr);
                _ptr = null;
            }
        }

        ~NativeBuffer()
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
