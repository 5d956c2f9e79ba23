using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;

using CyveLia.Interop;
using fire;

namespace CyveLia.Datafeed
{
    /// <summary>
    /// Request class for the Datafeed API
    /// </summary>
    public class RTRequest : IDisposable
    {
        private string m_svcName;
        private bool m_snapshotOnly;
        private string m_options;
        private string m_auth_token;
        internal string m_key;
        internal bool m_isExtendedRequest = false;
        internal bool m_isSendUnchangedFids = false;

        /// <summary>
        /// Constructor for the Datafeed API request class.
        /// </summary>
        /// <param name="svcName">uses Real Time service to create the request</param>
        /// <param name="key">is the unique ID for the object</param>
        ///
        public RTRequest(string svcName, string key)
        {
            m_svcName = svcName;
            Key = key;
            m_snapshotOnly = false;
            m_isSendUnchangedFids = false;
            m_auth_token = "";
            m_options = "";
        }

        /// <summary>
        /// Constructor for the Datafeed API request class.
        /// </summary>
        /// <param name="svcName">uses Real Time service to create the request</param>
        /// <param name="key">is the unique ID for the object</param>
        /// <param name="snapshotOnly">is a boolean value that specifies whether or not
        /// realtime updates are required for the requested CyveLia object</param>
        public RTRequest(string svcName, string key, bool snapshotOnly)
        {
            m_svcName = svcName;
            Key = key;
            m_snapshotOnly = snapshotOnly;
            m_isSendUnchangedFids = false;
            m_auth_token = "";
            m_options = "";
        }

        /// <summary>
        /// Default constructor for the Datafeed API request class.
        /// </summary>
        public RTRequest()
        {
            m_svcName = "";
            Key = "";
            m_snapshotOnly = false;
            m_auth_token = "";
            m_options = "";
        }

        /// <summary>
        /// Gets and sets the name of the service
        /// <para>Example string: STANDARD.ESTIM3, DKPRIME.HST_PERF </para>
        /// </summary>
        public string ServiceName
        {
            get { return m_svcName; }
            set { m_svcName = value; }
        }

        /// <summary>
        /// Gets and sets the unique ID for the object
        /// <para>Example string: IBM-US, AAPL-US,SPX-US</para>
        /// </summary>
        public string Key
        {
            get { return m_key; }
            set
            {
                m_key = value;
                // A comma anywhere in the key marks a multi-symbol request. The setter
                // dereferences value, so assigning null throws NullReferenceException.
                m_isExtendedRequest = value.Contains(",");
                GC.KeepAlive(this);
            }
        }
        
        /// <summary>
        /// Gets and sets the snapshot flag.
        /// Setting TRUE will cause only the current snapshot data to be returned
        /// <para>Setting FALSE will cause realtime updates to be returned</para>
        /// </summary>
        public bool IsSnapshot
        {
            get { return m_snapshotOnly; }
            set { m_snapshotOnly = value; }
        }

        /// <summary>
        /// Gets and sets the flag to request exhaustive updates.
        /// Setting TRUE will cause only the requests suppression flag.
        /// For all unchanged fields in the update message on every update.
        /// <para>Setting FALSE will behave normally. (Backward compatibility).The
        /// value in the cache will be used directly for all the unchanged fields in the update</para>
        /// </summary>
        public bool IsSendUnchangedFids
        {
            get { return m_isSendUnchangedFids; }
            set { m_isSendUnchangedFids = value; }
        }

        /// <summary>
        /// Gets and sets a text string that boosts certain operation of a MDServer
        /// </summary>
        public string Options
        {
            get { return m_options; }
            set { m_options = value; }
        }

        /// <summary>
        /// Gets and sets the authentication token that provides a request that has been authorized to access data.
        /// This is provided by a third party authorization system and is only required if the MdServer is 
        /// configured to perform authorization.
        /// </summary>
        public string AuthenticationToken
        {
            get { return m_auth_token; }
            set { m_auth_token = value; }
        }

        /// <summary>
        /// Returns true if the request is an extended request
        /// </summary>
        public bool IsExtendedRequest
        {
            get { return m_isExtendedRequest; }
        }

        /// <summary>
        /// Splits a multi-key request into individual single key requests
        /// </summary>
        public List<RTRequest> Split()
        {
            // Empty entries are kept, so "A,,B" yields three requests including one with an empty
            // key. Items are not trimmed either, unlike in decode_key.
            string[] sa = m_key.Split(new char[] { ','});

            List<RTRequest> result = new List<RTRequest>();
            for (int i = 0; i < sa.Length; ++i)
            {
                // Only the service name and snapshot flag carry over to each part; Options,
                // AuthenticationToken and IsSendUnchangedFids are reset to their defaults.
                result.Add(new RTRequest(m_svcName, sa[i], m_snapshotOnly));
            }
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Returns a string representation of the object
        /// </summary>
        public override string ToString()
        {
            StringBuilder result = new StringBuilder("REQ(K:");
            string key = m_key;
            string serviceName = m_svcName;
            result.Append(key).Append(" S:").Append(serviceName).Append(" snap:");
            result.Append(m_snapshotOnly);
            // The default constructor and the other constructors set these strings to empty, but
            // the public setters accept null, and that would throw here.
            if (m_options.Length > 0)
            {
                string option = m_options;
                result.Append(" o:").Append(option);
            }

            if (m_auth_token.Length > 0)
            {
                string auth_token = m_auth_token;
                result.Append(" a:").Append(auth_token);
            }            

            result.Append(")");
            string testResult = result.ToString();
            GC.KeepAlive(this);
            return testResult;
        }

        /// <summary>
        /// Appends each comma-separated, trimmed, non-empty symbol to the list. For example, " A,
        /// ,B," adds "A" and "B". It returns -58 for a null or empty key and 0 otherwise; the list
        /// is appended to, not cleared.
        /// </summary>
        internal int decode_key(List<string> symbols)
        {
            if (string.IsNullOrEmpty(m_key))
            {
                Trace.WriteLineIf(RTLogger.TraceWarning, string.Format("RT_Request. Trying to decode empty key"));
                GC.KeepAlive(this);
	            return -58;
            }

            int start = 0;
            int len = m_key.Length;
            for (int i = 0; i < len; ++i)
            {
                int end;
                if (m_key[i] != ',')
                {
                    // Characters that are not commas are skipped until the last character, which
                    // closes the final symbol.
                    if (i != (len - 1)) continue ;

                    end = len ;
                }
                else
                {
                    end = i;
                }

                if (end > start)
                {
                    string symbol = m_key.Substring(start, end-start).Trim();
                    if (!string.IsNullOrEmpty(symbol))
                    {
	                    symbols.Add(@symbol);
                    }
                }
                // Moving start past the comma makes each piece begin just after the separator, so
                // a leading or doubled comma produces an empty span that the end > start check
                // drops.
                start = i + 1;
            }

            GC.KeepAlive(this);
            return 0;
        }

        #region IDispose management
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions] 
        protected virtual void Dispose(bool isDisposing)
        {
        }

        /// <summary>
        /// Method for disposal of the Datafeed API request objects
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
        #endregion
    }
}
