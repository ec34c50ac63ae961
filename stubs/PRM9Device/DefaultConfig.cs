/*
 * Part of the stand-in for the PRM9 device: builds the configuration page (page 0) the stand-in
 * holds when no --config file is given. It is written field by field in the order, widths and
 * scaling that PRM9Config.readConfig (src/QUANETIX/Objects/PRM9Config.cs) and the readers of its
 * parts (GdtConfig, NLTConfig, RampConfig, PIDConfig, Dithering, DacConfig) consume, with the
 * defaults of those classes, so readConfig returns OK. A change to that layout must be made here
 * too.
 */
using UtilsLib;

namespace PRM9Device
{
	public static class DefaultConfig
	{
		const byte TYPE = 193;
		const byte VERSION = 3;

		const uint ENABLED_FUNCTION_SERVICE_GAIN = 1 << 3;
		const uint ENABLED_FUNCTION_SERVICE_DEADBAND = 1 << 19;
		const uint SRV_FLAG_NLT = 1 << 7;
		const uint SRV_FLAG_GAIN = 1 << 8;
		const uint SRV_FLAG_OFF = 1 << 9;

		/// <summary>
		/// Ain_mode.AIN_020mABipolar1010mA.
		/// </summary>
		const byte ANALOG_INPUT_SIGNAL = 1;

		public static byte[] Build()
		{
			var b = new ByteBuffer(256);
			b.Write(TYPE);
			b.Write(VERSION);
			b.Write_BE(uint.MaxValue & ~(ENABLED_FUNCTION_SERVICE_GAIN | ENABLED_FUNCTION_SERVICE_DEADBAND)); // EnabledTechnician
			b.Write_BE(uint.MaxValue & ~(ENABLED_FUNCTION_SERVICE_GAIN | ENABLED_FUNCTION_SERVICE_DEADBAND)); // EnabledUser
			b.Write_BE(uint.MaxValue & ~(SRV_FLAG_NLT | SRV_FLAG_GAIN | SRV_FLAG_OFF)); // EnabledFlagsTechnician
			b.Write_BE(uint.MaxValue & ~(SRV_FLAG_NLT | SRV_FLAG_GAIN | SRV_FLAG_OFF)); // EnabledFlagsUser
			b.Write_BE(0u); // UserFlags
			b.Write_BE(0u); // ServiceFlags
			b.Write(ANALOG_INPUT_SIGNAL);
			writeGdt(b); // User_GDT
			writeNlt(b); // User_NLT
			writeRamp(b);
			writePid(b); // Position_PID
			writePid(b); // CoilA_PID
			writePid(b); // CoilB_PID
			writeDithering(b); // CoilA_Dithering
			writeDithering(b); // CoilB_Dithering
			b.Write((byte)0); // Dac.DacOutput
			b.Write_ZeroString(""); // UserPassword
			b.Write_ZeroString(""); // Note
			writeGdt(b); // Service_GDT
			writeNlt(b); // Service_NLT
			writeGdt(b); // Sensor_GDT
			writeNlt(b); // Sensor_NLT
			// Version 2
			b.Write_BE((ushort)125); // CanBaudRate
			b.Write((byte)11); // CanId
			// Version 3: percentages as fractions
			b.Write_BE(0.70f); // Sensor_Filter 70 %
			b.Write_BE(1.0f); // Position_Dev 100 %
			b.Write_BE(45.0f); // Position_DevTime 45 s
			return b.ToArray();
		}

		/// <summary>
		/// Gains 1 and 1, deadbands and threshold 0 (sent as fractions).
		/// </summary>
		static void writeGdt(ByteBuffer b)
		{
			b.Write_BE(1.0f);
			b.Write_BE(1.0f);
			b.Write_BE(0.0f);
			b.Write_BE(0.0f);
			b.Write_BE(0.0f);
		}

		/// <summary>
		/// An empty curve: point count 0.
		/// </summary>
		static void writeNlt(ByteBuffer b)
		{
			b.Write((byte)0);
		}

		/// <summary>
		/// Four ramp times of 0 s.
		/// </summary>
		static void writeRamp(ByteBuffer b)
		{
			for (int i = 0; i < 4; i++)
				b.Write_BE(0.0f);
		}

		/// <summary>
		/// Kp, Ki, Kd, Kt all 0.
		/// </summary>
		static void writePid(ByteBuffer b)
		{
			for (int i = 0; i < 4; i++)
				b.Write_BE(0.0f);
		}

		/// <summary>
		/// MaxCurrent 2.5 A, amplitude 0 (a fraction), frequency 100 Hz.
		/// </summary>
		static void writeDithering(ByteBuffer b)
		{
			b.Write_BE(2.5f);
			b.Write_BE(0.0f);
			b.Write_BE(100.0f);
		}
	}
}
