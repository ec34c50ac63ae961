/*
 * A WPF button restyles the element named "Border" in its template to show hover, group hover and
 * disabled states. On load, each button looks up its logical parents for the first one that
 * implements IFlowCharButtonStateHolder and registers itself with that holder's
 * FlowCharButtonCommonState. That shared state spreads one button's hover to the others with the
 * same MouseOverGroup. SetEnabled switches whole sets of buttons on or off from named config
 * values. Registration reads MouseOverGroup and EnabledProperty only once, so both must be set
 * before the button loads.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
namespace QUANETIX.Controls
{
    public class FlowChartButton : Button
    {
        /// <summary>
        /// Defaults to 3. Like the brush properties below, a change calls propertyChanged so the
        /// template border is redrawn.
        /// </summary>
        public static readonly DependencyProperty SelectedBorderThicknessProperty = DependencyProperty.Register
            ("SelectedBorderThickness", typeof(double), typeof(FlowChartButton),
            new UIPropertyMetadata((double)3, propertyChanged));

        [System.ComponentModel.Bindable(true)]
        public double SelectedBorderThickness
            {
            get
            {
                return (double)GetValue(SelectedBorderThicknessProperty);
            }
            set
            {
                SetValue(SelectedBorderThicknessProperty, value);
            }
        }
        public static readonly DependencyProperty SelectedBackgroundProperty = DependencyProperty.Register
            ("SelectedBackground", typeof(Brush), typeof(FlowChartButton),
            new UIPropertyMetadata(Brushes.PowderBlue, propertyChanged));

        [System.ComponentModel.Bindable(true)]
        public Brush SelectedBackground
        {
            get
            {
                return (Brush)GetValue(SelectedBackgroundProperty);
            }
            set
            {
                SetValue(SelectedBackgroundProperty, value);
            }
        }
        /// <summary>
        /// All the brush and thickness dependency properties share this callback. It ignores
        /// objects that are not FlowChartButton instances.
        /// </summary>
        private static void propertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var myd = d as FlowChartButton;
            if(myd != null)
            {
                myd.doPropertyChange();
            }
        }

        public static readonly DependencyProperty UnselectedBackgroundProperty = DependencyProperty.Register
            ("UnselectedBackground", typeof(Brush), typeof(FlowChartButton),
            new UIPropertyMetadata(Brushes.Transparent, propertyChanged));
        [System.ComponentModel.Bindable(true)]
        public Brush UnselectedBackground
        {
            get
            {
                return (Brush)GetValue(UnselectedBackgroundProperty);
            }
            set
            {
                SetValue(UnselectedBackgroundProperty, value);
            }
        }
        public static readonly DependencyProperty DisabledBackgroundProperty = DependencyProperty.Register
            ("DisabledBackground", typeof(Brush), typeof(FlowChartButton),
            new UIPropertyMetadata(Brushes.LightGray, propertyChanged));

        [System.ComponentModel.Bindable(true)]
        public Brush DisabledBackground
        {
            get
            {
                return (Brush)GetValue(DisabledBackgroundProperty);
            }
            set
            {
                SetValue(DisabledBackgroundProperty, value);
            }
        }
        /// <summary>
        /// This is a plain field-backed property, not a dependency property. Its value is read when
        /// the button registers on load, so changing it afterwards does not move the button to
        /// another group.
        /// </summary>
        [System.ComponentModel.Bindable(true)]
        public string MouseOverGroup
        {
            get { return mouseOverGroup; }
            set
            {
                mouseOverGroup = value;
                doPropertyChange();
            }
        }

        /// <summary>
        /// The shared state sets this on the other members of a group. It makes the button show the
        /// selected border thickness but not the selected background.
        /// </summary>
        [System.ComponentModel.Bindable(true)]
        public bool CommonIsMouseOver
        {
            get { return commonIsMouseOver; }
            set
            {
                commonIsMouseOver = value;
                doPropertyChange();
            }
        }

        /// <summary>
        /// This is the name looked up in the config by SetEnabled. Like MouseOverGroup, it counts
        /// only if it is set before registration.
        /// </summary>
        [System.ComponentModel.Bindable(true)]
        public string EnabledProperty
        {
            get { return enabledProperty; }
            set
            {
                enabledProperty = value;
                doPropertyChange();
            }
        }

        string mouseOverGroup = "";
        string enabledProperty = "";
        bool commonIsMouseOver;
        IFlowCharButtonStateHolder? stateHolder;
        /// <summary>
        /// Folds repeated redraw requests made before the queued redraw runs into a single
        /// dispatcher callback.
        /// </summary>
        private bool propertyChanging = false;

        public FlowChartButton()
        {
            // BorderBrush is copied onto the template border whenever the button is enabled.
            BorderBrush = Brushes.Black;
            BorderThickness = new Thickness(3);
            Loaded += FlowChartButton_Loaded;
        }

        /// <summary>
        /// The template and the logical parents are available by the time Loaded is raised, so the
        /// first redraw and the holder lookup happen here.
        /// </summary>
        private void FlowChartButton_Loaded(object sender, RoutedEventArgs e)
        {
            doPropertyChange();
            registerHolder();
        }

        /// <summary>
        /// The search stops at the first matching ancestor. If no ancestor matches, stateHolder
        /// stays null and group hover does nothing. A later Loaded then searches again. Once a
        /// holder is found, the null check stops the button being registered twice.
        /// </summary>
        private void registerHolder()
        {
            if(stateHolder == null)
            {
                var parent = Parent;
                while(parent != null && stateHolder == null)
                {
                    var sth = parent as IFlowCharButtonStateHolder;
                    if(sth != null)
                    {
                        stateHolder = sth;
                        sth.FlowCharButtonState.Register(this);
                    }
                    else
                        parent = LogicalTreeHelper.GetParent(parent);
                }
            }
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            switch(e.Property.Name)
			{
                // The group is updated before this button redraws. Each peer's CommonIsMouseOver
                // setter queues its own redraw.
                case "IsMouseOver":
                    if (stateHolder != null)
                    {
                        stateHolder.FlowCharButtonState.CommonMouseOver(this);
                    }
                    doPropertyChange();
                    break;
                case "IsPressed":
				case "IsEnabled":
					doPropertyChange();
					break;
			}
			base.OnPropertyChanged(e);
        }

        private void doPropertyChange()
        {
            if (!propertyChanging)
            {
                propertyChanging = true;
                // Runs later on the UI thread, so it reads the values as they stand after the
                // current property change has finished.
                Dispatcher.BeginInvoke( () =>
                {
                    try
                    {
                        // If the template has no element named "Border", nothing is restyled.
                        var border = Template.FindName("Border", this) as Border;
                        if (border != null)
                        {
                            if (IsEnabled)
                            {
                                // The hovered button gets, by default, thickness 3 and PowderBlue.
                                // Its group peers get thickness 3 but keep UnselectedBackground,
                                // Transparent by default.
                                border.BorderThickness = new Thickness((IsMouseOver || CommonIsMouseOver) ? SelectedBorderThickness : 0);
                                border.BorderBrush = BorderBrush;
                                border.Background = IsMouseOver ? SelectedBackground : UnselectedBackground;
                            }
                            else
                            {
                                // A disabled button drops the border and shows DisabledBackground,
                                // whatever its hover state.
                                border.BorderThickness = new Thickness(0);
                                border.Background = DisabledBackground;
                            }
                        }
                    } finally
                    {
                        // Clearing the flag in finally means an exception during restyling cannot
                        // block every later redraw.
                        propertyChanging = false;
                    }
                });
            }
        }
    }

    /// <summary>
    /// Holds two registers of buttons: one keyed by hover group name and one keyed by config
    /// setting name.
    /// </summary>
    public class FlowCharButtonCommonState
    {
        Dictionary<string, List<FlowChartButton>> onMouseRegister = new Dictionary<string, List<FlowChartButton>>();
        Dictionary<string, List<FlowChartButton>> enabledRegister = new Dictionary<string, List<FlowChartButton>>();

        /// <summary>
        /// Buttons with an empty key are skipped. A key's list is created on first use, and the
        /// same button can be added more than once.
        /// </summary>
        private void add(Dictionary<string, List<FlowChartButton>> register, string key, FlowChartButton button)
        {
            if(key != "")
            {
                List<FlowChartButton>? list;
                if(!register.TryGetValue(key, out list))
                {
                    list = new List<FlowChartButton>();
                    register.Add(key, list);
                }
                list.Add(button);
            }
        }

        public void Register(FlowChartButton button)
        {
            if(button.MouseOverGroup != "")
            {
                add(onMouseRegister, button.MouseOverGroup, button);
            }
            if(button.EnabledProperty != "")
            {
                add(enabledRegister, button.EnabledProperty, button);
            }
        }

        /// <summary>
        /// Copies this button's IsMouseOver onto every other member of its group. For example, with
        /// buttons A, B and C in one group, entering A sets B and C to true and leaving A sets them
        /// back to false.
        /// </summary>
        public void CommonMouseOver(FlowChartButton button)
        {
            if(button.MouseOverGroup != "")
            {
                List<FlowChartButton>? sameGroup;
                // This guard keeps a null group name out of the dictionary lookup.
                if(button.MouseOverGroup != null && onMouseRegister.TryGetValue(button.MouseOverGroup, out sameGroup))
                {
                    foreach(var item in sameGroup)
                    {
                        if (item != button)
                        {
                            item.CommonIsMouseOver = button.IsMouseOver;
                        }
                    }
                }
            }
        }

        public void SetEnabled(Objects.PRM9Config config)
        {
            foreach(var enabledItem in enabledRegister)
            {
                var name = enabledItem.Key;
                var buttons = enabledItem.Value;
                // One value is read per registered name and applied to every button under that
                // name.
                var enabled = Objects.ValueAccessor.GetValue<bool>(config, name, true);
                foreach(var button in buttons)
                {
                    // Setting IsEnabled reaches OnPropertyChanged, which redraws the button with
                    // DisabledBackground or its normal look.
                    button.IsEnabled = enabled;
                }
            }
        }
    }
}
