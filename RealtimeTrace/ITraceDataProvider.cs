/*
 * Contract for a sink that stores one trace record; Insert reports success.
 */
namespace RealtimeTrace
{
  public interface ITraceDataProvider
  {
    bool Insert(ITraceInfo traceInfo);
    bool UseApplicationNameAsPrefix { set; get; }
  }
}
