using System;

namespace msclr.interop
{
    internal class NativeBuffer : context_node_base, IDisposable
    {
        private unsafe sbyte* _ptr;

        /// <summary>
        /// The buffer is deleted on both Dispose and finalization; the pointer is not cleared
        /// afterwards.
        /// </summary>
        private unsafe void release()
        {
            NativeMethods.Delete((void*)_ptr);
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
