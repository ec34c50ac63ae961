/*
 * Small numeric helpers shared by the report parsers.
 */
namespace UtilsLib
{
	public static class Lib
	{
		/// <summary>
		/// Rounds to the given number of significant digits; 0, NaN and infinities pass through.
		/// </summary>
		public static double RoundToSignificantDigits(double value, int digits)
		{
			if (value == 0 || double.IsNaN(value) || double.IsInfinity(value))
				return value;
			double scale = Math.Pow(10, Math.Floor(Math.Log10(Math.Abs(value))) + 1);
			return scale * Math.Round(value / scale, digits);
		}
	}
}
