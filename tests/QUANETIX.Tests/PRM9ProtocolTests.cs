/*
 * The device jobs through PRM9Protocol over a serial pty pair, with the device stand-in on the
 * other end: identify, log in, read and write configuration pages, I/O reports, calibration mode,
 * the firmware update sequence and the event-log download.
 */
using PRM9_mobile.Objects;
using QUANETIX.Objects;
using UtilsLib;
using Xunit;
using static PRM9_mobile.Objects.CmdAuthResp;
using static QUANETIX.Tests.PRM9LogDecodeTests;

namespace QUANETIX.Tests
{
    /// <summary>
    /// Drives PRM9Protocol against a DeviceLink built from DeviceOptions; most tests log in first,
    /// because the configuration, report and calibration answers are checked for Authorized.
    /// </summary>
    public class PRM9ProtocolTests
    {
        /// <summary>
        /// No test cancels its requests.
        /// </summary>
        static readonly CancellationToken none = CancellationToken.None;

        [Fact]
        public async Task IdentifyParsesSerialNumberAndVersions()
        {
            using var link = new DeviceLink(new PRM9Device.DeviceOptions { SerialNumber = "SN-4711", Version = 0x01510203, ControlVersion = 0x01020304 });

            var info = await link.Protocol.CmdInfoCommand(CmdInfo.Default(), none);

            Assert.Equal("SN-4711", info.SerialNumber);
            Assert.Equal(CmdInfo.IO_NUMBER, info.ProductNumber);
            Assert.Equal("1.81.2.3", info.IoVersionStr);
            Assert.Equal("1.2.3.4", info.ControlVersionStr);
            Assert.Equal(CmdInfo.CONTROL_NUMBER, info.ControlProductNumber);
            Assert.Equal(3, info.ConfigVersion);
        }

        [Fact]
        public async Task LoginGivesUserOrServiceLevelAndRefusesAWrongPassword()
        {
            using var link = new DeviceLink(new PRM9Device.DeviceOptions { Password = "secret" });

            // The text passed here gives the user level, and the configured password gives the
            // service level.
            var user = await link.Login("~~user~~");
            Assert.Equal(CmdAuthResult.User, user.Result);
            Assert.True(link.Protocol.Authorized);

            var service = await link.Login("secret");
            Assert.Equal(CmdAuthResult.Service, service.Result);
            // A new login replaces the token, so the one from the earlier login no longer equals
            // AuthToken.
            Assert.NotEqual(user.Token, link.Protocol.AuthToken);
            Assert.Equal(service.Token, link.Protocol.AuthToken);

            var refused = await link.Login("wrong");
            Assert.Equal(CmdAuthResult.Refused, refused.Result);
            // A refused login also drops the earlier authorization and sets AuthToken to zero.
            Assert.False(link.Protocol.Authorized);
            Assert.Equal(0u, link.Protocol.AuthToken);
        }

        [Fact]
        public async Task ConfigurationPageIsReadAndParsed()
        {
            using var link = new DeviceLink();
            await link.Login();

            var page = await link.Protocol.CmdReadCfg(CmdCfg.PAGE_CONFIG, none);

            Assert.True(page.Authorized);
            Assert.NotNull(page.info);
            // The device's page must parse with readConfig, so it follows the same layout as the
            // pages built in PRM9ConfigTests.
            Assert.Equal(PRM9Config.ReadConfigResult.OK, new PRM9Config().readConfig(new ByteBuffer(page.Data)));
        }

        [Fact]
        public async Task WrittenPageReadsBackTheSameBytes_AndNeedsTheLoginToken()
        {
            using var link = new DeviceLink();
            await link.Login();
            var bytes = (await link.Protocol.CmdReadCfg(CmdCfg.PAGE_CONFIG, none)).Data;
            // Flipping bits of the last byte makes the page differ from the stored one, so the
            // readback shows that the write took effect.
            bytes[bytes.Length - 1] ^= 0x5A;

            // Result 0 marks a successful write.
            var written = await link.Protocol.CmdWriteCfg(new CmdCfg(link.Protocol.AuthToken, CmdCfg.PAGE_CONFIG, bytes), none);
            Assert.Equal(0, written.Result);
            Assert.Equal(bytes, (await link.Protocol.CmdReadCfg(CmdCfg.PAGE_CONFIG, none)).Data);

            // A token off by one is refused, and the page read next is unchanged.
            var stranger = await link.Protocol.CmdWriteCfg(new CmdCfg(link.Protocol.AuthToken + 1, CmdCfg.PAGE_CONFIG, new byte[4]), none);
            Assert.False(stranger.Authorized);
            Assert.Equal(bytes, (await link.Protocol.CmdReadCfg(CmdCfg.PAGE_CONFIG, none)).Data);
        }

        [Fact]
        public async Task IoReportFollowsTheGenerator()
        {
            using var link = new DeviceLink();
            await link.Login();

            // CmdGenerator sets mode 210 with these settings, and the report read afterwards must
            // show both set points at 0.5.
            var generator = await link.Protocol.CmdGenerator(210, 0, 8192, 0, 0, 0, none);
            var io = await link.Protocol.CmdIoReportCommand(0, none);

            Assert.Equal(210, generator.Mode);
            Assert.True(io.Authorized);
            Assert.Equal(0.5, io.InvSetp, 3);
            Assert.Equal(0.5, io.OffSetp, 3);

            // The coil B byte of the control flags.
            io.FlagsControl = 0x00030000;
            // Bits 16 and 17 of FlagsControl, the byte value 3, map to the two coil B errors;
            // masking with ERROR_FLAGS keeps only error flags in the comparison.
            Assert.Equal(CmdIoReportResp.FlagsEnum.FLG_COIL_B_OVER_CURRENT | CmdIoReportResp.FlagsEnum.FLG_COIL_B_DISCONNECTED, io.Flags & CmdIoReportResp.ERROR_FLAGS);
        }

        [Fact]
        public async Task CalibModeReturnsTheMeasuredValues()
        {
            using var link = new DeviceLink();
            await link.Login();

            // With calibration switched on and the value 2.5 passed, each measured value comes
            // back as 2.5 and VinVdda as 3.3.
            var calib = await link.Protocol.CmdCalibMode(true, false, 2.5, token: none);

            Assert.True(calib.Authorized);
            Assert.True(calib.CalibOn);
            Assert.Equal(new[] { 2.5, 2.5, 2.5, 2.5 }, new[] { calib.AinValue, calib.I1Value, calib.I2Value, calib.VinValue });
            Assert.Equal(3.3, calib.VinVdda, 5);
        }

        [Fact]
        public async Task CalibrationWrittenToPage0x80ReadsBackValidWithTheSamePoints()
        {
            using var link = new DeviceLink();
            await link.Login();
            var calib = new PRM9Calib();
            calib.calibAinV = new PRM9CalibInput(
                new PRM9CalibPoint { inputValue = 0, measuredValue = 12, referenceVoltage = 3.25 },
                new PRM9CalibPoint { inputValue = 10, measuredValue = 4000, referenceVoltage = 3.25 });
            var bytes = new ByteBuffer(512);
            calib.WriteBinary(bytes);

            // The calibration goes to PAGE_CALIB in the binary form that PRM9Calib writes.
            var written = await link.Protocol.CmdWriteCfg(new CmdCfg(link.Protocol.AuthToken, CmdCfg.PAGE_CALIB, bytes.ToArray()), none);
            var read = new PRM9Calib();
            bool valid = read.ReadBinary(new ByteBuffer((await link.Protocol.CmdReadCfg(CmdCfg.PAGE_CALIB, none)).Data));

            Assert.Equal(0, written.Result);
            Assert.True(valid);
            Assert.True(read.calibAinV.Valid);
            // The points are compared through their JSON text, which covers every point field in
            // one string.
            Assert.Equal(calib.calibAinV.point1.ToJson().ToString(), read.calibAinV.point1.ToJson().ToString());
            Assert.Equal(calib.calibAinV.point2.ToJson().ToString(), read.calibAinV.point2.ToJson().ToString());
        }

        /// <summary>
        /// Writes the image in 128-byte chunks from address 0 and starts it, as UpdateWindow does.
        /// </summary>
        static async Task<bool> WriteFirmware(PRM9Protocol protocol, byte[] image)
        {
            // A 600-byte image goes out as chunks at 0, 128, 256, 384 and 512, the last one 88
            // bytes long; the loop stops at the first refused chunk.
            for (int index = 0; index < image.Length; index += 128)
            {
                if (!await protocol.CmdWriteData((uint)index, image, index, Math.Min(128, image.Length - index), none))
                    return false;
            }
            // The final call carries only this address and no data, and its result stands for the
            // whole update.
            return await protocol.CmdWriteData(0xA4495E17u, null, 0, 0, none);
        }

        [Fact]
        public async Task FirmwareUpdateGoesThroughBothBootloaders_TheControlUnitBehindTheBridge()
        {
            using var link = new DeviceLink();
            var protocol = link.Protocol;
            Task<CmdInfo> info() => protocol.CmdInfoCommand(new CmdInfo(), none);

            await link.Login();
            Assert.NotNull(await protocol.CmdBootloader(none));
            // The bootloader reports its own product number, which shows the switch happened
            // before any data is sent.
            Assert.Equal(CmdInfo.IO_BOOTLOADER_NUMBER, (await info()).ProductNumber);
            Assert.True(await WriteFirmware(protocol, PRM9FirmwareTests.Image(CmdInfo.IO_NUMBER, 0x01520000)));
            var io = await info();
            Assert.Equal(CmdInfo.IO_NUMBER, io.ProductNumber);
            Assert.Equal("1.82.0.0", io.IoVersionStr);

            // The test logs in again before opening the bridge.
            await link.Login();
            // With the bridge open, info answers for the control unit, and CmdBootloader with true
            // enters the control unit's bootloader.
            Assert.NotNull(await protocol.CmdBridge(true, none));
            Assert.Equal(CmdInfo.CONTROL_NUMBER, (await info()).ProductNumber);
            Assert.NotNull(await protocol.CmdBootloader(none, true));
            Assert.Equal(CmdInfo.CONTROL_BOOTLOADER_NUMBER, (await info()).ProductNumber);
            Assert.True(await WriteFirmware(protocol, PRM9FirmwareTests.Image(CmdInfo.CONTROL_NUMBER, 0x01030000)));
            Assert.Equal(CmdInfo.CONTROL_NUMBER, (await info()).ProductNumber);

            Assert.NotNull(await protocol.CmdBridge(false, none));
            var after = await info();
            Assert.Equal(CmdInfo.IO_NUMBER, after.ProductNumber);
            // Once the bridge is closed, the IO unit reports the control version from the control
            // image, 0x01030000 as 1.3.0.0.
            Assert.Equal("1.3.0.0", after.ControlVersionStr);
        }

        [Fact]
        public async Task LogIsReadInChunks_AndItsFirstBlockDecodesWhileTheErasedOneIsNotVerified()
        {
            var block = BlockHeader(PRM9LogDecode.BLOCK_MAGIC, 2, 7200);
            Record(block, PRM9LogDecode.RecType.Start, Body(0x01500203u));
            Record(block, PRM9LogDecode.RecType.Connect, Body((ushort)5, (byte)3, (byte)2, 0x01020304u, "2024-05-06 07:08:09"));
            Record(block, PRM9LogDecode.RecType.ButtonShort, Body((ushort)9));
            // Two 4096-byte blocks erased to 0xFF, with the built block copied to the start of the
            // first.
            var image = new byte[2 * 4096];
            Array.Fill(image, (byte)0xFF);
            block.ToArray().CopyTo(image, 0);
            using var link = new DeviceLink(new PRM9Device.DeviceOptions { LogImage = image });
            await link.Login();

            var layout = await link.Protocol.CmdLogInfo(none, true);
            // CmdLogInfo supplies the offset and size that CmdLogReadBlock reads, here all 8192
            // bytes.
            var read = await link.Protocol.CmdLogReadBlock(none, layout.LogOffset, layout.LogSize);

            Assert.True(layout.Valid);
            Assert.Equal(4096u, layout.BlockSize);
            Assert.Equal((uint)image.Length, layout.LogSize);
            Assert.Equal(image, read);
            // The button timestamp is the block hours plus the record's value: 7200 + 9 = 7209.
            Assert.Equal(new[]
            {
                "{\"type\":\"start\",\"version\":\"1.80.2.3\"}",
                "{\"datetime\":\"2024-05-06 07:08:09\",\"foregin_version\":\"1.2.3.4\",\"privileges\":\"service\",\"source\":\"bluetooth\",\"state\":\"login_success\",\"type\":\"connection\"}",
                "{\"action\":\"short\",\"timestamp\":7209,\"type\":\"button\"}",
            }, ReadAll(new PRM9LogDecode(new ByteBuffer(read, 0, 4096))));
            // The second block stays all 0xFF, so its header does not verify.
            Assert.False(new PRM9LogDecode(new ByteBuffer(read, 4096, 4096)).HeaderVerified);
        }

        [Fact]
        public async Task RequestWithNobodyAnsweringGivesNullAfterTheTimeout()
        {
            // withDevice false leaves nothing on the link to answer the request.
            using var link = new DeviceLink(withDevice: false);
            var watch = System.Diagnostics.Stopwatch.StartNew();

            var info = await link.Protocol.CmdInfoCommand(CmdInfo.Default(), none);

            Assert.Null(info);
            // The window requires at least 900 ms and at most 5 s, so moving the request timeout
            // outside it fails this test.
            Assert.InRange(watch.ElapsedMilliseconds, 900, 5000);
        }
    }
}
