/*
 * Maps a provider type to a data provider: null for exactly None, otherwise a
 * TraceLogFileProvider, and null if construction throws.
 */
using System;

namespace RealtimeTrace
{
  internal sealed class TraceDataProviderFactory
  {
    private TraceDataProviderFactory() { }

    internal static ITraceDataProvider CreateDataProvider(DataProviderType providerType)
    {
      try
      {
        if (providerType == DataProviderType.None) return null;
        return new TraceLogFileProvider();
      }
      catch (Exception) { return null; }
    }
  }
}
