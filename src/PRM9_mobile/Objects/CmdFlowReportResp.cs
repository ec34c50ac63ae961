/*
 * Parses the flow report as nine big-endian floats in a fixed order, each rounded to six
 * significant digits. It parses the debug report as a raw copy of whatever bytes remain after the
 * header.
 */
using System.Windows;
using UtilsLib;

namespace PRM9_mobile.Objects
{
 public class CmdFlowReportResp : PRM9AuthCommand
 {
  public double AinSetp;
  public double InvSetp;
  public double ThrSetp;
  public double NolinSetp;
  public double RamSetp;
  public double RegCurA;
  public double CurA;
  public double RegCurB;
  public double CurB;

  double roundSignle(float x)
  {
   return Lib.RoundToSignificantDigits(x, 6);
  }

  public CmdFlowReportResp(ByteBuffer buffer)
     : base(buffer)
  { // CmdFlowReportResp
   AinSetp = roundSignle(buffer.Read_Single_BE());
   InvSetp = roundSignle(buffer.Read_Single_BE());
   ThrSetp = roundSignle(buffer.Read_Single_BE());
   NolinSetp = roundSignle(buffer.Read_Single_BE());
   RamSetp = roundSignle(buffer.Read_Single_BE());
   RegCurA = roundSignle(buffer.Read_Single_BE());
   CurA = roundSignle(buffer.Read_Single_BE());
   RegCurB = roundSignle(buffer.Read_Single_BE());
   CurB = roundSignle(buffer.Read_Single_BE());
  } // CmdFlowReportResp
 } // public class CmdFlowReportResp : PRM9AuthCommand


  public class CmdDebugReportResp : PRM9AuthCommand
 {
  public byte[] Data;
  public CmdDebugReportResp(ByteBuffer buffer)
     : base(buffer)
  { // CmdDebugReportResp
   // Sized from the bytes still unread, so an empty payload gives a zero-length array rather than
   // null.
   Data = new byte[buffer.Available];
   buffer.Read(Data, 0, Data.Length);
  } // CmdDebugReportResp
 }

}
