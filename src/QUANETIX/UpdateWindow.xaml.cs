/*
 * Runs the firmware update dialog for the device. When the window loads, a single async loop
 * queries the device, shows the installed IO and control versions, downloads a package from the
 * update server, then waits for the user. The Update button and the loop share a one-slot
 * semaphore and a command string: the click releases the semaphore and the loop wakes to run the
 * update sequence. That sequence puts the IO unit into its bootloader, flashes and starts it, then
 * switches the IO unit to bridge mode to reach the control unit, which it flashes the same way
 * before leaving bridge mode; device state is re-read after every step. The outcome is reported to
 * the server, and closing the window cancels the shared token that ends the loop.
 */
using CML;
using PRM9_mobile.Objects;
using QUANETIX.Objects;
using System.Diagnostics;
using System.IO.Ports;
using System.Net;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;

namespace QUANETIX;

/// <summary>
/// Interaction logic for UpdateWindow.xaml
/// </summary>
public partial class UpdateWindow : Window
{
	/// <summary>
	/// Placeholder shown in labels when a value is unknown; also the starting text of the serial
	/// number and abilities.
	/// </summary>
	private const string noInfo = "-----";

	/// <summary>
	/// IO unit state as last read by info(); reset on every call before the reply is parsed.
	/// </summary>
	private bool ioInBootloader;
	private string ioVersionStr = "";
	private uint ioVersion;

	/// <summary>
	/// Control unit state as last read by info(); reset the same way as the IO fields.
	/// </summary>
	private bool controlInBootloader;
	private string controlVersionStr = "";
	private uint controlVersion;

	/// <summary>
	/// Set by info(). notResponding means the info command returned null, invalidFirmware means an
	/// unknown product number, and ctrlBridge means the control unit answered directly, which the
	/// update sequence treats as bridge mode being active.
	/// </summary>
	private bool notResponding = true;
	private bool invalidFirmware = false;
	private bool ctrlBridge = false;

	/// <summary>
	/// Keep their last known value, because info() only overwrites them when a reply arrives; both
	/// are sent to the update server.
	/// </summary>
	private string SerialNumber = noInfo;
	private string Abilities = noInfo;

	/// <summary>
	/// Loaded package. Null when the download failed, InvalidData when it was read but rejected; in
	/// both cases the Update button stays hidden.
	/// </summary>
	private PRM9Firmware? firmware = null;

	private PRM9Protocol protocol;
	private string login;

	/// <summary>
	/// Command handoff: btnUpdate_Click sets Command and releases cmdEvent, and commRun waits on
	/// cmdEvent and clears Command. The maximum count of 1 stops releases from piling up.
	/// </summary>
	private string Command = "";
	private SemaphoreSlim cmdEvent = new SemaphoreSlim(1, 1);
	/// <summary>
	/// Cancelled when the window unloads; its token stops commRun's loops and the device calls made
	/// from them.
	/// </summary>
	private CancellationTokenSource cancel = new CancellationTokenSource();

	/// <summary>
	/// The login is passed to CmdAuth before each bootloader or bridge command.
	/// </summary>
	public UpdateWindow(PRM9Protocol protocol, string login = "guest")
	{
		InitializeComponent();

		this.protocol = protocol;
		this.login = login;
	}

	/// <summary>
	/// Starts the loop without awaiting it. Its continuations resume on the UI thread, so it can
	/// set controls directly.
	/// </summary>
	private void Window_Loaded(object sender, RoutedEventArgs e)
	{
		commRun();
	}

	private void Window_Unloaded(object sender, RoutedEventArgs e)
	{
		cancel.Cancel();
	}

	/// <summary>
	/// Sends one info command and rebuilds every state field from the reply. All fields are cleared
	/// first, so a null reply leaves notResponding true and both version strings empty, which
	/// setInfo shows as the placeholder.
	/// </summary>
	private async Task info(CancellationToken token)
    {
        CmdInfo? resp1;

        resp1 = await protocol.CmdInfoCommand(new CmdInfo(), token);
        ioInBootloader = false;
        ioVersionStr = "";
        ioVersion = 0;
        controlInBootloader = false;
        controlVersionStr = "";
        controlVersion = 0;
        notResponding = true;
        invalidFirmware = false;
        ctrlBridge = false;

        if (resp1 != null)
        {
            notResponding = false;
            
            // The product number decides which unit answered. In the first case the control unit
            // replied, is in its bootloader when the number is 0xFE55AE89, and ctrlBridge is set.
            // In the second the IO bootloader replied with only the IO version. In the third the
            // IO application replied with both versions, and the control unit's bootloader state
            // comes from ControlProductNumber.
            switch (resp1.ProductNumber)
            {
                case CmdInfo.CONTROL_NUMBER: 
                case CmdInfo.CONTROL_BOOTLOADER_NUMBER:
                    controlInBootloader = (resp1.ProductNumber == CmdInfo.CONTROL_BOOTLOADER_NUMBER);
                    controlVersionStr = resp1.ControlVersionStr;
                    controlVersion = resp1.ControlProductVersion;
                    ctrlBridge = true;
                    break;
                case CmdInfo.IO_BOOTLOADER_NUMBER: 
                    ioInBootloader = (resp1.ProductNumber == CmdInfo.IO_BOOTLOADER_NUMBER);
                    ioVersionStr = resp1.IoVersionStr;
                    ioVersion = resp1.ProductVersion;
                    ioInBootloader = true;
                    break;
                case CmdInfo.IO_NUMBER:
                    ioInBootloader = (resp1.ProductNumber == CmdInfo.IO_BOOTLOADER_NUMBER);
                    ioVersionStr = resp1.IoVersionStr;
                    ioVersion = resp1.ProductVersion;
                    controlVersionStr = resp1.ControlVersionStr;
                    controlVersion = resp1.ControlProductVersion;
                    controlInBootloader = (resp1.ControlProductNumber == CmdInfo.CONTROL_BOOTLOADER_NUMBER);
                    break;
                default:
                    invalidFirmware = true;
					break;
            }
            
            // An empty serial in the reply keeps the previous value instead of blanking it.
            if (resp1.SerialNumber != string.Empty)
            {
                SerialNumber = resp1.SerialNumber;
            }

            // Formats the first four Abitilites bytes as one hex number; for example, bytes 01 02
            // 0A FF give "0x01020AFF".
            Abilities = $"0x{resp1.Abitilites[0]:X2}{resp1.Abitilites[1]:X2}{resp1.Abitilites[2]:X2}{resp1.Abitilites[3]:X2}";
        }
    }

    /// <summary>
    /// An empty version string shows the placeholder; otherwise "V" plus the string, prefixed with
    /// "Bootloader " while that unit is in its bootloader.
    /// </summary>
    private void setInfo()
    {
        if (controlVersionStr == "")
            controlFirmware.Content = noInfo;
        else
            controlFirmware.Content = controlInBootloader ? "Bootloader V"+controlVersionStr : "V"+controlVersionStr;

        if (ioVersionStr == "")
            ioFirmware.Content = noInfo;
        else
            ioFirmware.Content = ioInBootloader ? "Bootloader V" + ioVersionStr : "V"+ioVersionStr;

        serialNumber.Content = SerialNumber;
        abilities.Content = Abilities;
    }


    /// <summary>
    /// The range is the combined byte count of both images, because writeFirmware advances the one
    /// bar chunk by chunk across both units. The bar is hidden when no valid package is loaded.
    /// </summary>
    private void initProgressBar()
    {
        if (firmware?.InvalidData ?? true)
        {
            progressBar.Visibility = Visibility.Hidden;
        }
        else
        {
            progressBar.Visibility = Visibility.Visible;
            progressBar.Value = 0;
            progressBar.Minimum = 0;
            progressBar.Maximum = firmware.IoData.Length+firmware.ControlData.Length;
        }
    }

    private void updateProgressBar(int value)
    {
        // Clamped to Maximum; for example, 990 of 1000 plus 128 gives 1000.
        progressBar.Value = Math.Min(progressBar.Maximum, progressBar.Value + value);
    }

    /// <summary>
    /// After a successful update only OK is offered.
    /// </summary>
    private void btnUpdated()
    {
        btnOK.Visibility = Visibility.Visible;
        btnFromFile.Visibility = Visibility.Collapsed;
        btnCancel.Visibility = Visibility.Collapsed;
        btnUpdate.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// While an update runs only Cancel is shown.
    /// </summary>
    private void btnUpdateStart()
    {
        btnOK.Visibility = Visibility.Collapsed;
        btnFromFile.Visibility = Visibility.Collapsed;
        btnCancel.Visibility = Visibility.Visible;
        btnUpdate.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// While the device is being checked only Cancel is shown.
    /// </summary>
    private void btnStart()
    {
        btnOK.Visibility = Visibility.Collapsed;
        btnFromFile.Visibility = Visibility.Collapsed;
        btnCancel.Visibility = Visibility.Visible;
        btnUpdate.Visibility = Visibility.Collapsed;
    }

    private void btnReady()
    {
        // Update is shown only when a valid package is loaded.
        bool updateEnabled = (firmware == null || firmware.InvalidData) ? false : true;

        while (cmdEvent.CurrentCount > 0) cmdEvent.Wait(0);
        
        // cmdEvent has been drained to zero above, so commRun's next WaitAsync blocks until a
        // click, and btnUpdate_Click, which releases only at zero, turns one click into exactly
        // one signal.
        btnOK.Visibility = Visibility.Collapsed;
        btnFromFile.Visibility = Visibility.Visible;
        btnCancel.Visibility = Visibility.Visible; 
        btnUpdate.Visibility = updateEnabled ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Fills the status text and the new-version labels. The labels are reset first, so a missing
    /// or invalid package leaves them at the placeholder.
    /// </summary>
    private void setFirmwareInfo(bool fromFile, string downloadLog)
    {
        ioReadyFirmware.Content = noInfo;
        controlReadyFirmware.Content = noInfo;
        if (firmware == null)
        {
            stateInfo.Text = App.ResString("FW_FirmwareCannotBeDownloadedFromTheServer")+"\r\n" + downloadLog;
        }
        else if (firmware.InvalidData)
        {
            stateInfo.Text = App.ResString("FW_InvalidFirmware");
        }
        else
        {
            string s = fromFile ? 
                        App.ResString("FW_FirmwareReadyForUpdate") :
                        App.ResString("FW_FirmwareIsDownloadedFromTheUpdateServer"); 

            // The confirmation prompt is added only when neither package version is newer and
            // neither unit is in its bootloader. For example, with device IO 5 and control 7, a
            // package of 5 and 7 reports "same", while 4 and 7 reports "older".
            if (firmware.IoInfo.AppVersion<=ioVersion && firmware.ControlInfo.AppVersion <= controlVersion && 
                ioInBootloader == false && controlInBootloader == false)
            {
                s += "\r\n";
                if (firmware.IoInfo.AppVersion == ioVersion && firmware.ControlInfo.AppVersion == controlVersion)
                {
                    s += App.ResString("FW_TheNewFirmwareIsTheSameAsInTheDevice");
                }
                else
                {
                    s += App.ResString("FW_TheNewFirmwareIsOlderThanTheFirmwareOnTheDevice");
                }
                    
                s += "\r\n"+ App.ResString("FW_DoYouStillWantToUpdateTheFirmware");
            }
            stateInfo.Text = s;

            ioReadyFirmware.Content = CmdInfo.VersionStr(firmware.IoInfo.AppVersion);
            controlReadyFirmware.Content = CmdInfo.VersionStr(firmware.ControlInfo.AppVersion);

        }
    }

    /// <summary>
    /// Returns true only for a valid package. The progress bar and texts are refreshed whatever the
    /// result.
    /// </summary>
    private async Task<bool> loadFirmwareFromFile(string fileName)
    {
        firmware = await PRM9Firmware.FromFile(fileName);
        initProgressBar();
        setFirmwareInfo(true, "");
        if (firmware?.InvalidData??true)
        {
            AppLog.Write("Firmware error");
            return false;
        }
        return true;
    }

    /// <summary>
    /// SerialNumber and Abilities select the package on the server. The download log gathered in
    /// the builder is written to the app log and shown in the status text when no package came
    /// back.
    /// </summary>
    private async Task<bool> loadFirmwareFromServer()
    {
        System.Text.StringBuilder logBuilder = new System.Text.StringBuilder();

        stateInfo.Text = App.ResString("FW_FirmwareIsBeingDownloadedFromTheUpdateServer");    
        firmware = await PRM9Firmware.FromUpdateServer(SerialNumber, Abilities, logBuilder);
        initProgressBar();
        string sl = logBuilder.ToString();
        setFirmwareInfo(false, sl);
        AppLog.Write(sl);

        if (firmware == null)
        {
            AppLog.Write("HTTP error");
            return false;
        }
        if (firmware.InvalidData)
        {
            AppLog.Write("Firmware error");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Sends the image in 128-byte chunks at addresses starting from 0. Each chunk is retried until
    /// it succeeds, giving up after the fourth failed attempt. An empty write to a fixed address
    /// follows, which the log names as starting the firmware. For example, 300 bytes go as 128 at
    /// 0, 128 at 128 and 44 at 256, and the bar advances by 300.
    /// </summary>
    private async Task<bool> writeFirmware(byte[] data, CancellationToken token)
    {
        const int chunkSize = 128;
        uint address = 0;
        int index = 0;

        while (index < data.Length)
        {
            int sz = Math.Min(chunkSize, data.Length - index);
            AppLog.Write($"Firmware write address: {address}, size: {sz}");
            int tryCount = 0;
            bool ok;
            do
            {
                ok = await protocol.CmdWriteData(address, data, index, sz, token);
                if (ok == false)
                {
                    tryCount += 1;
                    if (tryCount > 3)
                    {
                        AppLog.Write($"Firmware write error address: {address}, size: {sz}");
                        return false;
                    }
                }
            }
            while (!ok);
            updateProgressBar(sz);
            // Index and address step by the full chunk size; only the last chunk can be shorter,
            // so the loop ends after it.
            index += chunkSize;
            address += chunkSize;
        }

        AppLog.Write("Firmware write OK - Start firmware");
        bool started = await protocol.CmdWriteData(2756271639u, null, 0, 0, cancel.Token);
        if (started == false)
        {
            AppLog.Write("Firmware start error");
            return false;
        }
        AppLog.Write("Firware start OK");
        return true;
    }

    /// <summary>
    /// True when CmdAuth returns a non-null reply.
    /// </summary>
    private async Task<bool> auth(CancellationToken token)
    {
        var resp = await protocol.CmdAuth(login, token);
        return resp != null;
    }

    /// <summary>
    /// Returns true only when both units end up running their application outside bridge mode.
    /// After each command it waits, re-reads state through info() and checks the flags; on failure
    /// it sets a status message, which commRun then sends to the server. It relies on firmware
    /// being valid, which holds because Update is only offered then.
    /// </summary>
    private async Task<bool> updateFirmware(CancellationToken token)
    {
        try
        {
            AppLog.Write("Firmware update");
            await info(token);
            
            bool resp;

            stateInfo.Text = App.ResString("FW_FirmwareUpdateIsStarting");    

            // The bootloader switch is skipped when the IO unit already reports its bootloader.
            if (ioInBootloader == false)
            {
                AppLog.Write("IO switch to Bootloader");
                resp = await auth(token);
                if (resp)
                {
                    resp = await protocol.CmdBootloader(token, false) != null;
                }

                if (resp)
                {
                    await Task.Delay(500, token);
                    await info(token);
                }
                // Fails both when a command failed and when the unit still does not report its
                // bootloader 500 ms later.
                if ((resp == false) || (ioInBootloader == false))
                {
                    AppLog.Write("IO bootloader start error");
                    stateInfo.Text = App.ResString("FW_CannotStartBootloaderInIO");
                    return false;
                }
            }

            
            AppLog.Write("Write firmware to IO");
            stateInfo.Text = App.ResString("FW_IOIsUpdated");    
            if (await writeFirmware(firmware.IoData, token) == false)
            {
                AppLog.Write("Firmware IO write error");
                stateInfo.Text = App.ResString("FW_ErrorWhenWritingFirmwareToIO");
                return false;
            }
           
            AppLog.Write("Start firmware IO");
            await Task.Delay(1000, token);
            await info(token);
            // After flashing, the IO unit must answer and must have left its bootloader.
            if (ioInBootloader || notResponding)
            {
                AppLog.Write("Firmware start error");
                stateInfo.Text = App.ResString("FW_FirmwareStartupError");
                return false;
            }

            // The control unit is reached through the IO unit in bridge mode. Success is judged by
            // ctrlBridge, which info() sets only when the control unit's product number answers.
            AppLog.Write("Switch IO to bridge mode");
            stateInfo.Text = App.ResString("FW_CONTROLUpdateIsStarting");    
            await Task.Delay(500, token);
            resp = await auth(token);
            if (resp)
            {
                resp = await protocol.CmdBridge(true, token) != null;
            }
            if (resp)
            {
                await Task.Delay(500, token);
                await info(token);
            }
            if (resp == false || ctrlBridge == false)
            {
                AppLog.Write("Bridge error");
                stateInfo.Text = App.ResString("FW_UpdateError");
                return false;
            }

            AppLog.Write("Switch CONTROL to Bootloader");
            // The bootloader command is sent only when the control unit is not answering or not
            // yet in its bootloader.
            if (notResponding || controlInBootloader == false)
            {
                resp = await protocol.CmdBootloader(token, true) != null;
                if (resp)
                {
                    await Task.Delay(300, token);
                    await info(token);
                }
                if (notResponding || controlInBootloader == false)
                {
                    AppLog.Write("Control bootloader start error");
                    stateInfo.Text = App.ResString("FW_CannotStartBootloaderInCONTROL");
                    return false;
                }
            }

            AppLog.Write("Write firmware to Control");
            stateInfo.Text = App.ResString("FW_CONTROLIsUpdated");   
            if (await writeFirmware(firmware.ControlData, token) == false)
            {
                AppLog.Write("Firmware Control write error");
                stateInfo.Text = App.ResString("FW_ErrorWhenWritingFirmwareToTheCONTROL");
                return false;
            }

            AppLog.Write("Start firmware Control");
            stateInfo.Text =  App.ResString("FW_TheFirmwareIsStarting");    
            await Task.Delay(500, token);
            await info(token);
            // The control unit must answer from its application, not its bootloader.
            if (notResponding || controlInBootloader)
            {
                AppLog.Write("Firmware Control start error");
                stateInfo.Text = App.ResString("FW_FirmwareStartupError");
                return false;
            }

            AppLog.Write("Test firmwre start");
            resp = await protocol.CmdBridge(false, token) != null;
            if (resp)
            {
                await Task.Delay(500, token);
                await info(token);
            }
            // After leaving bridge mode the IO application must answer again, with neither unit in
            // its bootloader.
            if (resp == false || ctrlBridge == true || ioInBootloader == true || controlInBootloader == true || notResponding == true)
            {
                AppLog.Write("Firmware start error");
                stateInfo.Text = App.ResString("FW_FirmwareStartupError");
                return false;
            }

            stateInfo.Text =  App.ResString("FW_TheUpdateWasSuccessfulTheFirmwareIsRunning");
            this.setInfo();

            return true;
        }
        finally
        {
            // Always tries to leave bridge mode, using a fresh token that is never cancelled so
            // this still runs after the window closes. Exceptions are only logged so they do not
            // replace the method's result.
            try
            {
                await protocol.CmdBridge(false, new CancellationTokenSource().Token);
            }
            catch (Exception ex)
            {
                AppLog.Write(ex);
            }
        }
    }

    /// <summary>
    /// Main device loop. If the control unit answers directly, bridge mode is switched off and
    /// state re-read. If the device then still does not answer or stays bridged, a message is shown
    /// and the loop idles until cancelled. Otherwise it shows the info, loads the server package
    /// and waits for commands. A successful update reports "ok" and then waits until cancellation;
    /// a failed one reports the status text and returns to the ready state. Other exceptions are
    /// logged and the whole check restarts after one second.
    /// </summary>
    private async Task commRun()
    {
        // A local copy of the source and token, which all waits in this loop use.
        CancellationTokenSource cancel = this.cancel;
        CancellationToken token = cancel.Token;

        while (cancel.IsCancellationRequested == false)
        {
            try
            {

                btnStart();
                stateInfo.Text =  App.ResString("FW_TheDeviceIsBeingChecked");    
                await info(token);
                if (ctrlBridge)
                {
                    var resp = await protocol.CmdBridge(false, token);
                    notResponding = (resp == null);
                    if (notResponding == false)
                    {
                        await info(token);
                    }
                }
                if (notResponding || ctrlBridge)
                {
                    stateInfo.Text =  App.ResString("FW_TheDeviceIsNotResponding");    
                    while (cancel.IsCancellationRequested == false)
                    {
                        await Task.Delay(1000, token);
                    }
                    break;
                }
                setInfo();

                
                await loadFirmwareFromServer();
                while (cancel.IsCancellationRequested == false)
                {
                    btnReady();
                    await cmdEvent.WaitAsync(token);
                    if (Command == "update")
                    {
                        Command = "";
                        progressBar.Value = 0;
                        btnUpdateStart();
                        if (await updateFirmware(token))
                        {
                            sendInfo("ok");
                            btnUpdated();
                            while (true)
                            {
                                await Task.Delay(1000, token);
                            }                       
                        }
                        sendInfo(stateInfo.Text);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                AppLog.Write(ex);
                await Task.Delay(1000, token);
            }
        }
    }

    /// <summary>
    /// Fire-and-forget report to the server's notify endpoint. Result, serial number and package
    /// file name, defaulting to "prm9.zip" with no package, are URL-encoded into the query. The
    /// response status and any exception are only logged.
    /// </summary>
    private async void sendInfo(string result)
    {
        try
        {
            result = WebUtility.UrlEncode(result);
            string sn = WebUtility.UrlEncode(SerialNumber);
            string file = WebUtility.UrlEncode(firmware?.FileName ?? "prm9.zip"); 
            string url = $"{PRM9Firmware.UpdateServer}notify.php?name={file}&sn={sn}&result={result}";

            HttpClient client = new HttpClient();
            AppLog.Write("HTTP GET: " + url);
            var response = await client.GetAsync(url);
            AppLog.Write($"HTTP GET: {response.StatusCode}");
        }
        catch (Exception ex)
        {
            AppLog.Write(ex);
        }

    }

    private void btnCancel_Click(object sender, RoutedEventArgs e)
    {        
        Close();
    }

 
    private void btnOK_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Cancelling the dialog keeps the current package. btnReady then runs in both cases, so Update
    /// visibility matches whatever package is loaded.
    /// </summary>
    private async void btnFromFile_Click(object sender, RoutedEventArgs e)
    {
        Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();

        dlg.DefaultExt = ".zip"; 
        dlg.Filter = "ZIP files (.zip)|*.zip"; 
       
        if (dlg.ShowDialog() == true)
        {
            string fileName = dlg.FileName;
            await loadFirmwareFromFile(fileName);
        }
        btnReady();
    }

    /// <summary>
    /// Signals only when the count is zero, so a second click before the loop wakes is ignored.
    /// </summary>
    private void btnUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (cmdEvent.CurrentCount == 0)
        {
            Command = "update";
            cmdEvent.Release();
        }
    }
}
