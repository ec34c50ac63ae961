/*
 * Shows a "Connecting..." window with the system information icon, fading it in over 0.25 s. The
 * caller fades it out and back in with HideAnimation and ShowAnimation, which each wait about as
 * long as the fade. The caller also passes in the CancellationTokenSource and SerialPort of the
 * connection it is making. Cancel signals the token, then disposes the port's stream and the port,
 * and logs any failure instead of throwing it.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Threading;
using System.IO.Ports;
using QUANETIX.Objects;

namespace QUANETIX.Dialogs
{
    public partial class ConnectDialog : Window
    {
        CancellationTokenSource cancel;
        SerialPort port;
        public ConnectDialog(CancellationTokenSource cancel, SerialPort port)
        {
            InitializeComponent();
            dialogIcon.Source = new IconToImageSourceConverter().Convert(System.Drawing.SystemIcons.Information, typeof(System.Windows.Media.ImageSource), null, null) as ImageSource;
            this.cancel = cancel;
            this.port = port;
            BeginAnimation(Window.OpacityProperty, new DoubleAnimation(0.0, 1.0, new Duration(TimeSpan.FromSeconds(0.25))));
        }

        public async Task HideAnimation()
        {
            // Starts from the current Opacity, so a fade that is interrupted carries on without a
            // jump.
            BeginAnimation(Window.OpacityProperty, new DoubleAnimation(Opacity, 0.0, new Duration(TimeSpan.FromSeconds(0.25))));
            // The 250 ms delay matches the 0.25 s fade, so Hide runs once the window has faded to
            // fully transparent.
            await Task.Delay(250);
            Hide();
        }

        public async Task ShowAnimation()
        {
            Show();
            BeginAnimation(Window.OpacityProperty, new DoubleAnimation(Opacity, 1.0, new Duration(TimeSpan.FromSeconds(0.25))));
            await Task.Delay(250);
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                cancel.Cancel();
            }
            catch (Exception ex)
            {
                CML.AppLog.Write(ex);
            }
            // A separate try block, so the port is still disposed even when Cancel throws, for
            // example on a source that was already disposed.
            try
            {
                port.BaseStream.Dispose();
                port.Dispose();
            }
            catch (Exception ex)
            {
                CML.AppLog.Write(ex);
            }
        }
    }
}
