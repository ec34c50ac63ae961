/*
 * Ramp times of the setpoint in seconds, up and down for the positive and the negative side. The
 * binary layout must match the device: four big-endian floats in member order.
 */
using JsonLParser;
using UtilsLib;

namespace QUANETIX.Objects
{
    public class RampConfig
    {
        [ValueInfo(unit: "s")]
        public double PositiveRampUp { get; set; }
        [ValueInfo(unit: "s")]
        public double PositiveRampDown { get; set; }
        [ValueInfo(unit: "s")]
        public double NegativeRampUp { get; set; }
        [ValueInfo(unit: "s")]
        public double NegativeRampDown { get; set; }

        public JsonValue ToJson()
        {
            return JsonValue.CreateObject(
                "positiveRampUp", PositiveRampUp,
                "positiveRampDown", PositiveRampDown,
                "negativeRampUp", NegativeRampUp,
                "negativeRampDown", NegativeRampDown
                );
        }

        /// <summary>
        /// A null or incomplete object keeps the defaults for the missing keys.
        /// </summary>
        public static RampConfig FromJson(JsonValue json)
        {
            var self = new RampConfig();
            self.PositiveRampUp = JsonValue.GetNumber(json, "positiveRampUp", self.PositiveRampUp);
            self.PositiveRampDown = JsonValue.GetNumber(json, "positiveRampDown", self.PositiveRampDown);
            self.NegativeRampUp = JsonValue.GetNumber(json, "negativeRampUp", self.NegativeRampUp);
            self.NegativeRampDown = JsonValue.GetNumber(json, "negativeRampDown", self.NegativeRampDown);
            return self;
        }

        public void writeConfig(ByteBuffer byteBuffer)
        {
            byteBuffer.Write_BE((float)PositiveRampUp);
            byteBuffer.Write_BE((float)PositiveRampDown);
            byteBuffer.Write_BE((float)NegativeRampUp);
            byteBuffer.Write_BE((float)NegativeRampDown);
        }

        public void readConfig(ByteBuffer byteBuffer)
        {
            PositiveRampUp = byteBuffer.Read_Single();
            PositiveRampDown = byteBuffer.Read_Single();
            NegativeRampUp = byteBuffer.Read_Single();
            NegativeRampDown = byteBuffer.Read_Single();
        }
    }
}
