/*
 * Holds the configuration, calibration, service-response, write-result and login-result messages.
 * CmdCfg covers both directions of configuration paging: a page read request (0x20) carries only
 * the page byte, a page write (0x21) appends the page data, and the same class parses the device's
 * page reply. CmdCalib switches calibration mode, drives the DAC and LED outputs, and parses the
 * measured values the device returns. The remaining classes each read a short fixed reply: service
 * mode and value, page write result, and login result with its token.
 */
using System.Linq;
using System.Windows;
using UtilsLib;

namespace PRM9_mobile.Objects
{
 public class CmdCfg : PRM9AuthCommand
 {
  public CmdInfo info;
  public byte[] Data;
  public const byte PAGE_CONFIG = 0x00;
  public const byte PAGE_CALIB = 0x80;
  public const byte PAGE_SERVICE_CALIB = 0x81;

  public byte Page = PAGE_CALIB;

  /// <summary>
  /// Write request (0x21): Data is appended after the page byte in CommandData.
  /// </summary>
  public CmdCfg(uint authToken, byte page, byte[] data) 
    : base(PRM9Protocol.CMD_CFG_WRITE, authToken)
  { // CmdCfg
   Page = page;
   Data = data;
  } // CmdCfg

  public CmdCfg(uint authToken, byte page)
     : base(PRM9Protocol.CMD_CFG_READ, authToken)
  { // CmdCfg
   Page = page;
  } // CmdCfg


  public CmdCfg(ByteBuffer msg) : base(msg)
  {
   Page = msg.Read_Byte();
   // Data is filled when any bytes follow the page; otherwise it stays null, and CommandData then
   // sends no data.
   if (msg.Available > 0)
    Data = msg.ToArray(msg.ReadIndex, msg.Available);
  }

  public ByteBuffer CommandData {
   get {
    var data = new ByteBuffer(1024);

    data.Write(CmdType);
    data.Write(AuthToken);
    data.Write(Page);
    if (Data != null)
     data.Write(Data);
    return data;
   }
  }
 }

 public class CmdCalib : PRM9AuthCommand
 {
  public bool CalibOn;
  public bool AinCurrent;

  public double DacOut;

  public double AinValue;
  public double AinVdda;
  public double I1Value;
  public double I1Vdda;
  public double I2Value;
  public double I2Vdda;
  public double VinValue;
  public double VinVdda;

  public double canLed;
  public double errLed;
  public double rgbRedLed;
  public double rgbGreenLed;
  public double rgbBlueLed;

  public CmdCalib(uint authToken, 
    bool calibOn, bool ainCurrent, double dacOut,
    double canLed, double errLed,
    double rgbRedLed, double rgbGreenLed, double rgbBlueLed
    ) : base(PRM9Protocol.CMD_CALIB, authToken)
  { // CmdCalib
   this.CalibOn = calibOn;
   this.AinCurrent = ainCurrent;
   this.DacOut = dacOut;
   this.canLed = canLed;
   this.errLed = errLed;
   this.rgbRedLed = rgbRedLed;
   this.rgbGreenLed = rgbGreenLed;
   this.rgbBlueLed = rgbBlueLed;

  } // CmdCalib

  public CmdCalib(ByteBuffer msg)
      : base(msg)
  {
   // Only the exact byte 0x5A counts as on, the same marker CommandData writes.
   CalibOn = msg.Read_Byte() == 0x5A;

   // These values use Read_Single, not the big-endian reader the report messages use.
   AinValue = msg.Read_Single();
   AinVdda = msg.Read_Single();
   I1Value = msg.Read_Single();
   I1Vdda = msg.Read_Single();
   I2Value = msg.Read_Single();
   I2Vdda = msg.Read_Single();
   VinValue = msg.Read_Single();
   VinVdda = msg.Read_Single();
  } // CmdCalib

  public ByteBuffer CommandData {
   get {
    var data = new ByteBuffer(32);

    data.Write(CmdType);
    data.Write(AuthToken);
    data.Write((byte)(CalibOn ? 0x5A : 0));
    data.Write((byte)(AinCurrent ? 0x01 : 0));
    // DacOut is sent as a 32-bit float whether or not calibration is on.
    data.Write((float)DacOut);
    // The five LED words are sent only when calibration is on, so an off command ends after
    // DacOut.
    if (CalibOn)
    {
     // Each LED level is a fraction scaled to 16 bits and clamped: 0.5 gives 32767 after the cast
     // truncates 32767.5, 1.2 gives 65535, and negatives give 0.
     data.Write((ushort)QUANETIX.Objects.Utils.Clamp(0xFFFF * canLed, 0, 0xFFFF));
     data.Write((ushort)QUANETIX.Objects.Utils.Clamp(0xFFFF * errLed, 0, 0xFFFF));
     data.Write((ushort)QUANETIX.Objects.Utils.Clamp(0xFFFF * rgbRedLed, 0, 0xFFFF));
     data.Write((ushort)QUANETIX.Objects.Utils.Clamp(0xFFFF * rgbGreenLed, 0, 0xFFFF));
     data.Write((ushort)QUANETIX.Objects.Utils.Clamp(0xFFFF * rgbBlueLed, 0, 0xFFFF));
    }
    return data;
   }
  }

  public override string ToString()
  {
   return $"CalibOn={CalibOn}, AinValue={AinValue:G6}, AinVdda={AinVdda:G6}, " +
          $"I1Value={I1Value:G6}, I1Vdda={I1Vdda:G6}, I2Value={I2Value:G6}, " +
          $"I2Vdda={I2Vdda:G6}, VinValue={VinValue:G6}, VinVdda={VinVdda:G6}"
          ;
  }

 } // public class CmdCalib : PRM9AuthCommand

 
 public class CmdServiceResp : PRM9AuthCommand
 {
  public byte Mode;
  public uint Data;

  public CmdServiceResp(ByteBuffer msg) 
   :base(msg)
  {
   Mode = msg.Read_Byte();
   // A 16-bit value stored in a uint, so Data stays within 0 to 65535.
   Data = msg.Read_UInt16();
  }
 }

 public class CmdCfgWriteResp : PRM9AuthCommand
 {
  public int Page;
  public int Result;

  public CmdCfgWriteResp(ByteBuffer buffer)
      : base(buffer)
  { // CmdCfgWriteResp
   Page = buffer.Read_Byte();
   Result = buffer.Read_Byte();
  } // CmdCfgWriteResp
 } // public class CmdCfgWriteResp : PRM9AuthCommand

 public class CmdAuthResp : PRM9Command
 {
  public enum CmdAuthResult : int
  {
   NoAuthorized = 0,

   Guest = 0x10,
   User = 0x11,
   Technician = 0x12,
   Service = 0x13,
   Factory = 0x14,

   Refused = 0x80,
   Locked = 0x81,
  }
  public CmdAuthResult Result;
  public uint Token;

  public CmdAuthResp(ByteBuffer buffer)
      : base(buffer)
  { // CmdAuthResp
   // A byte outside the listed values still casts, leaving Result as an unnamed number that
   // matches no member.
   Result = (CmdAuthResult)buffer.Read_Byte();
   Token = buffer.Read_UInt32_BE();
  } // CmdAuthResp
 } // public class CmdAuthResp : PRM9Command
} // namespace PRM9_mobile.Objects
