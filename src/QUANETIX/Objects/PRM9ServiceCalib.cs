/*
 * Holds a service calibration record (coil options plus four identity strings) and converts it to
 * and from a JSON object and a fixed 124-byte little-endian binary block. The binary block has a
 * stamp, three option bytes, one padding byte, four zero-padded string slots and a trailing CRC32
 * over the preceding 120 bytes. WriteBinary and ReadBinary must keep the same field order and
 * widths, because every offset and the checksum depend on them.
 */
namespace QUANETIX.Objects;

using System.Text;

using JsonLParser;

using UtilsLib;

public class PRM9ServiceCalib
{
    public const uint STAMP_V1 = 0x9E9CF83D;
    public const uint STAMP = STAMP_V1;

    public uint Stamp = STAMP;

    public bool SingleCoil = false;
    public bool InvPolSen = false;
    public int CoilConfig = 0;

    [ValueInfo]
    public string PCode = "";
    public string Sap = "";
    [ValueInfo(name = "serial_number")]
    public string Snv = "";
    public string Batch = "";

    public static PRM9ServiceCalib FromJson(JsonValue value)
    {
        return new()
        {
            SingleCoil = JsonValue.GetBoolean(value, "singleCoil", false),
            InvPolSen = JsonValue.GetBoolean(value, "negativeDirection", false),
            CoilConfig = (int)JsonValue.GetNumber(value, "coilConfig", 0),
            PCode = JsonValue.GetString(value, "pCode", ""),
            Sap = JsonValue.GetString(value, "sap", ""),
            Snv = JsonValue.GetString(value, "snv", ""),
            Batch = JsonValue.GetString(value, "batch", ""),
        };
    }

    public static PRM9ServiceCalib FromBinary(ByteBuffer buffer)
    {
        PRM9ServiceCalib result = new();
        if (!result.ReadBinary(buffer))
        {
            result.Stamp = 0;
        }
        return result;
    }

    public JsonValue ToJson()
    {
        // Key names match the ones FromJson reads, so ToJson output loads back unchanged; Stamp is
        // not part of the JSON form.
        return JsonValue.CreateObject([
            "singleCoil", SingleCoil,
            "negativeDirection", InvPolSen,
            "coilConfig", CoilConfig,
            "pCode", PCode,
            "sap", Sap,
            "snv", Snv,
            "batch", Batch,
        ]);
    }

    public void WriteBinary(ByteBuffer buffer)
    {
        // Recording the record's start lets the CRC cover only this record, even when the buffer
        // already holds earlier data.
        var startIndex = buffer.WriteIndex;

        buffer.Write_LE(STAMP);                      //   4 /   4
        buffer.Write((byte)(SingleCoil ? 1 : 0));    //   1 /   5
        buffer.Write((byte)(InvPolSen ? 1 : 0));     //   1 /   6
        // Only the low 8 bits are kept, so a CoilConfig of 300 is written as 44 and reads back as
        // 44.
        buffer.Write((byte)CoilConfig);              //   1 /   7
        buffer.Write((byte)0);                       //   1 /   8
        buffer.Write_ZeroString(PCode, 64);          //  64 /  72
        buffer.Write_ZeroString(Sap, 16);            //  16 /  88
        buffer.Write_ZeroString(Snv, 16);            //  16 / 104
        buffer.Write_ZeroString(Batch, 16);          //  16 / 120

        int len = buffer.WriteIndex - startIndex;
        uint crc = Crc32.Compute(buffer.GetInternalBuffer(), startIndex, len, 0xFFFFFFFF);
        buffer.Write_LE(crc);                        //   4 / 124
    }

    public bool ReadBinary(ByteBuffer buffer)
    {
        var startIndex = buffer.ReadIndex;

        // On a stamp mismatch the method returns after consuming only these four bytes and leaves
        // every field as it was.
        uint stamp = buffer.Read_UInt32_LE();        //   4 /   4
        if (stamp != STAMP)
        {
            return false;
        }
        Stamp = stamp;
        SingleCoil = buffer.Read_Byte() != 0;        //   1 /   5
        InvPolSen = buffer.Read_Byte() != 0;         //   1 /   6
        CoilConfig = buffer.Read_Byte();             //   1 /   7
        buffer.Read_Byte();                          //   1 /   8
        PCode = buffer.Read_ZeroString(64);          //  64 /  72
        Sap = buffer.Read_ZeroString(16);            //  16 /  88
        Snv = buffer.Read_ZeroString(16);            //  16 / 104
        Batch = buffer.Read_ZeroString(16);          //  16 / 120

        int len = buffer.ReadIndex - startIndex;
        // The CRC is computed over the 120 bytes read so far, before the stored CRC is consumed,
        // with the same seed WriteBinary uses. A false result still leaves the fields filled with
        // the data that failed the check.
        uint calcCrc = Crc32.Compute(buffer.GetInternalBuffer(), startIndex, len, 0xFFFFFFFF);
        uint crc = buffer.Read_UInt32_LE();          //   4 / 124

        return crc == calcCrc;
    }
}
