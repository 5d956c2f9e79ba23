using System;
using System.Runtime.InteropServices;
namespace CyveLia.Datafeed
{
  /// <summary>
  /// A C# class wrapping the
  /// KeyCounter class from the native
  /// CyveLia V3 RTC4 library.
  /// </summary>
  public class KeyCounter : IDisposable
  {

    /// <summary>
    /// Creates a new KeyCounter
    /// </summary>
    [DllImport("fdsrtc_vc143_win32d", CharSet = CharSet.Ansi)]
    private static extern IntPtr
    KeyCounter_new();

    /// <summary>
    /// Creates a new KeyCounter from specified Key and Counter values
    /// </summary>
    /// <param name="key">extended symbol</param>
    /// <param name="counter">Datafeed counter</param>
    [DllImport("fdsrtc_vc143_win32d", CharSet = CharSet.Ansi)]
    private static extern IntPtr
    KeyCounter_new_from_args(IntPtr key, IntPtr counter);

    /// <summary>
    /// Creates a new copy of othet KeyCounter
    /// </summary>
    /// <param name="other">other KeyCounter to be copied</param>
    [DllImport("fdsrtc_vc143_win32d")]
    private static extern IntPtr
    KeyCounter_new_copy(IntPtr // KeyCounter*
                        other);

    /// <summary>
    /// Creates a new KeyCounter by moving the
    /// data from othet KeyCounter
    /// </summary>
    /// <param name="other">other KeyCounter to be moved</param>
    [DllImport("fdsrtc_vc143_win32d")]
    private static extern IntPtr
    KeyCounter_new_move(
                        IntPtr // KeyCounter*
                        other);

    /// <summary>
    /// Deletes given KeyCounter
    /// </summary>
    /// <param name="k">Pointer to KeyCounter to be deleted</param>
    [DllImport("fdsrtc_vc143_win32d", CharSet = CharSet.Ansi)]
    private static extern void
    KeyCounter_delete(IntPtr // KeyCounter*
                       k);

    /// <summary>
    /// Gets the key
    /// </summary>
    /// <param name="k">the KeyCounter</param>
    /// <param name='key'>The key value</param>
    [DllImport("fdsrtc_vc143_win32d", CharSet = CharSet.Ansi)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool
    KeyCounter_get_key(IntPtr k, out IntPtr key);

    /// <summary>
    /// Gets the counter
    /// </summary>
    /// <param name="k">the KeyCounter</param>
    /// <param name='counter'>The counter value</param>
    [DllImport("fdsrtc_vc143_win32d", CharSet = CharSet.Ansi)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool
    KeyCounter_get_counter(IntPtr k, out IntPtr counter);

    // Given pointer to KeyCounter implementation at mImpl
    internal IntPtr mImpl;
    /// <summary>
    /// Set once Dispose has run, so KeyCounter_delete is called at most once. Key and Counter check
    /// it before touching mImpl.
    /// </summary>
    internal bool disposed = false;

    /// <summary>
    /// Creates a new KeyCounter
    /// </summary>
    public KeyCounter()
    {
      mImpl = KeyCounter_new();
      if (mImpl == IntPtr.Zero)
      {
        throw new DatafeedException(ErrorCode.Unknown, "KeyCounter", "Failed to create new noarg KeyCounter");
      }
      disposed = false;
    }

    /// <summary>
    /// Creates a new KeyCounter from the given Key/Counter strings
    /// </summary>
    public KeyCounter(string key, string counter)
    {
      // Null arguments become empty strings, so the native constructor never receives a null
      // pointer.
      IntPtr key_ptr = Marshal.StringToHGlobalAnsi(key ?? "");
      IntPtr counter_ptr = Marshal.StringToHGlobalAnsi(counter ?? "");
      mImpl = KeyCounter_new_from_args(key_ptr, counter_ptr);
      // The ANSI buffers are freed right after the call, including when it fails. The native
      // object therefore cannot depend on these buffers afterwards.
      Marshal.FreeHGlobal(key_ptr);
      Marshal.FreeHGlobal(counter_ptr);

      if (mImpl == IntPtr.Zero)
      {
        throw new DatafeedException(ErrorCode.Unknown, "KeyCounter", "Failed to create new KeyCounter from arguments (" + key + "," + counter + ")");
      }

      disposed = false;
    }

    /// <summary>
    /// Creates a new KeyCounter from the given copy
    /// </summary>
    public KeyCounter(KeyCounter other)
    {
      // A null source, or one with no native object, yields a default KeyCounter instead of
      // throwing.
      if (other == null || other.mImpl == IntPtr.Zero)
      { // create standard KeyCounter
        mImpl = KeyCounter_new();
      } else {
        // copy the other
        mImpl = KeyCounter_new_copy(other.mImpl);
      }

      if (mImpl == IntPtr.Zero)
      {
        throw new DatafeedException(ErrorCode.Unknown, "KeyCounter", "Failed to create new KeyCounter from Copy");
      }
      disposed = false;
    }

    /// <summary>
    /// Clean up from mImpl
    /// </summary>
    public void Dispose()
    {
      Dispose(true);
      // After explicit disposal the finalizer is skipped, so native memory is not released a
      // second time.
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Native memory is freed on both paths. disposing is true from Dispose and false from the
    /// finalizer, and only mImpl is touched either way.
    /// </summary>
    protected void Dispose(bool disposing)
    {
      if (!this.disposed)
      {
        // The finalizer still runs on an object whose constructor threw. That object has mImpl
        // zero, and this check skips the delete for it.
        if (mImpl != IntPtr.Zero)
        {
          KeyCounter_delete(mImpl);
          mImpl = IntPtr.Zero;
        }
        // mark now as being disposed
        this.disposed = true;
      }
    }

    /// <summary>
    /// Destructor to take care of disposal if needed
    /// </summary>
    ~KeyCounter()
    {
      Dispose(false);
    }

    /// <summary>
    /// returns the key if exists in request;
    /// </summary>
    public string Key
    {
      get
      {
        if (disposed)
          throw new ObjectDisposedException("KeyCounter", "Key property called on Disposed KeyCounter");

        IntPtr key_ptr;
        // The return flag reports native failure. Success with a zero pointer means no key and
        // maps to an empty string.
        if (! KeyCounter_get_key(mImpl, out key_ptr))
        {
          throw new DatafeedException(ErrorCode.Unknown, "Key.get", "KeyCounter Key property failed");
        }

        if (key_ptr == IntPtr.Zero) {
          return "";
        }

        // The text is copied into a managed string, and the native buffer is not released here.
        string key = Marshal.PtrToStringAnsi(key_ptr);
        return key;
      }
    }

    /// <summary>
    /// returns the counter if exists in request;
    /// </summary>
    public string Counter
    {
      get
      {
        if (disposed)
          throw new ObjectDisposedException("KeyCounter", "Counter property called on Disposed KeyCounter");

        IntPtr counter_ptr;
        if (! KeyCounter_get_counter(mImpl, out counter_ptr))
        {
          throw new DatafeedException(ErrorCode.Unknown, "Counter.get", "KeyCounter Counter property failed");
        }

        if (counter_ptr == IntPtr.Zero) {
          return "";
        }

        string counter = Marshal.PtrToStringAnsi(counter_ptr);
        return counter;
      }
    }

    /// <summary>
    /// toString that returns Key and Counter values
    /// </summary>
    public override string ToString()
    {
      // Reads both properties, so this throws ObjectDisposedException after disposal.
      return "Key: " + Key + "\nCounter: " + Counter;
    }
  }

} // namespace CyveLia.Datafeed
