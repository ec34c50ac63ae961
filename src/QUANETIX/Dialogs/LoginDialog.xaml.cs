/*
 * Runs a device login in a modal dialog and hands the outcome back to the caller. ShowLoginDialog
 * supplies the protocol, token and serial number, shows the window, and reads auth and the entered
 * password after it closes. The OK button, Enter in the password box and the User button all go
 * through doLogin. doLogin sends the authentication command, then either accepts the result and
 * closes or shows a retry message.
 */
using CML;
using QUANETIX.Objects;
using PRM9_mobile.Objects;
using System;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QUANETIX.Dialogs
{
	/// <summary>
	/// Interaction logic for LoginDialog.xaml
	/// </summary>
	public partial class LoginDialog : Window
	{
		CancellationToken token;
		PRM9Protocol protocol;

		public LoginDialog()
		{
			InitializeComponent();
			btnOk.Foreground = new SolidColorBrush(Colors.Red);
		}

		/// <summary>
		/// Returns true only when the dialog closed with DialogResult true and a response exists.
		/// Otherwise authResult is left as passed in and currentPassword is empty.
		/// </summary>
		public static bool ShowLoginDialog(Window owner, PRM9Protocol protocol, string serialNumber, ref CmdAuthResp.CmdAuthResult authResult, out string currentPassword, CancellationToken token)
		{
			var dlg = new LoginDialog();

			dlg.Owner = owner;
			dlg.token = token;
			dlg.protocol = protocol;
			dlg.deviceSn.Content = serialNumber;
			dlg.ShowDialog();
			if (dlg.DialogResult == true && dlg.auth != null)
			{
				authResult = dlg.auth.Result;
				currentPassword = dlg.password.Password;
				return true;
			}
			currentPassword = "";
			return false;
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// Prefills the password stored after the last accepted login, or an empty string if
			// none is stored.
			password.Password = SecureStorage.Get("password", "");
			password.Focus();
		}

		CmdAuthResp auth;

		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}


		/// <summary>
		/// The buttons are disabled while the command is pending, so a second login cannot start.
		/// The finally block re-enables them unless the login was accepted.
		/// </summary>
		private async Task doLogin(string password)
		{
			try
			{
				btnOk.IsEnabled = false;
				btnCancel.IsEnabled = false;
				btnUserLogin.IsEnabled = false;
				stateInfo.Content = App.ResString("LoginIsInProgress");

				// A blank or whitespace password is sent as a fixed user-login string. Without a
				// protocol, auth stays null and the not-responding message is shown.
				auth = protocol != null ? await protocol.CmdAuth(string.IsNullOrWhiteSpace(password) ? "~~user~~" : password, token) : null;
				if (auth != null)
				{
					switch (auth.Result)
					{
						// Each login level counts as logged in. The entered password, empty for
						// a user login, replaces the stored one.
						case CmdAuthResp.CmdAuthResult.Guest:
						case CmdAuthResp.CmdAuthResult.User:
						case CmdAuthResp.CmdAuthResult.Technician:
						case CmdAuthResp.CmdAuthResult.Service:
						case CmdAuthResp.CmdAuthResult.Factory:
							AppLog.Write($"Login as {auth.Result}");
							SecureStorage.Set("password", password);
							DialogResult = true;
							break;
						default:
							stateInfo.Content = App.ResString("LoginFailedTryAgain");
							break;
					}
				}
				else
				{
					stateInfo.Content = App.ResString("FW_TheDeviceIsNotResponding");
				}
			}
			catch (Exception ex)
			{
				AppLog.Write(ex);
				stateInfo.Content = App.ResString("LoginFailedTryAgain");
			}
			finally
			{
				if (DialogResult == true)
				{
					Close();
				}
				else
				{
					btnOk.IsEnabled = true;
					btnCancel.IsEnabled = true;
					btnUserLogin.IsEnabled = true;
				}
			}
		}

		private async void btnOk_Click(object sender, RoutedEventArgs e)
		{
			await doLogin(password.Password);
		}

		/// <summary>
		/// Enter in the password box takes the same path as clicking OK, and like the disabled OK
		/// button does nothing while a login is pending.
		/// </summary>
		private void password_PasswordEntered(object sender, EventArgs e)
		{
			if (btnOk.IsEnabled)
				btnOk_Click(this, new RoutedEventArgs());
		}

		private async void btnUserLogin_Click(object sender, RoutedEventArgs e)
		{
			await doLogin("");
		}
	}
}
