/*
 * Gains of one PID controller (position or one coil current). Whether Kp, Ki and Kd are read-only
 * is asked of the EnableDelegate the owning PRM9Config supplies. The binary layout must match the
 * device: Kp, Ki, Kd, Kt as big-endian floats in that order.
 */
using JsonLParser;
using UtilsLib;

namespace QUANETIX.Objects
{
    public class PIDConfig
    {
        private readonly EnableDelegate enable;

        public PIDConfig(EnableDelegate enable)
        {
            this.enable = enable;
        }

        [ValueInfo]
        public double Kp { get; set; }
        public static readonly DoubleLimits Kp_Limits = new DoubleLimits() { min = 0, max = 100 };
        public bool Kp_isReadOnly => !enable("readOnly", nameof(Kp));

        [ValueInfo]
        public double Ki { get; set; }
        public static readonly DoubleLimits Ki_Limits = new DoubleLimits() { min = 0, max = 100 };
        public bool Ki_isReadOnly => !enable("readOnly", nameof(Ki));

        [ValueInfo]
        public double Kd { get; set; }
        public static readonly DoubleLimits Kd_Limits = new DoubleLimits() { min = 0, max = 100 };
        public bool Kd_isReadOnly => !enable("readOnly", nameof(Kd));

        [ValueInfo]
        public double Kt { get; set; }
        public static readonly DoubleLimits Kt_Limits = new DoubleLimits() { min = 0, max = 100 };

        public JsonValue toJson()
        {
            return JsonValue.CreateObject(
                "kp", Kp,
                "ki", Ki,
                "kd", Kd,
                "kt", Kt
                );
        }

        /// <summary>
        /// A null or incomplete object keeps the defaults for the missing keys.
        /// </summary>
        public static PIDConfig FromJson(JsonValue json, EnableDelegate enable)
        {
            var self = new PIDConfig(enable);
            self.Kp = JsonValue.GetNumber(json, "kp", self.Kp);
            self.Ki = JsonValue.GetNumber(json, "ki", self.Ki);
            self.Kd = JsonValue.GetNumber(json, "kd", self.Kd);
            self.Kt = JsonValue.GetNumber(json, "kt", self.Kt);
            return self;
        }

        public void writeConfig(ByteBuffer byteBuffer)
        {
            byteBuffer.Write_BE((float)Kp);
            byteBuffer.Write_BE((float)Ki);
            byteBuffer.Write_BE((float)Kd);
            byteBuffer.Write_BE((float)Kt);
        }

        public void readConfig(ByteBuffer byteBuffer)
        {
            Kp = byteBuffer.Read_Single();
            Ki = byteBuffer.Read_Single();
            Kd = byteBuffer.Read_Single();
            Kt = byteBuffer.Read_Single();
        }
    }
}
