/*
 * Builds and runs a modal message window. The constructor places it relative to an optional owner,
 * sets the title and text, picks a system icon and reveals only the buttons the chosen style
 * needs. Each button handler records a MsgBoxResult and closes the window. The static Show
 * overloads fill in defaults (no owner, empty title, OK style, no icon) and all end in the
 * five-argument Show, which calls ShowDialog and reads Result once the window has closed.
 * ShowError, ShowWarning and ShowQuestion are fixed-style shortcuts on top of these.
 */
using QUANETIX.Objects;
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QUANETIX.Dialogs
{
    public partial class MsgBox : Window
    {
        public enum MsgBoxIcon { Information, Warning, Error, Question, None };
        public enum MsgBoxStyle { OK, OKCancel, YesNo, YesNoCancel};
        public enum MsgBoxResult { OK, Cancel, Yes, No };
        /// <summary>
        /// Set only by the button handlers; if the window is closed any other way, it keeps its
        /// default value, OK, the first enum member.
        /// </summary>
        public MsgBoxResult Result { get; set; }
        public MsgBox(Window? owner, string Message, string Title, MsgBoxStyle style, MsgBoxIcon icon)
        {
            InitializeComponent();
            // With an owner, the window stays centered on it and may grow to half the owner's
            // width but never below 250, so a 400-wide owner gives 250 and a 1200-wide owner gives
            // 600.
            if (owner!=null)
            {
                Owner= owner;
                MaxWidth=Math.Max(owner.ActualWidth/2,250);
            }
            else
            {
                // Without an owner, CenterOwner has nothing to center on, so the window is
                // centered on screen and capped at a third of the work area width.
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                MaxWidth = SystemParameters.WorkArea.Width / 3;
            }
            // The window never grows taller than the usable screen area, whatever the message
            // length.
            MaxHeight = SystemParameters.WorkArea.Height;
            base.Title = Title;
            dialogText.Text = Message;

            // None falls to the default arm and yields no icon.
            System.Drawing.Icon? icn = icon switch
            {
                MsgBoxIcon.Information => System.Drawing.SystemIcons.Information,
                MsgBoxIcon.Warning => System.Drawing.SystemIcons.Warning,
                MsgBoxIcon.Error=>System.Drawing.SystemIcons.Error,
                MsgBoxIcon.Question=>System.Drawing.SystemIcons.Question,
                _=>null
            };
            if (icn != null)
            {
                // The System.Drawing icon has to become a WPF ImageSource before the Image element
                // can show it.
                dialogIcon.Source = new IconToImageSourceConverter().Convert(icn, typeof(ImageSource), null, null) as ImageSource;
            }
            else
            {
                // Collapsing the image frees its Auto column and margin, so the text starts at the
                // left edge.
                dialogIcon.Visibility=Visibility.Collapsed;
            }
            // All buttons start collapsed in zero-width columns; each case reveals its set and
            // marks which button Enter (IsDefault) and Escape (IsCancel) trigger.
            switch (style)
            {
                case MsgBoxStyle.OK:
                    showButton(btnOk);
                    btnOk.IsDefault= true;
                    break;
                case MsgBoxStyle.OKCancel:
                    showButton(btnOk);
                    btnOk.IsDefault = false;
                    showButton(btnCancel);
                    btnCancel.IsCancel= true;
                    break;
                case MsgBoxStyle.YesNo:
                    showButton(btnYes);
                    btnYes.IsDefault= true;
                    showButton(btnNo);
                    btnNo.IsCancel = true;
                    break;
                case MsgBoxStyle.YesNoCancel:
                    showButton(btnYes);
                    btnYes.IsDefault = true;
                    showButton(btnNo);
                    showButton(btnCancel);
                    btnCancel.IsCancel = true;
                    break;
            }
        }

        /// <summary>
        /// Reveals a button and sizes its grid column to Auto; the other columns stay at width 0,
        /// so hidden buttons leave no gap. For YesNoCancel, columns 1 to 3 become Auto and column 0
        /// stays at 0.
        /// </summary>
        private void showButton(Button button)
        {
            button.Visibility = Visibility.Visible;
            var c = Grid.GetColumn(button);
            buttonsGrid.ColumnDefinitions[c].Width=new GridLength(1,GridUnitType.Auto);
        }

        /// <summary>
        /// Each handler stores its result before Close, so the Show that called ShowDialog can read
        /// it after the dialog returns.
        /// </summary>
        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            Result = MsgBoxResult.Yes;
            Close();
        }

        private void btnNo_Click(object sender, RoutedEventArgs e)
        {
            Result = MsgBoxResult.No;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Result = MsgBoxResult.Cancel;
            Close();
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            Result = MsgBoxResult.OK;
            Close();
        }

        /// <summary>
        /// Any style shows at most one of OK and Yes, so button1Text labels both; button2Text
        /// labels No and button3Text labels Cancel, so with OKCancel the Cancel caption comes from
        /// button3Text. Captions are set after construction but before ShowDialog, replacing the
        /// XAML defaults.
        /// </summary>
        public static MsgBoxResult Show(Window owner, string Message, string Title, MsgBoxStyle style, MsgBoxIcon icon, string button1Text,string button2Text="",string button3Text = "")
        {
            MsgBox msgBox = new MsgBox(owner, Message, Title, style, icon);
            msgBox.btnOk.Content = button1Text; msgBox.btnYes.Content = button1Text;
            msgBox.btnNo.Content =button2Text;    
            msgBox.btnCancel.Content = button3Text;
            msgBox.ShowDialog();
            return msgBox.Result;
        }

        /// <summary>
        /// Every overload below ends here; this is the only path that constructs and shows the
        /// window.
        /// </summary>
        public static MsgBoxResult Show(Window owner, string Message, string Title, MsgBoxStyle style, MsgBoxIcon icon)
        {
            MsgBox msgBox = new MsgBox(owner, Message, Title, style, icon);
            msgBox.ShowDialog();
            return msgBox.Result;
        }

        public static MsgBoxResult Show(Window owner, string Message, string Title, MsgBoxStyle style)
        {
            return Show(owner, Message, Title, style, MsgBoxIcon.None);
        }
        public static MsgBoxResult Show(Window owner, string Message, string Title)
        {
            return Show(owner, Message, Title, MsgBoxStyle.OK, MsgBoxIcon.None);
        }
        public static MsgBoxResult Show(Window owner, string Message)
        {
            // An omitted title becomes an empty string, leaving the title bar blank.
            return Show(owner, Message, "", MsgBoxStyle.OK, MsgBoxIcon.None);
        }

        public static MsgBoxResult Show(string Message, string Title, MsgBoxStyle style, MsgBoxIcon icon)
        {
            // Passing null as the owner takes the constructor's screen-centered branch.
            return Show(null, Message, Title, style, icon);
        }
        public static MsgBoxResult Show(string Message, string Title, MsgBoxStyle style)
        {
            return Show(null, Message, Title, style, MsgBoxIcon.None);
        }
        public static MsgBoxResult Show(string Message, string Title)
        {
            return Show(null, Message, Title, MsgBoxStyle.OK, MsgBoxIcon.None);
        }
        public static MsgBoxResult Show(string Message)
        {
            return Show(null, Message, "", MsgBoxStyle.OK, MsgBoxIcon.None);
        }

        public static MsgBoxResult Show(string Message, MsgBoxStyle style, MsgBoxIcon icon)
        {
            return Show(null, Message, "", style, icon);
        }
        public static MsgBoxResult Show(string Message,  MsgBoxStyle style)
        {
            return Show(null, Message, "", style, MsgBoxIcon.None);
        }


        public static void ShowError(string message)
        {
            // Errors and warnings both use the ERROR_TITLE resource as the title and the OK style;
            // the result is discarded because only one button exists.
            Show(message, App.ResString("ERROR_TITLE"), MsgBoxStyle.OK,MsgBoxIcon.Error);
        }
        public static void ShowError(Window owner, string message)
        {
            Show(owner, message, App.ResString("ERROR_TITLE"), MsgBoxStyle.OK, MsgBoxIcon.Error);
        }
        
        public static void ShowWarning(string message)
        {
            Show(message, App.ResString("ERROR_TITLE"), MsgBoxStyle.OK, MsgBoxIcon.Warning);
        }
        public static void ShowWarning(Window owner,string message)
        {
            Show(owner,message, App.ResString("ERROR_TITLE"), MsgBoxStyle.OK, MsgBoxIcon.Warning);
        }

        public static MsgBoxResult ShowQuestion(string message)
        {
            // Returns the choice from a YesNo prompt shown with the Question icon and an empty
            // title.
            return Show(message, MsgBoxStyle.YesNo, MsgBoxIcon.Question);
        }
        public static MsgBoxResult ShowQuestion(Window owner,string message)
        {
            return Show(owner, message, "", MsgBoxStyle.YesNo, MsgBoxIcon.Question);
        }
        
        
    }
}
