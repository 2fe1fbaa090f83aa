/*
 * Flag values naming the dump format an Itraceable object prefers.
 */
using System;

namespace RealtimeTrace
{
  [Flags()]
  public enum DumpType
  {
    XML = 1,
    Binary = 2,
    Reflection=4,
    Text = 8,
    PlainText = 16,
    Both = 32
  }
}
