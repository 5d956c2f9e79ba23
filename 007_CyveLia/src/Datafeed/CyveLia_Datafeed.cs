// cyvelia_datafeed_wrappers.cs

#define TRACE

using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace CyveLia.Datafeed
{
    /// <summary>
    /// Describes a field by identifier and value type. Equality, hashing and ordering use only
    /// these two members: ordering looks at the identifier first and uses the type only to break
    /// ties.
    /// </summary>
    public class FieldDefinition : IComparable<FieldDefinition>, IEquatable<FieldDefinition>
    {
        private RTFieldId mId;
        private RTFieldType mValType;

        // This constructor is not public because its use only
        // makes sense for FieldMap
        internal FieldDefinition(RTFieldId id, RTFieldType type)
        {
            mId = id;
            mValType = type;
        }

        // A default constructor is provided for the convenience
        // of the FieldMap.get_Fld method.
        internal FieldDefinition()
        {
            // RESERVED/Reserved marks "no usable field". The index lookups in FieldMap return this
            // default when the native map reports an identifier below 1 or no type.
            mId = RTFieldId.RESERVED;
            mValType = RTFieldType.Reserved;
        }

        public override string ToString()
        {
            // An identifier with no named enum member prints its number twice, e.g. "1234[1234],
            // Type = String".
            return string.Format("{0}[{1}], Type = {2}",
                this.mId, (int)this.mId, mValType);
        }

        public RTFieldId Id
        {
            get { return this.mId; }
            set { this.mId = value; }
        }

        public string Name
        {
            // Goes through the shared map. For identifiers not defined in the enum, it returns
            // null until FieldMap.Create has loaded a map.
            get { return FieldMap.GetFieldName(this.mId); }
        }

        public RTFieldType ValueType
        {
            get { return mValType; }
            set { this.mValType = value; }
        }

        public override int GetHashCode()
        {
            // Uses only the identifier. Definitions that are Equal always share it, so the hash
            // stays consistent with Equals even though the type is not mixed in.
            return (int)this.mId;
        }

        public virtual bool Equals(FieldDefinition other)
        {
            if (other == null)
                return false;

            // == is not overloaded here, so this is a reference check that skips the member
            // comparison for the same instance.
            if (other == this)
                return true;

            return ((this.mId == other.mId) &&
                    (this.mValType == other.mValType));
        }

        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;

            // A non-FieldDefinition object or a null obj yields null and then false.
            FieldDefinition other = obj as FieldDefinition;
            if (other == null)
                return false;

            return ((this.mId == other.mId) &&
                    (this.mValType == other.mValType));
        }

        public virtual int CompareTo(FieldDefinition other)
        {
            // Identical references compare 0, and a null argument ranks below any instance. Enum
            // CompareTo uses the underlying numbers, so (id 5, Float) precedes (id 6, String), and
            // the type only decides between equal identifiers.
            if (this == other)
                return 0;

            if (other == null)
                return 1;

            int result = mId.CompareTo(other.mId);
            if (result != 0)
                return result;

            return mValType.CompareTo(other.mValType);
        }
    }

    // FieldMap - A class pulling field name to id and type
    // mapping from an input file.
    public sealed class FieldMap : IEnumerable<FieldDefinition>
    {
        /// <summary>
        /// Expected character lengths of date and time value strings. SplitTimeField compares a
        /// value's length with TIME_VALUE_SZ to choose between the six-digit form and the longer
        /// form.
        /// </summary>
        internal static short DATE_VALUE_SZ = 8;
        internal static short TIME_VALUE_SZ = 6;
        internal static short TIME_MS_VALUE_SZ = 9;

        // Private section
        // ---------------

        private static string mFileName;
        /// <summary>
        /// Guards s_fieldMap during Create and Destroy and around every native lookup. It uses the
        /// default no-recursion policy, so no locked section may call into another locked FieldMap
        /// member.
        /// </summary>
        private static ReaderWriterLockSlim s_locker = new ReaderWriterLockSlim();
        /// <summary>
        /// Native map handle shared by every FieldMap instance. Null means no map is loaded: name
        /// lookups then return null and index lookups throw.
        /// </summary>
        private static unsafe fire.RT_FieldMap* s_fieldMap = null;
        /// <summary>
        /// Identifier-to-definition table. The type initializer fills it once and later code only
        /// reads it, so the id indexer and size() consult it without taking the lock.
        /// </summary>
        private static Dictionary<RTFieldId, FieldDefinition> s_idToType = new Dictionary<RTFieldId, FieldDefinition>();

        /// <summary>
        /// Pairs FieldToTypeMap.ids_ and types_ by position, so types_ must be at least as long as
        /// ids_. A repeated identifier makes Dictionary.Add throw, which fails the type initializer
        /// and leaves FieldMap unusable for the rest of the process.
        /// </summary>
        static FieldMap()
        {
            for (int i = 0; i < FieldToTypeMap.ids_.Length; i++)
            {
                FieldDefinition fd = new FieldDefinition(FieldToTypeMap.ids_[i], FieldToTypeMap.types_[i]);
                s_idToType.Add(fd.Id, fd);
            }
        }

        // Public Section
        // ---------------

        public static unsafe FieldMap Create(string fileName)
        {
            // An empty name is rejected with the same ArgumentNullException as null.
            if (string.IsNullOrEmpty(fileName))
                throw new ArgumentNullException("fileName");

            if (!File.Exists(fileName))
                throw new FileNotFoundException(string.Format("File '{0}' doesn't exist, current work dir: {1}",
                    fileName, Directory.GetCurrentDirectory()), fileName);

            // The upgradeable lock lets only one thread at a time decide whether to load, while
            // plain readers keep running. It is upgraded to the write lock only when the map is
            // still null.
            s_locker.EnterUpgradeableReadLock();
            try
            {
                // Once a map is loaded, later calls return a new wrapper without reloading, and
                // fileName is neither read nor stored. Destroy must run first before a different
                // file can be loaded.
                if (s_fieldMap != null)
                    return new FieldMap();

                s_locker.EnterWriteLock();
                try
                {
                    // The context owns the ANSI copy of fileName and frees it on leaving the using
                    // block, so that pointer is valid only for the native create call.
                    using (msclr.interop.marshal_context context = new msclr.interop.marshal_context())
                    {
                        fire.RT_FieldMap* fieldMap = NativeMethods.CreateFieldMap(context.MarshalAsAnsi(fileName), true);

                        s_fieldMap = fieldMap;
                        // s_fieldMap is null in this case, so after the throw the map stays
                        // unloaded and a later Create tries again. Both finally blocks release
                        // their locks.
                        if (s_fieldMap == null)
                            throw new DatafeedException(ErrorCode.NotFound, "RT_FieldMap::create",
                                string.Format("Fail to create FieldMap from the file: '{0}', current work dir: {1}",
                                    fileName, Directory.GetCurrentDirectory()));

                        mFileName = fileName;
                    }
                }
                finally
                {
                    s_locker.ExitWriteLock();
                }

                // FieldMap instances hold no state of their own. Every member reads the static
                // map, so all returned instances see the same data.
                return new FieldMap();
            }
            finally
            {
                s_locker.ExitUpgradeableReadLock();
            }
        }

        public static unsafe void Destroy()
        {
            s_locker.EnterWriteLock();
            try
            {
                // With no map loaded, Destroy has no effect. After it runs, GetFieldName returns
                // null for identifiers outside the enum and index lookups throw until Create runs
                // again.
                if (s_fieldMap != null)
                {
                    NativeMethods.DestroyFieldMap(s_fieldMap);

                    mFileName = "";
                    s_fieldMap = null;
                }
            }
            finally
            {
                s_locker.ExitWriteLock();
            }
        }

        /// <summary>
        /// Not locked. The setter changes only the recorded name, not the loaded map.
        /// </summary>
        public static string FileName
        {
            get { return mFileName; }
            set { mFileName = value; }
        }

        /// <summary>
        /// Counts the static table built from FieldToTypeMap, not the entries of the native map. It
        /// is the upper bound that both index lookups and the enumerator use.
        /// </summary>
        public static int Count
        {
            get { return s_idToType.Count; }
        }

        public static int Size
        {
            get { return Count; }
        }

        public static unsafe string GetFieldName(RTFieldId fid)
        {
            // Identifiers with a named enum member are answered from the enum without the lock or
            // a loaded map. Only other identifiers reach the native lookup.
            if (Enum.IsDefined(typeof(RTFieldId), fid))
                return fid.ToString();

            s_locker.EnterReadLock();
            try
            {
                if (s_fieldMap == null)
                {
                    Trace.WriteLineIf(RTLogger.TraceVerbose, string.Format("Fail to get field name, id: {0}:{1}, Field map wasn't created"
                        , (int)fid, fid.ToString()), "fieldMap");
                    return null;
                }

                sbyte* fieldName = NativeMethods.GetNativeFieldName(s_fieldMap, (int)fid, false);

                // The native text is read up to its terminating zero byte. A null result from the
                // native side falls through to the final return null.
                if (fieldName != null)
                    return new string(fieldName);
            }
            finally
            {
                s_locker.ExitReadLock();
            }

            return null;
        }

        /// <summary>
        /// Static form of the int indexer, used by the enumerator. The range is checked against the
        /// static table size before the lock is taken, so a missing map throws
        /// ArgumentNullException only for in-range indexes.
        /// </summary>
        public static unsafe FieldDefinition get_Fld(int idx)
        {
            int fid = 0;
            fire.RT_FieldMap.FieldType fieldType = fire.RT_FieldMap.FieldType.FIELD_NONE;
            if (idx >= 0 && idx < size())
            {
                s_locker.EnterReadLock();
                try
                {
                    if (s_fieldMap == null)
                        throw new ArgumentNullException("fieldMap", "Field map wasn't created");

                    fid = NativeMethods.GetFieldIdAt(s_fieldMap, (uint)idx);

                    // An identifier below 1, or a FIELD_NONE type on the next check, yields the
                    // Reserved default instead of an exception.
                    if (fid < 1)
                        return new FieldDefinition();

                    fieldType = NativeMethods.GetFieldTypeAt(s_fieldMap, (uint)idx);

                    if (fieldType == fire.RT_FieldMap.FieldType.FIELD_NONE)
                        return new FieldDefinition();
                }
                finally
                {
                    s_locker.ExitReadLock();
                }

                // The native identifier and type are cast straight to the managed enums, so their
                // numeric values have to correspond.
                return new FieldDefinition((RTFieldId)fid, (RTFieldType)fieldType);
            }

            throw new IndexOutOfRangeException(string.Format("Index {0} not in the range: {1}", idx, size()));
        }

        public unsafe FieldDefinition this[RTFieldId id]
        {
            get
            {
                // Lookup order: the static table first, without a lock; otherwise a native type
                // query under the read lock. Without a map, the id comes back with Reserved type.
                // Native answers are not added to the table, so each miss queries the native map
                // again.
                FieldDefinition fd = null;
                // For long jobs there should be faster look up, plus
                // caching will help to avoid reader lock for multiple calls
                if (s_idToType.TryGetValue(id, out fd))
                    return fd;

                fire.RT_FieldMap.FieldType fieldType = fire.RT_FieldMap.FieldType.FIELD_NONE;
                s_locker.EnterReadLock();
                try
                {
                    if (s_fieldMap == null)
                        return new FieldDefinition(id, RTFieldType.Reserved);

                    fieldType = NativeMethods.GetFieldTypeById(s_fieldMap, (int)id);
                }
                finally
                {
                    s_locker.ExitReadLock();
                }

                return new FieldDefinition(id, (RTFieldType)fieldType);
            }
        }

        public unsafe FieldDefinition this[int idx]
        {
            get
            {
                int fid = 0;
                fire.RT_FieldMap.FieldType fieldType = fire.RT_FieldMap.FieldType.FIELD_NONE;
                s_locker.EnterReadLock();
                try
                {
                    // Unlike get_Fld, the map check comes before the range check. With no map
                    // loaded, even an out-of-range index throws ArgumentNullException rather than
                    // IndexOutOfRangeException.
                    if (s_fieldMap == null)
                        throw new ArgumentNullException("fieldMap", "Field map wasn't created");

                    if (idx >= 0 && idx < size())
                    {
                        fid = NativeMethods.GetFieldIdAt(s_fieldMap, (uint)idx);

                        if (fid < 1)
                            return new FieldDefinition();

                        fieldType = NativeMethods.GetFieldTypeAt(s_fieldMap, (uint)idx);

                        if (fieldType == fire.RT_FieldMap.FieldType.FIELD_NONE)
                            return new FieldDefinition();

                        // Returning from inside the try still runs the finally, so the read lock
                        // is released after the definition is built.
                        return new FieldDefinition((RTFieldId)fid, (RTFieldType)fieldType);
                    }

                    throw new IndexOutOfRangeException(string.Format("Index {0} not in range: {1}", idx, size()));
                }
                finally
                {
                    s_locker.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// Walks positions 0 to Count - 1 and fetches each definition anew through get_Fld on every
        /// Current read. It keeps no copy, so each read reflects the map at that moment.
        /// </summary>
        public class Enumerator : IEnumerator<FieldDefinition>
        {
            /// <summary>
            /// -1 means before the first element. Reading Current there makes get_Fld throw
            /// IndexOutOfRangeException.
            /// </summary>
            private int m_currIndex = -1;

            public virtual bool MoveNext()
            {
                // Example: with Count 3, MoveNext returns true three times, leaving the index at
                // 0, 1 and 2, then returns false with the index kept at 2. With Count 0, the first
                // call already returns false.
                int last = FieldMap.Count - 1;
                if (m_currIndex < last)
                {
                    m_currIndex = m_currIndex + 1;
                    return true;
                }

                return false;
            }

            public virtual FieldDefinition Current
            {
                get { return FieldMap.get_Fld(m_currIndex); }
            }

            object IEnumerator.Current
            {
                get { return FieldMap.get_Fld(m_currIndex); }
            }

            public virtual void Reset()
            {
                m_currIndex = -1;
            }

            /// <summary>
            /// Nothing to release; the index is the only state.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Each call starts a fresh enumerator at position -1, so several enumerations can run side
        /// by side.
        /// </summary>
        public IEnumerator<FieldDefinition> GetEnumerator()
        {
            return new FieldMap.Enumerator();
        }

        public IEnumerator GetEnumeratorBase() { return this.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumeratorBase(); }

        /// <summary>
        /// Case-sensitive parse of an enum name or number; Enum.Parse also accepts a numeric string
        /// that has no named member. On failure, id keeps its incoming value, the error is traced
        /// with a DateTimeFormat timestamp, and false is returned.
        /// </summary>
        internal static bool try_parse(string val, ref RTFieldId id)
        {
            try
            {
                id = (RTFieldId)Enum.Parse(typeof(RTFieldId), val, false);
            }
            catch (Exception e)
            {
                DateTime time = DateTime.Now;
                Trace.WriteLineIf(RTLogger.TraceError,
                    string.Format("[{2}] Fail to parse {0} to Field ID, ex:\n{1}"
                        , val, e, time.ToString(RTLogger.DateTimeFormat)));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the static table without the lock, since the table is not changed after the type
        /// initializer.
        /// </summary>
        private static int size()
        {
            return s_idToType.Count;
        }
    }

    // FidField - A class defining the identifier, name and
    // type of a field, together with its value.
    public class FidField : IComparable<FidField>, IEquatable<FidField>, IDisposable
    {
        /// <summary>
        /// Source of the identifier, name and type. Id, Name, ValueType, hashing and the
        /// comparisons all read through it.
        /// </summary>
        private FieldDefinition m_fieldDef;
        /// <summary>
        /// Raw value text. Null and empty both count as empty for IsEmpty and CompareTo.
        /// </summary>
        private string m_value;

        public RTFieldId Id
        {
            get { return this.m_fieldDef.Id; }
        }

        public Enum ValueType
        {
            // Boxes the RTFieldType value as System.Enum, so callers receive the same value in a
            // typeless form.
            get { return (Enum)this.m_fieldDef.ValueType; }
        }

        // Get-only property

        public string Name
        {
            get { return this.m_fieldDef.Name; }
        }

        // Value of the field, always as a character string.
        // The caller must convert the string to the correct
        // type, determined by the value of the ValueType
        // property.

        public string Value
        {
            get { return this.m_value; }
            internal set { this.m_value = value; }
        }

        // Override ToString to return pretty print Field def
        public override string ToString()
        {
            // Size is the character length of the value, or 0 when it is null.
            return string.Format("{0}[{1}] Val = {2} Size = {3} Type = {4}",
                this.m_fieldDef.Name, (int)this.m_fieldDef.Id, this.m_value,
                this.m_value == null ? 0 : this.m_value.Length, this.ValueType);
        }

        //---------------------------------------------------------------
        // Non-static, comparison version, to adhere to the IEquatable
        // interface.
        //---------------------------------------------------------------
        public virtual bool Equals(FidField other)
        {
            // Two fields are equal only if their definitions are equal and is_equal_value accepts
            // the values. That method compares numeric and time types by number.
            if (other == null)
                return false;
            // The definitions are compared by value through FieldDefinition.Equals.
            if (other == this)
                return true;
            else
                return object.Equals(m_fieldDef, other.m_fieldDef) && is_equal_value(other);
        }

        //--------------------------------------------
        // Override of Object.Equals(object obj).
        //--------------------------------------------
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            if (obj == this)
                return true;

            // Only the exact FidField type is accepted; a subclass or any other type yields false.
            if (obj.GetType() == typeof(FidField))
                return Equals(obj as FidField);
            else
                return false;
        }

        public override int GetHashCode()
        {
            // Hashes the definition alone, i.e. its identifier. Fields that differ only in value
            // share a hash code, which stays consistent with Equals.
            return m_fieldDef == null ? 0 : m_fieldDef.GetHashCode();
        }

        // type safety isn't implemented, so it's your problem to handle the types
        public virtual int CompareTo(FidField other)
        {
            if (this == other)
                return 0;

            // A null other gives 1; empty values sort before non-empty ones and equal each other.
            if (other == null)
                return 1;
            // The emptiness test runs before the definitions are compared, so an empty value sorts
            // ahead of a non-empty one even when its field identifier is larger.
            if (string.IsNullOrEmpty(other.Value) || string.IsNullOrEmpty(this.Value))
                return string.IsNullOrEmpty(other.Value).CompareTo(string.IsNullOrEmpty(this.Value));

            // Fields with different definitions are ordered by definition. Only fields with equal
            // definitions reach the typed value comparison.
            int cmp = this.m_fieldDef.CompareTo(other.m_fieldDef);
            if (cmp != 0)
                return cmp;

            try
            {
                // Example: Numeric "9" against "10" parses to 9 < 10 and returns -1, whereas the
                // culture string comparison at the end would place "10" first.
                switch (this.m_fieldDef.ValueType)
                {
                    case RTFieldType.TimeMs:
                    case RTFieldType.Time:
                    case RTFieldType.DateNumeric:
                    {
                        long l = long.Parse(this.Value);
                        return l.CompareTo(long.Parse(other.Value));
                    }

                    case RTFieldType.Numeric:
                    {
                        decimal r = decimal.Parse(other.m_value, CultureInfo.InvariantCulture);
                        decimal l = decimal.Parse(this.Value, CultureInfo.InvariantCulture);
                        return l.CompareTo(r);
                    }

                    case RTFieldType.Float:
                    {
                        double l = double.Parse(this.Value, CultureInfo.InvariantCulture);
                        return l.CompareTo(double.Parse(other.Value, CultureInfo.InvariantCulture));
                    }

                    case RTFieldType.DateString:
                    case RTFieldType.String:
                    case RTFieldType.Reserved:
                        break;
                }
            }
            catch (Exception ex)
            {
                // A parse failure is traced only when warnings are enabled. The code then falls
                // through to the plain string comparison below.
                object[] parms = { this.Value, other.m_value, m_fieldDef, ex };
                Trace.WriteLineIf(RTLogger.TraceWarning,
                    string.Format("Fail to parse val: {0} and {1} in field: {2}, ex: {3}",
                        parms));
            }

            // String types, Reserved and unparsable values end here with String.CompareTo, which
            // compares using the current culture.
            return this.m_value.CompareTo(other.m_value);
        }

        public bool IsEmpty
        {
            get { return string.IsNullOrEmpty(this.m_value); }
        }

        /// <summary>
        /// There is no try block here, unlike in CompareTo, so a malformed numeric or time value
        /// makes Equals throw the parse exception. A null value on either side gives false, so two
        /// fields with null values are never equal.
        /// </summary>
        private bool is_equal_value(FidField ff)
        {
            if (ff == null || ff.m_value == null || this.m_value == null)
                return false;

            switch (this.m_fieldDef.ValueType)
            {
                case RTFieldType.TimeMs:
                case RTFieldType.Time:
                case RTFieldType.DateNumeric:
                    return long.Parse(this.Value) == long.Parse(ff.Value);

                case RTFieldType.Numeric:
                {
                    decimal r = decimal.Parse(ff.m_value, CultureInfo.InvariantCulture);
                    decimal l = decimal.Parse(this.m_value, CultureInfo.InvariantCulture);
                    return l == r;
                }

                // Example: Float "1.0" and "1" are equal here although their text differs.
                case RTFieldType.Float:
                    return double.Parse(this.Value, CultureInfo.InvariantCulture) == double.Parse(ff.Value, CultureInfo.InvariantCulture);

                case RTFieldType.DateString:
                case RTFieldType.String:
                case RTFieldType.Reserved:
                    break;
            }

            // Text types and Reserved compare by ordinal string equality.
            return (this.m_value == ff.m_value);
        }

        /// <summary>
        /// Splits the digit string into time parts written through the pointers. int.Parse throws
        /// on non-digit text or on values beyond int range.
        /// </summary>
        private unsafe void SplitTimeField(int* hr, int* mn, int* sc, int* ms)
        {
            int val = int.Parse(this.m_value);
            // Six characters mean hours, minutes and seconds, and ms is left untouched. Example:
            // "093015" gives 93015, hr 9, mn (93015 - 90000) / 100 = 30, sc 93015 - 930 * 100 =
            // 15.
            if (this.m_value.Length == FieldMap.TIME_VALUE_SZ)
            {
                *hr = val / 10000;
                int _mn = (val - (*hr * 10000)) / 100;
                *mn = _mn;
                *sc = val - (*hr * 100 + _mn) * 100;
            }
            else
            {
                *hr = val / 10000000;
                // Any other length is read as hours, minutes, seconds and three millisecond
                // digits. Example: "093015250" gives hr 9, mn 3015250 / 100000 = 30, and ms
                // 93015250 - 93015000 = 250.
                int _mn = (val - (*hr * 10000000)) / 100000;
                *mn = _mn;
                *sc = (val - (((*hr * 100 + _mn) * 100 + (*sc)) * 1000)) / 1000;
                *ms = val - ((val / 1000) * 1000);
            }
        }

        /// <summary>
        /// No resources are held. Dispose and the finalizer both run this empty hook, which
        /// subclasses can override to release their own resources.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~FidField()
        {
            Dispose(false);
        }
    }

    /// <summary>
    /// Contains Logging utilities
    /// </summary>
    public sealed partial class RTLogger
    {
        private const int STDERR_FILENO = 2;
        private const int SEEK_END = 2;

        /// <summary>
        /// Stream registered by SetSink. It shares its file with the redirected stderr, and the two
        /// position methods below use it to keep both writers at the end of that file.
        /// </summary>
        private static FileStream sink_ = null;
        /// <summary>
        /// -1 is the "not redirected" sentinel; every redirect and restore path checks it first.
        /// </summary>
        private static unsafe void* dupHandle_ = (void*)(-1);
        /// <summary>
        /// savedErrFd_ holds a duplicate of the original stderr descriptor for restoring, and
        /// logFileFd_ is the CRT descriptor opened over dupHandle_. -1 means none for either.
        /// </summary>
        private static int savedErrFd_ = -1, logFileFd_ = -1;
        /// <summary>
        /// The default level is given as the string form of TraceLevel.Warning, so warnings and
        /// errors are traced until TraceLevel or configuration changes it. The Trace* properties
        /// below read this switch.
        /// </summary>
        private static TraceSwitch traceSwitch_ = new TraceSwitch("CyveLia.Datafeed.TraceSwitch",
            "CyveLia Datafeed.NET trace switch", System.Diagnostics.TraceLevel.Warning.ToString());

        public static LogLevel Level
        {
            get
            {
                // The native setter returns the previous level, so the getter sets LOG_QUIET to
                // learn the current value and then puts it back.
                fire.LogLevel iLevel = NativeMethods.SetLogLevel(fire.LogLevel.LOG_QUIET);
                NativeMethods.SetLogLevel(iLevel);
                return (LogLevel)iLevel;
            }

            set
            {
                // Makes sure the native logger exists before its level is set.
                NativeMethods.CreateLoggerIfNot(true, true);

                NativeMethods.SetLogLevel((fire.LogLevel)value);

                // Debug and All also turn on every debug category. Other levels leave the
                // categories as they are.
                if (value == LogLevel.Debug
                    || value == LogLevel.All)
                    NativeMethods.SetDebugCategories(fire.DebugCategory.DC_ALL);
            }
        }

        /// <summary>
        /// Override the file stream/file descriptor used to send log messages
        /// </summary>
        /// <param name="stream">Provided stream</param>
        public static void SetSink(FileStream stream)
        {
            if (stream == null)
                throw new ArgumentException("Null sink stream", "stream");

            if (!stream.CanWrite)
                throw new ArgumentException("Can't write to sink stream", "stream");

            if (!stream.CanSeek)
                throw new ArgumentException("Can't seek the sink stream", "stream");

            stream.Flush(); // Flush required to position file offset
            // sink_ is assigned only after SetStdErr returns, so a failed redirect throws before
            // the new stream is recorded.
            SetStdErr(stream);
            sink_ = stream;
        }

        /// <summary>
        /// Restore the original sink used to redirect messages
        /// </summary>
        public static unsafe void RestoreOutput()
        {
            // Without an active redirect, only the stored sink is dropped. The check keeps
            // RestoreStdErr from throwing InvalidOperationException.
            if (dupHandle_ != (void*)(-1))
                RestoreStdErr();
            sink_ = null;
        }

        /// <summary>
        /// Creates a log file and redirects future messages to it.
        /// </summary>
        /// <param name="filepath">the file to write the results to</param>
        public static void OpenFile(string filepath)
        {
            OpenFile(filepath, false);
        }

        /// <summary>
        /// Restore messages to the console.
        /// </summary>
        public static void CloseFile()
        {
            // The native logger goes back to console output.
            NativeMethods.SetConsoleLog();
        }

        /// <summary>
        /// Level of the trace switch
        /// </summary>
        public static System.Diagnostics.TraceLevel TraceLevel
        {
            get { return RTLogger.traceSwitch_.Level; }
            set { RTLogger.traceSwitch_.Level = value; }
        }

        public static bool TraceError
        {
            get { return RTLogger.traceSwitch_.TraceError; }
        }

        public static bool TraceInfo
        {
            get { return RTLogger.traceSwitch_.TraceInfo; }
        }

        public static bool TraceVerbose
        {
            get { return RTLogger.traceSwitch_.TraceVerbose; }
        }

        public static bool TraceWarning
        {
            get { return RTLogger.traceSwitch_.TraceWarning; }
        }

        /// <summary>
        /// Only when both a redirect and a sink are active: managed buffered writes are flushed
        /// first, then native stderr moves to the end of the shared file, so native output lands
        /// after them instead of overwriting them.
        /// </summary>
        internal static unsafe void SetLogPositionFromSink()
        {
            if (dupHandle_ != (void*)(-1) && sink_ != null)
            {
                try
                {
                    FlushStream(sink_); // Flush required to position file offset
                    NativeMethods.fseek(NativeMethods.__acrt_iob_func(STDERR_FILENO), 0, SEEK_END);
                }
                catch (IOException)
                {
                    // Indication that the duplicate handle is no longer valid. We should never be here.
                }
            }
        }

        /// <summary>
        /// The reverse of SetLogPositionFromSink: native stderr is flushed first, then the managed
        /// stream seeks to the end, so its next write follows the native output.
        /// </summary>
        internal static unsafe void SetSinkPositionFromLog()
        {
            if (dupHandle_ != (void*)(-1) && sink_ != null)
            {
                NativeMethods.fflush(NativeMethods.__acrt_iob_func(STDERR_FILENO));

                try
                {
                    if (sink_.CanSeek)
                    {
                        sink_.Seek(0, SeekOrigin.End);
                    }
                }
                catch (IOException)
                {
                    // Indication that the sink stream no longer valid.
                }
            }
        }

        internal static string DateTimeFormat
        {
            // Month/day with 24-hour time and milliseconds, and no year. Used for timestamps in
            // traced messages such as the one in try_parse.
            get { return "MM/dd HH:mm:ss.fff"; }
        }

        /// <summary>
        /// Order matters. Any earlier redirect is undone, a second OS handle is opened on the
        /// sink's file and wrapped in a CRT descriptor, the original stderr is saved, pending
        /// stderr output is flushed to its old target, and only then is descriptor 2 pointed at the
        /// file.
        /// </summary>
        private static unsafe void SetStdErr(FileStream stream)
        {
            if (dupHandle_ != (void*)(-1))
                RestoreStdErr();

            SafeFileHandle shandle = stream.SafeFileHandle;
            if (!shandle.IsClosed && !shandle.IsInvalid)
            {
                dupHandle_ = (void*)(-1);
                {
                    bool mustReleaseSafeHandle = false;
                    try
                    {
                        // DangerousAddRef keeps the SafeHandle from being closed while its raw
                        // value is passed to ReOpenFile. The finally releases it only if the add
                        // succeeded.
                        shandle.DangerousAddRef(ref mustReleaseSafeHandle);
                        IntPtr thandle = shandle.DangerousGetHandle();

                        // FILE_GENERIC_READ | FILE_GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE
                        dupHandle_ = NativeMethods.ReOpenFile((int)thandle.ToInt64(), 0x12019Fu,
                            3u, 0u);
                        // ReOpenFile returns a separate handle, so the sink stream and stderr each
                        // hold their own handle to the same file.
                        if (dupHandle_ == (void*)(-1))
                            throw new System.ComponentModel.Win32Exception((int)NativeMethods.GetLastError(), "Fail to reopen sink file handle of " + stream.Name);
                    }
                    finally
                    {
                        if (mustReleaseSafeHandle)
                            shandle.DangerousRelease();
                    }
                }

                logFileFd_ = NativeMethods._open_osfhandle(dupHandle_, 0x4001); // _O_TEXT | _O_WRONLY, associates an FD with the file handle
                if (logFileFd_ == -1)
                {
                    int* err = NativeMethods._errno();
                    throw new Exception("Fail to open handle, err: " + *err);
                }

                // RestoreStdErr puts this copy of the original stderr back with _dup2.
                savedErrFd_ = NativeMethods._dup(STDERR_FILENO);
                if (savedErrFd_ == -1)
                {
                    int* err = NativeMethods._errno();
                    throw new Exception("Fail dup(STDERR_FILENO), err: " + *err);
                }

                // Flushing before _dup2 sends text still buffered for stderr to the old
                // destination instead of the log file.
                NativeMethods.fflush(NativeMethods.__acrt_iob_func(STDERR_FILENO));

                if (NativeMethods._dup2(logFileFd_, STDERR_FILENO) == -1)
                {
                    int* err = NativeMethods._errno();
                    throw new Exception("Fail to duplicate log file descriptor to stderr, err: " + *err);
                }

                // Native console output is switched off while stderr goes to the file;
                // RestoreStdErr switches it back on.
                NativeMethods.SetConsoleDisabled(true);
            }
            else
            {
                throw new ArgumentException("Sink stream is closed/invalid", "stream");
            }
        }

        /// <summary>
        /// The attribute lets the catch-all around CloseHandle also catch corrupted-state
        /// exceptions, which the runtime otherwise does not hand to catch blocks.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        private static unsafe void RestoreStdErr()
        {
            if (dupHandle_ == (void*)(-1))
                throw new InvalidOperationException("stderr wasn't redirected");

            // Captured before logFileFd_ is reset. A descriptor from _open_osfhandle owns its
            // handle and _close closes that handle too, so CloseHandle must not run after it.
            bool fdOwnsHandle = logFileFd_ != -1;

            if (savedErrFd_ != -1)
            {
                // We wanna be sure stderr restored for logging cleanups
                NativeMethods.fflush(NativeMethods.__acrt_iob_func(STDERR_FILENO));

                if (logFileFd_ != -1)
                {
                    NativeMethods._close(logFileFd_);
                    logFileFd_ = -1;
                }

                // _dup2 replaces descriptor 2's own duplicate of the file with the saved original,
                // ending the redirect.
                NativeMethods._dup2(savedErrFd_, STDERR_FILENO);
                savedErrFd_ = -1;

                NativeMethods.SetConsoleDisabled(false);
            }

            try
            {
                // The handle is closed here only when no descriptor took ownership of it.
                if (!fdOwnsHandle)
                    NativeMethods.CloseHandle(dupHandle_); // it closes redirection for sink_ and
                                                          // restores original output.
            }
            catch
            {
            }
            finally
            {
                // The sentinel is reset even if CloseHandle throws, so the logger always ends in
                // the not-redirected state.
                dupHandle_ = (void*)(-1);
            }
        }

        private RTLogger()
        { // Don't allow an instance
        }

        private static void FlushStream(FileStream stream)
        {
            stream.Flush();
        }
    }
}

namespace std
{
    /// <summary>
    /// Fixed at eight bytes with sequential layout. Its contents are touched only through the
    /// native copy and destroy helpers below.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 8)]
    internal struct exception_ptr
    {
        public static unsafe void CopyValue(exception_ptr* destination, exception_ptr* source)
        {
            // A null destination makes the copy a no-op; the source pointer is passed as given.
            if (destination != null)
                NativeMethods.__ExceptionPtrCopy((void*)destination, (void*)source);
        }

        public static unsafe void DestroyValue(exception_ptr* value)
        {
            NativeMethods.__ExceptionPtrDestroy((void*)value);
        }
    }
}
