using System.Collections.Generic;
using System;
using System.Text;
using System.Collections;

using CyveLia.Interop;
using fire;

namespace CyveLia.Datafeed
{
	/// <summary>
	/// Message received from the Datafeed API, exposing its flags and fields
	/// </summary>
    public partial class RTMessage : IEnumerable<FidField>, IDisposable
    {
        #region Enumerator
        /// <summary>
        /// Fields enumerator class
        /// </summary>
        public partial class Enumerator : IEnumerator<FidField>
        {
            int m_index = -1;
            RTMessage m_msg = null;
            /// <summary>
            /// Constructor for Enumerator class
            /// </summary>
            /// <param name="msg">The msg to expose as an enumerator</param>
            public Enumerator(RTMessage msg)
            {
                m_index = -1;
                m_msg = msg;
            }

            /// <summary>
            /// Method to query for more data in the message
            /// </summary>
            public virtual bool MoveNext()
            {
                // Count is read again on every step, so the enumerator follows the current field
                // count of the native message and throws once the message has been reset.
                int maxFields = m_msg.Count - 1;
                int idx = m_index;
                if (idx < maxFields)
                {
                    m_index = idx + 1;
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Method to reset the enumerator
            /// </summary>
            public virtual void Reset()
            {
                m_index = -1;
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            protected virtual void Dispose(bool isDisposing)
            {
            }

            /// <summary>
            /// Method for disposal of the enumerator object
            /// </summary>
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
                GC.KeepAlive(this);
            }
        }
        #endregion

        #region IEnumerable implementation
        private static string s_emptyMsgData = "Empty internal msg object data.";

        /// <summary>
        /// Method that gets the enumerator for the fields
        /// </summary>
        public virtual IEnumerator<FidField> GetEnumerator()
        {
            return new Enumerator(this);
        }

        /// <summary>
        /// Method that gets the enumerator for the fields
        /// </summary>
        public virtual IEnumerator GetEnumeratorBase()
        {
            return GetEnumerator();
        }

        System.Collections.IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumeratorBase();
        }
        #endregion

        /// <summary>
        /// Gets a value indicating whether the message holds internal data
        /// </summary>
        public unsafe bool HasValue
        {
            get { return m_msg != null; }
        }

        /// <summary>
        /// Method that returns the string representation of the object
        /// </summary>
        public override string ToString()
        {
            StringBuilder result = new StringBuilder();
            result.Append("  K:").Append(this.Key).Append(" E:").Append(this.Error);
            result.Append(" Flags");
            if (this.IsError) result.Append(":ERR"); 
            if (this.IsClosed)result.Append(":FIN");
            if (this.IsComplete)result.Append(":CMP");
            if (this.IsStale)result.Append(":STL");
            if (this.IsPermissioned)result.Append(":PER");
            if (this.IsAggregated)result.Append(":AGD");
            result.AppendLine();

            if (this.IsError)
            {
                string error = this.ErrorDescription;
                result.Append("  error desc-> ")
                    .AppendLine(error);
            }

            if (this.IsStale)
            {
                string staleReason = this.StaleReason;
        		result.Append("  stale reas-> ")
        			.AppendLine(staleReason);
            }

            if (this.IsPermissioned)
            {
                string entPerms = this.Permissions;
                result.Append("  permissions-> ")
                    .AppendLine(entPerms);
            }
            result.Append("  NumFids = ")
	    		.Append(this.Count)
		    	.AppendLine();

            // Copying the fields into a list before sorting lets each field be printed in order
            // and then disposed inside the loop.
            List<FidField> fields = new List<FidField>(this);
            fields.Sort();
            foreach (FidField f in fields)
            {
                result.Append("    ")
                      .Append(f.ToString())
                      .AppendLine();
                // Each field is disposed right after its text is appended, because the list owns
                // these instances only for the duration of this call.
                if (f != null)
                {
                    ((IDisposable)f).Dispose();
                }
            }

            string testResult = result.ToString();
            GC.KeepAlive(this);
            return testResult;
        }

        /// <summary>
        /// Method for serialization of the message
        /// </summary>
        /// <param name="byteArray">Buffer to which to serialize the message</param>
        /// <param name="size">size of buffer</param>
        /// <returns>NONE if successful; see error codes</returns>
        public unsafe ErrorCode Serialize(IntPtr byteArray, IntPtr size)
        {
 		    // The caller supplies raw pointers. size points to a uint that the native serialize
 		    // call receives as a pointer, so it can be read from and written to.
 		    if (m_msg == null) throw new InvalidOperationException(s_emptyMsgData);

            void* ptrBA = (byteArray.ToPointer());
            uint* ptrSz = (uint*)(size.ToPointer());

  	        rt_errno result = m_msg->serialize(ptrBA, ptrSz);
            GC.KeepAlive(this);
            return (ErrorCode)result;
        }

        /// <summary>
        /// Method for de-serialization of the message
        /// </summary>
        /// <param name="byteArray">Buffer containing the serialized message</param>
        /// <param name="size">Size of the buffer</param>
        /// <returns>NONE if successful; see error codes</returns>
        public unsafe ErrorCode Deserialize(IntPtr byteArray, int size)
        {
 		    if (m_msg == null) throw new InvalidOperationException(s_emptyMsgData);

            void* ptrBA = byteArray.ToPointer();

            rt_errno result = m_msg->deserialize(ptrBA, (uint)size);
            GC.KeepAlive(this);
            return (ErrorCode)result;
        }

        /// <summary>
        ///  Method for getting the size of message 
        /// </summary>
        /// <returns> Size</returns>
        public unsafe int Size()
        {
            RT_Message* m = m_msg;
            if (m == null) throw new InvalidOperationException(s_emptyMsgData);

            uint result = m->get_serialized_size();
            GC.KeepAlive(this);
            return (int)result;
        }

        /// <summary>
        /// Gets the key of the message
        /// </summary>
        public unsafe string Key
        {
            get 
            {
                RT_Message* m = m_msg;
                if (m == null) throw new InvalidOperationException(s_emptyMsgData);

                // Every native read is followed by GC.KeepAlive so this wrapper cannot be
                // finalized while its native pointer is still in use.
                string result = new string(m->get_key(0));
                GC.KeepAlive(this);
                return result;
            }

            internal set 
            {
                if (m_msg == null)
                {
                    throw new InvalidOperationException(s_emptyMsgData);
                }
                // The marshal context owns the converted native string and frees it when disposed,
                // so set_key must finish using it inside this block.
                using (msclr.interop.marshal_context ctx = new msclr.interop.marshal_context())
                {
                    m_msg->set_key(ctx.marshal_as(value));
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Gets the value indicating whether or not the message is closed
        /// </summary>
        public unsafe bool IsClosed
        {
            get 
            {
                RT_Message* m = m_msg;
                if (m == null) throw new InvalidOperationException(s_emptyMsgData);

                // The mask isolates the close flag, and the shift brings it down to bit zero. Only
                // whether the result is nonzero matters here.
                uint closed = ((uint)(m->m_flags & (byte)RT_Message.TflagValues._T_Flags_Close) >> 6);
                GC.KeepAlive(this);
                return closed != 0;
            }
            internal set
            {
            	RT_Message* m = m_msg;
                if (m == null)
                    throw new InvalidOperationException(s_emptyMsgData);

                if (value)
                {
                    // The flag byte is signed, so the mask is cast to sbyte before OR and AND-NOT
                    // so that only the close bit changes.
                    m->m_flags = (sbyte)(m->m_flags | (sbyte)RT_Message.TflagValues._T_Flags_Close);
                }
                else
                {
                    m->m_flags = (sbyte)(m->m_flags & ~(sbyte)RT_Message.TflagValues._T_Flags_Close);
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Gets the permissioning of the message
        /// </summary>
        public unsafe string Permissions
        {
            get 
            {
                RT_Message* m = m_msg;
                if (m == null) throw new InvalidOperationException(s_emptyMsgData);

                string result = new string(m->get_permission_entitlements(0));
                GC.KeepAlive(this);
                return result;
            }
            internal set
            {
                if (m_msg == null)
                {
                    throw new InvalidOperationException(s_emptyMsgData);
                }
                using (msclr.interop.marshal_context ctx = new msclr.interop.marshal_context())
                {
                    m_msg->set_permission_entitlements(ctx.marshal_as(value));
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Gets the value indicating whether or not the message has permissions
        /// </summary>
        public unsafe bool IsPermissioned
        {
            get 
            {
                RT_Message* m = m_msg;
                if (m == null) throw new InvalidOperationException(s_emptyMsgData);

                uint perm = (uint)(m->m_flags & (byte)RT_Message.TflagValues._T_Flags_Permissioned) >> 3;
                GC.KeepAlive(this);
                return perm != 0;
            }
        }

        internal unsafe int Tag
        {
            get
            {
                RT_Message* m = m_msg;
                if (m == null) throw new InvalidOperationException(s_emptyMsgData);

                int result = (int)(m->m_tag);
                GC.KeepAlive(this);
                return result;
            }
            set
            {
                RT_Message* m = m_msg;
                if (m == null) throw new InvalidOperationException(s_emptyMsgData);

                m->m_tag = value;                
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Gets and sets the flag indicating whether or not the message is a response
        /// </summary>
        public unsafe bool IsResponse
        {
            get 
            {
                RT_Message* m = m_msg;
                if (m == null) throw new InvalidOperationException(s_emptyMsgData);

                uint response = (uint)(m->m_flags & (byte)RT_Message.TflagValues._T_Flags_Response) >> 1;
                GC.KeepAlive(this);
                return response != 0;
            }
            internal set
            {
                RT_Message* m = m_msg;
                if (m == null) throw new InvalidOperationException(s_emptyMsgData);

                if (value)
                {
                    m->m_flags = (sbyte)(m->m_flags | (sbyte)RT_Message.TflagValues._T_Flags_Response);
                }
                else
                {
                    m->m_flags = (sbyte)(m->m_flags & ~(sbyte)RT_Message.TflagValues._T_Flags_Response);                    
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Gets a flag indicating whether or not the message is an update
        /// </summary>
        public unsafe bool IsUpdate
        {
            get 
            {
                RT_Message* m = m_msg;
                if (m == null) throw new InvalidOperationException(s_emptyMsgData);

                // An update is any message whose response bit is clear. The byte is inverted,
                // masked to the response bit, then shifted down and ANDed with 1.
                int result = (int)(~m->m_flags & (byte)RT_Message.TflagValues._T_Flags_Response ) >> 1 & 1;
                GC.KeepAlive(this);
                return (byte)result != 0;
            }
        }

        /// <summary>
        /// Gets and sets a flag indicating whether or not the message is complete
        /// </summary>
        public unsafe bool IsComplete
        {
            get 
            {
                RT_Message* m = m_msg;
                if (m == null) throw new InvalidOperationException(s_emptyMsgData);

                uint complete = (uint)(m->m_flags & (byte)RT_Message.TflagValues._T_Flags_Complete) >> 5;
                GC.KeepAlive(this);
                return complete != 0;
            }
            internal set
            {
                RT_Message* m = m_msg;
                if (m == null) throw new InvalidOperationException(s_emptyMsgData);

                if (value)
                {
                    m->m_flags = (sbyte)(m->m_flags | (sbyte)RT_Message.TflagValues._T_Flags_Complete);
                }
                else
                {
                    m->m_flags = (sbyte)(m->m_flags & ~(sbyte)RT_Message.TflagValues._T_Flags_Complete);
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Gets a flag indicating whether or not the message is an error
        /// </summary>
        public unsafe bool IsError
        {
            get
            {
                RT_Message* m = m_msg;
                if (m == null) throw new InvalidOperationException(s_emptyMsgData);

                // The error flag lives in the top bit. The value is cast to byte before shifting
                // so that a negative sbyte does not sign-extend.
                uint error = (uint)((byte)(m->m_flags) >> 7);
                GC.KeepAlive(this);
                return error != 0;
            }
        }

        /// <summary>
        /// Gets the error code associated with the message
        /// </summary>
        public unsafe ErrorCode Error
        {
            get 
            {
                RT_Message* m = m_msg;
                if (m == null) throw new InvalidOperationException(s_emptyMsgData);

                int result = (int)(m->m_errno);
                GC.KeepAlive(this);
                return (ErrorCode)result;
            }
        }

        /// <summary>
        /// Gets the description of the error that occurred, if any
        /// </summary>
        public unsafe string ErrorDescription
        {
            get 
            {
                RT_Message* m = m_msg;
                if (m == null) throw new InvalidOperationException(s_emptyMsgData);

                // The description is read only when its flag is set; otherwise this returns null
                // rather than an empty string.
                if ((m->m_flags & (byte)RT_Message.TflagValues._T_Flags_ErrorDesc) != 0)
                {
                    string result = new string(m->get_error_description(0));
                    GC.KeepAlive(this);
                    return result;
                }
                GC.KeepAlive(this);
                return null;
            }
        }

        /// <summary>
        /// Gets a flag indicating whether or not the message is stale
        /// </summary>
        public unsafe bool IsStale
        {
            get
            {
                RT_Message* m = m_msg;
                if (m == null) throw new InvalidOperationException(s_emptyMsgData);

                uint stale = (uint)(m->m_flags & (byte)RT_Message.TflagValues._T_Flags_StaleReason) >> 4;
                GC.KeepAlive(this);
                return stale != 0;  
            }
        }

        /// <summary>
        /// Gets the description for the cause of being stale
        /// </summary>
        public unsafe string StaleReason
        {
            get
            {
                RT_Message* m = m_msg;
                if (m == null) throw new InvalidOperationException(s_emptyMsgData);

                // The stale reason uses the same flag that IsStale tests, so a null reason always
                // goes together with IsStale being false.
                if ((m->m_flags & (sbyte)RT_Message.TflagValues._T_Flags_StaleReason) != 0)
                {
                    string result = new string(m->get_stale_reason(0));
                    GC.KeepAlive(this);
                    return result;
                }
                GC.KeepAlive(this);
                return null;
            }
        }

        /// <summary>
        /// Gets a flag indicating whether or not the message has been aggregated
        /// </summary>
        public unsafe bool IsAggregated
        {
            get 
            {
                RT_Message* m = m_msg;
                if (m == null) throw new InvalidOperationException(s_emptyMsgData);

                bool result = (m->m_flags & (sbyte)RT_Message.TflagValues._T_Flags_Aggregated) != 0;
                GC.KeepAlive(this);
                return result;
            }
        }

        /// <summary>
        /// Gets the value of a field sent in the Datafeed message
        /// by passing the field name
        /// </summary>
        /// <typeparam name="VAL_T">Value type of the field</typeparam>
        /// <param name="fldName">Name of the field to retrieve from the Datafeed message</param>
        /// <returns>VAL_T (Value of the field to retrieve from the Datafeed message)</returns>
        public VAL_T? Get<VAL_T>(string fldName) where VAL_T : struct
        {
            FidField fld = this[fldName];
            VAL_T? result = (fld != null) ? fld.Get<VAL_T>() : default(VAL_T?);
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Gets the value of a field sent in the Datafeed message
        /// by passing the field Id
        /// </summary>
        /// <typeparam name="VAL_T">Value type of the field</typeparam>
        /// <param name="id">ID of the field to retrieve from the Datafeed message</param>
        /// <returns>VAL_T (Value of the field to retrieve from the Datafeed message)</returns>
        public VAL_T? Get<VAL_T>(RTFieldId id) where VAL_T : struct
        {
            FidField fld = this.GetField(id);
            VAL_T? result = (fld != null) ? fld.Get<VAL_T>() : default(VAL_T?);
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Method to check whether or not a particular field is found in the Datafeed message
        /// using the field name
        /// </summary>
        /// <param name="idName">Name of the field to check if it is present in the Datafeed message</param>
        public unsafe bool ContainsField(string idName)
        {
            if (m_msg == null) throw new InvalidOperationException(s_emptyMsgData);

            RTFieldId id = RTFieldId.RESERVED;
            // A name that parses directly to an id is checked without building a FieldMap.
            // RESERVED is treated as "not present" rather than being sent to the native call.
            if (FieldMap.try_parse(idName, ref id))
            {
                bool result = (id != RTFieldId.RESERVED) ? m_msg->has_fid((int)id) : false;
                GC.KeepAlive(this);
                return result;
            }

            // This is the fallback for names that try_parse rejects: the name is looked up in a
            // new FieldMap, and an unknown name returns false.
            FieldMap m = new FieldMap();
            FieldDefinition fa = m[idName];
            bool result_2 = (fa != null) ? m_msg->has_fid((int)fa.Id) : false;
            GC.KeepAlive(this);
            return result_2;
        }

        /// <summary>
        /// Method to check whether or not a particular field is found in the Datafeed message
        /// using the unique Id of the field
        /// </summary>
        /// <param name="id">Id of the field to check if it is in the Datafeed message</param>
        public unsafe bool ContainsField(RTFieldId id)
        {
       		RT_Message* m = m_msg;
	    	if (m == null) throw new InvalidOperationException(s_emptyMsgData);

            bool result = m->has_fid((int)id);
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Gets number of fields in Datafeed message
        /// </summary>
        public unsafe int Count
        {
            get 
            {
                RT_Message* m = m_msg;
                if (m == null) throw new InvalidOperationException(s_emptyMsgData);

                int result = (int)(m->get_nr_fids());
                GC.KeepAlive(this);
                return result;
            }
        }

        /// <summary>
        /// Gets a flag indicating whether or not the Datafeed message is empty
        /// </summary>
        public unsafe bool IsEmpty
        {
            get 
            {
                RT_Message* m = m_msg;
                if (m == null) throw new InvalidOperationException(s_emptyMsgData);

                bool result = (m->is_empty());
                GC.KeepAlive(this);
                return result;
            }
        }

        /// <summary>
        /// Gets a field for the Datafeed message
        /// using the name of the field
        /// </summary>
        public FidField this[string fldName]
        {
            get 
            {
                // A null or empty field name throws, while an unknown name returns null.
                if (string.IsNullOrEmpty(fldName))
                {
                    throw new ArgumentNullException("Empty field name argument");
                }

                FieldMap m = new FieldMap();
                FieldDefinition f = m[fldName];
                if (f == null)
                {
                    GC.KeepAlive(this);
                    return null;
                }
                RTFieldId id = f.Id;
                FidField result = GetField(id);
                GC.KeepAlive(this);
                return result;
            }
        }

        /// <summary>
        /// Gets a field for the Datafeed message
        /// using the Id of the field
        /// </summary>
        public FidField this[RTFieldId id]
        {
            get { return GetField(id); }
        }

        /// <summary>
        /// Gets the time of the message
        /// </summary>
        public unsafe DateTime MsgTime
        {
            get 
            {
                RT_Message* m = m_msg;
		    	if (m == null) throw new InvalidOperationException(s_emptyMsgData);

                // The native time is treated as a Windows file time and converted to local time by
                // FromFileTime.
                DateTime result = DateTime.FromFileTime((long)m->get_time());
                GC.KeepAlive(this);
                return result;
            }
        }

        #region Assignment and IDispose management

        unsafe RT_Message* m_msg;
        bool m_owns_msg = false;

        /// <summary>
        /// A wrapper built from a native pointer does not own it, so Reset only drops the pointer
        /// and the native message is left for its creator to free.
        /// </summary>
        internal unsafe RTMessage(RT_Message* pMsg)
        {
            m_msg = pMsg;
            m_owns_msg = false;
        }

        /// <summary>
        /// Returns true if a pointer was held. The native message is cleared and freed only when
        /// this wrapper owns it, and afterwards every accessor throws InvalidOperationException.
        /// </summary>
        internal unsafe bool Reset()
        {
            RT_Message* m = m_msg;
            if (m != null)
            {
                if (m_owns_msg)
                {
                    RT_Message* ptr = m;
                    ptr->clear();
                    NativeMemory.Delete(ptr, 16u);
                    m_owns_msg = false;
                }
                m_msg = null;
                return true;
            }

            return false;
        }
        #endregion

        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions] 
        protected virtual void Dispose(bool isDisposing)
        {
            TryDispose();
        }
		
		/// <summary>
		/// Method for safe disposal of the Datafeed message object
		/// </summary>
		private void TryDispose()
		{
            // Only IOException is swallowed here; any other exception from Reset is passed on to
            // the caller of Dispose.
            try
            {
                Reset();
            }
            catch (System.IO.IOException)
            {
            }
		}

		/// <summary>
		/// Method for disposal of the Datafeed message object
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
            GC.KeepAlive(this);
		}
	}
}
