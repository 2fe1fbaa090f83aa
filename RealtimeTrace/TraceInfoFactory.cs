using System;

namespace RealtimeTrace
{

	/// <summary>
	/// Creates numbered instances of trace information
	/// </summary>
	internal sealed class TraceInfoFactory
	{

		/// <summary>
		/// This counter is not protected by a lock, so calls on several threads at once can return
		/// the same rank or skip one.
		/// </summary>
		private static int _InstanceCount;

		private static int InstanceCount
		{
			get
			{
				try
				{
					// The counter wraps back to 1 before it can overflow, so a rank is always
					// between 1 and Int32.MaxValue.
					if (_InstanceCount == Int32.MaxValue)
					{
						_InstanceCount = 0;
					}
					_InstanceCount += 1;
					return _InstanceCount;
				}
				catch (Exception)
				{
					return 0;
				}
			}
		}

		/// <summary>
		/// Create a new instance of trace information
		/// </summary>
		/// <param name="ex0">base exception used as a reference</param>
		/// <returns>null on error</returns>
		internal static ITraceInfo CreateTraceInfo(Exception ex0)
		{
			try
			{
				return new TraceInfo(ex0, InstanceCount);
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Create a new instance of trace information
		/// </summary>
		/// <param name="ex0">base exception used as a reference</param>
		/// <param name="args">arguments passed to the framework and used to fill-in various information</param>
		/// <returns>null on error</returns>
		internal static ITraceInfo CreateTraceInfo(Exception ex0, params object[] args)
		{
			try
			{
				return new TraceInfo(ex0, InstanceCount, args);
			}
			catch (Exception)
			{
				return null;
			}
		}

		private TraceInfoFactory()
		{
		}

		static TraceInfoFactory()
		{
		}

	}

}
