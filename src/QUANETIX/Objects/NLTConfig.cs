/*
 * A nonlinearity (linearization) curve: the list of points the editors change in place. The
 * binary layout must match the device: a point count byte, then each point as two big-endian
 * floats (input, output), percentages sent as fractions.
 */
using System.Collections.Generic;
using System.Linq;
using JsonLParser;
using UtilsLib;

namespace QUANETIX.Objects
{
    public class NLTConfig
    {
        /// <summary>
        /// Always the same list object; readers and editors clear and refill it.
        /// </summary>
        public readonly List<NLTPoint> points = new List<NLTPoint>();

        public JsonValue toJson()
        {
            var array = JsonValue.CreateArray();
            foreach (var point in points)
            {
                array.Add(JsonValue.CreateObject("input", point.Input, "output", point.Output));
            }
            return JsonValue.CreateObject("points", array);
        }

        /// <summary>
        /// A null object or one without a "points" array gives an empty curve.
        /// </summary>
        public static NLTConfig FromJson(JsonValue json)
        {
            var self = new NLTConfig();
            var array = JsonValue.Get(json, "points");
            if (JsonValue.GetType(array) == JsonValue.JsonType.TYPE_ARRAY)
            {
                foreach (var item in array.ArrayItems)
                {
                    self.points.Add(new NLTPoint(JsonValue.GetNumber(item, "input", 0), JsonValue.GetNumber(item, "output", 0)));
                }
            }
            return self;
        }

        public void writeConfig(ByteBuffer byteBuffer)
        {
            byteBuffer.Write((byte)points.Count);
            foreach (var point in points)
            {
                byteBuffer.Write_BE((float)(point.Input * 0.01));
                byteBuffer.Write_BE((float)(point.Output * 0.01));
            }
        }

        public void readConfig(ByteBuffer byteBuffer)
        {
            points.Clear();
            int count = byteBuffer.Read_Byte();
            for (int i = 0; i < count; i++)
            {
                double input = byteBuffer.Read_Single() * 100;
                double output = byteBuffer.Read_Single() * 100;
                points.Add(new NLTPoint(input, output));
            }
        }

        /// <summary>
        /// The table view shows the curve as input/output pairs, e.g. "-100/-100; 0/0; 100/100".
        /// </summary>
        public override string ToString()
        {
            return string.Join("; ", points.Select(p => $"{p.Input:0.#}/{p.Output:0.#}"));
        }
    }
}
