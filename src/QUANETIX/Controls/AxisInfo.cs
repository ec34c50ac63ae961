/*
 * Holds one axis's value range, unit text and scale factor, all set together by its single
 * constructor.
 */
namespace QUANETIX.Controls {
    internal struct AxisInfo {
        public double min, max, multiply;
        public string unit;
        public AxisInfo(double min, double max, string unit, double multiply) {
            this.min = min;
            this.max = max;
            this.unit = unit;
            this.multiply = multiply;
        }
    }
}
