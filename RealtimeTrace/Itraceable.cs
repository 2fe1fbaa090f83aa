/*
 * Lets tracing read an object's provider and dump choice and record errors on it.
 */
namespace RealtimeTrace
{
  public interface Itraceable
  {
    DataProviderType RealTimeTraceProvider { get; set; }
    DumpType PreferredDumpType { get; set; }
    bool HasErrors { get; set; }
    string LastError { get; set; }
    string Errors { set; get; }

  }
}
