/*
 * Defines the exception the wrapper throws when a native call fails. It carries an ErrorCode and
 * stores the failing function's name in Data, keyed by that code, and ToString prints both.
 */
using System;
using System.Collections;

namespace CyveLia.Datafeed
{
    public class DatafeedException : ApplicationException
    {
        public ErrorCode ErrorCode { get; }
        internal DatafeedException(ErrorCode rc, string funcName, string message) : base(message)
        {
            ErrorCode = rc;
            // Data is keyed by the error code, so each entry pairs a code with the function that
            // failed. Each instance adds exactly one entry here, and ToString lists every entry in
            // Data.
            Data.Add(rc, funcName);
        }
        internal DatafeedException(ErrorCode rc, string funcName, string message, Exception inner) : base(message, inner)
        {
            ErrorCode = rc;
            Data.Add(rc, funcName);
        }
        public override string ToString()
        {
            // If ErrorCode is not a defined enum value, Enum.GetName returns null, which
            // concatenates as empty text.
            string s = "DatafeedException with error code ErrorCode." + Enum.GetName(typeof(ErrorCode), ErrorCode) + ":";
            if (this.Data != null)
            {
                foreach (DictionaryEntry v in this.Data)
                {
                    s += String.Format("\n\te: {0}, function: {1}", v.Key, v.Value);
                }
            }
            s = s + "\n" + base.ToString();
            if (InnerException != null)
            {
                s = s + "\nInner: " + InnerException.ToString();
            }
            return s;
        }
    }
}
