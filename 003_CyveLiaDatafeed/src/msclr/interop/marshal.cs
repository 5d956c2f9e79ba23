using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace msclr.interop
{
   /// <summary>
   /// Base class of the nodes kept by a marshalling context.
   /// </summary>
   internal class context_node_base
   {
      public static bool _Needs_Context = true;
   }

   /// <summary>
   /// Context associated with a particular marshalling operation.
   /// All marshalled data is destroyed when the context is disposed.
   /// </summary>
   internal partial class marshal_context : IDisposable
   {
      /// <summary>
      /// List of objects that need clean up when the context gets disposed.
      /// </summary>
      internal readonly LinkedList<object> _clean_up_list = new LinkedList<object>();

      /// <summary>
      /// Constructor.
      /// </summary>
      public marshal_context()
      {
      }

      /// <summary>
      /// Cleans up all disposable objects in the context.
      /// </summary>
      private void clean_up()
      {
         // Disposes nodes in insertion order. Entries that aren't IDisposable are skipped, and the
         // list is cleared afterwards, so a second Dispose disposes nothing again.
         foreach (object pointer in _clean_up_list)
         {
            IDisposable disp = pointer as IDisposable;
            if (disp != null)
               disp.Dispose();
         }
         _clean_up_list.Clear();
      }

      /// <summary>
      /// Only an explicit Dispose frees the nodes. A finalizer run passes false, and each holder
      /// then releases its own memory through its own finalizer.
      /// </summary>
      protected virtual void Dispose(bool disposing)
      {
         if (disposing)
            clean_up();
      }

      public void Dispose()
      {
         Dispose(true);
         // Nothing is left for a finalizer to do once the nodes are disposed.
         GC.SuppressFinalize(this);
      }

      public class ContextScope
      {
      }
   }

   /// <summary>
   /// Holds a native character array that is deleted on clean up.
   /// </summary>
   internal class NativePointerHolder : context_node_base, IDisposable
   {
      private unsafe sbyte* _ptr;

      ~NativePointerHolder()
      {
         Dispose(false);
      }

      /// <summary>
      /// Frees the native array. It is reached from both Dispose and the finalizer, and _ptr is
      /// reset afterwards, so each extra call deletes nothing.
      /// </summary>
      private unsafe void destruct()
      {
         if (_ptr != null)
         {
            NativeMethods.DeleteArray((void*)_ptr);
            _ptr = null;
         }
      }

      [HandleProcessCorruptedStateExceptions]
      protected virtual void Dispose(bool disposing)
      {
         destruct();
      }

      public void Dispose()
      {
         Dispose(true);
         GC.SuppressFinalize(this);
      }
   }

   /// <summary>
   /// Holds a unicode copy of a .NET string in global memory.
   /// </summary>
   internal class UnicodeStringHolder : context_node_base, IDisposable
   {
      private IntPtr _ip;

      /// <summary>
      /// The caller's pointer aims into memory this holder owns. It stays valid only until the
      /// holder is disposed or finalized.
      /// </summary>
      public unsafe UnicodeStringHolder(char** _to_object, string _from_object)
      {
         _ip = Marshal.StringToHGlobalUni(_from_object);
         *_to_object = (char*)_ip.ToPointer();
      }

      ~UnicodeStringHolder()
      {
         Dispose(false);
      }

      private void destruct()
      {
         // Skips the free when no buffer was allocated.
         if (_ip != IntPtr.Zero)
         {
            Marshal.FreeHGlobal(_ip);
            _ip = IntPtr.Zero;
         }
      }

      [HandleProcessCorruptedStateExceptions]
      protected virtual void Dispose(bool disposing)
      {
         destruct();
      }

      public void Dispose()
      {
         Dispose(true);
         GC.SuppressFinalize(this);
      }
   }

   /// <summary>
   /// Holds a BSTR copy of a .NET string.
   /// </summary>
   internal class BstrStringHolder : context_node_base, IDisposable
   {
      private IntPtr _ip;

      /// <summary>
      /// The written pointer addresses the BSTR's character data. It is valid only while this
      /// holder is alive.
      /// </summary>
      public unsafe BstrStringHolder(char** _to_object, string from)
      {
         _ip = Marshal.StringToBSTR(from);
         *_to_object = (char*)_ip.ToPointer();
      }

      ~BstrStringHolder()
      {
         Dispose(false);
      }

      private void destruct()
      {
         // Skips the free when no BSTR was allocated.
         if (_ip != IntPtr.Zero)
         {
            Marshal.FreeBSTR(_ip);
            _ip = IntPtr.Zero;
         }
      }

      [HandleProcessCorruptedStateExceptions]
      protected virtual void Dispose(bool disposing)
      {
         destruct();
      }

      public void Dispose()
      {
         Dispose(true);
         GC.SuppressFinalize(this);
      }
   }
}
