/*
 * Handles the identity exchange between the PC and the device. The PC sends its own protocol byte,
 * product number, product version and hardware variant. The device replies with the same leading
 * fields, then optional blocks: serial number, ability bytes, control-board identity and login
 * level. Parsing reads the reply in wire order and stops at the first block the buffer cannot
 * fill, so a shorter reply leaves the later fields at their defaults. Versions are packed one
 * component per byte, so the same value can be formatted as text or compared as a number.
 */
using System.Windows;
using UtilsLib;

namespace PRM9_mobile.Objects
{
 public class CmdInfo : PRM9Command
  {
   public int ProtoVersion;
   public uint ProductNumber;
   public uint ProductVersion;
   public uint ControlProductNumber;
   public uint ControlProductVersion;
   public int LoginLevel;
   public int HwVariant;
   
   public const uint IO_NUMBER = 0x0055AE97;
   public const uint IO_BOOTLOADER_NUMBER = 0xFE55AE97;
   public const uint CONTROL_NUMBER = 0x0055AE89;
   public const uint CONTROL_BOOTLOADER_NUMBER = 0xFE55AE89;
   public const uint PC_NUMBER = 0x0055B003;

   public string SerialNumber = string.Empty;
   public byte[] Abitilites = new byte[16];

   /// <summary>
   /// Uses only the first four ability bytes, read little-endian, unlike the big-endian numbers
   /// elsewhere in the reply.
   /// </summary>
   public uint BaseAbility { get { return ByteBuffer.Get_UInt32_LE(Abitilites, 0x0); } }

   public CmdInfo()
    : base(PRM9Protocol.CMD_INFO)
   {
   } // CmdInfo


   public CmdInfo(ByteBuffer buffer)
       : base(buffer)
   {
    ProtoVersion = buffer.Read_Byte();
    ProductNumber = buffer.Read_UInt32_BE();
    ProductVersion = buffer.Read_UInt32_BE();
    HwVariant = buffer.Read_Byte();
    // Each optional block is read only if it is fully present; a 10-byte reply (1+4+4+1) yields
    // just the first four fields, leaving SerialNumber empty and the rest zero.
    if (buffer.Available >= 16)
    {
     SerialNumber = buffer.Read_ZeroString(16);

     if (buffer.Available >= 16)
     {
      buffer.Read(Abitilites, 0, 16);
      if (buffer.Available >= 8)
      {
       ControlProductNumber = buffer.Read_UInt32_BE();
       ControlProductVersion = buffer.Read_UInt32_BE();
       if (buffer.Available >= 1)
       {
        LoginLevel = buffer.Read_Byte();
       }
      }
     }
    }
   } // CmdInfo

   public static string VersionStr(uint binVersion)
   {
    // The highest byte comes first: 0x01500000 formats as 1.80.0.0.
    return $"{((binVersion >> 24) & 0xFF)}." +
           $"{((binVersion >> 16) & 0xFF)}." +
           $"{((binVersion >> 8) & 0xFF)}." +
           $"{((binVersion >> 0) & 0xFF)}";
   } // VersionStr
   public string ControlVersionStr { get { return VersionStr(ControlProductVersion); } }
   public string IoVersionStr { get { return VersionStr(ProductVersion); } }

   public ByteBuffer CommandData
   {
    get {
     var data = new ByteBuffer(16);

     // Mirrors the first four fields the reply constructor reads, with both numbers written
     // big-endian.
     data.Write(CmdType);
     data.Write((byte)ProtoVersion);
     data.Write_BE((int)ProductNumber);
     data.Write_BE((int)ProductVersion);
     data.Write((byte)HwVariant);
     return data;
    }
   }

   public static CmdInfo Default()
   {
    return new CmdInfo
    {
     ProductVersion = el7_config.Objects.AppInfo.SeaAppVersion(),
     ProductNumber = CmdInfo.PC_NUMBER,
     ProtoVersion = PRM9Protocol.PROTOCOL_VERSION,
     HwVariant = 0,
    };
   }

   // IO >= 1.80.0.0
   public int ConfigVersion
   {
    // Packed versions compare correctly as plain integers because the major component sits in the
    // top byte.
    get { return ProductVersion >= 0x01500000 ? 3 : 2; }
   }
   // IO >= 1.80.0.0
   public int CmdServiceVersion
   {
    get { return ProductVersion >= 0x01500000 ? 2 : 1; }
   }
  } // public class CmdInfo : PRM9Command
}
