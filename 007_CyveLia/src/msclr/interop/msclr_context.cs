// marshal_context.cs

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace msclr.interop
{
    /// <summary>
    /// Context node base class which serves static bool flag, if true, marshal_context needed
    /// </summary>
    internal class context_node_base
    {
        public static bool _Needs_Context = true;
    }

    /// <summary>
    /// Context node owning a native character buffer, released when disposed
    /// </summary>
    /// <seealso cref="context_node_base"/>
    internal class NativeHandleOwner : context_node_base, IDisposable
    {
        private unsafe sbyte* _ptr;

        /// <summary>
        /// Hands the native buffer back to the native array deleter; the pointer is cleared, so a
        /// second Dispose passes nothing again.
        /// </summary>
        private unsafe void Release()
        {
            if (_ptr != null)
            {
                NativeMethods.DeleteArray((void*)_ptr);
                _ptr = null;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            Release();
        }

        /// <summary>
        /// SuppressFinalize keeps the finalizer from releasing the buffer a second time after an
        /// explicit Dispose.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Destruct an instance of class "NativeHandleOwner"
        /// </summary>
        ~NativeHandleOwner()
        {
            Dispose(false);
        }
    }

    // Class to marshal string -> wchar_t*
    internal class UnicodeStringMarshaler : context_node_base, IDisposable
    {
        private IntPtr _ip;

        /// <summary>
        /// Allocates an unmanaged UTF-16 copy of the string and writes its address through the out
        /// pointer; that address stays valid only until this object is disposed.
        /// </summary>
        public unsafe UnicodeStringMarshaler(char** _to_object, string _from_object)
        {
            _ip = Marshal.StringToHGlobalUni(_from_object);
            *_to_object = (char*)_ip.ToPointer();
        }

        private void Release()
        {
            // The zero check covers a null input string, for which no unmanaged memory was
            // allocated.
            if (_ip != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_ip);
                _ip = IntPtr.Zero;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            Release();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~UnicodeStringMarshaler()
        {
            Dispose(false);
        }
    }

    internal partial class marshal_context : IDisposable
    {
        /// <summary>
        /// Holds every marshaler that this context created, so that one Dispose frees all of the
        /// native buffers together.
        /// </summary>
        internal readonly LinkedList<object> _clean_up_list = new LinkedList<object>();

        public class CleanupToken
        {
        }

        /// <summary>
        /// Items that are not IDisposable are skipped, and the list is cleared afterwards, so
        /// disposing twice does not dispose any node again.
        /// </summary>
        private void CleanUp()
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
        /// Cleanup runs only on an explicit Dispose; there is no finalizer, so a context that is
        /// never disposed relies on each node's own finalizer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                CleanUp();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    // Class to marshal string -> BSTR
    internal class BStrMarshaler : context_node_base, IDisposable
    {
        private IntPtr _ip;

        /// <summary>
        /// Allocates a BSTR copy of the string and exposes its character pointer, which stays valid
        /// until this object is disposed.
        /// </summary>
        public unsafe BStrMarshaler(char** _to_object, string from)
        {
            _ip = Marshal.StringToBSTR(from);
            *_to_object = (char*)_ip.ToPointer();
        }

        private void Release()
        {
            // A zero handle means nothing was allocated, so FreeBSTR is skipped.
            if (_ip != IntPtr.Zero)
            {
                Marshal.FreeBSTR(_ip);
                _ip = IntPtr.Zero;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            Release();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~BStrMarshaler()
        {
            Dispose(false);
        }
    }
}
