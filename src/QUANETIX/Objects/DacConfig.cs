/*
 * Selects which internal signal the device puts on its DAC output (the codes TableView lists).
 * The binary layout must match the device: one byte.
 */
using JsonLParser;
using UtilsLib;

namespace QUANETIX.Objects
{
    public class DacConfig
    {
        public uint DacOutput { get; set; }

        public JsonValue ToJson()
        {
            return JsonValue.CreateObject("dacOutput", DacOutput);
        }

        /// <summary>
        /// A null object or a missing key gives output 0.
        /// </summary>
        public static DacConfig FromJson(JsonValue json)
        {
            return new DacConfig() { DacOutput = (uint)JsonValue.GetNumber(json, "dacOutput", 0) };
        }

        public void writeConfig(ByteBuffer byteBuffer)
        {
            byteBuffer.Write((byte)DacOutput);
        }

        public void readConfig(ByteBuffer byteBuffer)
        {
            DacOutput = byteBuffer.Read_Byte();
        }
    }
}
