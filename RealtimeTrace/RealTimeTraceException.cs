/*
 * Defines the exception type the tracing classes throw internally to signal formatting, storage or
 * collection failures.
 */
using System;

namespace RealtimeTrace
{

	internal sealed class RealTimeTraceException : Exception
	{

		internal RealTimeTraceException()
			: base()
		{
		}

		internal RealTimeTraceException(string message)
			: base(message)
		{
		}

		internal RealTimeTraceException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

	}

}
