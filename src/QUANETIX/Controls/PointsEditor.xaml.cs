/*
 * Edits a transfer curve as a table of input/output percentage pairs, one row per point, with the
 * row count picked from a combo box offering 3 to 9. SetNLT normalises the supplied points and
 * rebuilds the rows. Changing the combo selection replaces the points with an evenly spaced
 * identity line. A text box is tied to its point only by its index in inputs or outputs, which
 * mirror Result.points. Every edit revalidates all boxes against their neighbours, writes accepted
 * values into Result and then raises ValueChanged on the dispatcher.
 */
using QUANETIX.Objects;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace QUANETIX.Controls
{
    /// <summary>
    /// Interaction logic for PointsEditor.xaml
    /// </summary>
    public partial class PointsEditor : UserControl
    {
        /// <summary>
        /// The curve being edited; SetNLT replaces it, and validate writes every accepted value
        /// into its points.
        /// </summary>
        private NLTConfig Result = new NLTConfig();

        /// <summary>
        /// Text boxes in point order: a box's index in either list is its point's index in
        /// Result.points, so initPoints rebuilds both lists together with the grid.
        /// </summary>
        private List<TextBox> inputs = new List<TextBox>();
        private List<TextBox> outputs = new List<TextBox>();

        /// <summary>
        /// When true, outputs must also be non-decreasing from point to point; inputs are always
        /// checked that way.
        /// </summary>
        public bool YPointAlwaysUp { get; set; } = true;
        /// <summary>
        /// When true, SetNLT raises negative coordinates to 0 and falls back to a 0..100 default
        /// curve.
        /// </summary>
        public bool PositiveOnly { get; set; } = false;

        private System.Windows.Media.Brush validBrush = new SolidColorBrush(Colors.Black);
        private System.Windows.Media.Brush invalidBrush = new SolidColorBrush(Colors.Red);

        /// <summary>
        /// Raised after every edit or point-count change, deferred through the dispatcher, even
        /// when some boxes are red.
        /// </summary>
        public event EventHandler ValueChanged;

        public PointsEditor()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Normalises the points of nlt in place, makes it the edited curve and rebuilds the editor
        /// rows.
        /// </summary>
        public void SetNLT(NLTConfig nlt)
        {
            if (PositiveOnly == true)
            {
                for (int i = 0; i < nlt.points.Count; i++)
                {
                    if (nlt.points[i].Input < 0)
                    {
                        nlt.points[i].Input = 0;
                    }
                    if (nlt.points[i].Output < 0)
                    {
                        nlt.points[i].Output = 0;
                    }
                }
            }
            // Drops consecutive exact duplicates; i-- re-checks the same index against its new
            // neighbour, so three equal points in a row collapse to one.
            for (int i = 0; i < nlt.points.Count - 1; i++)
            {
                if (nlt.points[i].Input == nlt.points[i + 1].Input && nlt.points[i].Output == nlt.points[i + 1].Output)
                {
                    nlt.points.RemoveAt(i);
                    i--;
                    continue;
                }
            }
            // The combo box starts at 3, so fewer points are replaced by a default identity curve:
            // 3 points on 0..100, or 9 points on -100..100 in steps of 25.
            if (nlt.points.Count < 3)
            {
                nlt.points.Clear();
                if (PositiveOnly == true)
                {
                    nlt.points.Add(new NLTPoint(0, 0));
                    nlt.points.Add(new NLTPoint(50, 50));
                    nlt.points.Add(new NLTPoint(100, 100));
                }
                else
                {
                    nlt.points.Add(new NLTPoint(-100, -100));
                    nlt.points.Add(new NLTPoint(-75, -75));
                    nlt.points.Add(new NLTPoint(-50, -50));
                    nlt.points.Add(new NLTPoint(-25, -25));
                    nlt.points.Add(new NLTPoint(0, 0));
                    nlt.points.Add(new NLTPoint(25, 25));
                    nlt.points.Add(new NLTPoint(50, 50));
                    nlt.points.Add(new NLTPoint(75, 75));
                    nlt.points.Add(new NLTPoint(100, 100));
                }
            }
            // Result must be set before the combo box changes, because the selection handler
            // compares against Result.points.Count; with the new count in place it leaves the
            // supplied points alone instead of overwriting them with a straight line.
            Result = nlt;

            setNumPoints(Result.points.Count);

            // Rebuilt here because the selection handler skips the rebuild when the count is
            // unchanged.
            initPoints();
        }

        /// <summary>
        /// The combo index is the point count minus 3, e.g. 9 points select index 6; changing it
        /// raises SelectionChanged.
        /// </summary>
        private void setNumPoints(int points)
        {
            int i = points - 3;
            if (numberPoints.SelectedIndex != i)
            {
                numberPoints.SelectedIndex = i;
            }
        }

        private void numberPoints_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The item Tag holds the point count; with no selected item this parses -1 and no
            // points change.
            int i = int.Parse((numberPoints.SelectedItem as ComboBoxItem)?.Tag as string ?? "-1");
            if (i >= 0 && i != Result.points.Count)
            {
                Result.points.Clear();
                for (int j = 0; j < i; j++)
                {
                    // Spreads i points evenly over -100..100 on the identity line, e.g. i = 5
                    // gives -100, -50, 0, 50, 100; with i = 4 the inner points are ±33.33… and are
                    // shown as ±33.3.
                    double v = j * 200.0 / (i - 1) - 100;
                    Result.points.Add(new NLTPoint(v, v));
                }
                initPoints();
            }
            // Deferred so listeners run after the current event and any rebuild have finished.
            Dispatcher.BeginInvoke(() => ValueChanged?.Invoke(this, EventArgs.Empty));
        }

        /// <summary>
        /// Returns a fresh star-sized row on each read, because a RowDefinition can belong to only
        /// one grid.
        /// </summary>
        private RowDefinition rowDef
        {
            get
            {
                return new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) };
            }
        }

        /// <summary>
        /// Row 0 holds the column headers and row n holds the number, input box and output box of
        /// point n-1; the lists are cleared with the grid so their indexes keep matching
        /// Result.points.
        /// </summary>
        private void initPoints()
        {
            dataGrid.RowDefinitions.Clear();
            dataGrid.Children.Clear();

            dataGrid.RowDefinitions.Add(rowDef);

            inputs.Clear();
            outputs.Clear();

            label(App.ResString("InputPercent"), 0, 1);
            label(App.ResString("OutputPercent"), 0, 2);

            int rowIndex = 1;
            foreach (NLTPoint point in Result.points)
            {
                dataGrid.RowDefinitions.Add(rowDef);
                label($"{ rowIndex}", rowIndex, 0);
                inputs.Add(editor(point.Input, true, rowIndex, 1));

                outputs.Add(editor(point.Output, false, rowIndex, 2));
                rowIndex++;
            }
        }

        private void label(string text, int row, int column)
        {
            Label label = new Label()
            {
                Content = text,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(1),
                Padding = new Thickness(0)
            };
            Grid.SetRow(label, row);
            Grid.SetColumn(label, column);
            dataGrid.Children.Add(label);
        }

        /// <summary>
        /// Text is set before TextChanged is hooked, so filling the box does not trigger
        /// validation. Only one decimal is shown, so a stored 33.333 displays as 33.3, and the next
        /// validation pass re-parses that text and stores 33.3.
        /// </summary>
        private TextBox editor(double value, bool input, int row, int column)
        {
            TextBox editor = new TextBox()
            {
                Text = value.ToString("0.0"),
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(1),
                Padding = new Thickness(0)
            };
            editor.PreviewTextInput += TextEditUtils.DoubleEditor_PreviewTextInput;
            editor.TextChanged += value_TextChanged;
            editor.GotFocus += value_GotFocus;
            Grid.SetRow(editor, row);
            Grid.SetColumn(editor, column);
            dataGrid.Children.Add(editor);
            return editor;
        }

        private void value_GotFocus(object sender, RoutedEventArgs e)
        {
            TextBox ctrl = (TextBox)sender;
            // Deferred because focus arrives before the mouse click is handled, and the click
            // would otherwise replace the selection with a caret.
            Dispatcher.BeginInvoke(() => ctrl.Select(0, ctrl.Text.Length));
        }

        private void value_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The edited box is checked first, so an in-range value is stored before its
            // neighbours are checked against it.
            if (YPointAlwaysUp)
            {
                validate((TextBox)sender, true);
            }
            // in case that points are both up and down, we have to check it multiple times
            for (int i = 0; i < inputs.Count; i++)
            {
                // E.g. stored inputs -100, 0, 50, 100, with box 1 showing 60 (above 50, so red).
                // Typing 80 in box 2 stores it in pass one, and pass two accepts box 1 because its
                // upper bound is now 80. Passes stop at the first fully valid one, or after
                // inputs.Count passes.
                bool ok = true;
                foreach (var input in inputs)
                {
                    ok &= validate(input, true);
                }
                foreach (var output in outputs)
                {
                    ok &= validate(output, YPointAlwaysUp);
                }
                if (ok)
                {
                    break;
                }
            }
            Dispatcher.BeginInvoke(() => ValueChanged?.Invoke(this, EventArgs.Empty));
        }

        /// <summary>
        /// Checks one box against its neighbours' stored values, stores the parsed value on success
        /// and colours the box black or bold red. Bounds default to -100..100 and are inclusive, so
        /// a point equal to its neighbour is accepted; with allwaysUp false only the default range
        /// applies.
        /// </summary>
        private bool validate(TextBox editor, bool allwaysUp)
        {
            bool ok = false;
            double value;
            double from = -100;
            double to = 100;
            int pos;

            bool isInput = false;

            // The box's index in its list is used directly as the point index in Result.points.
            pos = inputs.IndexOf(editor);
            if (pos >= 0)
            {
                isInput = true;
                if (allwaysUp == true)
                {
                    if (pos > 0)
                    {
                        from = Result.points[pos - 1].Input;
                    }
                    if ((pos + 1) < Result.points.Count)
                    {
                        to = Result.points[pos + 1].Input;
                    }
                }
            }
            else
            {
                pos = outputs.IndexOf(editor);
                if (allwaysUp == true)
                {
                    if (pos >= 0)
                    {
                        if (pos > 0)
                        {
                            from = Result.points[pos - 1].Output;
                        }
                        if ((pos + 1) < Result.points.Count)
                        {
                            to = Result.points[pos + 1].Output;
                        }
                    }
                    else
                    {
                        // A box in neither list returns false without changing its colour.
                        return false;
                    }
                }
            }
            // value out of range checks the edit with the same input first, so it hapen that
            // previously changed check input is recomputated by mistake
            if (Utils.TryParse(editor.Text, out value) && value >= from && value <= to)
            {
                ok = true;
                if (isInput == true)
                {
                    Result.points[pos].Input = value;
                }
                else
                {
                    Result.points[pos].Output = value;
                }
            }

            if (ok == true)
            {
                editor.Foreground = validBrush;
                editor.FontWeight = FontWeights.Normal;
            }
            else
            {
                editor.Foreground = invalidBrush;
                editor.FontWeight = FontWeights.Bold;
            }
            return ok;
        }
    }
}
