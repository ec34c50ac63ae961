/*
 * Appends each log line to one text file and rotates it when it grows too large. At most once per
 * period, a file over MaxFileSize is moved to a .bak copy beside it. Any write failure is
 * swallowed and the line is lost.
 */
using System.IO;

namespace UtilsLib
{
	public class LogToFile : LogInterface
	{
		public LogToFile(string path = null)
		{
			if (path != null)
			{
				Name = path;
			}
			else
			{
				var combinepathexe = System.Diagnostics.Process.GetCurrentProcess()?.MainModule?.FileName;
				Name = System.IO.Path.Combine(Path.GetDirectoryName(combinepathexe ?? string.Empty) ?? string.Empty, "Log.txt");
			}
		}

		/// <summary>
		/// Size in bytes, read through the int overload, so a value above int.MaxValue fails to
		/// parse and gives the default.
		/// </summary>
		public long MaxFileSize = Config.Setting("Log.File.MaxSize", 100000000);
		public int MaxFileSize_Period = 1000 * Config.Setting("Log.File.MaxSize.Period", 3600);

		public string Name;
		public long LastTest = 0;
		public bool LockWrite = false;

		public void Close()
		{
		}

		public void Flush()
		{
		}

		public void Write(LogType type, string text)
		{
			lock (this)
			{
				// With exception capture on, an exception thrown inside this method logs a
				// first-chance entry on the same thread. lock(this) lets that call in, and
				// LockWrite drops its line instead of recursing.
				if (!LockWrite)
				{
					try
					{
						LockWrite = true;
						// Period bucket: with the default 3,600,000 ms, tick 7,300,000 gives 2, so
						// the size is checked once per hour.
						var cur_test = Environment.TickCount / MaxFileSize_Period;
						if (cur_test != LastTest)
						{
							LastTest = cur_test;
							//Название файла измениться не может, иначе исключение при попытке двойного
							//использования при перемещении
							if (System.IO.File.Exists(Name) && new FileInfo(Name).Length > MaxFileSize)
							{
								// Log.txt becomes Log.bak; an old .bak is deleted first, and if
								// the move fails the log itself is deleted.
								var new_file = Path.Combine(Path.GetDirectoryName(Name) ?? "", Path.GetFileNameWithoutExtension(Name)) + ".bak";
								try
								{
									if (System.IO.File.Exists(new_file)) System.IO.File.Delete(new_file);
									System.IO.File.Move(Name, new_file);
								}
								catch
								{
									try { System.IO.File.Delete(Name); }
									catch { }
								}
							}
						}
						System.IO.File.AppendAllText(Name, text + "\r\n");
					}
					catch (Exception)
					{
					}
					finally
					{
						LockWrite = false;
					}
				}
			}
		}
	}
}
