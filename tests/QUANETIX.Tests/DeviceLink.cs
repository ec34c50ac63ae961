/*
 * A socat pty pair with the device stand-in on one end and PRM9Protocol on the other, as the
 * program joins them over a serial port.
 */
using System.Diagnostics;
using System.IO.Ports;
using PRM9_mobile.Objects;

namespace QUANETIX.Tests
{
    public sealed class DeviceLink : IDisposable
    {
        readonly Process socat;
        readonly string dir;
        public readonly PRM9Device.Device? Device;
        public readonly SerialPort Port;
        public readonly PRM9Protocol Protocol;

        public DeviceLink(PRM9Device.DeviceOptions? options = null, bool withDevice = true)
        {
            // Each link gets its own temporary directory for the two pty link names, and Dispose
            // deletes it with its contents.
            dir = Directory.CreateTempSubdirectory("prm9").FullName;
            string deviceEnd = Path.Combine(dir, "A"), programEnd = Path.Combine(dir, "B");
            socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={deviceEnd} pty,raw,echo=0,link={programEnd}"))!;
            var watch = Stopwatch.StartNew();
            // socat makes the links some time after it starts, so this polls every 20 ms for up to
            // 5 s and goes on even if they never appear.
            while (!(File.Exists(deviceEnd) && File.Exists(programEnd)) && watch.ElapsedMilliseconds < 5000)
            {
                Thread.Sleep(20);
            }
            // Without the device the A end stays unopened and Device stays null, which Dispose
            // allows for.
            if (withDevice)
            {
                Device = new PRM9Device.Device(deviceEnd, options ?? new PRM9Device.DeviceOptions());
                Device.Start();
            }
            Port = new SerialPort(programEnd, 115200);
            Port.Open();
            Protocol = new PRM9Protocol(Port);
        }

        public async Task<CmdAuthResp> Login(string password = "service")
        {
            return await Protocol.CmdAuth(password, CancellationToken.None);
        }

        public void Dispose()
        {
            // Port and device close before socat is killed and awaited, so the directory holding
            // its links is deleted last.
            Port.Close();
            Device?.Dispose();
            socat.Kill();
            socat.WaitForExit();
            Directory.Delete(dir, true);
        }
    }
}
