/*
 * Scales the children of a fixed-size user control in proportion to the control's actual size. The
 * constructor records the control's design size and each child's left and top margin and size,
 * then sets the control's size to NaN so layout can stretch it. OnResize must be called after
 * every size change; it multiplies each recorded value by the ratio of actual to design size.
 */
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace QUANETIX.Controls
{
    class MainControlResizeControl {
        double width;
        double height;
        List<ControlPosition> controls = new List<ControlPosition>();

        /// <summary>
        /// The enumerator is read once; only FrameworkElement children are recorded, and later
        /// children are not tracked.
        /// </summary>
        public MainControlResizeControl(UserControl control, IEnumerator children)
        { 
            width = control.Width;
            height = control.Height;

            control.Width = double.NaN;
            control.Height = double.NaN;

            while (children.MoveNext())
            {
                FrameworkElement child = children.Current as FrameworkElement;
                if (child != null)
                    controls.Add(new ControlPosition(child));
            }
        }

        /// <summary>
        /// Example: design width 800, a child at left 100 with width 200, actual width 1200: left
        /// becomes 150 and width 300. Right and bottom margins are reset to 0.
        /// </summary>
        public void OnResize(System.Windows.FrameworkElement control)
        {
            foreach (var position in controls)
            {
                position.control.Margin = new Thickness(
                    position.Left * control.ActualWidth / width,
                    position.Top * control.ActualHeight / height,
                    0,
                    0
                );

                position.control.Width = position.Width * control.ActualWidth / width;
                position.control.Height = position.Height * control.ActualHeight / height;
            }
        }
    }

    /// <summary>
    /// Design-time placement of one child, taken once and never updated, so every resize scales
    /// from the original values.
    /// </summary>
    struct ControlPosition
    {
        public double Left;
        public double Top;
        public double Width;
        public double Height;

        public FrameworkElement control;

        public ControlPosition(FrameworkElement control)
        {
            this.control = control;
            this.Left = control.Margin.Left;
            this.Top = control.Margin.Top;
            this.Width = control.Width;
            this.Height = control.Height;
        }
    }
}
