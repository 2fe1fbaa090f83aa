/*
 * Formats trace records into a plain-text block and appends them to a log file that rolls over
 * once it passes a size limit. Insert(ITraceInfo) clears the error state, builds the block through
 * FormatMessage into FormattedMessage, and then hands it to Insert(string), which calls
 * BackupAndClearLogfile before appending. The log path is built once from the application folder,
 * the process or web page name and the base file name, and is then cached. Failures are caught
 * inside each method and recorded through RealTimeTrace into HasErrors, LastError and Errors. They
 * reach callers as a false return or an empty value rather than as exceptions.
 */
using System;
using System.IO;
using System.Web;
using System.Reflection;
using System.Threading;
using System.Diagnostics;

namespace RealtimeTrace
{
	/// <summary>
	/// Instances of this class are supposed to handle tracing on a rolling log file
	/// </summary>
	internal sealed class TraceLogFileProvider: Itraceable, ITraceDataProvider
	{
		private DataProviderType _RealTimeTraceProvider = DataProviderType.None;
		private DumpType _PreferredDumpType = DumpType.XML;
		private string _LastError = string.Empty;
		/// <summary>
		/// _Errors accumulates messages separated by CRLF up to _ErrorsMaxSize characters, while
		/// _LastError holds only the newest one.
		/// </summary>
		private string _Errors = string.Empty;
		private int _ErrorsMaxSize = 4096;
		/// <summary>
		/// Text built by FormatMessage(ITraceInfo) and read by Insert(ITraceInfo) right after; each
		/// format call overwrites it.
		/// </summary>
		private string _FormattedMessage = string.Empty;
		private bool _UseApplicationNameAsPrefix = true;
		/// <summary>
		/// These caches are filled lazily by their properties. An empty string means not yet
		/// computed, so a lookup that failed and returned empty is tried again on the next read.
		/// </summary>
		private string _ExeProcessName = string.Empty;
		private string _WebApplicationFolder = string.Empty;
		private string _WebPageName = string.Empty;
		private string _ApplicationFolder = string.Empty;
		/// <summary>
		/// Base file name only; the process or page prefix and the .webinfo suffix are added by
		/// LogFileName.
		/// </summary>
		private string _LogFileName = "RealTimeTrace.log";
		/// <summary>
		/// Cached full path. Once set it is never recomputed, so the first successful resolution
		/// fixes the file for the lifetime of the instance.
		/// </summary>
		private string _LogFilePath = string.Empty;
		/// <summary>
		/// Rollover threshold in kilobytes (4096 KB, that is 4 MB), checked by
		/// BackupAndClearLogfile before each write.
		/// </summary>
		private long _MaxSizeInKbytes = 4096;

		/// <summary>
		/// Dashed line that opens each record and, indented by a tab, delimits its sections.
		/// </summary>
		private const string LINE_SEPARATOR = "--------------------------------------------------------------------------------";

		private bool _HasErrors = false;

		/// <summary>
		/// Restores the provider kind, dump type and error size limit to the same values the field
		/// initializers use.
		/// </summary>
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
		/// Error sink used when recording an error itself throws. Unlike AddError it replaces
		/// Errors instead of appending to it, and it ignores null or empty values.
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

		/// <summary>
		/// Resets all error state. Insert(ITraceInfo) calls it first so the error properties
		/// describe only the latest insertion.
		/// </summary>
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
		/// The message becomes LastError and is appended to Errors with CRLF. Example: with a limit
		/// of 4096, Errors at 4090 characters and a 10-character message, the length reaches 4102,
		/// so Errors is reset to just that message without the line break. Null or empty messages
		/// are ignored and still return true.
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

		/// <summary>
		/// Zero or negative values are ignored, so the limit stays positive.
		/// </summary>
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

		/// <summary>
		/// Routes a plain message into AddError; empty messages are dropped.
		/// </summary>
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

		/// <summary>
		/// Records the exception's message; a null exception is ignored. If recording throws, the
		/// message of that failure goes through InternalError instead.
		/// </summary>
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

		/// <summary>
		/// Records ex.Message through AddError; a null exception is ignored.
		/// </summary>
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
		/// The setter maps null to empty, so readers never get null.
		/// </summary>
		string FormattedMessage
		{
			get
			{
				return _FormattedMessage;
			}
			set
			{
				if (value == null)
				{
					_FormattedMessage = string.Empty;
					return;
				}
				_FormattedMessage = value;
			}
		}

		/// <summary>
		/// Builds one text record in a fixed order: scalar header fields, declared parameters,
		/// additional parameters, exception stack, environment stack and class dump. Each section
		/// is framed by tab-indented separator lines. FormattedMessage is emptied first and
		/// assigned only at the end, so a null traceInfo or a failure part-way leaves it empty.
		/// </summary>
		bool FormatMessage(ITraceInfo traceInfo)
		{
			try
			{
				FormattedMessage = string.Empty;
				if (traceInfo == null)
				{
					return true;
				}
				System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
				string strValue;

				//string margins
				string m2 = "\t";

				// Header fields go one per line, with dotted labels padded to the same width.
				strValue = LINE_SEPARATOR;
				stringBuilder.AppendLine(strValue);
				strValue = string.Format("Date...........: {0}", traceInfo.Date.ToString());
				stringBuilder.AppendLine(strValue);
				strValue = string.Format("Rank...........: {0}", traceInfo.Count.ToString());
				stringBuilder.AppendLine(strValue);
				strValue = string.Format("Message........: {0}", traceInfo.Message);
				stringBuilder.AppendLine(strValue);
				strValue = string.Format("Class..........: {0}", traceInfo.ClassName);
				stringBuilder.AppendLine(strValue);
				strValue = string.Format("Method.........: {0}", traceInfo.MethodName);
				stringBuilder.AppendLine(strValue);
				strValue = string.Format("Thread.........: {0}", traceInfo.ThreadID);
				stringBuilder.AppendLine(strValue);
				strValue = string.Format("Culture........: {0}", traceInfo.Culture);
				stringBuilder.AppendLine(strValue);
				strValue = string.Format("UICulture......: {0}", traceInfo.UICulture);
				stringBuilder.AppendLine(strValue);
				strValue = string.Format("Exception type : {0}", traceInfo.ExceptionType);
				stringBuilder.AppendLine(strValue);
				strValue = string.Format("{0}{1}", m2, LINE_SEPARATOR);
				stringBuilder.AppendLine(strValue);
				strValue = string.Format("{0}{1}", m2, "Parameter(s) details at runtime :");
				stringBuilder.AppendLine(strValue);
				strValue = string.Format("{0}{1}", m2, LINE_SEPARATOR);
				stringBuilder.AppendLine(strValue);
				// Parameter lines are appended into the same builder by the list overload, and the
				// additional parameters below follow the same path.
				FormatMessage(traceInfo.ParamInfoCollection, stringBuilder);
				strValue = string.Format("{0}{1}", m2, LINE_SEPARATOR);
				stringBuilder.AppendLine(strValue);

				strValue = string.Format("{0}{1}", m2, LINE_SEPARATOR);
				stringBuilder.AppendLine(strValue);
				strValue = string.Format("{0}{1}", m2, "Additional parameter(s) details at runtime :");
				stringBuilder.AppendLine(strValue);
				strValue = string.Format("{0}{1}", m2, LINE_SEPARATOR);
				stringBuilder.AppendLine(strValue);
				FormatMessage(traceInfo.ExtendedParamInfoCollection, stringBuilder);
				strValue = string.Format("{0}{1}", m2, LINE_SEPARATOR);
				stringBuilder.AppendLine(strValue);
				strValue = string.Format("Exception Stack :");
				stringBuilder.AppendLine(strValue);
				strValue = string.Format("{0}{1}", m2, LINE_SEPARATOR);
				stringBuilder.AppendLine(strValue);
				strValue = string.Format("{0}", traceInfo.ExceptionStack);
				stringBuilder.AppendLine(strValue);
				strValue = string.Format("{0}{1}", m2, LINE_SEPARATOR);
				stringBuilder.AppendLine(strValue);
				strValue = string.Format("Environment Stack :");
				stringBuilder.AppendLine(strValue);
				strValue = string.Format("{0}{1}", m2, LINE_SEPARATOR);
				stringBuilder.AppendLine(strValue);
				strValue = string.Format("{0}", traceInfo.EnvironmentStack);
				stringBuilder.AppendLine(strValue);
				strValue = string.Format("{0}{1}", m2, LINE_SEPARATOR);
				stringBuilder.AppendLine(strValue);
				strValue = string.Format("Instance Class Dump :");
				stringBuilder.AppendLine(strValue);
				strValue = string.Format("{0}{1}", m2, LINE_SEPARATOR);
				stringBuilder.AppendLine(strValue);
				strValue = string.Format("{0}{1}", m2, traceInfo.ClassDump);
				stringBuilder.AppendLine(strValue);
				strValue = string.Format("{0}{1}", m2, LINE_SEPARATOR);
				stringBuilder.AppendLine(strValue);

				FormattedMessage = stringBuilder.ToString();

				return true;
			}
			catch (Exception ex0)
			{
				// The failure is recorded, and the false return makes Insert(ITraceInfo) raise
				// "Cannot format traceInfo".
				RealTimeTrace(ex0, traceInfo);
				return false;
			}
		}

		/// <summary>
		/// Appends one block per parameter: name and type, value, dump, then one line per Details
		/// entry, with null detail values printed as the text null. Numbering uses Position + 1, so
		/// position 0 prints as Param1 and a position of -1 prints as Param0.
		/// </summary>
		bool FormatMessage(System.Collections.Generic.List<ITraceParamInfo> paramInfoCollection, System.Text.StringBuilder stringBuilder)
		{
			try
			{
				// With no builder there is nothing to append to, and this counts as success.
				if (stringBuilder == null)
				{
					return true;
				}
				string strValue;

				//string margins
				string m1 = "\t";

				// A null list and an empty list both produce a single "no parameters" line.
				if (paramInfoCollection == null)
				{
					strValue = string.Format("{0}\t{1}", m1, "no parameters");
					stringBuilder.AppendLine(strValue);
					return true;
				}
				if (paramInfoCollection.Count == 0)
				{
					strValue = string.Format("{0}\t{1}", m1, "no parameters");
					stringBuilder.AppendLine(strValue);
					return true;
				}

				// indexp counts every entry, null ones included. So a separator precedes each
				// entry after the first even when a null entry prints nothing; for example, [a,
				// null, b] yields a, separator, separator, b.
				int indexp = -1;
				string strDetailValue;
				foreach (ITraceParamInfo paramInfo in paramInfoCollection)
				{
					indexp += 1;
					if (indexp > 0)
					{
						strValue = string.Format("{0}\t---------------------", m1);
						stringBuilder.AppendLine(strValue);
					}
					if (paramInfo != null)
					{
						strValue = string.Format("{0}\tParam{1} Name, Type : {2}, {3} ", m1, paramInfo.Position + 1, paramInfo.Name, paramInfo.ParameterType);
						stringBuilder.AppendLine(strValue);
						strValue = string.Format("{0}\tParam{1} Value..... : '{2}'", m1, paramInfo.Position + 1, paramInfo.Value);
						stringBuilder.AppendLine(strValue);
						strValue = string.Format("{0}\tParam{1} Dump...... : '{2}'", m1, paramInfo.Position + 1, paramInfo.Dump);
						stringBuilder.AppendLine(strValue);
						// A Details dictionary that is null or empty produces no detail lines.
						if (paramInfo.Details != null && paramInfo.Details.Count != 0)
						{
							foreach (string strDetail in paramInfo.Details.Keys)
							{
								strDetailValue = "null";
								if (paramInfo.Details[strDetail] != null)
								{
									strDetailValue = paramInfo.Details[strDetail].ToString();
								}
								strValue = string.Format("{0}\tParam{1} {2} : '{3}'", m1, paramInfo.Position + 1, strDetail, strDetailValue);
								stringBuilder.AppendLine(strValue);
							}
						}
					}
				}
				return true;
			}
			catch (Exception ex0)
			{
				RealTimeTrace(ex0, paramInfoCollection, stringBuilder);
				return false;
			}
		}

		/// <summary>
		/// Inserts a tracing message
		/// </summary>
		/// <param name="traceInfo">trace parameters</param>
		/// <returns>true on success, false otherwise</returns>
		public bool Insert(ITraceInfo traceInfo)
		{
			try
			{
				ClearErrors();
				if (traceInfo == null)
				{
					// Null input takes the catch path like any other failure, so the caller sees
					// only false and the recorded message.
					throw new ArgumentNullException();
				}
				if (FormatMessage(traceInfo) == false)
				{
					throw new RealTimeTraceException("Cannot format traceInfo");
				}
				// Insert(string) treats empty text as success, but for non-null input
				// FormatMessage always produces text, at least the separators.
				if (Insert(FormattedMessage) == false)
				{
					throw new RealTimeTraceException("Cannot insert into Data Store");
				}
				return true;
			}
			catch (Exception ex0)
			{
				RealTimeTrace(ex0, traceInfo);
				return false;
			}
		}

		/// <summary>
		/// For debugging purpose, you can explicitly specify in the output the application name as a prefix of the log file name
		/// </summary>
		public bool UseApplicationNameAsPrefix
		{
			get
			{
				return _UseApplicationNameAsPrefix;
			}
			set
			{
				_UseApplicationNameAsPrefix = value;
			}
		}

		/// <summary>
		/// Gets the caller's executable process name (default implementation : Process.ProcessName)
		/// </summary>
		string ExeProcessName
		{
			get
			{
				try
				{
					// The process name is read once and cached, and the Process object is disposed
					// right after reading.
					if (_ExeProcessName.Length > 0)
					{
						return _ExeProcessName;
					}

					//EXE or WWW
					Process process = Process.GetCurrentProcess();
					using (process)
					{
						_ExeProcessName = process.ProcessName;
					}

					return _ExeProcessName;
				}
				catch (Exception ex0)
				{
					RealTimeTrace(ex0);
					return string.Empty;
				}
			}
		}

		/// <summary>
		/// Gets the web application folder
		/// </summary>
		string WebApplicationFolder
		{
			get
			{
				try
				{
					if (_WebApplicationFolder.Length > 0)
					{
						return _WebApplicationFolder;
					}
					// This is the directory of the physical file behind the current request.
					// Without a current HTTP context this throws; the error is recorded and empty
					// is returned, so the next read tries again.
					string strFullPath = HttpContext.Current.Request.PhysicalPath;
					string strFolder = Path.GetDirectoryName(strFullPath);
					_WebApplicationFolder = strFolder;
					return _WebApplicationFolder;
				}
				catch (Exception ex0)
				{
					RealTimeTrace(ex0);
					return string.Empty;
				}
			}
		}

		/// <summary>
		/// Indicates whether caller is a WebApplication
		/// </summary>
		bool IsWebApplication
		{
			get
			{
				try
				{
					// Web hosting is detected by comparing the lower-cased process name against
					// three web server worker process prefixes.
					if (this.ExeProcessName.ToLower().StartsWith("aspnet_wp"))
					{
						return true;
					}
					if (this.ExeProcessName.ToLower().StartsWith("w3wp"))
					{
						return true;
					}
					if (this.ExeProcessName.ToLower().StartsWith("webdev.webserver"))
					{
						return true;
					}
					return false;
				}
				catch (Exception ex0)
				{
					RealTimeTrace(ex0);
					return false;
				}
			}
		}

		/// <summary>
		/// Gets the active Web Page name
		/// </summary>
		string WebPageName
		{
			get
			{
				try
				{
					if (_WebPageName.Length > 0)
					{
						return _WebPageName;
					}
					// The file name of the requested page, such as Default.aspx taken from its
					// physical path. Because it is cached, later requests keep the name of the
					// first page seen; on failure the cached value, possibly empty, is returned.
					string strFullPath = HttpContext.Current.Request.PhysicalPath;
					_WebPageName = Path.GetFileName(strFullPath);
					return _WebPageName;
				}
				catch (Exception ex0)
				{
					RealTimeTrace(ex0);
					return _WebPageName;
				}
			}

		}

		/// <summary>
		/// Gets the active application folder
		/// </summary>
		string ApplicationFolder
		{
			get
			{
				try
				{
					if (_ApplicationFolder.Length > 0)
					{
						return _ApplicationFolder;
					}
					// Web hosts use the request folder; other hosts use the folder of this
					// assembly.
					if (IsWebApplication)
					{
						_ApplicationFolder = WebApplicationFolder;
						return _ApplicationFolder;
					}
					_ApplicationFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
					// When the assembly path contains both "Application Data" and "Microsoft" and
					// starts with the local application data folder, the log goes to the user's
					// Personal folder instead.
					if (_ApplicationFolder.Contains("Application Data") && _ApplicationFolder.Contains("Microsoft"))
					{
						string strAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
						if (_ApplicationFolder.StartsWith(strAppData))
						{
							_ApplicationFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
						}
					}
					return _ApplicationFolder;
				}
				catch (Exception ex0)
				{
					RealTimeTrace(ex0);
					return string.Empty;
				}
			}
		}

		/// <summary>
		/// Gets the associated log file name
		/// </summary>
		string LogFileName
		{
			get
			{
				try
				{
					// Example: the base name RealTimeTrace.log in process MyApp gives
					// MyApp.RealTimeTrace.log. In a web host serving Default.aspx it gives
					// Default.aspx.RealTimeTrace.log.webinfo. With the prefix turned off, only the
					// base name and any suffix remain.
					string strName = _LogFileName;

					if (string.IsNullOrEmpty(strName))
					{
						strName = "RealTimeTrace.log";
					}

					if (IsWebApplication)
					{
						strName += ".webinfo";
					}

					if (this.UseApplicationNameAsPrefix == false)
					{
						return strName;
					}

					string strProcessName = this.ExeProcessName;
					if (this.IsWebApplication)
					{
						strProcessName = this.WebPageName;
					}
					strName = strProcessName + "." + strName;

					return strName;
				}
				catch (Exception ex0)
				{
					RealTimeTrace(ex0);
					// On failure the bare base name is returned, without prefix or suffix.
					return _LogFileName;
				}
			}

		}

		string LogFilePath
		{
			get
			{
				try
				{
					// Because the path is cached, changing UseApplicationNameAsPrefix after the
					// first resolution has no effect on this instance.
					if (_LogFilePath.Length > 0)
					{
						return _LogFilePath;
					}
					// Folder, separator and file name are joined without checking that the folder
					// exists.
					_LogFilePath = ApplicationFolder + Path.DirectorySeparatorChar + this.LogFileName;
					return _LogFilePath;
				}
				catch (Exception ex0)
				{
					RealTimeTrace(ex0);
					return string.Empty;
				}
			}
		}

		/// <summary>
		/// Non-positive values are ignored.
		/// </summary>
		long MaxSizeInKbytes
		{
			get
			{
				return _MaxSizeInKbytes;
			}

			set
			{
				if (value > 0)
				{
					_MaxSizeInKbytes = value;
				}
			}
		}

		/// <summary>
		/// Appends one record to the log. The size check and rollover run first, so the record
		/// lands in a fresh file when the limit was passed. An empty value counts as success
		/// without touching the file.
		/// </summary>
		bool Insert(string value)
		{
			try
			{

				if (string.IsNullOrEmpty(value))
				{
					return true;
				}

				// A rollover failure is recorded by BackupAndClearLogfile itself, and the write
				// proceeds regardless.
				BackupAndClearLogfile();

				//Write
				StreamWriter streamWriter = null;
				string strError;
				try
				{
					// The true argument opens the file in append mode and creates it when absent.
					// An open failure is rethrown with the path in the message.
					streamWriter = new StreamWriter(LogFilePath, true);
				}
				catch (Exception ex0)
				{
					strError = string.Format("Cannot Write to file : '{0}'", this.LogFilePath);
					throw new RealTimeTraceException(strError, ex0);
				}
				using (streamWriter)
				{
					try
					{
						streamWriter.WriteLine(value);
					}
					catch (Exception ex0)
					{
						throw ex0;
					}
					finally
					{
						// Flush and close run even when WriteLine throws, releasing the file
						// handle before the error is recorded.
						if (streamWriter != null)
						{
							streamWriter.Flush();
							streamWriter.Close();
							streamWriter.Dispose();
							streamWriter = null;
						}
					}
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
		/// Rolls the log over when it exceeds MaxSizeInKbytes. The file is copied to the log path
		/// plus ".0" (plus ".webinfo" in web hosts), overwriting the previous backup, and the
		/// original is then deleted so the next write starts a new file. Only one backup generation
		/// is kept.
		/// </summary>
		bool BackupAndClearLogfile()
		{
			try
			{

				//If file doesn't exist, then nothing to do
				if (!File.Exists(this.LogFilePath))
				{
					return true;
				}

				//We need information about the file
				FileInfo fileinfo = new FileInfo(this.LogFilePath);
				if (fileinfo == null)
				{
					return false;
				}

				//File size evaluation in Kbytes
				long lngSize = fileinfo.Length;
				// Size is truncated to whole kilobytes, and files up to 1024 bytes count as 0.
				// Example with the 4096 limit: 4,194,304 bytes is 4096 KB and is kept, while
				// 4,195,328 bytes is 4097 KB and triggers the rollover.
				long lngSizeInKbytes = 0;
				if (lngSize > 1024)
				{
					lngSizeInKbytes = lngSize / 1024;
				}
				if (lngSizeInKbytes <= this.MaxSizeInKbytes)
				{
					return true;
				}

				//Backup file
				string strBackupFile = this.LogFilePath + ".0";
				if (IsWebApplication)
				{
					strBackupFile += ".webinfo";
				}
				fileinfo.CopyTo(strBackupFile, true);

				//Wait in case of ... like too many open handles
				System.Threading.Thread.Sleep(3000);
				// The delete is preceded by a 3-second pause and followed by a 1-second pause, so
				// each rollover blocks the calling thread for about four seconds.
				fileinfo.Delete();
				System.Threading.Thread.Sleep(1000);

				return true;
			}
			catch (Exception ex0)
			{
				RealTimeTrace(ex0);
				return false;
			}
		}

	}

}
