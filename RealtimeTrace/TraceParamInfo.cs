/*
 * Captures one traced parameter or named value as strings: position, name, type, value text, a
 * dump and optional key/value details. A constructor fills the fields from a reflected parameter,
 * from a name and a value, or from both. GetObjectInfos then derives the value text, the runtime
 * type and the dump via TraceFactory.ToDump, and for FileSystemWatcher values it adds five watcher
 * properties as details. The string and position setters ignore empty or negative input, so fields
 * keep their defaults when data is missing. Errors are caught and recorded in HasErrors, LastError
 * and Errors rather than thrown.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace RealtimeTrace
{
	internal sealed class TraceParamInfo : Itraceable, ITraceParamInfo
	{
		private DataProviderType _RealTimeTraceProvider = DataProviderType.None;
		private DumpType _PreferredDumpType = DumpType.XML;
		private string _LastError = string.Empty;
		private string _Errors = string.Empty;
		private int _ErrorsMaxSize = 4096;
		/// <summary>
		/// -1 marks a value with no reflected parameter, such as one built from a name alone.
		/// </summary>
		private int _Position = -1;
		private string _Name = string.Empty;
		private string _ParameterType = string.Empty;
		/// <summary>
		/// Default text kept when no value is captured, for example when p is null or paramName is
		/// empty.
		/// </summary>
		private string _Value = "This object has not been passed to the RealtimeTrace framework";
		private string _Dump = string.Empty;

		bool _HasErrors = false;
		/// <summary>
		/// Created on first use by InitDetails and null until then.
		/// </summary>
		Dictionary<string, object> _Details = null;

		void InitializeRealTimeTrace()
		{
			this.RealTimeTraceProvider = DataProviderType.None;
			this.PreferredDumpType = DumpType.XML;
			this.ErrorsMaxSize = 4096;
		}

		/// <summary>
		/// Gets or sets the kind of provider used to dump realtime trace information
		/// </summary>
		public DataProviderType RealTimeTraceProvider
		{
			get
			{
				return _RealTimeTraceProvider;
			}
			set
			{
				_RealTimeTraceProvider = value;
			}
		}

		/// <summary>
		/// Gets or sets the preferred dump type, for instance in order to format trace information sent to a log file provider
		/// </summary>
		public DumpType PreferredDumpType
		{
			get
			{
				return _PreferredDumpType;
			}
			set
			{
				_PreferredDumpType = value;
			}
		}

		/// <summary>
		/// Replaces Errors rather than appending to it; empty input is ignored.
		/// </summary>
		string InternalError
		{
			set
			{
				try
				{
					if (string.IsNullOrEmpty(value))
					{
						return;
					}
					_LastError = value;
					_Errors = value;
					_HasErrors = true;
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// Gets a value indicating whether the last initialization or operation returned errors
		/// </summary>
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

		/// <summary>
		/// Gets or sets the last initialization or operation error message
		/// </summary>
		public string LastError
		{
			get
			{
				return _LastError;
			}
			set
			{
				if (value == null)
				{
					value = string.Empty;
				}
				_LastError = value;
			}
		}

		/// <summary>
		/// Gets or sets the last initialization or operation error messages
		/// </summary>
		public string Errors
		{
			get
			{
				return _Errors;
			}
			set
			{
				if (value == null)
				{
					value = string.Empty;
				}
				_Errors = value;
			}
		}

		void ClearErrors()
		{
			try
			{
				this._Errors = string.Empty;
				this._LastError = string.Empty;
				_HasErrors = false;
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Appends with CRLF. Once Errors exceeds _ErrorsMaxSize characters, it is reset to just
		/// the newest message.
		/// </summary>
		bool AddError(string errorMessage)
		{
			try
			{
				if (string.IsNullOrEmpty(errorMessage))
				{
					return true;
				}
				_HasErrors = true;
				_LastError = errorMessage;
				_Errors += errorMessage;
				_Errors += "\r\n";
				if (_Errors.Length > _ErrorsMaxSize)
				{
					_Errors = errorMessage;
				}
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		int ErrorsMaxSize
		{
			get
			{
				return _ErrorsMaxSize;
			}
			set
			{
				if (value > 0)
				{
					_ErrorsMaxSize = value;
				}
			}
		}

		void RealTimeTrace(string errorMessage)
		{
			try
			{
				if (string.IsNullOrEmpty(errorMessage))
				{
					return;
				}
				AddError(errorMessage);
			}
			catch (Exception ex0)
			{
				InternalError = ex0.Message;
			}
		}

		void RealTimeTrace(Exception ex)
		{
			try
			{
				if (ex == null)
				{
					return;
				}
				AddError(ex.Message);
			}
			catch (Exception ex0)
			{
				InternalError = ex0.Message;
			}
		}

		void RealTimeTrace(Exception ex, params object[] args)
		{
			try
			{
				if (ex == null)
				{
					return;
				}
				AddError(ex.Message);
			}
			catch (Exception ex0)
			{
				InternalError = ex0.Message;
			}
		}

		/// <summary>
		/// Copies position, name and declared type. A null p leaves every default in place,
		/// including the default Value text.
		/// </summary>
		internal TraceParamInfo(System.Reflection.ParameterInfo p)
		{
			try
			{
				ClearErrors();
				if (p == null)
				{
					return;
				}

				this.Position = p.Position;
				this.Name = p.Name;
				this.ParameterType = p.ParameterType.ToString();
			}
			catch (Exception ex0)
			{
				RealTimeTrace(ex0, p);
			}
		}

		/// <summary>
		/// Works like the reflection-only constructor and then captures the value. GetObjectInfos
		/// replaces the declared type with the value's runtime type, so a parameter declared
		/// System.Object that receives 5 ends up as System.Int32. A null value keeps the declared
		/// type and sets Value to "null".
		/// </summary>
		internal TraceParamInfo(System.Reflection.ParameterInfo p, object value)
		{
			try
			{
				ClearErrors();
				if (p == null)
				{
					return;
				}

				this.Position = p.Position;
				this.Name = p.Name;
				this.ParameterType = p.ParameterType.ToString();
				GetObjectInfos(value);
			}
			catch (Exception ex0)
			{
				RealTimeTrace(ex0, p, value);
			}
		}

		/// <summary>
		/// For values without reflection data: Position stays -1 and ParameterType comes only from
		/// the value. An empty name leaves the value uncaptured.
		/// </summary>
		internal TraceParamInfo(string paramName, object value)
		{
			try
			{
				ClearErrors();
				if (string.IsNullOrEmpty(paramName))
				{
					return;
				}

				this.Name = paramName;
				GetObjectInfos(value);
			}
			catch (Exception ex0)
			{
				RealTimeTrace(ex0, paramName, value);
			}
		}

		/// <summary>
		/// Gets the position of the parameter in the parameter list
		/// </summary>
		public int Position
		{
			get
			{
				return _Position;
			}
			set
			{
				// Negative positions are ignored, so -1 can only be the initial value.
				if (value < 0)
				{
					return;
				}
				_Position = value;
			}
		}

		/// <summary>
		/// Gets the name of the parameter
		/// </summary>
		public string Name
		{
			get
			{
				return _Name;
			}
			set
			{
				if (string.IsNullOrEmpty(value))
				{
					return;
				}
				_Name = value;
			}
		}

		/// <summary>
		/// Gets the type of the parameter
		/// </summary>
		public string ParameterType
		{
			get
			{
				return _ParameterType;
			}
			set
			{
				if (string.IsNullOrEmpty(value))
				{
					return;
				}
				_ParameterType = value;
			}
		}

		/// <summary>
		/// Gets the value of the parameter as a string that could be built for instance calling object.ToString() method
		/// </summary>
		public string Value
		{
			get
			{
				return _Value;
			}
			// Like the other string setters, empty input is ignored, so Value can be replaced but
			// never cleared.
			set
			{
				if (string.IsNullOrEmpty(value))
				{
					return;
				}
				_Value = value;
			}
		}

		/// <summary>
		/// Creates the details dictionary on demand and returns false only if creation throws.
		/// </summary>
		bool InitDetails()
		{
			try
			{
				if (_Details == null)
				{
					_Details = new Dictionary<string, object>();
				}
				return true;
			}
			catch (Exception ex0)
			{
				RealTimeTrace(ex0);
				return false;
			}
		}

		/// <summary>
		/// Empties and drops the dictionary, so the next InitDetails starts from a new one.
		/// </summary>
		bool ClearDetails()
		{
			try
			{
				if (_Details == null)
				{
					return true;
				}
				if (_Details.Count == 0)
				{
					_Details = null;
					return true;
				}
				_Details.Clear();
				_Details = null;
				return true;
			}
			catch (Exception ex0)
			{
				RealTimeTrace(ex0);
				return false;
			}
		}

		/// <summary>
		/// Gets details on the object identified by the parameter
		/// </summary>
		public Dictionary<string, object> Details
		{
			// Reading Details clears the error state and creates an empty dictionary when none
			// exists. Normal use therefore yields an empty collection rather than null, and
			// callers receive the live internal dictionary.
			get
			{
				try
				{
					ClearErrors();
					if (InitDetails())
					{
						return _Details;
					}
					return null;
				}
				catch (Exception ex0)
				{
					RealTimeTrace(ex0);
					return null;
				}
			}
		}

		/// <summary>
		/// Adds information to the object identified by the parameter
		/// </summary>
		/// <param name="detailKey">Key for the detail</param>
		/// <param name="value">Value of the detail object</param>
		/// <returns>True on success, false otherwise</returns>
		public bool AddDetails(string detailKey, object value)
		{
			// Dictionary.Add rejects a duplicate key with an ArgumentException, which is caught
			// and reported as false while the existing value is kept. The error state is cleared
			// on entry, so errors recorded earlier on this instance are reset.
			try
			{
				ClearErrors();
				if (string.IsNullOrEmpty(detailKey))
				{
					throw new ArgumentNullException();
				}
				if (InitDetails() == false)
				{
					throw new RealTimeTraceException("Cannot initialize internal collection");
				}
				_Details.Add(detailKey, value);
				return true;
			}
			catch (Exception ex0)
			{
				RealTimeTrace(ex0, detailKey, value);
				return false;
			}
		}

		/// <summary>
		/// Gets the dump as returned by the RealtimeTrace framework
		/// </summary>
		public string Dump
		{
			get
			{
				return _Dump;
			}
			set
			{
				if (string.IsNullOrEmpty(value))
				{
					return;
				}
				_Dump = value;
			}
		}

		/// <summary>
		/// Sets Value from ToString and overwrites ParameterType with the runtime type name before
		/// collecting the dump and details. A null value yields the text "null" and nothing else.
		/// </summary>
		bool GetObjectInfos(object value)
		{
			try
			{
				if (value == null)
				{
					this.Value = "null";
					return true;
				}
				this.Value = value.ToString();
				this.ParameterType = value.GetType().ToString();
				GetObjectDump(value);
				GetObjectDetails(value);
				return true;
			}
			catch (Exception ex0)
			{
				RealTimeTrace(ex0, value);
				return false;
			}
		}

		bool GetObjectDump(object value)
		{
			try
			{
				if (value == null)
				{
					this.Dump = "null";
					return true;
				}
				// Value types and strings are skipped, leaving Dump empty. If dumping throws, Dump
				// holds the exception message instead.
				if (value is ValueType)
				{
					return true;
				}
				if (value is String)
				{
					return true;
				}
				this.Dump = TraceFactory.ToDump(value);
				return true;
			}
			catch (Exception ex0)
			{
				this.Dump = ex0.Message;
				RealTimeTrace(ex0, value);
				return false;
			}
		}

		bool GetObjectDetails(object value)
		{
			try
			{
				if (value == null)
				{
					return true;
				}
				if (value is System.IO.FileSystemWatcher)
				{
					System.IO.FileSystemWatcher fileSystemWatcher = (System.IO.FileSystemWatcher)value;
					// The cast makes overload resolution pick the FileSystemWatcher overload
					// rather than this one again. Other types get no details.
					if (GetObjectDetails(fileSystemWatcher) == false)
					{
						return false;
					}
					return true;
				}
				return true;
			}
			catch (Exception ex0)
			{
				RealTimeTrace(ex0, value);
				return false;
			}
		}

		/// <summary>
		/// Adds Path, Filter, NotifyFilter, IncludeSubdirectories and InternalBufferSize in that
		/// order, stopping at the first failure. The enum, bool and int values are stored boxed
		/// rather than as text.
		/// </summary>
		bool GetObjectDetails(System.IO.FileSystemWatcher value)
		{
			try
			{
				if (value == null)
				{
					return true;
				}
				if (this.AddDetails("Path", value.Path) == false)
				{
					throw new RealTimeTraceException("Cannot add details on Path property");
				}
				if (this.AddDetails("Filter", value.Filter) == false)
				{
					throw new RealTimeTraceException("Cannot add details on Filter property");
				}
				if (this.AddDetails("NotifyFilter", value.NotifyFilter) == false)
				{
					throw new RealTimeTraceException("Cannot add details on NotifyFilter property");
				}
				if (this.AddDetails("IncludeSubdirectories", value.IncludeSubdirectories) == false)
				{
					throw new RealTimeTraceException("Cannot add details on IncludeSubdirectories property");
				}
				if (this.AddDetails("InternalBufferSize", value.InternalBufferSize) == false)
				{
					throw new RealTimeTraceException("Cannot add details on InternalBufferSize property");
				}
				return true;
			}
			catch (Exception ex0)
			{
				RealTimeTrace(ex0, value);
				return false;
			}
		}
	}
}
