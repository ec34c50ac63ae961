/*
 * Opens the points editor on a copy of the accessor's NLTConfig and writes that copy back on OK.
 * Cancel closes without writing, so the edits are discarded.
 */
using System.Windows;
using System.Windows.Controls;
using QUANETIX.Objects;

namespace QUANETIX.Dialogs
{
    public partial class EditNolin : Window
    {
        private NolinAccessor accessor;
        private object obj;

        private NLTConfig Result;

        public EditNolin(NolinAccessor nolinAccessor, object obj)
        {
            InitializeComponent();
            accessor = nolinAccessor;
            this.obj = obj;
            // The cast throws unless the value is an NLTConfig. Rebuilding it from its JSON text
            // gives the editor an object of its own, separate from the one the accessor returned.
            Result = NLTConfig.FromJson(((NLTConfig)nolinAccessor.GetValue(null)).toJson());
            pointsEditor.SetNLT(Result);
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            accessor.SetValue(Result, null);
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
