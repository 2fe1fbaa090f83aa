/*
 * Flag values selecting a trace data provider; the factory checks only None.
 */
using System;

namespace RealtimeTrace
{
  [Flags()]
  public enum DataProviderType
  {
    None = 1,
    LogFile = 2,
    LogFileAsync = 4,
    DebugView = 8,
    Database = 16
  }
}
