/*
 * Holds the configuration record: version and type header, permission masks, flag words and nested
 * calibration objects, with the code that moves it between JSON, the device's byte layout and
 * lookup by member name. Access checks read App.UILevel on every call and choose full access, the
 * technician masks, the user masks or none. ToJson and FromJson pass through a "Data" object, and
 * clone relies on that round trip. writeConfig and readConfig must emit and consume fields in
 * exactly the same order, with CAN fields added from version 2 and filter and deviation fields
 * from version 3. Both readers move version 1 flag bits into the later layout.
 */
using JsonLParser;
using PRM9.SDI12;
using PRM9_mobile.Objects;
using System;
using System.Reflection;

namespace QUANETIX.Objects
{
	public partial class PRM9Config
	{
		/// <summary>
		/// Returned by readConfig. Only OK means the whole buffer was consumed with nothing left
		/// over and no overrun.
		/// </summary>
		public enum ReadConfigResult
		{
			OK = 0,
			InvalidType,
			InvalidVersion,
			InvalidSize,
		}

		//------------------------------------------------------------------------------
		public const int CURRENT_VERSION = 3;
		/// <summary>
		/// writeConfig overwrites this with the version actually sent, so after a write it reflects
		/// the target device rather than the loaded file.
		/// </summary>
		public int Version { get; set; } = CURRENT_VERSION;

		//------------------------------------------------------------------------------
		public const int DEFAULT_TYPE = 193;
		public int Type { get; set; } = DEFAULT_TYPE;

		// Default type is 0xC1, but the Pro modbus ID is 3, so if an old software receives this config with a default type
		// the config is simply ignored and no harm is done. On the other hand, this field can be changed to PRM axis modbus ID (= 1)
		// to be accepted by an old factory software at the client (factory) site
		//
		//C1: C0S0 software for PRM-X axis unit
		//C2: C0S0 software for PRM-A axis unit
		//C3: C0S0 software for PRM-V axis unit

		#region Timestamp
		public long Timestamp { get; set; }
		#endregion

		#region bit masks

		/// <summary>
		/// Each feature has one bit, tested against EnabledTechnician or EnabledUser by IsEnabled.
		/// These bits are separate from the UserFlags and ServiceFlags bit numbering.
		/// </summary>
		public const UInt32 ENABLED_FUNCTION_PID_POS = 1 << 0;
		public const UInt32 ENABLED_FUNCTION_PID_CURR = 1 << 1;
		public const UInt32 ENABLED_FUNCTION_NLT = 1 << 2;
		public const UInt32 ENABLED_FUNCTION_SERVICE_GAIN = 1 << 3;
		public const UInt32 ENABLED_FUNCTION_DEADBAND = 1 << 4;
		public const UInt32 ENABLED_FUNCTION_THRESHOLD = 1 << 5;
		public const UInt32 ENABLED_FUNCTION_PID_POS_P = 1 << 6;
		public const UInt32 ENABLED_FUNCTION_PID_POS_I = 1 << 7;
		public const UInt32 ENABLED_FUNCTION_PID_POS_D = 1 << 8;
		public const UInt32 ENABLED_FUNCTION_PID_CURRA_P = 1 << 9;
		public const UInt32 ENABLED_FUNCTION_PID_CURRA_I = 1 << 10;
		public const UInt32 ENABLED_FUNCTION_PID_CURRA_D = 1 << 11;
		public const UInt32 ENABLED_FUNCTION_PID_CURRB_P = 1 << 12;
		public const UInt32 ENABLED_FUNCTION_PID_CURRB_I = 1 << 13;
		public const UInt32 ENABLED_FUNCTION_PID_CURRB_D = 1 << 14;
		public const UInt32 ENABLED_FUNCTION_CURRENT_A = 1 << 15;
		public const UInt32 ENABLED_FUNCTION_CURRENT_B = 1 << 16;
		public const UInt32 ENABLED_FUNCTION_POSITIVE_GAIN = 1 << 17;
		public const UInt32 ENABLED_FUNCTION_NEGATIVE_GAIN = 1 << 18;
		public const UInt32 ENABLED_FUNCTION_SERVICE_DEADBAND = 1 << 19;
		public const UInt32 ENABLED_FUNCTION_TYPE_OF_SIGNAL = 1 << 20;
		public const UInt32 ENABLED_FUNCTION_POLARITY = 1 << 21;
		public const UInt32 ENABLED_FUNCTION_RANGE = 1 << 22;
		public const UInt32 ENABLED_FUNCTION_POSITIVE_DEADBAND = 1 << 23;
		public const UInt32 ENABLED_FUNCTION_NEGATIVE_DEADBAND = 1 << 24;
		public const UInt32 ENABLED_FUNCTION_DITHERING = 1 << 25;
		public const UInt32 ENABLED_FUNCTION_ERROR_OUTPUT = 1 << 26;

		/// <summary>
		/// The enabled-function bits under the names GainView asks IsEnabled for.
		/// </summary>
		public static class SUPPORTED_FUNCTIONS
		{
			public const UInt32 GAIN_PLUS = ENABLED_FUNCTION_POSITIVE_GAIN;
			public const UInt32 GAIN_MINUS = ENABLED_FUNCTION_NEGATIVE_GAIN;
			public const UInt32 DEADBAND_PLUS = ENABLED_FUNCTION_POSITIVE_DEADBAND;
			public const UInt32 DEADBAND_MINUS = ENABLED_FUNCTION_NEGATIVE_DEADBAND;
			public const UInt32 THRESHOLD = ENABLED_FUNCTION_THRESHOLD;
			public const UInt32 SERVICE = ENABLED_FUNCTION_SERVICE_GAIN;
			public const UInt32 DEADBAND_ACTIVE = ENABLED_FUNCTION_SERVICE_DEADBAND;
		}

		/// <summary>
		/// The PID enabled-function bits under the names PIDView asks IsEnabled for.
		/// </summary>
		public enum StatusBit : uint
		{
			CTRL_PID_POSITION_ON = ENABLED_FUNCTION_PID_POS,
			CTRL_PID_CURRENT_ON = ENABLED_FUNCTION_PID_CURR,
			CTRL_PID_POS_KP_EN = ENABLED_FUNCTION_PID_POS_P,
			CTRL_PID_POS_KI_EN = ENABLED_FUNCTION_PID_POS_I,
			CTRL_PID_POS_KD_EN = ENABLED_FUNCTION_PID_POS_D,
			CTRL_PID_A_KP_EN = ENABLED_FUNCTION_PID_CURRA_P,
			CTRL_PID_A_KI_EN = ENABLED_FUNCTION_PID_CURRA_I,
			CTRL_PID_A_KD_EN = ENABLED_FUNCTION_PID_CURRA_D,
			CTRL_PID_B_KP_EN = ENABLED_FUNCTION_PID_CURRB_P,
			CTRL_PID_B_KI_EN = ENABLED_FUNCTION_PID_CURRB_I,
			CTRL_PID_B_KD_EN = ENABLED_FUNCTION_PID_CURRB_D,
		}

		//------------------------------------------------------------------------------

		public uint EnabledTechnician = uint.MaxValue & ~(ENABLED_FUNCTION_SERVICE_GAIN | ENABLED_FUNCTION_SERVICE_DEADBAND);
		/// <summary>
		/// Both enabled-function masks start with every bit set except SERVICE_GAIN and
		/// SERVICE_DEADBAND, so those two features are off at Technician and User level until a
		/// loaded configuration supplies different masks.
		/// </summary>
		public uint EnabledUser = uint.MaxValue & ~(ENABLED_FUNCTION_SERVICE_GAIN | ENABLED_FUNCTION_SERVICE_DEADBAND);

		/// <summary>
		/// Both flag masks start without bits 7, 8 and 9, which are the three service switches
		/// stored in UserFlags, so setUserFlag refuses them below the level above Technician.
		/// </summary>
		public uint EnabledFlagsTechnician = uint.MaxValue & ~(SRV_FLAG_NLT | SRV_FLAG_GAIN | SRV_FLAG_OFF);
		public uint EnabledFlagsUser = uint.MaxValue & ~(SRV_FLAG_NLT | SRV_FLAG_GAIN | SRV_FLAG_OFF);
		public uint UserFlags;

		/// <summary>
		/// Bits 0 to 4 and 10 are user switches. Bits 7 to 9 in this same word hold the service
		/// switches defined just below.
		/// </summary>
		public const UInt32 USER_FLAG_POLARITY_INVERT = 1 << 0;
		public const UInt32 USER_FLAG_RANGE_INVERT = 1 << 1;
		public const UInt32 USER_FLAG_USE_NLT = 1 << 2;
		public const UInt32 USER_FLAG_ENABLE_PID_CURR = 1 << 3;
		public const UInt32 USER_FLAG_ENABLE_PID_POS = 1 << 4;
		// if a flag is enabled, the associated control is available in the technician UI
		// otherwise, the local value is used
		public const UInt32 SRV_FLAG_NLT = 1 << 7;
		public const UInt32 SRV_FLAG_GAIN = 1 << 8;
		public const UInt32 SRV_FLAG_OFF = 1 << 9;
		public const UInt32 USER_FLAG_NO_ERROR_OUTPUT = 1 << 10;
		

		/// <summary>
		/// Bits 1 to 3 are the version 1 positions of the three service switches that later
		/// versions keep in UserFlags bits 7 to 9. The readers and writeConfig translate between
		/// them.
		/// </summary>
		public uint ServiceFlags;
		public const UInt32 SERVICE_FLAG_THR = 1 << 0;
		public const UInt32 SRV_FLAG_NLT_V1 = 1 << 1;
		public const UInt32 SRV_FLAG_GAIN_V1 = 1 << 2;
		public const UInt32 SRV_FLAG_OFF_V1 = 1 << 3;
		public const UInt32 SERVICE_FLAG_INV_POL_SEN = 1 << 4;
		public const UInt32 SERVICE_FLAG_NLT_SEN = 1 << 5;
		public const UInt32 SERVICE_FLAG_SINGLE_COIL_CFG = 1 << 6;

		/// <summary>
		/// Written as 1u because 1 &lt;&lt; 31 is a negative int constant and cannot be converted
		/// to a UInt32 constant.
		/// </summary>
		public const UInt32 SERVICE_FLAG_RAM_ONLY_CONFIG = 1u << 31;

		#endregion

		/// <summary>
		/// Returns true only if every bit of mask is present in the mask for the current level. For
		/// example, at Technician level with the default masks,
		/// IsEnabled(ENABLED_FUNCTION_THRESHOLD) is true, but
		/// IsEnabled(ENABLED_FUNCTION_SERVICE_GAIN) is false because that bit is cleared. A mask of
		/// 0 is always true.
		/// </summary>
		public bool IsEnabled( UInt32 mask )
		{
			UInt32 enabled;
			if( App.UILevel > CmdAuthResp.CmdAuthResult.Technician )        // everything is visible for factory
				enabled = UInt32.MaxValue;
			else if( App.UILevel == CmdAuthResp.CmdAuthResult.Technician )  // service shows technician flags
				enabled = EnabledTechnician;
			else if( App.UILevel == CmdAuthResp.CmdAuthResult.User )        // limited view shows user flags only
				enabled = EnabledUser;
			else                                                            // everything is disabled
				enabled = 0;

			return (enabled & mask) == mask;
		}


		/// <summary>
		/// Starts from all bits set and sets or clears four UserFlags bits according to the
		/// matching enabled-function bits of the chosen level. The result is stored as that level's
		/// flag mask. For example, if ENABLED_FUNCTION_RANGE is cleared for the user,
		/// USER_FLAG_RANGE_INVERT is cleared in EnabledFlagsUser and the range switch becomes
		/// read-only for users.
		/// </summary>
		public void SetFlagsFromEnabledFunctions( bool technician )
		{
			UInt32 flags = UInt32.MaxValue;
			UInt32 enabled = technician ? EnabledTechnician : EnabledUser;
			flags = Utils.SetBit( flags, SRV_FLAG_OFF, (enabled & ENABLED_FUNCTION_DEADBAND) != 0 );
			flags = Utils.SetBit( flags, USER_FLAG_RANGE_INVERT, (enabled & ENABLED_FUNCTION_RANGE) != 0 );
			flags = Utils.SetBit( flags, USER_FLAG_POLARITY_INVERT, (enabled & ENABLED_FUNCTION_POLARITY) != 0 );
			flags = Utils.SetBit( flags, USER_FLAG_NO_ERROR_OUTPUT, (enabled & ENABLED_FUNCTION_ERROR_OUTPUT) != 0 );

			// Whatever the deadband bit decided above, the stored mask always ends with
			// SRV_FLAG_GAIN and SRV_FLAG_OFF cleared.
			flags &= ~(SRV_FLAG_GAIN | SRV_FLAG_OFF);

			if( technician )
				EnabledFlagsTechnician = flags;
			else
				EnabledFlagsUser = flags;
		}

		/// <summary>
		/// The same level selection as IsEnabled, but it reads the flag masks that setUserFlag and
		/// the _isReadOnly properties rely on.
		/// </summary>
		public bool isEnabledUserFlag( UInt32 mask )
		{
			UInt32 enabled;
			if( App.UILevel > CmdAuthResp.CmdAuthResult.Technician )       // everything is visible for factory
				enabled = UInt32.MaxValue;
			else if( App.UILevel == CmdAuthResp.CmdAuthResult.Technician ) // service shows technician flags
				enabled = EnabledFlagsTechnician;
			else if( App.UILevel == CmdAuthResp.CmdAuthResult.User )       // limited view shows user flags only
				enabled = EnabledFlagsUser;
			else                                                           // everything is disabled
				enabled = 0;

			return (enabled & mask) == mask;
		}

		//------------------------------------------------------------------------------
		//------------------------------------------------------------------------------

		//------------------------------------------------------------------------------
		[ValueInfo]
		public NLTConfig Service_NLT { get; set; } = new NLTConfig();

		//------------------------------------------------------------------------------
		[ValueInfo]
		public NLTConfig User_NLT { get; set; } = new NLTConfig();

		//------------------------------------------------------------------------------
		[ValueInfo]
		public RampConfig Ramp { get; set; } = new RampConfig();

		//------------------------------------------------------------------------------
		[ValueInfo]
		public NLTConfig Sensor_NLT { get; set; } = new NLTConfig();

		//------------------------------------------------------------------------------
		public DacConfig Dac = new DacConfig();

		//------------------------------------------------------------------------------
		#region Service GDT

		public GdtConfig Service_GDT { get; set; } = new GdtConfig();

		#endregion
		//------------------------------------------------------------------------------

		#region User GDT

		public GdtConfig User_GDT { get; set; } = new GdtConfig();

		#endregion
		//------------------------------------------------------------------------------

		#region Sensor GDT

		public GdtConfig Sensor_GDT { get; set; } = new GdtConfig();

		#endregion
		//------------------------------------------------------------------------------

		public string UserPassword = "";

		//------------------------------------------------------------------------------
		public string Note = "";

		//------------------------------------------------------------------------------
		// constructor
		public PRM9Config()
		{
			// Seconds since the Unix epoch at construction. FromJson keeps this value when the
			// JSON has no timestamp.
			Timestamp = PRM9Config.GetTimestamp();

			// Each PIDConfig and Dithering receives a callback bound to this instance, so its
			// read-only answers follow this config's masks and the live UI level.
			CoilA_PID = new PIDConfig( coilPidAEnable );
			CoilB_PID = new PIDConfig( coilPidBEnable );
			Position_PID = new PIDConfig( positionPidEnable );

			CoilA_Dithering = new Dithering( coilACurrentEnable );
			CoilB_Dithering = new Dithering( coilBCurrentEnable );
		}


		/// <summary>
		/// Only "readOnly" queries for Kp, Ki or Kd reach a mask check, using the coil A PID bits.
		/// Any other function name or value name returns true.
		/// </summary>
		private bool coilPidAEnable( string functionName, string valueName )
		{
			if( functionName == "readOnly" )
			{
				switch( valueName )
				{
					case "Kp": return IsEnabled( PRM9Config.ENABLED_FUNCTION_PID_CURRA_P );
					case "Ki": return IsEnabled( PRM9Config.ENABLED_FUNCTION_PID_CURRA_I );
					case "Kd": return IsEnabled( PRM9Config.ENABLED_FUNCTION_PID_CURRA_D );
				}
			}
			return true;
		}

		private bool coilPidBEnable( string functionName, string valueName )
		{
			if( functionName == "readOnly" )
			{
				switch( valueName )
				{
					case "Kp": return IsEnabled( PRM9Config.ENABLED_FUNCTION_PID_CURRB_P );
					case "Ki": return IsEnabled( PRM9Config.ENABLED_FUNCTION_PID_CURRB_I );
					case "Kd": return IsEnabled( PRM9Config.ENABLED_FUNCTION_PID_CURRB_D );
				}
			}
			return true;
		}

		private bool positionPidEnable( string functionName, string valueName )
		{
			if( functionName == "readOnly" )
			{
				switch( valueName )
				{
					case "Kp": return IsEnabled( PRM9Config.ENABLED_FUNCTION_PID_POS_P );
					case "Ki": return IsEnabled( PRM9Config.ENABLED_FUNCTION_PID_POS_I );
					case "Kd": return IsEnabled( PRM9Config.ENABLED_FUNCTION_PID_POS_D );
				}
			}
			return true;
		}


		/// <summary>
		/// MaxCurrent is checked against the coil's own CURRENT bit, while Amplitude and Frequency
		/// fall through to the shared DITHERING bit. Any other query returns true.
		/// </summary>
		private bool coilACurrentEnable( string functionName, string valueName )
		{
			if( functionName == "readOnly" )
			{
				switch( valueName )
				{
					case "MaxCurrent": return IsEnabled( PRM9Config.ENABLED_FUNCTION_CURRENT_A );
					case "Amplitude":
					case "Frequency": return IsEnabled( PRM9Config.ENABLED_FUNCTION_DITHERING );
				}
			}
			return true;
		}

		private bool coilBCurrentEnable( string functionName, string valueName )
		{
			if( functionName == "readOnly" )
			{
				switch( valueName )
				{
					case "MaxCurrent": return IsEnabled( PRM9Config.ENABLED_FUNCTION_CURRENT_B );
					case "Amplitude":
					case "Frequency": return IsEnabled( PRM9Config.ENABLED_FUNCTION_DITHERING );
				}
			}
			return true;
		}
		//------------------------------------------------------------------------------
		// Json

		public JsonValue ToJson()
		{
			// Nested objects are serialized through their own converters. The GDT converters take
			// a flag that is true only for the sensor GDT. UserPassword has no key here.
			JsonValue data = JsonValue.CreateObject(
				"enabledTechnician", EnabledTechnician,
				"enabledUser", EnabledUser,
				"enabledFlagsTechnician", EnabledFlagsTechnician,
				"enabledFlagsUser", EnabledFlagsUser,
				"userFlags", UserFlags,
				"serviceFlags", ServiceFlags,
				"analogInputSignal", AnalogInputSignal,
				"userGDT", User_GDT.toJson( false ),
				"userNLT", User_NLT.toJson(),
				"ramp", Ramp.ToJson(),
				"positionPID", Position_PID.toJson(),
				"coilAPID", CoilA_PID.toJson(),
				"coilBPID", CoilB_PID.toJson(),
				"coilAOutput", CoilA_Dithering.ToJson(),
				"coilBOutput", CoilB_Dithering.ToJson(),
				"dac", Dac.ToJson(),
				"note", Note,
				"serviceGDT", Service_GDT.toJson( false ),
				"serviceNLT", Service_NLT.toJson(),
				"sensorGDT", Sensor_GDT.toJson( true ),
				"sensorNLT", Sensor_NLT.toJson(),
				"canBaudRate", CanBaudRate,
				"canId", CanId,
				"sensorFilter", Sensor_Filter,
				"positionDev", Position_Dev,
				"positionDevTime", Position_DevTime
				);

			// Version, type and timestamp sit beside "Data" at the root. IsValid and FromJson read
			// them from there.
			return JsonValue.CreateObject(
				"version", Version,
				"type", Type,
				"timestamp", Timestamp,
				"Data", data
				);
		}


		//------------------------------------------------------------------------------
		// ignore configurations with higher version number
		public bool IsValid()
		{
			// Rejects any other device type and any version newer than this code understands.
			// Older versions pass.
			return
				Type == DEFAULT_TYPE &&
				Version <= CURRENT_VERSION;
		}


		//------------------------------------------------------------------------------
		public static PRM9Config FromJson( JsonValue json )
		{
			// Starts from a freshly constructed config, so any key missing from the JSON keeps its
			// constructor default.
			PRM9Config self = new PRM9Config();

			self.Version = (int)JsonValue.GetNumber( json, "version", 1000000 ); // invalid version not accepted
			self.Type = (int)JsonValue.GetNumber( json, "type", -1 ); // invalid type not accepted
			self.Timestamp = (long)JsonValue.GetNumber( json, "timestamp", self.Timestamp );

			// When "Data" is absent, only the header fields and the constructor defaults are set,
			// and no flag conversion takes place.
			JsonValue data = JsonValue.Get( json, "Data" );
			if( data is not null )
			{
				self.EnabledTechnician = (UInt32)JsonValue.GetNumber( data, "enabledTechnician", self.EnabledTechnician );
				self.EnabledUser = (UInt32)JsonValue.GetNumber( data, "enabledUser", self.EnabledUser );
				self.EnabledFlagsTechnician = (UInt32)JsonValue.GetNumber( data, "enabledFlagsTechnician", self.EnabledFlagsTechnician );
				self.EnabledFlagsUser = (UInt32)JsonValue.GetNumber( data, "enabledFlagsUser", self.EnabledFlagsUser );

				self.UserFlags = (UInt32)JsonValue.GetNumber( data, "userFlags", self.UserFlags );
				self.ServiceFlags = (UInt32)JsonValue.GetNumber( data, "serviceFlags", self.ServiceFlags );
				self.AnalogInputSignal = (int)JsonValue.GetNumber( data, "analogInputSignal", self.AnalogInputSignal );

				// Nested objects are replaced wholesale by the results of their own FromJson
				// converters, not merged into the defaults.
				self.User_GDT = GdtConfig.FromJson( JsonValue.Get( data, "userGDT" ) );
				self.User_NLT = NLTConfig.FromJson( JsonValue.Get( data, "userNLT" ) );
				self.Ramp = RampConfig.FromJson( JsonValue.Get( data, "ramp" ) );
				// The callbacks are bound to the new object, not to whatever produced the JSON, so
				// the answers follow the new object's masks.
				self.Position_PID = PIDConfig.FromJson( JsonValue.Get( data, "positionPID" ), self.positionPidEnable );
				self.CoilA_PID = PIDConfig.FromJson( JsonValue.Get( data, "coilAPID" ), self.coilPidAEnable );
				self.CoilB_PID = PIDConfig.FromJson( JsonValue.Get( data, "coilBPID" ), self.coilPidBEnable );

				self.CoilA_Dithering = Dithering.FromJson( JsonValue.Get( data, "coilAOutput" ), self.coilACurrentEnable );
				self.CoilB_Dithering = Dithering.FromJson( JsonValue.Get( data, "coilBOutput" ), self.coilBCurrentEnable );

				self.Dac = DacConfig.FromJson( JsonValue.Get( data, "dac" ) );
				self.Note = JsonValue.GetString( data, "note", self.Note );
				self.UserPassword = JsonValue.GetString( data, "userPassword", self.UserPassword );

				self.Service_GDT = GdtConfig.FromJson( JsonValue.Get( data, "serviceGDT" ) );
				self.Service_NLT = NLTConfig.FromJson( JsonValue.Get( data, "serviceNLT" ) );
				self.Sensor_GDT = GdtConfig.FromJson( JsonValue.Get( data, "sensorGDT" ) );
				self.Sensor_NLT = NLTConfig.FromJson( JsonValue.Get( data, "sensorNLT" ) );

				self.CanBaudRate = (UInt32)JsonValue.GetNumber( data, "canBaudRate", self.CanBaudRate );
				self.CanId = (int)JsonValue.GetNumber( data, "canId", self.CanId );

				self.Sensor_Filter = JsonValue.GetNumber( data, "sensorFilter", self.Sensor_Filter );
				self.Position_Dev = JsonValue.GetNumber( data, "positionDev", self.Position_Dev );
				self.Position_DevTime = JsonValue.GetNumber( data, "positionDevTime", self.Position_DevTime );

				// version 2 defines new flag order, old flags will be converted if necessary
				if( self.Version <= 1 )
				{
					// Copies each version 1 service bit into its later UserFlags position. For
					// example, ServiceFlags = 0x6 (bits 1 and 2) sets SRV_FLAG_NLT and
					// SRV_FLAG_GAIN. The old bits stay set in ServiceFlags.
					self.UserFlags = Utils.SetBit( self.UserFlags, SRV_FLAG_NLT, (self.ServiceFlags & SRV_FLAG_NLT_V1) != 0 );
					self.UserFlags = Utils.SetBit( self.UserFlags, SRV_FLAG_GAIN, (self.ServiceFlags & SRV_FLAG_GAIN_V1) != 0 );
					self.UserFlags = Utils.SetBit( self.UserFlags, SRV_FLAG_OFF, (self.ServiceFlags & SRV_FLAG_OFF_V1) != 0 );
				}
			}
			return self;
		}

		//------------------------------------------------------------------------------
		// Writes the structure as a binary payload
		//
		//      @ CLV2Config.PRM9CLV2ConfigGroup.write
		//
		public void writeConfig( UtilsLib.ByteBuffer byteBuffer, int version = -1 )
		{
			// Logs the flag words in hex before anything is changed, including the
			// EnabledTechnician value from before it is overwritten below.
			CML.AppLog.Write( $"PRM9Config.writeConfig flags={UserFlags:X4}  serviceFlags={ServiceFlags:X4}" );
			CML.AppLog.Write( $"PRM9Config.writeConfig enabledTech={EnabledTechnician:X4}  enabledUsr={EnabledUser:X4}" );

			// A negative version means the application's configured target version is used.
			if( version < 0 )
				version = App.ConfigVersion;


			// version 2 defines new flag order, old flags will be converted when sending to version 1 device
			UInt32 serviceFlags = ServiceFlags;
			if( version <= 1 )
			{
				// Works on a local copy, so the ServiceFlags field is left unchanged. For example,
				// with UserFlags bit 8 set and a version 1 target, bit 2 is set in the
				// ServiceFlags value that is sent.
				serviceFlags = Utils.SetBit( serviceFlags, SRV_FLAG_NLT_V1, (UserFlags & SRV_FLAG_NLT) != 0 );
				serviceFlags = Utils.SetBit( serviceFlags, SRV_FLAG_GAIN_V1, (UserFlags & SRV_FLAG_GAIN) != 0 );
				serviceFlags = Utils.SetBit( serviceFlags, SRV_FLAG_OFF_V1, (UserFlags & SRV_FLAG_OFF) != 0 );
			}

			Version = version;
			// Type and Version are single bytes, so readConfig reads them back with Read_Byte in
			// the same order.
			byteBuffer.Write( (byte)Type );
			byteBuffer.Write( (byte)Version );
			EnabledTechnician = UInt32.MaxValue; // command to PP to update technician flags from my table
			byteBuffer.Write_BE( EnabledTechnician );
			byteBuffer.Write_BE( EnabledUser );
			byteBuffer.Write_BE( EnabledFlagsTechnician );
			byteBuffer.Write_BE( EnabledFlagsUser );
			byteBuffer.Write_BE( UserFlags );
			byteBuffer.Write_BE( serviceFlags );
			byteBuffer.Write( (byte)AnalogInputSignal );
			User_GDT.writeConfig( byteBuffer );
			User_NLT.writeConfig( byteBuffer );
			Ramp.writeConfig( byteBuffer );
			Position_PID.writeConfig( byteBuffer );
			CoilA_PID.writeConfig( byteBuffer );
			CoilB_PID.writeConfig( byteBuffer );
			CoilA_Dithering.writeConfig( byteBuffer );
			CoilB_Dithering.writeConfig( byteBuffer );
			Dac.writeConfig( byteBuffer );
			// Keeps at most 15 characters, matching the 16-character width readConfig reads. A
			// 20-character password is sent as its first 15.
			byteBuffer.Write_ZeroString( UserPassword.Length < 16 ? UserPassword : UserPassword.Substring( 0, 15 ) );
			byteBuffer.Write_ZeroString( Note.Length < 16 ? Note : Note.Substring( 0, 15 ) );
			Service_GDT.writeConfig( byteBuffer );
			Service_NLT.writeConfig( byteBuffer );
			Sensor_GDT.writeConfig( byteBuffer );
			Sensor_NLT.writeConfig( byteBuffer );

			// CAN settings exist only from version 2 on. Sending to a version 1 device skips them
			// so the payload matches that layout.
			if( version >= 2 )
			{
				byteBuffer.Write_BE( (UInt16)CanBaudRate );
				byteBuffer.Write( (byte)CanId );
			}

			if( version >= 3 )
			{
				// Percentages are scaled to fractions and sent as floats. For example,
				// Position_Dev = 100 is sent as 1.0, while the time in seconds is sent unscaled.
				byteBuffer.Write_BE( (float)(Sensor_Filter * 0.01) );
				byteBuffer.Write_BE( (float)(Position_Dev * 0.01) );
				byteBuffer.Write_BE( (float)Position_DevTime );
			}
		}

		//------------------------------------------------------------------------------
		// Reads the structure from a binary payload
		//
		//      @ CLV2Config.PRM9CLV2ConfigGroup.read
		//
		public ReadConfigResult readConfig( UtilsLib.ByteBuffer byteBuffer )
		{
			// Type is assigned before it is checked, so a rejected buffer still leaves the bad
			// type and any earlier state in this object.
			Type = byteBuffer.Read_Byte();
			if( Type != DEFAULT_TYPE )
				return ReadConfigResult.InvalidType;

			Version = byteBuffer.Read_Byte();
			if( Version > CURRENT_VERSION )
				return ReadConfigResult.InvalidVersion;

			// Must read exactly the fields writeConfig writes, in the same order and widths. Any
			// change to one method needs the same change in the other.
			EnabledTechnician = byteBuffer.Read_UInt32_BE();
			EnabledUser = byteBuffer.Read_UInt32_BE();
			EnabledFlagsTechnician = byteBuffer.Read_UInt32_BE();
			EnabledFlagsUser = byteBuffer.Read_UInt32_BE();
			UserFlags = byteBuffer.Read_UInt32_BE();
			ServiceFlags = byteBuffer.Read_UInt32_BE();
			AnalogInputSignal = byteBuffer.Read_Byte();
			User_GDT.readConfig( byteBuffer );
			User_NLT.readConfig( byteBuffer );
			Ramp.readConfig( byteBuffer );
			Position_PID.readConfig( byteBuffer );
			CoilA_PID.readConfig( byteBuffer );
			CoilB_PID.readConfig( byteBuffer );
			CoilA_Dithering.readConfig( byteBuffer );
			CoilB_Dithering.readConfig( byteBuffer );
			Dac.readConfig( byteBuffer );
			// Both strings are read from 16-wide fields, the counterpart of the 15-character limit
			// in writeConfig.
			UserPassword = byteBuffer.Read_ZeroString( 16, false );
			Note = byteBuffer.Read_ZeroString( 16, false );
			Service_GDT.readConfig( byteBuffer );
			Service_NLT.readConfig( byteBuffer );
			Sensor_GDT.readConfig( byteBuffer );
			Sensor_NLT.readConfig( byteBuffer );

			// Sections for version 2 and 3 are read only when the stored version includes them.
			// For older payloads these properties keep their earlier values.
			if( Version >= 2 )
			{
				CanBaudRate = byteBuffer.Read_UInt16_BE();
				CanId = byteBuffer.Read_Byte();
			}

			if(Version >= 3)
			{
				// Reverses the fraction scaling. For example, a stored 0.70 becomes Sensor_Filter
				// = 70.
				Sensor_Filter = byteBuffer.Read_Single_BE() * 100;
				Position_Dev = byteBuffer.Read_Single_BE() * 100;
				Position_DevTime = byteBuffer.Read_Single_BE();
			}

			// version 2 defines new flag order, old flags will be converted if necessary
			if( Version <= 1 )
			{
				// Moves version 1 service bits into UserFlags, just as FromJson does, so both load
				// paths give the same flag layout.
				UserFlags = Utils.SetBit( UserFlags, SRV_FLAG_NLT, (ServiceFlags & SRV_FLAG_NLT_V1) != 0 );
				UserFlags = Utils.SetBit( UserFlags, SRV_FLAG_GAIN, (ServiceFlags & SRV_FLAG_GAIN_V1) != 0 );
				UserFlags = Utils.SetBit( UserFlags, SRV_FLAG_OFF, (ServiceFlags & SRV_FLAG_OFF_V1) != 0 );
			}

			// Runs after every field has been assigned. On InvalidSize this object has already
			// been filled from the oversized or short buffer.
			if( byteBuffer.Available != 0 || byteBuffer.Overflow )
				return ReadConfigResult.InvalidSize;

			return ReadConfigResult.OK;
		}

		//------------------------------------------------------------------------------
		public static long GetTimestamp()
		{
			// Floors the elapsed UTC time since 1970 to whole seconds, the unit used in the JSON
			// timestamp.
			var utcStart = new DateTime( 1970, 1, 1, 0, 0, 0, DateTimeKind.Utc );
			return (long)Math.Floor( (DateTime.Now.ToUniversalTime() - utcStart).TotalSeconds );
		}

		//------------------------------------------------------------------------------
		public PRM9Config clone()
		{
			// Copies through JSON, so only what ToJson emits survives. UserPassword has no key, so
			// the copy keeps its constructor default.
			return FromJson( ToJson() );
		}


		//------------------------------------------------------------------------------
		public string ToComparableString()
		{
			// Drops the timestamp and the note so that two configs differing only in those compare
			// equal as strings.
			JsonValue json = ToJson();
			json.Remove( "timestamp" );
			json.Remove( "serviceCalib" );
			json.Remove( "serialNumber" );
			var dataJson = json.Get( "Data" );
			dataJson?.Remove( "note" );
			return json.ToString();
		}

		//------------------------------------------------------------------------------
		public object GetValue( string name, int index = 0 )
		{
			// Looks up a public property first, then a public field. With the default index 0, the
			// index array is empty and the property is read as a plain one.
			PropertyInfo prop = GetType().GetProperty( name );
			if( prop is not null ) return prop.GetValue( this, new object[index] );

			FieldInfo field = GetType().GetField( name );
			if( field is not null )
			{
				object val = field.GetValue( this );
				// For array fields the element at index is returned. An index outside the array
				// throws.
				if( val is double[] arrD ) return arrD[index];
				if( val is Int64[] arrI ) return arrI[index];
				if( val is Int32[] arrI2 ) return arrI2[index];
				if( val is bool[] arrB ) return arrB[index];
				if( val is string[] arrS ) return arrS[index];
				return val;
			}
			// Returns null when no public property or field has that name.
			return null;
		}

		//------------------------------------------------------------------------------
		public void SetValue( string name, dynamic value, int index = 0 )
		{
			// Uses the same lookup order as GetValue. Because value is dynamic, conversion to the
			// target type happens at run time and throws if it cannot be done.
			PropertyInfo prop = GetType().GetProperty( name );
			if( prop is not null )
			{
				prop.SetValue( this, value, new object[index] );
				return;
			}

			FieldInfo field = GetType().GetField( name );
			if( field is not null )
			{
				object val = field.GetValue( this );
				if( val is double[] arrD )
				{
					// Array fields are changed in place, element by element, so the field keeps
					// referring to the same array.
					arrD[index] = value;
					return;
				}
				if( val is Int64[] arrI )
				{
					arrI[index] = value;
					return;
				}
				if( val is Int32[] arrI2 )
				{
					arrI2[index] = value;
					return;
				}
				if( val is bool[] arrB )
				{
					arrB[index] = value;
					return;
				}
				if( val is string[] arrS )
				{
					arrS[index] = value;
					return;
				}
				// Non-array fields are replaced as a whole. A name that matches nothing is ignored
				// without error.
				field.SetValue( this, value );
			}
		}
	}
}
