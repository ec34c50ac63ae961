/*
 * Presents the controller configuration as bindable properties. Each setting has a value and
 * companion _isVisible, _isEnabled or _isReadOnly members, computed from the current access level
 * and from other settings. Boolean switches are views onto single bits of UserFlags or
 * ServiceFlags. Their setters go through setUserFlag or setServiceFlag, and because a property
 * setter discards the bool result, a refused write leaves the bit unchanged without any error.
 * Numeric calibration values forward to the Service_GDT, User_GDT and Sensor_GDT objects and hold
 * no state of their own. The analog input modes on offer depend on SingleCoilConfig, which is
 * itself a service flag bit.
 */
using JsonLParser;
using PRM9.SDI12;
using PRM9_mobile.Objects;
using QUANETIX.Objects;
using System;
using System.Collections.Generic;

namespace QUANETIX.Objects
{
	public partial class PRM9Config
	{
	#region isService + useSigleCoil

		/// <summary>
		/// True only when App.UILevel ranks above Technician. This is the same test setServiceFlag
		/// uses, so every service-only control that is shown here can also be written.
		/// </summary>
		public bool isService => App.UILevel > CmdAuthResp.CmdAuthResult.Technician;

		//------------------------------------------------------------------------------
		[ValueInfo(name: "SW_SINGLE_COIL")]
		public bool useSigleCoil { get => (ServiceFlags & SERVICE_FLAG_SINGLE_COIL_CFG) != 0; set => setServiceFlag(SERVICE_FLAG_SINGLE_COIL_CFG, value); }

		private static readonly string useSigleCoil_True = "single coil";
		private static readonly string useSigleCoil_False = "two coils";
		//------------------------------------------------------------------------------
		public bool useSigleCoil_isVisible => isService;

		//------------------------------------------------------------------------------
		public bool useSigleCoil_isEnabled => useNolinSen;
		#endregion
	#region AnalogInputSignal
		/// <summary>
		/// The default mode is one of the entries in the two-coil list of AnalogInputSignal_Items
		/// and is not in the single-coil list.
		/// </summary>
		[ValueInfo(name: "ain_mode", valueFlags: ValueInfoAttribute.ValueInfoFlags.ENUM_LIST)]
		public int AnalogInputSignal { get; set; } = (int)Ain_mode.AIN_020mABipolar1010mA;

		//------------------------------------------------------------------------------
		public bool AnalogInputSignal_isReadOnly => !IsEnabled(ENABLED_FUNCTION_TYPE_OF_SIGNAL);

		//------------------------------------------------------------------------------
		public List<EnumAccessorItem> AnalogInputSignal_Items
		{
			// The list is rebuilt on every read, with group headers placed among the mode entries.
			// Switching the single-coil bit changes which list is offered but leaves the stored
			// AnalogInputSignal value as it was.
			get
			{
				if( SingleCoilConfig )
				{
					return new List<EnumAccessorItem>()
					{
						new EnumAccessorGroup( EnumAccessorGroup.GroupType.voltage_signal, "GroupBoxW01_VoltageSignal" ),
						new EnumAccessorItem( (int)Ain_mode.AIN_010VUnipolar , "AIN_010VUnipolar" ),
						new EnumAccessorItem( (int)Ain_mode.AIN_10V10VUnipolar , "AIN_10V10VUnipolar" ),
						new EnumAccessorItem( (int)Ain_mode.AIN_05VUnipolar , "AIN_05VUnipolar" ),
						new EnumAccessorGroup( EnumAccessorGroup.GroupType.current_signal, "GroupBoxW01_CurrentSignal" ),
						new EnumAccessorItem( (int)Ain_mode.AIN_020mAUnipolar , "AIN_020mAUnipolar" ),
						new EnumAccessorItem( (int)Ain_mode.AIN_420mAUnipolar , "AIN_420mAUnipolar" ),
						new EnumAccessorItem( (int)Ain_mode.AIN_1010mAUnipolar , "AIN_1010mAUnipolar" ),
					};
				}
				else
				{
					return new List<EnumAccessorItem>()
					{
						new EnumAccessorGroup( EnumAccessorGroup.GroupType.voltage_signal, "GroupBoxW01_VoltageSignal" ),
						new EnumAccessorItem( (int)Ain_mode.AIN_010VBipolar55V , "AIN_010VBipolar55V" ),
						new EnumAccessorItem( (int)Ain_mode.AIN_1010VBipolar010V , "AIN_1010VBipolar010V" ),
						new EnumAccessorItem( (int)Ain_mode.AIN_Ucc210VBipolar , "AIN_Ucc210VBipolar" ),
						new EnumAccessorItem( (int)Ain_mode.AIN_Ucc25VBipolar , "AIN_Ucc25VBipolar" ),
						new EnumAccessorItem( (int)Ain_mode.AIN_05VBipolar2525V , "AIN_05VBipolar2525V" ),
						new EnumAccessorGroup( EnumAccessorGroup.GroupType.current_signal, "GroupBoxW01_CurrentSignal" ),
						new EnumAccessorItem( (int)Ain_mode.AIN_020mABipolar1010mA , "AIN_020mABipolar1010mA" ),
						new EnumAccessorItem( (int)Ain_mode.AIN_420mABipolar128mA , "AIN_420mABipolar128mA" ),
						new EnumAccessorItem( (int)Ain_mode.AIN_1010mABipolar010mA , "AIN_1010mABipolar010mA" ),
					};
				}
			}
		}

		//------------------------------------------------------------------------------
		public bool AnalogInputSignal_isVisible => true;
		#endregion
	#region UserFlags
		/// <summary>
		/// Changes the bits of mask in UserFlags only if isEnabledUserFlag(mask) allows all of
		/// them, and returns whether the change was allowed. For example, with UserFlags = 0 and
		/// mask = USER_FLAG_RANGE_INVERT (2), setting true gives UserFlags = 2 when the mask is
		/// enabled; otherwise UserFlags stays 0 and false is returned.
		/// </summary>
		public bool setUserFlag( UInt32 mask, bool setFlag )
		{
			bool result = isEnabledUserFlag( mask );
			if( result )
			{
				if( setFlag )
					UserFlags |= mask;
				else
					UserFlags &= ~mask;
			}
			return result;
		}
		#endregion
	#region ServiceFlags
		/// <summary>
		/// Unlike setUserFlag, this is gated only on the UI level and never on an Enabled mask.
		/// Below the level above Technician, any service flag write is refused and returns false,
		/// and ServiceFlags keeps its value.
		/// </summary>
		public bool setServiceFlag( UInt32 mask, bool setFlag )
		{
			bool result = App.UILevel > CmdAuthResp.CmdAuthResult.Technician;
			if( result )
			{
				if( setFlag )
					ServiceFlags |= mask;
				else
					ServiceFlags &= ~mask;
			}
			return result;
		}
		#endregion
	#region Polarity Invert

		/// <summary>
		/// Stored as bit 0 of UserFlags.
		/// </summary>
		[ValueInfo(name: "INVPOL")]
		public bool polarityInvert { get => (UserFlags & USER_FLAG_POLARITY_INVERT) != 0; set => setUserFlag( PRM9Config.USER_FLAG_POLARITY_INVERT, value ); }

		private readonly string polarityInvert_True = "POLARITY_NEGATIVE";
		private readonly string polarityInvert_False = "POLARITY_POSITIVE";
		/// <summary>
		/// Uses the same check as the setter, so a control reported read-only is exactly one whose
		/// writes would be refused.
		/// </summary>
		public bool polarityInvert_isReadOnly => !isEnabledUserFlag( USER_FLAG_POLARITY_INVERT );
		#endregion
	#region Range Invert
		[ValueInfo(name: "INVSETP")]
		public bool RangeInvert { get => (UserFlags & USER_FLAG_RANGE_INVERT) != 0; set => setUserFlag( PRM9Config.USER_FLAG_RANGE_INVERT, value ); }

		private readonly string RangeInvert_True = "RANGE_INVERTED";
		private readonly string RangeInvert_False = "RANGE_NORMAL";
		public bool RangeInvert_isReadOnly => !isEnabledUserFlag( USER_FLAG_RANGE_INVERT );
		#endregion
	#region AnalogInputSignal mapToConfig
		/// <summary>
		/// Maps both ways unchanged, so the control value and the stored mode number are the same
		/// integer.
		/// </summary>
		public int AnalogInputSignal_MapToControl() // called from config to ctrl mapping
		{
			return AnalogInputSignal;
		}

		// called from ctrl to config mapping
		//
		public void AnalogInputSignal_MapToConfig( int value )
		{
			AnalogInputSignal = value;
		}

		/// <summary>
		/// The split follows SingleCoilConfig just as AnalogInputSignal_Items does. The two
		/// returned sets share no value.
		/// </summary>
		public HashSet<int> AnalogInputSignal_Values()
		{
			if( SingleCoilConfig )
			{
				return new HashSet<int>() { 0, 2, 4, 6, 8, 12 };
			}
			else
			{
				return new HashSet<int>() { 1, 3, 5, 7, 9, 10, 11, 13 };
			}
		}
		#endregion
	#region Error Output

		/// <summary>
		/// The stored bit has the opposite sense. Setting errorOutput = true clears
		/// USER_FLAG_NO_ERROR_OUTPUT (bit 10), and the getter returns true while that bit is 0.
		/// </summary>
		[ValueInfo(name: "OUTPUT_ERROR")]
		public bool errorOutput { get => (UserFlags & USER_FLAG_NO_ERROR_OUTPUT) == 0; set => setUserFlag( USER_FLAG_NO_ERROR_OUTPUT, !value ); }
		private static readonly string errorOutput_True = "DisableOutput";
		private static readonly string errorOutput_False = "NoAction";
		public bool errorOutput_isReadOnly => !isEnabledUserFlag( USER_FLAG_NO_ERROR_OUTPUT );
		#endregion
	#region use Threshold service

		/// <summary>
		/// Bit 0 of ServiceFlags, so only levels above Technician can change it.
		/// </summary>
		[ValueInfo(name: "SW_THR_SETP_CAL")]
		public bool useThrService { get => (ServiceFlags & SERVICE_FLAG_THR) != 0; set => setServiceFlag( SERVICE_FLAG_THR, value ); }

		private static readonly string useThrService_True = "enabled";
		private static readonly string useThrService_False = "disabled";
		//------------------------------------------------------------------------------

		public bool useThrService_isVisible => isService;

		//------------------------------------------------------------------------------

		public bool useThrService_isEnabled => useThrService;

		#endregion
	#region Threshold User / Service

		/// <summary>
		/// Service-level threshold kept in Service_GDT. UserThreshold below uses the field of the
		/// same name in User_GDT, so the two values are independent.
		/// </summary>
		[ValueInfo( name: "Service_GDT.Threshold", format: "0.0", unit: "%" )]
		public double Threshold { get => Service_GDT.Threshold; set => Service_GDT.Threshold = value; }

		/// <summary>
		/// Bounds of 0 to 100 percent. The property setter itself does not clamp to them.
		/// </summary>
		private static readonly DoubleLimits Threshold_Limits = new DoubleLimits() { min = 0, max = 100 };
		//------------------------------------------------------------------------------

		public bool Threshold_isVisible => isService;

		//------------------------------------------------------------------------------

		public bool Threshold_isEnabled => useThrService;

		[ValueInfo( name: "Threshold", format: "0.0", unit: "%" )]
		public double UserThreshold { get => User_GDT.Threshold; set => User_GDT.Threshold = value; }
		private static readonly DoubleLimits UserThreshold_Limits = new DoubleLimits() { min = 0, max = 100 };
		/// <summary>
		/// Governed by the enabled-function masks through IsEnabled, not by the flag masks that
		/// govern the switches.
		/// </summary>
		public bool UserThreshold_isReadOnly => !IsEnabled( ENABLED_FUNCTION_THRESHOLD );
		#endregion
	#region use NonLinearity Service - setpoint

		/// <summary>
		/// Although this is a service switch, it is stored in UserFlags at bit 7 and goes through
		/// setUserFlag. Both default flag masks leave bit 7 out, so at Technician and User level
		/// the write is refused unless a loaded configuration has changed those masks.
		/// </summary>
		[ValueInfo(name: "SW_NOLIN_SETP_CAL")]
		public bool useNolinSetpCal { get => (UserFlags & SRV_FLAG_NLT) != 0; set => setUserFlag( SRV_FLAG_NLT, value ); }

		private static readonly string useNolinSetpCal_True = "enabled";
		private static readonly string useNolinSetpCal_False = "disabled";
		//------------------------------------------------------------------------------
		public bool useNolinSetpCal_isVisible => isService;

		//------------------------------------------------------------------------------
		public bool useNolinSetpCal_isEnabled => useNolinSetpCal;

		//------------------------------------------------------------------------------

		public bool Service_NLT_isVisible => isService;

		//------------------------------------------------------------------------------
		public bool Service_NLT_isEnabled => useNolinSetpCal;


		/// <summary>
		/// Bit 2 of UserFlags. Its read-only state comes from ENABLED_FUNCTION_NLT rather than from
		/// the flag masks that decide whether the setter succeeds.
		/// </summary>
		[ValueInfo(name: "SW_NOLIN_SETP")]
		public bool useUserNlt { get => (UserFlags & USER_FLAG_USE_NLT) != 0; set => setUserFlag( USER_FLAG_USE_NLT, value ); }

		private static readonly string useUserNlt_True = "enabled";
		private static readonly string useUserNlt_False = "disabled";
		//------------------------------------------------------------------------------

		public bool useUserNlt_isReadOnly => !IsEnabled( ENABLED_FUNCTION_NLT );

		//------------------------------------------------------------------------------

		public bool useUserNlt_isEnabled => useUserNlt;

		//------------------------------------------------------------------------------

		public bool User_NLT_isEnabled => useUserNlt;


		//------------------------------------------------------------------------------

		public bool User_NLT_isReadOnly => !IsEnabled( ENABLED_FUNCTION_NLT );
		#endregion
	#region use Gain setpoint

		/// <summary>
		/// Stored at bit 8 of UserFlags, which is left out of both default flag masks in the same
		/// way as the nonlinearity service switch.
		/// </summary>
		[ValueInfo( name: "SW_GAIN_SETP_CAL" )]
		public bool useGainService { get => (UserFlags & SRV_FLAG_GAIN) != 0; set => setUserFlag( SRV_FLAG_GAIN, value ); }

		private static readonly string useGainService_True = "enabled";
		private static readonly string useGainService_False = "disabled";

		//------------------------------------------------------------------------------

		public bool useGainService_isVisible => isService;

		//------------------------------------------------------------------------------

		public bool useGainService_isEnabled => useGainService;
		#endregion
	#region positive Gain

		/// <summary>
		/// Service-level gain in Service_GDT, bounded to 0 to 4 and shown with two decimals. Its
		/// enabled state follows useGainService.
		/// </summary>
		[ValueInfo( name: "Service_GDT.PositiveGain", format: "0.00" )]
		public double PositiveGain { get => Service_GDT.PositiveGain; set => Service_GDT.PositiveGain = value; }
		private static readonly DoubleLimits PositiveGain_Limits = new DoubleLimits() { min = 0, max = 4 };

		//------------------------------------------------------------------------------
		public bool PositiveGain_isVisible => isService;

		//------------------------------------------------------------------------------
		public bool PositiveGain_isEnabled => useGainService;

		/// <summary>
		/// User-level counterpart stored in User_GDT. Its read-only state depends on
		/// ENABLED_FUNCTION_POSITIVE_GAIN.
		/// </summary>
		[ValueInfo( name: "PositiveGain", format: "0.00" )]
		public double UserPositiveGain { get => User_GDT.PositiveGain; set => User_GDT.PositiveGain = value; }
		private static readonly DoubleLimits UserPositiveGain_Limits = new DoubleLimits() { min = 0, max = 4 };
		public bool UserPositiveGain_isReadOnly => !IsEnabled( ENABLED_FUNCTION_POSITIVE_GAIN );
		#endregion
	#region negative Gain
		//------------------------------------------------------------------------------
		[ValueInfo( name: "Service_GDT.NegativeGain", format: "0.00" )]
		public double NegativeGain { get => Service_GDT.NegativeGain; set => Service_GDT.NegativeGain = value; }
		/// <summary>
		/// Same 0 to 4 bounds as the positive gain, which the setter does not enforce.
		/// </summary>
		private static readonly DoubleLimits NegativeGain_Limits = new DoubleLimits() { min = 0, max = 4 };
		//------------------------------------------------------------------------------
		public bool NegativeGain_isVisible => isService;

		//------------------------------------------------------------------------------

		public bool NegativeGain_isEnabled => useGainService;
		#endregion
	#region negative Gain
		/// <summary>
		/// User-level negative gain in User_GDT, separate from the service value in Service_GDT.
		/// </summary>
		[ValueInfo( name: "NegativeGain", format: "0.00" )]
		public double UserNegativeGain { get => User_GDT.NegativeGain; set => User_GDT.NegativeGain = value; }
		private static readonly DoubleLimits UserNegativeGain_Limits = new DoubleLimits() { min = 0, max = 4 };
		public bool UserNegativeGain_isReadOnly => !IsEnabled( ENABLED_FUNCTION_NEGATIVE_GAIN );
		#endregion
	#region use Offseet service

		/// <summary>
		/// Stored at bit 9 of UserFlags, which is also left out of both default flag masks.
		/// </summary>
		[ValueInfo( name: "SW_OFF_SETP_CAL" )]
		public bool useOffsetService { get => (UserFlags & SRV_FLAG_OFF) != 0; set => setUserFlag( SRV_FLAG_OFF, value ); }

		private static readonly string useOffsetService_True = "enabled";
		private static readonly string useOffsetService_False = "disabled";

		//------------------------------------------------------------------------------
		public bool useOffsetService_isVisible => isService;

		//------------------------------------------------------------------------------
		public bool useOffsetService_isEnabled => useOffsetService;
		#endregion
	#region Positive Offset Service

		/// <summary>
		/// Service deadband in whole percent, from 0 to 100. It is enabled only while
		/// useOffsetService is on.
		/// </summary>
		[ValueInfo( name: "Service_GDT.PositiveDeadband", format: "0", unit: "%" )]
		public double PositiveDeadband { get => Service_GDT.PositiveDeadband; set => Service_GDT.PositiveDeadband = value; }
		private static readonly DoubleLimits PositiveDeadband_Limits = new DoubleLimits() { min = 0, max = 100 };
		//------------------------------------------------------------------------------
		public bool PositiveDeadband_isVisible => isService;

		//------------------------------------------------------------------------------

		public bool PositiveDeadband_isEnabled => useOffsetService;

		[ValueInfo( name: "Service_GDT.NegativeDeadband", format: "0", unit: "%" )]
		public double NegativeDeadband { get => Service_GDT.NegativeDeadband; set => Service_GDT.NegativeDeadband = value; }
		private static readonly DoubleLimits NegativeDeadband_Limits = new DoubleLimits() { min = 0, max = 100 };
		//------------------------------------------------------------------------------
		public bool NegativeDeadband_isVisible => isService;

		//------------------------------------------------------------------------------

		public bool NegativeDeadband_isEnabled => useOffsetService;
		#endregion
	#region Positive Offset
		/// <summary>
		/// User-level deadband in User_GDT. It is gated by ENABLED_FUNCTION_POSITIVE_DEADBAND,
		/// whereas the negative side below is gated by ENABLED_FUNCTION_NEGATIVE_DEADBAND.
		/// </summary>
		[ValueInfo( name: "PositiveDeadband", format: "0", unit: "%" )]
		public double UserPositiveDeadband { get => User_GDT.PositiveDeadband; set => User_GDT.PositiveDeadband = value; }
		private static readonly DoubleLimits UserPositiveDeadband_Limits = new DoubleLimits() { min = 0, max = 100 };
		//------------------------------------------------------------------------------
		public bool UserPositiveDeadband_isReadOnly => !IsEnabled( ENABLED_FUNCTION_POSITIVE_DEADBAND );
		#endregion
	#region Negative Offset
		[ValueInfo( name: "NegativeDeadband", format: "0", unit: "%" )]
		public double UserNegativeDeadband { get => User_GDT.NegativeDeadband; set => User_GDT.NegativeDeadband = value; }
		private static readonly DoubleLimits UserNegativeDeadband_Limits = new DoubleLimits() { min = 0, max = 100 };
		public bool UserNegativeDeadband_isReadOnly => !IsEnabled( ENABLED_FUNCTION_NEGATIVE_DEADBAND );
		#endregion
	#region Inverse Polarity Feedback

		/// <summary>
		/// Bit 4 of ServiceFlags, writable only above Technician.
		/// </summary>
		[ValueInfo(name: "INVPOLSEN")]
		public bool InvPolSen { get => (ServiceFlags & SERVICE_FLAG_INV_POL_SEN) != 0; set => setServiceFlag( SERVICE_FLAG_INV_POL_SEN, value ); }

		private static readonly string InvPolSen_True = "POLARITY_NEGATIVE";
		private static readonly string InvPolSen_False = "POLARITY_POSITIVE";
		//------------------------------------------------------------------------------

		public bool InvPolSen_isVisible => isService;
		#endregion
	#region Offset

		/// <summary>
		/// Stored in the Threshold field of Sensor_GDT. Unlike the other thresholds, its allowed
		/// range of -100 to 100 includes negative values.
		/// </summary>
		[ValueInfo( name: "Position.Offset", format: "0.00", unit: "%" )]
		public double PositionOffset { get => Sensor_GDT.Threshold; set => Sensor_GDT.Threshold = value; }
		private static readonly DoubleLimits PositionOffset_Limits = new DoubleLimits() { min = -100, max = 100 };
		//------------------------------------------------------------------------------

		public bool PositionOffset_isVisible => isService;
		#endregion
	#region Positive Gain

		/// <summary>
		/// Sensor-side gains reuse the PositiveGain and NegativeGain fields of Sensor_GDT, with the
		/// same 0 to 4 bounds as the setpoint gains.
		/// </summary>
		[ValueInfo( name: "Position.PositiveGain", format: "0.00" )]
		public double PositionPositiveGain { get => Sensor_GDT.PositiveGain; set => Sensor_GDT.PositiveGain = value; }
		private static readonly DoubleLimits PositionPositiveGain_Limits = new DoubleLimits() { min = 0, max = 4 };
		//------------------------------------------------------------------------------

		public bool PositionPositiveGain_isVisible => isService;
		#endregion
	#region Negative Gain

		[ValueInfo( name: "Position.NegativeGain", format: "0.00" )]
		public double PositionNegativeGain { get => Sensor_GDT.NegativeGain; set => Sensor_GDT.NegativeGain = value; }
		private static readonly DoubleLimits PositionNegativeGain_Limits = new DoubleLimits() { min = 0, max = 4 };
		//------------------------------------------------------------------------------

		public bool PositionNegativeGain_isVisible => isService;
		#endregion
	#region use NonLinearity sensor

		/// <summary>
		/// Bit 5 of ServiceFlags. Besides enabling the sensor nonlinearity table, it also decides
		/// whether the single-coil switch is enabled.
		/// </summary>
		[ValueInfo(name: "SW_NOLIN_SEN")]
		public bool useNolinSen { get => (ServiceFlags & SERVICE_FLAG_NLT_SEN) != 0; set => setServiceFlag( SERVICE_FLAG_NLT_SEN, value ); }

		private static readonly string useNolinSen_True = "enabled";
		private static readonly string useNolinSen_False = "disabled";
		//------------------------------------------------------------------------------

		public bool useNolinSen_isVisible => isService;

		//------------------------------------------------------------------------------

		public bool useNolinSen_isEnabled => useNolinSen;

		/// <summary>
		/// Another name for useSigleCoil, so it reads and writes the same ServiceFlags bit 6 under
		/// the same level check.
		/// </summary>
		public bool SingleCoilConfig 
		{ 
			get => useSigleCoil; 
			set => useSigleCoil = value; 
		}

		/// <summary>
		/// Bit 31 of ServiceFlags, changed through setServiceFlag like the other service switches.
		/// </summary>
		public bool RamOnlyConfig
		{
			get => (ServiceFlags & PRM9Config.SERVICE_FLAG_RAM_ONLY_CONFIG) != 0; 
			set => setServiceFlag( SERVICE_FLAG_RAM_ONLY_CONFIG, value ); 
		}

		//------------------------------------------------------------------------------

		public bool Sensor_NLT_isVisible => isService;

		//------------------------------------------------------------------------------

		public bool Sensor_NLT_isEnabled => useNolinSen;
		#endregion
	#region Sensor Noise filter

		/// <summary>
		/// Held as a percentage. From version 3 on, writeConfig sends it as a fraction, so the
		/// default 70 is sent as 0.70 and readConfig multiplies it back by 100.
		/// </summary>
		[ValueInfo(format: "0.00", unit: "%")]
		public double Sensor_Filter { get; set; } = 70;
		public static readonly DoubleLimits Sensor_Filter_Limits = new DoubleLimits() { min = 0, max = 100 };
		//------------------------------------------------------------------------------

		public bool Sensor_Filter_isVisible => isService;

		#endregion
	#region button use Position PID

		/// <summary>
		/// Bit 4 of UserFlags. Its read-only state comes from ENABLED_FUNCTION_PID_POS.
		/// </summary>
		[ValueInfo(name: "SW_PID_POSITION")]
		public bool usePidPosition { get => (UserFlags & USER_FLAG_ENABLE_PID_POS) != 0; set => setUserFlag( USER_FLAG_ENABLE_PID_POS, value ); }

		private static readonly string usePidPosition_True = "enabled";
		private static readonly string usePidPosition_False = "disabled";
		//------------------------------------------------------------------------------

		public bool usePidPosition_isReadOnly => !IsEnabled( ENABLED_FUNCTION_PID_POS );

		//------------------------------------------------------------------------------

		public bool usePidPosition_isEnabled => usePidPosition;

		#endregion
	#region button Position PID - V I
		//------------------------------------------------------------------------------
		[ValueInfo]
		public PIDConfig Position_PID { get; set; }

		/// <summary>
		/// The whole block follows usePidPosition. Whether each of Kp, Ki and Kd is read-only is
		/// answered separately by the positionPidEnable callback given to PIDConfig.
		/// </summary>
		public bool Position_PID_isEnabled => usePidPosition;

		#endregion

		#region Position Deviation Maximum limit/threshold - Position_Dev_Threshold

		/// <summary>
		/// A percentage sent as a fraction from version 3 on, so the default 100 becomes 1.0.
		/// </summary>
		[ValueInfo( format: "0.00", unit: "%" )]
		public double Position_Dev { get; set; } = 100;
		public static readonly DoubleLimits Position_Dev_Limits = new DoubleLimits() { min = 0, max = 100 };

		//------------------------------------------------------------------------------

		public bool Position_Dev_isVisible => isService;
		#endregion
		#region Position Deviation Maximum duration time - Position_Dev_Timeout

		/// <summary>
		/// Seconds, sent unscaled from version 3 on, with bounds of 0 to 120.
		/// </summary>
		[ValueInfo( format: "0.00", unit: "s" )]
		public double Position_DevTime { get; set; } = 45;
		public static readonly DoubleLimits Position_DevTime_Limits = new DoubleLimits() {min = 0, max = 120};

		//------------------------------------------------------------------------------
		public bool Position_DevTime_isVisible => isService;
		#endregion
	#region CAN bus baud rate

		/// <summary>
		/// Written as a 16-bit big-endian value and only for version 2 or later.
		/// </summary>
		public uint CanBaudRate { get; set; } = 125;

		#endregion

	#region CAN bus node id

		/// <summary>
		/// Written as a single byte for version 2 or later, so any value above 255 keeps only its
		/// low 8 bits.
		/// </summary>
		public int CanId { get; set; } = 11;

		#endregion

	#region button use Current PID

		/// <summary>
		/// Bit 3 of UserFlags. It enables both coil current PID blocks together.
		/// </summary>
		[ValueInfo( name: "SW_PID_CURRENT" )]
		public bool usePidCurrent { get => (UserFlags & USER_FLAG_ENABLE_PID_CURR) != 0; set => setUserFlag( USER_FLAG_ENABLE_PID_CURR, value ); }

		private static readonly string usePidCurrent_True = "enabled";
		private static readonly string usePidCurrent_False = "disabled";

		//---------------------------------
		public bool usePidCurrent_isReadOnly => !IsEnabled( ENABLED_FUNCTION_PID_CURR );

		//------------------------------------------------------------------------------

		public bool usePidCurrent_isEnabled => usePidCurrent;

		#endregion
	#region button Current PID - Coil A NI

		/// <summary>
		/// Whether each Kp, Ki and Kd entry is read-only comes from coilPidAEnable, which checks
		/// the CURRA bits. Coil B uses its own CURRB bits.
		/// </summary>
		[ValueInfo]
		public PIDConfig CoilA_PID { get; set; }

		public bool CoilA_PID_isEnabled => usePidCurrent;

		#endregion
	#region button Current PID - Coil B NI

		[ValueInfo]
		public PIDConfig CoilB_PID { get; set; }
		public bool CoilB_PID_isEnabled => usePidCurrent;

		#endregion
	#region Coil A
		/// <summary>
		/// Whether MaxCurrent is read-only depends on each coil's CURRENT bit, while Amplitude and
		/// Frequency share the DITHERING bit for both coils.
		/// </summary>
		[ValueInfo]
		public Dithering CoilA_Dithering { get; set; }

		#endregion
	#region Coil B
		[ValueInfo]
		public Dithering CoilB_Dithering { get; set; }

		#endregion
	}
}
