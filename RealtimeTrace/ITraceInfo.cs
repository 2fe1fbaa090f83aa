/*
 * Read-only view of one traced exception: where it occurred, its parameters, thread, cultures,
 * stacks and time. ClassDump is the only settable member, and TraceFactory fills it after the
 * record is created.
 */
using System;
using System.Collections.Generic;

namespace RealtimeTrace
{
  public interface ITraceInfo
  {
    int Count { get; }
    string ClassName { get; }
    string MethodName { get; }
    List<ITraceParamInfo> ParamInfoCollection { get; }
    List<ITraceParamInfo> ExtendedParamInfoCollection { get; }
    string ThreadID { get; }
    string ExceptionStack { get; }
    string EnvironmentStack { get; }
    string ExceptionType { get; }
    string Message { get; }
    string Culture { get; }
    string UICulture { get; }
    DateTime Date { get; }
    string ClassDump { get; set; }

  }
}
