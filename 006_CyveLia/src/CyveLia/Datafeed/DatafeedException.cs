/*
 * Exception type for datafeed failures that pairs an ErrorCode with the function name passed in by
 * the thrower. The constructor stores the code in err_c and also adds it as a key in Data, with
 * the function name as its value. ToString then renders the base text, the code's name via
 * ErrorToString, each Data entry and any inner exception, in that order.
 */
using System;
using System.Collections;
using System.Text;

namespace CyveLia.Datafeed
{
	public class DatafeedException : ApplicationException
	{
		internal ErrorCode err_c;

		internal string ErrorToString()
		{
			StringBuilder sb;

			sb = new StringBuilder("Error: ");
			{
				// Codes outside these cases fall to default and print "Error: Unknown". By
				// contrast, ErrorCode.Unknown prints "Error: ErrorCode.Unknown".
				switch (err_c)
				{
				case ErrorCode.Access:
					sb.Append("ErrorCode.Access");
					break;
				case ErrorCode.Shutdown:
					sb.Append("ErrorCode.Shutdown");
					break;
				case ErrorCode.Version:
					sb.Append("ErrorCode.Version");
					break;
				case ErrorCode.NoConn:
					sb.Append("ErrorCode.NoConn");
					break;
				case ErrorCode.Resource:
					sb.Append("ErrorCode.Resource");
					break;
				case ErrorCode.Inval:
					sb.Append("ErrorCode.Inval");
					break;
				case ErrorCode.Protocol:
					sb.Append("ErrorCode.Protocol");
					break;
				case ErrorCode.Limit:
					sb.Append("ErrorCode.Limit");
					break;
				case ErrorCode.Exists:
					sb.Append("ErrorCode.Exists");
					break;
				case ErrorCode.Rename:
					sb.Append("ErrorCode.Rename");
					break;
				case ErrorCode.NotFound:
					sb.Append("ErrorCode.NotFound");
					break;
				case ErrorCode.NoServe:
					sb.Append("ErrorCode.NoServe");
					break;
				case ErrorCode.Unknown:
					sb.Append("ErrorCode.Unknown");
					break;
				case ErrorCode.NoError:
					sb.Append("ErrorCode.NoError");
					break;
				default:
					sb.Append("Unknown");
					break;
				}
			}
			string o;

			o = sb.ToString();
			GC.KeepAlive(this);
			return o;
		}

		internal DatafeedException(
			ErrorCode rc,
			string funcName,
			string message) : base(message)
		{
			this.err_c = rc;
			// The code is the key and funcName the value; ToString prints this pair back as an ",
			// e: ..., func: ..." entry.
			this.Data.Add(rc, funcName);
			GC.KeepAlive(this);
		}

		public ErrorCode get_err_c()
		{
			ErrorCode e;

			e = this.err_c;
			return e;
		}

		public override string ToString()
		{
			StringBuilder sb = null;
			IDictionaryEnumerator enm = null;
			sb = new StringBuilder();
			sb.Append(base.ToString());
			// AppendLine of a newline string leaves a blank line between the base text and the
			// error line.
			sb.AppendLine(Environment.NewLine);
			sb.AppendLine(ErrorToString());

			if (Data != null)
			{
				enm = this.Data.GetEnumerator();

				try
				{
					while (enm.MoveNext())
					{
						DictionaryEntry entry = (DictionaryEntry)enm.Current;
						// For example, code NoConn recorded with function "Connect" prints ", e:
						// NoConn, func: Connect"; all entries run together on one line.
						sb.AppendFormat(", e: {0}, func: {1}", entry.Key, entry.Value);
					}
				}
				finally
				{
					IDisposable disposable = enm as IDisposable;
					if (disposable != null)
					{
						disposable.Dispose();
					}
				}
			}

			if (InnerException != null)
			{
				sb.AppendLine(Environment.NewLine);
				sb.AppendLine(InnerException.ToString());
			}
			string r;

			r = sb.ToString();
			GC.KeepAlive(this);
			return r;
		}
	}
}
