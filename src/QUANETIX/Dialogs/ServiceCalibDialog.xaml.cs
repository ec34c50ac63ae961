/*
 * Runs a step-by-step service wizard against a connected valve over `protocol`. The constructor
 * collects the step grids and shows only the first. `Window_Loaded` starts `commRun`, which loads
 * two JSON configs, reads the device's calibration record and configuration, then polls IO reports
 * until `cancel` fires. Next and Back call the methods named by each step's Tag plus "Start" or
 * "Stop", which drive the generator for calibration and flow tuning. `ActualConfig` is the working
 * copy that those steps edit and write, and `originalConfig` is written back when the work is
 * dropped. Every device exchange that must not interleave with another takes `commLock`.
 */
namespace QUANETIX.Dialogs;

using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using CML;
using PRM9_mobile.Objects;
using QUANETIX.Controls;
using QUANETIX.Objects;
using UtilsLib;
using Window = System.Windows.Window;
using System.Collections.Specialized;

/// <summary>
/// Interaction logic for ServiceCalibDialog.xaml
/// </summary>
public partial class ServiceCalibDialog : Window
  {
  /// <summary>
  /// Accessors for the IO report values shown in `inputsGrid`. `initGrid` fills this and `labels`
  /// in the same order, and `IoNotification_OnIoReport` relies on entry i here pairing with
  /// `labels[i]`.
  /// </summary>
  private OrderedDictionary accList = new OrderedDictionary();
  private List<TextBlock> labels = new List<TextBlock>();

    /// <summary>
    /// Averages of 100 IO reports taken by `sensorMeasure`: sensor position and both coil currents.
    /// </summary>
    class MeasureResult
      {
      public double position, currentA, currentB;
      }

    /// <summary>
    /// Flags of the previous IO report, null before the first. The state list is rebuilt only when a
    /// report's flags differ from these.
    /// </summary>
    private CmdIoReportResp.FlagsEnum? lastFlags;
    /// <summary>
    /// Calibration record read from config id 0x81, or a fresh one when that read fails. The coil
    /// radio buttons and a successful sensor calibration keep its SingleCoil and InvPolSen current.
    /// </summary>
    private PRM9ServiceCalib originalCalibration = new PRM9ServiceCalib();
    private PRM9Protocol protocol;
    /// <summary>
    /// One token source for the whole dialog. Once it is cancelled, the polling loop in `commRun`
    /// ends, and its finally stops the generator and closes the window.
    /// </summary>
    private CancellationTokenSource cancel = new CancellationTokenSource();
    /// <summary>
    /// Device info from `CmdInfoCommand`. Its SerialNumber goes into saved JSON files.
    /// </summary>
    private CmdInfo currentInfo;
    /// <summary>
    /// Flow set points as fractions, where the percent in a text box is divided by 100. The
    /// negative-side values are stored as positive magnitudes.
    /// </summary>
    private double FlowM0, FlowP0, FlowM100, FlowP100;
    /// <summary>
    /// Allows one holder at a time. It keeps the polling loop, sensor calibration, generator
    /// updates and calibration writes from interleaving their commands.
    /// </summary>
    private SemaphoreSlim commLock = new SemaphoreSlim(1, 1);
    private bool lockChange;
    private bool closeCancel;
    private bool closeOk;
    /// <summary>
    /// Parses a product code after `pcode_TextChanged` removes spaces and uppercases it. Group 1 is
    /// a non-digit plus word characters, then a hyphen and two digits (group 2). Group 3 is word
    /// characters up to a slash, followed by digits (group 4), a hyphen and digits (group 5). Group
    /// 6 is a sensor code, with the longer "-CA" form tried first, and group 7 is an optional A or
    /// B.
    /// </summary>
    private Regex codeDecodeRegex = new Regex(@"(\D\w+)-(\d\d)(\w+)/(\d+)-(\d+)(E0\dS0\d-CA|E0\dS0\d|E01|E03)([AB])?",
                                              RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Step grids in index order, filled in the constructor from the names step0 to step9. Its
    /// Count bounds Next and Back.
    /// </summary>
    private List<FrameworkElement> steps = new List<FrameworkElement>();
    private int selectedStep;
    /// <summary>
    /// Hold the regex groups of the last product code that matched.
    /// </summary>
    private string pcode_type = "", pcode_dimmension = "", pcode_config = "", pcode_flow = "";
    private string pcode_voltage = "", pcode_sensor = "", pcode_moutingSide = "";
    /// <summary>
    /// Device configuration read at start-up. It stays null until `commRun` reads it successfully.
    /// It seeds the position calibration of `ActualConfig`, and it is written back when a sensor
    /// calibration fails or the user drops the changes.
    /// </summary>
    private PRM9Config? originalConfig;
    /// <summary>
    /// Working configuration. It is rebuilt from `DefaultConfig` and then changed by sensor
    /// calibration, coil current boxes and flow boxes.
    /// </summary>
    public PRM9Config ActualConfig = new PRM9Config();
    /// <summary>
    /// Set from the outcome of the last store done by `btnUseConfig_Click`.
    /// </summary>
    public bool Result;
    /// <summary>
    /// Loaded from lvdt_config.json. Supplies the PID gains and dither settings used while
    /// `calibrateSensor` drives the coils.
    /// </summary>
    public PRM9Config LvdtConfig = new PRM9Config();
    /// <summary>
    /// Loaded from default_config.json, or from the file chosen in step 0. `updateActualConfig`
    /// uses it as the base of `ActualConfig`.
    /// </summary>
    public PRM9Config DefaultConfig = new PRM9Config();
    /// <summary>
    /// True once the calibration has been stored. Leaving several steps resets it, so that a later
    /// close asks again whether to keep the changes.
    /// </summary>
    public bool configWritten;
    /// <summary>
    /// Set while `calcFlowFromActualConfig` fills the four flow boxes. Their TextChanged handlers
    /// then skip `updateFlow`, which would otherwise read half-updated boxes back into
    /// `ActualConfig`.
    /// </summary>
    private bool lockFlow;
    /// <summary>
    /// Re-entrancy guard. A second Next or Back click during an async step change is ignored.
    /// </summary>
    private bool stepChangeLock;
    private DoubleAnimation? nextAnim;
    /// <summary>
    /// Flow box whose value is sent to the generator while its step is shown. It is null on other
    /// steps, and then `setFlowFromText` sends nothing.
    /// </summary>
    private TextBox? flowControl;
    private bool btnUseConfig_Lock;

    /// <summary>
    /// `initGrid` runs first so the value monitor exists before any IO report arrives. The +/-
    /// buttons step by 0.1 and clamp their box: -100 to 100 for the ±100 % boxes, -100 to 0 for the
    /// negative deadband and 0 to 100 for the positive deadband.
    /// </summary>
    public ServiceCalibDialog(PRM9Protocol protocol)
      {
      InitializeComponent();
      initGrid();

      DataContext = this;

      this.protocol = protocol;

      plusMinusButton(flowM100Output, flowM100Minus, -0.1, -100, +100);
      plusMinusButton(flowM100Output, flowM100Plus, +0.1, -100, +100);
      plusMinusButton(flowP100Output, flowP100Minus, -0.1, -100, +100);
      plusMinusButton(flowP100Output, flowP100Plus, +0.1, -100, +100);
      plusMinusButton(flowM0Output, flowM0Minus, -0.1, -100, +0);
      plusMinusButton(flowM0Output, flowM0Plus, +0.1, -100, +0);
      plusMinusButton(flowP0Output, flowP0Minus, -0.1, +0, +100);
      plusMinusButton(flowP0Output, flowP0Plus, +0.1, +0, +100);

      try
        {
        Dispatcher.ShutdownStarted += Dispatcher_ShutdownStarted;
        Closed += (s, e) => Dispatcher.ShutdownStarted -= Dispatcher_ShutdownStarted;
        Closing += ServiceCalibDialog_Closing;

        // Looks up step0 to step9 by name and adds only those found, so `steps.Count` equals the
        // number of step grids. Every step but the first starts collapsed.
        for( int i = 0; i < 10; i++ )
          {
          if( FindName("step" + i) is FrameworkElement step )
            {
            step.Visibility = (i == 0) ? Visibility.Visible : Visibility.Collapsed;
            steps.Add(step);
            }
          }
        }
      catch( Exception e )
        {
        AppLog.Write(e);
        }
      }

    /// <summary>
    /// Shows the error, cancels all device work and closes the window. It then throws, so the
    /// caller's remaining steps never run. Callers inside `commRun`, `calibrateSensor` and
    /// `flowControlRun` end in their own catch blocks.
    /// </summary>
    void commError()
      {
      MsgBox.ShowError(Owner, App.ResString("CommunicationError"));
      cancel.Cancel();
      Close();
      throw new Exception(App.ResString("CommunicationError"));
      }

    /// <summary>
    /// Returns the trimmed value, or the value stored under `name` in SecureStorage when the
    /// trimmed text is empty.
    /// </summary>
    string loadTextProperty(string value, string name)
      {
      value = value.Trim();

      if( value.Length == 0 )
        {
        value = SecureStorage.Get(name, "");
        }

      return value;
      }

    /// <summary>
    /// Stores the value with every space removed and uppercased, so " ab 12" is stored as "AB12".
    /// </summary>
    void storeTextProperty(string name, string value)
      {
      SecureStorage.Set(name, value.Replace(" ", "").ToUpper());
      }

    /// <summary>
    /// Reads both JSON files from the folder of the executing assembly. Both fields are assigned
    /// only after both files parse, so a failure in either leaves `LvdtConfig` and `DefaultConfig`
    /// unchanged. Any exception is logged and shown, and the method returns false.
    /// </summary>
    [RequiresAssemblyFiles("Calls System.Reflection.Assembly.Location")]
    async Task<bool> loadConfig()
      {
      bool result = false;

      try
        {
        var exepath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location ?? "") ?? "";
        var text = await File.ReadAllTextAsync(Path.Combine(exepath, "default_config.json"));
        var defCfg = PRM9Config.FromJson(JsonLParser.JsonParser.ParseCompatible(text, false)!);

        text = await File.ReadAllTextAsync(Path.Combine(exepath, "lvdt_config.json"));
        var lvdtCfg = PRM9Config.FromJson(JsonLParser.JsonParser.ParseCompatible(text, false)!);

        LvdtConfig = lvdtCfg;
        DefaultConfig = defCfg;
        result = true;
        }
      catch( Exception e )
        {
        AppLog.Write(e);
        MsgBox.ShowError(Owner, e.Message);
        }

      return result;
      }

    /// <summary>
    /// Main device task, started on load and left running for the dialog's lifetime.
    /// </summary>
    [RequiresAssemblyFiles("Calls QUANETIX.Dialogs.ServiceCalibDialog.loadConfig()")]
    async Task commRun()
      {
      bool calibOk = false;
      int loopCnt = 1;
      try
        {
        // Without both config files the token is cancelled and the method returns. The finally
        // below still sends the stop commands and closes the window.
        if( !await loadConfig() )
          {
          cancel.Cancel();
          return;
          }

        PRM9ServiceCalib calib;

        // Reads the calibration record, using the same id 0x81 that `writeCalib` uses to store
        // `PRM9ServiceCalib`.
        var response = await protocol.CmdReadCfg(CmdCfg.PAGE_SERVICE_CALIB, cancel.Token);

        if( response?.Data != null )
          {
          calib = new PRM9ServiceCalib();

          // A record that fails to parse is replaced by an empty one. The text boxes stay blank
          // and `originalCalibration` keeps its default.
          if( !calib.ReadBinary(new ByteBuffer(response.Data)) )
            {
            calib = new PRM9ServiceCalib();
            }
          else
            {
            pcode.Text = calib.PCode;
            sap.Text = calib.Sap;
            snv.Text = calib.Snv;
            batch.Text = calib.Batch;

            // Checking a radio fires `twoCoils_Checked`, which writes to the previous
            // `originalCalibration` object. The assignment below then replaces that object with
            // `calib`, whose SingleCoil already matches.
            if( calib.SingleCoil )
              {
              singleCoil.IsChecked = true;
              }
            else
              {
              twoCoils.IsChecked = true;
              }

            originalCalibration = calib;
            }

          // Reads the main configuration, the same id 0 that `writeConfig` writes.
          response = await protocol.CmdReadCfg(CmdCfg.PAGE_CONFIG, cancel.Token);

          calibOk = response?.Data != null;

          if( calibOk )
            {
            PRM9Config? config = new PRM9Config();
            calibOk = config.readConfig(new ByteBuffer(response.Data)) == PRM9Config.ReadConfigResult.OK;

            // The non-short-circuit `&` sends the info command even when the config failed to
            // parse. Success needs both the parse and the info reply.
            calibOk = calibOk & (currentInfo = await protocol.CmdInfoCommand(new CmdInfo(), cancel.Token)) != null;

            if( calibOk )
              {
              originalConfig = config;

              // Rebuilds `ActualConfig` from the defaults with the device's position offset and
              // gains. It then copies polarity, coil arrangement and Sensor_GDT from the device,
              // so the existing sensor setup carries over into the working copy.
              updateActualConfig();

              ActualConfig.InvPolSen       = originalConfig.InvPolSen;
              ActualConfig.SingleCoilConfig = originalConfig.SingleCoilConfig;
              ActualConfig.Sensor_GDT       = originalConfig.Sensor_GDT.Clone();
              }
            }

          // On a failed read this shows whatever `ActualConfig` already holds.
          setTextInfo(ActualConfig);

          if( calibOk )
            {
            // Leaves the drive idle before the wizard starts.
            calibOk = await stopGenerator();
            }
          }

        // Any failure so far, including a missing first response, ends the dialog through
        // `commError`.
        if( !calibOk )
          {
          commError();
          }

        // Reached only after initialisation succeeded, because `commError` throws. Next stays
        // disabled until then.
        btnNext.IsEnabled = true;

        // Polls IO every 500 ms to refresh the monitor. The loop holds `commLock` for each poll,
        // so it pauses while calibration or flow commands run. A missing report ends the dialog
        // through `commError`.
        while( !cancel.IsCancellationRequested )
          {
          AppLog.Write($"Calibration loop {++loopCnt}");

          using( await UseSemaphore.WaitAsync(commLock, cancel.Token) )
            {
            var io = await protocol.CmdIoReportCommand(0, cancel.Token);

            if( io != null )
              {
              IoNotification_OnIoReport(io);
              }
            else
              {
              commError();
              }
            }

          // Cancellation makes this delay throw OperationCanceledException, which returns quietly
          // through the finally.
          await Task.Delay(500, cancel.Token);
          }

        return;
        }
      catch( OperationCanceledException ) { return; }
      catch( Exception e )
        {
        AppLog.Write(e);
        MsgBox.ShowError(Owner, e.Message);
        }
      finally
        {
        // Always leaves calibration mode and sends the same generator command as `stopGenerator`.
        // These calls are made without `cancel.Token`, because that token is usually cancelled by
        // this point.
        try
          {
          await protocol.CmdCalibMode(false, false);
          await protocol.CmdGenerator(210, 0, 0, 0, 0, 0);
          }
        catch( Exception e )
          {
          AppLog.Write(e);
          MsgBox.ShowError(Owner, e.Message);
          }

        Close();
        }
      }

    /// <summary>
    /// Replaces `ActualConfig` with a copy of `DefaultConfig` marked RamOnlyConfig, keeping only
    /// the device's position offset and gains. `originalConfig` must already be set. The flow
    /// boxes, coil current boxes and sensor labels are then refreshed from the new copy.
    /// </summary>
    void updateActualConfig()
      {
      ActualConfig = DefaultConfig.clone();
      ActualConfig.RamOnlyConfig = true;
      ActualConfig.PositionOffset = originalConfig.PositionOffset;
      ActualConfig.PositionPositiveGain = originalConfig.PositionPositiveGain;
      ActualConfig.PositionNegativeGain = originalConfig.PositionNegativeGain;

      calcFlowFromActualConfig();

      coilACurrent.Text = ActualConfig.CoilA_Dithering.MaxCurrent.ToString("G4");
      coilBCurrent.Text = ActualConfig.CoilB_Dithering.MaxCurrent.ToString("G4");

      setTextInfo(ActualConfig);
      }

    /// <summary>
    /// Turns Service_GDT into the four flow boxes. For example, deadbands 5 (positive) and 3
    /// (negative) give FlowP0 0.05 and FlowM0 0.03, shown as "5" and "-3". With gains 0.9 and 1.1,
    /// FlowP100 = 0.95 and FlowM100 = 1.13, shown as "95" and "-113". When a service flag is off,
    /// its deadbands count as 0 or its gains as 1.
    /// </summary>
    void calcFlowFromActualConfig()
      {
      try
        {
        lockFlow = true;

        if( ActualConfig.useOffsetService )
          {
          FlowM0 = 0.01 * ActualConfig.Service_GDT.NegativeDeadband;
          FlowP0 = 0.01 * ActualConfig.Service_GDT.PositiveDeadband;
          }
        else
          {
          FlowM0 = 0;
          FlowP0 = 0;
          }

        double posGain = 1.0, negGain = 1.0;

        if( ActualConfig.useGainService )
          {
          posGain = ActualConfig.Service_GDT.PositiveGain;
          negGain = ActualConfig.Service_GDT.NegativeGain;
          }

        FlowM100 = FlowM0 + negGain;
        FlowP100 = FlowP0 + posGain;

        flowM100Output.Text = (-100.0 * FlowM100).ToString("G3");
        flowP100Output.Text = ( 100.0 * FlowP100).ToString("G3");
        flowM0Output.Text    = (-100.0 * FlowM0  ).ToString("G3");
        flowP0Output.Text    = (100.0  * FlowP0  ).ToString("G3");
        }
      finally
        {
        lockFlow = false;
        }
      }

    /// <summary>
    /// The null checks cover TextChanged events raised while InitializeComponent is still assigning
    /// the named boxes.
    /// </summary>
    void updateFlow()
      {
      if( flowP100Output == null || flowM100Output == null ||
          flowM0Output == null || flowP0Output == null || lockFlow ) return;

      // Inverts the box display and reads unparsable text as 0. Boxes 95, 5, -113 and -3 give
      // FlowP100 0.95, FlowP0 0.05, FlowM100 1.13 and FlowM0 0.03.
      FlowM100 = -0.01 * Utils.ParseDef(flowM100Output.Text, 0);
      FlowP100 =  0.01 * Utils.ParseDef(flowP100Output.Text, 0);
      FlowM0   = -0.01 * Utils.ParseDef(flowM0Output.Text, 0);
      FlowP0   =  0.01 * Utils.ParseDef(flowP0Output.Text, 0);

      // Gain is the span from the deadband to the ±100 % point: 0.95 - 0.05 = 0.9 and 1.13 - 0.03
      // = 1.1.
      ActualConfig.Service_GDT.PositiveGain = FlowP100 - FlowP0;
      ActualConfig.Service_GDT.NegativeGain = FlowM100 - FlowM0;

      // Gain service is enabled only when either gain differs from 1 by at least 0.01.
      ActualConfig.useGainService = Math.Abs(ActualConfig.Service_GDT.PositiveGain - 1) >= 0.01 ||
                                    Math.Abs(ActualConfig.Service_GDT.NegativeGain - 1) >= 0.01;

      // Deadbands are stored in percent, 100 × 0.05 = 5. Offset service is enabled only when
      // either deadband is at least 0.01 in magnitude.
      ActualConfig.Service_GDT.PositiveDeadband = 100 * FlowP0;
      ActualConfig.Service_GDT.NegativeDeadband = 100 * FlowM0;

      ActualConfig.useOffsetService = Math.Abs(ActualConfig.Service_GDT.PositiveDeadband) >= 0.01 ||
                                      Math.Abs(ActualConfig.Service_GDT.NegativeDeadband) >= 0.01;
      }

    void setTextInfo(PRM9Config config)
      {
      positiveGainText.Content = config.PositionPositiveGain.ToString("0.00");
      negativeGainText.Content = config.PositionNegativeGain.ToString("0.00");
      offsetText.Content = config.PositionOffset.ToString("0.0") + "%";
      polarityText.Content = config.InvPolSen ? App.ResString("POLARITY_NEGATIVE") : App.ResString("POLARITY_POSITIVE");
      }

    /// <summary>
    /// Returns true when closing may go ahead with the device in a settled state. That is the case
    /// when the calibration was already stored, or when the user confirms dropping it and
    /// `originalConfig` has been written back. With the token already cancelled it returns false
    /// without asking.
    /// </summary>
    async Task<bool> queryCancel()
      {
      bool result = false;

      if( configWritten )
        {
        result = true;
        }
      else if( !cancel.IsCancellationRequested &&
               MsgBox.ShowQuestion(Owner, App.ResString("CalibrationForgetItQuestion")) ==
               MsgBox.MsgBoxResult.Yes )
        {
        await writeCalib(true);
        result = true;
        }

      return result;
      }

    /// <summary>
    /// While a calibration runs, `btnOk` is disabled and the close is refused. Otherwise the close
    /// is refused before the question, so declining keeps the window open. After the user
    /// confirms, the token is cancelled instead. `commRun` then stops the generator and calls Close
    /// again, and that second close is neither prompted nor refused because the token is cancelled.
    /// </summary>
    private async void ServiceCalibDialog_Closing(object? sender, CancelEventArgs e)
      {
      if( !configWritten )
        {
        if( !btnOk.IsEnabled )
          {
          e.Cancel = true;
          }
        else if( !cancel.IsCancellationRequested )
          {
          e.Cancel = true;
          if( await queryCancel() )
            {
            cancel.Cancel();
            }
          }
        }
      else
        {
        cancel.Cancel();
        }
      }

    /// <summary>
    /// Cancels device work when the application shuts down, so the loops end.
    /// </summary>
    void Dispatcher_ShutdownStarted(object? sender, EventArgs e)
      {
      cancel.Cancel();
      }


    /// <summary>
    /// Starts `commRun` without awaiting it. It keeps running on the UI context and handles its own
    /// exceptions.
    /// </summary>
    [RequiresAssemblyFiles("Calls QUANETIX.Dialogs.ServiceCalibDialog.commRun()")]
    private void Window_Loaded(object sender, RoutedEventArgs e)
      {
      commRun();
      }

    /// <summary>
    /// Cancelling the token before Close means the Closing handler does not ask a second time.
    /// </summary>
    private async void btnOk_Click(object sender, RoutedEventArgs e)
      {
      if( await queryCancel() )
        {
        cancel.Cancel();
        Close();
        }
      }

    /// <summary>
    /// Writes `originalConfig` back unconditionally, then closes.
    /// </summary>
    private async void btnCancel_Click(object sender, RoutedEventArgs e)
      {
      await writeCalib(true);
      cancel.Cancel();
      Close();
      }

    /// <summary>
    /// Builds the calibration record from the product data boxes and the coil radio. Polarity comes
    /// from `ActualConfig`.
    /// </summary>
    PRM9ServiceCalib getCalib()
      {
      return new PRM9ServiceCalib()
        {
        PCode = pcode.Text,
        Sap = sap.Text,
        Snv = snv.Text,
        Batch = batch.Text,
        SingleCoil = singleCoil.IsChecked.GetValueOrDefault(),
        InvPolSen = ActualConfig.InvPolSen
        };
      }

    void disableButtons()
      {
      btnNext.IsEnabled = false;
      btnPrev.IsEnabled = false;
      btnCalib.IsEnabled = false;
      btnCancel.IsEnabled = false;
      btnOk.IsEnabled = false;
      }

    /// <summary>
    /// Navigation buttons follow the current step. On step 0 Back is disabled, and on the last
    /// index Next is disabled.
    /// </summary>
    void enableButtons()
      {
      btnPrev.IsEnabled = selectedStep > 0;
      btnNext.IsEnabled = selectedStep < steps.Count - 1;
      btnCalib.IsEnabled = true;
      btnCancel.IsEnabled = true;
      btnOk.IsEnabled = true;
      }

    /// <summary>
    /// Stops the current step, starts the previous one, then animates. If start or stop throws, the
    /// exception is logged and `selectedStep` is left unchanged.
    /// </summary>
    private async void btnPrev_Click(object sender, RoutedEventArgs e)
      {
      if( !stepChangeLock )
        {
        try
          {
          stepChangeLock = true;
          if( selectedStep > 0 )
            {
            await doStopStep(selectedStep);
            await doStartStep(selectedStep - 1);
            // Arguments are evaluated left to right. From step 3, this fades `steps[3]` out and
            // `steps[2]` in, and leaves `selectedStep` at 2.
            await animateStep(steps[selectedStep--], steps[selectedStep]);
            }
          enableButtons();
          }
        catch( Exception ex )
          {
          AppLog.Write(ex);
          }
        finally
          {
          stepChangeLock = false;
          }
        }
      }

    private async void btnNext_Click(object sender, RoutedEventArgs e)
      {
      if( !stepChangeLock )
        {
        try
          {
          stepChangeLock = true;

          if( selectedStep < steps.Count - 1 )
            {
            await doStopStep(selectedStep);
            await doStartStep(selectedStep + 1);
            // From step 3, this fades `steps[3]` out and `steps[4]` in, and leaves `selectedStep`
            // at 4.
            await animateStep(steps[selectedStep++], steps[selectedStep]);
            }
          enableButtons();
          }
        catch( Exception ex )
          {
          AppLog.Write(ex);
          }
        finally
          {
          stepChangeLock = false;
          }
        }
      }

    /// <summary>
    /// Both fades last 0.25 s. The incoming step becomes visible immediately, and the outgoing one
    /// is collapsed after the same 250 ms, so the two overlap only while fading.
    /// </summary>
    async Task animateStep(UIElement step, UIElement nextStep)
      {
      DoubleAnimation oldAnim = new DoubleAnimation(step.Opacity, 0, new Duration(TimeSpan.FromSeconds(0.25)));
      nextAnim = new DoubleAnimation(0, 1, new Duration(TimeSpan.FromSeconds(0.25)));

      step.BeginAnimation(OpacityProperty, oldAnim);
      nextStep.BeginAnimation(OpacityProperty, nextAnim);
      nextStep.Visibility = Visibility.Visible;

      await Task.Delay(250);

      step.Visibility = Visibility.Collapsed;
      nextAnim = null;
      }

    /// <summary>
    /// On a match, stores the groups. The coil radio is set only when the configuration group
    /// starts with "3" (two coils) or "2" (single coil). Text that does not match leaves every
    /// field and the radio unchanged.
    /// </summary>
    void pcode_TextChanged(object sender, TextChangedEventArgs e)
      {
      Match m = codeDecodeRegex.Match(pcode.Text.Replace(" ", "").ToUpper());

      if( m.Success )
        {
        pcode_type = m.Groups[1].Value;
        pcode_dimmension = m.Groups[2].Value;
        pcode_config = m.Groups[3].Value;
        pcode_flow = m.Groups[4].Value;
        pcode_voltage = m.Groups[5].Value;
        pcode_sensor = m.Groups[6].Value;
        pcode_moutingSide = m.Groups[7].Value;

        if( pcode_config.StartsWith("3") )
          {
          twoCoils.IsChecked = true;
          }
        else if( pcode_config.StartsWith("2") )
          {
          singleCoil.IsChecked = true;
          }
        }
      }

    /// <summary>
    /// Calls the parameterless non-public method named Tag plus suffix. For example, step2's Tag
    /// "lvdt" gives `lvdtStart` or `lvdtStop`. Returned tasks are awaited and void methods run
    /// inline. A step without a Tag, or without a matching method, does nothing.
    /// </summary>
    async Task callTag(object? tag, string suffix)
      {
      if( tag != null )
        {
        var me = GetType();
        var mi = me.GetMethod(tag + suffix, BindingFlags.Instance | BindingFlags.NonPublic);

        if( mi != null )
          {
          if( mi.Invoke(this, null) is Task task )
            {
            await task;
            }
          }
        }

      }

    async Task doStartStep(int index)
      {
      await callTag(steps[index].Tag, "Start");
      }

    async Task doStopStep(int index)
      {
      await callTag(steps[index].Tag, "Stop");
      }

    /// <summary>
    /// Shared by both radios. Keeps `originalCalibration.SingleCoil` in step with the single-coil
    /// choice.
    /// </summary>
    void twoCoils_Checked(object sender, RoutedEventArgs e)
      {
      originalCalibration.SingleCoil = singleCoil.IsChecked.GetValueOrDefault();
      }

    /// <summary>
    /// Serialises the config and writes it to id 0 with the session's auth token. A Result of 0 is
    /// success, and a missing reply counts as failure. The token defaults to `cancel.Token`.
    /// `writeCalib` passes its own, so its writes are not aborted by cancellation.
    /// </summary>
    async Task<bool> writeConfig(PRM9Config config, CancellationToken? token = null)
      {
      ByteBuffer buffer = new ByteBuffer(512);
      config.writeConfig(buffer, -1);
      return (await protocol.CmdWriteCfg(new CmdCfg(protocol.AuthToken, CmdCfg.PAGE_CONFIG, buffer.ToArray()),
                                        token ?? cancel.Token))?.Result == 0;
      }

    /// <summary>
    /// The amplitude is signed. Flow code scales percent by 163.84, so 100 % sends 16 384 and -100
    /// % sends -16 384. Returns false on a missing reply.
    /// </summary>
    async Task<bool> setGenerator(int amplitude)
      {
      return await protocol.CmdGenerator(209, amplitude, 0, 0, 0, 1, cancel.Token) != null;
      }

    async Task<bool> stopGenerator()
      {
      return await protocol.CmdGenerator(210, 0, 0, 0, 0, 0, cancel.Token) != null;
      }

    /// <summary>
    /// Takes 100 IO reports and weights each by 1/100, so each field ends as the mean. The caller
    /// holds `commLock`, which pauses the polling loop. The 50th report (i == 50) also refreshes
    /// the monitor. Any missing report makes the whole measurement null.
    /// </summary>
    async Task<MeasureResult?> sensorMeasure()
      {
      MeasureResult result = new MeasureResult();
        {
        const int numSamples = 100;
        const double invNumSamples = 1.0 / numSamples;

        for( int i = 0 ; i < numSamples ; i++ )
          {
          var io = await protocol.CmdIoReportCommand(0xffff, cancel.Token);

          if( io != null )
            {
            if( i == numSamples / 2 )
              {
              IoNotification_OnIoReport(io);
              }
            }
          else
            {
            return null;
            }

          result.position += invNumSamples * io.AinSen;
          result.currentA += invNumSamples * io.CurrA;
          result.currentB += invNumSamples * io.CurrB;
          }
        }

      return result;
      }

    /// <summary>
    /// Holds `commLock` for the whole run, so the polling loop waits. The coils are driven to rest,
    /// to the positive end and to the negative end. From the mean sensor readings it derives
    /// offset, gains, polarity and coil arrangement. It returns true only after the new
    /// `ActualConfig` has been written.
    /// </summary>
    async Task<bool> calibrateSensor()
      {
      using( await UseSemaphore.WaitAsync(commLock, cancel.Token) )
        {
        bool result = false;
        // Any failure not handled below counts as a communication failure and ends the dialog. The
        // cases the user is told about directly (no sensor movement, rest position out of range,
        // coil change declined) clear this flag first.
        bool commError = true;
        positionProgressBar.Value = 0;
        positionProgressBar.Visibility = Visibility.Visible;

        try
          {
          // The test settings go into a clone, so `ActualConfig` changes only on success.
          PRM9Config config = ActualConfig.clone();

          // Dither is off and the maximum current comes from the text boxes, keeping the existing
          // value when a box is unparsable. Both PID loops are off, the LVDT PID gains are used,
          // and polarity and coil arrangement are cleared, so all measurements share one fixed
          // setup.
          config.CoilA_Dithering.Amplitude = 0;
          config.CoilA_Dithering.MaxCurrent = Utils.ParseDef(coilACurrent.Text, config.CoilA_Dithering.MaxCurrent);
          config.CoilB_Dithering.Amplitude = 0;
          config.CoilB_Dithering.MaxCurrent = Utils.ParseDef(coilBCurrent.Text, config.CoilB_Dithering.MaxCurrent);

          config.usePidCurrent = false;
          config.usePidPosition = false;

          config.CoilA_PID.Kd = LvdtConfig.CoilA_PID.Kd;
          config.CoilA_PID.Ki = LvdtConfig.CoilA_PID.Ki;
          config.CoilA_PID.Kp = LvdtConfig.CoilA_PID.Kp;
          config.CoilB_PID.Kd = LvdtConfig.CoilB_PID.Kd;
          config.CoilB_PID.Ki = LvdtConfig.CoilB_PID.Ki;
          config.CoilB_PID.Kp = LvdtConfig.CoilB_PID.Kp;

          config.InvPolSen = false;
          config.SingleCoilConfig = false;

          positionProgressBar.Value = 10;

          // Phase one: zero drive, 1 s settle, then measure the rest position.
          if( await writeConfig(config) )
            {
            if( await setGenerator(0) )
              {
              await Task.Delay(1_000, cancel.Token);

              positionProgressBar.Value = 20;

              MeasureResult? zero = await sensorMeasure();

              if( zero != null )
                {
                positionProgressBar.Value = 30;
                // Current PID on and LVDT dither on both coils, with maximum currents raised by a
                // factor of 1.2.
                config.usePidCurrent = true;

                config.CoilA_Dithering.Amplitude = LvdtConfig.CoilA_Dithering.Amplitude;
                config.CoilA_Dithering.Frequency = LvdtConfig.CoilA_Dithering.Frequency;
                config.CoilB_Dithering.Amplitude = LvdtConfig.CoilB_Dithering.Amplitude;
                config.CoilB_Dithering.Frequency = LvdtConfig.CoilB_Dithering.Frequency;

                config.CoilA_Dithering.MaxCurrent *= 1.2;
                config.CoilB_Dithering.MaxCurrent *= 1.2;

                if( await writeConfig(config) )
                  {
                  // Four cycles of +16 384 for 200 ms, 0 for 100 ms and -16 384 for 200 ms, with
                  // progress +1 per cycle. A failed command leaves only the loop, and the zero
                  // drive below is still attempted.
                  for( int i = 0 ; i < 4 ; i++ )
                    {
                    if( !await setGenerator(+16_384) ) break;
                    await Task.Delay(200, cancel.Token);
                    if( !await setGenerator(0) ) break;
                    await Task.Delay(100, cancel.Token);
                    if( !await setGenerator(-16_384) ) break;
                    await Task.Delay(200, cancel.Token);
                    positionProgressBar.Value += 1;
                    }

                  if( await setGenerator(0) )
                    {
                    await Task.Delay(500, cancel.Token);

                    positionProgressBar.Value += 1;
                    // Undoes the factor of 1.2, so a 2.5 maximum goes to 3.0 and back to 2.5.
                    config.CoilA_Dithering.MaxCurrent /= 1.2;
                    config.CoilB_Dithering.MaxCurrent /= 1.2;

                    // Full positive drive with dither on coil A settles for 1 s. Dither is then
                    // turned off and the same drive held for 2 s before `maxPos` is measured.
                    config.usePidCurrent = true;
                    config.CoilA_Dithering.Amplitude = LvdtConfig.CoilA_Dithering.Amplitude;
                    config.CoilA_Dithering.Frequency = LvdtConfig.CoilA_Dithering.Frequency;

                    if( await writeConfig(config) )
                      {
                      if( await setGenerator(+16_384) )
                        {
                        await Task.Delay(1_000, cancel.Token);

                        positionProgressBar.Value = 40;

                        config.CoilA_Dithering.Amplitude = 0;

                        if( await writeConfig(config) )
                          {
                          if( await setGenerator(+16_384) )
                            {
                            await Task.Delay(2_000, cancel.Token);

                            positionProgressBar.Value = 50;

                            MeasureResult? maxPos = await sensorMeasure();

                            if( maxPos != null )
                              {
                              positionProgressBar.Value = 60;

                              coilAMeasure.Text = maxPos.currentA.ToString("G4");

                              if( await setGenerator(0) )
                                {
                                await Task.Delay(1_000, cancel.Token);

                                positionProgressBar.Value = 70;

                                // Same sequence on coil B with -16 384, which gives `minPos`.
                                config.usePidCurrent = true;
                                config.CoilB_Dithering.Amplitude = LvdtConfig.CoilB_Dithering.Amplitude;
                                config.CoilB_Dithering.Frequency = LvdtConfig.CoilB_Dithering.Frequency;

                                if( await writeConfig(config) )
                                  {
                                  if( await setGenerator(-16_384) )
                                    {
                                    await Task.Delay(1_000, cancel.Token);

                                    positionProgressBar.Value = 80;

                                    config.CoilB_Dithering.Amplitude = 0;

                                    if( await writeConfig(config) )
                                      {
                                      if( await setGenerator(-16_384) )
                                        {
                                        await Task.Delay(2_000, cancel.Token);

                                        positionProgressBar.Value = 90;

                                        MeasureResult? minPos = await sensorMeasure();

                                        if( minPos != null )
                                          {
                                          positionProgressBar.Value = 95;

                                          coilBMeasure.Text = minPos.currentB.ToString("G4");

                                          if( await stopGenerator() )
                                            {
                                            // Each excursion is measured from rest. An end counts
                                            // as moving only when its excursion reaches 0.1.
                                            var sensMax  = Math.Abs(maxPos.position - zero.position);
                                            var sensMin = Math.Abs(minPos.position - zero.position);
                                            bool singleCoil = false, negPol = false;
                                            double cplus, cminus;

                                            // If exactly one end moves, the valve is taken as
                                            // single-coil and both gains are 1 over that end's
                                            // excursion. Only the minimum moving also means
                                            // negative polarity. If neither end moves, an error is
                                            // shown and the run ends without a communication
                                            // error.
                                            if( sensMax < 0.1 || sensMin < 0.1 )
                                              {
                                              if( sensMax >= 0.1 )
                                                {
                                                singleCoil = true;
                                                cplus =  1.0 / (maxPos.position - zero.position);
                                                cminus = cplus;
                                                }
                                              else if( sensMin >= 0.1 )
                                                {
                                                singleCoil = true;
                                                negPol = true;
                                                cminus =  1.0 / (minPos.position - zero.position);
                                                cplus = cminus;
                                                }
                                              else
                                                {
                                                MsgBox.ShowError(Owner, App.ResString("SensorCalibrationErrorMessage"));
                                                commError = false;
                                                goto failed;
                                                }
                                              }
                                            else
                                              {
                                              // Two coils: polarity is negative when the
                                              // minimum-drive reading lies above the maximum-drive
                                              // reading. With zero 0.02, max 0.82 and min -0.78,
                                              // polarity is positive, cplus = 1/0.8 = 1.25 and
                                              // cminus = -1/(-0.8) = 1.25.
                                              negPol = minPos.position > maxPos.position;

                                              if( negPol )
                                                {
                                                cplus =  1.0 / (minPos.position - zero.position);
                                                cminus = -1.0 / (maxPos.position - zero.position);
                                                }
                                              else
                                                {
                                                cplus =  1.0 / (maxPos.position - zero.position);
                                                cminus = -1.0 / (minPos.position - zero.position);
                                                }
                                              }

                                            // The rest reading must lie within ±0.2. A reading of
                                            // 0.25 shows "25" in the message. At service UI level
                                            // this is only a warning; otherwise the run ends.
                                            if( zero.position > 0.2 || zero.position < -0.2 )
                                              {
                                              string msg = string.Format(App.ResString("SensorPositionError"),
                                                                         (zero.position * 100).ToString("0"));

                                              if( App.UILevel >= CmdAuthResp.CmdAuthResult.Service )
                                                {
                                                MsgBox.ShowWarning(Owner, msg);
                                                }
                                              else
                                                {
                                                MsgBox.ShowError(Owner, msg);
                                                commError = false;
                                                goto failed;
                                                }
                                              }

                                            AppLog.Write($"Calib: Zero: {zero}, Max: {maxPos}, Min: {minPos}");
                                            AppLog.Write($"Calib: kplus: {cplus}, kminus: {cminus}, neg: {negPol}, singleCoil: {singleCoil}");
                                            if( negPol )
                                              {
                                              // Logs the check values. With the example above,
                                              // both ends map to -1 and +1.
                                              AppLog.Write($"Calib: -100% = {cplus * (minPos.position - zero.position)}, 100% = {cminus * (maxPos.position - zero.position)}");
                                              }
                                            else
                                              {
                                              AppLog.Write($"Calib: -100% = {cminus * (minPos.position - zero.position)}, 100% = {cplus * (maxPos.position - zero.position)}");
                                              }

                                            // When the detected arrangement differs from the radio
                                            // choice, the user must confirm. Declining ends the
                                            // run, and accepting updates the radios, which also
                                            // updates `originalCalibration`.
                                            if( singleCoil != (this.singleCoil.IsChecked == true) )
                                              {
                                              if( MsgBox.ShowQuestion(Owner, App.ResString("QuestionChangedCoilsConfiguration")) != MsgBox.MsgBoxResult.Yes )
                                                {
                                                commError = false;
                                                goto failed;
                                                }

                                              this.singleCoil.IsChecked = singleCoil;
                                              twoCoils.IsChecked = !singleCoil;
                                              }

                                            // The offset is stored in percent, so a rest reading
                                            // of 0.02 becomes 2.0.
                                            ActualConfig.PositionOffset        = 100.0 * zero.position;
                                            ActualConfig.PositionPositiveGain  = cplus;
                                            ActualConfig.PositionNegativeGain  = cminus;
                                            ActualConfig.InvPolSen             = negPol;
                                            ActualConfig.SingleCoilConfig      = singleCoil;

                                            // Keeps the maximum currents used for the measurement,
                                            // which come from the text boxes after the factor
                                            // round trip.
                                            ActualConfig.CoilA_Dithering.MaxCurrent = config.CoilA_Dithering.MaxCurrent;
                                            ActualConfig.CoilB_Dithering.MaxCurrent = config.CoilB_Dithering.MaxCurrent;

                                            // For single-coil valves, AnalogInputSignal 8 or 9
                                            // becomes 6 and 4 or 5 becomes 0. Other values stay.
                                            if( singleCoil )
                                              {
                                              ActualConfig.AnalogInputSignal = ActualConfig.AnalogInputSignal switch
                                                {
                                                8 => 6, 9 => 6, 4 => 0, 5 => 0, _ => ActualConfig.AnalogInputSignal
                                                };
                                              }

                                            originalCalibration.InvPolSen = negPol;
                                            originalCalibration.SingleCoil = singleCoil;

                                            if( await writeConfig(ActualConfig) )
                                              {
                                              positionProgressBar.Value = 95;

                                              setTextInfo(ActualConfig);
                                              result = true;
                                              }
                                            }
                                          }
                                        }
                                      }
                                    }
                                  }
                                }
                              }
                            }
                          }
                        }
                      }
                    }
                  }
                }
              }
            }

          // Every `goto failed` lands here. On any failure, a RAM-only copy of `originalConfig` is
          // written, so the device leaves the test settings.
          failed:;
          if( !result )
            {
            PRM9Config tempCfg = originalConfig.clone();
            tempCfg.RamOnlyConfig = true;
            await writeConfig(tempCfg);
            }

          positionProgressBar.Value = 100;

          await Task.Delay(300, cancel.Token);

          // Only unexpected failures close the dialog. The throw from `commError` is logged by the
          // catch below.
          if( !result && commError )
            {
            this.commError();
            }
          }
        catch( OperationCanceledException ) {}
        catch( Exception e )
          {
          AppLog.Write(e);
          }

        positionProgressBar.Visibility = Visibility.Collapsed;

        return result;
        }
      }

    /// <summary>
    /// All buttons stay disabled during calibration, which also makes the Closing handler refuse to
    /// close. The finally re-enables them according to the current step.
    /// </summary>
    private async void btnCalib_Click(object sender, RoutedEventArgs e)
      {
      try
        {
        disableButtons();
        await calibrateSensor();
        }
      catch( Exception ex )
        {
        AppLog.Write(ex);
        }
      finally
        {
        enableButtons();
        }
      }

    void numeric_PreviewTextInput(object sender, TextCompositionEventArgs e)
      {
      TextEditUtils.DoubleEditor_PreviewTextInput(sender, e);
      }

    /// <summary>
    /// Enter commits the value just as leaving the box does.
    /// </summary>
    void numeric_PreviewKeyDown(object sender, KeyEventArgs e)
      {
      if( e.Key == Key.Enter )
        {
        numeric_LostFocus(sender, new RoutedEventArgs());
        }
      }

    /// <summary>
    /// Only the coil current boxes use this handler. Unparsable text becomes 2.5. The value is then
    /// clamped to Dithering.Amplitude_Limits, reformatted and copied into `ActualConfig`.
    /// </summary>
    void numeric_LostFocus(object sender, RoutedEventArgs e)
      {
      TextBox? tb = sender as TextBox;
      double value = Utils.ParseDef(tb.Text, 2.5);
      value = Utils.Clamp(value, Dithering.Amplitude_Limits.min, Dithering.Amplitude_Limits.max);
      tb.Text = value.ToString("G4");

      updateConfig();
      }

    /// <summary>
    /// Copies both coil current boxes into `ActualConfig`, with 2.5 for unparsable text.
    /// </summary>
    void updateConfig()
      {
      ActualConfig.CoilA_Dithering.MaxCurrent = Utils.ParseDef(coilACurrent.Text, 2.5);
      ActualConfig.CoilB_Dithering.MaxCurrent = Utils.ParseDef(coilBCurrent.Text, 2.5);
      }

    /// <summary>
    /// Holds `commLock` while the checkbox stays checked. It writes `ActualConfig` once, then sends
    /// the output percent to the generator every 100 ms, so 50 sends 8192. A failed command, an
    /// exception or cancellation ends the loop. It then stops the generator and always unchecks the
    /// box.
    /// </summary>
    async Task flowControlRun(CheckBox enable, TextBox output)
      {
      var setCfg = true;
      using( await UseSemaphore.WaitAsync(commLock, cancel.Token) )
        {
        while( enable.IsChecked == true )
          {
          try
            {
            if( setCfg )
              {
              if( !await writeConfig(ActualConfig) )
                {
                break;
                }

              setCfg = false;
              }

            double value = Utils.ParseDef(output.Text, 0);

            if( !await setGenerator((int)(value * 163.84)) )
              {
              break;
              }

            await Task.Delay(100, cancel.Token);
            }
          catch( OperationCanceledException ) { break; }
          catch( Exception ex )
            {
            AppLog.Write(ex);
            break;
            }
          }

        try
          {
          if( !await stopGenerator() )
            {
            commError();
            }
          }
        catch( Exception e )
          {
          AppLog.Write(e);
          }
        }

      enable.IsChecked = false;
      }

    /// <summary>
    /// Adds press-and-hold stepping to a +/- button.
    /// </summary>
    void plusMinusButton(TextBox valueTextBox, Button button, double step, double min, double max)
      {
      async Task plusMinus()
        {
        int i = 0;

        do
          {
          // The first step applies at once. Iterations 1 to 5 only wait, about half a second, and
          // stepping then repeats on every pass. The delay falls from 99 ms by 1 ms per pass to a
          // 10 ms floor. Values are clamped, so +0.1 from 99.95 gives 100.
          if( i == 0 || i > 5 )
            {
            double value = Utils.ParseDef(valueTextBox.Text, 0.0);

            value = Math.Min(max, Math.Max(min, value + step));

            // Writing Text raises TextChanged, which updates `ActualConfig` and the generator.
            valueTextBox.Text = value.ToString("G4");
            }

          i++;

          await Task.Delay(Math.Max(100 - i, 10));
          }
        while( button.IsPressed );
        }

      button.PreviewMouseDown += async (sender, e) => await plusMinus();

      button.PreviewKeyDown += async (sender, e) =>
        {
        if( e.Key == Key.Enter || e.Key == Key.Space )
          {
          await plusMinus();
          }
        };
      }

    /// <summary>
    /// Syncs `ActualConfig` and then starts the generator update without awaiting it, so typing is
    /// not blocked. Each update waits its turn on `commLock`.
    /// </summary>
    void flowOutput_TextChanged(object sender, TextChangedEventArgs e)
      {
      if( sender is TextBox )
        {
        updateFlow();

        setFlowFromText();
        }
      }

    /// <summary>
    /// Percent to generator amplitude, with the cast truncating toward zero. 100 sends 16 384, and
    /// -3 sends -491 (from -491.52).
    /// </summary>
    async Task setFlowFromText()
      {
      if( flowControl != null )
        {
        double value = Utils.ParseDef(flowControl.Text, 0);

        using( await UseSemaphore.WaitAsync(commLock, cancel.Token) )
          {
          await setGenerator((int)(163.84 * value));
          }
        }
      }

    /// <summary>
    /// Entering or leaving the sensor step zeroes the drive and marks the calibration as not
    /// stored.
    /// </summary>
    async Task lvdtStart()
      {
      AppLog.Write(nameof(lvdtStart));
      using( await UseSemaphore.WaitAsync(commLock, cancel.Token) )
        {
        await setGenerator(0);
        }

      configWritten = false;
      }

    async Task lvdtStop()
      {
      AppLog.Write(nameof(lvdtStop));
      using( await UseSemaphore.WaitAsync(commLock, cancel.Token) )
        {
        await setGenerator(0);
        }

      configWritten = false;
      }

    /// <summary>
    /// Drives 0x4000, which is 16 384 or full positive on the flow scale, while the flow check step
    /// is shown.
    /// </summary>
    async Task flowStart()
      {
      AppLog.Write(nameof(flowStart));
      using( await UseSemaphore.WaitAsync(commLock, cancel.Token) )
        {
        await setGenerator(0x4000);
        }
      }

    /// <summary>
    /// Each flow tuning step selects its box for `setFlowFromText` and sends its value at once. The
    /// matching Stop clears `flowControl`, so edits no longer reach the generator.
    /// </summary>
    async Task flowM100Start()
      {
      AppLog.Write(nameof(flowM100Start));
      flowControl = flowM100Output;
      await setFlowFromText();
      }

    void flowM100Stop()
      {
      AppLog.Write(nameof(flowM100Stop));
      flowControl = null;
      }

    async Task flowP100Start()
      {
      AppLog.Write(nameof(flowP100Start));
      flowControl = flowP100Output;
      await setFlowFromText();
      }

    void flowP100Stop()
      {
      AppLog.Write(nameof(flowP100Stop));
      flowControl = null;
      }

    async Task flowM0Start()
      {
      AppLog.Write(nameof(flowM0Start));
      flowControl = flowM0Output;
      await setFlowFromText();
      }

    void flowM0Stop()
      {
      AppLog.Write(nameof(flowM0Stop));
      flowControl = null;
      // Also marks the calibration as not stored.
      configWritten = false;
      }

    async Task flowP0Start()
      {
      AppLog.Write(nameof(flowP0Start));
      flowControl = flowP0Output;
      await setFlowFromText();
      }

    void flowP0Stop()
      {
      AppLog.Write(nameof(flowP0Stop));
      flowControl = null;
      }

    /// <summary>
    /// On the last step, zeroes the drive and stores the calibration. The handler's `writeCalib`
    /// waits on `commLock`, which is held here, so the write runs after this block releases it.
    /// </summary>
    async Task lastStart()
      {
      AppLog.Write(nameof(lastStart));
      using( await UseSemaphore.WaitAsync(commLock, cancel.Token) )
        {
        await setGenerator(0);

        btnUseConfig_Click(this, new RoutedEventArgs());
        }
      }

    void lastStop()
      {
      AppLog.Write(nameof(lvdtStop));
      configWritten = false;
      }

    /// <summary>
    /// Filter index 1 loads JSON, and any other index loads binary. A loaded config replaces
    /// `DefaultConfig` and rebuilds `ActualConfig`, keeping the position calibration read from the
    /// device.
    /// </summary>
    void openFile()
      {
      var openFileDialog = new Microsoft.Win32.OpenFileDialog()
        {
        FileName = "", // Default file name
        DefaultExt = ".json", // Default file extension
        Filter = "Json documents (.json)|*.json|Binary documents (.bin)|*.bin"
        };

      // Show open file dialog box
      bool? result = openFileDialog.ShowDialog();

      // Process open file dialog box results
      if( result == true )
        {
        // Open document
        var config = MainWindow.loadFile(Owner, openFileDialog.FileName,
                                         openFileDialog.FilterIndex == 1
                                           ? MainWindow.LoadFileFormat.Json
                                           : MainWindow.LoadFileFormat.Binary);

        if( config != null )
          {
          DefaultConfig = config;
          updateActualConfig();
          }
        }
      }

    /// <summary>
    /// The default file name is sap and snv joined by an underscore. The format follows the chosen
    /// file's extension, compared exactly, so any other extension writes nothing. JSON adds the
    /// calibration record and the device serial number, or question marks when no info was read.
    /// Binary holds only the configuration. Write errors are logged and shown.
    /// </summary>
    void saveFile(PRM9Config config)
      {
      var dlg = new Microsoft.Win32.SaveFileDialog()
        {
        FileName = sap.Text.Trim() + "_" + snv.Text.Trim(), // Default file name
        DefaultExt = ".json", // Default file extension
        Filter = "Json documents (.json)|*.json|Binary documents (.bin)|*.bin" // Filter files by extension
        };

// Show save file dialog box
      bool? result = dlg.ShowDialog();

// Process save file dialog box results
      if( result == true )
        {
        try
          {
          var format = Path.GetExtension(dlg.FileName);

          switch( format )
            {
            case ".json":
                {
                var jsonCfg = config;
                var jsonCalib = getCalib();
                var serno = currentInfo?.SerialNumber ?? "?????????";
                var jsonText = MainWindow.ExtendedConfigJson(jsonCfg, jsonCalib, serno).ToString();

                File.WriteAllText(dlg.FileName, jsonText);
                break;
                }

            case ".bin":
                {
                ByteBuffer buffer = new ByteBuffer();
                config.writeConfig(buffer, -1);

                File.WriteAllBytes(dlg.FileName, buffer.ToArray());
                break;
                }
            }
          }
        catch( Exception e )
          {
          AppLog.Write(e);
          MsgBox.Show(this, string.Format(App.ResString("File_P0_CannotBeWritten"),
                                          Path.GetFileName(dlg.FileName)),
                      App.ResString("ERROR_TITLE"), MsgBox.MsgBoxStyle.OK,
                      MsgBox.MsgBoxIcon.Error);
          }
        }
      }

    /// <summary>
    /// Uses a default token, so the writes still run after `cancel` fires, for example while
    /// closing. With `restoreOriginal` set, only `originalConfig` is written. Otherwise the product
    /// data is stored in SecureStorage and the calibration record is written to id 0x81.
    /// `ActualConfig` is then written with RamOnlyConfig cleared, and that write is skipped when
    /// the record write failed.
    /// </summary>
    async Task<bool> writeCalib(bool restoreOriginal)
      {
      bool result = false;
      CancellationToken token = default;

      using( await UseSemaphore.WaitAsync(commLock, token) )
        {
        try
          {
          bool ok = true;
          PRM9Config config;

          if( restoreOriginal )
            {
            config = originalConfig;
            }
          else
            {
            var calib = getCalib();

            storeTextProperty("pcode", pcode.Text);
            storeTextProperty("sap", calib.Sap);
            storeTextProperty("snv", calib.Snv);
            storeTextProperty("batch", calib.Batch);
            storeTextProperty("singleCoil", calib.SingleCoil ? "1" : "0");

            ByteBuffer buffer = new ByteBuffer(512);
            calib.WriteBinary(buffer);

            var request = new CmdCfg(protocol.AuthToken, CmdCfg.PAGE_SERVICE_CALIB, buffer.ToArray());
            ok = (await protocol.CmdWriteCfg(request, token))?.Result == 0;

            ActualConfig.RamOnlyConfig = false;

            config = ActualConfig;
            }

          if( ok && await writeConfig(config, token) )
            {
            result = true;
            }
          else
            {
            MsgBox.ShowError(Owner, App.ResString("CommunicationError"));
            }
          }
        catch( Exception e )
          {
          AppLog.Write(e);
          MsgBox.ShowError(Owner, e.Message);
          }
        }

      return result;
      }


    /// <summary>
    /// Saves to a file, then cancels before closing, so the Closing handler does not prompt.
    /// </summary>
    private void btnSaveConfig_Click(object sender, RoutedEventArgs e)
      {
      saveFile(ActualConfig);

      cancel.Cancel();
      Close();
      }

    /// <summary>
    /// Re-entrancy guard. Records whether the store succeeded in both `configWritten` and `Result`.
    /// </summary>
    private async void btnUseConfig_Click(object sender, RoutedEventArgs e)
      {
      if( !btnUseConfig_Lock )
        {
        try
          {
          btnUseConfig_Lock = true;
          configWritten = await writeCalib(false);
          Result = configWritten;
          if( configWritten )
            {
            MsgBox.Show(Owner, App.ResString("CalibrationStored"));
            }
          }
        finally
          {
          btnUseConfig_Lock = false;
          }
        }
      }

    /// <summary>
    /// Rebuilds the state list on the first report and whenever the flags change. It shows each set
    /// flag inside a fixed mask, using its resource text or else its name, and shows "OK" when none
    /// qualify. A zero-valued member always fails the mask test, so HasFlag's always-true result for
    /// it never adds an entry. The monitor values refresh on every report.
    /// </summary>
    void IoNotification_OnIoReport(CmdIoReportResp io)
      {
      if( lastFlags != io.Flags )
        {
        lastFlags = io.Flags;
        stateList.Children.Clear();
        int count = 0;

        foreach( CmdIoReportResp.FlagsEnum flag in Enum.GetValues(typeof(CmdIoReportResp.FlagsEnum)) )
          {
          if( io.Flags.HasFlag(flag) && ((ulong)flag & 0x00FF_FFE9_0000_000FUL) != 0 )
            {
            stateList.Children.Add(new TextBlock()
              {
              Text = App.ResString(flag.ToString(), flag.ToString()),
              FontSize = 10,
              });
            count++;
            }
          }

        if( count == 0 )
          {
          stateList.Children.Add(new TextBlock()
            {
            Text = App.ResString("OK"),
            FontSize = 10,
            });
          }
        }

      for( int i = 0 ; i < labels.Count ; i++ )
        {
        labels[i].Text = (accList[i] as ValueAccessor)?.GetString(io);
        }
      }

    /// <summary>
    /// Builds the value monitor as six auto-width columns, which hold three label and value pairs
    /// per row. Accessors flagged NOT_IN_VALUE_MONITOR are left out. Each value TextBlock is added
    /// to `labels` in accessor order.
    /// </summary>
    void initGrid()
      {
      ColumnDefinition colDef() => new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) };
      CmdIoReportResp io = new CmdIoReportResp();

      inputsGrid.RowDefinitions.Clear();
      inputsGrid.ColumnDefinitions.Clear();
      labels.Clear();
      inputsGrid.ColumnDefinitions.Add(colDef());
      inputsGrid.ColumnDefinitions.Add(colDef());
      inputsGrid.ColumnDefinitions.Add(colDef());
      inputsGrid.ColumnDefinitions.Add(colDef());
      inputsGrid.ColumnDefinitions.Add(colDef());
      inputsGrid.ColumnDefinitions.Add(colDef());

      accList = ValueInfoAttribute.GetAccessors(io,
                                                accesor => !accesor.attribute.valueFlags.HasFlag(ValueInfoAttribute
                                                  .ValueInfoFlags.NOT_IN_VALUE_MONITOR));

      RowDefinition rowDef() =>
        new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) };

      int col = 0;
      int row = 0;

      foreach( var item in accList.Values )
        {
        if( item is ValueAccessor accesor )
          {
          // A section separator starts a new row when the current one is partly filled. With items
          // A and B followed by separator C, A takes columns 0–1 and B columns 2–3 of row 0, and C
          // starts row 1 at column 0.
          if( accesor.attribute.valueFlags.HasFlag(ValueInfoAttribute.ValueInfoFlags.SECTION_SEPARATOR) && col > 0 )
            {
            row++;
            col = 0;
            }

          // A row definition is added only when a row starts, so each row is added once.
          if( col == 0 )
            {
            inputsGrid.RowDefinitions.Add(rowDef());
            }

          TextBlock lab;
          inputsGrid.Children.Add(lab = new TextBlock()
            {
            Text = accesor?.ReadableName + ":",
            Margin = new Thickness(5, 0, 5, 2),
            HorizontalAlignment = HorizontalAlignment.Right,
            FontSize = 10,
            });
          Grid.SetColumn(lab, col + 0);
          Grid.SetRow(lab, row);

          TextBlock tb;
          inputsGrid.Children.Add(tb = new TextBlock()
            {
            Text = accesor?.GetString(null, true),
            MinWidth = 70,
            Margin = new Thickness(5, 0, 5, 2),
            FontSize = 10,
            });
          labels.Add(tb);
          Grid.SetColumn(tb, col + 1);
          Grid.SetRow(tb, row);

          // Moves to the next row after three pairs.
          col += 2;
          if( col >= 6 )
            {
            row++;
            col = 0;
            }
          }
        }
      }

    /// <summary>
    /// Step 0 button. Loads a default configuration chosen by the user.
    /// </summary>
    private void btnSelectConfig_Click(object sender, RoutedEventArgs e)
      {
      openFile();
      }
  }
