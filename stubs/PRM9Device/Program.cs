/*
 * Stands in for the PRM9 device: runs PRM9Device.Device on a serial port until Ctrl+C.
 *   dotnet run --project stubs/PRM9Device -- <port> [options]
 * On Linux the port is one end of a socat pty pair (socat pty,raw,echo=0,link=A pty,raw,echo=0,link=B),
 * the program opening the other; on Windows one end of a virtual null-modem pair.
 */
using System.Globalization;

namespace PRM9Device
{
	static class Program
	{
		const string USAGE =
			"usage: PRM9Device <port> [options]\n" +
			"  --serial TEXT            serial number (at most 15 characters)\n" +
			"  --version V              I/O board version, 1.80.0.0 or 0x01500000\n" +
			"  --control-version V      control board version, same forms\n" +
			"  --password TEXT          password for Service level (default \"service\")\n" +
			"  --config FILE            page 0 (configuration) bytes to start with\n" +
			"  --log FILE               event-log area bytes (default: erased flash of 4 blocks)\n" +
			"  --quiet                  no line per request";

		static async Task<int> Main(string[] args)
		{
			if (args.Length < 1 || args[0].StartsWith("-"))
			{
				Console.Error.WriteLine(USAGE);
				return 2;
			}

			var options = new DeviceOptions { Log = Console.Out };
			try
			{
				for (int i = 1; i < args.Length; i++)
				{
					switch (args[i])
					{
						case "--serial": options.SerialNumber = args[++i]; break;
						case "--version": options.Version = parseVersion(args[++i]); break;
						case "--control-version": options.ControlVersion = parseVersion(args[++i]); break;
						case "--password": options.Password = args[++i]; break;
						case "--config": options.Config = File.ReadAllBytes(args[++i]); break;
						case "--log": options.LogImage = File.ReadAllBytes(args[++i]); break;
						case "--quiet": options.Log = null; break;
						default: throw new ArgumentException($"unknown option {args[i]}");
					}
				}
			}
			catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException || e is IOException)
			{
				Console.Error.WriteLine(e is IndexOutOfRangeException ? "missing option value" : e.Message);
				Console.Error.WriteLine(USAGE);
				return 2;
			}

			using var cancel = new CancellationTokenSource();
			Console.CancelKeyPress += (s, e) =>
			{
				e.Cancel = true;
				cancel.Cancel();
			};
			Console.WriteLine($"PRM9 device stand-in on {args[0]}, Ctrl+C to stop");
			await new Device(args[0], options).Run(cancel.Token);
			return 0;
		}

		/// <summary>
		/// "1.80.0.0" packs one component a byte; "0x…" is the packed number itself.
		/// </summary>
		static uint parseVersion(string text)
		{
			if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
				return uint.Parse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
			var parts = text.Split('.');
			if (parts.Length != 4)
				throw new FormatException($"version {text}: four components expected");
			uint value = 0;
			foreach (var part in parts)
				value = (value << 8) | byte.Parse(part, CultureInfo.InvariantCulture);
			return value;
		}
	}
}
