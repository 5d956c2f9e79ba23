using System;
using System.Collections;

namespace CyveLia.Datafeed {

  /// <summary>
  /// A .net exception thrown as result of an error coming from the C wrapper layer
  /// </summary>
  public class DatafeedException : System.ApplicationException
  {
    /// <summary>
    /// Set once by the constructors and never changed afterwards.
    /// </summary>
    public ErrorCode ErrorCode {get;}

    /// <summary>
    /// Wrapper constructor: Should be called from called-src code only
    /// </summary>
    /// <param name="rc">wrapper-based errorcode</param>
    /// <param name="funcName">function name on wrapper code</param>
    /// <param name="message">message string</param>
    internal DatafeedException(ErrorCode rc, string funcName, string message)
      : base (message)
    {
      this.ErrorCode = rc;
      // The error code is the Data key and the function name is its value. ToString lists each
      // such pair.
      Data.Add(rc, funcName);
    }

   /// <summary>
    /// Wrapper constructor: Should be called from called-src code only
    /// </summary>
    /// <param name="rc">wrapper-based errorcode</param>
    /// <param name="funcName">function name on wrapper code</param>
    /// <param name="message">message string</param>
    /// <param name="inner">inner exception</param>
    internal DatafeedException(ErrorCode rc, string funcName, string message, Exception inner)
      : base (message, inner)
    {
      this.ErrorCode = rc;
      Data.Add(rc, funcName);
    }

    public override string ToString()
    {
      // Enum.GetName returns null for a value with no named member, and null concatenates as empty
      // text after "ErrorCode.".
      string result = "DatafeedException with error code ErrorCode."+Enum.GetName(typeof(CyveLia.Datafeed.ErrorCode), ErrorCode) +":";

      if (Data != null)
      {
        foreach (DictionaryEntry item in Data)
        {
          result += string.Format ("\n\te: {0}, function: {1}", item.Key, item.Value);
        }
      }

      // base.ToString contributes the message and the stack trace.
      result += "\n" + base.ToString();

      if (InnerException!=null)
      {
        result += "\nInner: " + InnerException.ToString();
      }
      return result;
    }
  }

}
