/*
 * The device jobs through PRM9Protocol over a serial pty pair, with the device stand-in on the
 * other end: identify, log in, read and write configuration pages, I/O reports.
 */
using PRM9_mobile.Objects;
using QUANETIX.Objects;
using UtilsLib;
using Xunit;
using static PRM9_mobile.Objects.CmdAuthResp;

namespace QUANETIX.Tests
{
    public class PRM9ProtocolTests
    {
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

            var user = await link.Login("~~user~~");
            Assert.Equal(CmdAuthResult.User, user.Result);
            Assert.True(link.Protocol.Authorized);

            var service = await link.Login("secret");
            Assert.Equal(CmdAuthResult.Service, service.Result);
            Assert.NotEqual(user.Token, link.Protocol.AuthToken);
            Assert.Equal(service.Token, link.Protocol.AuthToken);

            var refused = await link.Login("wrong");
            Assert.Equal(CmdAuthResult.Refused, refused.Result);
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
            Assert.Equal(PRM9Config.ReadConfigResult.OK, new PRM9Config().readConfig(new ByteBuffer(page.Data)));
        }

        [Fact]
        public async Task WrittenPageReadsBackTheSameBytes_AndNeedsTheLoginToken()
        {
            using var link = new DeviceLink();
            await link.Login();
            var bytes = (await link.Protocol.CmdReadCfg(CmdCfg.PAGE_CONFIG, none)).Data;
            bytes[bytes.Length - 1] ^= 0x5A;

            var written = await link.Protocol.CmdWriteCfg(new CmdCfg(link.Protocol.AuthToken, CmdCfg.PAGE_CONFIG, bytes), none);
            Assert.Equal(0, written.Result);
            Assert.Equal(bytes, (await link.Protocol.CmdReadCfg(CmdCfg.PAGE_CONFIG, none)).Data);

            var stranger = await link.Protocol.CmdWriteCfg(new CmdCfg(link.Protocol.AuthToken + 1, CmdCfg.PAGE_CONFIG, new byte[4]), none);
            Assert.False(stranger.Authorized);
            Assert.Equal(bytes, (await link.Protocol.CmdReadCfg(CmdCfg.PAGE_CONFIG, none)).Data);
        }

        [Fact]
        public async Task IoReportFollowsTheGenerator()
        {
            using var link = new DeviceLink();
            await link.Login();

            var generator = await link.Protocol.CmdGenerator(210, 0, 8192, 0, 0, 0, none);
            var io = await link.Protocol.CmdIoReportCommand(0, none);

            Assert.Equal(210, generator.Mode);
            Assert.True(io.Authorized);
            Assert.Equal(0.5, io.InvSetp, 3);
            Assert.Equal(0.5, io.OffSetp, 3);
        }

        [Fact]
        public async Task RequestWithNobodyAnsweringGivesNullAfterTheTimeout()
        {
            using var link = new DeviceLink(withDevice: false);
            var watch = System.Diagnostics.Stopwatch.StartNew();

            var info = await link.Protocol.CmdInfoCommand(CmdInfo.Default(), none);

            Assert.Null(info);
            Assert.InRange(watch.ElapsedMilliseconds, 900, 5000);
        }
    }
}
