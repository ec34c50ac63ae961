/*
 * Shows the four identification texts of a PRM9ServiceCalib for editing; OK builds a new object
 * from them in Result, and Cancel leaves Result null.
 */
using System.Windows;
using System.Windows.Controls;

namespace QUANETIX.Dialogs
{
    /// <summary>
    /// Interaction logic for SetSnDialog.xaml
    /// </summary>
    public partial class SetSnDialog : Window
    {
        private QUANETIX.Objects.PRM9ServiceCalib calib;

        public QUANETIX.Objects.PRM9ServiceCalib Result = null;

        public SetSnDialog(QUANETIX.Objects.PRM9ServiceCalib calib)
        {
            InitializeComponent();

            this.calib = calib;

            pcode.Text = calib.PCode;
            sap.Text = calib.Sap;
            snv.Text = calib.Snv;
            batch.Text = calib.Batch;
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // The passed object is never changed, and only the coil fields are copied across from
            // it, so a caller reading Result after the window closes sees null unless OK was
            // pressed.
            Result = new Objects.PRM9ServiceCalib()
            {
                PCode = pcode.Text,
                Sap = sap.Text,
                Snv = snv.Text,
                Batch = batch.Text,
                SingleCoil = calib.SingleCoil,
                InvPolSen = calib.InvPolSen,
                CoilConfig = calib.CoilConfig,
            };


            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
