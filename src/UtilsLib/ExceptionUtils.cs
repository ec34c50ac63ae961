/*
 * Routes process-wide exception events into Log: every first-chance exception once started, and
 * unhandled ones only when Log.Unhandled is exactly "normal".
 */
using System.Runtime.ExceptionServices;

namespace UtilsLib
{
	public static class ExceptionUtils
	{
		public static void Exceptions_StartLog()
		{
			AppDomain.CurrentDomain.FirstChanceException += FirstChanceHandler;
			// Log.Write(Exception) emits only when the Exception bit is in a mode, so without this
			// line the handler would write nothing.
			Log.LogMode |= LogType.Exception;
		}

		/// <summary>
		/// Runs for every thrown exception, including ones that are caught later.
		/// </summary>
		static void FirstChanceHandler(object source, FirstChanceExceptionEventArgs e)
		{
			Log.Write(e.Exception);
		}

		public static void Unhandled_StartLog()
		{
			if (Config.Setting("Log.Unhandled", string.Empty) == "normal")
			{
				AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
			}
		}

		/// <remarks>
		/// https://learn.microsoft.com/ru-ru/dotnet/api/system.appdomain.unhandledexception?view=net-7.0
		/// </remarks>
		static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			if (e.ExceptionObject is Exception ex) Log.Write(ex);
		}
	}
}
