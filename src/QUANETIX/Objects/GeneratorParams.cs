/*
 * Settings of the device's signal generator, one for one the parameters of
 * PRM9Protocol.CmdGenerator.
 */
namespace QUANETIX.Objects
{
    public class GeneratorParams
    {
        public byte Mode { get; set; }
        public int Data { get; set; }
        public int Offset { get; set; }
        public double T1 { get; set; }
        public double T2 { get; set; }
        public int Input { get; set; }

        /// <summary>
        /// Used by the log line ManualControl writes before sending.
        /// </summary>
        public override string ToString()
        {
            return $"mode={Mode} data={Data} offset={Offset} t1={T1} t2={T2} input={Input}";
        }
    }
}
