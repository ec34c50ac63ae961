/*
 * Stands in for the PRM9 device (the I/O board of the proportional-valve controller) on a serial
 * port, so the program and its tests can talk to something without the hardware. It reads A3
 * frames and answers A4 frames with the frame code of AppLib's A3A4Protocol, and shapes each reply
 * exactly as the parsing classes in src/PRM9_mobile/Objects read it (reply command = request | 0x80;
 * replies parsed by PRM9AuthCommand classes start with an auth status byte, 0 = authorized).
 * It answers INFO, AUTH, IO_REPORT, CFG_READ, CFG_WRITE and SERVICE; other commands get no answer.
 * Everything it holds (pages, login, generator) lives in memory for as long as the object.
 */
using System.IO.Ports;
using AppLib.Lib.Protocol.Sea;
using UtilsLib;

namespace PRM9Device
{
	public class DeviceOptions
	{
		/// <summary>
		/// At most 15 characters go into the 16-byte field.
		/// </summary>
		public string SerialNumber = "PRM9-000001";

		/// <summary>
		/// Versions are packed one component a byte: 0x01500000 is 1.80.0.0.
		/// </summary>
		public uint Version = 0x01500000;
		public uint ControlVersion = 0x01500000;
		public byte HwVariant = 0;

		/// <summary>
		/// The password that logs in at Service level.
		/// </summary>
		public string Password = "service";

		/// <summary>
		/// Page 0 at start and after the default-configuration command; null gives
		/// DefaultConfig.Build().
		/// </summary>
		public byte[] Config;

		public int BaudRate = 115200;

		/// <summary>
		/// Gets one line a request when set.
		/// </summary>
		public TextWriter Log;
	}

	public class Device : IDisposable
	{
		public const uint IO_NUMBER = 0x0055AE97;
		public const uint CONTROL_NUMBER = 0x0055AE89;
		public const byte PROTOCOL_VERSION = 1;

		const byte CMD_INFO = 0x03;
		const byte CMD_AUTH = 0x11;
		const byte CMD_IO_REPORT = 0x13;
		const byte CMD_CFG_READ = 0x20;
		const byte CMD_CFG_WRITE = 0x21;
		const byte CMD_SERVICE = 0x30;

		/// <summary>
		/// Login levels as CmdAuthResp.CmdAuthResult numbers them.
		/// </summary>
		const byte LEVEL_NONE = 0x00;
		const byte LEVEL_USER = 0x11;
		const byte LEVEL_SERVICE = 0x13;
		const byte LEVEL_REFUSED = 0x80;
		public const string USER_LOGIN = "~~user~~";

		const byte AUTH_OK = 0;
		const byte AUTH_BAD_TOKEN = 1;

		const byte PAGE_CONFIG = 0x00;
		const byte PAGE_CALIB = 0x80;
		const byte PAGE_SERVICE_CALIB = 0x81;

		const byte MODE_RESET = 0x4C;
		const byte MODE_DEFAULT_CONFIG = 0xCC;
		const byte MODE_GENERATOR_FIRST = 209;
		const byte MODE_GENERATOR_LAST = 213;
		const byte MODE_GENERATOR_OFF = 210;

		/// <summary>
		/// The set-point floats of an I/O report, AinSetp .. OffSetp.
		/// </summary>
		const int SETPOINT_COUNT = 7;

		readonly string portName;
		readonly DeviceOptions options;
		readonly byte[] defaultConfig;
		readonly Dictionary<byte, byte[]> pages = new Dictionary<byte, byte[]>();
		readonly Random random = new Random();

		uint authToken;
		byte loginLevel = LEVEL_NONE;

		byte generatorMode = MODE_GENERATOR_OFF;
		ushort generatorData;
		ushort generatorOffset;
		float generatorT1;
		float generatorT2;
		byte generatorInput;

		SerialPort startedPort;
		CancellationTokenSource startedCancel;
		Task startedTask;

		public Device(string portName, DeviceOptions options = null)
		{
			this.portName = portName;
			this.options = options ?? new DeviceOptions();
			defaultConfig = this.options.Config ?? DefaultConfig.Build();
			pages[PAGE_CONFIG] = (byte[])defaultConfig.Clone();
			pages[PAGE_CALIB] = Array.Empty<byte>();
			pages[PAGE_SERVICE_CALIB] = Array.Empty<byte>();
		}

		/// <summary>
		/// Opens the port and answers in the background until Stop or Dispose.
		/// </summary>
		public void Start()
		{
			startedPort = open();
			startedCancel = new CancellationTokenSource();
			var token = startedCancel.Token;
			startedTask = Task.Run(() => serve(startedPort, token));
		}

		public void Stop()
		{
			if (startedTask == null)
				return;
			startedCancel.Cancel();
			try
			{
				startedTask.Wait();
			}
			catch (AggregateException e) when (e.InnerException is OperationCanceledException)
			{
			}
			startedPort.Close();
			startedCancel.Dispose();
			startedTask = null;
		}

		public void Dispose()
		{
			Stop();
		}

		/// <summary>
		/// Opens the port and answers until token is cancelled.
		/// </summary>
		public async Task Run(CancellationToken token)
		{
			using var port = open();
			try
			{
				await serve(port, token);
			}
			catch (OperationCanceledException)
			{
			}
		}

		SerialPort open()
		{
			var port = new SerialPort(portName, options.BaudRate);
			port.Open();
			// Requests left in the line by an earlier run are not this run's to answer.
			port.DiscardInBuffer();
			return port;
		}

		/// <summary>
		/// Polls BytesToRead like the master does, so cancellation works on Windows too.
		/// </summary>
		async Task serve(SerialPort port, CancellationToken token)
		{
			var input = new List<byte>();
			while (true)
			{
				token.ThrowIfCancellationRequested();
				int count = port.BytesToRead;
				if (count > 0)
				{
					var chunk = new byte[count];
					int read = port.Read(chunk, 0, count);
					input.AddRange(chunk.AsSpan(0, read));
				}

				byte[] frame;
				while ((frame = A3A4Protocol.TakeFrame(input, A3A4Protocol.MASTER_START)) != null)
				{
					var reply = answer(frame);
					if (reply != null)
					{
						var packet = A3A4Protocol.BuildFrame(A3A4Protocol.SLAVE_START, reply);
						port.Write(packet, 0, packet.Length);
					}
				}
				await Task.Delay(2, token);
			}
		}

		/// <summary>
		/// Takes one whole request frame and returns the reply's command and data (to be framed),
		/// or null when the command gets no answer.
		/// </summary>
		byte[] answer(byte[] frame)
		{
			var request = new ByteBuffer(frame, true);
			request.SetSize(request.Count - 2);
			request.ReadIndex = 3;
			byte cmd = request.Read_Byte();
			var reply = new ByteBuffer(64);
			reply.Write((byte)(cmd | 0x80));

			switch (cmd)
			{
				case CMD_INFO:
					info(reply);
					break;
				case CMD_AUTH:
					auth(request, reply);
					break;
				case CMD_IO_REPORT:
					ioReport(request, reply);
					break;
				case CMD_CFG_READ:
					cfgRead(request, reply);
					break;
				case CMD_CFG_WRITE:
					cfgWrite(request, reply);
					break;
				case CMD_SERVICE:
					service(request, reply);
					break;
				default:
					log($"0x{cmd:X2} not answered");
					return null;
			}
			return reply.ToArray();
		}

		/// <summary>
		/// The request's protocol byte, product number, version and variant describe the PC and
		/// change nothing here.
		/// </summary>
		void info(ByteBuffer reply)
		{
			log("INFO");
			reply.Write(PROTOCOL_VERSION);
			reply.Write_BE(IO_NUMBER);
			reply.Write_BE(options.Version);
			reply.Write(options.HwVariant);
			reply.Write_ZeroString(options.SerialNumber, 16);
			reply.Write(new byte[16]); // abilities
			reply.Write_BE(CONTROL_NUMBER);
			reply.Write_BE(options.ControlVersion);
			reply.Write(loginLevel);
		}

		/// <summary>
		/// Request: kind byte, 16-byte password field, 20-byte date. Reply (no auth status byte,
		/// CmdAuthResp is a plain PRM9Command): level, token. Each login gets a new token; a refused
		/// one ends the session.
		/// </summary>
		void auth(ByteBuffer request, ByteBuffer reply)
		{
			request.Read_Byte();
			string password = request.Read_ZeroString(16);

			if (password == USER_LOGIN)
				loginLevel = LEVEL_USER;
			else if (password == options.Password)
				loginLevel = LEVEL_SERVICE;
			else
				loginLevel = LEVEL_NONE;

			if (loginLevel != LEVEL_NONE)
			{
				authToken = (uint)random.NextInt64(1, 0x1_0000_0000);
			}
			else
			{
				authToken = 0;
			}

			byte result = loginLevel != LEVEL_NONE ? loginLevel : LEVEL_REFUSED;
			log($"AUTH level 0x{result:X2} token {authToken:X8}");
			reply.Write(result);
			reply.Write_BE(authToken);
		}

		/// <summary>
		/// Reads the token that follows the command byte: true when it is the current session's.
		/// </summary>
		bool checkToken(ByteBuffer request)
		{
			uint token = request.Read_UInt32_BE();
			return authToken != 0 && token == authToken;
		}

		/// <summary>
		/// Request: token, 16-bit interval. Reply: auth status and the report CmdIoReportResp reads
		/// (version byte, five 32-bit words, 29 floats); the seven set-points follow the generator
		/// offset (16384 = 100 %, held as the fraction 1.0), the rest is zero.
		/// </summary>
		void ioReport(ByteBuffer request, ByteBuffer reply)
		{
			if (!checkToken(request))
			{
				log("IO_REPORT bad token");
				reply.Write(AUTH_BAD_TOKEN);
				return;
			}
			reply.Write(AUTH_OK);
			float setpoint = (short)generatorOffset / 16384.0f;

			reply.Write((byte)0); // Version
			reply.Write_BE(0u); // TimestampIO
			reply.Write_BE(0u); // FlagsIO
			reply.Write_BE(0u); // UpTime
			for (int i = 0; i < SETPOINT_COUNT; i++)
				reply.Write_BE(setpoint); // AinSetp .. OffSetp
			for (int i = 0; i < 4; i++)
				reply.Write_BE(0.0f); // V12P, V12M, McuUcc, TemperatureIO
			reply.Write_BE(0u); // TimestampControl
			reply.Write_BE(0u); // FlagsControl
			for (int i = 0; i < 18; i++)
				reply.Write_BE(0.0f); // VIn .. NolinSen
		}

		/// <summary>
		/// Request: token, page. Reply: auth status, page, the page's bytes.
		/// </summary>
		void cfgRead(ByteBuffer request, ByteBuffer reply)
		{
			bool ok = checkToken(request);
			byte page = request.Read_Byte();
			log($"CFG_READ page 0x{page:X2}{(ok ? "" : " bad token")}");
			reply.Write(ok ? AUTH_OK : AUTH_BAD_TOKEN);
			reply.Write(page);
			if (ok && pages.TryGetValue(page, out var data))
				reply.Write(data);
		}

		/// <summary>
		/// Request: token, page, the page's bytes. Reply: auth status, page, result (0 = stored).
		/// </summary>
		void cfgWrite(ByteBuffer request, ByteBuffer reply)
		{
			bool ok = checkToken(request);
			byte page = request.Read_Byte();
			byte result = 1;
			if (ok && pages.ContainsKey(page))
			{
				pages[page] = request.ToArray(request.ReadIndex, request.Available);
				result = 0;
			}
			log($"CFG_WRITE page 0x{page:X2} {request.Available} bytes, result {result}{(ok ? "" : " bad token")}");
			reply.Write(ok ? AUTH_OK : AUTH_BAD_TOKEN);
			reply.Write(page);
			reply.Write(result);
		}

		/// <summary>
		/// Request: token, mode, 16-bit data; the generator modes add offset, T1, T2 (floats) and
		/// input. Reply: auth status, mode, data. Reset stops the generator; the default
		/// configuration puts the preloaded page 0 back.
		/// </summary>
		void service(ByteBuffer request, ByteBuffer reply)
		{
			bool ok = checkToken(request);
			byte mode = request.Read_Byte();
			ushort data = request.Read_UInt16_BE();
			if (ok)
			{
				if (mode >= MODE_GENERATOR_FIRST && mode <= MODE_GENERATOR_LAST)
				{
					generatorMode = mode;
					generatorData = data;
					generatorOffset = request.Read_UInt16_BE();
					generatorT1 = request.Read_Single_BE();
					generatorT2 = request.Read_Single_BE();
					generatorInput = request.Read_Byte();
					log($"SERVICE generator mode {generatorMode} data {(short)generatorData} offset {(short)generatorOffset} T1 {generatorT1} T2 {generatorT2} input {generatorInput}");
				}
				else if (mode == MODE_RESET)
				{
					generatorMode = MODE_GENERATOR_OFF;
					generatorData = 0;
					generatorOffset = 0;
					generatorT1 = 0;
					generatorT2 = 0;
					generatorInput = 0;
					log("SERVICE reset");
				}
				else if (mode == MODE_DEFAULT_CONFIG)
				{
					pages[PAGE_CONFIG] = (byte[])defaultConfig.Clone();
					log("SERVICE default configuration");
				}
				else
				{
					log($"SERVICE mode 0x{mode:X2} data 0x{data:X4}");
				}
			}
			else
			{
				log($"SERVICE mode 0x{mode:X2} bad token");
			}
			reply.Write(ok ? AUTH_OK : AUTH_BAD_TOKEN);
			reply.Write(mode);
			reply.Write(data);
		}

		void log(string text)
		{
			options.Log?.WriteLine(text);
		}
	}
}
