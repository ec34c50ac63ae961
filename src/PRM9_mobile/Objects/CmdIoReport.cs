/*
 * Builds the request that starts periodic I/O reports: command byte 0x13, the auth token and a
 * 16-bit interval.
 */
using System.Windows;
using UtilsLib;

namespace PRM9_mobile.Objects
{
 public class CmdIoReport : PRM9AuthCommand
 {
  public int Interval = 500;

  public CmdIoReport(uint authToken)
    : base(PRM9Protocol.CMD_IO_REPORT, authToken)
  { // CmdIoReport
  } // CmdIoReport


  public ByteBuffer CommandData
  {
   get {
    var d = new ByteBuffer(8);

    d.Write(CmdType);
    d.Write(AuthToken);
    // The cast keeps only the low 16 bits, so an interval of 70000 would go out as 4464.
    d.Write((ushort)Interval);

    return d;
   } // CommandData
  }
 } // public class CmdIoReport : PRM9AuthCommand

} // namespace PRM9_mobile.Objects
