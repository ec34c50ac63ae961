/*
 * Master side of the A3/A4 framed serial protocol. The frame layout is this program's own and must
 * match the device's firmware:
 *   byte 0      start byte, 0xA3 from the PC, 0xA4 from the device
 *   bytes 1-2   N, the number of command and data bytes, big-endian
 *   byte 3      command; a reply carries the request's command | 0x80
 *   bytes 4..   data (N - 1 bytes)
 *   last 2      CRC-16/CCITT-FALSE (polynomial 0x1021, start 0xFFFF, no final XOR) over all bytes
 *               before it, big-endian
 * Requests are serialised by one semaphore. Input is collected by polling BytesToRead, because on
 * Windows a serial stream read ignores both cancellation tokens and timeouts; bytes that follow a
 * taken frame stay buffered for the next receive. The static CRC and frame helpers are public so
 * that the other end (the device stand-in) builds and parses its frames with the same code.
 */
using System.Diagnostics;
using System.IO.Ports;
using UtilsLib;

namespace AppLib.Lib.Protocol.Sea
{
	public class A3A4Protocol
	{
		public const byte MASTER_START = 0xA3;
		public const byte SLAVE_START = 0xA4;

		/// <summary>
		/// Frames reach 1038 bytes (a 1024-byte log chunk); a length field giving a frame above
		/// this bound marks a false start byte.
		/// </summary>
		public const int MAX_FRAME_SIZE = 4096;

		/// <summary>
		/// Start byte, two length bytes and two CRC bytes.
		/// </summary>
		public const int FRAME_OVERHEAD = 5;

		/// <summary>
		/// Milliseconds to wait for a reply frame.
		/// </summary>
		public int Timeout = 1000;

		/// <summary>
		/// Milliseconds between two looks at BytesToRead.
		/// </summary>
		public int PollInterval = 5;

		protected readonly SerialPort port;
		readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);
		readonly List<byte> input = new List<byte>();

		/// <summary>
		/// The caller opens and closes the port.
		/// </summary>
		public A3A4Protocol(SerialPort port)
		{
			this.port = port;
		}

		//------------------------------------------------------------------------------
		// Frame code shared with the other end

		public static ushort Crc16(byte[] data, int offset, int length)
		{
			ushort crc = 0xFFFF;
			for (int i = offset; i < offset + length; i++)
			{
				crc ^= (ushort)(data[i] << 8);
				for (int bit = 0; bit < 8; bit++)
					crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
			}
			return crc;
		}

		/// <summary>
		/// Wraps payload (command byte and data) into a frame with the given start byte.
		/// </summary>
		public static byte[] BuildFrame(byte start, byte[] payload)
		{
			var buffer = new ByteBuffer(payload.Length + FRAME_OVERHEAD);
			buffer.Write(start);
			buffer.Write((ushort)payload.Length);
			buffer.Write(payload);
			buffer.Write(Crc16(buffer.GetInternalBuffer(), 0, buffer.Count));
			return buffer.ToArray();
		}

		/// <summary>
		/// Removes and returns the first complete frame with the given start byte from the front of
		/// input, or returns null when none is complete yet. Bytes before a start byte, and a start
		/// byte whose length or CRC does not fit, are dropped.
		/// </summary>
		public static byte[] TakeFrame(List<byte> input, byte start)
		{
			while (input.Count > 0)
			{
				if (input[0] != start)
				{
					input.RemoveAt(0);
					continue;
				}
				if (input.Count < 3)
					return null;
				int size = ((input[1] << 8) | input[2]) + FRAME_OVERHEAD;
				if (size <= FRAME_OVERHEAD || size > MAX_FRAME_SIZE)
				{
					input.RemoveAt(0);
					continue;
				}
				if (input.Count < size)
					return null;
				var frame = input.GetRange(0, size).ToArray();
				ushort crc = (ushort)((frame[size - 2] << 8) | frame[size - 1]);
				if (crc != Crc16(frame, 0, size - 2))
				{
					Log.Write(LogType.CommunicationError, "CRC error " + BitConverter.ToString(frame));
					input.RemoveAt(0);
					continue;
				}
				input.RemoveRange(0, size);
				return frame;
			}
			return null;
		}

		/// <summary>
		/// Appends the bytes that wait in the port to input, without blocking.
		/// </summary>
		public static void ReadAvailable(SerialPort port, List<byte> input)
		{
			int count = port.BytesToRead;
			if (count > 0)
			{
				var chunk = new byte[count];
				int read = port.Read(chunk, 0, count);
				input.AddRange(chunk.AsSpan(0, read));
			}
		}

		//------------------------------------------------------------------------------
		// Master

		/// <summary>
		/// Sends one request and waits for the reply whose command byte is respCmd; other frames
		/// are skipped. On timeout the response holds null.
		/// </summary>
		public async Task<A3A4Response> MasterSendAndReceive(byte[] payload, CancellationToken token, int respCmd)
		{
			await semaphore.WaitAsync(token);
			try
			{
				// A late reply to an earlier request must not be taken for this one.
				port.DiscardInBuffer();
				input.Clear();
				await send(MakePacket(0, 0, payload), token);
				var frame = await receive(respCmd, token);
				return new A3A4Response { data = frame?.ToArray() };
			}
			finally
			{
				semaphore.Release();
			}
		}

		/// <summary>
		/// The two numbers have no field in this layout; the only caller passes 0, 0.
		/// </summary>
		public byte[] MakePacket(int address, int flags, byte[] payload)
		{
			return BuildFrame(MASTER_START, payload);
		}

		public async Task SendPacket(byte[] packet, CancellationToken token)
		{
			await semaphore.WaitAsync(token);
			try
			{
				await send(packet, token);
			}
			finally
			{
				semaphore.Release();
			}
		}

		/// <summary>
		/// Waits for the next frame whose command byte is respCmd, keeping the bytes after it for
		/// the next call. Returns the whole frame, or null on timeout.
		/// </summary>
		public async Task<ByteBuffer> ReceiveAndCheckPacket(int address, int flags, int respCmd, CancellationToken token)
		{
			await semaphore.WaitAsync(token);
			try
			{
				return await receive(respCmd, token);
			}
			finally
			{
				semaphore.Release();
			}
		}

		async Task send(byte[] packet, CancellationToken token)
		{
			Log.Write(LogType.CommunicationSend, BitConverter.ToString(packet));
			await port.BaseStream.WriteAsync(packet, 0, packet.Length, token);
		}

		async Task<ByteBuffer> receive(int respCmd, CancellationToken token)
		{
			var watch = Stopwatch.StartNew();
			while (true)
			{
				token.ThrowIfCancellationRequested();
				ReadAvailable(port, input);

				byte[] frame;
				while ((frame = TakeFrame(input, SLAVE_START)) != null)
				{
					Log.Write(LogType.CommunicationReceive, BitConverter.ToString(frame));
					if (frame[3] == respCmd)
						return new ByteBuffer(frame);
				}

				if (watch.ElapsedMilliseconds >= Timeout)
				{
					Log.Write(LogType.CommunicationError, $"Timeout waiting for command 0x{respCmd:X2}");
					return null;
				}
				await Task.Delay(PollInterval, token);
			}
		}
	}
}
