/*
 * Wraps a native key/counter object in a managed Component. Each constructor asks NativeModule for
 * a 4-byte block, builds the native object in it (empty, from a native pointer, or from another
 * wrapper's pointer) and stores the result in m_key_counter. GetKey and GetCounter read text
 * through that pointer and copy it into managed strings, throwing when the pointer is null.
 * Dispose(true) clears and frees the native object through ReleaseKeyCounter, after which the
 * getters throw.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace CyveLia.Datafeed
{
    public class KeyCounter : System.ComponentModel.Component
    {
        /// <summary>
        /// Null when NativeModule.New returned no memory, when copied from a wrapper whose pointer
        /// was null, or after ReleaseKeyCounter; each getter checks for this.
        /// </summary>
        private unsafe fire.KeyCounter* m_key_counter;

        /// <summary>
        /// Builds a new native object from key_counter in a fresh block rather than adopting the
        /// given pointer.
        /// </summary>
        public unsafe KeyCounter(fire.KeyCounter* key_counter)
        {
            bool succeeded = false;
            try
            {
                // The same size, 4, is passed to every Delete of this block.
                fire.KeyCounter* allocationPtr = (fire.KeyCounter*)NativeModule.New(4u);
                bool creationSucceeded = false;
                fire.KeyCounter* created;
                try
                {
                    // A null block skips construction and leaves created null, so the wrapper
                    // exists but its getters throw ArgumentNullException.
                    if (allocationPtr != null)
                    {
                        created = NativeModule.ConstructKeyCounter(allocationPtr, key_counter);
                    }
                    else
                    {
                        created = null;
                    }
                    creationSucceeded = true;
                }
                finally
                {
                    // creationSucceeded is still false only if the native constructor threw, and
                    // the block is then freed before the exception leaves.
                    if (!creationSucceeded)
                    {
                        NativeModule.Delete((void*)allocationPtr, 4u);
                    }
                }
                m_key_counter = created;
                // Keeps this instance reachable until the pointer has been stored.
                GC.KeepAlive(this);
                succeeded = true;
            }
            finally
            {
                // Any exception escaping the body disposes the Component base before it
                // propagates.
                if (!succeeded)
                {
                    base.Dispose(true);
                }
            }
        }

        // Create an instance of this type initialized with the same data as
        // the specified other instance.
        //
        // Note that this is a copy (not reference) semantic. The new object
        // is independent from the old one.
        public unsafe KeyCounter(KeyCounter other)
        {
            bool succeeded = false;
            try
            {
                // Only other's pointer is checked, so a null other throws NullReferenceException
                // here; a null pointer is copied as null without allocating.
                if (other.m_key_counter == null)
                {
                    m_key_counter = null;
                    succeeded = true;
                    return;
                }
                fire.KeyCounter* allocationPtr = (fire.KeyCounter*)NativeModule.New(4u);
                bool creationSucceeded = false;
                fire.KeyCounter* created;
                try
                {
                    if (allocationPtr != null)
                    {
                        created = NativeModule.ConstructKeyCounter(allocationPtr, other.m_key_counter);
                    }
                    else
                    {
                        created = null;
                    }
                    creationSucceeded = true;
                }
                finally
                {
                    if (!creationSucceeded)
                    {
                        NativeModule.Delete((void*)allocationPtr, 4u);
                    }
                }
                m_key_counter = created;
                GC.KeepAlive(this);
                succeeded = true;
            }
            finally
            {
                if (!succeeded)
                {
                    base.Dispose(true);
                }
            }
        }

        public unsafe KeyCounter()
        {
            bool succeeded = false;
            try
            {
                fire.KeyCounter* allocationPtr = (fire.KeyCounter*)NativeModule.New(4u);
                bool creationSucceeded = false;
                fire.KeyCounter* created;
                try
                {
                    if (allocationPtr != null)
                    {
                        created = NativeModule.ConstructKeyCounter(allocationPtr);
                    }
                    else
                    {
                        created = null;
                    }
                    creationSucceeded = true;
                }
                finally
                {
                    if (!creationSucceeded)
                    {
                        NativeModule.Delete((void*)allocationPtr, 4u);
                    }
                }
                m_key_counter = created;
                GC.KeepAlive(this);
                succeeded = true;
            }
            finally
            {
                if (!succeeded)
                {
                    base.Dispose(true);
                }
            }
        }

        /// <summary>
        /// Runs the native clear before freeing the block, then nulls the field so a second call
        /// finds null and frees nothing.
        /// </summary>
        private unsafe void ReleaseKeyCounter()
        {
            fire.KeyCounter* key_counter = m_key_counter;
            if (key_counter != null)
            {
                NativeModule.ClearKeyCounter(key_counter);
                NativeModule.Delete((void*)key_counter, 4u);
            }
            m_key_counter = null;
        }

        public unsafe string GetKey()
        {
            fire.KeyCounter* key_counter = m_key_counter;
            if (key_counter == null)
            {
                throw new ArgumentNullException("KeyCounter is null", "key_counter");
            }
            // The native text is copied into a new managed string, so the result stays valid after
            // the native object is freed.
            string key = new string(NativeModule.GetKey(key_counter));
            GC.KeepAlive(this);
            return key;
        }

        public unsafe string GetCounter()
        {
            msclr.interop.marshal_context str_context = new msclr.interop.marshal_context();
            string counter;
            try
            {
                fire.KeyCounter* key_counter = m_key_counter;
                // As in GetKey, a released or never-allocated wrapper throws ArgumentNullException
                // naming key_counter.
                if (key_counter == null)
                {
                    throw new ArgumentNullException("KeyCounter is null", "key_counter");
                }
                counter = new string(NativeModule.GetCounter(key_counter));
            }
            finally
            {
                ((IDisposable)str_context).Dispose();
            }
            GC.KeepAlive(this);
            return counter;
        }

        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // Only the disposing path releases the native object; the path with disposing false
            // goes straight to the base.
            if (disposing)
            {
                try
                {
                    ReleaseKeyCounter();
                }
                finally
                {
                    // The finally makes the base Dispose run even if ReleaseKeyCounter throws.
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }
    }
}
