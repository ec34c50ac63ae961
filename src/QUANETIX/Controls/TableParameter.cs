/*
 * Describes one editable table row: the config property and array index it reads, its allowed
 * range, its unit, its display format and the resource key for its description.
 */
using CML;
using QUANETIX.Objects;
using System.Windows;

namespace QUANETIX.Controls
{
    public class TableParameter
    {
        public int ProperyIndex { get; set; }
        public bool StateParameter { get; set; }
        public double Minimum { get; set; }
        public int MaxIndex { get; set; }
        public string DesciptionResource { get; set; } = "";
        public string PropertyName { get; set; } = "";
        public double Maximum { get; set; } = 100;
        public string Unit { get; set; } = "";
        public string Format { get; set; } = "F2";
    }
}
