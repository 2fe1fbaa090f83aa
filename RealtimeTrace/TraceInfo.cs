/*
 * Captures one exception's context at construction: thread id, cultures and the current call
 * stack, then the throwing method's class, name, message, stack, exception type and parameters.
 * The constructors store the count and run GetInfos. Each of its helpers catches its own failures
 * and records them through this object's Itraceable error state instead of throwing. A partly
 * filled record therefore still comes back, and TraceFactory reads HasErrors and LastError from
 * it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Reflection;
using System.Security.Permissions;

namespace RealtimeTrace
{
  internal sealed class TraceInfo : Itraceable, ITraceInfo
  {
    DataProviderType _RealTimeTraceProvider = DataProviderType.None;
    DumpType _PreferredDumpType = DumpType.XML;
    private bool _HasErrors = false;
    private string _LastError = string.Empty;
    private string _Errors = string.Empty;
    /// <summary>
    /// Cap for this record's own Errors, separate from TraceFactory.ErrorsMaxSize.
    /// </summary>
    private int _ErrorsMaxSize = 4096;


    /// <summary>
    /// Stays -1 only until a constructor stores the count it is given.
    /// </summary>
    private int _Count = -1;
    private string _ClassName = string.Empty;
    private string _MethodName = string.Empty;

    /// <summary>
    /// Both lists stay null until their Init method runs, so a record whose parameter build never
    /// got that far exposes null.
    /// </summary>
    private List<ITraceParamInfo> _ParamInfoCollection = null;
    private List<ITraceParamInfo> _ExtendedParamInfoCollection = null;

    private string _ThreadID = string.Empty;
    private string _ExceptionStack = string.Empty;
    private string _EnvironmentStack = string.Empty;
    private string _ExceptionType = string.Empty;
    private string _Message = string.Empty;
    private string _Culture = string.Empty;
    private string _UICulture = string.Empty;
    /// <summary>
    /// Local time at which the record object is created, not the time the exception was thrown.
    /// </summary>
    private DateTime _Date = DateTime.Now;

    private string _ClassDump = string.Empty;



    /// <summary>
    /// Blocks parameterless construction, so every record starts from an exception.
    /// </summary>
    private TraceInfo() { }

    internal TraceInfo(Exception ex0, int count)
    {
      try
      {
        _Count = count;
        GetInfos(ex0);
      }
      catch (Exception ex)
      {
        // Binds to the params overload with ex0 as its only extra argument, which is ignored; only
        // the message of ex is recorded.
        RealTimeTrace(ex, ex0);
      }
    }

    internal TraceInfo(Exception ex0, int count, params object[] args)
    {
      try
      {
        _Count = count;
        GetInfos(ex0, args);
      }
      catch (Exception ex)
      {
        RealTimeTrace(ex, ex0);
      }
    }

    /// <summary>
    /// Restores the same values the field initializers give.
    /// </summary>
    private void InitializeRealTimeTrace()
    {
      this.RealTimeTraceProvider = DataProviderType.None;
      this.PreferredDumpType = DumpType.XML;
      this.ErrorsMaxSize = 4096;
    }


    #region Interface "Itraceable" implementation
    public DataProviderType RealTimeTraceProvider
    {
      get { return _RealTimeTraceProvider; }
      set { _RealTimeTraceProvider = value; }
    }

    public DumpType PreferredDumpType
    {
      get { return _PreferredDumpType; }
      set { _PreferredDumpType = value; }
    }

    /// <summary>
    /// Fallback for when AddError itself throws: it replaces Errors with the message instead of
    /// appending, and ignores null or empty text.
    /// </summary>
    private string InternalError
    {
      set
      {
        try
        {
          if (string.IsNullOrEmpty(value)) return;
          _LastError = value;
          _Errors = value;
          _HasErrors = true;
        }
        catch (Exception) { }
      }
    }

    public bool HasErrors
    {
      get
      {
        return _HasErrors;
      }
      set
      {
        _HasErrors = value;
      }
    }

    public string LastError
    {
      get
      {
        return _LastError;
      }
      set
      {
        // Null becomes empty here and in Errors, so neither property returns null.
        if (value == null) value = string.Empty;
        _LastError = value;
      }
    }

    public string Errors
    {
      get
      {
        return _Errors;
      }
      set
      {
        if (value == null) value = string.Empty;
        _Errors = value;
      }
    }

    private void ClearErrors()
    {
      try
      {
        _Errors = string.Empty;
        _LastError = string.Empty;
        _HasErrors = false;
      }
      catch (Exception) { }
    }

    /// <summary>
    /// Appends the message and a CRLF to Errors; when that exceeds _ErrorsMaxSize, Errors is
    /// replaced by the message alone. For example, 4095 stored characters plus an 8-character
    /// message and CRLF give 4105, which is over 4096, leaving only that message.
    /// </summary>
    private  bool AddError(string errorMessage)
    {
      try
      {
        if (string.IsNullOrEmpty(errorMessage)) return true;
        _HasErrors = true;
        _LastError = errorMessage;
        _Errors += errorMessage;
        _Errors += "\r\n";
        if (_Errors.Length > _ErrorsMaxSize) _Errors = errorMessage;
        return true;
      }
      catch (Exception) { return false; }
    }

    private int ErrorsMaxSize
    {
      get
      {
        return _ErrorsMaxSize;
      }
      set
      {
        if (value > 0) _ErrorsMaxSize = value;
      }
    }

    private void RealTimeTrace(string errorMessage)
    {
      try
      {
        if (string.IsNullOrEmpty(errorMessage)) return;
        AddError(errorMessage);
      }
      catch (Exception ex)
      {
        InternalError = ex.Message;
      }
    }

    private void RealTimeTrace(Exception ex)
    {
      try
      {
        if (ex == null) return;
        AddError(ex.Message);
      }
      catch (Exception ex0)
      {
        InternalError = ex0.Message;
      }
    }

    /// <summary>
    /// Identical to RealTimeTrace(Exception): args are accepted but not recorded.
    /// </summary>
    private void RealTimeTrace(Exception ex, params object[] args)
    {
      try
      {
        if (ex == null) return;
        AddError(ex.Message);
      }
      catch (Exception ex0)
      {
        InternalError = ex0.Message;
      }
    }

    #endregion

    #region Interface "ITraceInfo" implementation
    public int Count
    {
      get
      {
        return _Count;
      }
    }
    public string ClassName
    {
      get
      {
        return _ClassName;
      }
    }
    public string MethodName
    {
      get
      {
        return _MethodName;
      }
    }
    public List<ITraceParamInfo> ParamInfoCollection
    {
      get
      {
        return _ParamInfoCollection;
      }
    }
    private bool InitParamInfoCollection()
    {
      try
      {
        if (_ParamInfoCollection == null)
          _ParamInfoCollection = new List<ITraceParamInfo>();

        return true;
      }
      catch (Exception ex)
      {
        RealTimeTrace(ex);
        return false;
      }
    }
    public List<ITraceParamInfo> ExtendedParamInfoCollection
    {
      get
      {
        return _ExtendedParamInfoCollection;
      }
    }
    private bool InitExtendedParamInfoCollection()
    {
      try
      {
        if (_ExtendedParamInfoCollection == null)
          _ExtendedParamInfoCollection = new List<ITraceParamInfo>();

        return true;
      }
      catch (Exception ex)
      {
        RealTimeTrace(ex);
        return false;
      }
    }
    public string ThreadID
    {
      get
      {
        return _ThreadID;
      }
    }

    public string ExceptionStack
    {
      get
      {
        return _ExceptionStack;
      }
    }
    public string EnvironmentStack
    {
      get
      {
        return _EnvironmentStack;
      }
    }
    public string ExceptionType
    {
      get
      {
        return _ExceptionType;
      }
    }
    public string Message
    {
      get
      {
        return _Message;
      }
    }
    public string Culture
    {
      get
      {
        return _Culture;
      }
    }
    public string UICulture
    {
      get
      {
        return _UICulture;
      }
    }
    public DateTime Date
    {
      get
      {
        return _Date;
      }
    }
    public string ClassDump
    {
      get
      {
        return _ClassDump;
      }
      set
      {
        // Null or empty is ignored, so a later empty dump cannot erase an earlier one.
        if (string.IsNullOrEmpty(value)) return;
        _ClassDump = value;
      }
    }

    #endregion

    #region Gathering and storing informations
    private bool GetThreadID()
    {
      try
      {
        _ThreadID = System.Threading.Thread.CurrentThread.ManagedThreadId.ToString();
        return true;
      }
      catch (Exception ex)
      {
        RealTimeTrace(ex);
        return false;
      }
    }
    private bool GetCulture()
    {
      try
      {
        _Culture = System.Threading.Thread.CurrentThread.CurrentCulture.ToString();
        return true;
      }
      catch (Exception ex)
      {
        RealTimeTrace(ex);
        return false;
      }
    }
    private bool GetUICulture()
    {
      try
      {
        _UICulture = System.Threading.Thread.CurrentThread.CurrentUICulture.ToString();
        return true;
      }
      catch (Exception ex)
      {
        RealTimeTrace(ex);
        return false;
      }
    }
    /// <summary>
    /// Demands unrestricted EnvironmentPermission before the stack is read; if the demand throws,
    /// its message is stored in _EnvironmentStack in place of a stack and the failure is recorded.
    /// </summary>
    private bool CanGetEnvironmentStack()
    {
      try
      {
        EnvironmentPermission perm = new EnvironmentPermission(PermissionState.Unrestricted);
        perm.Demand();
        return true;
      }
      catch (Exception ex)
      {
        _EnvironmentStack = ex.Message;
        RealTimeTrace(ex);
        return false;
      }
    }
    private bool GetEnvironmentStack()
    {
      try
      {
        if (!CanGetEnvironmentStack())
          return false;

        // Environment.StackTrace is the stack at this moment, so it shows the path into tracing,
        // unlike _ExceptionStack, which holds the throw path.
        _EnvironmentStack = Environment.StackTrace;
        return true;
      }
      catch (Exception ex)
      {
        _EnvironmentStack = ex.Message;
        RealTimeTrace(ex);
        return false;
      }
    }


    /// <summary>
    /// Each helper has its own catch, so one failing does not stop the others; this catch is only a
    /// last guard.
    /// </summary>
    private bool GetInfos()
    {
      try
      {
        GetEnvironmentStack();
        GetThreadID();
        GetCulture();
        GetUICulture();
        return true;
      }
      catch (Exception ex)
      {
        RealTimeTrace(ex);
        return false;
      }
    }

    private bool GetInfos(Exception ex0)
    {
      try
      {
        // Context is gathered before the null check, so with a null exception the thread and
        // culture fields are still filled and the ArgumentNullException message lands in the
        // errors.
        GetInfos();
        if (ex0 == null)
          throw new ArgumentNullException();
        // TargetSite is null for an exception that was never thrown; the resulting
        // NullReferenceException is caught below and none of these fields are set.
        _ClassName = ex0.TargetSite.ReflectedType.FullName;
        _MethodName = ex0.TargetSite.Name;
        _Message = ex0.Message;
        _ExceptionStack = ex0.StackTrace.ToString();
        _ExceptionType = ex0.GetType().ToString();
        if (!BuildParamInfoCollection(ex0)) return false;
        return true;
      }
      catch (Exception exex)
      {
        RealTimeTrace(exex, ex0);
        return false;
      }
    }

    /// <summary>
    /// Same as GetInfos(Exception), except that args are paired with parameters in
    /// BuildParamInfoCollection.
    /// </summary>
    private bool GetInfos(Exception ex0, params object[] args)
    {
      try
      {
        GetInfos();
        if (ex0 == null)
          throw new ArgumentNullException();
        _ClassName = ex0.TargetSite.ReflectedType.FullName;
        _MethodName = ex0.TargetSite.Name;
        _Message = ex0.Message;
        _ExceptionStack = ex0.StackTrace.ToString();
        _ExceptionType = ex0.GetType().ToString();

        if (!BuildParamInfoCollection(ex0, args)) return false;

        return true;
      }
      catch (Exception exex)
      {
        RealTimeTrace(exex, ex0);
        return false;
      }
    }

    private bool BuildParamInfoCollection(Exception ex0)
    {
      try
      {
        if (ex0 == null)
          throw new ArgumentNullException();
        // The list is created before the parameter check, so a method with no parameters yields an
        // empty list, not null.
        if (!InitParamInfoCollection()) return false;
        ParameterInfo[] pColl = ex0.TargetSite.GetParameters();
        if (pColl == null) return true;
        if (pColl.Length == 0) return true;
        foreach (ParameterInfo pInfo in pColl)
        {
          // Without an argument value, TraceParamInfo is built from the declared parameter alone.
          TraceParamInfo paramInfo = new TraceParamInfo(pInfo);
          ParamInfoCollection.Add(paramInfo);
        }
        return true;
      }
      catch (Exception exex)
      {
        RealTimeTrace(exex, ex0);
        return false;
      }
    }

    /// <summary>
    /// Pairs args with the throwing method's declared parameters by position. Parameters beyond the
    /// supplied args get no value, and args left after the last parameter are read as name, value
    /// pairs. For Foo(int a, string b) and args 1, x, user, u, id, 7: a gets 1, b gets x, and user
    /// with u and id with 7 become extended parameters. A method with no parameters returns before
    /// any pairing, so its args are not recorded.
    /// </summary>
    private bool BuildParamInfoCollection(Exception ex0, params object[] args)
    {
      try
      {
        if (ex0 == null)
          throw new ArgumentNullException();
        // Null args fails the whole build and leaves ParamInfoCollection null.
        if (args == null)
          throw new ArgumentNullException();
        if (!InitParamInfoCollection()) return false;

        ParameterInfo[] pColl = ex0.TargetSite.GetParameters();
        if (pColl == null) return true;
        if (pColl.Length == 0) return true;
        int argCounter = 0;
        foreach (ParameterInfo pInfo in pColl)
        {
          if (argCounter >= args.Length)
          {
            TraceParamInfo paramInfo = new TraceParamInfo(pInfo);
            ParamInfoCollection.Add(paramInfo);
            argCounter++;
          }
          else
          {
            TraceParamInfo paramInfo = new TraceParamInfo(pInfo, args[argCounter]);
            ParamInfoCollection.Add(paramInfo);
            argCounter++;
          }
        }

        // now support the ExtendedParam info
        if (argCounter >= args.Length) return true;
        // The bound stops two before the end so that args[i + 1] always exists, which means an odd
        // final arg is dropped. A null name skips only its own slot, so the next arg becomes the
        // name: for null, k, v the pair is k with v.
        for (int i = argCounter; i <= (args.Length - 1) - 1; i++)
        {
          if (args[i] != null)
          {
            string paramName = args[i].ToString();
            object obj = args[i + 1];
            i++;
            AddExtendedParamInfo(paramName, obj);
          }
        }

        return true;
      }
      catch (Exception exex)
      {
        RealTimeTrace(exex, ex0);
        return false;
      }
      
    }

    /// <summary>
    /// ExtendedParamInfoCollection is created with the first pair, so it stays null when no pairs
    /// are added.
    /// </summary>
    private bool AddExtendedParamInfo(string paramName, object value)
    {
      try
      {
        if (!InitExtendedParamInfoCollection()) return false;
        TraceParamInfo paramInfo = new TraceParamInfo(paramName, value);
        ExtendedParamInfoCollection.Add(paramInfo);
        return true;
      }
      catch (Exception ex)
      {
        RealTimeTrace(ex, paramName, value);
        return false;
      }
    }

    #endregion

  }
}
