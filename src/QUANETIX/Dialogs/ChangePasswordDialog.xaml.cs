/*
 * Shows a password entry control. OK copies its Password into Result and closes; Cancel closes and
 * leaves Result null, which lets the caller tell the two apart after the dialog returns.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.IO.Ports;

namespace QUANETIX.Dialogs
{
    public partial class ChangePasswordDialog : Window
    {
        public string Result = null;
        public ChangePasswordDialog()
        {
            InitializeComponent();
        }

        private void password_PasswordEntered(object sender, EventArgs e)
        {
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            Result = password.Password;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
