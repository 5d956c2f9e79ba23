/*
 * Collects objects to clean up and, when the context is disposed, disposes each disposable one in
 * list order.
 */
using System;
using System.Collections.Generic;

namespace msclr.interop
{
    internal partial class marshal_context : IDisposable
    {
        internal readonly LinkedList<object> _clean_up_list = new LinkedList<object>();

        public marshal_context()
        {
        }

        private void release()
        {
            foreach (object item in _clean_up_list)
            {
                IDisposable disposable = item as IDisposable;
                if (disposable != null)
                    disposable.Dispose();
            }
            _clean_up_list.Clear();
        }

        /// <summary>
        /// There is no finalizer, so the list is released only through an explicit Dispose;
        /// Dispose(false) does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                release();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
