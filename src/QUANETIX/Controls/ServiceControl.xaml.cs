/*
 * Shows one flow picture out of four, each tagged with user or service and can or nocan, and the
 * flow-chart buttons over it that open the views, some of them tagged the same way. The
 * constructor collapses every element whose tag shares a word with the virtual disabled list, then
 * sets each image's file name from resources. Resizing keeps mainLayout at a height-to-width ratio
 * of 0.5 by adding margins, then passes it to MainControlResizeControl. The default disabled list
 * leaves only the service,nocan picture.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CML;
using QUANETIX.Objects;

namespace QUANETIX.Controls
{
    /// <summary>
    /// Логика взаимодействия для ServiceControl.xaml
    /// </summary>
    public partial class ServiceControl : UserControl, ICommandSource, IFlowCharButtonStateHolder
    {
        /// <summary>
        /// A dependency property, so the flow-chart buttons bound to Command pick up the command
        /// that is set after construction.
        /// </summary>
        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.Register("Command", typeof(ICommand), typeof(ServiceControl), new UIPropertyMetadata(null));

        [System.ComponentModel.Bindable (true)]
        [LocalizabilityAttribute (LocalizationCategory.NeverLocalize)]
        public System.Windows.Input.ICommand Command {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }
    
        public FlowCharButtonCommonState FlowCharButtonState
        {
            get { return flowCharButtonCommonState; } 
        }

        public ServiceControl()
        {
            InitializeComponent();
            this.DataContext = this;

            this.SizeChanged += UserControl_SizeChanged;

            // Gets an enumerator over all four images, including ones collapsed just below.
            this.resizeControl = new MainControlResizeControl(this, mainLayout.Children.GetEnumerator());

            // disabled is virtual and is read during the base constructor, before a subclass
            // constructor body runs, so overrides must not depend on subclass fields.
            string[] dsbl = this.disabled;
            foreach (object obj in this.mainLayout.Children)
            {
                FrameworkElement element = obj as FrameworkElement;
                if (element != null)
                {
                    string tag = element?.Tag as string;
                    if (tag != null)
                    {
                        var arrVals = tag.Split(",", StringSplitOptions.RemoveEmptyEntries);
                        // An image stays visible only when no tag word is in the disabled list;
                        // for example, "service,nocan" against {"can","user"} has no overlap and
                        // stays visible.
                        bool visible = arrVals.Intersect(dsbl).Count() == 0;
                        element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                    }
                }
            }

            // An empty resource value leaves that image unloaded, because ResourceImage skips
            // empty names.
            this.serviceCanImage.ImageName = App.ResString("SERVICE_CAN_IMAGE_NAME", string.Empty);
            this.serviceImage.ImageName = App.ResString("SERVICE_IMAGE_NAME", string.Empty);

            this.userCanImage.ImageName = App.ResString("USER_CAN_IMAGE_NAME", string.Empty);
            this.userImage.ImageName = App.ResString("USER_IMAGE_NAME", string.Empty);
        }

        private MainControlResizeControl resizeControl;
        private FlowCharButtonCommonState flowCharButtonCommonState = new FlowCharButtonCommonState();

        private void resizeCalc()
        {
            // Worked examples: W=800, H=300 gives 0.375 < 0.5, so the side margins are 0.5·(800 −
            // 600) = 100 and the layout is 600×300. W=400, H=300 gives top and bottom margins of
            // 0.5·(300 − 200) = 50 and a layout of 400×200.
            double ratio = 0.5;
            double W = this.borderLayout.ActualWidth;
            double H = this.borderLayout.ActualHeight;

            if (H / W < ratio)
            {
                double d = Math.Max(0, 0.5 * (W - H / ratio));
                this.mainLayout.Margin = new Thickness(d, 0, d, 0);
            }
            else
            {
                double d = Math.Max(0, 0.5 * (H - W * ratio));
                this.mainLayout.Margin = new Thickness(0, d, 0, d);
            }
            resizeControl.OnResize(this.mainLayout);
        }

        /// <summary>
        /// Both this handler and borderLayout_SizeChanged call resizeCalc, so a size change of the
        /// control or of the inner grid recomputes the margins.
        /// </summary>
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            resizeCalc();
        }

        /// <summary>
        /// The default hides both "can" images and both "user" images.
        /// </summary>
        protected virtual string[] disabled  
        {
            get
            {
                return new string[] { "can", "user" };
            }
        }

        private void borderLayout_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            resizeCalc();
        }
    }
}
