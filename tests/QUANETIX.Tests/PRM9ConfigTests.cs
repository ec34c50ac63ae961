/*
 * PRM9Config below the UI: readConfig on a device page built here field by field, the JSON form
 * and clone keeping every field, the version 1 flag conversion of both readers, and the two
 * configuration files shipped for the service calibration. writeConfig and the access checks read
 * App (a WPF Application), so these tests stay off them.
 */
using System.Linq;
using JsonLParser;
using QUANETIX.Objects;
using UtilsLib;
using Xunit;
using static QUANETIX.Objects.PRM9Config;

namespace QUANETIX.Tests
{
    /// <summary>
    /// Builds device configuration pages byte by byte and checks readConfig, the JSON form, clone
    /// and the version 1 flag conversion against them.
    /// </summary>
    public class PRM9ConfigTests
    {
        /// <summary>
        /// Each value goes out as a big-endian 4-byte float, the form Page uses for every float
        /// field.
        /// </summary>
        static void Floats(ByteBuffer b, params float[] values)
        {
            foreach (var v in values)
                b.Write_BE(v);
        }

        /// <summary>
        /// An NLT table is one count byte followed by input/output float pairs, so three points
        /// take 1 + 3 × 8 = 25 bytes.
        /// </summary>
        static void Nlt(ByteBuffer b, params (float input, float output)[] points)
        {
            b.Write((byte)points.Length);
            foreach (var p in points)
                Floats(b, p.input, p.output);
        }

        /// <summary>
        /// A page in the device layout; percentages are fractions, the rest plain values.
        /// </summary>
        static ByteBuffer Page(int version, uint userFlags = 0x0401, uint serviceFlags = 0x10)
        {
            // The field order here must match readConfig exactly, since one byte too many or too
            // few already gives InvalidSize.
            var b = new ByteBuffer();
            b.Write((byte)DEFAULT_TYPE);
            b.Write((byte)version);
            b.Write(0x11111111u);               // EnabledTechnician
            b.Write(0x22222222u);               // EnabledUser
            b.Write(0x33u);                     // EnabledFlagsTechnician
            b.Write(0x44u);                     // EnabledFlagsUser
            b.Write(userFlags);
            b.Write(serviceFlags);
            b.Write((byte)7);                   // AnalogInputSignal
            // With percentages written as fractions, 0.125, 0.25 and 0.375 read back as deadbands
            // 12.5 and 25 and threshold 37.5, while the gains 1.5 and 0.5 stay unscaled.
            Floats(b, 1.5f, 0.5f, 0.125f, 0.25f, 0.375f);           // User_GDT
            Nlt(b, (-1f, -0.5f), (0f, 0f), (1f, 1f));               // User_NLT
            Floats(b, 1f, 2f, 3f, 4f);                              // Ramp
            Floats(b, 1f, 2f, 3f, 4f);                              // Position_PID
            Floats(b, 5f, 6f, 7f, 8f);                              // CoilA_PID
            Floats(b, 9f, 10f, 11f, 12f);                           // CoilB_PID
            // MaxCurrent 2.5 and Frequency 100 stay as written; the middle value is a percentage,
            // so 0.25 becomes Amplitude 25.
            Floats(b, 2.5f, 0.25f, 100f);                           // CoilA_Dithering
            Floats(b, 1.5f, 0.5f, 200f);                            // CoilB_Dithering
            b.Write((byte)12);                                      // Dac
            b.Write_ZeroString("secret");
            b.Write_ZeroString("my note");
            Floats(b, 2f, 3f, 0.0625f, 0.75f, 0.5f);                // Service_GDT
            Nlt(b, (0f, 0f), (0.5f, 0.25f), (1f, 1f));              // Service_NLT
            Floats(b, 1.25f, 0.75f, 0f, 0f, -0.125f);               // Sensor_GDT
            Nlt(b, (-1f, -1f), (1f, 0.5f));                         // Sensor_NLT
            // Version 2 adds a 16-bit CanBaudRate and a CanId byte; version 3 adds three more
            // floats, read as Sensor_Filter 50, Position_Dev 75 and Position_DevTime 30, so only
            // the first two are scaled.
            if (version >= 2)
            {
                b.Write((ushort)250);
                b.Write((byte)42);
            }
            if (version >= 3)
                Floats(b, 0.5f, 0.75f, 30f);
            return b;
        }

        /// <summary>
        /// Every value the JSON form and the device page carry (UserPassword has no JSON key).
        /// </summary>
        static object[] Fields(PRM9Config c)
        {
            // Flattens a config into one array so that a single Assert.Equal compares every field;
            // the local helpers fix the order within each sub-structure.
            object[] gdt(GdtConfig g) => [g.PositiveGain, g.NegativeGain, g.PositiveDeadband, g.NegativeDeadband, g.Threshold];
            // The point count goes first so that tables of different lengths cannot line up by
            // accident.
            object[] nlt(NLTConfig n) => n.points.SelectMany(p => new object[] { p.Input, p.Output }).Prepend(n.points.Count).ToArray();
            object[] pid(PIDConfig p) => [p.Kp, p.Ki, p.Kd, p.Kt];
            object[] dith(Dithering d) => [d.MaxCurrent, d.Amplitude, d.Frequency];
            return new object[] { c.Version, c.Type, c.Timestamp, c.EnabledTechnician, c.EnabledUser, c.EnabledFlagsTechnician,
                    c.EnabledFlagsUser, c.UserFlags, c.ServiceFlags, c.AnalogInputSignal,
                    c.Ramp.PositiveRampUp, c.Ramp.PositiveRampDown, c.Ramp.NegativeRampUp, c.Ramp.NegativeRampDown,
                    c.Dac.DacOutput, c.Note, c.CanBaudRate, c.CanId, c.Sensor_Filter, c.Position_Dev, c.Position_DevTime }
                .Concat(gdt(c.User_GDT)).Concat(gdt(c.Service_GDT)).Concat(gdt(c.Sensor_GDT))
                .Concat(nlt(c.User_NLT)).Concat(nlt(c.Service_NLT)).Concat(nlt(c.Sensor_NLT))
                .Concat(pid(c.Position_PID)).Concat(pid(c.CoilA_PID)).Concat(pid(c.CoilB_PID))
                .Concat(dith(c.CoilA_Dithering)).Concat(dith(c.CoilB_Dithering))
                .ToArray();
        }

        [Fact]
        public void ReadConfig_ReadsEveryFieldOfAVersion3Page()
        {
            var cfg = new PRM9Config();

            Assert.Equal(ReadConfigResult.OK, cfg.readConfig(Page(3)));

            Assert.Equal((3, 0x11111111u, 0x22222222u, 0x33u, 0x44u), (cfg.Version, cfg.EnabledTechnician, cfg.EnabledUser, cfg.EnabledFlagsTechnician, cfg.EnabledFlagsUser));
            Assert.Equal((0x0401u, 0x10u, 7), (cfg.UserFlags, cfg.ServiceFlags, cfg.AnalogInputSignal));
            Assert.Equal((1.5, 0.5, 12.5, 25.0, 37.5), (cfg.User_GDT.PositiveGain, cfg.User_GDT.NegativeGain, cfg.User_GDT.PositiveDeadband, cfg.User_GDT.NegativeDeadband, cfg.User_GDT.Threshold));
            Assert.Equal(new[] { (-100.0, -50.0), (0.0, 0.0), (100.0, 100.0) }, cfg.User_NLT.points.Select(p => (p.Input, p.Output)));
            Assert.Equal((1.0, 2.0, 3.0, 4.0), (cfg.Ramp.PositiveRampUp, cfg.Ramp.PositiveRampDown, cfg.Ramp.NegativeRampUp, cfg.Ramp.NegativeRampDown));
            Assert.Equal((1.0, 8.0, 12.0), (cfg.Position_PID.Kp, cfg.CoilA_PID.Kt, cfg.CoilB_PID.Kt));
            Assert.Equal((2.5, 25.0, 100.0, 50.0, 200.0), (cfg.CoilA_Dithering.MaxCurrent, cfg.CoilA_Dithering.Amplitude, cfg.CoilA_Dithering.Frequency, cfg.CoilB_Dithering.Amplitude, cfg.CoilB_Dithering.Frequency));
            Assert.Equal((12u, "secret", "my note"), (cfg.Dac.DacOutput, cfg.UserPassword, cfg.Note));
            Assert.Equal((6.25, 75.0, 50.0), (cfg.Service_GDT.PositiveDeadband, cfg.Service_GDT.NegativeDeadband, cfg.Service_GDT.Threshold));
            // The Sensor_GDT threshold of -0.125 becomes -12.5, and the two-point Sensor_NLT keeps
            // its count of 2.
            Assert.Equal((1.25, -12.5, 2), (cfg.Sensor_GDT.PositiveGain, cfg.Sensor_GDT.Threshold, cfg.Sensor_NLT.points.Count));
            Assert.Equal((250u, 42, 50.0, 75.0, 30.0), (cfg.CanBaudRate, cfg.CanId, cfg.Sensor_Filter, cfg.Position_Dev, cfg.Position_DevTime));
        }

        [Fact]
        public void ReadConfig_RejectsWrongTypeVersionOrSize()
        {
            var bytes = Page(3).ToArray();

            // Appending one zero byte here, or dropping the last byte on the next line, must both
            // fail the size check.
            var extra = new ByteBuffer(bytes.Append((byte)0).ToArray());
            Assert.Equal(ReadConfigResult.InvalidSize, new PRM9Config().readConfig(extra));
            Assert.Equal(ReadConfigResult.InvalidSize, new PRM9Config().readConfig(new ByteBuffer(bytes[..^1])));

            // A version 2 header on a version 3 page leaves the last three floats over.
            var v2 = (byte[])bytes.Clone();
            v2[1] = 2;
            Assert.Equal(ReadConfigResult.InvalidSize, new PRM9Config().readConfig(new ByteBuffer(v2)));

            var wrong = (byte[])bytes.Clone();
            // The type byte is still correct here, so only the version can be rejected.
            wrong[1] = CURRENT_VERSION + 1;
            Assert.Equal(ReadConfigResult.InvalidVersion, new PRM9Config().readConfig(new ByteBuffer(wrong)));
            // With both type and version wrong the result is InvalidType, so the type is judged
            // first.
            wrong[0] = DEFAULT_TYPE - 1;
            Assert.Equal(ReadConfigResult.InvalidType, new PRM9Config().readConfig(new ByteBuffer(wrong)));
        }

        [Fact]
        public void Version1Flags_MoveIntoUserFlags_InBothReaders()
        {
            // UserFlags has SRV_FLAG_GAIN (0x100) set; ServiceFlags has the version 1 NLT and OFF bits.
            var cfg = new PRM9Config();
            Assert.Equal(ReadConfigResult.OK, cfg.readConfig(Page(1, userFlags: 0x0501, serviceFlags: SRV_FLAG_NLT_V1 | SRV_FLAG_OFF_V1)));

            // The version 1 service bits end up in UserFlags as their current counterparts, next
            // to the user bits of the page.
            Assert.Equal(0x0401u | SRV_FLAG_NLT | SRV_FLAG_OFF, cfg.UserFlags);
            // A version 1 page carries none of these fields, so they keep the values a new
            // PRM9Config starts with.
            Assert.Equal((125u, 11, 70.0), (cfg.CanBaudRate, cfg.CanId, cfg.Sensor_Filter));   // not on a version 1 page

            var json = JsonParser.Parse("{\"version\":1,\"type\":193,\"Data\":{\"userFlags\":128,\"serviceFlags\":4}}");
            // The JSON reader applies its own version 1 conversion: userFlags 128 with
            // serviceFlags 4 must come out as exactly SRV_FLAG_GAIN.
            Assert.Equal(SRV_FLAG_GAIN, PRM9Config.FromJson(json).UserFlags);
        }

        [Fact]
        public void JsonTextAndClone_KeepEveryField()
        {
            var cfg = new PRM9Config();
            cfg.readConfig(Page(3));

            // Going through text, not just through the JsonValue, also checks that every number
            // survives writing and parsing.
            var fromText = PRM9Config.FromJson(JsonParser.Parse(cfg.ToJson().ToString()));
            var copy = cfg.clone();

            Assert.Equal(Fields(cfg), Fields(fromText));
            Assert.Equal(Fields(cfg), Fields(copy));
            // clone must copy the points lists rather than share them, so that editing the copy
            // leaves the original alone.
            Assert.NotSame(cfg.User_NLT.points, copy.User_NLT.points);
            Assert.Equal(cfg.ToComparableString(), fromText.ToComparableString());
            Assert.True(fromText.IsValid());

            // Without the header the type and version defaults make the file invalid.
            Assert.False(PRM9Config.FromJson(JsonValue.CreateObject()).IsValid());
        }

        [Fact]
        public void ShippedConfigFilesAreValid_AndTheDefaultOneIsInToJsonsFormat()
        {
            // The files are read from the test output directory, so they must be copied there with
            // the build.
            JsonValue load(string name) => JsonParser.ParseCompatible(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, name)), false)!;
            var defaultJson = load("default_config.json");

            Assert.True(PRM9Config.FromJson(defaultJson).IsValid());
            // Writing the parsed default file back must reproduce its text exactly, so the file
            // has to keep ToJson's key order and number form; a hand edit in another layout fails
            // here.
            Assert.Equal(defaultJson.ToString(), PRM9Config.FromJson(defaultJson).ToJson().ToString());
            Assert.True(PRM9Config.FromJson(load("lvdt_config.json")).IsValid());
        }
    }
}
