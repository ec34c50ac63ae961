/*
 * One gain, deadband and threshold block of the configuration (user, service or sensor). Gains are
 * plain factors; deadbands and threshold are percentages. For the sensor block the threshold is
 * the position offset. The binary layout must match the device: five big-endian floats in member
 * order, percentages sent as fractions.
 */
using JsonLParser;
using UtilsLib;

namespace QUANETIX.Objects
{
    public class GdtConfig
    {
        public double PositiveGain { get; set; } = 1;
        public double NegativeGain { get; set; } = 1;
        public double PositiveDeadband { get; set; } = 0;
        public double NegativeDeadband { get; set; } = 0;
        public double Threshold { get; set; } = 0;

        /// <summary>
        /// The sensor block stores its threshold, which is the position offset, under "offset".
        /// </summary>
        public JsonValue toJson(bool sensor)
        {
            return JsonValue.CreateObject(
                "positiveGain", PositiveGain,
                "negativeGain", NegativeGain,
                "positiveDeadband", PositiveDeadband,
                "negativeDeadband", NegativeDeadband,
                sensor ? "offset" : "threshold", Threshold
                );
        }

        /// <summary>
        /// A null or incomplete object keeps the defaults for the missing keys.
        /// </summary>
        public static GdtConfig FromJson(JsonValue json)
        {
            var self = new GdtConfig();
            self.PositiveGain = JsonValue.GetNumber(json, "positiveGain", self.PositiveGain);
            self.NegativeGain = JsonValue.GetNumber(json, "negativeGain", self.NegativeGain);
            self.PositiveDeadband = JsonValue.GetNumber(json, "positiveDeadband", self.PositiveDeadband);
            self.NegativeDeadband = JsonValue.GetNumber(json, "negativeDeadband", self.NegativeDeadband);
            self.Threshold = JsonValue.GetNumber(json, "threshold", JsonValue.GetNumber(json, "offset", self.Threshold));
            return self;
        }

        public GdtConfig Clone()
        {
            return (GdtConfig)MemberwiseClone();
        }

        public void writeConfig(ByteBuffer byteBuffer)
        {
            byteBuffer.Write_BE((float)PositiveGain);
            byteBuffer.Write_BE((float)NegativeGain);
            byteBuffer.Write_BE((float)(PositiveDeadband * 0.01));
            byteBuffer.Write_BE((float)(NegativeDeadband * 0.01));
            byteBuffer.Write_BE((float)(Threshold * 0.01));
        }

        public void readConfig(ByteBuffer byteBuffer)
        {
            PositiveGain = byteBuffer.Read_Single();
            NegativeGain = byteBuffer.Read_Single();
            PositiveDeadband = byteBuffer.Read_Single() * 100;
            NegativeDeadband = byteBuffer.Read_Single() * 100;
            Threshold = byteBuffer.Read_Single() * 100;
        }
    }
}
