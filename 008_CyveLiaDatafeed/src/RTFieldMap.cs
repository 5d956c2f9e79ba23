using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace CyveLia.Datafeed
{
  /// <summary>
  /// FieldMap used to access names and metadata of RT fields.
  /// </summary>
  public class RTFieldMap : IEnumerable<FieldDefinition>
  {
    internal const short DATE_VALUE_SZ = 8;
    internal const short TIME_VALUE_SZ = 6;
    internal const short TIME_MS_VALUE_SZ = 9;
    internal static Int32 RT_MAX_FIELD_NAME_SIZE = 128;
    internal static Int32 RT_MAX_FIELD_NAME_DESCR = 256;
    private static readonly Object sLock = new Object();
    private static RTFieldMap sFldMap = null;

    internal IntPtr mImpl;
    internal Boolean disposed;

    #region DLL Imports

    // Native return type is `rtfm_t *`
    [DllImport("fdsrtc_vc143_win32", EntryPoint = "RT_FieldMap_create")]
    private static extern IntPtr RT_FieldMap_create(IntPtr filename);

    // Native return type is `rtfm_t *`
    [DllImport("fdsrtc_vc143_win32", EntryPoint = "RT_FieldMap_create_from_data")]
    private static extern IntPtr RT_FieldMap_create_from_data(IntPtr data,
                                                              UInt32 size);

    // Native param type is `const rtfm_t *`
    [DllImport("fdsrtc_vc143_win32", EntryPoint = "RT_FieldMap_destroy")]
    private static extern void RT_FieldMap_destroy(IntPtr f);

    // Native param type is `rtfm_t *` and return type is `rtfm_err_t`
    [DllImport("fdsrtc_vc143_win32", EntryPoint = "RT_FieldMap_append_file")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern Boolean RT_FieldMap_append_file(IntPtr f,
                                                          IntPtr filename,
                                                          out ErrorCode err);

    // Native param type is `rtfm_t *` and return type is `rtfm_err_t`
    [DllImport("fdsrtc_vc143_win32", EntryPoint = "RT_FieldMap_append_data")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern Boolean RT_FieldMap_append_data(IntPtr f,
                                                          IntPtr data,
                                                          UInt32 size,
                                                          out ErrorCode err);

    // Native param type is `const rtfm_t *` and return type is `error_t`
    [DllImport("fdsrtc_vc143_win32", EntryPoint = "RT_FieldMap_get_name")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern Boolean RT_FieldMap_get_name(IntPtr f,
                                                       Int32 fid,
                                                       out IntPtr name);

    // Native param type is `const rtfm_t *` and return type is `error_t`
    [DllImport("fdsrtc_vc143_win32", EntryPoint = "RT_FieldMap_get_name_or_default")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern Boolean
      RT_FieldMap_get_name_or_default(IntPtr f,
                                      Int32 fid,
                                      IntPtr default_if_not_found,
                                      out IntPtr name);

    // Native param type is `const rtfm_t *` and return type is `error_t`
    [DllImport("fdsrtc_vc143_win32", EntryPoint = "RT_FieldMap_get_id")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern Boolean RT_FieldMap_get_id(IntPtr f,
                                                     IntPtr name,
                                                     out Int32 id);

    // Native param type is `const rtfm_t *` and return type is
    // `error_t`
    [DllImport("fdsrtc_vc143_win32", EntryPoint = "RT_FieldMap_get_id_and_type")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern Boolean RT_FieldMap_get_id_and_type(IntPtr f,
                                                              IntPtr name,
                                                              out RTFieldType type,
                                                              out Int32 id);

    // Native param type is `const rtfm_t *` and return type is
    // `error_t`
    [DllImport("fdsrtc_vc143_win32", EntryPoint = "RT_FieldMap_get_type")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern Boolean RT_FieldMap_get_type(IntPtr f,
                                                       Int32 fid,
                                                       out RTFieldType type);

    // Native param type is `const rtfm_t *` and return type is
    // `error_t`
    [DllImport("fdsrtc_vc143_win32", EntryPoint = "RT_FieldMap_count")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern Boolean RT_FieldMap_count(IntPtr f,
                                                    out UInt32 count);

    // Native param type is `const rtfm_t *` and return type is
    // `error_t`
    [DllImport("fdsrtc_vc143_win32", EntryPoint = "RT_FieldMap_get_name_by_idx")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern Boolean RT_FieldMap_get_name_by_idx(IntPtr f,
                                                              UInt32 idx,
                                                              out IntPtr name);

    // Native param type is `const rtfm_t *` and return type is
    // `error_t`
    [DllImport("fdsrtc_vc143_win32", EntryPoint = "RT_FieldMap_get_id_by_idx")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern Boolean RT_FieldMap_get_id_by_idx(IntPtr f,
                                                            UInt32 idx,
                                                            out Int32 id);

    // Native param type is `const rtfm_t *` and return type is
    // `error_t`
    [DllImport("fdsrtc_vc143_win32", EntryPoint = "RT_FieldMap_get_type_by_idx")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern Boolean RT_FieldMap_get_type_by_idx(IntPtr f,
                                                              UInt32 idx,
                                                              out RTFieldType type);

    #endregion

    /// <summary>
    /// The signature of the delegate function used to return field
    /// definition information.
    /// </summary>
    /// <param name="definition">The definition being returned to the callee</param>
    public delegate void HandleFieldDefinition(FieldDefinition definition);

    private RTFieldMap(IntPtr impl)
    {
      mImpl = impl;
      // A zero handle marks the object disposed from the start, so Dispose and the finalizer never
      // pass a zero handle to RT_FieldMap_destroy.
      disposed = (mImpl == IntPtr.Zero);
    }

    /// <summary>
    /// Only the static API ends an instance's life. Suppressing finalization keeps the finalizer
    /// from destroying the same handle a second time.
    /// </summary>
    private void Dispose()
    {
      this.Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The dispose method for this object that follows the standard C#
    /// dispose pattern. This class is disposable and so Dispose() and
    /// this method should be called when the class inside is no longer
    /// needed. Remember to call <c>GC.SuppressFinalize(this);</c> after
    /// cleaning up the unmanaged resources.
    /// </summary>
    /// <param name="disposing">
    /// If this is set to true, then this is being called directly or
    /// indirectly by the user's code and managed, as well as unmanaged,
    /// resources will be disposed of. If this is being called by the
    /// garbage collector, then this will be false, and only unmanaged
    /// resources will be freed safely.
    /// </param>
    protected void Dispose(bool disposing)
    {
      if (!disposed)
      {
        // release unmanaged resources here...
        if (mImpl != IntPtr.Zero)
        {
          RT_FieldMap_destroy(mImpl);
        }
        // Set after the destroy call so a repeated Dispose or a later finalizer run does nothing.
        disposed = true;
      }
    }

    /// <summary>
    /// Releases the resources used by this instance of a ALVATEC RT FieldMap.
    /// </summary>
    ~RTFieldMap()
    {
      if (!disposed) {
        // must not reference other objects since an object may have
        // already been finalized and lead to hard dependencies between
        // object finalizer methods. never reference static members in
        // the finalizer method
        Dispose(false);
      }
    }

    /// <summary>
    /// Reads sFldMap without locking; every caller in this class already holds sLock.
    /// </summary>
    internal static Boolean IsValid
    {
      get
      {
        return (sFldMap != null) && (!sFldMap.disposed);
      }
    }

    /// <summary>
    /// Creates a RT fieldmap from a fieldmap file and replaces the
    /// currently loaded field map with it.
    /// </summary>
    /// <exception cref="DatafeedException">The fieldmap cannot be created from the provided file</exception>
    /// <param name="filename">The path to the new fieldmap file</param>
    public static void Create(String filename)
    {
      // Null, empty and missing paths are rejected before taking the lock, so a bad argument never
      // disturbs the loaded map.
      if (String.IsNullOrEmpty(filename)) {
        throw new DatafeedException(ErrorCode.Inval, "Create",
                                    "filename cannot be null",
                                    new ArgumentNullException("filename"));
      } else if (!File.Exists(filename)) {
        throw new DatafeedException(ErrorCode.NotFound, "Create",
                                    ("File '" + filename +
                                     "' doesn't exist, current work dir: " +
                                     Directory.GetCurrentDirectory()),
                                    new FileNotFoundException("File '" +
                                                              filename +
                                                              "' doesn't exist, current work dir: " +
                                                              Directory.GetCurrentDirectory(),
                                                              filename));
      }

      // Loading, validating and swapping all happen under sLock, so readers on other threads never
      // see a half-replaced map.
      lock (sLock) {
        IntPtr pname = Marshal.StringToHGlobalAnsi(filename ?? "");
        IntPtr f = RT_FieldMap_create(pname);
        // The ANSI copy is freed right after the native call and before any check, so neither
        // throw path below can leak it.
        Marshal.FreeHGlobal(pname);
        if (f == IntPtr.Zero) {
          String msg = String.Format("Failed to create new fieldmap from file \"{0}\"", filename);
          throw new DatafeedException(ErrorCode.Unknown, "Create", msg);
        }
        // get the count to verify we were able to create the field map from the file
        UInt32 count;
        // A handle whose count cannot be read is destroyed here before throwing, so a rejected
        // file leaks no native map and never becomes the loaded one.
        if (!RT_FieldMap_count(f, out count)) {
          RT_FieldMap_destroy(f);
          String msg = String.Format("Unable to create new fieldmap from the provided file \"{0}\"", filename);
          throw new DatafeedException(ErrorCode.Unknown, "Create", msg);
        }
        // The new map is built and checked before the old one is disposed, so a failed load throws
        // and leaves the previously loaded map in place.
        var fldMap = new RTFieldMap(f);
        if ((sFldMap != null) && (!sFldMap.disposed)) {
          sFldMap.Dispose();
        }
        sFldMap = fldMap;
      }
    }

    /// <summary>
    /// Create a fieldmap from a String containing the contents of a fieldmap file
    /// </summary>
    /// <exception cref="DatafeedException">There was an issue creating the fieldmap</exception>
    /// <param name="data">The String with the fieldmap contents</param>
    public static void CreateFromString(String data)
    {
      lock (sLock) {
        // A null string is sent as empty text. Loading follows the same order as Create: build,
        // check the count, then replace.
        String spcData = data ?? String.Empty;
        IntPtr pData = Marshal.StringToHGlobalAnsi(spcData);
        IntPtr f = RT_FieldMap_create_from_data(pData, (UInt32)spcData.Length);
        Marshal.FreeHGlobal(pData);
        if (f == IntPtr.Zero) {
          String msg = String.Format("Failed to create new fieldmap from string \"{0}\"", data);
          throw new DatafeedException(ErrorCode.Unknown, "CreateFromString", msg);
        }
        // get the count to verify we were able to create the field map from the data
        UInt32 count;
        // As in Create, the unusable handle is destroyed before throwing and the current map stays
        // loaded.
        if (!RT_FieldMap_count(f, out count)) {
          RT_FieldMap_destroy(f);
          String msg = String.Format("Unable to create new fieldmap from the provided data \"{0}\"", data);
          throw new DatafeedException(ErrorCode.Unknown, "CreateFromString", msg);
        }
        var fldMap = new RTFieldMap(f);
        if ((sFldMap != null) && (!sFldMap.disposed)) {
          sFldMap.Dispose();
        }
        sFldMap = fldMap;
      }
    }

    /// <summary>
    /// The instance variable which points to the RTFieldMap. This is
    /// null if there is no previously created fieldmap or if it has
    /// been disposed of.
    /// </summary>
    public static RTFieldMap Instance
    {
      get
      {
        lock (sLock) {
          return (IsValid) ? (sFldMap) : null;
        }
      }
    }

    /// <summary>
    /// Call the delegate method with every field definition in the
    /// fieldmap.
    /// </summary>
    /// <param name="handler">The delegate to call for each field definition</param>
    public static void ForEach(HandleFieldDefinition handler)
    {
      lock (sLock) {
        // With no map loaded this does nothing. sLock stays held while the handler runs, so other
        // threads block on every RTFieldMap call until it returns; the same thread can still call
        // in because lock is reentrant.
        if (!IsValid) { return; }
        foreach (var def in sFldMap) {
          handler(def);
        }
      }
    }

    /// <summary>
    /// Destroys the internally loaded fieldmap.
    /// </summary>
    public static void Destroy()
    {
      lock (sLock) {
        if (sFldMap != null) {
          // Clearing the slot makes Instance return null, and later Append calls report "not
          // created" rather than ObjectDisposedException.
          sFldMap.Dispose();
          sFldMap = null;
        }
      }
    }

    /// <summary>
    /// Returns number of fields in fieldmap.
    /// </summary>
    public static UInt32 Count
    {
      get
      {
        lock (sLock) {
          // With no map loaded the count is 0 rather than an error.
          if (!IsValid) { return 0; }
          UInt32 count;
          if (!RT_FieldMap_count(sFldMap.mImpl, out count)) {
            throw new DatafeedException(ErrorCode.Unknown, "Count.get",
                                        "The wrapper encountered an error.");
          }
          return count;
        }
      }
    }

    /// <summary>
    /// Deprecated. Use Count instead.
    /// </summary>
    public static UInt32 Size {
      get {
        return Count;
      }
    }

    /// <summary>
    /// Loads field map records from the field map file and appends it
    /// to the currently loaded field map.
    /// </summary>
    /// <param name="filename">The path to the new fieldmap file</param>
    public static void AppendFile(String filename)
    {
      if (String.IsNullOrEmpty(filename)) {
        throw new DatafeedException(ErrorCode.Inval, "AppendFile",
                                    "filename cannot be null",
                                    new ArgumentNullException("filename"));
      } else if (!File.Exists(filename)) {
        throw new DatafeedException(ErrorCode.NotFound, "AppendFile",
                                    ("File '" + filename +
                                     "' doesn't exist, current work dir: " +
                                     Directory.GetCurrentDirectory()),
                                    new FileNotFoundException("File '" +
                                                              filename +
                                                              "' doesn't exist, current work dir: " +
                                                              Directory.GetCurrentDirectory(),
                                                              filename));
      }

      ErrorCode err;
      lock (sLock) {
        // Append needs a loaded map; an empty slot and a disposed map raise different exceptions.
        if (sFldMap == null) {
          var msg = "FieldMap was not created, create one with FieldMap.Create() first";
          throw new DatafeedException(ErrorCode.Inval, "AppendFile", msg);
        } else if (sFldMap.disposed) {
          throw new ObjectDisposedException("RTFieldMap");
        }
        IntPtr pname = Marshal.StringToHGlobalAnsi(filename ?? "");
        try {
          // A false return means the wrapper call itself failed. Otherwise err carries the native
          // result, which is checked after the lock is released.
          if (!RT_FieldMap_append_file(sFldMap.mImpl, pname, out err)) {
            String msg = String.Format("The wrapper encountered an error. Args: \"{0}\"", filename);
            throw new DatafeedException(ErrorCode.Unknown, "AppendFile", msg);
          }
        } finally {
          Marshal.FreeHGlobal(pname);
        }
      }
      // Native append errors surface with their own ErrorCode, while wrapper failures use Unknown.
      if (err != ErrorCode.NoError) {
        throw new DatafeedException(err, "AppendFile", "Error thrown while attempting to append fieldmap");
      }
    }

    /// <summary>
    /// Append the fieldmap records into the currently loaded field
    /// map.
    /// </summary>
    /// <param name="data">A string containing the data for the new fieldmap</param>
    public static void AppendString(String data)
    {
      ErrorCode err;
      lock (sLock) {
        if (sFldMap == null) {
          var msg = "FieldMap was not created, create one with FieldMap.Create() first";
          throw new DatafeedException(ErrorCode.Inval, "AppendFile", msg);
        } else if (sFldMap.disposed) {
          throw new ObjectDisposedException("RTFieldMap");
        }
        // Null data is appended as empty text.
        String spcData = data ?? String.Empty;
        IntPtr pData = Marshal.StringToHGlobalAnsi(spcData);
        try {
          if (!RT_FieldMap_append_data(sFldMap.mImpl, pData,
                                       (UInt32)spcData.Length, out err)) {
            String msg = String.Format("The wrapper encountered an error. Args: \"{0}\"", data);
            throw new DatafeedException(ErrorCode.Unknown, "AppendString", msg);
          }
        } finally {
          Marshal.FreeHGlobal(pData);
        }
      }
      if (err != ErrorCode.NoError) {
        throw new DatafeedException(err, "AppendString",
                                    "Error thrown while attempting to append string");
      }
    }

    /// <summary>
    /// Find name of the field or default value if field is not found.
    /// </summary>
    /// <param name="id">Field id.</param>
    /// <param name="defaultIfNotFound">Will be returned if field is not found</param>
    public static String GetFieldName(RTFieldId id,
                                      String defaultIfNotFound = "")
    {
      // An empty default goes to the one-argument overload, so both "" and the omitted default
      // yield String.Empty for an id without a name.
      if (String.IsNullOrEmpty(defaultIfNotFound)) {
        return GetFieldName((Int32)id);
      } else { // there is a default
        return GetFieldName((Int32)id, defaultIfNotFound);
      }
    }

    /// <summary>
    /// Find name of the field.
    /// </summary>
    /// <param name="fieldId">Field id.</param>
    public static String GetFieldName(Int32 fieldId)
    {
      lock (sLock) {
        if (!IsValid) { return String.Empty; }
        IntPtr pname;
        if (!RT_FieldMap_get_name(sFldMap.mImpl, fieldId, out pname)) {
          String msg = String.Format("The wrapper encountered an error. Args: {0}", fieldId);
          throw new DatafeedException(ErrorCode.Unknown, "GetFieldName", msg);
        }
        // A zero name pointer gives an empty string, the same result as when no map is loaded.
        if (pname == IntPtr.Zero) { return String.Empty; }
        return Marshal.PtrToStringAnsi(pname);
      }
    }

    /// <summary>
    /// Find name of the field or default value if field is not found.
    /// </summary>
    /// <param name="fieldId">Field id.</param>
    /// <param name="defaultIfNotFound">Will be returned if field is not found</param>
    public static String GetFieldName(Int32 fieldId, String defaultIfNotFound)
    {
      String fldName;
      lock (sLock) {
        // With no map loaded this returns String.Empty, not the caller's default.
        if (!IsValid) { return String.Empty; }
        // A null default is sent to native code as empty text. The check after the lock turns an
        // empty result back into null.
        IntPtr pdefault = Marshal.StringToHGlobalAnsi(defaultIfNotFound ?? "");
        try {
          IntPtr pname;
          if (!RT_FieldMap_get_name_or_default(sFldMap.mImpl, fieldId,
                                               pdefault, out pname)) {
            String msg = String.Format("The wrapper encountered an error. Args: {0}, \"{1}\"", fieldId, defaultIfNotFound);
            throw new DatafeedException(ErrorCode.Unknown, "GetFieldName", msg);
          }
          // A zero name pointer means native code gave no name, so the caller's default is used,
          // with a null default read as empty text like the one sent to native code.
          if (pname == IntPtr.Zero) {
            fldName = defaultIfNotFound ?? "";
          } else {
            fldName = Marshal.PtrToStringAnsi(pname);
          }
        } finally {
          Marshal.FreeHGlobal(pdefault);
        }
      }

      // An empty name is reported as null only when the caller passed a null default; any other
      // result passes through unchanged.
      if ((defaultIfNotFound == null) && (fldName.Equals(""))) {
        return null;
      } else {
        return fldName;
      }
    }

    /// <summary>
    /// Find id of the field.
    /// </summary>
    public static Int32 GetId(String fieldName)
    {
      Int32 id;
      lock (sLock) {
        // Returns 0 when no map is loaded, so that case cannot be told apart from an id of 0 by
        // the return value alone.
        if (!IsValid) { return 0; }
        IntPtr pname = Marshal.StringToHGlobalAnsi(fieldName ?? "");
        try {
          if (!RT_FieldMap_get_id(sFldMap.mImpl, pname, out id)) {
            String msg = String.Format("The wrapper encountered an error. Args: \"{0}\"", fieldName);
            throw new DatafeedException(ErrorCode.Unknown, "GetId", msg);
          }
        } finally {
          Marshal.FreeHGlobal(pname);
        }
      }
      return id;
    }

    /// <summary>
    /// Find id of the field.
    /// </summary>
    /// <param name="fieldName">Field name.</param>
    /// <param name="type">Type of the field.</param>
    /// <returns>The id of the field.</returns>
    public static Int32 GetId(String fieldName, out RTFieldType type)
    {
      Int32 id;
      lock (sLock) {
        if (!IsValid) {
          // With no map loaded the type is Reserved and the id is 0.
          type = RTFieldType.Reserved;
          return 0;
        }
        IntPtr pname = Marshal.StringToHGlobalAnsi(fieldName ?? "");
        try {
          if (!RT_FieldMap_get_id_and_type(sFldMap.mImpl, pname, out type, out id)) {
            String msg = String.Format("The wrapper encountered an error. Args: \"{0}\"", fieldName);
            throw new DatafeedException(ErrorCode.Unknown, "GetId", msg);
          }
        } finally {
          Marshal.FreeHGlobal(pname);
        }
      }
      return id;
    }

    /// <summary>
    /// Get field type.
    /// </summary>
    /// <param name="id">Field id.</param>
    public static RTFieldType GetType(RTFieldId id)
    {
      return GetType((Int32)id);
    }

    /// <summary>
    /// Get field type.
    /// </summary>
    /// <param name="fieldId">Field id.</param>
    public static RTFieldType GetType(Int32 fieldId)
    {
      lock (sLock) {
        // Reserved is returned when no map is loaded, not an exception.
        if (!IsValid) { return RTFieldType.Reserved; }
        RTFieldType type;
        if (!RT_FieldMap_get_type(sFldMap.mImpl, fieldId, out type)) {
          String msg = String.Format("The wrapper encountered an error. Args: {0}", fieldId);
          throw new DatafeedException(ErrorCode.Unknown, "GetType", msg);
        }
        return type;
      }
    }

    /// <summary>
    /// Get field type.
    /// </summary>
    /// <param name="fieldName">Field name.</param>
    public static RTFieldType GetType(String fieldName)
    {
      RTFieldType type;
      lock (sLock) {
        if (!IsValid) { return RTFieldType.Reserved; }
        IntPtr pname = Marshal.StringToHGlobalAnsi(fieldName ?? "");
        try {
          Int32 id;
          // Uses the combined id-and-type lookup and discards the id.
          if (!RT_FieldMap_get_id_and_type(sFldMap.mImpl, pname, out type, out id)) {
            String msg = String.Format("The wrapper encountered an error. Args: \"{0}\"", fieldName);
            throw new DatafeedException(ErrorCode.Unknown, "GetType", msg);
          }
        } finally {
          Marshal.FreeHGlobal(pname);
        }
      }
      return type;
    }

    /// <summary>
    /// Find the field definition by index.
    /// </summary>
    /// <returns>The field definition if found according to the parameters</returns>
    /// <param name="idx">The index of the entry to search for</param>
    public static FieldDefinition GetFieldByIdx(UInt32 idx)
    {
      // The private helpers below must run under sLock; these public wrappers take it for them.
      lock (sLock) {
        return GetFieldDefinition(idx);
      }
    }

    /// <summary>
    /// Find the field definition by id.
    /// </summary>
    public static FieldDefinition GetField(Int32 id)
    {
      lock (sLock) {
        return GetFieldDefinitionById(id);
      }
    }

    /// <summary>
    /// Find the field definition by id.
    /// </summary>
    public static FieldDefinition GetField(RTFieldId id)
    {
      lock (sLock) {
        return GetFieldDefinitionById((Int32)id);
      }
    }

    /// <summary>
    /// Find the field definition by name.
    /// </summary>
    /// <returns>The field definition for the named field.</returns>
    public static FieldDefinition GetField(String fieldName)
    {
      // The name is resolved to an id before the lock is taken here. With no map loaded GetId
      // yields 0, and the helper then throws Inval.
      Int32 id = GetId(fieldName);
      lock (sLock) {
        return GetFieldDefinitionById(id);
      }
    }

    // This should only be called after the lock has been acquired
    private static FieldDefinition GetFieldDefinitionById(Int32 id)
    {
      // Unlike the lookup methods above, these helpers throw when no map is loaded instead of
      // returning a default.
      if (sFldMap == null) {
        throw new DatafeedException(ErrorCode.Inval, "GetFieldDefinitionById",
                                    "FieldMap was not created, create one with FieldMap.Create() first");
      } else if (sFldMap.disposed) {
        throw new ObjectDisposedException("RTFieldMap");
      }
      IntPtr pname;
      if (!RT_FieldMap_get_name(sFldMap.mImpl, id, out pname)) {
        String msg = String.Format("The wrapper encountered an error. Args: {0}", id);
        throw new DatafeedException(ErrorCode.Unknown, "GetFieldDefinitionById", msg);
      }
      RTFieldType type;
      if (!RT_FieldMap_get_type(sFldMap.mImpl, id, out type)) {
        String msg = String.Format("The wrapper encountered an error. Args: {0}", id);
        throw new DatafeedException(ErrorCode.Unknown, "GetFieldDefinitionById", msg);
      }
      // A zero name pointer becomes an empty string, so Name is never null on this path.
      String name = (pname == IntPtr.Zero) ? (String.Empty) : Marshal.PtrToStringAnsi(pname);
      return new FieldDefinition((RTFieldId)id, name, type);
    }

    // This should only be called after the lock has been acquired
    private static FieldDefinition GetFieldDefinition(UInt32 index)
    {
      if (sFldMap == null) {
        throw new DatafeedException(ErrorCode.Inval, "GetFieldDefinition",
                                    "FieldMap was not created, create one with FieldMap.Create() first");
      } else if (sFldMap.disposed) {
        throw new ObjectDisposedException("RTFieldMap");
      }
      IntPtr pname;
      // Name, id and type come from three separate native calls at the same index. All three run
      // under the caller's lock, so the map cannot be swapped between them.
      if (!RT_FieldMap_get_name_by_idx(sFldMap.mImpl, index, out pname)) {
        String msg = String.Format("The wrapper encountered an error. Args: {0}", index);
        throw new DatafeedException(ErrorCode.Unknown, "GetFieldNameByIdx", msg);
      }
      Int32 id;
      if (!RT_FieldMap_get_id_by_idx(sFldMap.mImpl, index, out id)) {
        String msg = String.Format("The wrapper encountered an error. Args: {0}", index);
        throw new DatafeedException(ErrorCode.Unknown, "GetIdByIdx", msg);
      }
      RTFieldType type;
      if (!RT_FieldMap_get_type_by_idx(sFldMap.mImpl, index, out type)) {
        String msg = String.Format("The wrapper encountered an error. Args: {0}", index);
        throw new DatafeedException(ErrorCode.Unknown, "GetTypeByIdx", msg);
      }
      String name = (pname == IntPtr.Zero) ? (String.Empty) : Marshal.PtrToStringAnsi(pname);
      return new FieldDefinition((RTFieldId)id, name, type);
    }

    /// <summary>
    /// Enumerator over the field definitions of the currently loaded
    /// field map.
    /// </summary>
    public class FieldMapEnumerator : IDisposable, IEnumerator<FieldDefinition>
    {
      private UInt32 idx = 0;
      private UInt32 count = 0;
      private RTFieldMap map;
      private Boolean beforeFirstElement; // We use this rather than resetting idx to -1 so we can do bounds checking
      private Boolean disposed = false;

      /// <summary>
      /// Captures the map loaded at creation. With no map the enumerator starts past the end (idx
      /// 1, count 0), so MoveNext returns false at once.
      /// </summary>
      internal FieldMapEnumerator()
      {
        lock (sLock) {
          map = sFldMap;
          if (map == null) {
            count = 0;
            beforeFirstElement = false;
            idx = 1;
            disposed = false;
          } else {
            if (map.disposed) {
              throw new ObjectDisposedException("RTFieldMap");
            }
            idx = 0;
            // Count takes sLock again, which does not deadlock because lock is reentrant on the
            // same thread. The count is fixed here, so later appends are not seen by this
            // enumerator.
            count = Count;
            beforeFirstElement = true;
            disposed = false;
          }
        }
      }

      #region Enumerator

      /// <summary>
      /// Implementation of dispose for IDispose
      /// </summary>
      public void Dispose()
      {
        if (!disposed) {
          // We don't dispose the native resources here,
          // only the field map itself does
          disposed = true;
        }
      }

      /// <summary>
      /// Get the field definition at the current position of the
      /// enumerator.
      /// </summary>
      public FieldDefinition Current
      {
        get {
          lock (sLock) {
            // Throws once the captured map is disposed, for example after Create or Destroy has
            // replaced it.
            if (map.disposed) {
              throw new ObjectDisposedException("RTFieldMap.Enumerator");
            }
            if (beforeFirstElement) {
              throw new InvalidOperationException("Enumerator positioned before first element - use MoveNext() first");
            }
            if (idx >= count) {
              throw new InvalidOperationException("Enumerator positioned after last element - use Reset()");
            }
            // Each access reads the definition from native code again; nothing is cached.
            return GetFieldDefinition(idx);
          }
        }
      }

      Object IEnumerator.Current
      {
        get { return Current; }
      }

      private Object Current2
      {
        get { return Current; }
      }

      /// <summary>
      /// Move to the next field definition.
      /// </summary>
      public Boolean MoveNext()
      {
        // The first call only leaves the before-first state, with idx still 0. Later calls
        // advance, and the enumerator stops when idx reaches count. Example: count 3 visits
        // positions 0, 1 and 2, then returns false.
        if (beforeFirstElement) {
          beforeFirstElement = false;
          return idx < count;
        } else {
          return ++idx < count;
        }
      }

      /// <summary>
      /// Resets the enumerator to the first element.
      /// </summary>
      public void Reset()
      {
        // Rewinds without rereading the count taken at construction.
        beforeFirstElement = true;
        idx = 0;
      }

      #endregion
    }

    /// <summary>
    /// Returns enumerator to iterate over all fields in field map.
    /// </summary>
    public static IEnumerator<FieldDefinition> Enumerator
    {
      get
      {
        lock (sLock) {
          // Returns null when no map is loaded, whereas GetEnumerator yields an empty enumeration.
          return (IsValid) ? sFldMap.GetEnumerator() : null;
        }
      }
    }

    /// <summary>
    /// Iterator over all fields in field map.
    /// </summary>
    public IEnumerator<FieldDefinition> GetEnumerator()
    {
      // Enumerates whichever map is in the static slot when called. That is this instance only
      // while it is still the loaded one.
      return new FieldMapEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return new FieldMapEnumerator();
    }

    /// <summary>
    /// Iterator over all fields in field map.
    /// </summary>
    public IEnumerator GetEnumeratorBase()
    {
      return GetEnumerator();
    }
  }
}
