/*
 * The calibration blocks and the firmware header: PRM9Calib and PRM9ServiceCalib binary round
 * trips with a corrupted CRC rejected, the service calibration's JSON strings, and XbinInfo of a
 * short and a full header.
 */
using System;
using JsonLParser;
using QUANETIX.Objects;
using UtilsLib;
using Xunit;

namespace QUANETIX.Tests
{
    /// <summary>
    /// Round trips the two calibration blocks through ByteBuffer, checks that one flipped bit fails
    /// their CRC, and reads firmware headers with XbinInfo.
    /// </summary>
    public class PRM9CalibTests
    {
        [Fact]
        public void Calib_BinaryRoundTrip_AndCorruptedCrcRejected()
        {
            var calib = new PRM9Calib();
            calib.calibAinV = new PRM9CalibInput(
                new PRM9CalibPoint { inputValue = 0, measuredValue = 120, referenceVoltage = 3.25 },
                new PRM9CalibPoint { inputValue = 10, measuredValue = 4000, referenceVoltage = 3.25 });
            calib.calibDAC.flags = 0xFFFFFFFF;
            calib.calibLeds.led = [0.25, 0.5, 0.75, 1.0, 0.125, 0.0625];
            var buffer = new ByteBuffer();
            calib.WriteBinary(buffer);

            var read = new PRM9Calib();
            // The whole PRM9Calib block is 192 bytes; the protocol tests send this same form to
            // the device's calibration page.
            Assert.Equal(192, buffer.Count);
            Assert.True(read.ReadBinary(new ByteBuffer(buffer.ToArray())));
            Assert.Equal((0u, 4000.0, 3.25), (read.calibAinV.flags, read.calibAinV.point2.measuredValue, read.calibAinV.point2.referenceVoltage));
            // Setting every bit of calibDAC.flags does not make it read back as Valid.
            Assert.False(read.calibDAC.Valid);
            Assert.Equal(1.0, read.calibLeds.led[3]);
            // The LEDs are stored with 16-bit scaling, so 0.5 is compared only to 4 decimal
            // places, while 1.0 comes back exact.
            Assert.Equal(0.5, read.calibLeds.led[1], 4);        // 16-bit scaling

            var corrupted = buffer.ToArray();
            // Byte 100 lies inside the 192-byte block, so the flipped bit must make the CRC check
            // fail and ReadBinary return false.
            corrupted[100] ^= 1;
            Assert.False(new PRM9Calib().ReadBinary(new ByteBuffer(corrupted)));
        }

        [Fact]
        public void ServiceCalib_BinaryRoundTrip_AndCorruptedCrcRejected()
        {
            var calib = new PRM9ServiceCalib { SingleCoil = true, CoilConfig = 3, PCode = "P-123", Sap = "S9", Snv = "SN42", Batch = "B7" };
            var buffer = new ByteBuffer();
            calib.WriteBinary(buffer);

            var read = new PRM9ServiceCalib();
            // PRM9ServiceCalib writes 124 bytes; InvPolSen, never set above, must come back false.
            Assert.Equal(124, buffer.Count);
            Assert.True(read.ReadBinary(new ByteBuffer(buffer.ToArray())));
            Assert.Equal((true, false, 3, "P-123", "S9", "SN42", "B7"), (read.SingleCoil, read.InvPolSen, read.CoilConfig, read.PCode, read.Sap, read.Snv, read.Batch));

            var corrupted = buffer.ToArray();
            corrupted[20] ^= 0x40;
            Assert.False(new PRM9ServiceCalib().ReadBinary(new ByteBuffer(corrupted)));

            // FromBinary reports the CRC result through Stamp: STAMP for the good buffer, 0 for
            // the corrupted one.
            Assert.Equal(PRM9ServiceCalib.STAMP, PRM9ServiceCalib.FromBinary(new ByteBuffer(buffer.ToArray())).Stamp);
            Assert.Equal(0u, PRM9ServiceCalib.FromBinary(new ByteBuffer(corrupted)).Stamp);
        }

        [Fact]
        public void ServiceCalib_Json_KeepsStrings_AndMissingOnesAreEmpty()
        {
            var calib = new PRM9ServiceCalib { InvPolSen = true, PCode = "P-123", Sap = "S9", Snv = "SN42", Batch = "B7" };

            var copy = PRM9ServiceCalib.FromJson(JsonParser.Parse(calib.ToJson().ToString()));
            Assert.Equal((true, "P-123", "S9", "SN42", "B7"), (copy.InvPolSen, copy.PCode, copy.Sap, copy.Snv, copy.Batch));

            // Keys missing from the JSON leave the four string fields as empty strings, not null.
            var empty = PRM9ServiceCalib.FromJson(JsonValue.CreateObject("singleCoil", true));
            Assert.Equal((true, "", "", "", ""), (empty.SingleCoil, empty.PCode, empty.Sap, empty.Snv, empty.Batch));
        }

        [Fact]
        public void XbinInfo_ReadsAFullHeader_AndKeepsDefaultsForAShortOne()
        {
            var header = new ByteBuffer();
            // Little-endian header layout: Crc at 0, three zero words up to 16, a 16-byte
            // zero-padded time string at 16, then FileVersion, SizeToEnd, BootloaderId, AppId and
            // AppVersion at 32, 36, 40, 44 and 48.
            header.Write_LE(0xCAFEBABEu);
            for (int i = 0; i < 3; i++) header.Write_LE(0u);
            header.Write_ZeroString("v1.2 2024-05-06", 16);
            foreach (var v in new uint[] { 0x0102, 4096, 7, 9, 0x01020304 }) header.Write_LE(v);
            // The header sits at the start of a 512-byte image, and the rest stays zero.
            var data = new byte[512];
            Array.Copy(header.ToArray(), data, header.Count);

            var info = new XbinInfo(data);
            Assert.False(info.InvalidData);
            Assert.Equal((0xCAFEBABEu, "v1.2 2024-05-06", 0x0102u, 4096u, 7u, 9u, 0x01020304u),
                (info.Crc, info.FileTime, info.FileVersion, info.SizeToEnd, info.BootloaderId, info.AppId, info.AppVersion));

            // One byte short of 512, the data is marked invalid and the fields keep their
            // defaults, 0 and an empty string.
            var shortInfo = new XbinInfo(data[..511]);
            Assert.True(shortInfo.InvalidData);
            Assert.Equal((0u, ""), (shortInfo.Crc, shortInfo.FileTime));
        }
    }
}
