/*
 * The application object. At start-up it turns on logging of unhandled exceptions and loads the
 * language dictionary before StartupUri opens the main window, because window constructors already
 * ask ResString for their texts. Each language is a loose ResourceDictionary of strings in
 * Languages/<id>.xaml beside the exe; the language is the stored "language" setting, else the
 * current culture's two-letter code, else "en". It also holds the login level of the session and
 * the configuration version of the connected device.
 */
using CML;
using PRM9_mobile.Objects;
using QUANETIX.Objects;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using UtilsLib;

namespace QUANETIX
{
    public partial class App : Application
    {
        /// <summary>
        /// Login level of the session; PRM9Config chooses the access masks by it.
        /// </summary>
        public static CmdAuthResp.CmdAuthResult UILevel { get; set; } = CmdAuthResp.CmdAuthResult.NoAuthorized;

        /// <summary>
        /// Configuration version that PRM9Config.writeConfig sends when no version is given.
        /// </summary>
        public static int ConfigVersion { get; set; } = PRM9Config.CURRENT_VERSION;

        /// <summary>
        /// Strings of the loaded language; empty until LoadLocalizedResources has run.
        /// </summary>
        private static ResourceDictionary strings = new ResourceDictionary();

        private static string LanguagesDir => Path.Combine(AppContext.BaseDirectory, "Languages");

        protected override void OnStartup(StartupEventArgs e)
        {
            ExceptionUtils.Unhandled_StartLog();
            LoadLocalizedResources();
            base.OnStartup(e);
        }

        /// <summary>
        /// The string for key in the loaded language. A missing key gives defValue, or the key
        /// itself when no default is given.
        /// </summary>
        public static string ResString(string key, string? defValue = null)
        {
            if (strings.Contains(key) && strings[key] is string text)
            {
                return text;
            }
            return defValue ?? key;
        }

        /// <summary>
        /// One entry per Languages/*.xaml file: the file name is the two-letter id, the name is
        /// the language's own name for itself.
        /// </summary>
        public static List<LanguageId> LoadLanguages()
        {
            List<LanguageId> result = new List<LanguageId>();
            if (!Directory.Exists(LanguagesDir))
            {
                return result;
            }
            foreach (string file in Directory.GetFiles(LanguagesDir, "*.xaml"))
            {
                string id = Path.GetFileNameWithoutExtension(file);
                string name = id;
                try
                {
                    name = CultureInfo.GetCultureInfo(id).NativeName;
                }
                catch (CultureNotFoundException)
                {
                }
                result.Add(new LanguageId() { Id = id, Name = name });
            }
            result.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
            return result;
        }

        /// <summary>
        /// Loads the dictionary of the chosen language; a language without a file falls back to
        /// English. Texts already shown keep their language until their window is built again.
        /// </summary>
        public static void LoadLocalizedResources()
        {
            string lang = SecureStorage.Get("language", "") ?? "";
            if (lang == "")
            {
                lang = Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName;
            }
            string file = Path.Combine(LanguagesDir, lang + ".xaml");
            if (!File.Exists(file))
            {
                file = Path.Combine(LanguagesDir, "en.xaml");
            }
            try
            {
                using (FileStream stream = File.OpenRead(file))
                {
                    strings = (ResourceDictionary)XamlReader.Load(stream);
                }
            }
            catch (Exception ex)
            {
                AppLog.Write(ex, "LoadLocalizedResources " + file);
            }
        }
    }
}
