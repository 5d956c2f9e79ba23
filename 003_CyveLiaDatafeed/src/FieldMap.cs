/*
 * Gives access to the datafeed's field definitions through two sources: a static dictionary built
 * once from the FieldToTypeMap arrays, and a native field map that Create loads from a file and
 * Destroy frees. All instances share this static state, so a FieldMap object is only a handle.
 * Create must succeed before index-based lookups, enumeration or names of ids outside the enum
 * work. A reader-writer lock guards the native pointer: lookups take the read lock, and Create and
 * Destroy take the write lock. Id lookups fall back to the native map only when the dictionary
 * lacks the id.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Trace = System.Diagnostics.Trace;
using CyveLia.Datafeed;

namespace CyveLia.Datafeed
{
   /// <summary>
   /// Field map. Using field file parser
   /// </summary>
   public sealed class FieldMap : IEnumerable<FieldDefinition>
   {
      /// <summary>
      /// Enumerator class for field map.
      /// </summary>
      public class Enumerator : IEnumerator<FieldDefinition>
      {
         /// <summary>
         /// Starts before the first element, so MoveNext must be called before Current is read;
         /// Current at -1 makes get_Fld throw IndexOutOfRangeException.
         /// </summary>
         private int m_currIndex = -1;

         #region IEnumerator<FieldDefinition> Members
         public bool MoveNext()
         {
            // Bounded by the dictionary count, which is read anew on each call. Each step fetches
            // from the native map through get_Fld, which throws when Create has not run.
            if (this.m_currIndex < FieldMap.Count - 1)
            {
               ++this.m_currIndex;
               return true;
            }
            else
               return false;
         }

         public FieldDefinition Current
         {
            get
            {
               return FieldMap.get_Fld(this.m_currIndex);
            }
         }

         object System.Collections.IEnumerator.Current
         {
            get
            {
               return FieldMap.get_Fld(this.m_currIndex);
            }
         }

         public void Reset()
         {
            this.m_currIndex = -1;
         }
         #endregion

         #region IDisposable Members

         protected virtual void Dispose(bool manual)
         {
         }

         public void Dispose()
         {
            Dispose(true);
            GC.SuppressFinalize(this);
         }

         #endregion
      }

      /// <summary>
      /// Size of a date fid value in ASCII.
      /// </summary>
      internal static Int16 DATE_VALUE_SZ = 8;

      /// <summary>
      /// Size of a time fid value in ASCII.
      /// </summary>
      internal static Int16 TIME_VALUE_SZ = 6; // In ASCII

      /// <summary>
      /// Size of a time fid value with milliseconds in ASCII.
      /// </summary>
      internal static Int16 TIME_MS_VALUE_SZ = 9;

      /// <summary>
      /// Name of field map file
      /// </summary>
      private static String _fileName;
      public static String FileName
      {
         get
         {
            return _fileName;
         }
         set
         {
            _fileName = value;
         }
      }

      /// <summary>
      /// Guards s_fieldMap. The dictionary below is written only by the static constructor and is
      /// read without the lock.
      /// </summary>
      private static ReaderWriterLockSlim s_locker = new ReaderWriterLockSlim();
      private static unsafe fire.RT_FieldMap* s_fieldMap = null; // @note static, must complete before first usage !!!
      private static Dictionary<RTFieldId, FieldDefinition> s_idToType = new Dictionary<RTFieldId, FieldDefinition>(); // @note static, must complete before first usage !!!

      /// <summary>
      /// Map Field Enum => FieldType
      /// Loaded the first time the map type is used.
      /// </summary>
      static unsafe FieldMap()
      {
#region Introspection type check
         System.Diagnostics.Debug.Assert(
             FieldToTypeMap.ids_.Length == FieldToTypeMap.types_.Length);
#endregion
         // Pairs the two arrays by position. Dictionary.Add throws on a repeated id, so each id
         // may appear only once; that exception would surface as a TypeInitializationException on
         // first use of FieldMap.
         for (int i = 0; i < FieldToTypeMap.ids_.Length; ++i)
         {
            FieldDefinition def = new FieldDefinition(FieldToTypeMap.ids_[i], FieldToTypeMap.types_[i]);
            s_idToType.Add(def.Id, def);
         }

         System.Diagnostics.Debug.Assert(FieldToTypeMap.ids_.Length == s_idToType.Count);
      }

      public static unsafe FieldMap Create(String fileName)
      {

         // An empty name is rejected the same way as null, both with ArgumentNullException.
         if (string.IsNullOrEmpty(fileName))
         {
            throw new ArgumentNullException("fileName");
         }
         if (!System.IO.File.Exists(fileName))
         {
            throw new System.IO.FileNotFoundException(
                          string.Format("File '{0}' doesn't exist, current work dir: {1}",
                                        fileName, System.IO.Directory.GetCurrentDirectory()),
                                        fileName);
         }
         // The upgradeable read lock admits one holder at a time, so two threads cannot both see a
         // null map and load it twice. Ordinary readers still run meanwhile, until the write lock
         // is taken.
         s_locker.EnterUpgradeableReadLock();
         try
         {
            // Once loaded, the map is kept: a later call with a different file name returns a
            // handle to the map already loaded and does not read the new file.
            if (FieldMap.s_fieldMap != null)
               return new FieldMap();
            
            s_locker.EnterWriteLock();
            try
            {
               // The marshalled native file name lives only until the context is disposed at the
               // end of this block, after the native map has been created.
               using (msclr.interop.marshal_context ctx = new msclr.interop.marshal_context())
               {
                  FieldMap.s_fieldMap = fire.RT_FieldMap.create(ctx.marshal_as(fileName), true);
                  // On failure the pointer stays null and FileName is unchanged, so a later Create
                  // tries again.
                  if (FieldMap.s_fieldMap == null)
                  {
                     throw new DatafeedException(ErrorCode.NotFound, "RT_FieldMap::create",
                                                 string.Format("Fail to create FieldMap from the file: '{0}', current work dir: {1}",
                                                               fileName, System.IO.Directory.GetCurrentDirectory()));
                  }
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
      
      public static unsafe void Destroy()
      {
         // Takes the write lock so no reader is using the native pointer while it is freed.
         // Calling Destroy again, or before Create, does nothing.
         s_locker.EnterWriteLock();
         try
         {
            if (FieldMap.s_fieldMap != null)
            {
               fire.RT_FieldMap.destroy(FieldMap.s_fieldMap);
               FileName = "";
               FieldMap.s_fieldMap = null;
            }
         }
         finally
         {
            s_locker.ExitWriteLock();
         }
      }

      /// <summary>
      /// Counts the static dictionary entries, not the entries of the native map. It is also the
      /// upper index bound used by get_Fld, the int indexer and the enumerator.
      /// </summary>
      public static int Count
      {
         get
         {
            Int32 size = FieldMap.s_idToType.Count;
            return size;
         }
      }

      /// <summary>
      ///  Property: Returns the size of this map.
      /// </summary>
      public static int Size
      {
         get
         {
            return Count;
         }
      }
      /// <summary>
      /// Return field name from Id
      /// Name of field in MRF by FID, @see Field_Identifiers.h
      /// @example: AMTL       -> RTFieldId.AMTL
      /// @example: 52 Weeks L -> RTFieldId._52_WEEKS_L
      /// </summary>
      public static unsafe string GetFieldName(RTFieldId fid)
      {
         // Return well-known names from the enum, if applicable.
         if (Enum.IsDefined(typeof(RTFieldId), fid))
            return fid.ToString();

         // Check if we have the name in the field map.
         s_locker.EnterReadLock();
         // Returns null, with a verbose trace, when Create has not run. A name found in the native
         // map is copied into a managed string while the read lock is held.
         try
         {
            if (FieldMap.s_fieldMap == null)
            {
               Trace.WriteLineIf(RTLogger.TraceVerbose,
                                 string.Format("Fail to get field name, id: {0}:{1}, Field map wasn't created",
                                              (int)fid, fid.ToString()),"fieldMap");
               return null;
            }
            sbyte* name = fire.RT_FieldMap.get_fld_name(FieldMap.s_fieldMap, (int)fid, 0);
            if (name != null)
               return new string(name);
         }
         finally
         {
            s_locker.ExitReadLock();
         }

         return null;
      }
      private static int size()
      {
         Int32 size = FieldMap.s_idToType.Count;
         return size;
      }

      /// <summary>
      /// Reads the definition at position idx of the native map. The index is checked against the
      /// dictionary count before the lock is taken. A missing map throws ArgumentNullException, and
      /// an id below 1 or a type of 0 gives the RESERVED placeholder instead of an exception.
      /// </summary>
      public static unsafe FieldDefinition get_Fld(Int32 idx)
      {
         fire.RT_FieldMap.FieldType type = 0;
         int fieldId = 0;
         if (idx < 0 || idx >= size())
            throw new IndexOutOfRangeException(
               string.Format("Index {0} not in the range: {1}", idx, size()));

         s_locker.EnterReadLock();
         try
         {
            if (FieldMap.s_fieldMap == null)
               throw new ArgumentNullException("fieldMap", "Field map wasn't created");

            fieldId = FieldMap.s_fieldMap->get_fid((uint)idx);
            if (fieldId < 1/* NotExist */)
               return new FieldDefinition();

            type = FieldMap.s_fieldMap->get_type((uint)idx);
            if (type == 0)
               return new FieldDefinition();
         }
         finally
         {
            s_locker.ExitReadLock();
         }

         return new FieldDefinition((RTFieldId)fieldId, (RTFieldType)type);
      }

      /// <summary>
      /// Index operator: accesses field definition by Id.
      /// </summary>
      /// <param name="id"> Field Id @see FieldId</param>
      /// <returns>FieldDefinition
      /// </returns>
      public unsafe FieldDefinition this[RTFieldId id]
      {
         get
         {
            FieldDefinition res = null;
            // Ids in the static dictionary return the shared instance from it. Other ids get a new
            // definition typed from the native map, or typed Reserved when no map was created.
            if (s_idToType.TryGetValue(id, out res))
               return res;

            fire.RT_FieldMap.FieldType ftype = 0;
            s_locker.EnterReadLock();
            try
            {
               if (FieldMap.s_fieldMap == null)
                  return new FieldDefinition(id, RTFieldType.Reserved);
               ftype = FieldMap.s_fieldMap->get_fld_type((int)id);
            }
            finally 
            {
               s_locker.ExitReadLock();
            }
            return new FieldDefinition(id, (RTFieldType)ftype);
         }
      }

      /// <summary>
      /// @see IEnumerable<T>
      /// </summary>
      public IEnumerator<FieldDefinition> GetEnumerator()
      {
         IEnumerator<FieldDefinition> em = new Enumerator();
         return em;
      }

      public IEnumerator GetEnumeratorBase()
      {
         IEnumerator em = this.GetEnumerator();
         return em;
      }

      System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
      {
         return this.GetEnumeratorBase();
      }

      public unsafe FieldDefinition this[Int32 idx]  // Index property
      {
         get
         {
            fire.RT_FieldMap.FieldType type = 0;
            int fieldId = 0;
            s_locker.EnterReadLock();
            try
            {
               if (FieldMap.s_fieldMap == null)
                  throw new ArgumentNullException("fieldMap", "Field map wasn't created");
               // Gives the same result as get_Fld, but the map check comes first and the range
               // check runs under the read lock, so an absent map throws ArgumentNullException
               // even for a bad index.
               if (idx < 0 || idx >= size())
                  throw new IndexOutOfRangeException(
                     string.Format("Index {0} not in range: {1}", idx, size()));

               fieldId = FieldMap.s_fieldMap->get_fid((uint)idx);
               if (fieldId < 1/* NotExist */)
                  return new FieldDefinition();
               type = FieldMap.s_fieldMap->get_type((uint)idx);
               if (type == 0)
                  return new FieldDefinition();
            }
            finally
            {
               s_locker.ExitReadLock();
            }
            return new FieldDefinition((RTFieldId)fieldId, (RTFieldType)type);
         }
      }
      /// <summary>
      /// Tries to parse field Id from string.
      /// </summary>
      /// @return true, if successful: id - is a result.
      /// @return false, is failed.
      internal static bool try_parse(String val, ref RTFieldId id)
      {
         try
         {
            // Parsing is case-sensitive. Enum.Parse also accepts a numeric string, which gives an
            // id even when no enum member has that value. On failure id keeps its prior value,
            // since the throw comes before the assignment.
            id = (RTFieldId)Enum.Parse(typeof(RTFieldId), val, false);
            return true; 
         }
         catch (Exception ex)
         {
            DateTime now = DateTime.Now;
            Trace.WriteLineIf(RTLogger.TraceError,
                  string.Format("[{2}] Fail to parse {0} to Field ID, ex:\n{1}",
                                val, ex, now.ToString(RTLogger.DateTimeFormat)));
            return false; 
         }
      }
   }
}
