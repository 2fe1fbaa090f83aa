using System;

namespace RealtimeTrace
{
  /// <summary>
  /// Lets an Itraceable trace its own exceptions with this.InsertTrace(ex, args).
  /// </summary>
  public static class ItraceableExtensions
  {
    /// <summary>
    /// Trace an exception thrown by the sender, as TraceFactory.InsertTrace does
    /// </summary>
    public static void InsertTrace(this Itraceable sender, Exception ex0, params object[] args)
    {
      TraceFactory.InsertTrace(sender, ex0, args);
    }
  }
}
