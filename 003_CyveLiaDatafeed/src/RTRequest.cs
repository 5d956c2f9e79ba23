/*
 * Holds a subscription request as managed state: service name, key, snapshot and unchanged-fields
 * flags, options and an authentication token. A key that contains a comma marks the request as
 * extended, and Split or decode_key break such a key into single symbols. Disposal only counts
 * instances against the static creation counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Security.Permissions;
using System.Runtime.ExceptionServices;

using static System.Diagnostics.Trace;

namespace CyveLia.Datafeed
{
    public class RTRequest : IDisposable
    {
        #region Ctors

        /// <summary>
        /// Options and token start as empty strings, which ToString relies on when it tests their
        /// Length.
        /// </summary>
        public RTRequest( string svcName, string key )
        {
            ServiceName = svcName;
            Key = key;
            IsSnapshot = false;
            IsSendUnchangedFids = false;
            AuthenticationToken = "";
            Options = "";

            m_alive = true;
            ++s_created;
        }
        public RTRequest( string svcName, string key, bool snapshotOnly )
        {
            ServiceName = svcName;
            Key = key;
            IsSnapshot = snapshotOnly;
            IsSendUnchangedFids = false;
            AuthenticationToken = "";
            Options = "";

            m_alive = true;
            ++s_created;
        }

        /// <summary>
        /// IsSendUnchangedFids keeps its field default of false, and the empty key marks the
        /// request as not extended.
        /// </summary>
        public RTRequest()
        {
            ServiceName = "";
            Key = "";
            IsSnapshot = false;
            AuthenticationToken = "";
            Options = "";

            m_alive = true;
            ++s_created;
        }

        #endregion

        #region Property accessors

        public string ServiceName
        {
            get { return svcName_; }
            set { svcName_ = value; }
        }

        public string Key
        {
            get { return m_key; }
            set
            {
                m_key = value;
                // The extended flag is recomputed on every assignment: "A,B" is extended and "A"
                // is not. A null key throws NullReferenceException from Contains.
                m_isExtendedRequest = value.Contains( "," );
            }
        }

        public bool IsSnapshot
        {
            get { return isSnap_; }
            set { isSnap_ = value; }
        }

        public bool IsSendUnchangedFids
        {
            get { return m_isSendUnchangedFids; }
            set { m_isSendUnchangedFids = value; }
        }

        public string Options
        {
            get { return options_; }
            set { options_ = value; }
        }

        public string AuthenticationToken
        {
            get { return authToken_; }
            set { authToken_ = value; }
        }

        public bool IsExtendedRequest
        {
            get { return m_isExtendedRequest; }
        }

        #endregion

        #region API functions

        /// <summary>
        /// Split extended request into a list of independent requests
        /// </summary>
        /// <returns>List of independent requests</returns>
        public List<RTRequest> Split()
        {
            // Splits on every comma without trimming or dropping blanks, so "A,,B" yields keys
            // "A", "" and "B", and a key without a comma yields one copy. Each new request keeps
            // the service name and snapshot flag, while options, token and IsSendUnchangedFids
            // take their constructor defaults.
            string[] symbols = m_key.Split( ',' );
            var list = new List<RTRequest>();

            foreach( string s in symbols )
            {
                list.Add( new RTRequest( ServiceName, s, IsSnapshot ) );
            }
            return list;
        }

        public override string ToString()
        {
            // Produces text such as "REQ(K:A S:X snap:False)", with options and token appended
            // only when they are non-empty.
            var desc = new StringBuilder( "REQ(K:" );

            desc.Append( Key ).Append( " S:" ).Append( ServiceName ).Append( " snap:" );
            desc.Append( IsSnapshot );

            if( Options.Length > 0 )
            {
                desc.Append( " o:" ).Append( Options );
            }
            if( AuthenticationToken.Length > 0 )
            {
                desc.Append( " a:" ).Append( AuthenticationToken );
            }
            desc.Append( ")" );

            return desc.ToString();
        }

        #endregion

        #region Internals

        /// <summary>
        /// Appends the trimmed, non-empty symbols of Key to the caller's list without clearing it.
        /// It returns EMPTY_KEY_NAME for a null or empty key and NO_ERROR otherwise.
        /// </summary>
        internal int decode_key( List<string> symbols )
        {
            int result;

            if( string.IsNullOrEmpty( Key ) )
            {
                WriteLineIf( RTLogger.TraceWarning, string.Format( "RT_Request. Trying to decode empty key" ) );
                return (int)ErrorCode.EMPTY_KEY_NAME;
            }
            else
            {
                sbyte comma = (sbyte)',';
                int indx = 0;
                int end = Key.Length;
                for( int i = 0; i < end && indx < end; ++i )
                {
                    sbyte ch = (sbyte)Key[ i ];
                    // A symbol ends at each comma or at the last character. For "A, B," the comma
                    // at index 1 adds "A" and the comma at index 4 adds "B" after trimming. indx
                    // then equals the length, so the loop stops.
                    if( ch == comma || i == end - 1 )
                    {
                        // At the last character the end is the full length, so that character is
                        // kept; at a comma the comma itself is left out.
                        int new_end = ( ch == comma ) ? i : end;
                        int count = new_end - indx;
                        string s;
                        if( count > 0 )
                        {
                            s = Key.Substring( indx, count ).Trim();
                            // Pieces that trim to nothing, such as the space in "A, ,B", are
                            // dropped here.
                            if( !string.IsNullOrEmpty( s ) )
                            {
                                symbols.Add( s );
                            }
                        }
                        indx = i + 1;
                    }
                }
                result = (int)ErrorCode.NO_ERROR;
            }
            return result;
        }

        #endregion

        #region Tidy up

        private void DisposeManaged()
        {
            DisposeNative();
        }

        private void DisposeNative()
        {
            // m_alive makes the disposal count rise once per instance, however often Dispose runs.
            if( m_alive )
            {
                ++s_deleted;
                m_alive = false;
            }
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose( bool disposing )
        {
            if( disposing )
            {
                DisposeManaged();
            }
            else
            {
                // unmanaged stuff
                DisposeNative();
            }
        }
        /// <summary>
        /// Cleanup method that will be called when a def or gc delete is required.
        /// </summary>
        public void Dispose()
        {
            Dispose( true );
            GC.SuppressFinalize( this );
        }

        #endregion
        #region Data fields

        /// <summary>
        /// Process-wide counts of requests constructed and disposed.
        /// </summary>
        public static volatile uint s_created = 0;
        public static volatile uint s_deleted = 0;

        private string svcName_;
        private bool isSnap_;
        private string options_;
        private string authToken_;
        public volatile bool m_alive;
        internal string m_key;
        internal bool m_isExtendedRequest;
        internal bool m_isSendUnchangedFids;

        #endregion
    }
}
