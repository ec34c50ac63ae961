/*
 * Builds and parses the short service messages: service mode commands, bridge enable,
 * test-generator settings, and the event-log info and chunk-read exchange. Every request starts
 * with its command byte and the auth token. Each class's ByteBuffer constructor reads the matching
 * reply after the base header. CmdLogInfo returns the block size, flash size, log offset and log
 * size; CmdLogRead requests log data by address and size, one chunk per message.
 */
using System;
using System.Drawing;
using System.Windows;
using UtilsLib;
namespace PRM9_mobile.Objects
{
 public class CmdService : PRM9AuthCommand
 {
  public byte Mode;
  public int Data;


  public CmdService(uint authToken, byte mode, int data) :
    base(PRM9Protocol.CMD_SERVICE, authToken)
  {
   Mode = mode;
   Data = data;
  }


  public CmdService(ByteBuffer msg)
    : base(msg)
  {
   Mode = msg.Read_Byte();
   // Data is read only when more than two bytes remain, so a short reply leaves it at 0.
   if (msg.Available > 2)
    Data = msg.Read_UInt16();
  }

  public ByteBuffer CommandData
  {
   get
   {
    var data = new ByteBuffer(256);

    data.Write(CmdType);
    data.Write(AuthToken);
    data.Write(Mode);
    // Only the low 16 bits of Data are sent, so -1 goes out as 0xFFFF.
    data.Write((ushort)Data);
    return data;
   }
  }
 }

 public class CmdBridge : PRM9AuthCommand
 {
  public byte Enable;

  public CmdBridge(uint authToken, bool enable) :
    base(PRM9Protocol.CMD_BRIDGE, authToken)
  {
   // Enabling sends the byte 0x21 and disabling sends 0; the parsing constructor keeps the raw
   // byte.
   Enable = (byte)(enable ? 0x21 : 0);
  }


  public CmdBridge(ByteBuffer msg)
    : base(msg)
  {
   Enable = msg.Read_Byte();
  }

  public ByteBuffer CommandData
  {
   get
   {
    var data = new ByteBuffer(16);

    data.Write(CmdType);
    data.Write(AuthToken);
    data.Write(Enable);
    return data;
   }
  }
 }

 public class CmdGenerator : PRM9AuthCommand
 {
  public byte Mode;
  public int Data;
  public int Offset;
  public double T1;
  public double T2;

  public CmdGenerator(uint authToken, byte mode, int data, int offset, double t1, double t2) :
    base(PRM9Protocol.CMD_SERVICE, authToken)
  {
   Mode = mode;
   Data = data;
   Offset = offset;
   T1 = t1;
   T2 = t2;
  }

  public CmdGenerator(ByteBuffer msg)
  : base(msg)
  {
   Mode = msg.Read_Byte();
   if (msg.Available > 2)
    Data = msg.Read_UInt16();
  }

  public ByteBuffer CommandData
  {
   get
   {
    var data = new ByteBuffer(256);

    data.Write(CmdType);
    data.Write(AuthToken);
    data.Write(Mode);
    data.Write((ushort)Data);
    // Offset is cast the same way as Data, so a negative offset wraps: -100 becomes 0xFF9C.
    data.Write((ushort)Offset);
    // T1 and T2 are narrowed to 32-bit floats, followed by a fixed zero byte that ends the
    // message.
    data.Write((float)T1);
    data.Write((float)T2);
    data.Write((byte)0x00);
    return data;
   }
  }
 }


 public class CmdLogService : PRM9AuthCommand
 {
  public int Data;

  public CmdLogService(uint authToken, int data) : base(PRM9Protocol.CMD_LOG_SERVICE, authToken)
  {
   Data = data;
  }

  public CmdLogService(ByteBuffer msg)
  : base(msg)
  {
   Data = msg.Read_UInt16_BE();
  }

  public ByteBuffer CommandData
  {
   get
   {
    var data = new ByteBuffer(256);

    data.Write(CmdType);
    data.Write(AuthToken);
    // Only the low byte of Data is sent, while the reply's Data is read as a 16-bit big-endian
    // value.
    data.Write((byte)Data);
    return data;
   }
  }

 }

 public class CmdLogInfo : PRM9AuthCommand
 {
  public uint Flags;
  public uint BlockSize;
  public uint FlashSize;
  public uint LogOffset;
  public uint LogSize;
  protected bool lockWrite;

  public CmdLogInfo(uint authToken, bool lockWrite) : base(PRM9Protocol.CMD_LOG_INFO, authToken)
  {
   this.lockWrite = lockWrite;
  }

  public CmdLogInfo(ByteBuffer msg)
  : base(msg)
  {
   // Flags arrives as a single byte, and Valid tests its bit 0.
   Flags = msg.Read_Byte();
   BlockSize = msg.Read_UInt32_BE();
   FlashSize = msg.Read_UInt32_BE();
   LogOffset = msg.Read_UInt32_BE();
   LogSize = msg.Read_UInt32_BE();
  }

  public ByteBuffer CommandData
  {
   get
   {
    var data = new ByteBuffer(32);

    data.Write(CmdType);
    data.Write(AuthToken);
    // The request carries one byte: 0x01 when lockWrite is set, 0x00 otherwise.
    data.Write((byte)(lockWrite ? 0x01 : 0x00));
    return data;
   }
  }

  public bool Valid { get { return (Flags & 0x01) == 1; } }
 }

 public class CmdLogRead : PRM9AuthCommand
 {
  public uint Address;
  public uint Size;
  public bool ChunkValid;
  public byte[] Data;

  public CmdLogRead(uint authToken, uint address, uint size) : base(PRM9Protocol.CMD_LOG_READ, authToken)
  {
   Address = address;
   Size = size;
  }

  public CmdLogRead(ByteBuffer msg)
  : base(msg)
  {
   // A reply shorter than 9 bytes leaves every field at its default, so ChunkValid is false and
   // Data is null.
   if (msg.Available >= 9)
   {
    Address = msg.Read_UInt32_BE();
    Size = msg.Read_UInt16_BE();
    // A zero status byte marks the chunk as valid.
    ChunkValid = msg.Read_Byte() == 0x00;
    // A chunk whose payload is shorter than Size is rejected: with Size 256 and 200 bytes left,
    // ChunkValid becomes false and Data stays null.
    if (msg.Available < Size)
    {
     ChunkValid = false;
     return;
    }
    Data = new byte[Size];
    msg.Read(Data, 0, (int)Size);
   }
  }

  public ByteBuffer CommandData
  {
   get
   {
    var data = new ByteBuffer(32);

    data.Write(CmdType);
    data.Write(AuthToken);
    data.Write_BE(Address);
    // Size is cast to 16 bits, so a request above 65535 wraps.
    data.Write_BE((ushort)Size);
    return data;
   }
  }
 }
}
