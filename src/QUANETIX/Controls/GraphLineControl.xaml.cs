/*
 * Shows one legend entry: a tick box, a colour bar filled from LineColor and a Title text. Ticking
 * or unticking raises ChangeVisiblity, and the listener reads IsLineVisible to get the new state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QUANETIX.Controls
{
    /// <summary>
    /// Interaction logic for GraphLineControl.xaml
    /// </summary>
    public partial class GraphLineControl : UserControl
    {
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(nameof(Title), typeof(string), typeof(GraphLineControl), new PropertyMetadata("Line name"));
        public static readonly DependencyProperty LineColorProperty = DependencyProperty.Register(nameof(LineColor), typeof(Brush), typeof(GraphLineControl), new PropertyMetadata(new SolidColorBrush(Colors.Red)));
        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }
        public Brush LineColor
        {
            get => (Brush)GetValue(LineColorProperty);
            set => SetValue(LineColorProperty, value);
        }
        public bool IsLineVisible
        {
            get => check.IsChecked ?? false;
            set => this.check.IsChecked = value;
        }
        public GraphLineControl()
        {
            InitializeComponent();
            // The XAML bindings to Title and LineColor then resolve against this control's own
            // properties.
            this.DataContext = this;
        }
        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // Runs for both Checked and Unchecked, including changes made through IsLineVisible.
            // The event therefore carries no state of its own.
            ChangeVisiblity?.Invoke(this, System.EventArgs.Empty);
        }
        public event System.EventHandler<System.EventArgs> ChangeVisiblity;
    }
}
