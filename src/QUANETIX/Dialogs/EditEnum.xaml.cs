/*
 * Shows each option in accessor.Items as a radio button in the shared group "Enum" and checks the
 * one equal to the current value. A click stores the option's Value in Selected, and OK writes
 * Selected back through accessor.SetValue. If Items has no EnumAccessorGroup entries, the options
 * fill an evenly sized grid column by column. Otherwise each group becomes a GroupBox in its own
 * grid column that holds the options following it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using QUANETIX.Objects;

namespace QUANETIX.Dialogs
{
    public partial class EditEnum : Window
    {
        private EnumAccessor accessor;
        private object obj;
        /// <summary>
        /// Result and Selected both start at the current value; only Selected follows the user's
        /// clicks.
        /// </summary>
        private int Result;
        private int Selected;

        public EditEnum(EnumAccessor enumAccessor, object obj)
        {
            this.obj = obj;
            accessor = enumAccessor;
            InitializeComponent();
            DataContext = this;
            int enumGroups = 0;
            // A null or non-int value starts out as 0.
            Result = (enumAccessor.GetValue(null) as int?) ?? 0;
            Selected = Result;
            foreach (EnumAccessorItem item in enumAccessor.Items)
            {
                if (item is EnumAccessorGroup)
                {
                    enumGroups++;
                }
            }
            if (enumGroups == 0)
            {
                int count = enumAccessor.Items.Count;
                // The column count grows slowly with the option count: 10 options give 10^0.4 ≈
                // 2.51, truncated to 2 columns, and (10 + 2 - 1) / 2 = 5 rows. The row count is
                // rounded up, so the last column may be shorter.
                int cols = (int)Math.Pow(count, 0.4);
                int rows = (count + cols - 1) / cols;
                for (int c = 0; c < cols; c++)
                {
                    ColumnDefinition def = new ColumnDefinition();
                    def.Width = new GridLength(1, GridUnitType.Star);
                    enumGrid.ColumnDefinitions.Add(def);
                }
                int r = 0;
                int c2 = 0;
                foreach (EnumAccessorItem item in enumAccessor.Items)
                {
                    if (!(item is EnumAccessorGroup))
                    {
                        // A row is added only while the first column is filled, so the grid ends
                        // up with exactly rows rows.
                        if (c2 == 0)
                        {
                            RowDefinition def = new RowDefinition();
                            def.Height = new GridLength(1, GridUnitType.Star);
                            enumGrid.RowDefinitions.Add(def);
                        }
                        RadioButton button = createOption(item, r, c2);
                        if (item.Value == Selected)
                        {
                            button.IsChecked = true;
                        }
                        // Adds a 10 px gap left of every column but the first and above every row
                        // but the first.
                        int m = c2 > 0 ? 10 : 0;
                        int n = r > 0 ? 10 : 0;
                        button.Margin = new Thickness(m, n, 0, 0);
                        enumGrid.Children.Add(button);
                        r++;
                        // The position moves down the column and wraps to the top of the next
                        // column after rows options.
                        if (r >= rows)
                        {
                            r = 0;
                            c2++;
                        }
                    }
                }
            }
            else
            {
                // A GroupBox is created for each group but joins the grid only when its first
                // option arrives. A group with no options is never shown, and options listed
                // before the first group are skipped because panel is still null.
                GroupBox? box = null;
                StackPanel? panel = null;
                foreach (EnumAccessorItem item in enumAccessor.Items)
                {
                    EnumAccessorGroup? group = item as EnumAccessorGroup;
                    if (group != null)
                    {
                        // FindResource throws if "MainWindowsBox" cannot be found.
                        object? resource = FindResource("MainWindowsBox");
                        box = new GroupBox();
                        box.Style = resource as Style;
                        box.Header = group.Name;
                        box.VerticalAlignment = VerticalAlignment.Top;
                        box.HorizontalAlignment = HorizontalAlignment.Left;
                        // Every group column except the first gets a 10 px left gap.
                        box.Margin = new Thickness(enumGrid.ColumnDefinitions.Count > 0 ? 10 : 0, 0, 0, 0);
                        panel = new StackPanel();
                        box.Content = panel;
                    }
                    else
                    {
                        if (panel != null)
                        {
                            if (box != null)
                            {
                                enumGrid.Children.Add(box);
                                ColumnDefinition def = new ColumnDefinition();
                                def.Width = new GridLength(1, GridUnitType.Star);
                                enumGrid.ColumnDefinitions.Add(def);
                                // Each new group goes into the column just added, so the groups
                                // line up left to right in Items order.
                                Grid.SetColumn(box, enumGrid.ColumnDefinitions.Count - 1);
                                box = null;
                            }
                            RadioButton button = createOption(item, -1, -1);
                            if (item.Value == Selected)
                            {
                                button.IsChecked = true;
                            }
                            panel.Children.Add(button);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A row or column of -1 leaves that grid position unset, which the grouped layout uses
        /// because its buttons sit in a StackPanel. The shared GroupName makes options in different
        /// GroupBoxes exclude one another.
        /// </summary>
        private RadioButton createOption(EnumAccessorItem item, int row, int col)
        {
            RadioButton button = new RadioButton();
            button.Content = item.Name;
            button.GroupName = "Enum";
            button.Tag = item.Value;
            button.Click += Button_Click;
            if (row >= 0)
            {
                Grid.SetRow(button, row);
            }
            if (col >= 0)
            {
                Grid.SetColumn(button, col);
            }
            return button;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The handler is attached to Click, not Checked, so the preselection's IsChecked
            // assignment leaves Selected unchanged.
            RadioButton button = sender as RadioButton;
            if (button != null)
            {
                // Tag holds the option's int Value; anything else gives 0.
                Selected = (button.Tag as int?) ?? 0;
            }
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            Result = Selected;
            accessor.SetValue(Selected, null);
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
