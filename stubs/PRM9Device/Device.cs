/*
 * Stands in for the PRM9 device (the I/O board of the proportional-valve controller) on a serial
 * port, so the program and its tests can talk to something without the hardware. It reads A3
 * frames and answers A4 frames with the frame code of AppLib's A3A4Protocol, and shapes each reply
 * exactly as the parsing classes in src/PRM9_mobile/Objects read it (reply command = request | 0x80;
 * replies parsed by PRM9AuthCommand classes start with an auth status byte, 0 = authorized).
 * It answers INFO, AUTH, IO_REPORT, CALIB, CFG_READ, CFG_WRITE, SERVICE, LOG_INFO, LOG_READ and
 * BRIDGE, and WRITE_DATA and WRITE_END while the answering unit is in its bootloader; other
 * commands get no answer. It plays the two processors of the device, the I/O unit and the control
 * unit behind it: BRIDGE makes INFO, SERVICE (then without a token) and the writes reach the
 * control unit, and the bootloader service mode and the writes replace a unit's firmware version
 * the way UpdateWindow drives it. Everything it holds (pages, login, generator, firmware images,
 * the event-log area) lives in memory for as long as the object.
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

		/// <summary>
		/// The event-log area LOG_READ serves; null gives erased flash (0xFF) of a few blocks.
		/// </summary>
		public byte[] LogImage;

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
		public const uint IO_BOOTLOADER_NUMBER = 0xFE55AE97;
		public const uint CONTROL_BOOTLOADER_NUMBER = 0xFE55AE89;
		public const byte PROTOCOL_VERSION = 1;

		const byte CMD_INFO = 0x03;
		const byte CMD_AUTH = 0x11;
		const byte CMD_IO_REPORT = 0x13;
		const byte CMD_CALIB = 0x19;
		const byte CMD_CFG_READ = 0x20;
		const byte CMD_CFG_WRITE = 0x21;
		const byte CMD_LOG_INFO = 0x28;
		const byte CMD_LOG_READ = 0x29;
		const byte CMD_SERVICE = 0x30;
		const byte CMD_WRITE_DATA = 0x36;
		const byte CMD_WRITE_END = 0x38;
		const byte CMD_BRIDGE = 0x71;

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

		/// <summary>
		/// The calibration pages start as erased flash of the size of the blocks PRM9Calib and
		/// PRM9ServiceCalib write, so a read returns data that does not check out.
		/// </summary>
		const int PAGE_CALIB_SIZE = 192;
		const int PAGE_SERVICE_CALIB_SIZE = 124;

		const byte MODE_BOOTLOADER = 6;
		const byte MODE_RESET = 0x4C;
		const byte MODE_DEFAULT_CONFIG = 0xCC;
		const byte MODE_GENERATOR_FIRST = 209;
		const byte MODE_GENERATOR_LAST = 213;
		const byte MODE_GENERATOR_OFF = 210;

		/// <summary>
		/// The generator modes whose level is their data plus the offset (210 with data 0 is the
		/// service wizard's stop); 211 gives 0, and 212 and 213 give the offset alone (no waveform
		/// is shaped).
		/// </summary>
		const byte MODE_GENERATOR_CONSTANT = 209;
		const byte MODE_GENERATOR_ZERO = 211;

		/// <summary>
		/// The set-point floats of an I/O report, AinSetp .. OffSetp.
		/// </summary>
		const int SETPOINT_COUNT = 7;

		/// <summary>
		/// The floats of an I/O report between FlagsControl and AinSen (VIn .. CurrPercentB), and
		/// after AinSen (InvSen .. NolinSen).
		/// </summary>
		const int FLOATS_BEFORE_SENSOR = 13;
		const int FLOATS_AFTER_SENSOR = 4;

		/// <summary>
		/// The reference voltage each calibration measurement comes with.
		/// </summary>
		const float CALIB_VDDA = 3.3f;

		/// <summary>
		/// WRITE_END at this address starts the written image; the status CmdWriteData takes as
		/// success.
		/// </summary>
		const uint START_ADDRESS = 0xA4495E17;
		const byte WRITE_OK = 0x11;
		const byte WRITE_FAILED = 0x00;

		/// <summary>
		/// An image's AppVersion, little-endian at this offset of the header XbinInfo reads.
		/// </summary>
		const int IMAGE_VERSION_OFFSET = 48;

		/// <summary>
		/// The log area's place in the flash; LOG_READ sends at most LOG_CHUNK bytes a reply.
		/// </summary>
		const uint LOG_BLOCK_SIZE = 4096;
		const int LOG_ERASED_BLOCKS = 4;
		const uint LOG_OFFSET = 0x80000;
		const uint FLASH_SIZE = 0x100000;
		const byte LOG_VALID = 0x01;
		const int LOG_CHUNK = 1024;
		const byte CHUNK_OK = 0x00;

		/// <summary>
		/// One processor's firmware: the version it reports and the image the writes build.
		/// </summary>
		class Unit
		{
			public uint Number;
			public uint BootloaderNumber;
			public uint Version;
			public bool InBootloader;
			public byte[] Image = Array.Empty<byte>();

			public uint ProductNumber => InBootloader ? BootloaderNumber : Number;
		}

		readonly string portName;
		readonly DeviceOptions options;
		readonly byte[] defaultConfig;
		readonly Dictionary<byte, byte[]> pages = new Dictionary<byte, byte[]>();
		readonly Random random = new Random();

		/// <summary>
		/// The device time of the I/O reports: milliseconds since the stand-in was made.
		/// </summary>
		readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
		readonly byte[] logArea;
		readonly Unit io;
		readonly Unit control;

		/// <summary>
		/// Set by BRIDGE: requests then reach the control unit.
		/// </summary>
		bool bridge;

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
			pages[PAGE_CALIB] = erased(PAGE_CALIB_SIZE);
			pages[PAGE_SERVICE_CALIB] = erased(PAGE_SERVICE_CALIB_SIZE);
			logArea = this.options.LogImage ?? erased(LOG_ERASED_BLOCKS * (int)LOG_BLOCK_SIZE);
			io = new Unit { Number = IO_NUMBER, BootloaderNumber = IO_BOOTLOADER_NUMBER, Version = this.options.Version };
			control = new Unit { Number = CONTROL_NUMBER, BootloaderNumber = CONTROL_BOOTLOADER_NUMBER, Version = this.options.ControlVersion };
		}

		static byte[] erased(int size)
		{
			var data = new byte[size];
			Array.Fill(data, (byte)0xFF);
			return data;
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
				A3A4Protocol.ReadAvailable(port, input);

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
				case CMD_CALIB:
					calib(request, reply);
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
				case CMD_LOG_INFO:
					logInfo(request, reply);
					break;
				case CMD_LOG_READ:
					logRead(request, reply);
					break;
				case CMD_BRIDGE:
					bridgeCommand(request, reply);
					break;
				case CMD_WRITE_DATA:
				case CMD_WRITE_END:
					if (!unit.InBootloader)
						goto default;
					write(cmd, request, reply);
					break;
				default:
					log($"0x{cmd:X2} not answered");
					return null;
			}
			return reply.ToArray();
		}

		/// <summary>
		/// The unit requests reach: the control unit while bridged.
		/// </summary>
		Unit unit => bridge ? control : io;

		/// <summary>
		/// The request's protocol byte, product number, version and variant describe the PC and
		/// change nothing here. The answering unit's number (its bootloader number while in it)
		/// and version lead; the control unit's follow.
		/// </summary>
		void info(ByteBuffer reply)
		{
			log($"INFO 0x{unit.ProductNumber:X8}");
			reply.Write(PROTOCOL_VERSION);
			reply.Write_BE(unit.ProductNumber);
			reply.Write_BE(unit.Version);
			reply.Write(options.HwVariant);
			reply.Write_ZeroString(options.SerialNumber, 16);
			reply.Write(new byte[16]); // abilities
			reply.Write_BE(control.ProductNumber);
			reply.Write_BE(control.Version);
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
		/// (version byte, five 32-bit words, 29 floats); TimestampIO is the clock, the seven
		/// set-points and the sensor position (AinSen) follow the generator level (16384 = 100 %,
		/// held as the fraction 1.0), the rest is zero.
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
			int level = generatorMode == MODE_GENERATOR_ZERO ? 0
				: (short)generatorOffset + (generatorMode == MODE_GENERATOR_CONSTANT || generatorMode == MODE_GENERATOR_OFF ? (short)generatorData : 0);
			float setpoint = level / 16384.0f;

			reply.Write((byte)0); // Version
			reply.Write_BE((uint)clock.ElapsedMilliseconds); // TimestampIO
			reply.Write_BE(0u); // FlagsIO
			reply.Write_BE(0u); // UpTime
			for (int i = 0; i < SETPOINT_COUNT; i++)
				reply.Write_BE(setpoint); // AinSetp .. OffSetp
			for (int i = 0; i < 4; i++)
				reply.Write_BE(0.0f); // V12P, V12M, McuUcc, TemperatureIO
			reply.Write_BE(0u); // TimestampControl
			reply.Write_BE(0u); // FlagsControl
			for (int i = 0; i < FLOATS_BEFORE_SENSOR; i++)
				reply.Write_BE(0.0f); // VIn .. CurrPercentB
			reply.Write_BE(setpoint); // AinSen
			for (int i = 0; i < FLOATS_AFTER_SENSOR; i++)
				reply.Write_BE(0.0f); // InvSen .. NolinSen
		}

		/// <summary>
		/// Request: token, mode byte (0x5A = on), analog-input-current byte, DAC output (float),
		/// LED levels. Reply: auth status, the mode byte, then value and reference voltage of the
		/// analog input, I1, I2 and Vin (floats). The DAC output is looped onto all four inputs,
		/// which measure it as it is.
		/// </summary>
		void calib(ByteBuffer request, ByteBuffer reply)
		{
			bool ok = checkToken(request);
			byte mode = request.Read_Byte();
			request.Read_Byte();
			float dacOut = request.Read_Single_BE();
			log($"CALIB mode 0x{mode:X2} DAC {dacOut}{(ok ? "" : " bad token")}");
			reply.Write(ok ? AUTH_OK : AUTH_BAD_TOKEN);
			if (!ok)
				return;
			reply.Write(mode);
			for (int i = 0; i < 4; i++)
			{
				reply.Write_BE(dacOut);
				reply.Write_BE(CALIB_VDDA);
			}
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
		/// Request: token (none to the control unit), mode, 16-bit data; the generator modes add
		/// offset, T1, T2 (floats) and input. Reply: auth status, mode, data. Reset stops the
		/// generator; the default configuration puts the preloaded page 0 back; the bootloader mode
		/// puts the answering unit into its bootloader with an empty image (the I/O unit restarts,
		/// which ends the login).
		/// </summary>
		void service(ByteBuffer request, ByteBuffer reply)
		{
			bool ok = bridge || checkToken(request);
			byte mode = request.Read_Byte();
			ushort data = request.Read_UInt16_BE();
			if (ok)
			{
				if (mode == MODE_BOOTLOADER)
				{
					unit.InBootloader = true;
					unit.Image = Array.Empty<byte>();
					if (unit == io)
						logout();
					log($"SERVICE bootloader 0x{unit.ProductNumber:X8}");
				}
				else if (mode >= MODE_GENERATOR_FIRST && mode <= MODE_GENERATOR_LAST)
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

		void logout()
		{
			authToken = 0;
			loginLevel = LEVEL_NONE;
		}

		/// <summary>
		/// Request: token, lock byte (ignored). Reply: auth status, flags (bit 0 = valid), block
		/// size, flash size, log offset and log size.
		/// </summary>
		void logInfo(ByteBuffer request, ByteBuffer reply)
		{
			bool ok = checkToken(request);
			log($"LOG_INFO{(ok ? "" : " bad token")}");
			reply.Write(ok ? AUTH_OK : AUTH_BAD_TOKEN);
			if (!ok)
				return;
			reply.Write(LOG_VALID);
			reply.Write_BE(LOG_BLOCK_SIZE);
			reply.Write_BE(FLASH_SIZE);
			reply.Write_BE(LOG_OFFSET);
			reply.Write_BE((uint)logArea.Length);
		}

		/// <summary>
		/// Request: token, flash address, 16-bit size. Reply: auth status, address, size (at most
		/// LOG_CHUNK), chunk status, the bytes; flash outside the log area reads erased.
		/// </summary>
		void logRead(ByteBuffer request, ByteBuffer reply)
		{
			bool ok = checkToken(request);
			uint address = request.Read_UInt32_BE();
			int size = Math.Min((int)request.Read_UInt16_BE(), LOG_CHUNK);
			log($"LOG_READ 0x{address:X8} {size} bytes{(ok ? "" : " bad token")}");
			reply.Write(ok ? AUTH_OK : AUTH_BAD_TOKEN);
			if (!ok)
				return;
			reply.Write_BE(address);
			reply.Write_BE((ushort)size);
			reply.Write(CHUNK_OK);
			for (int i = 0; i < size; i++)
			{
				long index = (long)address - LOG_OFFSET + i;
				reply.Write(index >= 0 && index < logArea.Length ? logArea[index] : (byte)0xFF);
			}
		}

		/// <summary>
		/// Request: token, enable byte (0 = off). Reply: auth status, the enable byte.
		/// </summary>
		void bridgeCommand(ByteBuffer request, ByteBuffer reply)
		{
			bool ok = checkToken(request);
			byte enable = request.Read_Byte();
			if (ok)
				bridge = enable != 0;
			log($"BRIDGE {(bridge ? "on" : "off")}{(ok ? "" : " bad token")}");
			reply.Write(ok ? AUTH_OK : AUTH_BAD_TOKEN);
			reply.Write(enable);
		}

		/// <summary>
		/// Request: address, then for WRITE_DATA the bytes to store there in the unit's image.
		/// Reply (no auth status): address, status. WRITE_END at START_ADDRESS starts the image:
		/// the unit leaves its bootloader and reports the image's AppVersion (the I/O unit restarts,
		/// which ends the login).
		/// </summary>
		void write(byte cmd, ByteBuffer request, ByteBuffer reply)
		{
			uint address = request.Read_UInt32_BE();
			byte status = WRITE_OK;
			if (cmd == CMD_WRITE_DATA)
			{
				int end = (int)address + request.Available;
				if (unit.Image.Length < end)
					Array.Resize(ref unit.Image, end);
				request.Read(unit.Image, (int)address, request.Available);
				log($"WRITE_DATA 0x{address:X8}");
			}
			else if (address == START_ADDRESS && unit.Image.Length >= IMAGE_VERSION_OFFSET + 4)
			{
				unit.Version = ByteBuffer.Get_UInt32_LE(unit.Image, IMAGE_VERSION_OFFSET);
				unit.InBootloader = false;
				if (unit == io)
					logout();
				log($"WRITE_END start 0x{unit.ProductNumber:X8} version 0x{unit.Version:X8}");
			}
			else
			{
				status = WRITE_FAILED;
				log($"WRITE_END 0x{address:X8} not started");
			}
			reply.Write_BE(address);
			reply.Write(status);
		}

		void log(string text)
		{
			options.Log?.WriteLine(text);
		}
	}
}
