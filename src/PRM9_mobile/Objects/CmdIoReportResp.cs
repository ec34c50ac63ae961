/*
 * Decodes one periodic I/O report into named values for display and plotting. The payload is a
 * fixed big-endian sequence in two parts. The I/O-board part holds a timestamp, flags, uptime, the
 * set-point chain, supply voltages and temperature. The control-board part holds a timestamp,
 * flags, input voltage, temperature, then position, current, PWM and sensor values. Every float
 * passes through roundSignle before it is stored, and the Flags property joins the two flag words
 * into one 64-bit FlagsEnum view. The unit and limit table chosen for AinSetp switch between
 * voltage and current according to one of those flag bits.
 */
using System;
using System.Linq;
using System.Windows;
using QUANETIX.Objects;
using UtilsLib;

namespace PRM9_mobile.Objects
{
 public class CmdIoReportResp : PRM9AuthCommand
 {
  public byte Version;
  public UInt32 UpTime;

  public double TimestampIO;
  public UInt32 FlagsIO;

  /// <summary>
  /// Format strings use the three-section .NET numeric form (positive;negative;zero). With
  /// "+0.0;-0.0; 0.0", 12.34 shows as +12.3, -0.5 as -0.5, and zero as " 0.0" padded to line up
  /// with signed values.
  /// </summary>
  [ValueInfo(name = "ain_setp", format = "+0.00;-0.00; 0.00")]
  public double AinSetp;

  [ValueInfo(name = "inv_setp",
     format = "+0.0;-0.0; 0.0",
     unit = "%")]
  public double InvSetp;

  [ValueInfo(name = "thr_setp",
     format = "+0.0;-0.0; 0.0",
     unit = "%")]
  public double ThrSetp;

  [ValueInfo(name = "nolin_setp",
     format = "+0.0;-0.0; 0.0",
     unit = "%")]
  public double NolinSetp;

  [ValueInfo(name = "ramp_setp",
     format = "+0.0;-0.0; 0.0",
     unit = "%")]
  public double RampSetp;

  [ValueInfo(name = "gain_setp",
     format = "+0.0;-0.0; 0.0",
     unit = "%")]
  public double GainSetp;

  [ValueInfo(name = "off_setp",
     format = "+0.0;-0.0; 0.0",
     unit = "%")]
  public double OffSetp;

  [ValueInfo(format = "+0.00;-0.00;0", unit = " V",
   valueFlags =
    ValueInfoAttribute.ValueInfoFlags.SECTION_SEPARATOR |
    ValueInfoAttribute.ValueInfoFlags.NO_GRAPH)]
  public double V12P;

  [ValueInfo(format = "+0.00;-0.00;0", unit = " V",
   valueFlags =
    ValueInfoAttribute.ValueInfoFlags.NO_GRAPH)]
  public double V12M;

  [ValueInfo(format = "+0.00;-0.00;0", unit = " V",
   valueFlags =
    ValueInfoAttribute.ValueInfoFlags.NO_GRAPH)]
  public double McuUcc;

  // Control
  [Flags]
  public enum FlagsEnum : ulong
  {
   /// <summary>
   /// Values below bit 32 come from FlagsIO and values from bit 32 up come from FlagsControl,
   /// matching how Flags joins the two words; FLG_VIN_OUT_RANGE (0x0100000000) is bit 0 of
   /// FlagsControl.
   /// </summary>
   FLG_AIN_OUT_RANGE          = 0x0000001,
   FLG_12V_LOW                = 0x0000002,
   FLG_TEMPERATURE_WARNING    = 0x0000004,
   FLG_TEMPERATURE_ERROR      = 0x0000008,
   FLG_CURRENT_MEASURE_RANGE  = 0x0000010,

   FLG_CONTROL_NO_RESP        = 0x0010000000, // PC -> IO
   FLG_CONTROL_BOOTLOADER     = 0x0020000000, // Control BL

   FLG_CONTROL_OK             = 0x0080000000, // PC -> IO

   FLG_VIN_OUT_RANGE          = 0x0100000000,
   FLG_FAULTG_BIT3            = 0x0800000000,
   FLG_OFFSET_ERROR           = 0x2000000000,
   FLG_BRIDGE_ERROR           = 0x4000000000,
   FLG_LVDT_ERROR             = 0x8000000000,
   FLG_COIL_A_OVER_CURRENT    = 0x010000000000,
   FLG_COIL_A_DISCONNECTED    = 0x020000000000,
   /// <summary>
   /// Built from the coil A flag shifted left by 8: 0x010000000000 &lt;&lt; 8 gives
   /// 0x01000000000000, which is bit 16 of FlagsControl, the coil B byte.
   /// </summary>
   FLG_COIL_B_OVER_CURRENT    = 0x010000000000L << 8,
   FLG_COIL_B_DISCONNECTED    = 0x020000000000L << 8,

   FLG_COIL_A_BIT2            = 0x040000000000,
   FLG_COIL_A_BIT3            = 0x080000000000,
   FLG_COIL_A_BIT4            = 0x100000000000,
   FLG_COIL_A_BIT5            = 0x200000000000,
   FLG_COIL_A_BIT6            = 0x400000000000,
   FLG_COIL_A_BIT7            = 0x800000000000,

   /// <summary>
   /// Each of these coil B bits sits 8 bits above its coil A counterpart; BIT2 moves from
   /// 0x040000000000 to 0x04000000000000.
   /// </summary>
   FLG_COIL_B_BIT2            = FLG_COIL_A_BIT2 << 8,
   FLG_COIL_B_BIT3            = FLG_COIL_A_BIT3 << 8,
   FLG_COIL_B_BIT4            = FLG_COIL_A_BIT4 << 8,
   FLG_COIL_B_BIT5            = FLG_COIL_A_BIT5 << 8,
   FLG_COIL_B_BIT6            = FLG_COIL_A_BIT6 << 8,
   FLG_COIL_B_BIT7            = FLG_COIL_A_BIT7 << 8,
  }

  /// <summary>
  /// Contains every defined flag except FLG_CURRENT_MEASURE_RANGE and the three FLG_CONTROL_*
  /// status flags.
  /// </summary>
  public const FlagsEnum ERROR_FLAGS =
    FlagsEnum.FLG_AIN_OUT_RANGE |
    FlagsEnum.FLG_12V_LOW |
    FlagsEnum.FLG_TEMPERATURE_WARNING |
    FlagsEnum.FLG_TEMPERATURE_ERROR |

    FlagsEnum.FLG_VIN_OUT_RANGE |
    FlagsEnum.FLG_FAULTG_BIT3 |
    FlagsEnum.FLG_OFFSET_ERROR |
    FlagsEnum.FLG_BRIDGE_ERROR |
    FlagsEnum.FLG_LVDT_ERROR |
    FlagsEnum.FLG_COIL_A_OVER_CURRENT |
    FlagsEnum.FLG_COIL_A_DISCONNECTED |
    FlagsEnum.FLG_COIL_B_OVER_CURRENT |
    FlagsEnum.FLG_COIL_B_DISCONNECTED |
    FlagsEnum.FLG_COIL_A_BIT2 |
    FlagsEnum.FLG_COIL_A_BIT3 |
    FlagsEnum.FLG_COIL_A_BIT4 |
    FlagsEnum.FLG_COIL_A_BIT5 |
    FlagsEnum.FLG_COIL_A_BIT6 |
    FlagsEnum.FLG_COIL_A_BIT7 |
    FlagsEnum.FLG_COIL_B_BIT2 |
    FlagsEnum.FLG_COIL_B_BIT3 |
    FlagsEnum.FLG_COIL_B_BIT4 |
    FlagsEnum.FLG_COIL_B_BIT5 |
    FlagsEnum.FLG_COIL_B_BIT6 |
    FlagsEnum.FLG_COIL_B_BIT7
   ;

  public UInt32 TimestampControl;
  public UInt32 FlagsControl;

  public FlagsEnum Flags
  {
   // FlagsControl is widened to ulong before the 32-bit shift so its bits survive, and FlagsIO
   // fills the low word; FlagsIO 0x10 with FlagsControl 0x1 gives 0x0000000100000010.
   get { return (FlagsEnum)(FlagsIO | ((ulong)FlagsControl << 32)); }
  }

  [ValueInfo(format = "+0.00;-0.00;0", unit = " V",
   valueFlags =
    ValueInfoAttribute.ValueInfoFlags.NO_GRAPH)]
  public double VIn;

  public double OffSetpControl;

  [ValueInfo(name = "add_pos",
     format = "+0.0;-0.0; 0.0",
     unit = "%")]
  public double AddPos;

  [ValueInfo(name = "reg_pos",
     format = "+0.0;-0.0; 0.0",
     unit = "%")]
  public double RegPos;

  [ValueInfo(name = "reg_cur_a",
     format = "+0.0;-0.0; 0.0",
     unit = "%")]
  public double RegCurA;

  [ValueInfo(name = "reg_cur_b",
     format = "+0.0;-0.0; 0.0",
     unit = "%")]
  public double RegCurB;

  [ValueInfo(name = "pwm_a",
     format = "+0.0;-0.0; 0.0",
     unit = "%")]
  public double PwmA;

  [ValueInfo(name = "pwm_b",
     format = "+0.0;-0.0; 0.0",
     unit = "%")]
  public double PwmB;

  /// <summary>
  /// Widening a float to double exposes binary noise (0.1f becomes 0.100000001490116), so each
  /// value is passed to Lib.RoundToSignificantDigits with 6 digits.
  /// </summary>
  double roundSignle(float x)
  { 
    return Lib.RoundToSignificantDigits(x, 6);
  }

  static readonly DoubleLimits AinSetpMAmp_Limits = new DoubleLimits
  {
   min = -25.0, max = 25, multiply = 0.001,
  };

  static readonly DoubleLimits AinSetpVolt_Limits = new DoubleLimits
  {
   min = -37.5, max = 37.5, multiply = 1
  };

  /// <summary>
  /// Chosen on each access from FLG_CURRENT_MEASURE_RANGE (bit 4 of FlagsIO). A clear bit selects
  /// the ±37.5 table with multiply 1; a set bit selects the ±25 table with multiply 0.001.
  /// </summary>
  DoubleLimits AinSetp_Limits =>
     (Flags & FlagsEnum.FLG_CURRENT_MEASURE_RANGE) == 0 ? 
     AinSetpVolt_Limits : AinSetpMAmp_Limits;


  DoubleLimits InvSetp_Limits = new DoubleLimits
  {
   multiply = 0.01,
  };

  static readonly DoubleLimits ThrSetp_Limits = new DoubleLimits
  {
   multiply = 0.01,
  };

  static readonly DoubleLimits NolinSetp_Limits = new DoubleLimits
  {
   multiply = 0.01,
  };

  static readonly DoubleLimits RampSetp_Limits = new DoubleLimits
  {
   multiply = 0.01,
  };

  static readonly DoubleLimits GainSetp_Limits = new DoubleLimits
  {
   multiply = 0.01,
  };

  static readonly DoubleLimits OffSetp_Limits = new DoubleLimits
  {
   multiply = 0.01,
  };

  static readonly DoubleLimits AddPos_Limits = new DoubleLimits
  {
   multiply = 0.01,
  };

  static readonly DoubleLimits RegPos_Limits = new DoubleLimits
  {
   multiply = 0.01,
  };

  static readonly DoubleLimits RegCurA_Limits = new DoubleLimits
  {
   multiply = 0.01,
  };

  static readonly DoubleLimits RegCurB_Limits = new DoubleLimits
  {
   multiply = 0.01,
  };

  static readonly DoubleLimits PwmA_Limits = new DoubleLimits
  {
   multiply = 327.68,
  };

  static readonly DoubleLimits PwmB_Limits = new DoubleLimits
  {
   multiply = 327.68,
  };

  static readonly DoubleLimits CurrA_Limits = new DoubleLimits
  {
   min = -5.0,
   max = 5.0,
  };

  static readonly DoubleLimits CurrB_Limits = new DoubleLimits
  {
   min = -5.0,
   max = 5.0,
  };

  static readonly DoubleLimits AinSen_Limits = new DoubleLimits
  {
   multiply = 0.01,
  };

  static readonly DoubleLimits InvSen_Limits = new DoubleLimits
  {
   multiply = 0.01,
  };

  static readonly DoubleLimits OffSen_Limits = new DoubleLimits
  {
   multiply = 0.01,
  };

  static readonly DoubleLimits GainSen_Limits = new DoubleLimits
  {
   multiply = 0.01,
  };

  static readonly DoubleLimits NolinSen_Limits = new DoubleLimits
  {
   multiply = 0.01,
  };

  /// <summary>
  /// Tests the same flag as AinSetp_Limits, so the unit always matches the selected table.
  /// </summary>
  string AinSetp_Unit => (Flags & FlagsEnum.FLG_CURRENT_MEASURE_RANGE) == 0 ?
       " V" : " mA";

  [ValueInfo(name = "cur_a", format = "+0.0;-0.0; 0.0",
     unit = "A")]
  public double CurrA;

  [ValueInfo(name = "cur_b", format = "+0.0;-0.0; 0.0",
     unit = "A")]
  public double CurrB;

  public double CurrPercentA;
  public double CurrPercentB;

  [ValueInfo(name = "ain_sen", format = "+0.0;-0.0; 0.0",
     unit = "%")]
  public double AinSen;

  [ValueInfo(name = "inv_sen", format = "+0.0;-0.0; 0.0",
     unit = "%")]
  public double InvSen;

  [ValueInfo(name = "off_sen", format = "+0.0;-0.0; 0.0",
     unit = "%")]
  public double OffSen;

  [ValueInfo(name = "gain_sen", format = "+0.0;-0.0; 0.0",
     unit = "%")]
  public double GainSen;

  [ValueInfo(name = "nolin_sen", format = "+0.0;-0.0; 0.0",
     unit = "%")]
  public double NolinSen;

  public double TemperatureControl;
  public double TemperatureIO;

  /// <summary>
  /// Holds the higher of the two board temperatures, filled in by the parsing constructor.
  /// </summary>
  [ValueInfo(format = "0.0", name = "mcu_temp",
     unit = "°C",
   valueFlags = ValueInfoAttribute.ValueInfoFlags.SECTION_SEPARATOR |
     ValueInfoAttribute.ValueInfoFlags.NO_GRAPH
    )]
  public double Temperature;

  /// <summary>
  /// All fields keep their defaults, since nothing is read here beyond what the base constructor
  /// does with an empty buffer.
  /// </summary>
  public CmdIoReportResp()
      : base(new ByteBuffer())
  { // CmdIoReportResp
  } // CmdIoReportResp

  public CmdIoReportResp(ByteBuffer buffer)
     : base(buffer)
  { // CmdIoReportResp
    // Reads a fixed 137-byte layout (one version byte, five 32-bit words, 29 floats) in exactly
    // this order; any change to the device's field order must be mirrored here.
    Version = buffer.Read_Byte();

    TimestampIO = buffer.Read_UInt32_BE();
    FlagsIO = buffer.Read_UInt32_BE();

    UpTime = buffer.Read_UInt32_BE();

    AinSetp = roundSignle(buffer.Read_Single_BE());
    InvSetp = roundSignle(buffer.Read_Single_BE());
    ThrSetp = roundSignle(buffer.Read_Single_BE());
    NolinSetp = roundSignle(buffer.Read_Single_BE());
    RampSetp = roundSignle(buffer.Read_Single_BE());
    GainSetp = roundSignle(buffer.Read_Single_BE());
    OffSetp = roundSignle(buffer.Read_Single_BE());

    V12P = roundSignle(buffer.Read_Single_BE());
    V12M = roundSignle(buffer.Read_Single_BE());
    McuUcc = roundSignle(buffer.Read_Single_BE());
    TemperatureIO = roundSignle(buffer.Read_Single_BE());

    TimestampControl = buffer.Read_UInt32_BE();
    FlagsControl = buffer.Read_UInt32_BE();

    VIn = roundSignle(buffer.Read_Single_BE());
    TemperatureControl = roundSignle(buffer.Read_Single_BE());

    // Placed after both temperatures are read. For example, control 41.2 °C and I/O 38.0 °C give
    // 41.2 °C.
    Temperature = Math.Max(TemperatureControl, TemperatureIO);

    OffSetpControl = roundSignle(buffer.Read_Single_BE());
    AddPos = roundSignle(buffer.Read_Single_BE());
    RegPos = roundSignle(buffer.Read_Single_BE());
    RegCurA = roundSignle(buffer.Read_Single_BE());
    RegCurB = roundSignle(buffer.Read_Single_BE());
    PwmA = roundSignle(buffer.Read_Single_BE());
    PwmB = roundSignle(buffer.Read_Single_BE());
    CurrA = roundSignle(buffer.Read_Single_BE());
    CurrB = roundSignle(buffer.Read_Single_BE());

    CurrPercentA = roundSignle(buffer.Read_Single_BE());
    CurrPercentB = roundSignle(buffer.Read_Single_BE());

    AinSen = roundSignle(buffer.Read_Single_BE());
    InvSen = roundSignle(buffer.Read_Single_BE());
    OffSen = roundSignle(buffer.Read_Single_BE());
    GainSen = roundSignle(buffer.Read_Single_BE());
    NolinSen = roundSignle(buffer.Read_Single_BE());
  } // CmdIoReportResp
 } // public class CmdIoReportResp : PRM9AuthCommand
} // namespace PRM9_mobile.Objects
