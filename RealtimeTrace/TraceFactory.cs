/*
 * Turns an exception and the object it concerns into a stored trace record. InsertTrace records
 * the error on the sender, gets a record from TraceInfoFactory, sets its ClassDump from ToDump,
 * then passes the record to a provider picked from the sender's setting or the static default.
 * ToDump uses XML serialization for Itraceable objects and a reflection listing otherwise, with a
 * per-thread list that stops cyclic dumps. Failures are caught and written into the sender's error
 * properties by AddError instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;
using System.IO;
using System.Reflection;
using System.Security.Permissions;

namespace RealtimeTrace
{
  public sealed class TraceFactory
  {

    private TraceFactory() { }

    /// <summary>
    /// Both InsertTrace overloads read this field directly, not through the property, when the
    /// sender is not Itraceable.
    /// </summary>
    static DataProviderType _RealTimeTraceProvider = DataProviderType.LogFile;
    /// <summary>
    /// Gets or sets the data provider type to use, whenever it's not specified in the Itraceable interface instance
    /// </summary>
    public static DataProviderType RealTimeTraceProvider
    {
      get { return TraceFactory._RealTimeTraceProvider; }
      set { TraceFactory._RealTimeTraceProvider = value; }
    }

    static DumpType _PreferredDumpType = DumpType.XML;
    /// <summary>
    /// Gets or sets the preferred type of dump content
    /// </summary>
    public static DumpType PreferredDumpType
    {
      get { return TraceFactory._PreferredDumpType; }
      set { TraceFactory._PreferredDumpType = value; }
    }

    /// <summary>
    /// Holds the objects currently being dumped on this thread. Each thread has its own list, made
    /// on first use, so tracing on several threads at once needs no locking.
    /// </summary>
    [ThreadStatic]
    static List<object> _DumpingObjects = new List<object>();
    /// <summary>
    /// A [ThreadStatic] initializer runs only on the first thread to touch the class, so other
    /// threads find null here and get their own list. Null, value types and strings are skipped
    /// because dumping them never recurses. Contains uses Equals, so duplicates are not added.
    /// </summary>
    private static bool AddDumpingObject(object obj)
    {
      try
      {
        if (obj == null) return true;
        if (obj is ValueType) return true;
        if (obj is string) return true;
        if (_DumpingObjects == null)
          _DumpingObjects = new List<object>();
        if (_DumpingObjects.Contains(obj)) return true;
        _DumpingObjects.Add(obj);
        return true;
      }
      catch (Exception) { return false; }
    }

    /// <summary>
    /// List.Remove drops only the first entry equal to obj; an absent object is a no-op that still
    /// returns true.
    /// </summary>
    private static bool RemoveDumpingObject(object obj)
    {
      try
      {
        if (obj == null) return true;
        if (obj is ValueType) return true;
        if (obj is string) return true;
        if (_DumpingObjects == null) return true;
        if (_DumpingObjects.Count == 0) return true;
        _DumpingObjects.Remove(obj);
        return true;
      }
      catch (Exception) { return false; }
    }
    private static bool IsDumping(object obj)
    {
      try
      {
        if (obj == null) return false;
        if (obj is ValueType) return false;
        if (obj is string) return false;
        if (_DumpingObjects == null) return false;
        if (_DumpingObjects.Count == 0) return false;
        if (_DumpingObjects.Contains(obj)) return true;
        return false;
      }
      catch (Exception) { return false; }
    }


    /// <summary>
    /// Generates a string representing the object passed
    /// </summary>
    public static string ToDump(object sender)
    {
      // Stops recursion when an object's dump reaches back to an object already being dumped.
      // It returns before the try, so the outer dump keeps the object on the list.
      if (IsDumping(sender)) return "Aborted to prevent infinite loop";
      try
      {
        if (sender == null) return "null";
        if (sender is ValueType) return sender.ToString();
        if (sender is string) return sender.ToString();

        AddDumpingObject(sender);

        if (sender is Itraceable)
        {
          Itraceable tSender = (Itraceable)sender;
          // tSender has static type Itraceable, so overload resolution binds this to the private
          // ToDump(Itraceable), not back to this method.
          return ToDump(tSender);
        }
        return ToDumpByReflection(sender);
      }
      catch (Exception ex)
      {
        return ex.Message;
      }
      finally
      {
        // Runs on every return path of the try, so the object this call added leaves the list.
        RemoveDumpingObject(sender);
      }

    }

    /// <summary>
    /// The format is chosen by exact equality with single flags, so a combined value such as XML |
    /// Text falls through to the final message.
    /// </summary>
    private static string ToDump(Itraceable sender)
    {
      try
      {
        if (sender == null) return "null";
        if (sender is ValueType) return sender.ToString();
        if (sender.PreferredDumpType == DumpType.XML)
          return ToDumpByXmlSerialization(sender);
        if (sender.PreferredDumpType == DumpType.Reflection)
          return "DumpType.Reflection not yet implemented";
        if (sender.PreferredDumpType == DumpType.Binary)
          return "DumpType.Binary not yet implemented";
        return "not yet implemented";
      }
      catch (Exception ex)
      {
        return ex.Message;
      }
    }

    /// <summary>
    /// Only types implementing IXmlSerializable are accepted. XmlSerializer is built for the
    /// runtime type, and the StringWriter is closed in finally before the builder, which outlives
    /// it, is read. A serialization failure returns its exception message in place of XML.
    /// </summary>
    private static string ToDumpByXmlSerialization(object sender)
    {
      try
      {
        if (sender == null) return "null";
        if (!(sender is System.Xml.Serialization.IXmlSerializable)) return "Cannot dump object because it does not implements the IXmlSerializable interface";
        XmlSerializer xser = new XmlSerializer(sender.GetType());
        StringBuilder sb = new StringBuilder();
        StringWriter sw = new StringWriter(sb);
        try
        {
          xser.Serialize(sw, sender);
        }
        catch (Exception ex0)
        {
          return ex0.Message;
        }
        finally
        {
          if (sw != null)
          {
            sw.Close();
            sw.Dispose();
            sw = null;
          }
        }
        return sb.ToString();
      }
      catch (Exception ex)
      {
        return ex.Message;
      }
    }

    /// <summary>
    /// Lists non-public instance fields first, then public instance properties, each as
    /// name:='value'; with null shown as empty quotes. For a private field _n holding 5 and a
    /// property N returning 5, the result is _n:='5'; N:='5'; . A member that fails to read, such
    /// as an indexer given no index, shows its exception message instead.
    /// </summary>
    private static string ToDumpByReflection(object sender)
    {
      try
      {
        if (sender == null) return "null";
        StringBuilder sb = new StringBuilder();
        Type sType = sender.GetType();
        foreach (FieldInfo fInfo in sType.GetFields(BindingFlags.NonPublic | BindingFlags.Instance))
        {
          string value = string.Empty;
          try
          {
            value = string.Format("{0}:='{1}'; ", fInfo.Name, fInfo.GetValue(sender));
          }
          catch (Exception ex)
          {
            value = string.Format("{0}:='{1}'; ", fInfo.Name, ex.Message);
          }
          sb.Append(value);
        }
        foreach (PropertyInfo pInfo in sType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
          string value = string.Empty;
          try
          {
            value = string.Format("{0}:='{1}'; ", pInfo.Name, pInfo.GetValue(sender, BindingFlags.GetProperty, null, null, null));
          }
          catch (Exception ex)
          {
            value = string.Format("{0}:='{1}'; ", pInfo.Name, ex.Message);
          }
          sb.Append(value);
        }
        return sb.ToString();
      }
      catch (Exception ex)
      {
        return ex.Message;
      }
    }

    /// <summary>
    /// Trace an exception
    /// </summary>
    /// <param name="sender">the object throwing the exception</param>
    /// <param name="ex0">the exception being thrown</param>
    public static void InsertTrace(object sender, Exception ex0)
    {
      // Steps run in order: the error goes onto the sender, the record is built, the dump is
      // attached, the record's own errors are copied, the provider is chosen, and the record is
      // inserted. A null sender or exception traces nothing. The outer catch turns any exception
      // into a sender error, and its inner catch silences a failure of that too.
      try
      {
        if (sender == null) return;
        if (ex0 == null) return;
        AddError(sender, ex0);
        ITraceInfo tInfo = TraceInfoFactory.CreateTraceInfo(ex0);
        if (tInfo == null) return;
        tInfo.ClassDump = ToDump(sender);
        if (tInfo is Itraceable)
        {
          Itraceable traceTraceInfo = (Itraceable)tInfo;
          if (traceTraceInfo.HasErrors)
            AddError(sender, traceTraceInfo.LastError);
        }

        DataProviderType pType = TraceFactory._RealTimeTraceProvider;
        if (sender is Itraceable)
          pType = ((Itraceable)sender).RealTimeTraceProvider;
        ITraceDataProvider tPr = TraceDataProviderFactory.CreateDataProvider(pType);
        if (tPr == null) return;
        // A true Insert ends the call. On false, the provider's LastError reaches the sender only
        // if the provider is Itraceable and reports HasErrors.
        if (tPr.Insert(tInfo)) return;
        if (tPr is Itraceable)
        {
          Itraceable tDp = (Itraceable)tPr;
          if (!tDp.HasErrors) return;
          AddError(sender, tDp.LastError);
        }
      }
      catch (Exception ex)
      {
        try
        {
          AddError(sender, ex.Message);
        }
        catch (Exception) { }
      }
    }

    /// <summary>
    /// Trace an exception
    /// </summary>
    /// <param name="sender">the object throwing the exception</param>
    /// <param name="ex0">the exception being thrown</param>
    /// <param name="args">the argument list passed to the method that threw the exception</param>
    public static void InsertTrace(object sender, Exception ex0, params object[] args)
    {
      // Same steps as the two-argument overload, except that args are passed on to
      // TraceInfoFactory. A call with only a sender and an exception binds to that overload,
      // because C# prefers a non-params candidate.
      try
      {
        if (sender == null) return;
        if (ex0 == null) return;
        AddError(sender, ex0);
        ITraceInfo tInfo = TraceInfoFactory.CreateTraceInfo(ex0, args);
        if (tInfo == null) return;
        tInfo.ClassDump = ToDump(sender);

        if (tInfo is Itraceable)
        {
          Itraceable traceTraceInfo = (Itraceable)tInfo;
          if (traceTraceInfo.HasErrors)
            AddError(sender, traceTraceInfo.LastError);
        }
        DataProviderType pType = TraceFactory._RealTimeTraceProvider;
        if (sender is Itraceable)
          pType = ((Itraceable)sender).RealTimeTraceProvider;
        ITraceDataProvider tPr = TraceDataProviderFactory.CreateDataProvider(pType);
        if (tPr == null) return;
        if (tPr.Insert(tInfo)) return;
        if (tPr is Itraceable)
        {
          Itraceable tDp = (Itraceable)tPr;
          if (!tDp.HasErrors) return;
          AddError(sender, tDp.LastError);
        }
      }
      catch (Exception ex)
      {
        try
        {
          AddError(sender, ex.Message);
        }
        catch (Exception) { }
      }
    }

    /// <summary>
    /// Sets HasErrors and LastError, then appends the message and a CRLF to Errors, emptying Errors
    /// first when the throwing method is public. Past ErrorsMaxSize only the message is kept: with
    /// a cap of 4096, 4090 stored characters plus Timeout and CRLF make 4099, so Errors becomes
    /// Timeout. A null TargetSite throws after HasErrors and LastError are set, and the method
    /// returns false.
    /// </summary>
    private static bool AddError(object sender, Exception ex0)
    {
      try
      {
        if (sender == null) return true;
        if (ex0 == null) return true;
        if (!(sender is Itraceable)) return true;

        Itraceable tSender = (Itraceable)sender;

        tSender.HasErrors = true;
        tSender.LastError = ex0.Message;

        if (ex0.TargetSite.IsPublic)
          tSender.Errors = string.Empty;

        string errors = tSender.Errors;
        errors += ex0.Message;
        errors += "\r\n";
        if (errors.Length > _ErrorsMaxSize)
          errors = ex0.Message;

        tSender.Errors = errors;

        return true;
      }
      catch (Exception) { return false; }
    }

    /// <summary>
    /// Same append and size rule as the Exception overload, but Errors is never cleared first; a
    /// null or empty message changes nothing.
    /// </summary>
    private static bool AddError(object sender, string errorMessage)
    {
      try
      {
        if (string.IsNullOrEmpty(errorMessage)) return true;
        if (sender == null) return true;
        if (!(sender is Itraceable)) return true;
        Itraceable tSender = (Itraceable)sender;
        tSender.HasErrors = true;
        tSender.LastError = errorMessage;
        string errors = tSender.Errors;
        errors += errorMessage;
        errors += "\r\n";
        if (errors.Length > _ErrorsMaxSize)
          errors = errorMessage;
        tSender.Errors = errors;

        return true;
      }
      catch (Exception) { return false; }
    }
    /// <summary>
    /// One cap, counted in characters of the Errors string, shared by every sender.
    /// </summary>
    static int _ErrorsMaxSize = 4096;
    public static int ErrorsMaxSize
    {
      get { return TraceFactory._ErrorsMaxSize; }
      set
      {
        // Zero and negative values are ignored, keeping the previous cap.
        if (value > 0)
          TraceFactory._ErrorsMaxSize = value;
      }
    }
  }
}
