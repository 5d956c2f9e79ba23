/*
 * Wraps one process-wide native field map that translates between numeric field IDs, field names
 * and field types. Create or CreateFromString builds a native map, checks it by asking for its
 * field count, and only then swaps it into the shared static slot, disposing the previous map;
 * AppendFile and AppendString extend the current map, and Destroy releases it. The name, ID, type
 * and count lookups take the shared lock and return empty values ("", 0, Reserved, null) when no
 * live map exists, while the appends and the definition getters throw instead. Enumeration walks
 * the map by index and rereads each entry from native code on every access to Current.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace CyveLia.Datafeed
{
    /// <summary>
    /// Instances come only from the private constructor, called by the two Create methods; each
    /// owns one native handle, but enumerating any instance reads whatever map is current in the
    /// static slot, not that instance's own handle.
    /// </summary>
    public class RTFieldMap : System.Collections.Generic.IEnumerable<FieldDefinition>
    {
        internal const short DATE_VALUE_SZ =    8;
        internal const short TIME_VALUE_SZ =    6; // /* HHMMSS */
        internal const short TIME_MS_VALUE_SZ = 9; // /* HHMMSSsss */

        /// <summary>
        /// The single current map; Create and CreateFromString replace it, Destroy clears it, and
        /// every read or write of it happens under sLock.
        /// </summary>
        private static RTFieldMap sFldMap;

        #region DllImport

        /// <summary>
        /// Every string argument in these imports is an IntPtr to an ANSI buffer that the wrapper
        /// allocates and frees itself, so the CharSet setting does not affect them.
        /// </summary>
        [DllImport ("fdsrtc_vc141_x86_win64d", CharSet = CharSet.Ansi)]
        static extern IntPtr RT_FieldMap_create(IntPtr filename);

        [DllImport ("fdsrtc_vc141_x86_win64d", CharSet = CharSet.Ansi)]
        static extern IntPtr RT_FieldMap_create_from_data(IntPtr data, UInt64 size);

        [DllImport ("fdsrtc_vc141_x86_win64d", CharSet = CharSet.Ansi)]
        static extern void RT_FieldMap_destroy (IntPtr f);

        /// <summary>
        /// Bools come back as one byte (I1); a false return and a non-None err are two separate
        /// failure signals, and the append methods check both.
        /// </summary>
        [DllImport ("fdsrtc_vc141_x86_win64d", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool RT_FieldMap_append_file(IntPtr f, IntPtr filename, out ErrorCode err);

        [DllImport ("fdsrtc_vc141_x86_win64d", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool RT_FieldMap_append_data(IntPtr f, IntPtr data, UInt64 size, out ErrorCode err);

        /// <summary>
        /// The name arrives as a native pointer that the wrapper reads with PtrToStringAnsi and
        /// never frees, so the text stays owned by the native map.
        /// </summary>
        [DllImport ("fdsrtc_vc141_x86_win64d", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool RT_FieldMap_get_name(IntPtr f, int fid, /* char */ out IntPtr name);

        /// <summary>
        /// The default is passed down as an ANSI buffer; GetFieldName(int, String) still handles a
        /// null result pointer by using the managed default.
        /// </summary>
        [DllImport ("fdsrtc_vc141_x86_win64d", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool RT_FieldMap_get_name_or_default(IntPtr f, int fid, IntPtr default_if_not_found, out IntPtr name);

        [DllImport ("fdsrtc_vc141_x86_win64d", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool RT_FieldMap_get_id(IntPtr f, IntPtr name, out int id);

        [DllImport ("fdsrtc_vc141_x86_win64d", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool RT_FieldMap_get_id_and_type(IntPtr f, IntPtr name, out RTFieldType type, out Int32 id);

        [DllImport ("fdsrtc_vc141_x86_win64d", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool RT_FieldMap_get_type(IntPtr f, Int32 fid, out RTFieldType type);

        /// <summary>
        /// Besides serving the Count property, the create methods call this once as a check that a
        /// freshly built map is usable.
        /// </summary>
        [DllImport ("fdsrtc_vc141_x86_win64d", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool RT_FieldMap_count(IntPtr f, out UInt32 count);

        [DllImport ("fdsrtc_vc141_x86_win64d", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool RT_FieldMap_get_name_by_idx(IntPtr f, UInt32 idx, out IntPtr name);

        [DllImport ("fdsrtc_vc141_x86_win64d", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool RT_FieldMap_get_id_by_idx(IntPtr f, UInt32 idx, out int id);

        [DllImport ("fdsrtc_vc141_x86_win64d", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool RT_FieldMap_get_type_by_idx(IntPtr f, UInt32 idx, out RTFieldType type);

        #endregion DllImport

        internal static int RT_MAX_FIELD_NAME_SIZE = 128;
        internal static int RT_MAX_FIELD_NAME_DESCR = 256;

        /// <summary>
        /// A zero handle produces an instance that is already marked disposed, so IsValid reports
        /// it as unusable and nothing tries to destroy it.
        /// </summary>
        private RTFieldMap(IntPtr impl)
        {
            mImpl = impl;
            disposed = mImpl == IntPtr.Zero;
        }

        /// <summary>
        /// Private and only called while sLock is held, from Create, CreateFromString and Destroy;
        /// it also stops the finalizer from running a second destroy.
        /// </summary>
        private void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposed flag makes this idempotent, so the native destroy runs at most once whether
        /// it is reached from Dispose or from the finalizer.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (mImpl != IntPtr.Zero)
                {
                    RT_FieldMap_destroy(mImpl);
                }

                disposed = true;
            }
        }

        /// <summary>
        /// Reached only for an instance that was never disposed, for example one whose last
        /// reference was dropped without a call to Dispose.
        /// </summary>
        ~RTFieldMap()
        {
            if (disposed)
            {
                return;
            }

            Dispose(false);
        }

        /// <summary>
        /// Shared by all static members and by the enumerator; C# lock is reentrant on one thread,
        /// so members that call each other while holding it do not deadlock.
        /// </summary>
        private static readonly Object sLock = new Object();

        /// <summary>
        /// Takes no lock itself, so callers read it while holding sLock to keep the check and the
        /// following native call consistent.
        /// </summary>
        internal static bool IsValid
        {
            get
            {
                // extra check, because sFldMap could be not-null and the "internal" impl object could be null/disposed
                return sFldMap != null && !sFldMap.disposed; 
            }
        }

        #region Create
        // <summary>
        //    Create a fieldmap from the file named "filename".
        // </summary>
        // <exception cref="DatafeedException"> if the provided filename is null or empty</exception>
        // <exception cref="DatafeedException"> if the file does not exist</exception>
        // <exception cref="DatafeedException"> if the native layer returns null for the FieldMap</exception>
        // <exception cref="DatafeedException"> if the native layer fails to count the fields in the FieldMap</exception>
        public static void Create(String filename)
        {
            // An empty string is rejected too, even though the message only mentions null.
            if (String.IsNullOrEmpty(filename))
            {
                throw new DatafeedException(ErrorCode.Inval, "Create", "filename cannot be null",
                    new ArgumentNullException("filename"));
            }

            // The existence check runs before the lock is taken, so this validation does not hold
            // up other threads.
            if (!File.Exists(filename))
            {
                throw new DatafeedException(ErrorCode.NotFound, "Create", "File '" + filename +
                    "' doesn't exist, current work dir: " + Directory.GetCurrentDirectory(),
                    new FileNotFoundException("File '" + filename + "' doesn't exist, current work dir: " +
                    Directory.GetCurrentDirectory(), filename));
            }

            lock (RTFieldMap.sLock)
            {
                // The ANSI copy is freed as soon as the native create returns, which means the
                // native side must not keep the pointer.
                IntPtr filenamePtr = Marshal.StringToHGlobalAnsi(filename ?? "");

                IntPtr impl = RT_FieldMap_create(filenamePtr);
                Marshal.FreeHGlobal(filenamePtr);

                // A zero handle means the native create failed; the previous map stays in place
                // because nothing has been swapped yet.
                if (impl == IntPtr.Zero)
                {
                    throw new DatafeedException(ErrorCode.Unknown, "Create", 
                        "Failed to create new fieldmap from file \"" + filename + "\"");
                }

                UInt32 count;
                // The count is only a sanity check and is discarded; on failure the new handle is
                // destroyed here because no RTFieldMap owns it yet.
                if (!RT_FieldMap_count(impl, out count))
                {
                    RT_FieldMap_destroy(impl);
                    throw new DatafeedException(ErrorCode.Unknown, "Create", "Unable to create new fieldmap " +
                        "from the provided file \"" + filename + "\"");
                }

                RTFieldMap newMap = new RTFieldMap(impl);

                // The old map is disposed only after the new one has passed both checks, so a
                // failed Create leaves the previous map usable.
                if (sFldMap != null && !sFldMap.disposed)
                {
                    sFldMap.Dispose();
                }

                sFldMap = newMap;
            }
        }

        // <summary>
        //    Create a fieldmap from the String "data".
        // </summary>
        // <exception cref="DatafeedException"> if the native layer returns null for the FieldMap</exception>
        // <exception cref="DatafeedException"> if the native layer fails to count the fields in the FieldMap</exception>
        public static void CreateFromString(String data)
        {
            // Unlike Create there is no argument check here: null data is treated as an empty
            // string and left for the native layer to judge.
            lock (sLock)
            {
                String str = data ?? "";
                IntPtr dataPtr = Marshal.StringToHGlobalAnsi(str);

                // The size passed is str.Length, the number of UTF-16 characters in the managed
                // string.
                IntPtr impl = RT_FieldMap_create_from_data(dataPtr, (System.UInt64)str.Length);
                Marshal.FreeHGlobal(dataPtr);

                if (impl == IntPtr.Zero)
                {
                    throw new DatafeedException(ErrorCode.Unknown, "CreateFromString", 
                        "Failed to create new fieldmap from string \"" + data + "\"");
                }

                UInt32 count;
                if (!RT_FieldMap_count(impl, out count))
                {
                    RT_FieldMap_destroy(impl);
                    throw new DatafeedException(ErrorCode.Unknown, "CreateFromString", "Unable to create new fieldmap " +
                        "from the provided data \"" + data + "\"");
                }

                RTFieldMap newMap = new RTFieldMap(impl);

                if (sFldMap != null && !sFldMap.disposed)
                {
                    sFldMap.Dispose();
                }

                sFldMap = newMap;
            }
        }

        #endregion Create

        #region Static accessors

        // <summary>
        //    Get the current FieldMap instance.
        // </summary>
        // <returns> RTFieldMap, or null if no fieldmap has been created</returns>
        public static RTFieldMap Instance
        {
            get
            {
                lock (sLock)
                {
                    // Returns null rather than a disposed instance, so callers need only a null
                    // check.
                    return (IsValid) ? sFldMap : null;
                }
            }
        }

        // <summary>
        //    Process the function defined by the delegate for each fieldmap entry.
        // </summary>
        public delegate void HandleFieldDefinition(FieldDefinition definition);
        /// <summary>
        /// The handler runs while sLock is held, so it can call the other static accessors on the
        /// same thread, but other threads block until the whole walk finishes.
        /// </summary>
        public static void ForEach(HandleFieldDefinition handler)
        {
            lock (RTFieldMap.sLock)
            {
                if (IsValid)
                {
                    // The enumerator takes the field count once when it is created, so the walk
                    // covers exactly the entries present when it started.
                    foreach (FieldDefinition definition in sFldMap)
                    {
                        handler(definition);
                    }
                }
            }
        }

        public static void Destroy()
        {
            lock (RTFieldMap.sLock)
            {
                // Calling this with no map is a no-op; after it runs, IsValid is false until
                // another Create.
                if (sFldMap != null)
                {
                    sFldMap.Dispose();
                    sFldMap = null;
                }
            }
        }

        // <summary>
        //    Get the number of entries in the FieldMap.
        // </summary>
        // <exception cref="DatafeedException"> if the native layer returns false from "RT_FieldMap_count"</exception>
        // <returns> count of entries, or 0 if no fieldmap has been created</returns>
        public static UInt32 Count
        {
            get
            {
                lock (RTFieldMap.sLock)
                {
                    if (!IsValid)
                    {
                        return 0;
                    }

                    UInt32 c;
                    // Unlike the enumerator, this asks native code every time, so the value
                    // reflects any appends made since.
                    if (!RT_FieldMap_count(sFldMap.mImpl, out c))
                    {
                        throw new DatafeedException(ErrorCode.Unknown, "Count.get", "The wrapper encountered an error.");
                    }

                    return c;
                }
            }
        }

        /// <summary>
        /// Same value as Count, taking the lock through it.
        /// </summary>
        public static UInt32 Size
        {
            get { return RTFieldMap.Count; }
        }

        #endregion Static accessors

        #region Append

        // <summary>
        //    Append a fieldmap from the file named "filename".
        // </summary>
        // <exception cref="DatafeedException"> if the provided filename is null or empty</exception>
        // <exception cref="DatafeedException"> if the FieldMap has not been previously created</exception>
        // <exception cref="DatafeedException"> if the native layer returns false from "RT_FieldMap_append_file"</exception>
        public static void AppendFile(String filename)
        {
            if (String.IsNullOrEmpty(filename))
            {
                throw new DatafeedException(ErrorCode.Inval, "AppendFile", "filename cannot be null",
                    new ArgumentNullException("filename"));
            }

            if (!File.Exists(filename))
            {
                throw new DatafeedException(ErrorCode.NotFound, "AppendFile", "File '" + filename +
                    "' doesn't exist, current work dir: " + Directory.GetCurrentDirectory(),
                    new FileNotFoundException("File '" + filename + "' doesn't exist, current work dir: " +
                    Directory.GetCurrentDirectory(), filename));
            }

            ErrorCode err;

            lock (RTFieldMap.sLock)
            {
                // Appending needs an existing map; this reports a missing map as an exception
                // rather than the empty result that the lookups return.
                if (sFldMap == null)
                {
                    throw new DatafeedException(ErrorCode.Inval, "AppendFile", "FieldMap was not " +
                        "created, create one with FieldMap.Create() first");
                }

                if (sFldMap.disposed)
                {
                    throw new ObjectDisposedException("RTFieldMap");
                }

                IntPtr filenamePtr = Marshal.StringToHGlobalAnsi(filename ?? "");

                try
                {
                    // A false return becomes an Unknown error here, while a true return with a
                    // non-None err is raised after the lock with that native code.
                    if (!RT_FieldMap_append_file(sFldMap.mImpl, filenamePtr, out err))
                    {
                        throw new DatafeedException(ErrorCode.Unknown, "AppendFile", "The wrapper " +
                            "encountered an error. Args: \"" + filename + "\"");
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(filenamePtr);
                }
            }

            // err is set by the out parameter of the native call, which either completed or
            // already threw, so it is always assigned when this line is reached.
            if (err != ErrorCode.None)
            {
                throw new DatafeedException(err, "AppendFile", "Error thrown while attempting to append fieldmap");
            }
        }

        // <summary>
        //    Append a fieldmap from the String "data".
        // </summary>
        // <exception cref="DatafeedException"> if the FieldMap has not been previously created</exception>
        // <exception cref="DatafeedException"> if the native layer returns false from "RT_FieldMap_append_data"</exception>
        public static void AppendString(String data)
        {
            ErrorCode err;

            lock (RTFieldMap.sLock)
            {
                if (sFldMap == null)
                {
                    throw new DatafeedException(ErrorCode.Inval, "AppendFile", "FieldMap was not " +
                        "created, create one with FieldMap.Create() first");
                }

                if (sFldMap.disposed)
                {
                    throw new ObjectDisposedException("RTFieldMap");
                }

                // Null data is sent as an empty string, with the same character-count size rule as
                // CreateFromString.
                String str = data ?? "";
                IntPtr dataPtr = Marshal.StringToHGlobalAnsi(str);

                try
                {
                    if (!RT_FieldMap_append_data(sFldMap.mImpl, dataPtr, (UInt64)str.Length, out err))
                    {
                        throw new DatafeedException(ErrorCode.Unknown, "AppendString", "The wrapper " +
                            "encountered an error. Args: \"" + data + "\"");
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(dataPtr);
                }
            }

            if (err != ErrorCode.None)
            {
                throw new DatafeedException(err, "AppendString", "Error thrown while attempting to append string");
            }
        }

        #endregion Append

        #region Get Field Info

        // <summary>
        //    Query a FieldMap for the Field Name associated with the specified ID.
        // </summary>
        public static String GetFieldName(RTFieldId id, String defaultIfNotFound = "")
        {
            // An empty or null default goes to the single-argument overload; for example,
            // GetFieldName(id) with the default "" returns "" for an unknown name, not null.
            if (String.IsNullOrEmpty(defaultIfNotFound))
            {
                return GetFieldName((int)id);
            }

            return GetFieldName((int)id, defaultIfNotFound);
        }

        // <summary>
        //    Query a FieldMap for the Field Name associated with the specified ID.
        // </summary>
        // <exception cref="DatafeedException"> if the native layer returns false from "RT_FieldMap_get_name"</exception>
        public static String GetFieldName(int fieldId)
        {
            lock (RTFieldMap.sLock)
            {
                if (!IsValid)
                {
                    return "";
                }

                IntPtr namePtr;
                // Only a false return is treated as an error; an ID that is not in the map is
                // reported through a null pointer instead.
                if (!RT_FieldMap_get_name(sFldMap.mImpl, fieldId, out namePtr))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "GetFieldName", "The wrapper " +
                        String.Format("encountered an error. Args: {0}", fieldId));
                }

                // A null name pointer becomes "", so callers cannot tell an unknown ID from an
                // empty name here.
                if (namePtr == IntPtr.Zero)
                {
                    return "";
                }
                else
                {
                    return Marshal.PtrToStringAnsi(namePtr);
                }
            }
        }

        // <summary>
        //    Query a FieldMap for the Field Name associated with the specified ID.
        //    If the field ID is not found, use the default value instead.
        // </summary>
        // <exception cref="DatafeedException"> if the native layer returns false from "RT_FieldMap_get_name_or_default"</exception>
        public static String GetFieldName(int fieldId, String defaultIfNotFound)
        {
            String retVal;

            lock (RTFieldMap.sLock)
            {
                if (!IsValid)
                {
                    return "";
                }

                IntPtr defaultPtr = Marshal.StringToHGlobalAnsi(defaultIfNotFound ?? "");

                try
                {
                    IntPtr namePtr;
                    if (!RT_FieldMap_get_name_or_default(sFldMap.mImpl, fieldId, defaultPtr, out namePtr))
                    {
                        throw new DatafeedException(ErrorCode.Unknown, "GetFieldName",
                            "The wrapper encountered an error. Args: " +
                                String.Format("{0}, \"{1}\"", fieldId, defaultIfNotFound));
                    }

                    // A null pointer means native code gave no name, so the managed default is
                    // used, with "" in place of null.
                    if (namePtr == IntPtr.Zero)
                    {
                        retVal = defaultIfNotFound ?? "";
                    }
                    else
                    {
                        retVal = Marshal.PtrToStringAnsi(namePtr);
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(defaultPtr);
                }
            }

            if (defaultIfNotFound == null && retVal.Equals(""))
            {
                return null;
            }

            return retVal;
        }

        // <summary>
        //    Query a FieldMap for the Field ID associated with the specified name.
        // </summary>
        // <exception cref="DatafeedException"> if the native layer returns false from "RT_FieldMap_get_id"</exception>
        public static int GetId(String fieldName)
        {
            int id;

            lock (RTFieldMap.sLock)
            {
                // With no live map this returns 0 without calling native code.
                if (!IsValid)
                {
                    return 0;
                }

                IntPtr namePtr = Marshal.StringToHGlobalAnsi(fieldName ?? "");

                try
                {
                    if (!RT_FieldMap_get_id(sFldMap.mImpl, namePtr, out id))
                    {
                        throw new DatafeedException(ErrorCode.Unknown, "GetId", "The wrapper " +
                            "encountered an error. Args: \"" + fieldName + "\"");
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(namePtr);
                }
            }

            return id;
        }

        // <summary>
        //    Query a FieldMap for the Field ID and Field Type associated with the specified name.
        // </summary>
        // <exception cref="DatafeedException"> if the native layer returns false from "RT_FieldMap_get_id_and_type"</exception>
        public static int GetId(String fieldName, out RTFieldType type)
        {
            int id;

            lock (RTFieldMap.sLock)
            {
                if (!IsValid)
                {
                    // Both outputs must be assigned before the early return, so the type reports
                    // Reserved when no map exists.
                    type = RTFieldType.Reserved;
                    return 0;
                }

                IntPtr namePtr = Marshal.StringToHGlobalAnsi(fieldName ?? "");

                try
                {
                    if (!RT_FieldMap_get_id_and_type(sFldMap.mImpl, namePtr, out type, out id))
                    {
                        throw new DatafeedException(ErrorCode.Unknown, "GetId", "The wrapper " +
                            "encountered an error. Args: \"" + fieldName + "\"");
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(namePtr);
                }
            }

            return id;
        }

        public static RTFieldType GetType(RTFieldId id)
        {
            return GetType((int)id);
        }

        // <summary>
        //    Query a FieldMap for the Field Type associated with the specified ID.
        // </summary>
        // <exception cref="DatafeedException"> if the native layer returns false from "RT_FieldMap_get_type"</exception>
        public static RTFieldType GetType(int fieldId)
        {
            lock (RTFieldMap.sLock)
            {
                if (!IsValid)
                {
                    return RTFieldType.Reserved;
                }

                RTFieldType type;
                if (!RT_FieldMap_get_type(sFldMap.mImpl, fieldId, out type))
                {
                    throw new DatafeedException(ErrorCode.Unknown, "GetType", "The wrapper " +
                        String.Format("encountered an error. Args: {0}", fieldId));
                }

                return type;
            }
        }

        // <summary>
        //    Query a FieldMap for the Field Type associated with the specified name.
        // </summary>
        // <exception cref="DatafeedException"> if the native layer returns false from "RT_FieldMap_get_id_and_type"</exception>
        public static RTFieldType GetType(String fieldName)
        {
            RTFieldType type;

            lock (RTFieldMap.sLock)
            {
                if (!IsValid)
                {
                    return RTFieldType.Reserved;
                }

                IntPtr namePtr = Marshal.StringToHGlobalAnsi(fieldName ?? "");

                try
                {
                    int id;
                    // Resolves by name through the combined call, and the ID it also returns is
                    // thrown away.
                    if (!RT_FieldMap_get_id_and_type(sFldMap.mImpl, namePtr, out type, out id))
                    {
                        throw new DatafeedException(ErrorCode.Unknown, "GetType", "The wrapper " +
                            "encountered an error. Args: \"" + fieldName + "\"");
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(namePtr);
                }
            }

            return type;
        }

        #endregion Get Field Info

        #region Get Field Definition

        // <summary>
        //    Retrieve the (ID/Name/Type) fieldmap entry by index.
        // </summary>
        // <exception cref="DatafeedException"> if the FieldMap has not been previously created</exception>
        // <exception cref="DatafeedException"> if the native layer returns false from "RT_FieldMap_get_name_by_idx"</exception>
        // <exception cref="DatafeedException"> if the native layer returns false from "RT_FieldMap_get_id_by_idx"</exception>
        // <exception cref="DatafeedException"> if the native layer returns false from "RT_FieldMap_get_type_by_idx"</exception>
        public static FieldDefinition GetFieldByIdx(UInt32 idx)
        {
            // GetFieldDefinition itself takes no lock, so it must always run inside sLock as it
            // does here.
            lock (RTFieldMap.sLock)
            {
                return GetFieldDefinition(idx);
            }
        }

        // <summary>
        //    Retrieve the (ID/Name/Type) fieldmap entry by ID.
        // </summary>
        // <exception cref="DatafeedException"> if the FieldMap has not been previously created</exception>
        // <exception cref="DatafeedException"> if the native layer returns false from "RT_FieldMap_get_name"</exception>
        // <exception cref="DatafeedException"> if the native layer returns false from "RT_FieldMap_get_type"</exception>
        public static FieldDefinition GetField(Int32 id)
        {
            lock (RTFieldMap.sLock)
            {
                return GetFieldDefinitionById(id);
            }
        }

        public static FieldDefinition GetField(RTFieldId id)
        {
            lock (RTFieldMap.sLock)
            {
                return GetFieldDefinitionById((int)id);
            }
        }

        // <summary>
        //    Retrieve the (ID/Name/Type) fieldmap entry by name.
        // </summary>
        // <exception cref="DatafeedException"> if the FieldMap has not been previously created</exception>
        // <exception cref="DatafeedException"> if the native layer returns false from "RT_FieldMap_get_id"</exception>
        // <exception cref="DatafeedException"> if the native layer returns false from "RT_FieldMap_get_name"</exception>
        public static FieldDefinition GetField(String fieldName)
        {
            // GetId takes and releases the lock on its own; if no map exists it returns 0, and
            // GetFieldDefinitionById then throws the not-created error.
            int id = GetId(fieldName);

            lock (RTFieldMap.sLock)
            {
                return GetFieldDefinitionById(id);
            }
        }

        /// <summary>
        /// The caller must hold sLock. Unlike the lookup methods, this throws when no map exists,
        /// and the returned ID is the input cast to RTFieldId, not a value read from the map.
        /// </summary>
        private static FieldDefinition GetFieldDefinitionById(int id)
        {
            if (sFldMap == null)
            {
                throw new DatafeedException(ErrorCode.Inval, "GetFieldDefinitionById", "FieldMap was not " +
                    "created, create one with FieldMap.Create() first");
            }

            if (sFldMap.disposed)
            {
                throw new ObjectDisposedException("RTFieldMap");
            }

            IntPtr namePtr;
            if (!RT_FieldMap_get_name(sFldMap.mImpl, id, out namePtr))
            {
                throw new DatafeedException(ErrorCode.Unknown, "GetFieldDefinitionById", "The wrapper " +
                    String.Format("encountered an error. Args: {0}", id));
            }

            RTFieldType type;
            if (!RT_FieldMap_get_type(sFldMap.mImpl, id, out type))
            {
                throw new DatafeedException(ErrorCode.Unknown, "GetFieldDefinitionById", "The wrapper " +
                    String.Format("encountered an error. Args: {0}", id));
            }

            // A null pointer becomes an empty name instead of an exception, so a definition can
            // still be built for an ID whose name the map does not supply.
            String name = (namePtr == IntPtr.Zero) ? "" : Marshal.PtrToStringAnsi(namePtr);

            return new FieldDefinition((RTFieldId)id, name, type);
        }

        /// <summary>
        /// The caller must hold sLock; it reads the name, ID and type at one position with three
        /// native calls, and any of them failing throws.
        /// </summary>
        private static FieldDefinition GetFieldDefinition(UInt32 index)
        {
            if (sFldMap == null)
            {
                throw new DatafeedException(ErrorCode.Inval, "GetFieldDefinition", "FieldMap was not " +
                    "created, create one with FieldMap.Create() first");
            }

            if (sFldMap.disposed)
            {
                throw new ObjectDisposedException("RTFieldMap");
            }

            IntPtr namePtr;
            // The index is passed to native code unchecked; the enumerator keeps it below the
            // count it recorded.
            if (!RT_FieldMap_get_name_by_idx(sFldMap.mImpl, index, out namePtr))
            {
                throw new DatafeedException(ErrorCode.Unknown, "GetFieldNameByIdx", "The wrapper " +
                    String.Format("encountered an error. Args: {0}", index));
            }

            int fieldId;
            if (!RT_FieldMap_get_id_by_idx(sFldMap.mImpl, index, out fieldId))
            {
                throw new DatafeedException(ErrorCode.Unknown, "GetIdByIdx", "The wrapper " +
                    String.Format("encountered an error. Args: {0}", index));
            }

            RTFieldType type;
            if (!RT_FieldMap_get_type_by_idx(sFldMap.mImpl, index, out type))
            {
                throw new DatafeedException(ErrorCode.Unknown, "GetTypeByIdx", "The wrapper " +
                    String.Format("encountered an error. Args: {0}", index));
            }

            String name = (namePtr == IntPtr.Zero) ? "" : Marshal.PtrToStringAnsi(namePtr);

            return new FieldDefinition((RTFieldId)fieldId, name, type);
        }

        #endregion Get FIeld Definition

        #region Custom Enumerator

        /// <summary>
        /// Gives a fresh enumerator over the current map, or null when no live map exists, so
        /// callers must check for null before use.
        /// </summary>
        public static IEnumerator<FieldDefinition> Enumerator
        {
            get
            {
                lock (sLock)
                {
                    return (IsValid) ? sFldMap.GetEnumerator() : null;
                }
            }
        }

        // <summary>
        //    Object for enumerating the fieldmap.
        // </summary>
        public class FieldMapEnumerator : System.IDisposable, System.Collections.Generic.IEnumerator<FieldDefinition>
        {
            /// <summary>
            /// Takes a snapshot under the lock: the map reference and its field count are fixed
            /// here, and later appends do not change how far the enumeration goes.
            /// </summary>
            internal FieldMapEnumerator()
            {
                lock (RTFieldMap.sLock)
                {
                    map = sFldMap;

                    if (map == null)
                    {
                        // With no map, the enumerator starts as already moved with idx 1 and count
                        // 0, so the first MoveNext computes ++idx, which is 2, then 2 < 0, and
                        // returns false.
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
                    // Count takes sLock again; this works because the lock is reentrant on the
                    // same thread.
                    count = RTFieldMap.Count;
                    beforeFirstElement = true;
                    disposed = false;
                }
            }

            /// <summary>
            /// Only sets a flag; there is no native resource to release, because each Current call
            /// fetches its own data.
            /// </summary>
            public void Dispose()
            {
                if (disposed)
                {
                    return;
                }

                disposed = true;
            }

            #region IEnumerator Implementation

            /// <summary>
            /// Each access makes three native calls for the entry at idx; results are not cached,
            /// so repeated reads of Current cost the same each time.
            /// </summary>
            public FieldDefinition Current
            {
                get
                {
                    lock (RTFieldMap.sLock)
                    {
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

                        // This reads through the static slot, so it uses whatever map is current
                        // now rather than the map held in the field.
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
            /// The first call keeps idx 0 and only clears the flag, and later calls pre-increment.
            /// With count 2, the calls return true (idx 0), true (idx 1), then false (idx 2), after
            /// which Current throws.
            /// </summary>
            public bool MoveNext()
            {
                if (beforeFirstElement)
                {
                    beforeFirstElement = false;
                    return (idx < count);
                }

                return ((++idx) < count);
            }

            /// <summary>
            /// Resets the position only; the count recorded at construction stays, so entries
            /// appended since are still not visited.
            /// </summary>
            public void Reset()
            {
                beforeFirstElement = true;
                idx = 0;
            }

            #endregion IEnumerator Implementation

            UInt32 idx;
            UInt32 count;
            RTFieldMap map;
            Boolean beforeFirstElement;

            bool disposed;
        }

        /// <summary>
        /// Always builds a new enumerator bound to the current static map, whatever instance this
        /// is called on.
        /// </summary>
        public System.Collections.Generic.IEnumerator<FieldDefinition> GetEnumerator()
        {
            return new FieldMapEnumerator();
        }

        System.Collections.IEnumerator IEnumerable.GetEnumerator()
        {
            return new FieldMapEnumerator();
        }

        /// <summary>
        /// Returns the generic enumerator typed as the non-generic interface.
        /// </summary>
        public System.Collections.IEnumerator GetEnumeratorBase()
        {
            return this.GetEnumerator();
        }

        #endregion Custom Enumerator

        /// <summary>
        /// Native map handle owned by this instance, released once by Dispose or the finalizer and
        /// never reset to zero.
        /// </summary>
        internal IntPtr mImpl;

        /// <summary>
        /// True once the handle has been destroyed, or from the start when the handle was zero;
        /// IsValid and the enumerator check it before any native call.
        /// </summary>
        internal Boolean disposed;
    }
}
