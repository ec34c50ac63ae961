/*
 * Tests of PRM9Firmware: reading a package zip from a file and downloading it from the update
 * server, for which a plain HttpListener on 127.0.0.1 stands in.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using PRM9_mobile.Objects;
using QUANETIX.Objects;
using Xunit;

namespace QUANETIX.Tests
{
    /// <summary>
    /// Builds package zips in memory and as temp files for PRM9Firmware.FromFile, and serves one
    /// through HttpListener for FromUpdateServer; UpdateServer is static, so Server repoints it for
    /// every call that follows.
    /// </summary>
    public class PRM9FirmwareTests
    {
        /// <summary>
        /// A 600-byte image with the header XbinInfo reads: AppId at 44, AppVersion at 48.
        /// </summary>
        internal static byte[] Image(uint appId, uint appVersion)
        {
            // 600 bytes clear the 512 bytes XbinInfo needs; BitConverter uses the machine's byte
            // order, which matches the little-endian header on little-endian hosts.
            var data = new byte[600];
            BitConverter.GetBytes(appId).CopyTo(data, 44);
            BitConverter.GetBytes(appVersion).CopyTo(data, 48);
            return data;
        }

        static byte[] Zip(params (string name, byte[] data)[] entries)
        {
            var ms = new MemoryStream();
            // leaveOpen keeps ms usable after the archive is disposed, and disposing the archive
            // first writes the central directory, without which ToArray would not give a readable
            // zip.
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                foreach (var (name, data) in entries)
                {
                    using var s = zip.CreateEntry(name).Open();
                    s.Write(data);
                }
            }
            return ms.ToArray();
        }

        static string TempZip(byte[] zip)
        {
            // A fresh subdirectory per call lets every package share the fixed name prm9_1.2.zip,
            // which FileName is checked against.
            string dir = Directory.CreateTempSubdirectory("prm9fw").FullName;
            string path = Path.Combine(dir, "prm9_1.2.zip");
            File.WriteAllBytes(path, zip);
            return path;
        }

        [Fact]
        public async Task FromFileTakesEachImageByItsAppId()
        {
            var io = Image(CmdInfo.IO_NUMBER, 0x01020300);
            var control = Image(CmdInfo.CONTROL_NUMBER, 0x01050000);
            // The control image comes first and an unrelated text entry sits in between, so the
            // result must come from each image's AppId and not from the order of the entries.
            var path = TempZip(Zip(("control.xbin", control), ("readme.txt", Encoding.ASCII.GetBytes("notes")), ("io.xbin", io)));

            var fw = await PRM9Firmware.FromFile(path);

            Assert.NotNull(fw);
            Assert.False(fw.InvalidData);
            Assert.Equal("prm9_1.2.zip", fw.FileName);
            Assert.Equal(0x01020300u, fw.IoInfo.AppVersion);
            Assert.Equal(0x01050000u, fw.ControlInfo.AppVersion);
            // The raw image bytes are kept as read, header included.
            Assert.Equal(io, fw.IoData);
            Assert.Equal(control, fw.ControlData);
        }

        [Fact]
        public async Task FromFileIsInvalidWithoutBothImages()
        {
            // Only the IO image, and a control image too short for its header.
            var missing = TempZip(Zip(("io.xbin", Image(CmdInfo.IO_NUMBER, 1)), ("control.xbin", new byte[100])));
            // FromFile still returns an object here and in both cases below, and marks the failure
            // with InvalidData instead of returning null or throwing.
            Assert.True((await PRM9Firmware.FromFile(missing))!.InvalidData);

            // Not a zip, and no file at all.
            var notZip = TempZip(Image(CmdInfo.IO_NUMBER, 1));
            Assert.True((await PRM9Firmware.FromFile(notZip))!.InvalidData);
            var none = await PRM9Firmware.FromFile(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip"));
            Assert.True(none!.InvalidData);
        }

        static int FreePort()
        {
            // Port 0 lets the system pick a free port; the listener is stopped at once so that
            // HttpListener can take that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Points PRM9Firmware at a listener on 127.0.0.1 that answers one request with reply and
        /// hands back that request's URL.
        /// </summary>
        static (HttpListener listener, Task<Uri> request) Server(Action<HttpListenerResponse> reply)
        {
            // HttpListener only hands over requests under its prefix, and the same prefix becomes
            // UpdateServer, so the client's download.php request lands here.
            string prefix = $"http://127.0.0.1:{FreePort()}/s-prm9-io/";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            PRM9Firmware.UpdateServer = prefix;
            // Serves exactly one request on a worker task; the test awaits it after the client
            // call to get the URL that was sent.
            var request = Task.Run(async () =>
            {
                var ctx = await listener.GetContextAsync();
                reply(ctx.Response);
                return ctx.Request.Url!;
            });
            return (listener, request);
        }

        [Fact]
        public async Task FromUpdateServerSendsSerialAndAbilitiesAndReadsThePackage()
        {
            var zip = Zip(("io.xbin", Image(CmdInfo.IO_NUMBER, 0x01020300)), ("control.xbin", Image(CmdInfo.CONTROL_NUMBER, 0x01050000)));
            var (listener, request) = Server(r =>
            {
                // fw.FileName is checked against the name given in this header.
                r.AddHeader("Content-Disposition", "attachment; filename=\"prm9_1.2.zip\"");
                r.Close(zip, false);
            });
            using (listener)
            {
                var log = new StringBuilder();

                // The serial holds a space and an ampersand to check query encoding: the log shows
                // them as + and %26, and ParseQueryString on the server side gives the original
                // text back.
                var fw = await PRM9Firmware.FromUpdateServer("SN 0012&A", "0x01020AFF", log);

                var url = await request;
                Assert.Equal("/s-prm9-io/download.php", url.AbsolutePath);
                var query = System.Web.HttpUtility.ParseQueryString(url.Query);
                Assert.Equal("SN 0012&A", query["sn"]);
                Assert.Equal("0x01020AFF", query["abilities"]);
                Assert.NotNull(fw);
                Assert.False(fw.InvalidData);
                Assert.Equal("prm9_1.2.zip", fw.FileName);
                Assert.Equal(0x01050000u, fw.ControlInfo.AppVersion);
                // The log first records the full request URL, then a separate line with the
                // status.
                Assert.Contains("HTTP GET: " + PRM9Firmware.UpdateServer + "download.php?sn=SN+0012%26A&abilities=0x01020AFF", log.ToString());
                Assert.Contains("HTTP GET: OK", log.ToString());
            }
        }

        [Fact]
        public async Task FromUpdateServerGivesNullOnErrorStatusOrNoServer()
        {
            var (listener, request) = Server(r =>
            {
                // An error status must make FromUpdateServer return null, with the status name
                // logged.
                r.StatusCode = 404;
                r.Close();
            });
            using (listener)
            {
                var log = new StringBuilder();
                Assert.Null(await PRM9Firmware.FromUpdateServer("SN1", "0x00000000", log));
                await request;
                Assert.Contains("HTTP GET: NotFound", log.ToString());
            }

            // Nothing listens on the port any more: the connection error is logged.
            var log2 = new StringBuilder();
            Assert.Null(await PRM9Firmware.FromUpdateServer("SN1", "0x00000000", log2));
            var lines = log2.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
            // Exactly two lines: the request URL, then a single line for the connection error.
            Assert.Equal(2, lines.Length);
            Assert.StartsWith("HTTP GET: " + PRM9Firmware.UpdateServer, lines[0]);
        }
    }
}
