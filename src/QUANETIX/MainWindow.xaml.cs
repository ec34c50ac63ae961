/*
 * The main window: a menu and one content area that shows the current view. It also holds the
 * configuration file helpers that the dialogs share: loadFile reads a configuration from a JSON or
 * binary file and ExtendedConfigJson builds the JSON that a saved file holds, the configuration
 * plus the service calibration and the serial number of the device it came from.
 */
using CML;
using JsonLParser;
using QUANETIX.Dialogs;
using QUANETIX.Objects;
using System;
using System.IO;
using System.Windows;
using UtilsLib;

namespace QUANETIX
{
    public partial class MainWindow : Window
    {
        public enum LoadFileFormat { Json, Binary }

        public MainWindow()
        {
            InitializeComponent();
            updateMenu();
        }

        /// <summary>
        /// Reads a configuration file. JSON must give a valid configuration (right type, version
        /// not newer than this program's), binary must be a complete configuration page. On any
        /// failure an error box is shown over owner and null returned.
        /// </summary>
        public static PRM9Config? loadFile(Window owner, string fileName, LoadFileFormat format)
        {
            try
            {
                switch (format)
                {
                    case LoadFileFormat.Json:
                        {
                            JsonValue json = JsonParser.ParseCompatible(File.ReadAllText(fileName));
                            PRM9Config config = PRM9Config.FromJson(json);
                            if (config.IsValid())
                            {
                                return config;
                            }
                            break;
                        }
                    case LoadFileFormat.Binary:
                        {
                            PRM9Config config = new PRM9Config();
                            if (config.readConfig(new ByteBuffer(File.ReadAllBytes(fileName))) == PRM9Config.ReadConfigResult.OK)
                            {
                                return config;
                            }
                            break;
                        }
                }
            }
            catch (Exception e)
            {
                AppLog.Write(e);
            }
            MsgBox.ShowError(owner, string.Format(App.ResString("File_P0_CannotBeLoaded"), fileName));
            return null;
        }

        /// <summary>
        /// The configuration's JSON with the root keys "serviceCalib" and "serialNumber" added;
        /// PRM9Config.ToComparableString removes exactly these two again.
        /// </summary>
        public static JsonValue ExtendedConfigJson(PRM9Config cfg, PRM9ServiceCalib calib, string serialNumber)
        {
            JsonValue json = cfg.ToJson();
            json.Add("serviceCalib", calib.ToJson());
            json.Add("serialNumber", serialNumber);
            return json;
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Language_Click(object sender, RoutedEventArgs e)
        {
            ChangeLanguageDialog dialog = new ChangeLanguageDialog();
            dialog.Owner = this;
            dialog.ShowDialog();
            // Texts read once at construction follow the new language in a new view.
            showView(currentView);
        }
    }
}
