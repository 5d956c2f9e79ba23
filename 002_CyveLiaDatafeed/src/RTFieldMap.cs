/*
 * Wraps a native field map of field ids, names and types, and exposes a single process-wide map
 * held in a static slot that one lock guards. Create or CreateFromString builds a native map and
 * checks it by asking for its count. Only then is any previous map disposed and the new one
 * swapped in. AppendFile and AppendString add definitions to that map, and Destroy releases it.
 * Lookups by id, name or index run native calls under the same lock; with no valid map the name,
 * id and type lookups return empty defaults, while the definition getters throw. Enumeration walks
 * indices 0 to Count-1 through FieldMapEnumerator, which reads the current static map rather than
 * a fixed instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;


namespace CyveLia.Datafeed
{
    public class RTFieldMap : IEnumerable<FieldDefinition>
    {
		internal static int RT_MAX_FIELD_NAME_SIZE = 128;
		internal static int RT_MAX_FIELD_NAME_DESCR = 256;
		internal const short DATE_VALUE_SZ = 8;
		internal const short TIME_VALUE_SZ = 6;
		internal const short TIME_MS_VALUE_SZ = 9;

		/// <summary>
		/// Each native entry point returns a one-byte boolean (marshaled as I1) that reports
		/// whether the wrapper call succeeded; lookup results come back through out parameters, and
		/// string arguments are ANSI copies that the managed caller allocates and frees around the
		/// call.
		/// </summary>
		[DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "RT_FieldMap_create")]
		private extern static nint RT_FieldMap_create(nint filename);
		[DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "RT_FieldMap_create_from_data")]
		private extern static nint RT_FieldMap_create_from_data(nint data, ulong size);
		[DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "RT_FieldMap_destroy")]
		private extern static void RT_FieldMap_destroy(nint f);
		[DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "RT_FieldMap_append_file")]
		[return: MarshalAs(UnmanagedType.I1)]
		private extern static bool RT_FieldMap_append_file(nint f, nint filename, out ErrorCode err);
		[DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "RT_FieldMap_append_data")]
		[return: MarshalAs(UnmanagedType.I1)]
		private extern static bool RT_FieldMap_append_data(nint f, nint data, ulong size, out ErrorCode err);
		[DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "RT_FieldMap_get_name")]
		[return: MarshalAs(UnmanagedType.I1)]
		private extern static bool RT_FieldMap_get_name(nint f, int fid, out nint name);
		[DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "RT_FieldMap_get_name_or_default")]
		[return: MarshalAs(UnmanagedType.I1)]
		private extern static bool RT_FieldMap_get_name_or_default(nint f, int fid, nint default_if_not_found, out nint name);
		[DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "RT_FieldMap_get_id")]
		[return: MarshalAs(UnmanagedType.I1)]
		private extern static bool RT_FieldMap_get_id(nint f, nint name, out int id);
		[DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "RT_FieldMap_get_id_and_type")]
		[return: MarshalAs(UnmanagedType.I1)]
		private extern static bool RT_FieldMap_get_id_and_type(nint f, nint name, out RTFieldType type, out int id);
		[DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "RT_FieldMap_get_type")]
		[return: MarshalAs(UnmanagedType.I1)]
		private extern static bool RT_FieldMap_get_type(nint f, int fid, out RTFieldType type);
		[DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "RT_FieldMap_count")]
		[return: MarshalAs(UnmanagedType.I1)]
		private extern static bool RT_FieldMap_count(nint f, out uint count);
		[DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "RT_FieldMap_get_name_by_idx")]
		[return: MarshalAs(UnmanagedType.I1)]
		private extern static bool RT_FieldMap_get_name_by_idx(nint f, uint idx, out nint name);
		[DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "RT_FieldMap_get_id_by_idx")]
		[return: MarshalAs(UnmanagedType.I1)]
		private extern static bool RT_FieldMap_get_id_by_idx(nint f, uint idx, out int id);
		[DllImport("fdsrtc_vc141_x86_win64", EntryPoint = "RT_FieldMap_get_type_by_idx")]
		[return: MarshalAs(UnmanagedType.I1)]
		private extern static bool RT_FieldMap_get_type_by_idx(nint f, uint idx, out RTFieldType type);
		/// <summary>
		/// Native handle owned by this instance; Dispose(bool) destroys it at most once, guarded by
		/// the disposed flag.
		/// </summary>
		internal nint mImpl;
		internal bool disposed;
		/// <summary>
		/// Serializes every native call and every swap of sFldMap; FieldMapEnumerator takes the
		/// same lock, and because it is a Monitor lock, nested acquisition on one thread (as in
		/// ForEach calling Count) does not deadlock.
		/// </summary>
		private static readonly object sLock = new object();
		/// <summary>
		/// The one current map; replaced by Create/CreateFromString and cleared by Destroy.
		/// </summary>
		private static RTFieldMap sFldMap = null;

		private RTFieldMap(nint impl)
		{
			this.mImpl = impl;
			// A zero handle counts as already disposed, so IsValid reports false for it and
			// disposal never passes it to the native destroy call.
			this.disposed = mImpl == IntPtr.Zero;
		}

		/// <summary>
		/// Reached only from the static members while sLock is held; suppressing finalization stops
		/// the finalizer from running for a map that has already been released.
		/// </summary>
		private void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		/// <summary>
		/// The disposed flag is set even when the handle is zero, so repeated calls are no-ops.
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
		/// Releases the native map of an instance that was dropped without an explicit Dispose.
		/// </summary>
		~RTFieldMap()
		{
			if (!disposed)
			{
				Dispose(false);
			}
		}

		/// <summary>
		/// Reads sFldMap without taking the lock; every caller in this class reads it while already
		/// holding sLock.
		/// </summary>
		internal static bool IsValid
		{
			get
			{
				return sFldMap != null && !sFldMap.disposed;
			}
		}

		/// <summary>
		/// The name and file checks run before the lock is taken, so a missing file throws NotFound
		/// without touching the current map.
		/// </summary>
		public static void Create(string filename)
		{
			if (string.IsNullOrEmpty(filename))
			{
				throw new DatafeedException(ErrorCode.Inval, "Create", "filename cannot be null", new ArgumentNullException("filename"));
			}
			if (!System.IO.File.Exists(filename))
			{
				throw new DatafeedException(ErrorCode.NotFound, "Create", "File '" + filename + "' doesn't exist, current work dir: " + System.IO.Directory.GetCurrentDirectory(), new System.IO.FileNotFoundException("File '" + filename + "' doesn't exist, current work dir: " + System.IO.Directory.GetCurrentDirectory(), filename));
			}
			lock (sLock)
			{
				nint fileNamePtr = Marshal.StringToHGlobalAnsi(filename != null ? filename : "");
				nint impl = RT_FieldMap_create(fileNamePtr);
				Marshal.FreeHGlobal(fileNamePtr);
				if (impl == IntPtr.Zero)
				{
					throw new DatafeedException(ErrorCode.Unknown, "Create", "Failed to create new fieldmap from file \"" + filename + "\"");
				}
				uint count;
				// The count query serves as a validity probe for the new handle; on failure the
				// handle is destroyed here so it does not leak, and the existing map stays in
				// place.
				if (false == RT_FieldMap_count(impl, out count))
				{
					RT_FieldMap_destroy(impl);
					throw new DatafeedException(ErrorCode.Unknown, "Create", "Unable to create new fieldmap from the provided file \"" + filename + "\"");
				}
				// The new wrapper is built before the old map is disposed, so any exception above
				// leaves the previous map usable.
				var map = new RTFieldMap(impl);
				if (sFldMap != null && !sFldMap.disposed)
				{
					sFldMap.Dispose();
				}
				sFldMap = map;
			}
		}

		/// <summary>
		/// A null argument is treated as an empty string. Its length is passed explicitly alongside
		/// the pointer, and it must still yield a handle whose count can be read.
		/// </summary>
		public static void CreateFromString(string data)
		{
			lock (sLock)
			{
				string val = data != null ? data : "";

				nint ptr = Marshal.StringToHGlobalAnsi(val);
				nint impl = RT_FieldMap_create_from_data(ptr, (ulong)val.Length);
				Marshal.FreeHGlobal(ptr);
				
				if (impl == IntPtr.Zero)
				{
					throw new DatafeedException(ErrorCode.Unknown, "CreateFromString", "Failed to create new fieldmap from string \"" + data + "\"");
				}
				uint count;
				if (false == RT_FieldMap_count(impl, out count))
				{
					RT_FieldMap_destroy(impl);
					throw new DatafeedException(ErrorCode.Unknown, "CreateFromString", "Unable to create new fieldmap from the provided data \"" + data + "\"");
				}
				var map = new RTFieldMap(impl);
				if (sFldMap != null && !sFldMap.disposed)
				{
					sFldMap.Dispose();
				}
				sFldMap = map;
			}
		}

		/// <summary>
		/// Returns null rather than a disposed or missing map.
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

		/// <summary>
		/// Holds sLock for the whole walk, so other threads block until every handler call returns;
		/// with no valid map the handler is never called.
		/// </summary>
		public static void ForEach(HandleFieldDefinition handler)
		{
			lock (sLock)
			{
				if (!IsValid)
				{
					return;
				}
				foreach (var fieldDef in sFldMap)
				{
					handler(fieldDef);
				}
			}
		}

		/// <summary>
		/// Disposes and clears the slot; with no map it does nothing, and afterwards the lookups
		/// return their empty defaults.
		/// </summary>
		public static void Destroy()
		{
			lock (sLock)
			{
				if (sFldMap != null)
				{
					sFldMap.Dispose();
					sFldMap = null;
				}
			}
		}

		/// <summary>
		/// Returns 0 when no valid map exists; throws only when the native count call itself fails.
		/// </summary>
		public static uint Count
		{
			get
			{
				lock (sLock)
				{
					if (!IsValid)
					{
						return 0;
					}
					uint count;
					if (false == RT_FieldMap_count(sFldMap.mImpl, out count))
					{
						throw new DatafeedException(ErrorCode.Unknown, "Count.get", "The wrapper encountered an error.");
					}
					return count;
				}
			}
		}
		public static UInt32 Size
		{
			get
			{
				return Count;
			}
		}
		/// <summary>
		/// Errors surface at two levels: a false return from the wrapper throws Unknown inside the
		/// lock, while a non-Ok native error code is thrown after the lock is released and carries
		/// that code.
		/// </summary>
		public static void AppendFile(string filename)
		{
			if (string.IsNullOrEmpty(filename))
			{
				throw new DatafeedException(ErrorCode.Inval, "AppendFile", "filename cannot be null", new ArgumentNullException("filename"));
			}
			if (!System.IO.File.Exists(filename))
			{
				throw new DatafeedException(ErrorCode.NotFound, "AppendFile", "File '" + filename + "' doesn't exist, current work dir: " + System.IO.Directory.GetCurrentDirectory(), new System.IO.FileNotFoundException("File '" + filename + "' doesn't exist, current work dir: " + System.IO.Directory.GetCurrentDirectory(), filename));
			}
			ErrorCode err;
			lock (sLock)
			{
				// Appending requires an existing map from Create or CreateFromString; it never
				// creates one.
				if (sFldMap == null)
				{
					throw new DatafeedException(ErrorCode.Inval, "AppendFile", "FieldMap was not created, create one with FieldMap.Create() first");
				}
				if (sFldMap.disposed)
				{
					throw new ObjectDisposedException("RTFieldMap");
				}
				nint ptr = Marshal.StringToHGlobalAnsi(filename != null ? filename : "");
				try
				{
					if (!RT_FieldMap_append_file(sFldMap.mImpl, ptr, out err))
					{
						throw new DatafeedException(ErrorCode.Unknown, "AppendFile", "The wrapper encountered an error. Args: \"" + filename + "\"");
					}
				}
				finally
				{
					Marshal.FreeHGlobal(ptr);
				}
			}
			if (err != ErrorCode.Ok)
			{
				throw new DatafeedException(err, "AppendFile", "Error thrown while attempting to append fieldmap");
			}
		}
		/// <summary>
		/// Same two-level error reporting as AppendFile, with the string length passed explicitly
		/// to the native append.
		/// </summary>
		public static void AppendString(string data)
		{
			ErrorCode err;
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
				var val = data != null ? data : "";

				nint ptr = Marshal.StringToHGlobalAnsi(val);
				try
				{
					if (!RT_FieldMap_append_data(sFldMap.mImpl, ptr, (ulong)val.Length, out err))
					{
						throw new DatafeedException(ErrorCode.Unknown, "AppendString", "The wrapper encountered an error. Args: \"" + data + "\"");
					}
				}
				finally
				{
					Marshal.FreeHGlobal(ptr);
				}
			}
			if (err != ErrorCode.Ok)
			{
				throw new DatafeedException(err, "AppendString", "Error thrown while attempting to append string");
			}
		}
		/// <summary>
		/// An empty or null default routes to the single-argument overload, so a missing name comes
		/// back in the form that overload returns rather than as a caller-chosen default.
		/// </summary>
		public static string GetFieldName(RTFieldId id, string defaultIfNotFound = "")
		{
			if (string.IsNullOrEmpty(defaultIfNotFound))
			{
				return GetFieldName((int)id);
			} else return GetFieldName((int)id, defaultIfNotFound);
		}
		/// <summary>
		/// Returns "" both when no map exists and when the native name pointer is zero; the name is
		/// copied into a managed string, and the native pointer is not freed here.
		/// </summary>
		public static string GetFieldName(int fieldId)
		{
			lock (sLock)
			{
				if (!IsValid)
				{
					return "";
				}
				nint result;
				if (!RT_FieldMap_get_name(sFldMap.mImpl, fieldId, out result))
				{
					throw new DatafeedException(ErrorCode.Unknown, "GetFieldName", string.Format("The wrapper encountered an error. Args: {0}", fieldId));
				}
				if (result == IntPtr.Zero)
				{
					return "";
				}
				return Marshal.PtrToStringAnsi(result);
			}
		}
		/// <summary>
		/// The default is handed to the native lookup as an ANSI copy, and a zero result pointer
		/// falls back to the managed default.
		/// </summary>
		public static string GetFieldName(int fieldId, string defaultIfNotFound)
		{
			string name;
			lock (sLock)
			{
				// With no valid map this returns "", even when the default is null.
				if (!IsValid)
				{
					return "";
				}
				nint defaultPTR = Marshal.StringToHGlobalAnsi(defaultIfNotFound != null ? defaultIfNotFound : "");
				try
				{
					nint result;
					if (!RT_FieldMap_get_name_or_default(sFldMap.mImpl, fieldId, defaultPTR, out result))
					{
						throw new DatafeedException(ErrorCode.Unknown, "GetFieldName", string.Format("The wrapper encountered an error. Args: {0}, \"{1}\"", fieldId, defaultIfNotFound));
					}
					if (result == IntPtr.Zero)
					{
						name = defaultIfNotFound;
					}
					else
					{
						name = Marshal.PtrToStringAnsi(result);
					}
				}
				finally
				{
					Marshal.FreeHGlobal(defaultPTR);
				}
			}
			// A null default is sent to the native side as "", so an empty name is mapped back to
			// null. For example, with a null default and an unknown id, the result is null whether
			// the native call returned a zero pointer or an empty string.
			if (defaultIfNotFound == null && name == "")
			{
				return null;
			} else return name;
		}
		/// <summary>
		/// Returns 0 when no valid map exists; for a name the map does not know, it returns
		/// whatever id the native call reports, provided that call succeeds.
		/// </summary>
		public static int GetId(string fieldName)
		{
			lock (sLock)
			{
				if (!IsValid)
				{
					return 0;
				}
				nint fieldNamePTR = Marshal.StringToHGlobalAnsi(fieldName != null ? fieldName : "");
				int result;
				try
				{
					if (!RT_FieldMap_get_id(sFldMap.mImpl, fieldNamePTR, out result))
					{
						throw new DatafeedException(ErrorCode.Unknown, "GetId", "The wrapper encountered an error. Args: \"" + fieldName + "\"");
					}
				}
				finally
				{
					Marshal.FreeHGlobal(fieldNamePTR);
				}
				return result;
			}
		}
		/// <summary>
		/// With no valid map, type is set to Reserved and 0 is returned.
		/// </summary>
		public static int GetId(string fieldName, out RTFieldType type)
		{
			lock (sLock)
			{
				if (!IsValid)
				{
					type = RTFieldType.Reserved;
					return 0;
				}
				nint fieldNamePTR = Marshal.StringToHGlobalAnsi(fieldName != null ? fieldName : "");
				int result;
				try
				{
					if (!RT_FieldMap_get_id_and_type(sFldMap.mImpl, fieldNamePTR, out type, out result))
					{
						throw new DatafeedException(ErrorCode.Unknown, "GetId", "The wrapper encountered an error. Args: \"" + fieldName + "\"");
					}
				}
				finally
				{
					Marshal.FreeHGlobal(fieldNamePTR);
				}
				return result;
			}
		}
		public static RTFieldType GetType(RTFieldId id)
		{
			return GetType((int)id);
		}
		public static RTFieldType GetType(int fieldId)
		{
			lock (sLock)
			{
				if (!IsValid)
				{
					return RTFieldType.Reserved;
				}
				RTFieldType type;
				if (!RT_FieldMap_get_type(sFldMap.mImpl, fieldId, out type))
				{
					throw new DatafeedException(ErrorCode.Unknown, "GetType", string.Format("The wrapper encountered an error. Args: {0}", fieldId));
				}
				return type;
			}
		}
		/// <summary>
		/// Uses the combined id-and-type native lookup and discards the id.
		/// </summary>
		public static RTFieldType GetType(string fieldName)
		{
			lock (sLock)
			{
				if (!IsValid)
				{
					return RTFieldType.Reserved;
				}
				nint fieldNamePTR = Marshal.StringToHGlobalAnsi(fieldName != null ? fieldName : "");
				RTFieldType type;
				try
				{
					int id;
					if (!RT_FieldMap_get_id_and_type(sFldMap.mImpl, fieldNamePTR, out type, out id))
					{
						throw new DatafeedException(ErrorCode.Unknown, "GetType", "The wrapper encountered an error. Args: \"" + fieldName + "\"");
					}
				}
				finally
				{
					Marshal.FreeHGlobal(fieldNamePTR);
				}
				return type;
			}
		}
		/// <summary>
		/// Unlike the name, id and type lookups, the definition getters throw when no map exists
		/// (Inval) or when it is disposed.
		/// </summary>
		public static FieldDefinition GetFieldByIdx(UInt32 idx)
		{
			lock (sLock)
			{
				return GetFieldDefinition(idx);
			}
		}
		public static FieldDefinition GetField(int id)
		{
			lock (sLock)
			{
				return GetFieldDefinitionById(id);
			}
		}
		public static FieldDefinition GetField(RTFieldId id)
		{
			lock (sLock)
			{
				return GetFieldDefinitionById((int)id);
			}
		}
		/// <summary>
		/// The id is resolved first in its own lock scope; if no map exists, GetId returns 0 and
		/// the definition lookup then throws Inval.
		/// </summary>
		public static FieldDefinition GetField(string fieldName)
		{
			int id = GetId(fieldName);
			lock (sLock)
			{
				return GetFieldDefinitionById(id);
			}
		}
		/// <summary>
		/// Callers must hold sLock. Name and type come from two separate native calls, and a zero
		/// name pointer yields an empty name.
		/// </summary>
		private static FieldDefinition GetFieldDefinitionById(int id)
		{
			if (sFldMap == null)
			{
				throw new DatafeedException(ErrorCode.Inval, "GetFieldDefinitionById", "FieldMap was not created, create one with FieldMap.Create() first");
			}
			if (sFldMap.disposed)
			{
				throw new ObjectDisposedException("RTFieldMap");
			}
			nint result;
			if (!RT_FieldMap_get_name(sFldMap.mImpl, id, out result))
			{
				throw new DatafeedException(ErrorCode.Unknown, "GetFieldDefinitionById", string.Format("The wrapper encountered an error. Args: {0}", id));
			}
			RTFieldType type;
			if (!RT_FieldMap_get_type(sFldMap.mImpl, id, out type))
			{
				throw new DatafeedException(ErrorCode.Unknown, "GetFieldDefinitionById", string.Format("The wrapper encountered an error. Args: {0}", id));
			}
			var name = result == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(result);

			return new FieldDefinition((RTFieldId)id, name, type);
		}
		/// <summary>
		/// Callers must hold sLock. The id is read from the map at that position rather than taken
		/// from the index, so index 0 yields the first stored field, whatever its id.
		/// </summary>
		private static FieldDefinition GetFieldDefinition(UInt32 index)
		{
			if (sFldMap == null)
			{
				throw new DatafeedException(ErrorCode.Inval, "GetFieldDefinition", "FieldMap was not created, create one with FieldMap.Create() first");
			}
			if (sFldMap.disposed)
			{
				throw new ObjectDisposedException("RTFieldMap");
			}
			nint result;
			if (!RT_FieldMap_get_name_by_idx(sFldMap.mImpl, index, out result))
			{
				throw new DatafeedException(ErrorCode.Unknown, "GetFieldNameByIdx", string.Format("The wrapper encountered an error. Args: {0}", index));
			}
			int id;
			if (!RT_FieldMap_get_id_by_idx(sFldMap.mImpl, index, out id))
			{
				throw new DatafeedException(ErrorCode.Unknown, "GetIdByIdx", string.Format("The wrapper encountered an error. Args: {0}", index));
			}
			RTFieldType type;
			if (!RT_FieldMap_get_type_by_idx(sFldMap.mImpl, index, out type))
			{
				throw new DatafeedException(ErrorCode.Unknown, "GetTypeByIdx", string.Format("The wrapper encountered an error. Args: {0}", index));
			}
			var name = result == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(result);


			return new FieldDefinition((RTFieldId)id, name, type);
		}
		/// <summary>
		/// Returns null when no valid map exists.
		/// </summary>
		public static IEnumerator<FieldDefinition> Enumerator
		{
			get
			{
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

		#region IEnumerable implementation

		/// <summary>
		/// The enumerator reads RTFieldMap.sFldMap, not this instance, so enumerating an instance
		/// that has since been replaced walks the new map.
		/// </summary>
		public IEnumerator<FieldDefinition> GetEnumerator()
		{
			return new FieldMapEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return new FieldMapEnumerator();
		}

		public System.Collections.IEnumerator GetEnumeratorBase()
		{
			return GetEnumerator();
		}

		/// <summary>
		/// Takes a count snapshot at construction and fetches each definition fresh from the native
		/// map on every read of Current.
		/// </summary>
		public class FieldMapEnumerator: IDisposable, IEnumerator<FieldDefinition>
		{
			private uint idx;
			private uint count;
			private RTFieldMap map;
			private bool beforeFirstElement;
			private bool disposed;

			internal FieldMapEnumerator()
			{
				lock (RTFieldMap.sLock)
				{
					map = RTFieldMap.sFldMap;
					if (map == null)
					{
						// With no map, count is 0 and idx starts at 1, so MoveNext returns false
						// at once.
						count = 0;
						beforeFirstElement = false;
						idx = 1;
						disposed = false;
					}
					else {
						if (map.disposed)
						{
							throw new ObjectDisposedException("RTFieldMap");
						}
						idx = 0;
						// RTFieldMap.Count re-enters sLock on the same thread and may throw if the
						// native count fails.
						count = RTFieldMap.Count;
						beforeFirstElement = true;
						disposed = false;
					}
				}
			}
			/// <summary>
			/// Only sets a flag; the enumerator owns no native resource.
			/// </summary>
			public void Dispose()
			{
				if (!disposed)
				{
					disposed = true;
				}
			}

			/// <summary>
			/// Checks run in order: disposed map, then before-first, then past-end. Each successful
			/// read performs three native lookups.
			/// </summary>
			public FieldDefinition Current {
				get {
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
						return GetFieldDefinition(idx);
					}
				}
			}
			object System.Collections.IEnumerator.Current {
				get {
					return Current;
				}
			}
			private object Current2 {
				get {
					return Current;
				}
			}
			/// <summary>
			/// The first call moves off the before-first state without advancing idx. With count 3,
			/// the calls return true (idx 0), true (1), true (2), then false (3). It takes no lock
			/// and does not recheck the count.
			/// </summary>
			public bool MoveNext()
			{
				if (beforeFirstElement)
				{
					beforeFirstElement = false;
					return idx < count;
				}
				else {
					return ++idx < count;
				}
			}
			/// <summary>
			/// Returns to the before-first position, but count keeps its snapshot from
			/// construction.
			/// </summary>
			public void Reset()
			{
				beforeFirstElement = true;
				idx = 0;
			}
		}
		#endregion

		/// <summary>
		/// Callback type that ForEach invokes once for each definition.
		/// </summary>
		public delegate void HandleFieldDefinition(FieldDefinition definition);
    }
}
