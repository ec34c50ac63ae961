/*
 * A Canvas that throws away and redraws all of its children whenever any of its six dependency
 * properties or its size changes. It maps the full Minimum..Maximum range linearly onto
 * ActualWidth. It then draws a baseline, ticks and labels only over the part of that range that is
 * also inside MinimumVisible..MaximumVisible. Ticks count up in Step increments from the clamped
 * visible minimum, not from Minimum, so they sit on multiples of Step only when that start value
 * does.
 */
using System;
using System.Windows;

namespace QUANETIX.Controls {
    internal class HorizontalRuller : System.Windows.Controls.Canvas {
        /// <summary>
        /// With the defaults, the full range is -120..120, the visible part is -100..100 and the
        /// step is 10.
        /// </summary>
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(nameof(Minimum), typeof(double), typeof(HorizontalRuller), new UIPropertyMetadata(-120.0, new PropertyChangedCallback(propertyChanged)));
        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(HorizontalRuller), new UIPropertyMetadata(120.0, new PropertyChangedCallback(propertyChanged)));
        public static readonly DependencyProperty StepProperty = DependencyProperty.Register(nameof(Step), typeof(double), typeof(HorizontalRuller), new UIPropertyMetadata(10.0, new PropertyChangedCallback(propertyChanged)));
        public static readonly DependencyProperty MinimumVisibleProperty = DependencyProperty.Register(nameof(MinimumVisible), typeof(double), typeof(HorizontalRuller), new UIPropertyMetadata(-100.0, new PropertyChangedCallback(propertyChanged)));
        public static readonly DependencyProperty MaximumVisibleProperty = DependencyProperty.Register(nameof(MaximumVisible), typeof(double), typeof(HorizontalRuller), new UIPropertyMetadata(100.0, new PropertyChangedCallback(propertyChanged)));
        public static readonly DependencyProperty NumberFormatProperty = DependencyProperty.Register(nameof(NumberFormat), typeof(string), typeof(HorizontalRuller), new UIPropertyMetadata("0", new PropertyChangedCallback(propertyChanged)));

        /// <summary>
        /// All six properties share this callback, so changing any one of them redraws the whole
        /// ruler.
        /// </summary>
        private static void propertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => (d as HorizontalRuller)?.build();

        public double Minimum {
            get {
                return (double)GetValue(MinimumProperty);
            }
            set {
                SetValue(MinimumProperty, value);
            }
        }

        public double Maximum {
            get {
                return (double)GetValue(MaximumProperty);
            }
            set {
                SetValue(MaximumProperty, value);
            }
        }

        public double Step {
            get {
                return (double)GetValue(StepProperty);
            }
            set {
                SetValue(StepProperty, value);
            }
        }

        public double MinimumVisible {
            get {
                return (double)GetValue(MinimumVisibleProperty);
            }
            set {
                SetValue(MinimumVisibleProperty, value);
            }
        }

        public double MaximumVisible {
            get {
                return (double)GetValue(MaximumVisibleProperty);
            }
            set {
                SetValue(MaximumVisibleProperty, value);
            }
        }

        public string NumberFormat {
            get {
                return (string)GetValue(NumberFormatProperty);
            }
            set {
                SetValue(NumberFormatProperty, value);
            }
        }

        public HorizontalRuller() : base() {
            // Tick positions are computed from ActualWidth, so a resize must rebuild everything,
            // just as a property change does.
            SizeChanged += new SizeChangedEventHandler(this.HorizontalRuller_SizeChanged);
        }

        private void HorizontalRuller_SizeChanged(object sender, SizeChangedEventArgs e) {
            build();
        }

        protected virtual void build() {
            // Clearing first makes each call a full replacement, so repeated rebuilds never stack
            // old lines and labels.
            Children.Clear();

            double min = Minimum;
            double max = Maximum;
            double step = Step;

            // When the control is too small, the range is empty or inverted, or the range holds 50
            // or more steps, the canvas stays empty. A zero Step divides to infinity and is also
            // caught here.
            if (ActualWidth > 100 && ActualHeight > 10 && min < max && (max - min) / step < 50) {
                // The drawn span is the overlap of the visible range and the full range.
                double wActualMinimum = Math.Max(min, MinimumVisible);
                double wActualMaximum = Math.Min(max, MaximumVisible);

                // Pixels per unit across the full range, for example 480 px over -120..120 gives
                // 2, so the value -100 maps to x = 40.
                double wMultiplier = ActualWidth / (max - min);

                // The baseline is inset by 2 px at both ends to match the shifted end ticks, and Y
                // = 1.5 keeps the 1 px stroke on one pixel row.
                System.Windows.Shapes.Line lnMain = new System.Windows.Shapes.Line {
                    X1 = wMultiplier * (wActualMinimum - min) + 2,
                    X2 = wMultiplier * (wActualMaximum - min) + 0.5 - 2,
                    Y1 = 1.5,
                    Y2 = 1.5,
                    Stroke = System.Windows.Media.Brushes.Black,
                    StrokeThickness = 1,
                    SnapsToDevicePixels = true,
                };
                Children.Add(lnMain);

                // The 0.1 * step slack keeps the last tick from being lost to floating-point drift
                // after repeated additions, so -100..100 with step 10 yields all 21 ticks.
                for (double i = wActualMinimum; i <= wActualMaximum + 0.1 * step; i += step) {
                    double wX = (i - min) * wMultiplier;

                    // The first and last ticks move 2 px inward so they meet the ends of the inset
                    // baseline instead of being clipped at the control edges.
                    if (i == wActualMinimum) {
                        wX += 2;
                    } else if (i > wActualMaximum - 0.1 * step) {
                        wX -= 2;
                    }

                    System.Windows.Shapes.Line ln = new System.Windows.Shapes.Line {
                        X1 = wX,
                        X2 = wX,
                        Y1 = 1.5,
                        Y2 = 10,
                        Stroke = System.Windows.Media.Brushes.Black,
                        StrokeThickness = 1,
                        SnapsToDevicePixels = true,
                    };
                    Children.Add(ln);

                    // The label shows the loop value itself, and the default "0" format rounds it
                    // to a whole number.
                    string wNum = i.ToString(NumberFormat);
                    System.Windows.Controls.TextBlock l = new System.Windows.Controls.TextBlock {
                        Text = wNum,
                        FontSize = 12.5,
                        Foreground = System.Windows.Media.Brushes.Black
                    };
                    // The left margin subtracts half the width returned by MeasureString to center
                    // the label under its tick, and the top margin of 10 puts it just below the
                    // tick's lower end.
                    l.Margin = new Thickness(wX - (CanvasUtils.MeasureString(l, null).Width / 2), 10, 0, 0);
                    Children.Add(l);
                }
            }
        }
    }
}
