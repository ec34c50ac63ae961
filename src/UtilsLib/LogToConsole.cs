/*
 * Prints each log line to the console; Flush and Close do nothing.
 */
namespace UtilsLib
{
	public class LogToConsole : LogInterface
	{
		public void Close()
		{
		}

		public void Flush()
		{
		}

		public void Write(LogType type, string text)
		{
			System.Console.WriteLine(text);
		}
	}
}
