/*
 * Stand-in for the PRM9 firmware update server, which QUANETIX reaches at the address in its
 * appSettings value "UpdateServer" (src/QUANETIX/App.config, default
 * https://update.vendor.example/s-prm9-io/). It answers the two calls the program makes:
 *   download.php?sn=..&abilities=..   the newest .zip package in the folder (404 when there is none),
 *                                     its file name in Content-Disposition;
 *   notify.php?name=..&sn=..&result=.. the update outcome, logged to the console.
 * Start it with the listener prefix and the package folder:
 *   dotnet run --project stubs/UpdateServer -- http://127.0.0.1:8085/s-prm9-io/ <folder>
 * and point the program at it with
 *   <add key="UpdateServer" value="http://127.0.0.1:8085/s-prm9-io/"/>
 * in QUANETIX's App.config (QUANETIX.dll.config beside the built program).
 */
using System.Net;
using System.Text;

namespace Stubs
{
	/// <summary>
	/// The server itself; Main only starts it. Start listens on the prefix, Dispose stops it.
	/// </summary>
	public class UpdateServer : IDisposable
	{
		private readonly HttpListener listener = new HttpListener();
		private readonly string folder;
		private readonly Action<string> log;

		public UpdateServer(string prefix, string folder, Action<string>? log = null)
		{
			if (!prefix.EndsWith("/")) prefix += "/";
			listener.Prefixes.Add(prefix);
			this.folder = folder;
			this.log = log ?? Console.WriteLine;
		}

		public void Start()
		{
			listener.Start();
			_ = Task.Run(Serve);
		}

		public void Dispose()
		{
			listener.Close();
		}

		private async Task Serve()
		{
			while (listener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					context = await listener.GetContextAsync();
				}
				catch (Exception)
				{
					break;
				}
				try
				{
					Handle(context);
				}
				catch (Exception ex)
				{
					log("error: " + ex.Message);
					context.Response.StatusCode = 500;
					context.Response.Close();
				}
			}
		}

		private void Handle(HttpListenerContext context)
		{
			var request = context.Request;
			var response = context.Response;
			string page = request.Url?.Segments.LastOrDefault() ?? "";
			var query = request.QueryString;

			if (page == "download.php")
			{
				var dir = new DirectoryInfo(folder);
				var package = !dir.Exists ? null : dir.EnumerateFiles("*.zip")
					.OrderByDescending(f => f.LastWriteTimeUtc)
					.FirstOrDefault();
				log($"download.php sn={query["sn"]} abilities={query["abilities"]} -> {package?.Name ?? "404"}");
				if (package == null)
				{
					response.StatusCode = 404;
					response.Close();
					return;
				}
				byte[] data = File.ReadAllBytes(package.FullName);
				response.ContentType = "application/zip";
				response.AddHeader("Content-Disposition", $"attachment; filename=\"{package.Name}\"");
				response.Close(data, false);
			}
			else if (page == "notify.php")
			{
				log($"notify.php name={query["name"]} sn={query["sn"]} result={query["result"]}");
				response.ContentType = "text/plain";
				response.Close(Encoding.UTF8.GetBytes("OK"), false);
			}
			else
			{
				log($"{request.HttpMethod} {request.Url?.PathAndQuery} -> 404");
				response.StatusCode = 404;
				response.Close();
			}
		}
	}

	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.WriteLine("usage: UpdateServer <prefix, e.g. http://127.0.0.1:8085/s-prm9-io/> <package folder>");
				return 1;
			}
			using var server = new UpdateServer(args[0], args[1]);
			server.Start();
			Console.WriteLine($"Update server stand-in on {args[0]}, packages from {Path.GetFullPath(args[1])}; Ctrl+C stops it.");

			var stop = new ManualResetEventSlim();
			Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
			stop.Wait();
			return 0;
		}
	}
}
