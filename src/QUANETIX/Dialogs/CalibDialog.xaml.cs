/*
 * Input calibration window. On load it reads the device's calibration set (config page 0x80) and
 * shows its six two-point inputs as CalibPointControls and its LED levels read-only. While open it
 * keeps the device in calibration mode, sending CmdCalibMode about every 500 ms and passing the
 * live values to the matching points. The analog input serves the voltage, current and DAC
 * points, so only one of those is selected at a time; it chooses the input mode and, for a DAC
 * point, the DAC output. Freeze keeps a control's point, Write sends the whole set back.
 * Unloading cancels the loop, which then leaves calibration mode and closes the window.
 */
using CML;
using PRM9_mobile.Objects;
using QUANETIX.Controls;
using QUANETIX.Objects;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using UtilsLib;

namespace QUANETIX.Dialogs
{
    /// <summary>
    /// Interaction logic for CalibDialog.xaml
    /// </summary>
    public partial class CalibDialog : Window
    {
        private PRM9Protocol protocol;
        private CancellationTokenSource cancel = new CancellationTokenSource();
        /// <summary>
        /// Keeps the polling loop and the write from interleaving their commands.
        /// </summary>
        private SemaphoreSlim commLock = new SemaphoreSlim(1, 1);

        private PRM9Calib calib = new PRM9Calib();

        /// <summary>
        /// Two controls per input, in the field order of PRM9Calib; `points` holds the point each
        /// control showed on load or kept on its last Freeze, at the same index.
        /// </summary>
        private CalibPointControl[] controls;
        private PRM9CalibPoint[] points = new PRM9CalibPoint[12];
        private static readonly string[] inputKeys = { "calibAinV", "calibAinI", "calibI1", "calibI2", "calibVIn", "calibDAC" };

        /// <summary>
        /// The points measured through the analog input; one of them at most is selected.
        /// </summary>
        private CalibPointControl[] ainControls;

        public CalibDialog(PRM9Protocol protocol)
        {
            InitializeComponent();
            this.protocol = protocol;

            controls = new CalibPointControl[]
            {
                calibAinVPoint1, calibAinVPoint2, calibAinIPoint1, calibAinIPoint2,
                calibI1Point1, calibI1Point2, calibI2Point1, calibI2Point2,
                calibVInPoint1, calibVInPoint2, calibDACPoint1, calibDACPoint2,
            };
            ainControls = new CalibPointControl[]
            {
                calibAinVPoint1, calibAinVPoint2, calibAinIPoint1, calibAinIPoint2,
                calibDACPoint1, calibDACPoint2,
            };

            string[] inputNames = { "CalibInputVoltage", "CalibInputCurrent", "CalibInputCurrent", "CalibInputCurrent", "CalibInputVoltage", "CalibDacOutput" };

            for (int i = 0; i < controls.Length; i++)
            {
                controls[i].PointLabel = string.Format(App.ResString("CalibPoint_P0_P1"), App.ResString(inputKeys[i / 2]), i % 2 + 1);
                controls[i].InputName = App.ResString(inputNames[i / 2]);
                // The other inputs have their own measurement and can always be frozen.
                controls[i].ViewChecked = ainControls.Contains(controls[i]);
                controls[i].CheckedChanged += point_CheckedChanged;
                controls[i].WritePressed += point_WritePressed;
            }

            ledsGroup.Header = App.ResString("calibLeds");
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // run is started without being awaited; its own try/catch handles errors.
            run();
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            cancel.Cancel();
        }

        private async Task run()
        {
            var token = cancel.Token;

            try
            {
                var response = await protocol.CmdReadCfg(CmdCfg.PAGE_CALIB, token);

                // A failed read or a block that does not check out starts from an empty set.
                if (response?.Data == null || !calib.ReadBinary(new ByteBuffer(response.Data)))
                {
                    calib = new PRM9Calib();
                }

                showCalib();
                btnWrite.IsEnabled = true;

                while (!token.IsCancellationRequested)
                {
                    using (await UseSemaphore.WaitAsync(commLock, token))
                    {
                        CalibPointControl? selected = ainControls.FirstOrDefault(c => c.IsSelected);
                        bool ainCurrent = selected == calibAinIPoint1 || selected == calibAinIPoint2;
                        bool dac = selected == calibDACPoint1 || selected == calibDACPoint2;
                        double dacOut = dac ? Utils.ParseDef(selected!.inputEnter.Text, 0) : 0;

                        var reply = await protocol.CmdCalibMode(true, ainCurrent, dacOut, 0, 0, 0, 0, 0, token);

                        if (reply == null)
                        {
                            MsgBox.ShowError(this, App.ResString("CommunicationError"));
                            return;
                        }

                        // The analog input measures the current input, the DAC output, or else
                        // the voltage input.
                        if (ainCurrent)
                            setMeasure(calibAinIPoint1, calibAinIPoint2, reply.AinValue, reply.AinVdda);
                        else if (dac)
                            setMeasure(calibDACPoint1, calibDACPoint2, reply.AinValue, reply.AinVdda);
                        else
                            setMeasure(calibAinVPoint1, calibAinVPoint2, reply.AinValue, reply.AinVdda);
                        setMeasure(calibI1Point1, calibI1Point2, reply.I1Value, reply.I1Vdda);
                        setMeasure(calibI2Point1, calibI2Point2, reply.I2Value, reply.I2Vdda);
                        setMeasure(calibVInPoint1, calibVInPoint2, reply.VinValue, reply.VinVdda);
                    }

                    await Task.Delay(500, token);
                }
            }
            catch (OperationCanceledException)
            {
                // just close
            }
            catch (Exception ex)
            {
                AppLog.Write(ex);
                MsgBox.ShowError(this, ex.Message);
            }
            finally
            {
                // Sent without the token, which is usually cancelled by now.
                try
                {
                    await protocol.CmdCalibMode(false, false);
                }
                catch (Exception ex)
                {
                    AppLog.Write(ex);
                }

                try
                {
                    Close();
                }
                catch
                {
                }
            }
        }

        private void showCalib()
        {
            PRM9CalibInput[] inputs = { calib.calibAinV, calib.calibAinI, calib.calibI1, calib.calibI2, calib.calibVIn, calib.calibDAC };

            for (int i = 0; i < controls.Length; i++)
            {
                PRM9CalibInput input = inputs[i / 2];
                controls[i].SetCalibPoint(i % 2 == 0 ? input.point1 : input.point2, input.Valid);
                points[i] = controls[i].GetCalibPoint();
            }

            ledsPanel.Children.Clear();
            for (int i = 0; i < calib.calibLeds.led.Length; i++)
            {
                ledsPanel.Children.Add(new TextBlock()
                {
                    Text = App.ResString("led" + i) + ": " + (1000.0 * calib.calibLeds.led[i]).ToString("0"),
                    Margin = new Thickness(8),
                });
            }
        }

        private void setMeasure(CalibPointControl point1, CalibPointControl point2, double value, double vdda)
        {
            point1.SetCalibMeasure(value, vdda);
            point2.SetCalibMeasure(value, vdda);
        }

        /// <summary>
        /// A checked point clears the others on the analog input; the user cannot uncheck a point.
        /// </summary>
        private void point_CheckedChanged(object? sender, EventArgs e)
        {
            if (sender is CalibPointControl selected && selected.IsSelected)
            {
                foreach (var control in ainControls)
                {
                    if (control != selected)
                        control.IsSelected = false;
                }
            }
        }

        private void point_WritePressed(object? sender, EventArgs e)
        {
            if (sender is CalibPointControl control)
            {
                points[Array.IndexOf(controls, control)] = control.GetCalibPoint();
            }
        }

        private async void btnWrite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                CmdCfgWriteResp? response;

                using (await UseSemaphore.WaitAsync(commLock, cancel.Token))
                {
                    // An input with a point that is not fully set is written as not valid.
                    calib.calibAinV = new PRM9CalibInput(points[0], points[1]);
                    calib.calibAinI = new PRM9CalibInput(points[2], points[3]);
                    calib.calibI1 = new PRM9CalibInput(points[4], points[5]);
                    calib.calibI2 = new PRM9CalibInput(points[6], points[7]);
                    calib.calibVIn = new PRM9CalibInput(points[8], points[9]);
                    calib.calibDAC = new PRM9CalibInput(points[10], points[11]);

                    ByteBuffer buffer = new ByteBuffer(512);
                    calib.WriteBinary(buffer);

                    response = await protocol.CmdWriteCfg(new CmdCfg(protocol.AuthToken, CmdCfg.PAGE_CALIB, buffer.ToArray()), cancel.Token);
                }

                // Shown after the lock is released, so the live values keep coming meanwhile.
                if (response?.Result == 0)
                    MsgBox.Show(this, App.ResString("CalibrationStored"));
                else
                    MsgBox.ShowError(this, App.ResString(response == null ? "CommunicationError" : "CalibrationNotStored"));
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                AppLog.Write(ex);
                MsgBox.ShowError(this, ex.Message);
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
