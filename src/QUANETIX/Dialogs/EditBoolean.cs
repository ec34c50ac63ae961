/*
 * Lets the user choose between the accessor's True and False labels. The two radio buttons are
 * bound two-way to IsTrue and IsFalse, and the dialog is its own DataContext. OK writes IsTrue
 * back through accessor.SetValue; Cancel leaves the value unchanged.
 */
using System.Windows;
using System.Windows.Controls;
using QUANETIX.Objects;
using System.ComponentModel;

namespace QUANETIX.Dialogs
{
    public partial class EditBoolean : Window
    {
        private BoolAccessor accessor;
        private object obj;

        private bool Result;
        [Bindable(true)]
        public bool IsTrue { get; set; }
        [Bindable(true)]
        public bool IsFalse { get; set; }

        public EditBoolean(BoolAccessor boolAccessor, object obj)
        {
            InitializeComponent();
            this.obj = obj;
            accessor = boolAccessor;
            mainGroup.Header = App.ResString(accessor.Name);
            // Shows a null or non-bool value as false.
            bool value = (accessor.GetValue(null) as bool?) ?? false;
            radioFalse.Content = accessor.False;
            radioTrue.Content = accessor.True;
            IsTrue = value;
            // Both flags are set before the bindings read them, so exactly one of the two buttons
            // in group "Bool" starts checked.
            IsFalse = !value;
            Result = value;
            DataContext = this;
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            Result = IsTrue;
            accessor.SetValue(IsTrue, null);
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
