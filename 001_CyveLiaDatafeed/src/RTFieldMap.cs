using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace CyveLia.Datafeed
{
    ///    
	/// @class RTFieldMap
	/// @brief The RTFieldMap is a static class. It contains a collection of field definitions and provides methods to 
	/// manipulate the loaded field definitions.
	/// 
	/// For the RTFieldMap to be used for decoding, it must first be loaded with the RTFeedDatafield.fds file that gets 
	/// distributed with the RTDF.  This table is based on CyveLia fields.  If necessary, additional field 
	/// definitions may be added with AppendFile or AppendString.
	/// 
	/// The RTFieldMap will contain all field definitions that have been loaded. Empty field map can be created to allow
	/// appending field definitions downloaded from the session.
	///
	/// Currently only one instance of RTFieldMap can be created.
    public class RTFieldMap : IEnumerable<FieldDefinition>
    {
        #region PInvokes

        /// <summary>
        /// All imports use Cdecl to match the native exports. String arguments are HGlobal ANSI
        /// buffers that the calling wrapper method allocates and frees.
        /// </summary>
        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "RT_FieldMap_create", SetLastError = false, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr RT_FieldMap_create(IntPtr filename);

        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "RT_FieldMap_create_from_data", SetLastError = false, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr RT_FieldMap_create_from_data(IntPtr data, UInt32 size);

        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "RT_FieldMap_destroy", SetLastError = false, CallingConvention = CallingConvention.Cdecl)]
        private static extern void RT_FieldMap_destroy(IntPtr f);

        /// <summary>
        /// These native functions return a one-byte bool. I1 is required because default bool
        /// marshaling reads four bytes and could take garbage in the upper bytes as true.
        /// </summary>
        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "RT_FieldMap_append_file", SetLastError = false, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_FieldMap_append_file(IntPtr f, IntPtr filename, out ErrorCode err);

        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "RT_FieldMap_append_data", SetLastError = false, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_FieldMap_append_data(IntPtr f, IntPtr data, UInt32 size, out ErrorCode err);

        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "RT_FieldMap_get_name", SetLastError = false, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_FieldMap_get_name(IntPtr f, Int32 fid, out IntPtr name);

        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "RT_FieldMap_get_name_or_default", SetLastError = false, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_FieldMap_get_name_or_default(IntPtr f, Int32 fid, IntPtr default_if_not_found, out IntPtr name);

        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "RT_FieldMap_get_id", SetLastError = false, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_FieldMap_get_id(IntPtr f, IntPtr name, out Int32 id);

        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "RT_FieldMap_get_id_and_type", SetLastError = false, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_FieldMap_get_id_and_type(IntPtr f, IntPtr name, out RTFieldType type, out Int32 id);

        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "RT_FieldMap_get_type", SetLastError = false, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_FieldMap_get_type(IntPtr f, Int32 fid, out RTFieldType type);

        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "RT_FieldMap_count", SetLastError = false, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_FieldMap_count(IntPtr f, out UInt32 count);

        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "RT_FieldMap_get_name_by_idx", SetLastError = false, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_FieldMap_get_name_by_idx(IntPtr f, UInt32 idx, out IntPtr name);

        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "RT_FieldMap_get_id_by_idx", SetLastError = false, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_FieldMap_get_id_by_idx(IntPtr f, UInt32 idx, out Int32 id);

        [DllImport("fdsrtc_vc143_win32d", EntryPoint = "RT_FieldMap_get_type_by_idx", SetLastError = false, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool RT_FieldMap_get_type_by_idx(IntPtr f, UInt32 idx, out RTFieldType type);

        #endregion

        #region Members

        private RTFieldMap(IntPtr impl)
        {
            mImpl = impl;
            // A zero handle marks the object as already disposed. IsValid then reports false, and
            // Dispose never passes zero to the native destroy.
            disposed = (mImpl == IntPtr.Zero);
        }

        private void Dispose()
        {
            Dispose(true);
            // Once the handle is freed the finalizer has nothing left to do, so the object is
            // taken off the finalization queue.
            GC.SuppressFinalize(this);
        }
        protected void Dispose(bool disposing)
        {
            // The flag keeps the same native handle from being destroyed twice when Dispose runs
            // again or the finalizer follows an explicit Dispose.
            if (!this.disposed)
            {
                if (mImpl != IntPtr.Zero)
                {
                    RT_FieldMap_destroy(mImpl);
                }
                this.disposed = true;
            }
        }

        /// <summary>
        /// Frees the native map when an instance is collected without going through Destroy or a
        /// replacing Create.
        /// </summary>
        ~RTFieldMap()
        {
            if (!disposed)
            {
                Dispose(false);
            }
        }

        /// <summary>
        /// Does not take sLock itself. Every caller in this class reads it while holding sLock, so
        /// the check and the use that follows see the same map.
        /// </summary>
        internal static bool IsValid
        {
            get
            {
                return sFldMap != null && !sFldMap.disposed;
            }
        }

        //internals
        private static readonly object sLock = new object();
        private static RTFieldMap sFldMap;
        internal IntPtr mImpl = IntPtr.Zero;
        internal bool disposed = false;
        internal static int RT_MAX_FIELD_NAME_SIZE = 128;
        internal static int RT_MAX_FIELD_NAME_DESCR = 256;

        #endregion

        #region SizeOf constants

        internal const short DATE_VALUE_SZ = 8;
        internal const short TIME_VALUE_SZ = 6;
        internal const short TIME_MS_VALUE_SZ = 9;

        #endregion

        #region Static object

        /// 
        /// @brief Create a new field map from a file. File can be a regular text file (.dat) or it can be a gzip
        /// compressed file with .dat.gz extension. 
        /// 
        /// Only one instance of fieldmap can exist. When this method is called twice, previously created fieldmap will
        /// be destroyed automatically.
        /// The data is stored within FieldMap static class and can be accessed directly by calling methods directly defined 
        /// as part of FieldMap class or indirectly through Datafields itself.
        /// 
        /// @param  filename          New field definitions (.fds) from CyveLia used to create the initial field map.
        /// @retval  void              No return value for this method.
        /// 
        /// @throws DatafeedException.  ErrorCode Inval      When @p filename param is empty
        /// @throws                    ErrorCode NotFound   When file @p filename doesn't exist
        /// @throws                    ErrorCode Unknown    Internal C++ Library error occurred.
        public static void Create(string filename)
        {
            if (String.IsNullOrEmpty(filename))
            {
                throw new DatafeedException(ErrorCode.Inval, "Create", "filename cannot be null", new ArgumentNullException("filename"));
            }
            // Relative paths resolve against the current directory, which is why the message
            // includes it.
            if (!File.Exists(filename))
            {
                throw new DatafeedException(ErrorCode.NotFound, "Create", "File '" + filename + "' doesn't exist, current work dir: " + Directory.GetCurrentDirectory(), new FileNotFoundException("File '" + filename + "' doesn't exist, current work dir: " + Directory.GetCurrentDirectory(), filename));
            }
            lock (sLock)
            {
                IntPtr fnamePtr = Marshal.StringToHGlobalAnsi(filename ?? "");
                IntPtr impl = RT_FieldMap_create(fnamePtr);
                // The ANSI buffer only has to live for the duration of the native call, so it is
                // freed as soon as the call returns.
                Marshal.FreeHGlobal(fnamePtr);
                if (impl == IntPtr.Zero)
                {
                    throw new DatafeedException(ErrorCode.Unknown, "Create", "Failed to create new fieldmap from file \"" + filename + "\"");
                }
                UInt32 count;
                // The count call is a probe of the new handle. On failure the handle is destroyed
                // here, because no RTFieldMap owns it yet and nothing else would free it.
                if (!RT_FieldMap_count(impl, out count))
                {
                    RT_FieldMap_destroy(impl);
                    throw new DatafeedException(ErrorCode.Unknown, "Create", "Unable to create new fieldmap from the provided file \"" + filename + "\"");
                }
                // The previous map is disposed only after the new handle has passed the count
                // probe. A failed Create therefore throws and leaves the earlier map loaded and
                // usable.
                RTFieldMap fm = new RTFieldMap(impl);
                if (sFldMap != null && !sFldMap.disposed)
                {
                    sFldMap.Dispose();
                }

                sFldMap = fm;
            }
        }

        /// 
        /// @brief Create a new field map from a string.
        /// Only one instance of fieldmap can exist. When this method is called twice, previously created fieldmap will
        /// be destroyed automatically. The data is stored within FieldMap static class and can be accessed directly by
        /// calling methods directly defined as part of FieldMap class or indirectly through Datafields itself.
        /// 
        /// @param  data              New field definitions (.fds) from CyveLia used to create the initial field map. To
        /// have an empty field map the data should be created with empty string.
        /// @retval  void              No return value for this method.
        /// 
        /// @throws DatafeedException.  ErrorCode Unknown    Internal C++ Library error occurred.
        public static void CreateFromString(string data)
        {
            lock (sLock)
            {
                // Null is treated as empty text, the form used to start an empty map that
                // AppendString or AppendFile fill later.
                string dataStr = data ?? "";
                IntPtr dataPtr = Marshal.StringToHGlobalAnsi(dataStr);
                // The length is passed explicitly alongside the buffer. A null or empty input
                // gives length 0.
                IntPtr impl = RT_FieldMap_create_from_data(dataPtr, (UInt32)dataStr.Length);
                Marshal.FreeHGlobal(dataPtr);
                if (impl == IntPtr.Zero)
                {
                    throw new DatafeedException(ErrorCode.Unknown, "CreateFromString", "Failed to create new fieldmap from string \"" + data + "\"");
                }
                UInt32 count;
                if (!RT_FieldMap_count(impl, out count))
                {
                    RT_FieldMap_destroy(impl);
                    throw new DatafeedException(ErrorCode.Unknown, "CreateFromString", "Unable to create new fieldmap from the provided data \"" + data + "\"");
                }
                RTFieldMap fm = new RTFieldMap(impl);
                if (sFldMap != null && !sFldMap.disposed)
                {
                    sFldMap.Dispose();
                }

                sFldMap = fm;
            }
        }


        /// <summary>
        /// Returns null rather than a disposed instance when no map is loaded or it was destroyed.
        /// </summary>
        public static RTFieldMap Instance
        {
            get
            {
                lock (sLock)
                {
                    return IsValid ? sFldMap : null;
                }
            }
        }

        /// 
        /// Delegate method for handling global Field Map records
        public delegate void HandleFieldDefinition(FieldDefinition definition);
        /// 
        /// @brief Enumerate on each field defined in the global map. If map was not created or Destroy() was called
        /// this method will have no effect.
        /// 
        /// @param  handler           Anonymous method that will handle each prepared field definition.
        public static void ForEach(HandleFieldDefinition handler)
        {
            // sLock is held for the whole walk, including every handler call. The lock is
            // reentrant, so the handler may call other RTFieldMap members on the same thread, but
            // other threads block until the walk ends. A Create or Destroy from inside the handler
            // disposes the map being walked, and the next Current then throws
            // ObjectDisposedException.
            lock (sLock)
            {
                if (!IsValid)
                {
                    return;
                }
                foreach (FieldDefinition def in sFldMap)
                {
                    handler.Invoke(def);
                }
            }
        }

        /// 
        /// @brief Destroys the created singleton field map instance.
        /// 
        /// @return void 
        public static void Destroy()
        {
            lock (sLock)
            {
                if (sFldMap != null)
                {
                    sFldMap.Dispose();
                    // Clearing the reference makes later appends report "not created" instead of
                    // ObjectDisposedException.
                    sFldMap = null;
                }
            }
        }

        #endregion

        #region General methods

        /// 
        /// @brief Count the number of field entries stored into a loaded field map file.
        /// 
        /// @retval UInt32 containing count of all loaded field definitions.
        /// 
        /// @throws DatafeedException.  ErrorCode Unknown    Internal C++ Library error occurred.
        public static UInt32 Count
        {
            get
            {
                lock (sLock)
                {
                    // A missing map counts as zero entries rather than as an error.
                    if (!IsValid)
                    {
                        return 0;
                    }
                    UInt32 count;
                    // A false return means the native call failed, not that the map is empty.
                    if (!RT_FieldMap_count(sFldMap.mImpl, out count))
                    {
                        throw new DatafeedException(ErrorCode.Unknown, "Count.get", "The wrapper encountered an error.");
                    }
                    return count;
                }
            }
        }

        /// 
        /// @brief Count the number of field entries stored into a loaded field map file.
        /// 
        /// @retval UInt32 containing count of all loaded field definitions.
        /// 
        /// @throws DatafeedException.  ErrorCode Unknown    Internal C++ Library error occurred.
        public static UInt32 Size
        {
            // Alias of Count, with the same locking and errors.
            get { return Count; }
        }

        /// 
        /// @brief Append another field map from the file. File can be a regular text file (.dat) or it can be a gzip
        /// compressed file with .dat.gz extension.
        /// The data is appended to the data stored within FieldMap static class and can be accessed directly by calling
        /// methods in this class or indirectly through Datafields itself.
        /// 
        /// @param  filename          Additional field definitions (.fds) to append. This file is usually downloaded
        /// from the session when it instantiates RTFeed.
        /// @retval  void              No return value for this method.
        /// 
        /// @throws DatafeedException.  ErrorCode Inval      When @p filename param is empty
        /// @throws                    ErrorCode NotFound   When file @p filename doesn't exist
        /// @throws                    ErrorCode Unknown    Internal C++ Library error occurred.
        public static void AppendFile(string filename)
        {
            if (String.IsNullOrEmpty(filename))
            {
                throw new DatafeedException(ErrorCode.Inval, "AppendFile", "filename cannot be null", new ArgumentNullException("filename"));
            }
            // These are the same checks as in Create, made before taking sLock.
            if (!File.Exists(filename))
            {
                throw new DatafeedException(ErrorCode.NotFound, "AppendFile", "File '" + filename + "' doesn't exist, current work dir: " + Directory.GetCurrentDirectory(), new FileNotFoundException("File '" + filename + "' doesn't exist, current work dir: " + Directory.GetCurrentDirectory(), filename));
            }
            ErrorCode error;
            lock (sLock)
            {
                // Appending needs an existing map. Lookups quietly return defaults when there is
                // none, but this throws.
                if (sFldMap == null)
                {
                    throw new DatafeedException(ErrorCode.Inval, "AppendFile", "FieldMap was not created, create one with FieldMap.Create() first");
                }
                if (sFldMap.disposed)
                {
                    throw new ObjectDisposedException("RTFieldMap");
                }
                IntPtr fnamePtr = Marshal.StringToHGlobalAnsi(filename ?? "");
                try
                {
                    // There are two failure channels. A false return is a wrapper failure reported
                    // as Unknown. A true return with a code other than NoError carries the native
                    // reason, which is rethrown below after sLock is released.
                    if (!RT_FieldMap_append_file(sFldMap.mImpl, fnamePtr, out error))
                    {
                        throw new DatafeedException(ErrorCode.Unknown, "AppendFile", "The wrapper encountered an error. Args: \"" + filename + "\"");
                    }
                }
                finally
                {
                    // Freed in finally so the buffer is released even when the call above throws.
                    Marshal.FreeHGlobal(fnamePtr);
                }
            }
            // error is always assigned when this line runs, since reaching it means the native
            // call returned and filled its out parameter.
            if (error != ErrorCode.NoError)
            {
                throw new DatafeedException(error, "AppendFile", "Error thrown while attempting to append fieldmap");
            }
        }

        /// 
        /// @brief Append more field definitions from the string into the field map.
        /// 
        /// The data is appended to the data stored in the FieldMap and can be accessed directly by calling methods in
        /// this class or indirectly through Datafields itself.
        /// 
        /// @param  data              Additional field definitions to append. This file is usually downloaded from the
        /// session when it instantiates RTFeed.
        /// @retval  void              No return value for this method.
        /// 
        /// @throws DatafeedException.  ErrorCode Unknown    Internal C++ Library error occurred.
        public static void AppendString(string data)
        {
            ErrorCode error;
            lock (sLock)
            {
                if (sFldMap == null)
                {
                    throw new DatafeedException(ErrorCode.Inval, "AppendFile", "FieldMap was not created, create one with FieldMap.Create() first");
                }
                if (sFldMap.disposed)
                {
                    throw new ObjectDisposedException("RTFieldMap");
                }
                // Null appends empty text of length 0.
                string dataStr = data ?? "";
                IntPtr dataPtr = Marshal.StringToHGlobalAnsi(dataStr);
                try
                {
                    // As in AppendFile, false means a wrapper failure, while a separate error code
                    // reports a rejected append.
                    if (!RT_FieldMap_append_data(sFldMap.mImpl, dataPtr, (UInt32)dataStr.Length, out error))
                    {
                        throw new DatafeedException(ErrorCode.Unknown, "AppendString", "The wrapper encountered an error. Args: \"" + data + "\"");
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(dataPtr);
                }
            }
            if (error != ErrorCode.NoError)
            {
                throw new DatafeedException(error, "AppendString", "Error thrown while attempting to append string");
            }
        }

        #endregion

        #region GetFieldName methods

        /// 
        /// @brief Get name of the specified field from its ID. The ID is global and is returned by the MDF session.
        /// 
        /// If the field name isn't found either because FieldMap was not instantiated or ID isn't found empty string is
        /// returned.
        /// 
        /// @param  id                    FDS ID (provided by the Datafeed or Snapshot sessions)
        /// @param  defaultIfNotFound     Value returned, if the requested Id doesn't exist in this table
        /// 
        /// @return Name of the field provided or defaultIfNotFound  if the name could not be resolved.
        /// 
        /// @throws DatafeedException.  ErrorCode Unknown    Internal C++ Library error occurred.
        public static string GetFieldName(RTFieldId id, string defaultIfNotFound = "")
        {
            // A null or empty default goes to the single-argument overload, which returns "" for
            // an unknown id. Any other default is passed to the native lookup.
            if (String.IsNullOrEmpty(defaultIfNotFound))
            {
                return GetFieldName((int)id);
            }

            return GetFieldName((int)id, defaultIfNotFound);
        }
        /// 
        /// @brief Get name of the specified field from its ID. The ID is global and is returned by the MDF session.
        /// 
        /// If the field name isn't found either because FieldMap was not instantiated or ID isn't found empty string is
        /// returned.
        /// 
        /// @param  fieldId       FDS ID (provided by the Datafeed or Snapshot sessions)
        /// 
        /// @return  Name of the field provided or empty string if the name could not be resolved.
        /// 
        /// @throws DatafeedException.  ErrorCode Unknown    Internal C++ Library error occurred.
        public static string GetFieldName(int fieldId)
        {
            lock (sLock)
            {
                // Without a loaded map the lookup yields "" instead of throwing.
                if (!IsValid)
                {
                    return "";
                }
                IntPtr name;
                // A false return signals a failure in the wrapper. An unknown id shows up as a
                // zero name pointer instead.
                if (!RT_FieldMap_get_name(sFldMap.mImpl, fieldId, out name))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "GetFieldName", string.Format("The wrapper encountered an error. Args: {0}", fieldId));
                }
                if (name == IntPtr.Zero)
                {
                    return "";
                }
                // The text is copied into a managed string; the returned pointer is never freed
                // here.
                return Marshal.PtrToStringAnsi(name);
            }
        }
        /// 
        /// @brief Get name of the specified field from its ID. The ID is global and is returned by the MDF session.
        /// 
        /// If the field name isn't found either because FieldMap was not instantiated or ID isn't found empty string is
        /// returned.
        /// 
        /// @param  fieldId               FDS ID (provided by the Datafeed or Snapshot sessions)
        /// @param  defaultIfNotFound     Value returned, if the requested Id doesn't exist in this table
        /// 
        /// @return Name of the field provided or defaultIfNotFound  if the name could not be resolved.
        /// 
        /// @throws DatafeedException.  ErrorCode Unknown    Internal C++ Library error occurred.
        public static string GetFieldName(int fieldId, string defaultIfNotFound)
        {
            string str_ret;
            lock (sLock)
            {
                if (!IsValid)
                {
                    return "";
                }
                // A null default is sent to the native call as an empty string.
                IntPtr defaultName = Marshal.StringToHGlobalAnsi(defaultIfNotFound ?? "");
                try
                {
                    IntPtr name;
                    if (!RT_FieldMap_get_name_or_default(sFldMap.mImpl, fieldId, defaultName, out name))
                    {
                        throw new DatafeedException(ErrorCode.Unknown, "GetFieldName", string.Format("The wrapper encountered an error. Args: {0}, \"{1}\"", fieldId, defaultIfNotFound));
                    }
                    if (name == IntPtr.Zero)
                    {
                        return defaultIfNotFound;
                    }
                    // The copy is made before the finally block frees defaultName. A result
                    // pointing back into that buffer is therefore still readable here.
                    str_ret = Marshal.PtrToStringAnsi(name);
                }
                finally
                {
                    Marshal.FreeHGlobal(defaultName);
                }
            }
            // Turns an empty result back into null when the caller passed null, so the caller gets
            // its own default back. For example, an unknown id with defaultIfNotFound null returns
            // null, not "".
            if (defaultIfNotFound == null && str_ret.Equals(""))
            {
                return null;
            }
            return str_ret;
        }

        #endregion

        #region GetFieldId methods

        /// 
        /// @brief Get Id of the field from its name. The ID is global and is returned by the MDF session.
        /// 
        /// @param  fieldName              Name of the field
        ///
        /// @return ID of the field or 0 if the ID value could not be resolved.
        /// 
        /// @throws DatafeedException.  ErrorCode Unknown    Internal C++ Library error occurred.
        public static int GetId(string fieldName)
        {
            lock (sLock)
            {
                if (!IsValid)
                {
                    // With no loaded map the result is 0, the same value as an unresolved name.
                    return 0;
                }
                int fdfIdPtr;
                // A null name is looked up as the empty string.
                IntPtr fieldNamePtr = Marshal.StringToHGlobalAnsi(fieldName ?? "");
                try
                {
                    if (!RT_FieldMap_get_id(sFldMap.mImpl, fieldNamePtr, out fdfIdPtr))
                    {
                        throw new DatafeedException(ErrorCode.Unknown, "GetId", "The wrapper encountered an error. Args: \"" + fieldName + "\"");
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(fieldNamePtr);
                }
                return fdfIdPtr;
            }
        }

        /// 
        /// @brief Get Id of the field from its name. The ID is global and is returned by the session. It also returns
        /// its type.
        /// 
        /// @param  fieldName           Name of the field
        /// @param  type                Type of the data
        ///
        /// @return ID of the field or 0 if the ID value could not be resolved.
        /// 
        /// @throws DatafeedException.  ErrorCode Unknown    Internal C++ Library error occurred.
        public static int GetId(string fieldName, out RTFieldType type)
        {
            lock (sLock)
            {
                if (!IsValid)
                {
                    // The out parameter must be assigned on every path; Reserved stands for an
                    // unknown type.
                    type = RTFieldType.Reserved;
                    return 0;
                }
                int fdfIdPtr;
                IntPtr fieldNamePtr = Marshal.StringToHGlobalAnsi(fieldName ?? "");
                try
                {
                    if (!RT_FieldMap_get_id_and_type(sFldMap.mImpl, fieldNamePtr, out type, out fdfIdPtr))
                    {
                        throw new DatafeedException(ErrorCode.Unknown, "GetId", "The wrapper encountered an error. Args: \"" + fieldName + "\"");
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(fieldNamePtr);
                }
                return fdfIdPtr;
            }
        }

        #endregion

        #region GetType methods

        ///
        /// @brief Get the field type of the specified field from its ID. The ID is global and is returned by the
        /// session.
        ///
        /// @param  id                  FDS ID (provided by the session)
        ///
        /// @return RTFieldType Reserved     Unable to determine field type.
        ///
        /// @throws DatafeedException.  ErrorCode Unknown    Internal C++ Library error occurred.
        public static RTFieldType GetType(RTFieldId id)
        {
            return GetType((int)id);
        }
        /// 
        /// @brief Get the field type of the specified field from its ID. The ID is global and is returned by the
        /// session.
        /// 
        /// @param  fieldId             FDS ID (provided by the session)
        /// 
        /// @return RTFieldType Reserved     Unable to determine field type.
        /// 
        /// @throws DatafeedException.  ErrorCode Unknown    Internal C++ Library error occurred.
        public static RTFieldType GetType(int fieldId)
        {
            lock (sLock)
            {
                if (!IsValid)
                {
                    // Without a loaded map the type is Reserved rather than an exception.
                    return RTFieldType.Reserved;
                }
                RTFieldType typePtr;
                if (!RT_FieldMap_get_type(sFldMap.mImpl, fieldId, out typePtr))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "GetType", string.Format("The wrapper encountered an error. Args: {0}", fieldId));
                }
                return typePtr;
            }
        }
        /// 
        /// @brief Returns the field type of a possibly composite field from its name. Type and ID are set
        /// simultaneous.
        /// 
        /// @param  fieldName           Name of the field
        /// 
        /// @return RTFieldType Reserved     Unable to determine field type.
        /// 
        /// @throws DatafeedException.  ErrorCode Unknown    Internal C++ Library error occurred.
        public static RTFieldType GetType(string fieldName)
        {
            RTFieldType type;
            lock (sLock)
            {
                if (!IsValid)
                {
                    return RTFieldType.Reserved;
                }
                int fdfId;
                IntPtr fieldNamePtr = Marshal.StringToHGlobalAnsi(fieldName ?? "");
                try
                {
                    // One native call resolves both id and type; the id is discarded here.
                    if (!RT_FieldMap_get_id_and_type(sFldMap.mImpl, fieldNamePtr, out type, out fdfId))
                    {
                        throw new DatafeedException(ErrorCode.Unknown, "GetType", "The wrapper encountered an error. Args: \"" + fieldName + "\"");
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(fieldNamePtr);
                }
            }
            return type;
        }

        #endregion

        #region GetFieldByIdx, GetField

        /// 
        /// @brief Get the complete field definition from the field map by its index.
        /// 
        /// @param  idx                 Index of value in the array of all fields
        /// 
        /// @return FieldDefinition with the ID, name and type of the field.
        /// 
        /// @throws DatafeedException.  ErrorCode Inval      The FieldMap singleton instance is not created
        /// @throws                    ErrorCode Unknown    Internal C++ Library error occurred.
        public static FieldDefinition GetFieldByIdx(uint idx)
        {

            lock (sLock)
            {
                // The private helpers expect the caller to hold sLock, which is why each public
                // accessor wraps them in a lock.
                return GetFieldDefinition(idx);
            }
        }

        /// 
        /// @brief Get the complete field definition from the field map by its ID.
        /// 
        /// @param  id                  FDS ID (provided by the session)
        /// 
        /// @return FieldDefinition with the ID, name and type of the field.
        /// 
        /// @throws DatafeedException.  ErrorCode Inval      The FieldMap singleton instance is not created
        /// @throws                    ErrorCode Unknown    Internal C++ Library error occurred.
        public static FieldDefinition GetField(int id)
        {

            lock (sLock)
            {
                return GetFieldDefinitionById(id);
            }
        }
        /// 
        /// @brief Get the complete field definition from the field map by its ID.
        /// 
        /// @param  id             FDS ID of the field
        /// 
        /// @return FieldDefinition with the ID, name and type of the field.
        /// 
        /// @throws DatafeedException.  ErrorCode Inval      The FieldMap singleton instance is not created
        /// @throws                    ErrorCode Unknown    Internal C++ Library error occurred.
        public static FieldDefinition GetField(RTFieldId id)
        {

            lock (sLock)
            {
                return GetFieldDefinitionById((int)id);
            }
        }
        /// 
        /// @brief Get the complete field definition from the field map by its name.
        /// 
        /// @param  fieldName      Name of the field defined
        /// 
        /// @return FieldDefinition with the ID, name and type of the field.
        /// 
        /// @throws DatafeedException.  ErrorCode Inval      The FieldMap singleton instance is not created
        /// @throws                    ErrorCode Unknown    Internal C++ Library error occurred.
        public static FieldDefinition GetField(string fieldName)
        {
            // GetId takes and releases sLock on its own. An unknown name yields id 0, so the
            // definition returned is then the one for id 0.
            int id = GetId(fieldName);
            lock (sLock)
            {
                return GetFieldDefinitionById(id);
            }
        }

        /// <summary>
        /// The caller must hold sLock. Unlike the public lookups, this throws when no map is
        /// loaded. Name and type come from two separate native calls, and a zero name pointer
        /// becomes "".
        /// </summary>
        private static FieldDefinition GetFieldDefinitionById(int id)
        {
            if (sFldMap == null)
            {
                throw new DatafeedException(ErrorCode.Inval, "GetFieldDefinitionById", "FieldMap was not created, create one with FieldMap.Create() first");
            }
            else if (sFldMap.disposed)
            {
                throw new ObjectDisposedException("RTFieldMap");
            }

            IntPtr namePtr = IntPtr.Zero;
            if (!RT_FieldMap_get_name(sFldMap.mImpl, id, out namePtr))
            {
                throw new DatafeedException(ErrorCode.Unknown, "GetFieldDefinitionById", string.Format("The wrapper encountered an error. Args: {0}", id));
            }

            RTFieldType type;
            if (!RT_FieldMap_get_type(sFldMap.mImpl, id, out type))
            {
                throw new DatafeedException(ErrorCode.Unknown, "GetFieldDefinitionById", string.Format("The wrapper encountered an error. Args: {0}", id));
            }

            string fieldName = namePtr == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(namePtr);
            return new FieldDefinition(((RTFieldId)id), fieldName, type);
        }

        /// <summary>
        /// The caller must hold sLock. Valid indexes run from 0 to Count - 1. Each of the three
        /// per-index native calls can fail on its own and reports its own operation name.
        /// </summary>
        private static FieldDefinition GetFieldDefinition(uint index)
        {
            if (sFldMap == null)
            {
                throw new DatafeedException(ErrorCode.Inval, "GetFieldDefinition", "FieldMap was not created, create one with FieldMap.Create() first");
            }
            else if (sFldMap.disposed)
            {
                throw new ObjectDisposedException("RTFieldMap");
            }
            IntPtr namePtr;
            if (!RT_FieldMap_get_name_by_idx(sFldMap.mImpl, index, out namePtr))
            {
                throw new DatafeedException(ErrorCode.Unknown, "GetFieldNameByIdx", string.Format("The wrapper encountered an error. Args: {0}", index));
            }
            Int32 id;
            if (!RT_FieldMap_get_id_by_idx(sFldMap.mImpl, index, out id))
            {
                throw new DatafeedException(ErrorCode.Unknown, "GetIdByIdx", string.Format("The wrapper encountered an error. Args: {0}", index));
            }
            RTFieldType type;
            if (!RT_FieldMap_get_type_by_idx(sFldMap.mImpl, index, out type))
            {
                throw new DatafeedException(ErrorCode.Unknown, "GetTypeByIdx", string.Format("The wrapper encountered an error. Args: {0}", index));
            }
            string fieldName = namePtr == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(namePtr);
            return new FieldDefinition((RTFieldId)id, fieldName, type);
        }
        #endregion

        #region IEnumerator

        /// 
        /// The FieldMap.FieldMapEnumerator is a generic enumerator only.
        public static IEnumerator<FieldDefinition> Enumerator
        {
            get
            {
                // Returns null when no map is loaded, while GetEnumerator returns an enumerator
                // that yields nothing.
                lock (sLock)
                {
                    if (!IsValid)
                    {
                        return null;
                    }
                    return sFldMap.GetEnumerator();
                }
            }
        }

        #region IEnumerable<FieldMapEnumeratorRecord> Members
        /// 
        /// Internal class used to enumerate field definition retrieval.
        public class FieldMapEnumerator : IDisposable, IEnumerator<FieldDefinition>
        {
            /// <summary>
            /// The enumerator captures whichever map sFldMap holds at construction, not the
            /// instance GetEnumerator was called on, and reads the entry count once. Definitions
            /// appended after that are not visited.
            /// </summary>
            internal FieldMapEnumerator()
            {
                lock (RTFieldMap.sLock)
                {
                    map = RTFieldMap.sFldMap;
                    if (map == null)
                    {
                        // With no map, MoveNext returns false at once: beforeFirstElement is false
                        // and idx 1 is already past count 0.
                        count = 0;
                        beforeFirstElement = false;
                        idx = 1;
                        disposed = false;
                    }
                    else
                    {
                        if (map.disposed)
                        {
                            throw new ObjectDisposedException("RTFieldMap");
                        }
                        idx = 0;
                        // RTFieldMap.Count takes sLock again, which works because the lock is
                        // reentrant on the same thread.
                        count = RTFieldMap.Count;
                        beforeFirstElement = true;
                        disposed = false;
                    }
                }
            }
            private UInt32 idx, count;             //index to the field currently obtained, count of fields in the table
            private RTFieldMap map;
            private bool beforeFirstElement, disposed;

            /// <summary>
            /// Only marks the enumerator; it holds no native resource of its own.
            /// </summary>
            public void Dispose()
            {
                if (!disposed)
                {
                    disposed = true;
                }
            }

            #region IEnumerator<FieldMapEnumeratorRecord> Members

            public FieldDefinition Current
            {
                get
                {
                    lock (RTFieldMap.sLock)
                    {
                        // Checked on every read, so replacing or destroying the map during a walk
                        // makes the next Current throw instead of reading a freed handle.
                        if (map.disposed)
                        {
                            throw new ObjectDisposedException("RTFieldMap.Enumerator");
                        }

                        if (beforeFirstElement)
                            throw new InvalidOperationException("Enumerator positioned before first element - use MoveNext() first");
                        if (idx >= count)
                            throw new InvalidOperationException("Enumerator positioned after last element - use Reset()");
                        // Reads through sFldMap, which is still the captured map as long as that
                        // map has not been disposed.
                        return RTFieldMap.GetFieldDefinition(idx);
                    }
                }

            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            private object Current2
            {
                get { return Current; }
            }


            /// <summary>
            /// The first call only leaves the before-first state and keeps idx at 0; later calls
            /// advance. With count 3 the calls return true (idx 0), true (1), true (2), then false
            /// (3).
            /// </summary>
            public bool MoveNext()
            {
                if (beforeFirstElement)
                {
                    beforeFirstElement = false;
                    return (idx < count);
                }
                return (++idx < count);
            }

            /// <summary>
            /// Rewinds to the before-first state and keeps the count taken at construction.
            /// </summary>
            public void Reset()
            {
                beforeFirstElement = true;
                idx = 0;
            }
            #endregion

        }
        #endregion
        #endregion  //IEnumerator

        #region IEnumerable

        /// <summary>
        /// Enumerates the current global map even when called on an older instance.
        /// </summary>
        public IEnumerator<FieldDefinition> GetEnumerator()
        {
            return new FieldMapEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return new FieldMapEnumerator();
        }

        public IEnumerator GetEnumeratorBase()  //IEnumerable
        {
            return this.GetEnumerator();
        }

        #endregion
    }       //RTFieldMap
}       //namespace CyveLia.Datafeed
