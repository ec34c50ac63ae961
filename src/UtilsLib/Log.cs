/*
 * Central logger. Each message is timestamped, tagged by type and sent to two provider lists, each
 * gated by its own LogType mask, all under one lock with a bounded wait. The static constructor
 * picks the normal provider from Log.To, sets the mask and can turn on exception capture. A rate
 * limiter drops floods. Exceptions are flattened into their message chain plus a stack trace.
 */
using System.Diagnostics;
using System.IO;

namespace UtilsLib
{
	public static class Log
	{
		static readonly object Lock = new();

		/// <summary>
		/// Masks are bit sets: a message reaches a list when its type shares any bit with that
		/// list's mode.
		/// </summary>
		public static LogType LogMode = LogType.Level_None;
		public static List<LogInterface> LogProvider = new();

		public static LogType SpecialLogMode = LogType.Level_None;
		public static List<LogInterface> SpecialLogProvider = new();

		public static bool LogShortStackTrace = true;

		static Log()
		{
			try
			{
				overCount = 0;
				overStop = new Stopwatch();
				overStop.Start();

				// Any other value, including a missing key, sends output to trace. A relative
				// Log.File resolves against the current directory.
				switch (Config.Setting("Log.To", "trace"))
				{
					case "file":
					{
						var file_name = Path.Combine(GlobalString.ExeDir, "Log.txt");
						file_name = Path.GetFullPath(Config.Setting("Log.File", file_name));
						LogProvider.Add(new LogToFile(file_name));
						break;
					}
					case "console":
					{
						LogProvider.Add(new LogToConsole());
						break;
					}
					case "nolog":
					{
						break;
					}
					default:
					{
						LogProvider.Add(new LogToTrace());
						break;
					}
				}
				LogMode = LogType.Level_Normal;

				if (Config.Setting("Log.Exceptions", false))
				{
					ExceptionUtils.Exceptions_StartLog();
				}

				// Matched ignoring case. A value that parses replaces the whole mask, including
				// any Exception bit that Exceptions_StartLog just added.
				Config.Setting("Log.Mode", true, ref LogMode);
			}
			catch (Exception ex)
			{
				Trace.Write(ex);
				throw;
			}
		}

		/// <summary>
		/// The first match in this order wins, so a type with both the Fatal and Error bits gets
		/// "F:".
		/// </summary>
		static string type_text(LogType type) => (type & (LogType.Assert)) != 0 ? "AS:"
			: (type & (LogType.Fatal)) != 0 ? "F:"
			: (type & (LogType.Exception)) != 0 ? "EX:"
			: (type & (LogType.CommunicationError)) != 0 ? "E:"
			: (type & (LogType.CommunicationSend)) != 0 ? "S:"
			: (type & (LogType.CommunicationReceive)) != 0 ? "R:"
			: (type & (LogType.Error)) != 0 ? "ER:"
			: (type & (LogType.File)) != 0 ? "FL:"
			: "";

		/// <summary>
		/// Format arguments are applied only when some are given, so braces in text with no
		/// arguments stay literal.
		/// </summary>
		static string log_text(LogType type, string text, params object[] par)
		{
			if (par.Length != 0) text = string.Format(text, par);
			var str = DateTime.Now.ToString("yy-MM-dd HH:mm:ss.fff ");
			str += type_text(type);
			str += text;
			return str;
		}

		static string log_text(LogType type, string text)
		{
			var str = DateTime.Now.ToString("yy-MM-dd HH:mm:ss.fff ");
			str += type_text(type);
			str += text;
			return str;
		}

		[Conditional("DEBUG")]
		public static void DebugWrite(LogType type, string text, params object[] par)
		{
			Write(type, text, par);
		}

		[Conditional("DEBUG")]
		public static void DebugWrite(LogType type, string text)
		{
			Write(type, text);
		}

		public static bool IsLogging(LogType type)
		{
			bool blres = false;
			if ((type & LogMode) != 0 && LogProvider != null)
				blres = true;
			else if ((type & SpecialLogMode) != 0 && SpecialLogProvider != null)
				blres = true;
			return blres;
		}

		/// <summary>
		/// Counts every call. Within one OVER_PERIOD window, the OVER_COUNT-th call writes a single
		/// warning, and that call and all later ones are dropped. The window does not slide: the
		/// count resets only on the first call after the stopwatch passes the period, and that call
		/// is written.
		/// </summary>
		static bool isCountOver()
		{
			bool isOver = false;
			++overCount;
			if (overStop?.ElapsedMilliseconds > OVER_PERIOD)
			{
				overStop.Restart();
				overCount = 0;
			}
			else if (overCount >= OVER_COUNT)
			{
				// The bool overload skips the limiter. Monitor is re-entrant, so this nested call
				// gets the lock the caller already holds.
				if (overCount == OVER_COUNT) Write(LogType.Error, "TOO MANY LOG MESSAGES.", true);
				isOver = true;
			}
			return isOver;
		}

		public static void Write(LogType type, string text, params object[] par)
		{
			// If the lock is not taken within LOCK_TIMEOUT ms the message is lost. Any failure
			// here, such as a bad format string, is swallowed.
			if (Monitor.TryEnter(Lock, LOCK_TIMEOUT))
			{
				try
				{
					if (!isCountOver())
					{
						string mes = null;
						if ((type & LogMode) != 0 && LogProvider != null)
						{
							mes = log_text(type, text, par);
							foreach (var lp in LogProvider)
								lp.Write(type, mes);
						}
						if ((type & SpecialLogMode) != 0 && SpecialLogProvider != null)
						{
							if (mes == null)
							{
								mes = log_text(type, text, par);
							}
							foreach (var lp in SpecialLogProvider)
								lp.Write(type, mes);
						}
					}
				}
				catch { }
				finally
				{
					Monitor.Exit(Lock);
				}
			}
		}

		/// <summary>
		/// Unlike the params overload, an exception from a provider propagates to the caller.
		/// </summary>
		public static void Write(LogType type, string text, bool ignoreCountOver)
		{
			if (Monitor.TryEnter(Lock, LOCK_TIMEOUT))
			{
				try
				{
					if (ignoreCountOver || !isCountOver())
					{
						string mes = null;
						if ((type & LogMode) != 0 && LogProvider != null)
						{
							mes = log_text(type, text);
							foreach (var lp in LogProvider)
								lp.Write(type, mes);
						}
						if ((type & SpecialLogMode) != 0 && SpecialLogProvider != null)
						{
							if (mes == null)
							{
								mes = log_text(type, text);
							}
							foreach (var lp in SpecialLogProvider)
								lp.Write(type, mes);
						}
					}
				}
				finally
				{
					Monitor.Exit(Lock);
				}
			}
		}

		public static void Write(LogType type, string text)
		{
			Write(type, text, false);
		}

		public static void Flush()
		{
			if (Monitor.TryEnter(Lock, LOCK_TIMEOUT))
			{
				try
				{
					foreach (var lp in LogProvider)
						lp.Flush();
					foreach (var lp in SpecialLogProvider)
						lp.Flush();
				}
				finally
				{
					Monitor.Exit(Lock);
				}
			}
		}

		public static void Close()
		{
			if (Monitor.TryEnter(Lock, LOCK_TIMEOUT))
			{
				try
				{
					foreach (var lp in LogProvider)
						lp.Close();
					foreach (var lp in SpecialLogProvider)
						lp.Close();
				}
				finally
				{
					Monitor.Exit(Lock);
				}
			}
		}

		[Conditional("DEBUG")]
		public static void DebugWrite(Exception ex)
		{
			Write(ex);
		}

		public static void Write(Exception ex)
		{
			Write(string.Empty, ex);
		}

		public static void Write(string info_text, Exception ex)
		{
			try
			{
				if (((((uint)LogMode) | ((uint)SpecialLogMode)) & (uint)LogType.Exception) != 0)
				{
					var buf = new System.Text.StringBuilder(info_text);
					for (var e = ex; e != null; e = e.InnerException) buf.Append(e.Message).Append("\r\n");
					// Joins the current call stack, which includes the logging frames, with the
					// exception's own trace.
					var st = Environment.StackTrace + "\r\n" + ex.StackTrace;
					int st_pos = 0;
					int d_count = 0;
					// Keeps only the lines ending in a digit, typically frames that end with a
					// source line number; the text after the last line break is appended below.
					if (LogShortStackTrace)
					{
						for (; ; )
						{
							var num = st.IndexOf("\r\n", st_pos);
							if (num < 0) break;
							if (char.IsDigit(st[num - 1])) buf.Append(st, st_pos, num + 2 - st_pos);
							st_pos = num + 2;
						}
					}
					if (d_count == 0)
					{
						buf.Append(st.Substring(st_pos, st.Length - st_pos));
					}
					Write(LogType.Exception, buf.ToString());
				}
			}
			catch { }
		}

		[Conditional("DEBUG")]
		public static void DebugWriteIf(bool condition, LogType type, string message, params object[] par)
		{
			if (condition) Write(type, message, par);
		}

		[Conditional("DEBUG")]
		public static void DebugWriteIf(bool condition, LogType type, string message)
		{
			if (condition) Write(type, message);
		}

		public static void IfWrite(bool condition, LogType type, string message, params object[] par)
		{
			if (condition) Write(type, message, par);
		}
		public static void IfWrite(bool condition, LogType type, string message)
		{
			if (condition) Write(type, message);
		}

		[Conditional("DEBUG")]
		public static void DebugAssert(bool condition, string message)
		{
			// Fires Debug.Assert only when the Assert bit is set in either mode.
			if (!condition && (((((uint)LogMode) | ((uint)SpecialLogMode)) & (uint)LogType.Assert) != 0)) Debug.Assert(condition, message);
		}

		[Conditional("DEBUG")]
		public static void Assert(bool condition, string message)
		{
			if (!condition && (((((uint)LogMode) | ((uint)SpecialLogMode)) & (uint)LogType.Assert) != 0))
			{
				Write(LogType.Fatal, message);
				Trace.Assert(condition, message);
			}
		}

		public static void DebugAssert(Exception ex)
		{
			if (ex != null && (((((uint)LogMode) | ((uint)SpecialLogMode)) & (uint)LogType.Assert) == (uint)LogType.Assert))
			{
				Write(ex);
				Trace.Assert(false, ex.Message);
			}
		}

		public static void Assert(Exception ex)
		{
			if (ex != null && (((((uint)LogMode) | ((uint)SpecialLogMode)) & (uint)LogType.Assert) == (uint)LogType.Assert))
			{
				Write(ex);
				Trace.Assert(false, ex.Message);
			}
		}

		public static Stopwatch overStop;
		public static int overCount;

		const int OVER_PERIOD = 10000; //мсек
		const int OVER_COUNT = 1000;
		const int LOCK_TIMEOUT = 1000;
	}
}
