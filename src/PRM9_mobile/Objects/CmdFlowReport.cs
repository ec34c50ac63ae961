/*
 * Builds the flow-report request (command 0x14, auth token, 16-bit interval) and reuses the same
 * layout for the debug report with a different command byte.
 */
using System.Windows;
using UtilsLib;

namespace PRM9_mobile.Objects
{
 public class CmdFlowReport : PRM9AuthCommand
 {
  public int Interval = 500;

  public CmdFlowReport(uint authToken)
    : base(PRM9Protocol.CMD_FLOW_REPORT, authToken)
  { // CmdFlowReport
  } // CmdFlowReport


  public ByteBuffer CommandData
  {
   get {
    var d = new ByteBuffer(8);

    d.Write(CmdType);
    d.Write(AuthToken);
    d.Write((ushort)Interval);

    return d;
   } // CommandData
  }
 } // public class CmdFlowReport : PRM9AuthCommand



 public class CmdDebugReport : CmdFlowReport
 {
  public CmdDebugReport(uint authToken) : base(authToken)
  {
   // Overwrites the type the base constructor set, so CommandData sends 21 (0x15) instead of 0x14.
   CmdType = PRM9Protocol.CMD_DEBUG_REPORT; // Debug report
  }
 }
}
