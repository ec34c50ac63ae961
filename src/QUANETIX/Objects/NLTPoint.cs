/*
 * One point of a nonlinearity (linearization) curve: an input percentage and the output
 * percentage it maps to.
 */
namespace QUANETIX.Objects
{
    public class NLTPoint
    {
        public double Input { get; set; }
        public double Output { get; set; }

        public NLTPoint(double input, double output)
        {
            Input = input;
            Output = output;
        }
    }
}
