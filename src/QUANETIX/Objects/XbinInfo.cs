/*
 * Parses the fixed header at the start of a firmware image. Images shorter than 512 bytes keep all
 * defaults and InvalidData true.
 */
namespace QUANETIX.Objects;

using System;

using UtilsLib;

class XbinInfo
{
    public uint Crc = 0;
    public uint FileVersion = 0;
    public uint SizeToEnd = 0;
    public uint BootloaderId = 0;
    public uint AppId = 0;
    public uint AppVersion = 0;
    public bool InvalidData = true;
    public string FileTime = "";

    public XbinInfo(byte[] data)
    {
        var bytes = new ByteBuffer(data, true);
        if (bytes.Count < 512) return;
        // The layout is: CRC at 0, three ignored words up to 16, a 16-byte time string up to 32,
        // then five words up to 52. The CRC is only read, not checked.
        Crc = bytes.Read_UInt32_LE();
        bytes.Read_UInt32_LE();
        bytes.Read_UInt32_LE();
        bytes.Read_UInt32_LE();
        FileTime = bytes.Read_ZeroString(16);
        FileVersion = bytes.Read_UInt32_LE();
        SizeToEnd = bytes.Read_UInt32_LE();
        BootloaderId = bytes.Read_UInt32_LE();
        AppId = bytes.Read_UInt32_LE();
        AppVersion = bytes.Read_UInt32_LE();
        InvalidData = false;
    }
}
