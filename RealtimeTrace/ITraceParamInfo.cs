/*
 * Describes one traced parameter: its position, name, type, value text and dump, plus a keyed
 * detail map with AddDetails.
 */
using System.Collections.Generic;

namespace RealtimeTrace
{
  public interface ITraceParamInfo
  {
    int Position { get; set; }
    string Name { get; set; }
    string ParameterType { get; set; }
    string Value { get; set; }
    Dictionary<string, object> Details { get; }
    bool AddDetails(string detailKey, object value);
    string Dump { get; set; }
  }
}
