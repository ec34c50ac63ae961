/*
 * Builds one radio button per language from App.LoadLanguages, tags each with the language id, and
 * checks the one matching the stored language, or the thread culture's two-letter code when
 * nothing is stored. Checking a button copies its tag into langId. OK stores langId and reloads
 * the localized resources; Cancel closes without storing anything.
 */
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Threading;
using QUANETIX.Objects;

namespace QUANETIX.Dialogs
{
    public partial class ChangeLanguageDialog : Window
    {
        /// <summary>
        /// Stays empty until some button is checked; OK stores nothing while it is empty.
        /// </summary>
        private string langId = "";
        private List<RadioButton> radioButtons = new List<RadioButton>();
        public ChangeLanguageDialog()
        {
            InitializeComponent();
            List<LanguageId> langs = App.LoadLanguages();
            foreach (LanguageId l in langs)
            {
                RadioButton button = new RadioButton();
                button.Content = l.Name;
                button.Tag = l.Id;
                // Attached before the preselection loop, so setting IsChecked there also raises
                // Checked and sets langId, and OK without a change stores the same id again.
                button.Checked += Radio_Checked;
                this.langButtons.Children.Add(button);
                radioButtons.Add(button);
            }
            string selected = SecureStorage.Get("language", "");
            if (selected == "")
            {
                // For example, an empty stored value under culture en-US gives "en".
                selected = Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName;
            }
            foreach (RadioButton button in radioButtons)
            {
                string ? id = button.Tag as string;
                // Exact string match; if no id matches, no button is checked and langId stays
                // empty.
                if (id == selected)
                {
                    button.IsChecked = true;
                    break;
                }
            }
        }

        private void Radio_Checked(object sender, RoutedEventArgs e)
        {
            RadioButton? button = sender as RadioButton;
            if (button != null)
            {
                langId = button.Tag as string ?? "";
            }
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            if (langId != "")
            {
                SecureStorage.Set("language", langId);
                App.LoadLocalizedResources();
                Close();
            }
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

    }
}
