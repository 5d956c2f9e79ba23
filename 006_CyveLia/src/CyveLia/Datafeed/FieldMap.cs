/*
 * Gives access to field definitions from two static sources: a table built once from
 * FieldToTypeMap's parallel id and type arrays, and a native field map loaded from a file by
 * Create and freed by Destroy. Every FieldMap instance is only a view over this shared static
 * state; Create returns a new instance each time but loads the native map only once. The
 * reader-writer lock guards the native pointer: lookups take a read lock, and Create and Destroy
 * take a write lock. Count, index bounds and enumeration use the static table's size, while
 * indexed reads fetch the entry at that position from the native map.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Diagnostics;

using msclr.interop;

///
/// Field Map wrapper for the C#
/// 
namespace CyveLia.Datafeed
{
    unsafe public sealed class FieldMap : IEnumerable<FieldDefinition>
    {
        /// <summary>
        /// Expected string lengths for date, HHMMSS time and HHMMSSmmm time values; the last two
        /// match the layouts SplitTimeField accepts.
        /// </summary>
        internal const short DATE_VALUE_SZ = 8;
        internal const short TIME_VALUE_SZ = 6;
        internal const short TIME_MS_VALUE_SZ = 9;
   

        public static String FileName { get; set; }
        /// <summary>
        /// Size of the static table, which is available before Create and does not read the native
        /// map.
        /// </summary>
        public static int Count { get { return s_idToType.Count; } }
        public static int Size { get { return Count; } }

        //
        // get the field name for the specified fid
        //   null is returned if fid not found
        //
        public static String GetFieldName(RTFieldId fid)
        {
            // Ids declared in the RTFieldId enum resolve from the enum without the lock or the
            // native map; only undeclared ids reach the native lookup.
            if (Enum.IsDefined(typeof(RTFieldId), fid))
                return ((RTFieldId)fid).ToString();

            s_locker.EnterReadLock();
            try
            {
                if (s_fieldMap == null)
                {
                    Trace.WriteLineIf(RTLogger.TraceVerbose,
                        String.Format("Fail to get field name, id: {0}:{1}, Field map wasn't created", (int)fid, ((RTFieldId)fid).ToString()), "fieldMap");
                    return null;
                }

                // The native name is copied into a managed string while the read lock is held, so
                // Destroy cannot free the map mid-read.
                sbyte* name = s_fieldMap->byFieldId((int)fid);
                if (name != null)
                    return new string(name);
            }
            finally
            {
                s_locker.ExitReadLock();
            }
            return null;
        }

        public static FieldMap Create(String fileName)
        {
            if (String.IsNullOrEmpty(fileName))
                throw new ArgumentNullException("fileName");

            if (!File.Exists(fileName))
                throw new FileNotFoundException(
                    String.Format("File '{0}' doesn't exist, current work dir: {1}", 
                    fileName, Directory.GetCurrentDirectory()), fileName);

            // upgrdaeable allows to enter write locker later
            s_locker.EnterUpgradeableReadLock();
            try
            {
                // A map is already loaded, so this returns a new view without reloading, even if
                // fileName names another file; FileName keeps the first name.
                if (s_fieldMap != null)
                    return new FieldMap();

                // Only one thread at a time may hold the upgradeable lock, so no other Create can
                // load a map between the null check and this write.
                s_locker.EnterWriteLock();
                try
                {
                    using (marshal_context ctx = new marshal_context())
                    {
                        s_fieldMap = fire.RT_FieldMap.create(ctx.marshal_as(fileName), true);
                        // On failure s_fieldMap stays null and FileName is unchanged, so a later
                        // Create can try again.
                        if (s_fieldMap == null)
                            throw new DatafeedException(ErrorCode.NotFound, "RT_FieldMap::create",
                                String.Format("Fail to create FieldMap from the file: '{0}', current work dir: {1}", fileName, Directory.GetCurrentDirectory()));

                        FileName = fileName;
                    }
                }
                finally
                {
                    s_locker.ExitWriteLock();
                }
                return new FieldMap();
            }
            finally 
            {
                s_locker.ExitUpgradeableReadLock();
            }
        }
        public static void Destroy()
        {
            // The write lock waits for running lookups to finish before the native map is freed;
            // if nothing is loaded, the call does nothing.
            s_locker.EnterWriteLock();
            try
            {
                if (s_fieldMap != null)
                {
                    fire.RT_FieldMap.destroy(s_fieldMap);
                    FileName = "";
                    s_fieldMap = null;
                }
            }
            finally
            {
                s_locker.ExitWriteLock();
            }
        }
        public static FieldDefinition get_Fld(int idx)
        {
            // Bounds come from the static table's size and are checked before the lock, while the
            // entry itself is read by position from the native map.
            if (idx < 0 || idx >= size())
                throw new IndexOutOfRangeException(String.Format("Index {0} not in the range: {1}", idx, size()));

            int fid = 0;
            fire.RT_FieldMap.FieldType t = 0;
            s_locker.EnterReadLock();
            try
            {
                // Throws when no map is loaded, so enumeration needs Create first.
                if (s_fieldMap == null)
                    throw new ArgumentNullException("Field map wasn't created", "fieldMap");

                fid = (int)s_fieldMap->fieldIdAt((uint)idx);
                // A non-positive id or a zero type yields the placeholder definition rather than
                // an error.
                if (fid <= 0)
                    return new FieldDefinition();

                t = s_fieldMap->eType((uint)idx);
                if (((int)t) == 0)
                    return new FieldDefinition();
            }
            finally
            {
                s_locker.ExitReadLock();
            }
            return new FieldDefinition((RTFieldId)fid, (RTFieldType) t);
        }

        public FieldDefinition this[RTFieldId id]
        {
            get
            {
                FieldDefinition fDef = null;
                // Known ids return the shared static instance without locking. Unknown ids get a
                // new definition on each call, typed by the native map, or as Reserved when no map
                // is loaded.
                if (s_idToType.TryGetValue(id, out fDef))
                    return fDef;

                fire.RT_FieldMap.FieldType t = 0;
                s_locker.EnterReadLock();
                try
                {
                    if (s_fieldMap == null)
                        return new FieldDefinition(id, RTFieldType.Reserved);
                    // Passes the id as an int, while the positional paths pass a uint index.
                    t = s_fieldMap->eType((int)id);
                }
                finally
                {
                    s_locker.ExitReadLock();
                }
                return new FieldDefinition(id, (RTFieldType)t);
            }
        }
        public FieldDefinition this[int idx]
        {
            get
            {
                int fid = 0;
                fire.RT_FieldMap.FieldType t = 0;
                s_locker.EnterReadLock();
                try
                {
                    // Gives the same result as get_Fld, but here the load check comes before the
                    // range check and both run under the lock.
                    if (s_fieldMap == null)
                        throw new ArgumentNullException("fieldMap", "Field map wasn't created");
                    if (idx < 0 || idx >= size())
                        throw new IndexOutOfRangeException(String.Format("Index {0} not in range: {1}", idx, size()));

                    fid = (int)s_fieldMap->fieldIdAt((uint)idx);
                    if (fid <= 0)
                        return new FieldDefinition();

                    t = s_fieldMap->eType((uint)idx);
                    if (((int)t) == 0)
                        return new FieldDefinition();
                }
                finally
                {
                    s_locker.ExitReadLock();
                }
                return new FieldDefinition((RTFieldId)fid, (RTFieldType)t);
            }
        }


        public IEnumerator<FieldDefinition> GetEnumerator()
        {
            return new Enumerator();
        }

        #region IEnumerable<FieldDefinition> Members

        public IEnumerator GetEnumeratorBase()
        {
            return GetEnumerator();
        }

        #endregion
        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumeratorBase();
        }

        #endregion


        /// <summary>
        /// Enum.Parse accepts a declared name or a numeric string. On failure the exception is
        /// traced with a timestamp, id keeps its previous value and false is returned.
        /// </summary>
        internal static bool try_parse(String val, ref RTFieldId id)
        {
            try
            {
                id = (RTFieldId)Enum.Parse(typeof(RTFieldId), val);
            }
            catch (Exception ex)
            {
                var ts = DateTime.Now;
                Trace.WriteLineIf(RTLogger.TraceError,
                    String.Format("[{2}] Fail to parse {0} to Field ID, ex:\n{1}", 
                    val, ex, ts.ToString(RTLogger.DateTimeFormat)));
                return false;
            }
            return true;
        }

        ///
        /// Private
        /// 
        private static int size()
        {
            return s_idToType.Count;
        }

        static FieldMap()
        {
            // Debug.Assert is compiled out of release builds. Dictionary.Add throws on a duplicate
            // id, which makes the type initializer fail and leaves FieldMap unusable.
            Debug.Assert (FieldToTypeMap.ids_.Length == FieldToTypeMap.types_.Length);
                
            for (int i = 0; i < FieldToTypeMap.ids_.Length; ++i)
            {
                FieldDefinition def = new FieldDefinition(
                    FieldToTypeMap.ids_[i],
                    FieldToTypeMap.types_[i]);
                s_idToType.Add(def.Id, def);
            }

            Debug.Assert(FieldToTypeMap.ids_.Length == s_idToType.Count);
        }

        static ReaderWriterLockSlim s_locker = new ReaderWriterLockSlim();
        static fire.RT_FieldMap* s_fieldMap = null;

        static Dictionary<RTFieldId, FieldDefinition> s_idToType = new Dictionary<RTFieldId, FieldDefinition>();


        /// <summary>
        /// Current reads the native map on every access, so it throws if the map isn't loaded or
        /// was destroyed during iteration.
        /// </summary>
        public class Enumerator : IEnumerator<FieldDefinition>
        {
            public virtual FieldDefinition Current { get { return get_Fld(m_currIndex); } }
            object IEnumerator.Current { get { return get_Fld(m_currIndex); } }
            public virtual bool MoveNext() 
            {
                // Index -1 sits before the first entry. With Count 3, three calls advance to 0, 1
                // and 2, and the fourth returns false.
                if (m_currIndex < Count-1)
                {
                    m_currIndex++;
                    return true;
                }
                return false;
            }
            public virtual void Reset() { m_currIndex = -1; }

            protected virtual void Dispose(bool disposing)
            {
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
	            
            int m_currIndex = -1;
        }
    };
}
