using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;

namespace CyveLia.Datafeed
{
    /// <summary> Workspace for the RTFieldMap wrapper to the fieldmap library
    /// 
    /// Defines the names / ids of the fields in a quote.  Will parse a table of field id,field type,field name
    /// 
    /// Where the contents of the FIELD_MAP file are something like ...
    /// 
    /// <pre>
    /// #     id  type   name
    /// #     --  ----   ----
    ///         5     0 COMPANY
    ///         8     0 ISIN
    ///         9     0 CUSIP6
    ///        12     0 EX_CODE
    ///        17     0 TICKER_SYMBOL
    ///        23     0 CURRENCY
    ///        25     0 IS_PRIMARY
    ///   </pre>
    /// 
    /// The 2nd column (type) uses the RTFieldType enum.  Each value indicates the type of the value that should be returned
    /// when calling getString() with that specific field id
    /// 
    /// The field map is read via Create() or CreateFromString() and can be extended via AppendFile() or AppendString().
    /// 
    /// @see RTValue, RTQuote
    /// </summary>
    public class RTFieldMap : IEnumerable<FieldDefinition>
    {
        /// <summary>
        /// This value and RT_MAX_FIELD_NAME_DESCR are static fields, not const, so code in this
        /// assembly could change them at run time. Any change must still match the native side.
        /// </summary>
        internal static int RT_MAX_FIELD_NAME_SIZE  = 128;           // Make sure to update in C landing code if changed!!
        internal static int RT_MAX_FIELD_NAME_DESCR = 256;           // Make sure to update in C landing code if changed!!

        internal const short DATE_VALUE_SZ          = 8;
        internal const short TIME_VALUE_SZ          = 6;
        internal const short TIME_MS_VALUE_SZ       = 9;

        /// <summary>
        /// sLock guards sFldMap and every native call made on its handle. The private helpers and
        /// IsValid read sFldMap without locking, so their callers must already hold sLock.
        /// </summary>
        private static readonly object sLock = new object();
        /// <summary>
        /// This is the one process-wide map. Create and CreateFromString replace it, and Destroy
        /// clears it to null.
        /// </summary>
        private static RTFieldMap sFldMap = null;

        internal IntPtr mImpl = IntPtr.Zero;                         //!< local reference to the implementation object (C structure)
        internal bool disposed = false;                             //!< whether this class has been unloaded / released from memory

        #region P/Invoke Methods

        [DllImport("fdsrtc_vc143_win64d")]
        static extern IntPtr RT_FieldMap_create(IntPtr filename);

        [DllImport("fdsrtc_vc143_win64d")]
        static extern IntPtr RT_FieldMap_create_from_data(IntPtr data, ulong size);

        [DllImport("fdsrtc_vc143_win64d")]
        static extern void RT_FieldMap_destroy(IntPtr f);

        /// <summary>
        /// I1 reads the native return value as a one-byte bool. Default bool marshaling uses the
        /// four-byte Win32 BOOL. The same applies to every bool-returning import below.
        /// </summary>
        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool RT_FieldMap_append_file(IntPtr f, IntPtr filename, out ErrorCode err);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool RT_FieldMap_append_data(IntPtr f, IntPtr data, ulong size, out ErrorCode err);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool RT_FieldMap_get_name(IntPtr f, int fid, out IntPtr name);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool RT_FieldMap_get_name_or_default(IntPtr f, int fid, IntPtr default_if_not_found, out IntPtr name);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool RT_FieldMap_get_id(IntPtr f, IntPtr name, out int id);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool RT_FieldMap_get_id_and_type(IntPtr f, IntPtr name, out RTFieldType type, out int id);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool RT_FieldMap_get_type(IntPtr f, int fid, out RTFieldType type);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool RT_FieldMap_count(IntPtr f, out uint count);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool RT_FieldMap_get_name_by_idx(IntPtr f, uint idx, out IntPtr name);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool RT_FieldMap_get_id_by_idx(IntPtr f, uint idx, out int id);

        [DllImport("fdsrtc_vc143_win64d")]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool RT_FieldMap_get_type_by_idx(IntPtr f, uint idx, out RTFieldType type);

        #endregion

        /// <summary>
        /// A zero handle is marked disposed at once. IsValid then reports false, and Dispose never
        /// passes the handle to RT_FieldMap_destroy.
        /// </summary>
        private RTFieldMap(IntPtr impl)
        {
            mImpl = impl;
            disposed = mImpl == IntPtr.Zero;
        }

        /// <summary>
        /// This is private, so an instance is released only when Create or CreateFromString
        /// replaces it, when Destroy runs, or by the finalizer.
        /// </summary>
        private void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected void Dispose(bool /*@unused*/ disposing)
        {
            // The disposed flag makes release idempotent, so the native handle is destroyed at
            // most once, whether Dispose or the finalizer gets there first.
            if (!disposed)
            {
                if (mImpl != IntPtr.Zero)
                {
                    RT_FieldMap_destroy(mImpl);
                }
                disposed = true;
            }
        }

        ~RTFieldMap()
        {
            if (!disposed)
            {
                // Call Dispose in case it wasn't called by user
                Dispose(false);
            }
        }

        /// <summary>
        /// Callers hold sLock, so the map cannot be swapped or disposed between this check and the
        /// native call that follows it.
        /// </summary>
        internal static bool IsValid
        {
            get
            {
                return sFldMap != null && !sFldMap.disposed;
            }
        }

        /// <summary> sets the main field map by reading the given file and parsing its lines.
        /// Any field map read previously is released and replaced.
        ///
        /// This should be the first thing a reader of the field map does prior to reading data, generally.
        ///
        /// Throws if <paramref name="filename"/> is empty, doesn't exist or can't be parsed.
        /// </summary>
        public static void Create(string filename)
        {
            // The argument checks run before the lock is taken, so a bad path never disturbs the
            // current map.
            if (string.IsNullOrEmpty(filename))
            {
                throw new DatafeedException(ErrorCode.Inval,
                    "Create",
                    "filename cannot be null",
                    new ArgumentNullException("filename")
                );
            }
            if (!File.Exists(filename))
            {
                throw new DatafeedException(ErrorCode.NotFound,
                    "Create",
                    "File '" + filename + "' doesn't exist, current work dir: " + Directory.GetCurrentDirectory(),
                    new FileNotFoundException("File '" + filename + "' doesn't exist, current work dir: " + Directory.GetCurrentDirectory(), filename)
                );
            }
            lock (sLock)
            {
                IntPtr utf8filenamePtr = Marshal.StringToHGlobalAnsi(filename ?? "");
                IntPtr fmPtr = RT_FieldMap_create(utf8filenamePtr);
                Marshal.FreeHGlobal(utf8filenamePtr);

                if (fmPtr == IntPtr.Zero)
                {
                    throw new DatafeedException(ErrorCode.Unknown,
                        "Create",
                        "Failed to create new fieldmap from file \"" + filename + "\""
                    );
                }

                // The count serves only as a check that the new map answers queries. On failure
                // the handle is destroyed here, because no RTFieldMap owns it yet.
                uint count;
                if (!RT_FieldMap_count(fmPtr, out count))
                {
                    RT_FieldMap_destroy(fmPtr);
                    throw new DatafeedException(ErrorCode.Unknown,
                        "Create",
                        "Unable to create new fieldmap from the provided file \"" + filename + "\""
                    );
                }

                // The new map is fully built before the old one is disposed. Any failure above
                // leaves the previous map in place and still usable.
                RTFieldMap new_fmap = new RTFieldMap(fmPtr);
                if (sFldMap != null && !sFldMap.disposed)
                {
                    sFldMap.Dispose();
                }
                sFldMap = new_fmap;
            }
        }

        /// <summary>
        /// Works like Create, but parses the given text instead of a file. Null is treated as empty
        /// text. Throws if the native side cannot build a map from it.
        /// </summary>
        public static void CreateFromString(string data)
        {
            lock (sLock)
            {
                string tmp = data ?? "";
                IntPtr c_data = Marshal.StringToHGlobalAnsi(tmp);
                // The size passed is the character count of tmp.
                IntPtr fmPtr = RT_FieldMap_create_from_data(c_data, (ulong)tmp.Length);
                Marshal.FreeHGlobal(c_data);

                if (fmPtr == IntPtr.Zero)
                {
                    throw new DatafeedException(ErrorCode.Unknown,
                        "CreateFromString",
                        "Failed to create new fieldmap from string \"" + data + "\""
                    );
                }

                uint count;
                if (!RT_FieldMap_count(fmPtr, out count))
                {
                    RT_FieldMap_destroy(fmPtr);
                    throw new DatafeedException(ErrorCode.Unknown,
                        "CreateFromString",
                        "Unable to create new fieldmap from the provided data \"" + data + "\""
                    );
                }

                // As in Create, the old map is released only after the replacement has passed the
                // count check.
                RTFieldMap new_fmap = new RTFieldMap(fmPtr);
                if (sFldMap != null && !sFldMap.disposed)
                {
                    sFldMap.Dispose();
                }
                sFldMap = new_fmap;
            }
        }

        /// <summary> find the current instance of the field map library, or null if none exists
        /// 
        ///  @return FieldMap instance, else null if destroy() has been called and no new field map read
        /// </summary>
        public static RTFieldMap Instance
        {
            get
            {
                lock (sLock)
                {
                    // Returns null rather than a disposed instance. A reference obtained here
                    // reads as disposed once a later Create, CreateFromString or Destroy replaces
                    // it.
                    return IsValid ? sFldMap : null;
                }
            }
        }

        /// <summary> call a handler function for each definition held in the field map
        /// 
        ///  @param handler function to call for each definition
        /// </summary>
        public static void ForEach(HandleFieldDefinition handler)
        {
            // The handler runs while sLock is held, so other threads calling into RTFieldMap wait
            // until ForEach returns. Calls from the handler on the same thread still get in,
            // because the lock is reentrant.
            lock(sLock)
            {
                // With no map loaded, the handler is never called.
                if (!IsValid)
                {
                    return;
                }
                foreach (FieldDefinition itr in sFldMap)
                {
                    handler(itr);
                }
            }
        }

        /// <summary> destroys any field map if it exists, making it impossible to use
        /// the field map subsequently.  To reinitialize it, Create() or CreateFromString()
        /// must be called again.
        /// </summary>
        public static void Destroy()
        {
            lock (sLock)
            {
                // Calling this again with no map loaded does nothing.
                if (sFldMap != null)
                {
                    sFldMap.Dispose();
                    sFldMap = null;
                }
            }
        }

        /// <summary> Return the number of definitions held in the fieldmap
        ///
        ///   Aliased to Size
        /// 
        /// @return the count of definitions held in fieldmap
        /// </summary>
        public static uint Count
        {
            get
            {
                lock (sLock)
                {
                    // Reports 0 when no map is loaded instead of throwing. A native failure on a
                    // loaded map does throw.
                    if (!IsValid)
                    {
                        return 0;
                    }
                    uint count;
                    if (!RT_FieldMap_count(sFldMap.mImpl, out count))
                    {
                        throw new DatafeedException(ErrorCode.Unknown,
                            "Count.get",
                            "The wrapper encountered an error."
                        );
                    }
                    return count;
                }
            }
        }
        /// <summary>
        /// Returns the same value as Count.
        /// </summary>
        public static uint Size
        {
            get
            {
                return Count;
            }
        }

        /// <summary>
        /// Append the contents of the given <paramref name="filename"/> to the current
        /// contents of the field map
        /// </summary>
        /// <param name="filename"></param>
        public static void AppendFile(string filename)
        {
            if (string.IsNullOrEmpty(filename))
            {
                throw new DatafeedException(ErrorCode.Inval,
                    "AppendFile",
                    "filename cannot be null",
                    new ArgumentNullException("filename")
                );
            }
            if (!File.Exists(filename))
            {
                throw new DatafeedException(ErrorCode.NotFound,
                    "AppendFile",
                    "File '" + filename + "' doesn't exist, current work dir: " + Directory.GetCurrentDirectory(),
                    new FileNotFoundException("File '" + filename + "' doesn't exist, current work dir: " + Directory.GetCurrentDirectory(), filename)
                );
            }
            ErrorCode ef = ErrorCode.NoError;
            lock (sLock)
            {
                // Unlike the lookups, appending requires a loaded map. Destroy leaves sFldMap
                // null, so after Destroy this throws Inval. A disposed instance throws
                // ObjectDisposedException instead.
                if (sFldMap == null)
                {
                    throw new DatafeedException(ErrorCode.Inval,
                        "AppendFile",
                        "FieldMap was not created, create one with FieldMap.Create() first"
                    );
                }
                if (sFldMap.disposed)
                {
                    throw new ObjectDisposedException("RTFieldMap");
                }

                // A null filename cannot reach this point, because the check above already
                // rejected it.
                IntPtr utf8filenamePtr = Marshal.StringToHGlobalAnsi(filename ?? "");
                bool appended;
                try
                {   
                    appended = RT_FieldMap_append_file(sFldMap.mImpl, utf8filenamePtr, out ef);
                }
                finally
                {
                    Marshal.FreeHGlobal(utf8filenamePtr);
                }

                // A false return is reported as Unknown before ef is examined.
                if (!appended)
                {
                    throw new DatafeedException(ErrorCode.Unknown,
                        "AppendFile",
                        "The wrapper encountered an error. Args: \"" + filename + "\""
                    );
                }
            }
            // The native call can return true and still set ef. That error is raised with its own
            // code, after the lock is released.
            if (ef != ErrorCode.NoError)
            {
                throw new DatafeedException(ef,
                    "AppendFile",
                    "Error thrown while attempting to append fieldmap"
                );
            }
        }

        /// <summary>
        /// Appends the contents of the given <paramref name="data"/> to the current
        /// contents of the field map
        /// </summary>
        /// <param name="data"></param>
        public static void AppendString(string data)
        {
            // Same rules as AppendFile, except that null data is appended as empty text and no
            // file checks run.
            ErrorCode ef = ErrorCode.NoError;
            lock (sLock)
            {
                if (sFldMap == null)
                {
                    throw new DatafeedException(ErrorCode.Inval,
                        "AppendFile",
                        "FieldMap was not created, create one with FieldMap.Create() first"
                    );
                }
                if (sFldMap.disposed)
                {
                    throw new ObjectDisposedException("RTFieldMap");
                }

                string tmp = data ?? "";
                IntPtr c_data = Marshal.StringToHGlobalAnsi(tmp);
                try
                {
                    // The size passed is the character count of tmp.
                    if (!RT_FieldMap_append_data(sFldMap.mImpl, c_data, (ulong)tmp.Length, out ef))
                    {
                        throw new DatafeedException(ErrorCode.Unknown,
                            "AppendString",
                            "The wrapper encountered an error. Args: \"" + data + "\""
                        );
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(c_data);
                }
            }
            if (ef != ErrorCode.NoError)
            {
                throw new DatafeedException(ef,
                    "AppendString",
                    "Error thrown while attempting to append string"
                );
            }
        }

        /// <summary>
        /// A null or empty default goes to the one-argument overload, which yields "" for an
        /// unknown id. A non-empty default goes through the native default lookup.
        /// </summary>
        public static string GetFieldName(RTFieldId id, string defaultIfNotFound = "")
        {
            if (string.IsNullOrEmpty(defaultIfNotFound))
            {
                return GetFieldName((int)id); 
            }
            else
            {
                return GetFieldName((int)id, defaultIfNotFound);
            }
        }

        /// <summary> find the name of the field having the provided <paramref name="fieldId"/>, or "" if not found
        /// 
        /// The fieldname will be a null-terminated string value in upper case that was
        /// read from the FIELD_MAP file.
        /// 
        ///  @param fieldId (int)
        /// 
        ///  @return (String) fieldname (or empty string if not found)
        /// </summary>
        public static string GetFieldName(int fieldId)
        {
            lock (sLock)
            {
                // Returns "" when no map is loaded, which is the same result as for an unknown id.
                if (!IsValid)
                {
                    return "";
                }
                IntPtr namePtr;
                if (!RT_FieldMap_get_name(sFldMap.mImpl, fieldId, out namePtr))
                {
                    throw new DatafeedException(ErrorCode.Unknown,
                        "GetFieldName",
                        string.Format("The wrapper encountered an error. Args: {0}", fieldId)
                    );
                }
                // A zero name pointer is returned as "", not null.
                if (namePtr == IntPtr.Zero)
                {
                    return "";
                }
                return Marshal.PtrToStringAnsi(namePtr);
            }
        }

        /// <summary> find the name of the field having the provided <paramref name="fieldId"/>, or <paramref name="defaultIfNotFound"/> if not found
        /// 
        /// The fieldname will be a null-terminated string value in upper case that was
        /// read from the FIELD_MAP file.
        /// 
        ///  @param fieldId (int)
        /// 
        ///  @return (String) fieldname (or empty string if not found)
        /// </summary>
        public static string GetFieldName(int fieldId, string defaultIfNotFound)
        {
            lock (sLock)
            {
                // Returns "" when no map is loaded, even when a default was supplied.
                if (!IsValid)
                {
                    return "";
                }
                // A null default is passed to the native side as "".
                IntPtr c_deft = Marshal.StringToHGlobalAnsi(defaultIfNotFound ?? "");
                string ret;
                try
                {
                    IntPtr namePtr;
                    if (!RT_FieldMap_get_name_or_default(sFldMap.mImpl, fieldId, c_deft, out namePtr))
                    {
                        throw new DatafeedException(ErrorCode.Unknown,
                            "GetFieldName",
                            string.Format("The wrapper encountered an error. Args: {0}, \"{1}\"", fieldId, defaultIfNotFound)
                        );
                    }
                    if (namePtr == IntPtr.Zero)
                    {
                        ret = defaultIfNotFound ?? "";
                    }
                    else
                    {
                        ret = Marshal.PtrToStringAnsi(namePtr);
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(c_deft);
                }
                // With a null default, an empty result is returned as null instead of "".
                return (defaultIfNotFound == null && ret.Equals("") ? null : ret);
            }
        }

        /// <summary> get the field Id based on the provided <paramref name="fieldName"/>
        /// e.g., returns 5 if <paramref name="fieldName"/> is "COMPANY"
        /// 
        /// Will return 0 if the name not found
        /// 
        ///  @param fieldName
        /// 
        ///  @return id associated w/ the field, else 0 if not found
        /// </summary>
        public static int GetId(string fieldName)
        {
            // With the sample table above, "COMPANY" gives 5.
            int id;
            lock (sLock)
            {
                // Returns 0 when no map is loaded, without throwing.
                if (!IsValid)
                {
                    return 0;
                }
                // A null name is looked up as "".
                IntPtr utf8filenamePtr = Marshal.StringToHGlobalAnsi(fieldName ?? "");
                try
                {
                    if (!RT_FieldMap_get_id(sFldMap.mImpl, utf8filenamePtr, out id))
                    {
                        throw new DatafeedException(ErrorCode.Unknown,
                            "GetId",
                            "The wrapper encountered an error. Args: \"" + fieldName + "\""
                        );
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(utf8filenamePtr);
                }
            }
            return id;
        }

        /// <summary> get the id and type based on the provided <paramref name="fieldName"/>
        /// e.g., returns 5 and RT_Integer if <paramref name="fieldName"/> is "COMPANY"
        /// Will return 0 and RT_Reserved if the name not found
        /// 
        ///  @param fieldName
        /// 
        ///  @return id associated w/ the field, else 0 if not found
        /// </summary>
        public static int GetId(string fieldName, out RTFieldType type)
        {
            int id;
            lock (sLock)
            {
                if (!IsValid)
                {
                    // With no map loaded, the out value is Reserved and the id is 0.
                    type = RTFieldType.Reserved;
                    return 0;
                }
                IntPtr utf8filenamePtr = Marshal.StringToHGlobalAnsi(fieldName ?? "");
                try
                {
                    if (!RT_FieldMap_get_id_and_type(sFldMap.mImpl, utf8filenamePtr, out type, out id))
                    {
                        throw new DatafeedException(ErrorCode.Unknown,
                            "GetId",
                            "The wrapper encountered an error. Args: \"" + fieldName + "\""
                        );
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(utf8filenamePtr);
                }
            }
            return id;
        }

        /// <summary>
        /// Return the field type assigned to the given <paramref name="id"/>
        /// @see getString(fid) to access the value as a string
        /// @see RTValue#getType(int)
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static RTFieldType GetType(RTFieldId id)
        {
            // The enum value is passed as its int id.
            return GetType((int)id);
        }

        /// <summary>
        /// Return the field type assigned to the given <paramref name="fieldId"/>
        /// @see getString(fid) to access the value as a string
        /// @see RTValue#getType(int)
        /// </summary>
        /// <param name="fieldId"></param>
        /// <returns></returns>
        public static RTFieldType GetType(int fieldId)
        {
            lock (sLock)
            {
                // Returns Reserved when no map is loaded, without throwing.
                if (!IsValid)
                {
                    return RTFieldType.Reserved;
                }
                RTFieldType type;
                if (!RT_FieldMap_get_type(sFldMap.mImpl, fieldId, out type))
                {
                    throw new DatafeedException(ErrorCode.Unknown,
                        "GetType",
                        string.Format("The wrapper encountered an error. Args: {0}", fieldId)
                    );
                }
                return type;
            }
        }

        /// <summary>
        /// Return the field type assigned to the given <paramref name="fieldName"/>
        /// @see getString(fid) to access the value as a string
        /// @see RTValue#getType(int)
        /// </summary>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public static RTFieldType GetType(string fieldName)
        {
            RTFieldType type;
            lock (sLock)
            {
                if (!IsValid)
                {
                    return RTFieldType.Reserved;
                }
                IntPtr utf8filenamePtr = Marshal.StringToHGlobalAnsi(fieldName ?? "");
                try
                {
                    // The id output is discarded. This combined lookup is used because the imports
                    // offer no type-only lookup by name.
                    int fidUnused;
                    if (!RT_FieldMap_get_id_and_type(sFldMap.mImpl, utf8filenamePtr, out type, out fidUnused))
                    {
                        throw new DatafeedException(ErrorCode.Unknown,
                            "GetType",
                            "The wrapper encountered an error. Args: \"" + fieldName + "\""
                        );
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(utf8filenamePtr);
                }
            }
            return type;
        }

        /// <summary>
        /// Gets the field definition at the given <paramref name="idx"/>
        /// </summary>
        /// <param name="idx"></param>
        /// <returns></returns>
        public static FieldDefinition GetFieldByIdx(uint idx)
        {
            // idx is a position in the table, from 0 to Count - 1, not a field id. An index the
            // native side rejects throws Unknown.
            lock(sLock)
            {
                return GetFieldDefinition(idx);
            }
        }

        /// <summary>
        /// Gets the field definition for the given <paramref name="id"/>
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static FieldDefinition GetField(int id)
        {
            lock(sLock)
            {
                return GetFieldDefinitionById(id);
            }
        }

        /// <summary>
        /// Gets the field definition for the given <paramref name="id"/>
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static FieldDefinition GetField(RTFieldId id)
        {
            lock (sLock)
            {
                return GetFieldDefinitionById((int)id);
            }
        }

        /// <summary>
        /// Gets the field definition for the given <paramref name="fieldName"/>
        /// </summary>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public static FieldDefinition GetField(string fieldName)
        {
            // GetId takes and releases the lock before the definition lookup, so a map swapped in
            // between can pair an id from the old map with the new one. With no map, GetId returns
            // 0 and the lookup below throws.
            int id = GetId(fieldName);
            lock(sLock)
            {
                return GetFieldDefinitionById(id);
            }
        }

        /// <summary>
        /// The caller must hold sLock. Unlike GetFieldName, this throws when no map is loaded. Name
        /// and type come from two separate native calls, and a zero name pointer becomes "".
        /// </summary>
        private static FieldDefinition GetFieldDefinitionById(int id)
        {
            if (sFldMap == null)
            {
                throw new DatafeedException(ErrorCode.Inval,
                    "GetFieldDefinitionById",
                    "FieldMap was not created, create one with FieldMap.Create() first"
                );
            }
            if (sFldMap.disposed)
            {
                throw new ObjectDisposedException("RTFieldMap");
            }
            IntPtr namePtr;
            if (!RT_FieldMap_get_name(sFldMap.mImpl, id, out namePtr))
            {
                throw new DatafeedException(ErrorCode.Unknown,
                    "GetFieldDefinitionById",
                    string.Format("The wrapper encountered an error. Args: {0}", id)
                );
            }
            RTFieldType ftype;
            if (!RT_FieldMap_get_type(sFldMap.mImpl, id, out ftype))
            {
                throw new DatafeedException(ErrorCode.Unknown,
                    "GetFieldDefinitionById",
                    string.Format("The wrapper encountered an error. Args: {0}", id)
                );
            }

            string fname = namePtr == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(namePtr);
            return new FieldDefinition((RTFieldId)id, fname, ftype);
        }

        /// <summary>
        /// Follows the same rules as GetFieldDefinitionById, but by position. The id, name and type
        /// are read for one index through three native calls.
        /// </summary>
        private static FieldDefinition GetFieldDefinition(uint index)
        {
            if (sFldMap == null)
            {
                throw new DatafeedException(ErrorCode.Inval,
                    "GetFieldDefinition",
                    "FieldMap was not created, create one with FieldMap.Create() first"
                );
            }
            if (sFldMap.disposed)
            {
                throw new ObjectDisposedException("RTFieldMap");
            }
            IntPtr namePtr; 
            if (!RT_FieldMap_get_name_by_idx(sFldMap.mImpl, index, out namePtr))
            { 
                throw new DatafeedException(ErrorCode.Unknown,
                    "GetFieldNameByIdx",
                    string.Format("The wrapper encountered an error. Args: {0}", index)
                );
            }
            int id; 
            if (!RT_FieldMap_get_id_by_idx(sFldMap.mImpl, index, out id)) 
            { 
                throw new DatafeedException(ErrorCode.Unknown,
                    "GetIdByIdx",
                    string.Format("The wrapper encountered an error. Args: {0}", index)
                );
            }
            RTFieldType ftype; 
            if (!RT_FieldMap_get_type_by_idx(sFldMap.mImpl, index, out ftype)) 
            { 
                throw new DatafeedException(ErrorCode.Unknown,
                    "GetTypeByIdx",
                    string.Format("The wrapper encountered an error. Args: {0}", index)
                );
            }

            string fname = namePtr == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(namePtr);
            return new FieldDefinition((RTFieldId)id, fname, ftype);
        }

        /// <summary> Get an enumerator over the definitions of the current field map,
        /// or null if none exists
        /// </summary>
        public static IEnumerator<FieldDefinition> Enumerator
        {
            get
            {
                lock(sLock)
                {
                    // Returns null, not an empty enumerator, when no map is loaded.
                    return IsValid ? sFldMap.GetEnumerator() : null;
                }
            }
        }

        /// <summary>
        /// Get an enumerator for fields in this field map
        /// </summary>
        /// <returns></returns>
        public IEnumerator<FieldDefinition> GetEnumerator()
        {
            // The enumerator reads from the global map under sLock, not from this instance
            // directly.
            return new FieldMapEnumerator();
        }

        /// <summary>
        /// Get an enumerator for fields in this field map
        /// </summary>
        /// <returns></returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return new FieldMapEnumerator();
        }

        /// <summary>
        /// Get an enumerator for fields in this field map
        /// </summary>
        /// <returns></returns>
        public IEnumerator GetEnumeratorBase()
        {
            // IEnumerator<FieldDefinition> derives from the base IEnumerator
            return GetEnumerator();
        }

        public delegate void HandleFieldDefinition(FieldDefinition definition);

        /// <summary>
        /// Walks positions 0 to count - 1. The count is fixed when the enumerator is built, so
        /// entries appended later are not visited and Reset does not pick them up.
        /// </summary>
        public class FieldMapEnumerator
            : IDisposable, IEnumerator<FieldDefinition>
        {
            private uint idx;
            private uint count;
            private RTFieldMap map;
            private bool beforeFirstElement;
            private bool disposed;

            internal FieldMapEnumerator()
            {
                lock (sLock)
                {
                    map = sFldMap;
                    // With no map: count is 0 and beforeFirstElement is false, so the first
                    // MoveNext computes ++idx < 0 and returns false.
                    if (map == null)
                    {
                        count = 0;
                        beforeFirstElement = false;
                        idx = 1;
                        disposed = false;
                        return;
                    }

                    if (map.disposed)
                    {
                        throw new ObjectDisposedException("RTFieldMap");
                    }

                    idx = 0;
                    // Count takes sLock again. Monitor locks are reentrant on the same thread, so
                    // this does not block.
                    count = Count;
                    beforeFirstElement = true;
                    disposed = false;
                }
            }

            /// <summary>
            /// Only sets a flag, since the enumerator owns no native handle.
            /// </summary>
            public void Dispose()
            {
                if (!disposed)
                {
                    disposed = true;
                }
            }

            /// <summary> Get the definition at the current index
            /// 
            /// Will throw InvalidOperationException if the enumeration is before the first or after the last element,
            /// and ObjectDisposedException if the fmap is disposed.
            /// 
            ///  @return the definition at the current index
            /// </summary>
            public FieldDefinition Current
            {
                get
                {
                    lock (sLock)
                    {
                        // This checks the map captured at construction, while the entry itself is
                        // read through the global map.
                        if (map.disposed)
                        {
                            throw new ObjectDisposedException("RTFieldMap.Enumerator");
                        }
                        if (beforeFirstElement)
                        {
                            throw new InvalidOperationException("Enumerator positioned before first element - use MoveNext() first");
                        }
                        if (idx >= count)
                        {
                            throw new InvalidOperationException("Enumerator positioned after last element - use Reset()");
                        }
                        return GetFieldDefinition(idx);
                    }
                }
            }

            object IEnumerator.Current { get { return Current; } }
            private object Current2 { get { return Current; } }

            /// <summary> move the enumerator to the next element
            /// 
            ///  @return true if the enumerator is positioned on an element, else false
            /// </summary>
            public bool MoveNext()
            {
                // The first call leaves idx at 0, so element 0 is the first one returned. For
                // example, with count 3 the calls return true at idx 0, 1 and 2, then false at 3.
                if (beforeFirstElement)
                {
                    beforeFirstElement = false;
                    return idx < count;
                }

                return ++idx < count;
            }

            public void Reset()
            {
                // The count is not re-read, so it keeps the value from construction.
                beforeFirstElement = true;
                idx = 0;
            }
        }
    }

}
