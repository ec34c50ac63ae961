/*
 * Forwards log lines to System.Diagnostics.Trace, ignoring their type; Flush and Close pass
 * through.
 */
namespace UtilsLib
{
	public class LogToTrace : LogInterface
	{
		public void Close()
		{
			System.Diagnostics.Trace.Close();
		}

		public void Flush()
		{
			System.Diagnostics.Trace.Flush();
		}

		public void Write(LogType type, string text)
		{
			System.Diagnostics.Trace.WriteLine(text);
		}
	}
}
