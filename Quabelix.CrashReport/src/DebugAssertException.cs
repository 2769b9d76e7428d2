/*
 * Exception whose message constructor fills in a stack trace when it is created, so the trace
 * exists even if the exception is never thrown.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;

namespace Quabelix.CrashReport
{
	[Serializable]
	public class DebugAssertException : Exception
	{
		public DebugAssertException(string message)
			: base(message)
		{
			// Sets the runtime's private stack-trace string by reflection, and only this
			// constructor does so.
			FieldInfo stackTraceString = typeof(Exception).GetField("_stackTraceString", BindingFlags.Instance | BindingFlags.NonPublic);
			stackTraceString.SetValue(this, GetStackTrace());
		}

		public DebugAssertException()
		{
		}

		public DebugAssertException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		protected DebugAssertException(SerializationInfo serializationInfo, StreamingContext streamingContext)
			: base(serializationInfo, streamingContext)
		{
		}

		private static string GetStackTrace()
		{
			string stackTrace = Environment.StackTrace;
			// Drops the frames above the Debug.Assert call so the trace starts there. If that
			// frame is absent, the full trace is kept.
			int atSystemDiagnosticsDebugAssert = stackTrace.IndexOf("at System.Diagnostics.Debug.Assert", StringComparison.OrdinalIgnoreCase);
			return atSystemDiagnosticsDebugAssert > -1 ? stackTrace.Substring(atSystemDiagnosticsDebugAssert) : stackTrace;
		}
	}
}
