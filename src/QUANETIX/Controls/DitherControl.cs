/*
 * Draws a triangle-wave preview of a dither signal and keeps it in step with two sliders, two
 * number boxes and mouse drags on the drawing. The sliders hold the real values. Their change
 * handlers update the boxes and the Frequency and Amplitude properties, and then call build to
 * redraw the canvas. build also records where the period marker and the amplitude lines sit.
 * testMousePos reads those positions to pick a drag mode, and canvas_MouseMove turns pointer
 * positions back into slider values.
 */
using QUANETIX.Objects;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace QUANETIX.Controls
{
  /// <summary>
  /// Interaction logic for DitherControl.xaml
  /// </summary>
  public partial class DitherControl : UserControl
  {
    public static readonly DependencyProperty captionProperty = DependencyProperty.Register("Caption", typeof(string), typeof(DitherControl), new UIPropertyMetadata("", new PropertyChangedCallback(captionPropertyChanged)));

    public string Caption
    {
      get { return (string)GetValue(captionProperty); }
      set { SetValue(captionProperty, value); }
    }
    /// <summary>
    /// Shows the caption as the header of the graph element.
    /// </summary>
    private static void captionPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      DitherControl ctrl = d as DitherControl;
      if (ctrl != null)
      {
        ctrl.graph.Header = ctrl.Caption;
      }
    }
    public static readonly DependencyProperty frequencyProperty = DependencyProperty.Register("Frequency", typeof(double), typeof(DitherControl), new UIPropertyMetadata(0.0, new PropertyChangedCallback(frequencyPropertyChanged)));

    public double Frequency
    {
      get { return (double)GetValue(frequencyProperty); }
      set { SetValue(frequencyProperty, value); }
    }
    /// <summary>
    /// Pushes an outside change into the slider. The slider's ValueChanged then sets Frequency
    /// again with the same value, and WPF raises no second change for an equal value, so the loop
    /// ends there.
    /// </summary>
    private static void frequencyPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      DitherControl ctrl = d as DitherControl;
      if (ctrl != null)
      {
        ctrl.frequencySlider.Value = ctrl.Frequency;
      }
    }
    public static readonly DependencyProperty amplitudeProperty = DependencyProperty.Register("Amplitude", typeof(double), typeof(DitherControl), new UIPropertyMetadata(0.0, new PropertyChangedCallback(amplitudePropertyChanged)));

    public double Amplitude
    {
      get { return (double)GetValue(amplitudeProperty); }
      set { SetValue(amplitudeProperty, value); }
    }
    private static void amplitudePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      DitherControl ctrl = d as DitherControl;
      if (ctrl != null)
      {
        ctrl.amplitudeSlider.Value = ctrl.Amplitude;
      }
    }
    /// <summary>
    /// Hit-test positions that build records: the centre line's y, the period marker's x, and the y
    /// of the upper and lower amplitude lines.
    /// </summary>
    private double periodYTest;
    private double periodXTest;
    private double amplitudeYTest;
    private double amplitudeYTestLow;
    /// <summary>
    /// Drag state. testMousePos sets the two mode flags, and mouseDrag stays true while the left
    /// button is held after a drag starts.
    /// </summary>
    private bool dragPeriodMode = false;
    private bool dragNegativeMaplitude = false;
    private bool mouseDrag = false;


    public DitherControl()
    {
      InitializeComponent();
      this.IsEnabledChanged += DitherControl_IsEnabledChanged;
    }

    /// <summary>
    /// Rebuilding is enough here, because build picks a red or gray stroke from IsEnabled.
    /// </summary>
    private void setEnable()
    {
      build();
    }

    private void DitherControl_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      setEnable();
    }

    private void numeric_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
      TextEditUtils.DoubleEditor_PreviewTextInput(sender, e);

    }

    private void numeric_PreviewKeyDown(object sender, KeyEventArgs e)
    {
      if (e.Key == Key.Enter)
      {
        numeric_LostFocus(sender, new RoutedEventArgs());
      }
    }

    /// <summary>
    /// Pairs each box with its slider by name, so a box named "frequency" uses "frequencySlider".
    /// The value is clamped to the slider's range and reformatted with the format string held in
    /// the box's Tag before it goes to the slider.
    /// </summary>
    private void numeric_LostFocus(object sender, RoutedEventArgs e)
    {
      double value;
      TextBox box = sender as TextBox;
      Slider sld = base.FindName(box.Name + "Slider") as Slider;
      value = Utils.ParseDef(box.Text, sld.Value);
      value = Utils.Clamp(value, sld.Minimum, sld.Maximum);
      box.Text = value.ToString(box.Tag as string);
      sld.Value = value;
    }

    private double graphPaddingX = 0;
    private double graphPaddingY = 0;

    /// <summary>
    /// Keeps the drawing cell square. For example, a 500x400 graph with 10x30 padding, a row2 of 50
    /// and a column1 of 80 gives a height of 320 and a width of 410, so the side is 320. The side
    /// is never less than 100.
    /// </summary>
    private void graph_SizeChanged(object sender, SizeChangedEventArgs e)
    {
      if (graph == null || column1 == null || column2 == null || row1 == null || row2 == null) return;

      // Padding is measured on the first call only. If it really measures 0, it is measured again
      // on the next call.
      if (graphPaddingX == 0)
      {
        graphPaddingX = graph.ActualWidth - graphGrid.ActualWidth;
        graphPaddingY = graph.ActualHeight - graphGrid.ActualHeight;
      }

      double hgt = graph.ActualHeight - row2.ActualHeight - graphPaddingY;
      double wdt = graph.ActualWidth - column1.Width.Value - graphPaddingX;

      double val = Math.Max(Math.Min(hgt, wdt), 100);

      column2.Width = new GridLength(val);
      row1.Height = new GridLength(val);

    }

    private void frequencySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
      frequency.Text = e.NewValue.ToString("0");
      this.Frequency = e.NewValue;
      // During a drag, canvas_MouseMove calls build itself after setting the value.
      if (!mouseDrag)
      {
        build();
      }
    }

    private void amplitudeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
      amplitude.Text = e.NewValue.ToString("0");
      this.Amplitude = e.NewValue;
      build();
    }

    /// <summary>
    /// Redraws everything and records the hit-test positions. One full cycle spans 4 * period = 8 *
    /// width / frequency pixels, so the canvas width always stands for 125 ms. For example, with a
    /// width of 400 and 100 Hz, period is 8 px, a cycle is 32 px and the label reads 10 ms.
    /// </summary>
    private void build()
    {
      if (frequencySlider == null || amplitudeSlider == null || canvas == null) return;

      canvas.Children.Clear();

      double vcenter = canvas.ActualHeight / 2;
      periodYTest = vcenter;

      canvas.Children.Add(new Line() { X1 = 0, X2 = canvas.ActualWidth, Y1 = vcenter, Y2 = vcenter, Stroke = Brushes.Black, StrokeThickness = 1, SnapsToDevicePixels = true });


      double period = 8 * canvas.ActualWidth / frequencySlider.Value / 4;
      // An amplitude of 120 reaches half the canvas height, and 100 reaches height / 2.4.
      double ampl = amplitudeSlider.Value * canvas.ActualHeight / 240;

      amplitudeYTest = vcenter - ampl;
      amplitudeYTestLow = vcenter + ampl;

      PointCollection seg = new PointCollection();
      // Each pass adds centre, peak, centre and trough points and moves 4 * period in total. The
      // Polyline joins each trough to the next pass's centre. Running 2 * period past the width
      // makes the wave reach the right edge.
      for (double xstep = 0; xstep < canvas.ActualWidth + 2 * period; xstep += period)
      {
        seg.Add(new Point(xstep, vcenter));
        xstep += period;
        seg.Add(new Point(xstep, vcenter - ampl));
        xstep += period;
        seg.Add(new Point(xstep, vcenter));
        xstep += period;
        seg.Add(new Point(xstep, vcenter + ampl));
      }

      Polyline line = new Polyline()
      {
        Stroke = this.IsEnabled ? Brushes.Red : Brushes.Gray,
        StrokeThickness = 2,
        SnapsToDevicePixels = true,
        StrokeMiterLimit = 0,
        Points = seg,
      };

      canvas.Children.Add(line);

      canvas.Children.Add(new Line() { X1 = 0, X2 = canvas.ActualWidth, Y1 = vcenter - ampl, Y2 = vcenter - ampl, Stroke = Brushes.Blue, StrokeThickness = 0.5, SnapsToDevicePixels = true });
      canvas.Children.Add(new Line() { X1 = 0, X2 = canvas.ActualWidth, Y1 = vcenter + ampl, Y2 = vcenter + ampl, Stroke = Brushes.Blue, StrokeThickness = 0.5, SnapsToDevicePixels = true });
      // Marks the end of the first cycle, below the centre line only. testMousePos only looks for
      // the period marker below the centre line.
      canvas.Children.Add(new Line() { X1 = 4 * period, X2 = 4 * period, Y1 = vcenter, Y2 = canvas.ActualHeight, Stroke = Brushes.Blue, StrokeThickness = 0.5, SnapsToDevicePixels = true });

      // Sits at the first trough. The +0.5 puts the 1 px arrow on pixel centres, because the arrow
      // does not snap to device pixels.
      double xpos = Math.Ceiling(3 * period) + 0.5;

      Polyline buildArrow(double scale)
      {
        // Above 85 the arrows run from the centre to the amplitude lines. Otherwise
        // BuildOuterArrow is used with the endpoints swapped. Math.Max(0.1, ampl) keeps the arrow
        // from having zero length at amplitude 0.
        PointCollection seg = amplitudeSlider.Value > 85 ?
          CanvasUtils.BuildArrow(xpos, vcenter, xpos, vcenter - scale * Math.Max(0.1, ampl)) :
          CanvasUtils.BuildOuterArrow(xpos, vcenter - scale * Math.Max(0.1, ampl), xpos, vcenter);
        return new Polyline()
        {
          Stroke = Brushes.Black,
          StrokeThickness = 1,
          SnapsToDevicePixels = false,
          StrokeMiterLimit = 0,
          Points = seg,
        };
      }

      // A scale of -1 mirrors the arrow onto the lower amplitude line.
      line = buildArrow(1);
      Polyline line2 = buildArrow(-1);

      var txt = buildText(amplitude.Text + "%");
      var sz = CanvasUtils.MeasureString(txt, null);
      // Places the percent label right of the arrow and 10 px above the upper line.
      txt.Margin = new Thickness(xpos + 5, vcenter - ampl - 10 - sz.Height, 0, 0);

      canvas.Children.Add(txt);
      canvas.Children.Add(line);
      canvas.Children.Add(line2);


      xpos = Math.Ceiling(4 * period) + 0.5;
      double ypos = canvas.ActualHeight - 10.5;

      periodXTest = xpos;

      // The escaped characters print literally, so 80 Hz gives "12.5 msec".
      string periodText = (1000 / frequencySlider.Value).ToString("0.## \\m\\s\\e\\c");

      TextBlock blk = buildText(periodText);
      sz = CanvasUtils.MeasureString(blk, null);

      PointCollection seg2;
      // If the first cycle is wider than 1.5 label widths, the label is centred over a double
      // arrow from 0 to the marker. Otherwise it goes to the right of the marker with an outer
      // arrow.
      if (xpos > sz.Width * 1.5)
      {
        blk.Margin = new Thickness((xpos - sz.Width) * 0.5, ypos - 10 - sz.Height, 0, 0);
        seg2 = CanvasUtils.BuildDoubleArrow(xpos, ypos, 0, ypos);
      }
      else
      {
        blk.Margin = new Thickness(xpos + 10, ypos - 10 - sz.Height, 0, 0);
        seg2 = CanvasUtils.BuildOuterArrow(xpos, ypos, 0, ypos);
      }
      canvas.Children.Add(blk);


      Polyline line1 = new Polyline()
      {
        Stroke = Brushes.Black,
        StrokeThickness = 1,
        SnapsToDevicePixels = false,
        StrokeMiterLimit = 0,
        Points = seg2,
      };

      canvas.Children.Add(line1);


    }
    private TextBlock buildText(string text)
    {
      return new TextBlock()
      {
        Text = text,
        FontSize = 12.5,
        Foreground = Brushes.Black,
      };
    }

    private void canvas_SizeChanged(object sender, SizeChangedEventArgs e)
    {
      build();
    }

    /// <summary>
    /// A drag starts on a move with the left button held over a hit zone, not on mouse-down. The
    /// mouse is captured so that moves outside the canvas still arrive. When the button is up, the
    /// capture and the drag end.
    /// </summary>
    private void canvas_MouseMove(object sender, MouseEventArgs e)
    {
      bool testDrag = e.LeftButton == MouseButtonState.Pressed;

      Point pp = e.GetPosition(canvas);

      if (!testDrag && Mouse.Captured == canvas)
      {
        Mouse.Capture(null);
      }


      if (mouseDrag)
      {
        if (!testDrag)
        {
          canvas.Cursor = Cursors.Arrow;
          mouseDrag = false;
        }
        else
        {
          if (dragPeriodMode)
          {
            canvas.Cursor = Cursors.SizeWE;
            // This is the inverse of build's marker position 8 * width / frequency, so at a width
            // of 400 a pointer at x = 32 gives 100 Hz. The floor of 5 px keeps the division
            // finite.
            double val = 8 * (canvas.ActualWidth / Math.Max(5, pp.X));
            frequencySlider.Value = Utils.Clamp(val, frequencySlider.Minimum, frequencySlider.Maximum);
            build();
          }
          else
          {
            canvas.Cursor = Cursors.SizeNS;
            // This is the inverse of the amplitude scale. With a centre at 100, a pointer at y =
            // 50 gives 60. On the lower line, y = 150 gives -60, which is negated to 60.
            double val = 120 * (periodYTest - pp.Y) / periodYTest;
            if (dragNegativeMaplitude) val = -val;
            amplitudeSlider.Value = Utils.Clamp(val, amplitudeSlider.Minimum, amplitudeSlider.Maximum);
          }
        }
      }
      else
      {
        if (this.testMousePos(pp.X, pp.Y))
        {
          canvas.Cursor = dragPeriodMode ? Cursors.SizeWE : Cursors.SizeNS;
          if (testDrag)
          {
            this.mouseDrag = true;
            Mouse.Capture(canvas);
          }
        }
        else
        {
          canvas.Cursor = Cursors.Arrow;
        }
      }
    }



    /// <summary>
    /// Sets the drag-mode flags as a side effect, which canvas_MouseMove reads. The period marker
    /// is checked first. Then the upper line wins over the lower one, so at amplitude 0, where both
    /// lines lie on the centre, dragging upward raises the amplitude.
    /// </summary>
    private bool testMousePos(double xPos, double yPos)
    {
      bool result = false;

      if (yPos > periodYTest)
      {
        result = Math.Abs(xPos - periodXTest) < 20;
        if (result)
        {
          dragPeriodMode = true;
        }
      }

      if (!result)
      {
        result = Math.Abs(yPos - amplitudeYTest) < 20;
        if (result)
        {
          dragPeriodMode = false;
          dragNegativeMaplitude = false;
        }
        else
        {
          result = Math.Abs(yPos - amplitudeYTestLow) < 20;
          if (result)
          {
            dragPeriodMode = false;
            dragNegativeMaplitude = true;
          }
        }
      }
      return result;
    }

  }
}
