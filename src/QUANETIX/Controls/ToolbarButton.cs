/*
 * Dims a toolbar button's Image content to show whether the button is enabled.
 */
using System.Windows;
using System.Windows.Controls;

namespace QUANETIX.Controls
{
    public class ToolbarButton : Button
    {
        public ToolbarButton():base()
        {
            this.IsEnabledChanged += ToolbarButton_IsEnabledChanged;
            this.Loaded += ToolbarButton_Loaded;
        }

        /// <summary>
        /// Applies the initial state, since IsEnabledChanged fires only on later changes.
        /// </summary>
        private void ToolbarButton_Loaded(object sender, RoutedEventArgs e)
        {
            enableChange();
        }

        /// <summary>
        /// Opacity is 0.7 when enabled and 0.2 when disabled; content other than an Image is left
        /// alone.
        /// </summary>
        private void enableChange()
        {
            if (this.Content is Image image)
            {
                image.Opacity = this.IsEnabled ? 0.7 : 0.2;
            }
        }

        private void ToolbarButton_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            enableChange();
        }

    }
}
