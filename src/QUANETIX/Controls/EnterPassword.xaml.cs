/*
 * Password entry built from a PasswordBox and a TextBox in the same grid cell. Only one is visible
 * at a time, and their contents are mirrored so either can be shown. The eye button switches
 * between them through showPassword and hidePassword, which also move focus and the caret and swap
 * the button image. A value assigned through Password sets canShow to false; if ClearBeaforeShow
 * is set, the first reveal after that empties both boxes instead of showing the value. Enter in
 * either box raises PasswordEntered.
 */
using CML;
using System;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace QUANETIX.Controls
{
    /// <summary>
    /// Interaction logic for EnterPassword.xaml
    /// </summary>
    public partial class EnterPassword : System.Windows.Controls.UserControl
    {
        bool clearBeaforeShow;
        bool showEyeIfEmpty;

        public bool ClearBeaforeShow
        {
            get { return clearBeaforeShow; }
            set { clearBeaforeShow = value; }
        }


        public bool ShowEyeIfEmpty
        {
            get { return showEyeIfEmpty; }
            set
            {
                showEyeIfEmpty = value;
                showEyeUpdate();
            }
        }

        /// <summary>
        /// Uses Hidden rather than Collapsed, so the button column keeps its space.
        /// </summary>
        public bool ShowEye
        {
            get
            {
                return showPasswordImage.Visibility == Visibility.Visible;
            }
            set
            {
                showPasswordImage.Visibility = value ? Visibility.Visible : Visibility.Hidden;
                showPasswordButton.Visibility = value ? Visibility.Visible : Visibility.Hidden;
            }
        }

        public event EventHandler PasswordEntered;
        /// <summary>
        /// False only after Password was set to a non-empty value. Editing either box to empty, or
        /// a reveal, sets it back to true.
        /// </summary>
        private bool canShow = true;

        public EnterPassword()
        {
            InitializeComponent();
        }


        private void showPasswordButton_Click(object sender, RoutedEventArgs e)
        {
            if (invisiblePassword.Visibility == Visibility.Visible)
                showPassword();
            else
                hidePassword();
        }

        /// <summary>
        /// PasswordBox has no public Select, so a non-public instance method named Select is looked
        /// up by reflection. If none is found, or the lookup or call throws (for example on an
        /// ambiguous overload), the whole password is selected instead.
        /// </summary>
        private void SetSelection(System.Windows.Controls.PasswordBox passwordBox, int start, int length)
        {
            try
            {
                // Attempt to call PasswordBox.Select(start, length)
                MethodInfo mi = passwordBox.GetType()?.GetMethod("Select", BindingFlags.NonPublic | BindingFlags.Instance);
                if (mi != null)
                {
                    mi.Invoke(passwordBox, new object[] { start, length });
                    return;
                }
            }
            catch
            {
                // Silently ignored - fallback below
            }
            // Fallback: select the whole text
            passwordBox.SelectAll();
        }

        protected void showPassword()
        {
            try
            {
                if (!canShow)
                {
                    // Clearing the hidden TextBox does not sync back, because its handler only
                    // acts while it is visible. Clearing the PasswordBox then mirrors the empty
                    // text.
                    if (clearBeaforeShow)
                    {
                        visiblePassword.Text = string.Empty;
                        invisiblePassword.Password = string.Empty;
                    }
                    canShow = true;
                }
                visiblePassword.Visibility = Visibility.Visible;
                invisiblePassword.Visibility = Visibility.Hidden;
                visiblePassword.Focus();
                // Puts the caret at the end of the text with nothing selected.
                visiblePassword.Select(visiblePassword.Text.Length, 0);
                showPasswordImage.Source = new BitmapImage(new Uri("pack://application:,,,/QUANETIX;component/Resources/oko2.png"));
            }
            catch (Exception ex)
            {
                AppLog.Write(ex);
            }
        }

        protected void hidePassword()
        {
            try
            {
                invisiblePassword.Visibility = Visibility.Visible;
                visiblePassword.Visibility = Visibility.Hidden;

                // Start is the password length and length is zero, so the caret lands after the
                // last character.
                SetSelection(invisiblePassword, invisiblePassword.Password.Length, 0);
                invisiblePassword.Focus();

                showPasswordImage.Source = new BitmapImage(new Uri("pack://application:,,,/QUANETIX;component/Resources/oko1.png"));
            }
            catch (Exception ex)
            {
                AppLog.Write(ex);
            }
        }

        public string Password
        {
            get { return invisiblePassword.Password; }
            set
            {
                // Both boxes get the value, because the getter reads only the PasswordBox and a
                // reveal shows the TextBox. canShow is set after both assignments, once their
                // change handlers have run.
                if (string.IsNullOrEmpty(value))
                {
                    invisiblePassword.Password = string.Empty;
                    visiblePassword.Text = string.Empty;
                    canShow = true;
                }
                else
                {
                    invisiblePassword.Password = value;
                    visiblePassword.Text = value;
                    canShow = false;
                }
                showEyeUpdate();
            }
        }

        private void invisiblePassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Only the visible box copies into the other, so the change that this copy raises in
            // the hidden box is not mirrored back.
            if (invisiblePassword.Visibility == Visibility.Visible)
            {
                visiblePassword.Text = invisiblePassword.Password;
                if (invisiblePassword.Password.Length == 0) canShow = true;
                showEyeUpdate();
            }
        }

        private void visiblePassword_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (visiblePassword.Visibility == Visibility.Visible)
            {
                invisiblePassword.Password = visiblePassword.Text;
                if (visiblePassword.Text.Length == 0) canShow = true;
                showEyeUpdate();
            }
        }

        private void visiblePassword_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                e.Handled = true;
                // Marking the key handled in the preview stops its KeyDown from reaching ordinary
                // handlers.
                PasswordEntered?.Invoke(this, new EventArgs());
            }
        }

        private void UserControl_GotFocus(object sender, RoutedEventArgs e)
        {
            // GotFocus bubbles up from the children, so this also runs when the button or a box
            // takes focus, including the Focus calls inside showPassword and hidePassword. In
            // hidden mode the whole password is selected afterwards; in shown mode the caret goes
            // to the end.
            if (invisiblePassword.Visibility == Visibility.Visible)
            {
                hidePassword();
                SetSelection(invisiblePassword, 0, invisiblePassword.Password.Length);
            }
            else
            {
                showPassword();
            }
        }

        private void showEyeUpdate()
        {
            // Only ever turns the eye on; nothing here hides it again.
            if (showEyeIfEmpty && string.IsNullOrEmpty(invisiblePassword.Password))
            {
                ShowEye = true;
            }
        }
    }
}
