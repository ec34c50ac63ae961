/*
 * Numeric-input helpers for editing dialogs: patterns that accept half-typed numbers, clamps,
 * lenient parsing of doubles and a generic bit set/clear. ParseDef calls TryParseRef, which calls
 * TryParse, so all three share the same parsing rules.
 */
namespace QUANETIX.Objects;

using System;
using System.Globalization;
using System.Text.RegularExpressions;

static class Utils
{
    /// <summary>
    /// Every part of each pattern may be empty, so input still being typed such as "-", "3," or
    /// "1e" matches.
    /// </summary>
    public static readonly Regex DecimalRegex = new Regex(@"\-?\d*([\.\,]\d*)?");
    public static readonly Regex ExponentialRegex = new Regex(@"\-?\d*([\.\,]\d*)?([eE][\+\-]?\d*)?");

    public static bool ValidateNumberKeyEnter(string text, bool exponential)
    {
        bool result = false;
        var re = exponential ? ExponentialRegex : DecimalRegex;
        var m = re.Match(text);
        // Match returns only the first match, so for "12a" it yields "12", which differs from the
        // text and is rejected.
        if (m.Success && m.Value == text)
        {
            result = true;
        }
        return result;
    }

    public static double Clamp(double value, double min, double max)
    {
        // Because min is tested first, when min > max a value below min gives min and any other
        // value gives max.
        if (value < min)  
        {
            return min;
        }
        if (value > max)
        {
            return max;
        }
        return value;
    }

    public static int Clamp(int value, int min, int max)
    {
        if (value < min)  
        {
            return min;
        }
        if (value > max)
        {
            return max;
        }
        return value;
    }

    public static T Clamp<T>(T value, T min, T max) where T : IComparable<T>
    {
        if (value.CompareTo(min) < 0)
        {
            return min;
        }
        if (value.CompareTo(max) > 0)
        {
            return max;
        }
        return value;
    }

    public static System.Text.RegularExpressions.Regex SearchValueRegEx = new(@"-?\d+([.,]\d+)?([Ee][+-]?\d+)?", RegexOptions.Compiled);

    public static bool TryParse(string? text, out double value)
    {
        if (text == null)
        {
            value = double.NaN;
            return false;
        }
        // Commas become dots so both decimal marks parse under the invariant culture.
        if (text.Contains(","))
        {
            text = text.Replace(',', '.');
        }
        bool result = double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out value);
        if (!result)
        {
            // поиск числа в строке - делается для обработки значений в мильтиединичных объектах
            var m = SearchValueRegEx.Match(text);
            // Example: "1,234.5 V" becomes "1.234.5 V", fails the first parse, and here yields its
            // first number, 1.234.
            if (m != null && m.Success)
            {
                text = m.Value.ToUpper();
                if (text.EndsWith("E") || text.EndsWith("-") || text.EndsWith("+"))
                {
                    text += "0";
                }
                if (text.StartsWith("."))
                {
                    text = "0" + text;
                }
                result = double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out value);
            }
        }
        if (!result)
        {
            // Any failure leaves value as NaN.
            value = double.NaN;
        }
        return result;
    }

    public static bool TryParseRef(string? text, ref double value)
    {
        bool result = false;
        if (text != null)
        {
            result = TryParse(text, out var val);
            // On failure the caller's value is left untouched, and ParseDef relies on this to
            // return its default.
            if (result) value = val;
        }
        return result;
    }

    public static double ParseDef(this string? text, double defValue)
    {
        if (text == null)
        {
            return defValue;
        }
        double result = defValue;
        TryParseRef(text, ref result);
        return result;
    }

    /// <summary>
    /// Enums are combined as ulong and converted back; the listed integer types are unboxed to
    /// their own type. Example: SetBit&lt;byte&gt;(0x0F, 0x03, false) gives 0x0F &amp; ~0x03 =
    /// 0x0C.
    /// </summary>
    public static T SetBit<T> (this T value, T mask, bool set) where T: struct
    {
        if (value.GetType().IsEnum)
        {
            ulong uvarue = Convert.ToUInt64(value);
            ulong umask = Convert.ToUInt64(mask);
            if (set)
            {
                uvarue |= umask;
            }
            else
            {
                uvarue &= ~umask;
            }
            return (T)Enum.ToObject(typeof(T), uvarue);
        }
        else
        {
            if (typeof(T) == typeof(byte))
            {
                // C# promotes byte, ushort and short operations to int, so the result is cast back
                // before being boxed.
                return (T)(object)(byte)(set ? ((byte)(object)value |  (byte)(object)mask) : ((byte)(object)value & ~(byte)(object)mask));
            }
            else if (typeof(T) == typeof(uint))
            {
                return (T)(object)(set ? ((uint)(object)value |  (uint)(object)mask) : ((uint)(object)value & ~(uint)(object)mask));
            }
            else if (typeof(T) == typeof(ulong))
            {
                return (T)(object)(set ? ((ulong)(object)value |  (ulong)(object)mask) : ((ulong)(object)value & ~(ulong)(object)mask));
            }
            else if (typeof(T) == typeof(ushort))
            {
                return (T)(object)(ushort)(set ? ((ushort)(object)value |  (ushort)(object)mask) : ((ushort)(object)value & ~(ushort)(object)mask));
            }
            else if (typeof(T) == typeof(int))
            {
                return (T)(object)(set ? ((int)(object)value |  (int)(object)mask) : ((int)(object)value & ~(int)(object)mask));
            }
            else if (typeof(T) == typeof(long))
            {
                return (T)(object)(set ? ((long)(object)value |  (long)(object)mask) : ((long)(object)value & ~(long)(object)mask));
            }
            else if (typeof(T) == typeof(short))
            {
                return (T)(object)(short)(set ? ((short)(object)value |  (short)(object)mask) : ((short)(object)value & ~(short)(object)mask));
            }
        }
        // Reached for any other struct type, such as sbyte or double.
        throw new ArgumentException("Unsupported type");
    }
}
