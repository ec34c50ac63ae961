/*
 * Reads appSettings values by key, expands placeholder functions in them through
 * GlobalString.Format, and converts the result to a typed value. Each type has two forms. One
 * returns def when the key is missing or the text does not parse. The other writes to a ref
 * variable and returns true only on success, leaving the variable untouched otherwise. Connection
 * strings come from the connectionStrings section and can be expanded the same way. Nothing is
 * cached here, so every call reads and expands the value again.
 */
using System.Configuration;

namespace UtilsLib
{
	public class Config
	{
		static bool ConfigNeedUpdate = false;
		static object ConfigLock = new();

		/// <summary>
		/// Only clears ConfigNeedUpdate under ConfigLock, and only when it is set or force is true.
		/// </summary>
		public static void UpdateConfig(bool force = false)
		{
			if (ConfigNeedUpdate | force)
			{
				lock (ConfigLock)
				{
					ConfigNeedUpdate = false;
				}
			}
		}

		/// <summary>
		/// Null means the key is absent. Any present value, even an empty one, is expanded before
		/// parsing, so a stored "[$Arg 1]" is parsed as the first command-line argument.
		/// </summary>
		private static string GetSetting(string name)
		{
			var str = ConfigurationManager.AppSettings[name];
			if (str == null) return null;
			return GlobalString.Format(str);
		}

		/// <summary>
		/// Checks the raw key without expansion, so a key with an empty value still counts as
		/// present.
		/// </summary>
		public static bool ContainSetting(string name)
		{
			return ConfigurationManager.AppSettings[name] != null;
		}


		/// <summary>
		/// Falls back only when the key is missing; an empty value, or one that expands to empty,
		/// is returned as it is.
		/// </summary>
		public static string Setting(string name, string def)
		{
			return GetSetting(name) ?? def;
		}
		public static bool Setting(string name, ref string result)
		{
			var str = GetSetting(name);
			if (str != null) result = str;

			return str != null;
		}

		/// <summary>
		/// Uses only the first character of the expanded value, so "yes" yields 'y'; an empty value
		/// gives def.
		/// </summary>
		public static char Setting(string name, char def)
		{
			var str = GetSetting(name);
			return string.IsNullOrEmpty(str) ? def : str[0];
		}

		public static bool Setting(string name, ref char result)
		{
			var str = GetSetting(name);
			if (!string.IsNullOrEmpty(str)) result = str[0];

			return !string.IsNullOrEmpty(str);
		}

		/// <summary>
		/// bool.TryParse accepts "true" or "false" in any letter case; "1", "yes" or a missing key
		/// give def.
		/// </summary>
		public static bool Setting(string name, bool def)
		{
			var blres = bool.TryParse(GetSetting(name), out var res);
			return blres ? res : def;
		}
		public static bool Setting(string name, ref bool result)
		{
			var blres = bool.TryParse(GetSetting(name), out var res);
			if (blres) result = res;

			return blres;
		}

		/// <summary>
		/// Out-of-range text such as "300" fails to parse and yields def. Every numeric overload
		/// below follows this same pattern.
		/// </summary>
		public static byte Setting(string name, byte def)
		{
			var blres = byte.TryParse(GetSetting(name), out var res);
			return blres ? res : def;
		}
		public static bool Setting(string name, ref byte result)
		{
			var blres = byte.TryParse(GetSetting(name), out var res);
			if (blres) result = res;

			return blres;
		}

		public static short Setting(string name, short def)
		{
			var blres = short.TryParse(GetSetting(name), out var res);
			return blres ? res : def;
		}
		public static bool Setting(string name, ref short result)
		{
			var blres = short.TryParse(GetSetting(name), out var res);
			if (blres) result = res;

			return blres;
		}

		public static ushort Setting(string name, ushort def)
		{
			var blres = ushort.TryParse(GetSetting(name), out var res);
			return blres ? res : def;
		}
		public static bool Setting(string name, ref ushort result)
		{
			var blres = ushort.TryParse(GetSetting(name), out var res);
			if (blres) result = res;

			return blres;
		}

		public static int Setting(string name, int def)
		{
			var blres = int.TryParse(GetSetting(name), out var res);
			return blres ? res : def;
		}
		public static bool Setting(string name, ref int result)
		{
			var blres = int.TryParse(GetSetting(name), out var res);
			if (blres) result = res;

			return blres;
		}

		public static uint Setting(string name, uint def)
		{
			var blres = uint.TryParse(GetSetting(name), out var res);
			return blres ? res : def;
		}
		public static bool Setting(string name, ref uint result)
		{
			var blres = uint.TryParse(GetSetting(name), out var res);
			if (blres) result = res;

			return blres;
		}

		public static long Setting(string name, long def)
		{
			var blres = long.TryParse(GetSetting(name), out var res);
			return blres ? res : def;
		}
		public static bool Setting(string name, ref long result)
		{
			var blres = long.TryParse(GetSetting(name), out var res);
			if (blres) result = res;

			return blres;
		}

		public static ulong Setting(string name, ulong def)
		{
			var blres = ulong.TryParse(GetSetting(name), out var res);
			return blres ? res : def;
		}
		public static bool Setting(string name, ref ulong result)
		{
			var blres = ulong.TryParse(GetSetting(name), out var res);
			if (blres) result = res;

			return blres;
		}

		/// <summary>
		/// float and double parse with the current culture, so "1.5" can fail on a machine whose
		/// culture uses a comma as the decimal separator.
		/// </summary>
		public static float Setting(string name, float def)
		{
			var blres = float.TryParse(GetSetting(name), out var res);
			return blres ? res : def;
		}
		public static bool Setting(string name, ref float result)
		{
			var blres = float.TryParse(GetSetting(name), out var res);
			if (blres) result = res;

			return blres;
		}

		public static double Setting(string name, double def)
		{
			var blres = double.TryParse(GetSetting(name), out var res);
			return blres ? res : def;
		}
		public static bool Setting(string name, ref double result)
		{
			var blres = double.TryParse(GetSetting(name), out var res);
			if (blres) result = res;

			return blres;
		}

		/// <summary>
		/// TEnum must be an enum type, or Enum.TryParse throws ArgumentException. Names match
		/// case-sensitively here, and numeric text or comma-joined flag names such as "A, B" also
		/// parse.
		/// </summary>
		public static TEnum Setting<TEnum>(string name, TEnum def) where TEnum : struct
		{
			var blres = Enum.TryParse(GetSetting(name), out TEnum res);
			return blres ? res : def;
		}
		public static bool Setting<TEnum>(string name, ref TEnum result) where TEnum : struct
		{
			var blres = Enum.TryParse(GetSetting(name), out TEnum res);
			if (blres) result = res;

			return blres;
		}

		public static TEnum Setting<TEnum>(string name, bool ignore_case, TEnum def) where TEnum : struct
		{
			var blres = Enum.TryParse(GetSetting(name), ignore_case, out TEnum res);
			return blres ? res : def;
		}
		/// <summary>
		/// A missing key becomes an empty string, which never parses, so the call returns false and
		/// result is left unchanged.
		/// </summary>
		public static bool Setting<TEnum>(string name, bool ignore_case, ref TEnum result) where TEnum : struct
		{
			var blres = Enum.TryParse(GetSetting(name) ?? string.Empty, ignore_case, out TEnum res);
			if (blres) result = res;

			return blres;
		}

		/// <summary>
		/// When no entry has this name, both outputs are null and false is returned. Otherwise the
		/// provider is copied unchanged and only the connection string is expanded.
		/// </summary>
		public static bool GetConnectionString(string name, out string provider, out string connection, bool globalStringExpansion = true)
		{
			bool blres = false;
			provider = null;
			connection = null;
			var item = ConfigurationManager.ConnectionStrings[name];
			if (item != null)
			{
				provider = item.ProviderName;
				connection = globalStringExpansion ? GlobalString.Format(item.ConnectionString) : item.ConnectionString;
				blres = true;
			}
			return blres;
		}
	}
}
