/*
 * The live graph's CSV export: samples added to ChartData as GraphView adds them, one of them
 * missing a channel value, written out by ToCSV.
 */
using System.Drawing;
using System.Globalization;
using QUANETIX.Controls;
using Xunit;

namespace QUANETIX.Tests
{
    public class ChartDataTests
    {
        static DataSerie Serie(string name, Color color)
        {
            return new DataSerie(name, color, 2f, 5f, ScottPlot.MarkerShape.none, ScottPlot.LineStyle.Solid);
        }

        [Fact]
        public void ToCSV_WritesHeaderAndSamples_WithEmptyFieldForMissingValue()
        {
            var data = new ChartData(new[] { Serie("reg_pos [%]", Color.Blue), Serie("flow [V]", Color.Red) }, new[] { true, true });
            data.AddData(new List<ChartDataItem>
            {
                new ChartDataItem(0.5, new double?[] { 12.5, null }),
                new ChartDataItem(1.25, new double?[] { -3, 4.75 }),
            });

            // A decimal-comma culture must not leak into the file.
            CultureInfo saved = CultureInfo.CurrentCulture;
            string csv;
            try
            {
                CultureInfo.CurrentCulture = new CultureInfo("cs-CZ");
                csv = data.ToCSV();
            }
            finally
            {
                CultureInfo.CurrentCulture = saved;
            }

            string[] lines = csv.Split(Environment.NewLine);
            Assert.Equal(new[] { "time,reg_pos [%],flow [V]", "0.5,12.5,", "1.25,-3,4.75", "" }, lines);
        }
    }
}
