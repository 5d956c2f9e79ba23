using System;			// for IntPtr
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Collections;
using System.Collections.Generic;

namespace CyveLia.Datafeed {

	/// <summary>
	/// Wrapper class over fdsrt.FieldMap implementing singleton
	/// pattern for ease of use of static methods in dependent
	/// classes
	/// </summary>
	public class RTFieldMap : IEnumerable<FieldDefinition>
	{
		// Length of date fields in bytes (YYYYMMDD)
		internal const Int16 DATE_VALUE_SZ = 8 * sizeof(byte);
		// Length of (EST) time stamp fields in bytes (HHmmss)
		internal const Int16 TIME_VALUE_SZ = 6 * sizeof(byte);
		// Length of (EST) time stamp fields in bytes (HHmmssZZZ)
		internal const Int16 TIME_MS_VALUE_SZ = 9 * sizeof(byte);
		

		/// <summary>
		/// The single shared map. Create and CreateFromString replace it and Destroy clears it,
		/// always under sLock; the static getters read it under the same lock.
		/// </summary>
		static private RTFieldMap sFldMap = null;

		/// <summary>
		/// Native handle owned by this instance; it is released once through RT_FieldMap_destroy.
		/// </summary>
		internal IntPtr mImpl;					// opaque pointer
		internal bool disposed = false;			// to detect if dispose was called

		#region PInvoke fdsrt.FieldMap methods

		/// <summary>
		/// This library name must match RTVersion.FDSRTC_LIB_NAME, which builds the same
		/// "fdsrtc_vc141_x86_win32d".
		/// </summary>
		[DllImport("fdsrtc_vc141_x86_win32d")]
		private static extern IntPtr RT_FieldMap_create(IntPtr filename);

		[DllImport("fdsrtc_vc141_x86_win32d")]
		private static extern IntPtr RT_FieldMap_create_from_data(IntPtr data, uint size);

		[DllImport("fdsrtc_vc141_x86_win32d")]
		private static extern void RT_FieldMap_destroy(IntPtr f);

		/// <summary>
		/// I1 makes the return a one-byte bool; by default a bool return is marshaled as a
		/// four-byte value.
		/// </summary>
		[DllImport("fdsrtc_vc141_x86_win32d")]
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_FieldMap_append_file(IntPtr f, IntPtr filename, out ErrorCode err);

		[DllImport("fdsrtc_vc141_x86_win32d")]
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_FieldMap_append_data(IntPtr f, IntPtr data, uint size, out ErrorCode err);

		[DllImport("fdsrtc_vc141_x86_win32d")]
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_FieldMap_get_name(IntPtr f, Int32 fid, out IntPtr name);

		[DllImport("fdsrtc_vc141_x86_win32d")]
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_FieldMap_get_name_or_default(IntPtr f, Int32 fid, IntPtr default_if_not_found, out IntPtr name);

		[DllImport("fdsrtc_vc141_x86_win32d")]
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_FieldMap_get_id(IntPtr f, IntPtr name, out Int32 id);

		[DllImport("fdsrtc_vc141_x86_win32d")]
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_FieldMap_get_id_and_type(IntPtr f, IntPtr name, out RTFieldType type, out Int32 id);

		[DllImport("fdsrtc_vc141_x86_win32d")]
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_FieldMap_get_type(IntPtr f, Int32 fid, out RTFieldType type);

		[DllImport("fdsrtc_vc141_x86_win32d")]
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_FieldMap_count(IntPtr f, out UInt32 count);

		[DllImport("fdsrtc_vc141_x86_win32d")]
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_FieldMap_get_name_by_idx(IntPtr f, UInt32 idx, out IntPtr name);

		[DllImport("fdsrtc_vc141_x86_win32d")]
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_FieldMap_get_id_by_idx(IntPtr f, UInt32 idx, out Int32 id);

		[DllImport("fdsrtc_vc141_x86_win32d")]
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool RT_FieldMap_get_type_by_idx(IntPtr f, UInt32 idx, out RTFieldType type);

		#endregion

		#region private ctr

		/// <summary>
		/// Private constructor. All instances should be created through Create method
		/// </summary>
		/// <param name="impl">pointer to native object</param>
		private RTFieldMap(IntPtr impl)
		{
			mImpl = impl;
			// A zero handle counts as already disposed, so IsValid is false and destroy is never
			// called on it.
			disposed = (mImpl == IntPtr.Zero);
		}
		
		/// <summary>
		/// Only Create, CreateFromString and Destroy end an instance. SuppressFinalize keeps the
		/// finalizer from freeing the handle a second time.
		/// </summary>
		private void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Both paths free the same native handle; nothing here depends on disposing. Setting
		/// disposed makes later calls do nothing.
		/// </summary>
		protected void Dispose(bool disposing)
		{
			// Check to see if Dispose has already been called
			if (!disposed)
			{
				if (mImpl != IntPtr.Zero)
					RT_FieldMap_destroy(mImpl);
				disposed = true;
			}
		}

		/// <summary>
		/// Frees the native map of an instance that was dropped without going through Dispose.
		/// </summary>
		~RTFieldMap()
		{
			// Do not re-create Dispose clean-up code, call Dispose(false)
			if (!disposed)
				Dispose(false);
		}

		#endregion

		#region create/destroy a fieldmap

		// for convenience in checking validity
		static internal bool IsValid
		{
			// Takes no lock itself; every shown caller already holds sLock.
			get { return sFldMap is not null && !sFldMap.disposed; }
		}

		/// <summary>
		/// Creates a fieldmap instance (opaque pointer) from the specified filename
		/// </summary>
		/// <param name="filename"> filename to create fieldmap from </param>
		public static void Create(string filename)
		{
			if (string.IsNullOrEmpty(filename))
				throw new DatafeedException(ErrorCode.Inval, "Create", "filename cannot be null", new ArgumentNullException("filename"));

			// Checked here so a missing file raises NotFound instead of the generic failure from
			// native create. The message shows the working directory because relative names
			// resolve against it.
			if (!File.Exists(filename))
				throw new DatafeedException(ErrorCode.NotFound, "Create",
					"File '" + filename + "' doesn't exist, current work dir: " + System.IO.Directory.GetCurrentDirectory(),
					new FileNotFoundException("File '" + filename + "' doesn't exist, current work dir: " + System.IO.Directory.GetCurrentDirectory(), filename));

			lock (sLock)
			{
				IntPtr fname = Marshal.StringToHGlobalAnsi(filename);
				IntPtr pimpl = RT_FieldMap_create(fname);
				// The name copy is freed as soon as create returns, so the native side may only
				// use it during the call.
				Marshal.FreeHGlobal(fname);

				if (pimpl == IntPtr.Zero)
					throw new DatafeedException(ErrorCode.Unknown, "Create", "Failed to create new fieldmap from file \"" + filename + "\"");

				// only try to get the count, to make sure it is a valid fieldmap
				uint size_t;
				// Count is used only as a probe. On failure the new handle is destroyed before
				// throwing, and the previous map stays in place.
				if (!RT_FieldMap_count(pimpl, out size_t))
				{
					// bad fieldmap file...cleanup
					RT_FieldMap_destroy(pimpl);
					throw new DatafeedException(ErrorCode.Unknown, "Create", "Unable to create new fieldmap from the provided file \"" + filename + "\"");
				}

				// The new map is built and checked before the old one is disposed, so any failure
				// above leaves the old map usable.
				RTFieldMap fm = new RTFieldMap(pimpl);
				if (sFldMap is not null && !sFldMap.disposed)
					sFldMap.Dispose();

				sFldMap = fm;
			}
		}

		/// <summary>
		/// Creates a fieldmap instance (opaque pointer) from string
		/// </summary>
		/// <param name="data">string containing the fieldmap to create instance from</param>
		public static void CreateFromString(string data)
		{
			lock (sLock)
			{
				// A null string is sent as an empty buffer with size 0.
				string _data = data ?? "";
				IntPtr da = Marshal.StringToHGlobalAnsi(_data);
				IntPtr pimpl = RT_FieldMap_create_from_data(da, (uint)_data.Length);
				Marshal.FreeHGlobal(da);

				if (pimpl == IntPtr.Zero)
					throw new DatafeedException(ErrorCode.Unknown, "CreateFromString", "Failed to create new fieldmap from string \"" + data + "\"");

				// only try to get the count, to make sure it is a valid fieldmap
				uint size_t;
				if (!RT_FieldMap_count(pimpl, out size_t))
				{
					// bad fieldmap file...cleanup
					RT_FieldMap_destroy(pimpl);
					throw new DatafeedException(ErrorCode.Unknown, "CreateFromString", "Unable to create new fieldmap from the provided data \"" + data + "\"");
				}

				RTFieldMap fm = new RTFieldMap(pimpl);
				if (sFldMap is not null && !sFldMap.disposed)
					sFldMap.Dispose();

				sFldMap = fm;
			}
		}

		/// <summary>
		/// Use this internally only to avoid deadlock in calling Id methods from within MessageDispatch.HandleBatchData()
		/// </summary>
		static public RTFieldMap Instance
		{
			// Null when no map has been created or it was destroyed; callers must check.
			get { lock (sLock) { return IsValid ? sFldMap : null; } }
		}

		/// <summary>
		/// Handle every dictionary entry in fieldmap
		/// </summary>
		/// <param name="handler">handle field method</param>
		static public void ForEach( HandleFieldDefinition handler)
		{
			// The handler runs while sLock is held. Calls back into this class from the handler
			// work because the lock is reentrant on the same thread; other threads wait until the
			// walk ends.
			lock (sLock)
			{
				if (!IsValid)
					return;

				foreach(FieldDefinition fd in sFldMap)
					handler(fd);
			}
		}

		/// <summary>
		/// Deallocates the instance
		/// </summary>
		public static void Destroy()
		{
			lock (sLock)
			{
				// With no map this does nothing; afterwards IsValid is false and the getters
				// return their defaults.
				if (sFldMap is not null)
				{
					sFldMap.Dispose();
					sFldMap = null;
				}
			}
		}

		/// <summary>
		/// Returns the number of field definitions in the file containing field mappings
		/// </summary>
		public static uint Count
		{
			get
			{
				lock (sLock)
				{
					uint count;
					// No map gives 0 instead of an exception.
					if (!IsValid)
						return 0;

					if (!RT_FieldMap_count(sFldMap.mImpl, out count))
						throw new DatafeedException(ErrorCode.Unknown, "Count.get", "The wrapper encountered an error.");

					return count;
				}
			}
		}

		/// <summary>
		/// Same as Count
		/// </summary>
		public static uint Size
		{
			get { return Count; }
		}

		/// <summary>
		/// Appends data from another fieldmap file to the current instance. Invalidates all state retrieved
		/// from this instance so far.
		/// </summary>
		/// <param name="filename">filename to append</param>
		public static void AppendFile(string filename)
		{
			if (string.IsNullOrEmpty(filename))
				throw new DatafeedException(ErrorCode.Inval, "AppendFile", "filename cannot be null", new ArgumentNullException("filename"));

			if (!File.Exists(filename))
				throw new DatafeedException(ErrorCode.NotFound, "AppendFile",
					"File '" + filename + "' doesn't exist, current work dir: " + System.IO.Directory.GetCurrentDirectory(),
					new FileNotFoundException("File '" + filename + "' doesn't exist, current work dir: " + System.IO.Directory.GetCurrentDirectory(), filename));

			// err is checked after the lock is released. A false return means the wrapper call
			// itself failed; a true return with err other than Success carries the library's own
			// error code.
			ErrorCode err;
			lock (sLock)
			{
				// Unlike the getters, appending needs an existing map and throws without one.
				if (sFldMap is null)
					throw new DatafeedException(ErrorCode.Inval, "AppendFile", "FieldMap was not created, create one with FieldMap.Create() first");

				if (sFldMap.disposed)
					throw new ObjectDisposedException("RTFieldMap");

				IntPtr fname = Marshal.StringToHGlobalAnsi(filename);
				// finally frees the name copy even when the wrapper call fails.
				try
				{
					if (!RT_FieldMap_append_file(sFldMap.mImpl, fname, out err))
						throw new DatafeedException(ErrorCode.Unknown, "AppendFile", "The wrapper encountered an error. Args: \"" + filename + "\"");
				}
				finally
				{
					Marshal.FreeHGlobal(fname);
				}
			}

			if (err != ErrorCode.Success)
				throw new DatafeedException(err, "AppendFile", "Error thrown while attempting to append fieldmap");
		}

		/// <summary>
		/// Appends data from the string to the current instance.
		/// </summary>
		/// <param name="data"> string to append </param>
		public static void AppendString(string data)
		{
			ErrorCode err;
			lock (sLock)
			{
				if (sFldMap is null)
					throw new DatafeedException(ErrorCode.Inval, "AppendFile", "FieldMap was not created, create one with FieldMap.Create() first");

				if (sFldMap.disposed)
					throw new ObjectDisposedException("RTFieldMap");

				string _data = data ?? "";
				IntPtr d = Marshal.StringToHGlobalAnsi(_data);
				try
				{
					if (!RT_FieldMap_append_data(sFldMap.mImpl, d, (uint)_data.Length, out err))
						throw new DatafeedException(ErrorCode.Unknown, "AppendString", "The wrapper encountered an error. Args: \"" + data + "\"");
				}
				finally
				{
					Marshal.FreeHGlobal(d);
				}
			}

			if (err != ErrorCode.Success)
				throw new DatafeedException(err, "AppendString", "Error thrown while attempting to append string");
		}
		#endregion

		#region getters

		// cannot preallocate buffers for yield and java wrapper due to the way they handle PINVOKE with StringBuilder
		internal static int RT_MAX_FIELD_NAME_SIZE = 128;
		internal static int RT_MAX_FIELD_NAME_DESCR = 256;

		/// <summary>
		/// Get the name for the given fid
		/// </summary>
		public static string GetFieldName(RTFieldId id, string defaultIfNotFound = "")
		{
			// An empty default behaves like no default, so the plain lookup is used.
			if (string.IsNullOrEmpty(defaultIfNotFound))
				return GetFieldName((int)id);
			return GetFieldName((int)id, defaultIfNotFound);
		}

		/// <summary>
		/// Get the name for the given fid
		/// </summary>
		public static string GetFieldName(int fieldId)
		{
			string retVal;
			lock (sLock)
			{
				// Without a map the result is an empty string and nothing is thrown.
				if (!IsValid)
					return "";

				IntPtr fname;
				if (!RT_FieldMap_get_name(sFldMap.mImpl, fieldId, out fname))
					throw new DatafeedException(ErrorCode.Unknown, "GetFieldName", string.Format("The wrapper encountered an error. Args: {0}", fieldId));

				// A null name pointer from the library becomes an empty string.
				retVal = (fname == IntPtr.Zero) ? "" : Marshal.PtrToStringAnsi(fname);
			}

			return retVal;
		}

		/// <summary>
		/// Get the name for the given fid, return default_if_not_found is nothing is found
		/// </summary>
		public static string GetFieldName(int fieldId, string defaultIfNotFound)
		{
			string retVal;
			lock (sLock)
			{
				if (!IsValid)
					return "";

				// A null default is passed to the library as an empty string.
				IntPtr default_if_not_found = Marshal.StringToHGlobalAnsi(defaultIfNotFound ?? "");
				try
				{
					IntPtr fname;
					if (!RT_FieldMap_get_name_or_default(sFldMap.mImpl, fieldId, default_if_not_found, out fname))
						throw new DatafeedException(ErrorCode.Unknown, "GetFieldName", string.Format("The wrapper encountered an error. Args: {0}, \"{1}\"", fieldId, defaultIfNotFound));

					retVal = (fname == IntPtr.Zero) ? (defaultIfNotFound ?? "") : Marshal.PtrToStringAnsi(fname);
				}
				finally
				{
					Marshal.FreeHGlobal(default_if_not_found);
				}
			}

			// Because a null default was sent as empty, an empty result is turned back into null
			// for that caller.
			return ((defaultIfNotFound is null) && retVal.Equals("")) ? null : retVal;
		}

		// There is no GetFieldNameByIdx method since we dot this always while enumerating

		/// <summary>
		/// Get the id for the given mnemonic field name
		/// </summary>
		public static Int32 GetId(string fieldName)
		{
			Int32 fid;
			lock (sLock)
			{
				// Without a map the id is 0 and nothing is thrown.
				if (!IsValid)
					return 0;

				IntPtr pname = Marshal.StringToHGlobalAnsi(fieldName ?? "");
				try
				{
					if (!RT_FieldMap_get_id(sFldMap.mImpl, pname, out fid))
						throw new DatafeedException(ErrorCode.Unknown, "GetId", "The wrapper encountered an error. Args: \"" + fieldName + "\"");
				}
				finally
				{
					Marshal.FreeHGlobal(pname);
				}
			}
			return fid;
		}

		/// <summary>
		/// Get the id for the given mnemonic field name, out also the type in addition to id
		/// </summary>
		public static Int32 GetId(string fieldName, out RTFieldType type)
		{
			Int32 fid;
			lock (sLock)
			{
				if (!IsValid)
				{
					// Reserved stands for "no map" here and in both GetType overloads.
					type = RTFieldType.Reserved;
					return 0;
				}

				IntPtr pname = Marshal.StringToHGlobalAnsi(fieldName ?? "");
				try
				{
					if (!RT_FieldMap_get_id_and_type(sFldMap.mImpl, pname, out type, out fid))
						throw new DatafeedException(ErrorCode.Unknown, "GetId", "The wrapper encountered an error. Args: \"" + fieldName + "\"");
				}
				finally
				{
					Marshal.FreeHGlobal(pname);
				}
			}
			return fid;
		}

		// There is no GetIdByIdx method since we dot this always while enumerating

		/// <summary>
		/// Return the type for the given fieldId
		/// </summary>
		public static RTFieldType GetType(RTFieldId id)
		{
			return GetType((int)id);
		}

		/// <summary>
		/// Return the type for the given fieldId
		/// </summary>
		public static RTFieldType GetType(int fieldId)
		{
			lock (sLock)
			{
				if (!IsValid)
					return RTFieldType.Reserved;

				RTFieldType fieldType;
				if (!RT_FieldMap_get_type(sFldMap.mImpl, fieldId, out fieldType))
					throw new DatafeedException(ErrorCode.Unknown, "GetType", string.Format("The wrapper encountered an error. Args: {0}", fieldId));
				
				return fieldType;
			}
		}

		/// <summary>
		/// Return the type for the given field name
		/// </summary>
		public static RTFieldType GetType(string fieldName)
		{
			RTFieldType fieldType;
			lock (sLock)
			{
				if (!IsValid)
					return RTFieldType.Reserved;

				IntPtr pname = Marshal.StringToHGlobalAnsi(fieldName ?? "");
				try
				{
					Int32 id;
					// Uses the id-and-type call and discards the id.
					if (!RT_FieldMap_get_id_and_type(sFldMap.mImpl, pname, out fieldType,out id))
						throw new DatafeedException(ErrorCode.Unknown, "GetType", "The wrapper encountered an error. Args: \"" + fieldName + "\"");
				}
				finally
				{
					Marshal.FreeHGlobal(pname);
				}
			}
			return fieldType;
		}

		// There is no GetTypeByIdx method since we dot this always while enumerating

		/// <summary>
		/// return the field definition for the specified index
		/// </summary>
		public static FieldDefinition GetFieldByIdx(uint idx)
		{
			// Unlike GetFieldName, GetId and GetType, the GetField methods throw when there is no
			// map.
			lock (sLock)
			{
				return GetFieldDefinition(idx);
			}
		}

		/// <summary>
		/// return the field definition for the specified fieldId
		/// </summary>
		public static FieldDefinition GetField(int id)
		{
			lock (sLock)
			{
				return GetFieldDefinitionById(id);
			}
		}

		/// <summary>
		/// return the field definition for the specified fieldId
		/// </summary>
		public static FieldDefinition GetField(RTFieldId id)
		{
			lock (sLock)
			{
				return GetFieldDefinitionById((int)id);
			}
		}

		/// <summary>
		/// return the field definition for the specified fieldName
		/// </summary>
		public static FieldDefinition GetField(string fieldName)
		{
			Int32 id = GetId(fieldName);
			
			lock (sLock)
			{
				return GetFieldDefinitionById(id);
			}
		}

		/// <summary>
		/// Callers must hold sLock. The name and type come from two separate native calls keyed by
		/// the same id.
		/// </summary>
		static private FieldDefinition GetFieldDefinitionById(Int32 id)
		{
			if (sFldMap is null)
				throw new DatafeedException(ErrorCode.Inval, "GetFieldDefinitionById", "FieldMap was not created, create one with FieldMap.Create() first");

			if (sFldMap.disposed)
				throw new ObjectDisposedException("RTFieldMap");

			IntPtr fname;
			if (!RT_FieldMap_get_name(sFldMap.mImpl, id, out fname)){
				throw new DatafeedException(ErrorCode.Unknown, "GetFieldDefinitionById", string.Format("The wrapper encountered an error. Args: {0}", id));
			}

			RTFieldType type;
			if (!RT_FieldMap_get_type(sFldMap.mImpl, id, out type)){
				throw new DatafeedException(ErrorCode.Unknown, "GetFieldDefinitionById", string.Format("The wrapper encountered an error. Args: {0}", id));
			}

			string fn = (fname == IntPtr.Zero) ? "" : Marshal.PtrToStringAnsi(fname);
			return new FieldDefinition((RTFieldId)id, fn, type);
		}

		/// <summary>
		/// index runs from 0 to Count - 1. A false return from any of the three native reads
		/// becomes a DatafeedException. Callers must hold sLock.
		/// </summary>
		static private FieldDefinition GetFieldDefinition(uint index)
		{
			if (sFldMap is null)
				throw new DatafeedException(ErrorCode.Inval, "GetFieldDefinition", "FieldMap was not created, create one with FieldMap.Create() first");

			if (sFldMap.disposed)
				throw new ObjectDisposedException("RTFieldMap");

			IntPtr fname;
			if (!RT_FieldMap_get_name_by_idx(sFldMap.mImpl, index, out fname)){
				throw new DatafeedException(ErrorCode.Unknown, "GetFieldNameByIdx", string.Format("The wrapper encountered an error. Args: {0}", index));
			}

			Int32 id;
			if (!RT_FieldMap_get_id_by_idx(sFldMap.mImpl, index, out id)){
				throw new DatafeedException(ErrorCode.Unknown, "GetIdByIdx", string.Format("The wrapper encountered an error. Args: {0}", index));
			}

			RTFieldType type;
			if (!RT_FieldMap_get_type_by_idx(sFldMap.mImpl, index, out type)){
				throw new DatafeedException(ErrorCode.Unknown, "GetTypeByIdx", string.Format("The wrapper encountered an error. Args: {0}", index));
			}

			string fn = (fname == IntPtr.Zero) ? "" : Marshal.PtrToStringAnsi(fname);
			return new FieldDefinition((RTFieldId)id, fn, type);
		}

		/// <summary>
		/// A static property to return any enumerator
		/// </summary>
		public static IEnumerator<FieldDefinition> Enumerator
		{
			// Null when there is no valid map.
			get { lock (sLock) { return IsValid ? sFldMap.GetEnumerator() : null; } }
		}

		#endregion
		
		#region Enumerator Pattern via IEnumerable<T>/IEnumerator<T>

		//Implementation for calls like: 
		//foreach (FieldDefinition def in RTFieldMap.Instance) { ... }
		//or
		//IEnumerator<FieldDefinition> enumerator = RTFieldMap.Instance.GetEnumerator();
		//while (enumerator.MoveNext()) { ... }
		//making use of the Enumerator.
		public IEnumerator<FieldDefinition> GetEnumerator()
		{
			// The enumerator reads sFldMap when it is built, not this instance, so it walks
			// whichever map is current at that moment.
			return new FieldMapEnumerator();
		}

		//Implementation for calls like: 
		//IEnumerator enumerator = RTFieldMap.Instance.GetEnumerator();
		//while (enumerator.MoveNext()) { ... }
		//making use of the Enumerator.
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return new FieldMapEnumerator();
		}

		/// <summary>
		/// This is for internal use only. Supports the .NET 1.1 semantics rather than the 2.0 semantics.
		/// If you need to iterate over the fieldmap, use something like 
		/// 'IEnumerator&lt;CyveLia.Datafeed.FieldDefinition&gt;', not IEnumerable. To keep the wrapper 
		/// consistent across languages, we needed to implement enumerator pattern with IEnumerable&lt;T&gt; semantics. 
		/// In this context, iterating is more intuitive: 
		/// </summary>
		public System.Collections.IEnumerator GetEnumeratorBase()
		{
			return GetEnumerator();
		}

		/// <summary>
		/// A nested class to implement IEnumerator interface
		/// </summary>
		public class FieldMapEnumerator : IEnumerator<FieldDefinition>
		{
			uint idx;
			/// <summary>
			/// Taken once at construction; fields appended later are not seen by this enumerator,
			/// and Reset does not re-read it.
			/// </summary>
			uint count;
			RTFieldMap map;
			bool beforeFirstElement;	// first element of list for enumerator
			bool disposed = false;

			internal FieldMapEnumerator()
			{
				lock (sLock)
				{
					map = sFldMap;
					if (map is null) {
						count = 0;
						beforeFirstElement = false;
						// With no map, the first MoveNext computes ++idx = 2 < 0 and returns
						// false, so the walk is empty.
						idx = 1; // for MoveNext()
						disposed = false;
					} else {
						if (map.disposed)
							throw new ObjectDisposedException("RTFieldMap");

						idx = 0;
						// Reads Count under the same lock; the nested lock is taken on the same
						// thread and does not block.
						count = Count;
						beforeFirstElement = true;
						disposed = false;
					}
				}
			}

			/// <summary>
			/// Dispose method of a field map enumerator
			/// </summary>
			public void Dispose()
			{
				// Only sets the flag; the enumerator holds no native state.
				if (!disposed)
				{
					disposed = true;
				}
			}

			//Implements IEnumerator(T).Current
			public FieldDefinition Current
			{
				get
				{
					lock (sLock)
					{
						// map is the instance captured at construction. If Create or Destroy
						// disposed it since, this throws instead of reading the new map.
						if (map.disposed)
							throw new ObjectDisposedException("RTFieldMap.Enumerator");

						if (beforeFirstElement)
							throw new InvalidOperationException("Enumerator positioned before first element - use MoveNext() first");

						if (idx >= count)
							throw new InvalidOperationException("Enumerator positioned after last element - use Reset()");

						return GetFieldDefinition(idx);
					}
				}
			}

			//Implements IEnumerator.Current
			object System.Collections.IEnumerator.Current
			{
				get	{ return Current; }
			}

			//Another implementation for IEnumerator.Current
			object Current2
			{
				get { return Current; }
			}
			
			/// <summary>
			/// MoveNext method of a field map enumerator
			/// </summary>
			public bool MoveNext()
			{
				// The first call only leaves the before-first state and stays on index 0; each
				// later call advances idx and compares it with the stored count. Example: count 3
				// gives true, true, true, then false.
				if (beforeFirstElement)
				{
					beforeFirstElement = false;
					return idx < count;
				}
				return (++idx < count);
			}
			
			/// <summary>
			/// Reset method of a field map enumerator
			/// </summary>
			public void Reset()
			{
				// Returns to the before-first state; the stored count is kept.
				beforeFirstElement = true;
				idx = 0;
			}
		}

		#endregion

		// delegate for ForEach or the yield return implementation, without enumeration
		/// <summary>
		/// HandleFieldDefinition delegate for ForEach method
		/// </summary>
		public delegate void HandleFieldDefinition(FieldDefinition definition);

		// for exclusive use of this singleton
		private static readonly object sLock = new object();
	}
}
