/*
 * Expands placeholders written as "[$name args]" inside strings. A name is resolved first against
 * caller-supplied local values and then against a registry of handler methods. Each handler
 * receives the parsed argument list and returns replacement text. The built-in handlers return
 * command-line arguments, environment values, special folders, other settings and file contents.
 * Config runs every setting through Format, so any of these can be used in the configuration file.
 */
using System.IO;
using System.Text;

namespace UtilsLib
{
	public class GlobalString
	{
		public delegate string StringFunction(IList<string> par);
		/// <summary>
		/// Keys are case-sensitive, and a later registration under the same name replaces the
		/// earlier one.
		/// </summary>
		static Dictionary<string, StringFunction> Functions = new();

		const string StringFunctionSuffix = "_StringFunction";

		/// <summary>
		/// Registers each static method whose name ends in _StringFunction under the name without
		/// the suffix, so Arg_StringFunction becomes Arg. A method whose signature does not fit
		/// StringFunction is logged and skipped.
		/// </summary>
		public static void AddStringFunctions(Type type)
		{
			lock (Functions)
			{
				var methods = type.GetMethods(System.Reflection.BindingFlags.Static
					| System.Reflection.BindingFlags.Public
					| System.Reflection.BindingFlags.NonPublic);
				foreach (var m in methods)
				{
					if (m.Name.EndsWith(StringFunctionSuffix))
					{
						try
						{
							Functions[m.Name[..^StringFunctionSuffix.Length]]
								= (StringFunction)Delegate.CreateDelegate(typeof(StringFunction), m);
						}
						catch (Exception ex)
						{
							Log.Write(ex);
						}
					}
				}
			}
		}

		/// <summary>
		/// AddStringFunction(typeof(int), "Parse", "MyParse");
		/// </summary>
		public static void AddStringFunction(Type target_type, string method_name, string string_function_name)
		{
			Functions[string_function_name] = (StringFunction)Delegate.CreateDelegate(typeof(StringFunction), target_type, method_name);
		}

		public static void AddStringFunction(Object target_object, string method_name, string string_function_name)
		{
			Functions[string_function_name] = (StringFunction)Delegate.CreateDelegate(typeof(StringFunction), target_object, method_name);
		}

		public static Delegate CreateStringFunctionDelegate(Object target, string method_name)
		{
			return Delegate.CreateDelegate(typeof(StringFunction), target, method_name);
		}

		public static Delegate CreateStringFunctionDelegate(Type target_type, string method_name)
		{
			return Delegate.CreateDelegate(typeof(StringFunction), target_type, method_name);
		}

		static GlobalString()
		{
			AddStringFunctions(typeof(GlobalString));
		}

		/// <summary>
		/// Returns the index of the '[' in the next "[$", or -1. A '[' that directly follows
		/// another '[' is not checked, so "[[$" is escaped text. A "[$" ending the string is not
		/// found.
		/// </summary>
		static int GetOpenBrace(string str, int start_index)
		{
			bool double_open_brace = false;
			if (str == null) return -1;

			for (int i = start_index; i < str.Length - 1; i++)
			{
				if (double_open_brace)
				{
					if (str[i] == '$') return i - 1;
					double_open_brace = false;
				}
				else if (str[i] == '[') double_open_brace = true;
			}

			return -1;
		}

		/// <summary>
		/// Returns the first ']' that is not followed by another ']'; a "]]" pair is skipped as an
		/// escaped bracket. Returns -1 if the placeholder never closes.
		/// </summary>
		static int GetCloseBrace(string str, int start_index)
		{
			if (str == null) return -1;

			for (int i = start_index; i < str.Length; i++)
			{
				if (str[i] == ']')
				{
					if (i + 1 >= str.Length) return i;
					if (str[i + 1] != ']') return i;
					i++;
				}
			}

			return -1;
		}

		/// <summary>
		/// Turns each "[[" into "[", so "[[$Arg 1]" is output as the literal text "[$Arg 1]".
		/// </summary>
		static void AppendUnEscape(StringBuilder builder, string str, int start, int end)
		{
			for (int i = start; i < end; i++)
			{
				char ch = str[i];
				builder.Append(ch);
				if (ch == '[' && i + 1 < end && str[i + 1] == '[') i++;
			}
		}

		/// <summary>
		/// Works left to right: literal text is unescaped and copied, and an unclosed placeholder
		/// runs to the end of value. A local_par entry that is a StringFunction acts as a handler.
		/// Any other local_par object is inserted, with the text after the name used as a format
		/// spec, so "[$Price:F2]" with Price 3.14159 gives "3.14". An unknown name, or one not
		/// starting with a letter, produces nothing.
		/// </summary>
		public static string Format(string value, IDictionary<string, object> local_par = null)
		{
			if (value == null) return null;

			int brace_num = GetOpenBrace(value, 0);
			int start_num = 0;
			// With no placeholder the text is returned untouched, so "[[" is unescaped only in
			// strings that contain one.
			if (brace_num < 0) return value;

			var svalue = new StringBuilder(value.Length + 16);
			var par = new List<string>();

			do
			{
				if (brace_num > start_num) AppendUnEscape(svalue, value, start_num, brace_num);
				start_num = GetCloseBrace(value, brace_num + 2);
				if (start_num < 0) start_num = value.Length;

				// Skips spaces after "[$". If only spaces remain, brace_num stays on '[' and the
				// placeholder is dropped.
				for (int i = brace_num + 2; i < start_num; i++) if (!char.IsWhiteSpace(value[i])) { brace_num = i; break; }
				if (char.IsLetter(value[brace_num]))
				{
					int end_f = brace_num;
					while (end_f < start_num && char.IsLetterOrDigit(value[end_f]))
					{ end_f++; }
					string func_name = value[brace_num..end_f];
					object par_value = null;
					StringFunction func_str = null;
					if (local_par != null && local_par.TryGetValue(func_name, out var local_value))
					{
						func_str = local_value as StringFunction;
						if (func_str == null) par_value = local_value;
					}
					if (par_value != null)
					{
						for (brace_num = end_f; brace_num < start_num; brace_num++)
							if (!char.IsWhiteSpace(value[brace_num])) break;
						if (brace_num < start_num) svalue.AppendFormat("{0" + value[brace_num..start_num] + "}", par_value);
						else svalue.Append(par_value.ToString());
					}
					else if (func_str != null || Functions.TryGetValue(func_name, out func_str))
					{
						StringBuilder str_par = null;
						par.Clear();
						for (brace_num = end_f; brace_num < start_num;)
						{
							while (brace_num < start_num && value[brace_num] == '[') break;
							while (brace_num < start_num && char.IsWhiteSpace(value[brace_num])) brace_num++;
							if (brace_num < start_num)
							{
								// Quoted arguments keep their spaces, '' stands for one quote and
								// "]]" for "]". So [$Env , 'a b' 'it''s'] passes ",", "a b" and
								// "it's".
								if (value[brace_num] == '\'')
								{
									if (str_par == null) str_par = new StringBuilder();
									else str_par.Clear();
									for (brace_num = brace_num + 1; brace_num < start_num; brace_num++)
									{
										if (value[brace_num] == '\'')
										{
											if (brace_num + 1 < start_num && value[brace_num + 1] == '\'') { brace_num++; str_par.Append('\''); continue; }
											brace_num++;
											break;
										}
										str_par.Append(value[brace_num]);
									}
									par.Add(str_par.ToString().Replace("]]", "]"));
								}
								else
								{
									// Inside the placeholder a ']' is always the first of an escaped "]]".
									for (end_f = brace_num; end_f < start_num && !char.IsWhiteSpace(value[end_f]); end_f++) { if (value[end_f] == ']') end_f++; }
									if (end_f > brace_num) par.Add(value[brace_num..end_f].Replace("]]", "]"));
									brace_num = end_f;
								}
							}
						}

						// par is one list reused for every placeholder, and handlers may shrink
						// it, as EnvDir and File do.
						var rstr = func_str(par);

						if (brace_num < start_num) svalue.AppendFormat("{0" + value[brace_num..start_num] + "}", rstr);
						else svalue.Append(rstr);
					}
				}
				start_num++;
				brace_num = GetOpenBrace(value, start_num);
			}
			while (brace_num >= 0);

			if (start_num < value.Length)
			{ AppendUnEscape(svalue, value, start_num, value.Length); }

			return svalue.ToString();
		}

		/// <summary>
		/// A numeric argument indexes the command line, where 0 is the program itself, and an index
		/// past the end gives empty. Any other argument is a switch matched ignoring case, and its
		/// value is the next item, the last match winning. With "-port 8080", [$Arg -port] gives
		/// "8080".
		/// </summary>
		static string Arg_StringFunction(IList<string> par)
		{
			string value = string.Empty;
			var args = Environment.GetCommandLineArgs();
			if (par.Count >= 1)
			{
				if (int.TryParse(par[0], out int arg_i))
				{
					if (arg_i < args.Length) value = args[arg_i];
				}
				else
				{
					for (arg_i = 1; arg_i + 1 < args.Length; arg_i++)
					{
						if (string.Equals(args[arg_i], par[0], StringComparison.OrdinalIgnoreCase))
							value = args[arg_i + 1];
					}
				}
			}
			return value;
		}

		static string Set_StringFunction(IList<string> par)
		{
			return par.Count == 0
				? ""
				: (Environment.GetEnvironmentVariable(par[0]) ?? string.Empty);
		}

		/// <summary>
		/// A single argument has its %VAR% references expanded. With more arguments, the first is
		/// the separator, so [$Env ; %A% %B%] joins the two expansions with ';'.
		/// </summary>
		static string Env_StringFunction(IList<string> par)
		{
			if (par.Count == 1) return Environment.ExpandEnvironmentVariables(par[0]);
			if (par.Count > 1)
			{
				var str = new StringBuilder();
				for (int i = 1; i < par.Count; i++)
				{
					if (i > 1) str.Append(par[0]);
					str.Append(Environment.ExpandEnvironmentVariables(par[i]));
				}
				return str.ToString();
			}
			return string.Empty;
		}

		public static string ExePath => AppContext.BaseDirectory + "\\" + ExeFile;

		static string ExePath_StringFunction(IList<string> par)
		{
			return par.Count == 0
				? ExePath
				: System.IO.Path.ChangeExtension(ExePath, par[0]);
		}

		public static string ExeDir => AppContext.BaseDirectory;

		/// <summary>
		/// Expands %VAR% in each part and joins the parts with a backslash; with no parts, root is
		/// returned as it is.
		/// </summary>
		static string AppendPath(string root, IList<string> parts)
		{
			if (parts.Count == 0) return root;
			var str = new StringBuilder(root);
			foreach (var v in parts)
				str.Append('\\').Append(Environment.ExpandEnvironmentVariables(v));
			return str.ToString();
		}

		static string ExeDir_StringFunction(IList<string> par) => AppendPath(ExeDir, par);

		public static string ExeFile => (System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name ?? "app") + ".exe";
		/// <summary>
		/// Names the assembly that holds this code, which can differ from the entry assembly used
		/// by ExeFile.
		/// </summary>
		public static string AppName => System.Reflection.Assembly.GetExecutingAssembly().GetName().Name ?? "app";

		static string ExeFile_StringFunction(IList<string> par)
		{
			return par.Count == 0
				? ExeFile
				: System.IO.Path.ChangeExtension(ExeFile, par[0]);
		}

		static string AppName_StringFunction(IList<string> par) => AppName;

		public static string AppDocuments => System.IO.Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), AppName);

		static string AppDocuments_StringFunction(IList<string> par) => AppendPath(AppDocuments, par);

		public static string AppData => Environment.GetFolderPath(
			Environment.SpecialFolder.ApplicationData);

		static string AppData_StringFunction(IList<string> par) => AppendPath(AppData, par);

		public static string LocalAppData => Environment.GetFolderPath(
			Environment.SpecialFolder.LocalApplicationData);

		static string LocalAppData_StringFunction(IList<string> par) => AppendPath(LocalAppData, par);


		/// <summary>
		/// The first argument must be a SpecialFolder name or number, matched with case; otherwise
		/// the result is empty.
		/// </summary>
		static string EnvDir_StringFunction(IList<string> par)
		{
			var str = string.Empty;
			if (par.Count > 0
				&& Enum.TryParse(par[0], out Environment.SpecialFolder v))
			{
				str = Environment.GetFolderPath(v);

				if (par.Count > 1)
				{
					par.RemoveAt(0);
					str = AppendPath(str, par);
				}
			}
			return str;
		}

		/// <summary>
		/// The setting is expanded as well, so settings can refer to each other, but those
		/// references must not form a cycle.
		/// </summary>
		static string Config_StringFunction(IList<string> par)
		{
			return par.Count < 1
				? string.Empty
				: Config.Setting(par[0], string.Empty);
		}

		/// <summary>
		/// A single argument is used as the full path, without %VAR% expansion. With more, the
		/// first must be "ExeDir" or a SpecialFolder name. A missing file or an unknown root gives
		/// empty; read errors are logged and also give empty.
		/// </summary>
		static string File_StringFunction(IList<string> par)
		{
			string file_name = string.Empty;
			var val = string.Empty;
			if (par.Count == 1) file_name = par[0];
			else if (par.Count > 1)
			{
				if (par[0] == "ExeDir")
				{
					par.RemoveAt(0);
					file_name = AppendPath(ExeDir, par);
				}
				else if (Enum.TryParse(par[0], out Environment.SpecialFolder v))
				{
					par.RemoveAt(0);
					file_name = AppendPath(Environment.GetFolderPath(v), par);
				}
			}
			try
			{
				if (!string.IsNullOrEmpty(file_name) && File.Exists(file_name))
				{
					val = File.ReadAllText(file_name);
				}
			}
			catch (Exception ex)
			{
				Log.Write(ex);
			}
			return val;
		}
	}
}
