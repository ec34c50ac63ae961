/*
 * Output settings of one coil: the maximum current (A) and the dither amplitude (%) and
 * frequency (Hz). Whether each value is read-only is asked of the EnableDelegate the owning
 * PRM9Config supplies. The binary layout must match the device: MaxCurrent, Amplitude, Frequency
 * as big-endian floats in that order, the amplitude sent as a fraction.
 */
using JsonLParser;
using UtilsLib;

namespace QUANETIX.Objects
{
    public class Dithering
    {
        private readonly EnableDelegate enable;

        public Dithering(EnableDelegate enable)
        {
            this.enable = enable;
        }

        [ValueInfo(unit: "A")]
        public double MaxCurrent { get; set; } = 2.5;
        public bool MaxCurrent_isReadOnly => !enable("readOnly", nameof(MaxCurrent));

        [ValueInfo(unit: "%")]
        public double Amplitude { get; set; } = 0;
        public static readonly DoubleLimits Amplitude_Limits = new DoubleLimits() { min = 0, max = 100 };
        public bool Amplitude_isReadOnly => !enable("readOnly", nameof(Amplitude));

        [ValueInfo(unit: "Hz")]
        public double Frequency { get; set; } = 100;
        public static readonly DoubleLimits Frequency_Limits = new DoubleLimits() { min = 1, max = 400 };
        public bool Frequency_isReadOnly => !enable("readOnly", nameof(Frequency));

        public JsonValue ToJson()
        {
            return JsonValue.CreateObject(
                "maxCurrent", MaxCurrent,
                "amplitude", Amplitude,
                "frequency", Frequency
                );
        }

        /// <summary>
        /// A null or incomplete object keeps the defaults for the missing keys.
        /// </summary>
        public static Dithering FromJson(JsonValue json, EnableDelegate enable)
        {
            var self = new Dithering(enable);
            self.MaxCurrent = JsonValue.GetNumber(json, "maxCurrent", self.MaxCurrent);
            self.Amplitude = JsonValue.GetNumber(json, "amplitude", self.Amplitude);
            self.Frequency = JsonValue.GetNumber(json, "frequency", self.Frequency);
            return self;
        }

        public void writeConfig(ByteBuffer byteBuffer)
        {
            byteBuffer.Write_BE((float)MaxCurrent);
            byteBuffer.Write_BE((float)(Amplitude * 0.01));
            byteBuffer.Write_BE((float)Frequency);
        }

        public void readConfig(ByteBuffer byteBuffer)
        {
            MaxCurrent = byteBuffer.Read_Single();
            Amplitude = byteBuffer.Read_Single() * 100;
            Frequency = byteBuffer.Read_Single();
        }
    }
}
