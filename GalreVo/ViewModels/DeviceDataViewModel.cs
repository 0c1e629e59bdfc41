/*
 * Polls a connected Bluetooth LE device by writing text query commands to the RX characteristic
 * and parsing the replies that arrive as notifications on the TX characteristic, storing each
 * parsed value on DeviceModel. Each query method first creates a fresh TaskCompletionSource and
 * then writes its command. The notification path (SetReadValue, the Value setter, then
 * GetCharacteristicData) completes the matching source when a reply carrying that query's address
 * arrives. GetDeviceData sends all queries, then awaits their completion sources in the same
 * order, and repeats every second while TXNotificationSubscription is set, so
 * EnableTXNotifications has to run first for polling to continue. DeviceModel.IsDataPolling pauses
 * the work while the disconnect prompt or the configuration popup is open. The reset commands ask
 * for confirmation, write a set command, and wait for its "$sot," acknowledgement.
 */
using Acr.UserDialogs;
using GalreVo.Constants;
using GalreVo.Helper;
using GalreVo.Models;
using GalreVo.Views;
using Plugin.BluetoothLE;
using ReactiveUI;
using Rg.Plugins.Popup.Services;
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;


namespace GalreVo.ViewModels
{
    /// <summary>
    /// This class is used to get and set the device data.
    /// </summary>
    public class DeviceDataViewModel : BaseViewModel
    {
        /// <summary>
        /// Used to get or set the device data details
        /// </summary>
        public DeviceDataModel DeviceModel { get; set; }
        /// <summary>
        /// Used to get or set the device details
        /// </summary>
        public DeviceDetailsModel DeviceDetailsModel { get; set; }

        /// <summary>
        /// Used to get or set the TX characteristic
        /// </summary>
        public IGattCharacteristic CharacteristicTX { get; set; }

        /// <summary>
        /// Used to get or set the RX characteristic
        /// </summary>
        public IGattCharacteristic CharacteristicRX { get; set; }

        /// <summary>
        /// Used to get or set the detail of the device 
        /// </summary>
        public static IDevice DeviceDetail { get; set; }

        /// <summary>
        /// Same device object that is published through the static DeviceDetail; it is used only to
        /// cancel the connection after the user confirms a disconnect.
        /// </summary>
        private readonly IDevice device;

        /// <summary>
        /// Used for Device Configuration Navigation.
        /// </summary>
        private ConfigurationPage menu;

        /// <summary>
        /// Used to keep the scan result data of the connected device
        /// </summary>
        public static ScanResultViewModel ScanResultViewModelData;

        /// <summary>
        /// Used to Navigation Page Back
        /// </summary>
        public System.Windows.Input.ICommand TapCommandBackPageNavigation { get; set; }

        /// <summary>
        /// Used for Device Configuration Navigation.
        /// </summary>
        public System.Windows.Input.ICommand TapCommand { get; }

        /// <summary>
        /// Reset Total Command.
        /// </summary>
        public System.Windows.Input.ICommand ResetTotalCommand { get; }

        /// <summary>
        /// Reset GrandTotal Command.
        /// </summary>
        public System.Windows.Input.ICommand ResetGrandTotalCommand { get; }

        /// <summary>
        /// Used to get or set the TX notification subscription
        /// </summary>
        public IDisposable TXNotificationSubscription;

        /// <summary>
        /// Backing field for Value; it holds the last value parsed from a reply, not the raw
        /// notification text.
        /// </summary>
        private string value = null;
        /// <summary>
        /// Accumulates one reply from its '$' up to the terminating '\r' across notifications, so a
        /// reply split over several notifications is reassembled before it is parsed.
        /// </summary>
        private StringBuilder strBuilder = new StringBuilder();

        // Used to set the task completion source.
        private TaskCompletionSource<bool> GetFlowTimeBaseValueComplete;
        /// <summary>
        /// Each source below is replaced by its query method just before the command is written,
        /// and completed by GetCharacteristicData when the reply with the matching address is
        /// parsed.
        /// </summary>
        private TaskCompletionSource<bool> GetFlowVolumeBaseValueComplete;
        private TaskCompletionSource<bool> GetTotalVolumeBaseValueComplete;
        private TaskCompletionSource<bool> GetVolumeGrandTotalComplete;
        private TaskCompletionSource<bool> GetVolumeTotalComplete;
        private TaskCompletionSource<bool> GetCurrentComplete;
        private TaskCompletionSource<bool> GetVoltageComplete;
        private TaskCompletionSource<bool> GetFlowRateComplete;
        private TaskCompletionSource<bool> ResetTotalComplete;
        private TaskCompletionSource<bool> ResetGrandTotalComplete;

        /// <summary>
        /// True from the start of each polling pass until the flow time base, flow volume base and
        /// flow rate replies have all completed.
        /// </summary>
        private bool isReadingData;
        private bool isPageEnable;
        private double pageBackgroundOpacityStatus = 1;

        /// <summary>
        /// Used to get or set the value.
        /// </summary>
        public string Value
        {
            get { return value; }
            set
            {
                // The incoming notification text is parsed before it is stored, so Value only
                // changes when parsing yields a different result. For example, "$got,22,12.5\r"
                // stores "12.5", while a chunk that completes no "$got," reply stores an empty
                // string.
                string retValue = GetCharacteristicData(value);
                this.RaiseAndSetIfChanged(ref this.value, retValue);
            }
        }

        /// <summary>
        /// Used to get or set the reading data status.
        /// </summary>
        public bool IsReadingData
        {
            get { return isReadingData; }
            private set { this.RaiseAndSetIfChanged(ref isReadingData, value); }
        }

        /// <summary>
        /// Used to get or set the page enable status.
        /// </summary>
        public bool IsPageEnable
        {
            get { return isPageEnable; }
            private set { this.RaiseAndSetIfChanged(ref isPageEnable, value); }
        }

        /// <summary>
        /// Used to get or set the background page status
        /// </summary>
        public double PageBackgroundOpacity
        {
            get { return pageBackgroundOpacityStatus; }
            private set { this.RaiseAndSetIfChanged(ref pageBackgroundOpacityStatus, value); }
        }

        /// <summary>
        /// Used to get or set the device name
        /// </summary>
        public string DeviceName { get; set; }

        /// <summary>
        /// This constructor sets the device details and power source status and creates the page commands.
        /// </summary>
        public DeviceDataViewModel(ScanResultViewModel scanResultViewModel)
        {
            // Any exception during setup is only logged, which can leave the commands or the model
            // unset.
            try
            {
                if (scanResultViewModel != null)
                {
                    // Static, so this is shared by all instances and outlives this view model; the
                    // last one constructed wins.
                    ScanResultViewModelData = scanResultViewModel;

                    device = scanResultViewModel.Device;
                    CharacteristicTX = scanResultViewModel.CharacteristicTX;
                    CharacteristicRX = scanResultViewModel.CharacteristicRX;
                    DeviceDetail = device;
                    DeviceName = scanResultViewModel.LocalName;

                    // Set the data to view model 
                    DeviceModel = new DeviceDataModel
                    {
                        MACAddress = scanResultViewModel.MacAddress.ToString(),
                        IsDataPolling = true,
                        IsPowerSourceDC = true,
                        IsPowerSourceLoop = true,
                        IsRT50Device = scanResultViewModel.DeviceType == "RT50",
                        PowerSource = scanResultViewModel.PowerSource
                    };

                    // Set the power source status
                    if (scanResultViewModel.DeviceType == "RT50")
                    {
                        // Only RT50 devices re-map the power source. Any other device type keeps
                        // both flags true from the initializer. "1" means DC and loop, "2" means
                        // loop only, and any other value clears both.
                        if (scanResultViewModel.PowerSource == "1")
                        {
                            DeviceModel.IsPowerSourceDC = true;
                            DeviceModel.IsPowerSourceLoop = true;
                        }
                        else if (scanResultViewModel.PowerSource == "2")
                        {
                            DeviceModel.IsPowerSourceLoop = true;
                            DeviceModel.IsPowerSourceDC = false;
                        }
                        else
                        {
                            DeviceModel.IsPowerSourceDC = false;
                            DeviceModel.IsPowerSourceLoop = false;
                        }

                    }

                    // Device Configuration Page Navigation
                    menu = new ConfigurationPage(scanResultViewModel, ScreenName.Default);

                    // Menu_Disappearing Event
                    menu.Disappearing += Menu_Disappearing;
                }

                // Device Scan Page Navigation
                TapCommandBackPageNavigation = ReactiveUI.ReactiveCommand.Create(
                    async () => await NavigateToDeviceScanPageAsync());

                // Device Configuration Page Navigation
                TapCommand = ReactiveUI.ReactiveCommand.Create(
                   async () => await TabMenuPageAsync());

                // Reset Total
                ResetTotalCommand = ReactiveUI.ReactiveCommand.Create(async () =>
                {
                    // Awaited on the UI thread before anything is written to the device, so
                    // declining leaves the total untouched.
                    bool answer = await Application.Current.MainPage.DisplayAlert
                    ("Confirm", "Are you sure you would like to reset the Total?", "Yes", "No");

                    if (answer)
                    {
                        // The reset and the wait for its acknowledgement run on a worker thread,
                        // which is why the result popup is marshalled back through
                        // DisplayPopupMessage.
                        _ = Task.Run(async () => await ResetTotalData());
                    }
                });

                // Reset GrandTotal
                ResetGrandTotalCommand = ReactiveUI.ReactiveCommand.Create(async () =>
                {
                    bool answer = await Application.Current.MainPage.DisplayAlert
                    ("Confirm", "Are you sure you would like to reset the Grand Total and Total?", "Yes", "No");

                    if (answer)
                    {
                        // Same flow as the Total reset, but the device is sent the grand total
                        // reset command and the wait is for acknowledgement address 26.
                        _ = Task.Run(async () => await ResetGrandTotalData());
                    }
                });
            }
            catch (Exception ex)
            {
                // Logged with the "Error" level and otherwise swallowed.
                ExceptionHelper.GenerateLog("DeviceDataViewModel Constructor - " + ex.ToString(), "Error");
            }
        }

        /// <summary>
        /// This method is used to get the device data
        /// </summary>
        public async Task GetDeviceData()
        {
            // The do-while always runs at least one pass. Later passes happen only while the TX
            // subscription exists, so DisableTXNotifications ends the loop after its current
            // delay.
            do
            {
                try
                {
                    // Set at the start of every pass, including passes where polling is paused, so
                    // the page stays disabled until a pass completes the first three replies.
                    IsReadingData = true;
                    IsPageEnable = false;

                    // Cleared while the disconnect prompt or the configuration popup is open. In
                    // that case no commands are written and the loop only waits.
                    if (DeviceModel.IsDataPolling)
                    {
                        // Notifications must be on before any command is written, otherwise the
                        // replies that complete the awaited sources would never arrive.
                        if (!CharacteristicTX.IsNotifying)
                        {
                            await CharacteristicTX.EnableNotifications(false);
                        }

                        // The commands are written with response on RX and the replies are read as
                        // notifications on TX; if either capability is missing, nothing is queried
                        // this pass.
                        if (CharacteristicRX.CanWriteWithResponse() && CharacteristicTX.CanNotify())
                        {
                            // Phase one writes every query, each gated on the boolean that
                            // DeviceHelper.GattTask returns. The order is time base, volume base,
                            // flow rate, voltage (when not skipped), current, and for RT50 the
                            // total unit, total and grand total.
                            if (await DeviceHelper.GattTask(GetFlowTimeBaseValue()))
                            {
                                if (await DeviceHelper.GattTask(GetFlowVolumeBaseValue()))
                                {
                                    if (await DeviceHelper.GattTask(GetFlowRate()))
                                    {
                                        // Voltage is skipped only for an RT50 whose power source
                                        // is "1". Every other device gets both voltage and
                                        // current. The same test is repeated in the wait phase so
                                        // that only sources created this pass are awaited.
                                        if (DeviceModel.IsRT50Device == false || !(DeviceModel.PowerSource == "1"))
                                        {
                                            if (await DeviceHelper.GattTask(GetVoltage()))
                                            {
                                                if (await DeviceHelper.GattTask(GetCurrent()))
                                                {
                                                    if (DeviceModel.IsRT50Device == true)
                                                    {
                                                        if (await DeviceHelper.GattTask(GetTotalVolumeBaseValue()))
                                                        {
                                                            if (await DeviceHelper.GattTask(GetVolumeTotal()))
                                                            {
                                                                if (await DeviceHelper.GattTask(GetVolumeGrandTotal()))
                                                                {

                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Branch for an RT50 on power source "1": only current
                                            // and, because this branch already implies RT50, the
                                            // three total queries are written.
                                            if (await DeviceHelper.GattTask(GetCurrent()))
                                            {
                                                if (DeviceModel.IsRT50Device == true)
                                                {
                                                    if (await DeviceHelper.GattTask(GetTotalVolumeBaseValue()))
                                                    {
                                                        if (await DeviceHelper.GattTask(GetVolumeTotal()))
                                                        {
                                                            if (await DeviceHelper.GattTask(GetVolumeGrandTotal()))
                                                            {

                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }

                                        // Phase two waits for the replies in the order the queries
                                        // were written. The waits for voltage, current and totals
                                        // have empty bodies, so their outcome does not affect the
                                        // flags reset below.
                                        if (await DeviceHelper.GattTask(GetFlowTimeBaseValueComplete.Task))
                                        {
                                            if (await DeviceHelper.GattTask(GetFlowVolumeBaseValueComplete.Task))
                                            {
                                                if (await DeviceHelper.GattTask(GetFlowRateComplete.Task))
                                                {
                                                    // Must mirror the condition used when writing.
                                                    // Awaiting GetVoltageComplete when no voltage query
                                                    // was sent would wait on a source left over from an
                                                    // earlier pass, or on a null field.
                                                    if (DeviceModel.IsRT50Device == false || !(DeviceModel.PowerSource == "1"))
                                                    {
                                                        if (await DeviceHelper.GattTask(GetVoltageComplete.Task))
                                                        {
                                                            if (await DeviceHelper.GattTask(GetCurrentComplete.Task))
                                                            {
                                                                if (DeviceModel.IsRT50Device == true)
                                                                {
                                                                    if (await DeviceHelper.GattTask(GetTotalVolumeBaseValueComplete.Task))
                                                                    {
                                                                        if (await DeviceHelper.GattTask(GetVolumeTotalComplete.Task))
                                                                        {
                                                                            if (await DeviceHelper.GattTask(GetVolumeGrandTotalComplete.Task))
                                                                            {

                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Wait branch for an RT50 on power source "1",
                                                        // matching the write branch that skipped voltage.
                                                        if (await DeviceHelper.GattTask(GetCurrentComplete.Task))
                                                        {
                                                            if (DeviceModel.IsRT50Device == true )
                                                            {
                                                                if (await DeviceHelper.GattTask(GetTotalVolumeBaseValueComplete.Task))
                                                                {
                                                                    if (await DeviceHelper.GattTask(GetVolumeTotalComplete.Task))
                                                                    {
                                                                        if (await DeviceHelper.GattTask(GetVolumeGrandTotalComplete.Task))
                                                                        {

                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }

                                                    // Reached once the time base, volume base and flow
                                                    // rate replies have completed, even if a later reply
                                                    // failed or was skipped.
                                                    IsReadingData = false;
                                                    IsPageEnable = true;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are logged and polling continues with the next pass.
                    ExceptionHelper.GenerateLog("GetDeviceData  - " + ex.ToString(), "Error");
                }
                // One-second pause between passes, which also applies when polling is paused.
                await Task.Delay(1000);

            } while (TXNotificationSubscription != null);
        }

        #region UnitTimeBase

        /// <summary>
        /// Gets the TimeBase Unit
        /// </summary>
        private async Task GetFlowTimeBaseValue()
        {
            try
            {
                // Created before the write so that a reply arriving quickly still finds a source
                // to complete. If the write throws, the new source stays incomplete.
                GetFlowTimeBaseValueComplete = new TaskCompletionSource<bool>();

                // The reply to this query carries address 2 and sets FlowTimeBaseValue.
                string cmd = Constant.COMMAND_TIMEBASE_UNITS_GET;

                // Write the command
                await CharacteristicRX.Write(Encoding.UTF8.GetBytes(cmd));
            }
            catch (Exception ex)
            {
                ExceptionHelper.GenerateLog("GetFlowTimeBaseValue  - " + ex.ToString(), "Error");
            }
        }
        #endregion

        /// <summary>
        /// Gets the VolumeBase Unit
        /// </summary>
        private async Task GetFlowVolumeBaseValue()
        {
            try
            {
                // Its reply carries address 3 and sets FlowVolumeBaseValue.
                GetFlowVolumeBaseValueComplete = new TaskCompletionSource<bool>();

                string cmd = Constant.COMMAND_VOLUMEBASE_UNITS_GET;

                // Write the command
                await CharacteristicRX.Write(Encoding.UTF8.GetBytes(cmd));
            }
            catch (Exception ex)
            {
                ExceptionHelper.GenerateLog("GetFlowVolumeBaseValue  - " + ex.ToString(), "Error");
            }
        }

        /// <summary>
        /// Gets the Total VolumeBase Unit
        /// </summary>
        private async Task GetTotalVolumeBaseValue()
        {
            try
            {
                // Its reply carries address 10 and sets the unit shared by Total and Grand Total.
                GetTotalVolumeBaseValueComplete = new TaskCompletionSource<bool>();

                string cmd = Constant.COMMAND_VOLUMEBASE_TOTAL_UNIT_GET;

                // Write the command
                await CharacteristicRX.Write(Encoding.UTF8.GetBytes(cmd));
            }
            catch (Exception ex)
            {
                ExceptionHelper.GenerateLog("GetTotalVolumeBaseValue  - " + ex.ToString(), "Error");
            }
        }

        /// <summary>
        /// Gets the VolumeGrandTotal data
        /// </summary>
        private async Task GetVolumeGrandTotal()
        {
            try
            {
                // Its reply carries address 24 and sets VolumeGrandTotal.
                GetVolumeGrandTotalComplete = new TaskCompletionSource<bool>();

                string cmd = Constant.COMMAND_VOLUME_GRAND_TOTAL_GET;

                // Write the command
                await CharacteristicRX.Write(Encoding.UTF8.GetBytes(cmd));
            }
            catch (Exception ex)
            {
                ExceptionHelper.GenerateLog("GetVolumeGrandTotal  - " + ex.ToString(), "Error");
            }
        }

        /// <summary>
        /// Gets the VolumeTotal data
        /// </summary>
        private async Task GetVolumeTotal()
        {
            try
            {
                // Its reply carries address 23 and sets VolumeTotal.
                GetVolumeTotalComplete = new TaskCompletionSource<bool>();

                string cmd = Constant.COMMAND_VOLUME_TOTAL_GET;

                // Write the command
                await CharacteristicRX.Write(Encoding.UTF8.GetBytes(cmd));
            }
            catch (Exception ex)
            {
                ExceptionHelper.GenerateLog("GetVolumeTotal  - " + ex.ToString(), "Error");
            }
        }

        /// <summary>
        /// Gets the Current data
        /// </summary>
        private async Task GetCurrent()
        {
            try
            {
                // Queries output channel B. Its reply carries address 60 and is stored as
                // OutputValueChannelB.
                GetCurrentComplete = new TaskCompletionSource<bool>();

                string cmd = Constant.COMMAND_OUTPUT_CHANNEL_B_GET;

                // Write the command
                await CharacteristicRX.Write(Encoding.UTF8.GetBytes(cmd));
            }
            catch (Exception ex)
            {
                ExceptionHelper.GenerateLog("GetCurrent  - " + ex.ToString(), "Error");
            }
        }

        /// <summary>
        /// Gets the Voltage data
        /// </summary>
        private async Task GetVoltage()
        {
            try
            {
                // Queries output channel A. Its reply carries address 40 and is stored as
                // OutputValueChannelA.
                GetVoltageComplete = new TaskCompletionSource<bool>();

                string cmd = Constant.COMMAND_OUTPUT_CHANNEL_A_GET;

                // Write the command
                await CharacteristicRX.Write(Encoding.UTF8.GetBytes(cmd));
            }
            catch (Exception ex)
            {
                ExceptionHelper.GenerateLog("GetVoltage  - " + ex.ToString(), "Error");
            }
        }

        /// <summary>
        /// Gets the flow rate
        /// </summary>
        private async Task GetFlowRate()
        {
            try
            {
                // Its reply carries address 22 and sets FlowRate.
                GetFlowRateComplete = new TaskCompletionSource<bool>();

                string cmd = Constant.COMMAND_FLOW_RATE_USER_UNIT_GET;

                // Write the command
                await CharacteristicRX.Write(Encoding.UTF8.GetBytes(cmd));
            }
            catch (Exception ex)
            {
                ExceptionHelper.GenerateLog("GetFlowRate  - " + ex.ToString(), "Error");
            }
        }

        /// <summary>
        /// This method is used to reset the Total data
        /// </summary>
        private async Task ResetTotalData()
        {
            // Writes the reset and then waits for the "$sot," reply with address 25. The
            // confirmation popup is shown only when both steps report success.
            if (await DeviceHelper.GattTask(ResetTotal()))
            {
                // ResetTotalComplete is assigned inside ResetTotal before its write, so it exists
                // by the time this line runs.
                if (await DeviceHelper.GattTask(ResetTotalComplete.Task))
                {
                    // Display Confirmation popup
                    DisplayPopupMessage("Confirmation", "Total has been reset.", "Close");
                }
            }
        }

        /// <summary>
        /// This method is used to reset the Grand Total & Total data
        /// </summary>
        private async Task ResetGrandTotalData()
        {
            // Same two-step pattern as ResetTotalData, waiting for the "$sot," reply with address
            // 26.
            if (await DeviceHelper.GattTask(ResetGrandTotal()))
            {
                if (await DeviceHelper.GattTask(ResetGrandTotalComplete.Task))
                {
                    // Display Confirmation popup
                    DisplayPopupMessage("Confirmation", "Grand Total and Total have been reset.", "Close");
                }
            }
        }

        /// <summary>
        /// This method is used to reset total.
        /// </summary>
        private async Task ResetTotal()
        {
            try
            {
                // Created before the write so that the acknowledgement handled in
                // GetCharacteristicData has a source to complete.
                ResetTotalComplete = new TaskCompletionSource<bool>();

                // The single placeholder in the set command is filled with "1".
                string cmd = string.Format(Constant.COMMAND_RESET_TOTAL_SET, "1");
                // Write the command
                await CharacteristicRX.Write(Encoding.UTF8.GetBytes(cmd));
            }
            catch (Exception ex)
            {
                ExceptionHelper.GenerateLog("ResetTotal  - " + ex.ToString(), "Error");
                // A write failure is reported to the user here; the caller then awaits a source
                // that no reply will complete.
                DisplayPopupMessage("Error", "Failed to Reset Total.", "Close");
            }
        }

        /// <summary>
        /// This method is used to reset grand total.
        /// </summary>
        private async Task ResetGrandTotal()
        {
            try
            {
                // Created before the write so that the address 26 acknowledgement can complete it.
                ResetGrandTotalComplete = new TaskCompletionSource<bool>(); 

                string cmd = string.Format(Constant.COMMAND_RESET_GRAND_TOTAL_SET, "1");
                // Write the command
                await CharacteristicRX.Write(Encoding.UTF8.GetBytes(cmd));
            }
            catch (Exception ex)
            {
                ExceptionHelper.GenerateLog("ResetGrandTotal  - " + ex.ToString(), "Error");
                DisplayPopupMessage("Error", "Failed to Reset Grand Total and Total.", "Close");
            }
        }

        /// <summary>
        /// This method is used to enable the TX notification to get the value.
        /// </summary>
        public void EnableTXNotifications()
        {
            // Every notification is decoded as UTF-8 text and routed through the Value setter into
            // GetCharacteristicData. The stored subscription is also what keeps the GetDeviceData
            // loop running.
            TXNotificationSubscription = CharacteristicTX
              .WhenNotificationReceived()
              .Subscribe(x => SetReadValue(x, true));
        }

        /// <summary>
        /// This method is used to disable the TX notification.
        /// </summary>
        public void DisableTXNotifications()
        {
            // Disposing stops the notification handler, and clearing the field makes the polling
            // loop exit after its current pass.
            TXNotificationSubscription?.Dispose();
            TXNotificationSubscription = null;
        }

        /// <summary>
        /// This method is used to set read value.
        /// </summary>
        private void SetReadValue(CharacteristicGattResult result, bool fromUtf8)
        {
            // Notifications without data are ignored, leaving Value and any partial reply
            // untouched.
            if (result.Data != null)
            {
                // With fromUtf8 false the bytes would be shown as hex pairs, for example bytes 1
                // and 42 become "01-2A". The only caller in this class passes true.
                Value = fromUtf8
                    ? Encoding.UTF8.GetString(result.Data, 0, result.Data.Length)
                    : BitConverter.ToString(result.Data);
            }
        }

        /// <summary>
        /// This method is used to split the characteristic data.
        /// </summary>
        private string GetCharacteristicData(string value)
        {
            // Stays empty unless a complete "$got," reply with a known address is parsed. If a
            // chunk holds several replies, the last one wins.
            string retValue = string.Empty;

            if (!string.IsNullOrEmpty(value))
            {
                // Scans one character at a time so that replies can start or end anywhere inside a
                // notification.
                char[] charArray = value.ToCharArray();

                foreach (char item in charArray)
                {
                    // A '$' always starts a new reply and discards any partial one. Characters
                    // that arrive before the first '$' are ignored because the builder is empty.
                    if (item == '$')
                    {
                        strBuilder.Clear();
                        strBuilder.Append(item);
                    }
                    else if (strBuilder.Length > 0)
                    {
                        // The '\r' ends a reply and is not appended, so the parsed text holds no
                        // line ending.
                        if (item == '\r')
                        {
                            // "$got," replies answer the query commands; "$sot," replies
                            // acknowledge the reset commands. Any other prefix is discarded.
                            if (strBuilder.ToString().StartsWith("$got,"))
                            {
                                string address = GetAddressValue(strBuilder.ToString());
                                // Addresses are compared as text: Convert.ToString(40) is "40".
                                // For example, "$got,40,3.2" gives address "40" and value "3.2".
                                if (address == Convert.ToString(40))
                                {
                                    retValue = GetActualValue(strBuilder.ToString());
                                    DeviceModel.OutputValueChannelA = retValue;
                                    GetVoltageComplete?.TrySetResult(true);
                                }
                                else if (address == Convert.ToString(60))
                                {
                                    retValue = GetActualValue(strBuilder.ToString());
                                    DeviceModel.OutputValueChannelB = retValue;
                                    GetCurrentComplete?.TrySetResult(true);
                                }
                                else if (address == Convert.ToString(22))
                                {
                                    retValue = GetActualValue(strBuilder.ToString());
                                    DeviceModel.FlowRate = retValue;
                                    GetFlowRateComplete?.TrySetResult(true);
                                }
                                else if (address == Convert.ToString(23))
                                {
                                    retValue = GetActualValue(strBuilder.ToString());
                                    DeviceModel.VolumeTotal = retValue;
                                    GetVolumeTotalComplete?.TrySetResult(true);
                                }
                                else if (address == Convert.ToString(24))
                                {
                                    retValue = GetActualValue(strBuilder.ToString());
                                    DeviceModel.VolumeGrandTotal = retValue;
                                    GetVolumeGrandTotalComplete?.TrySetResult(true);
                                }
                                else if (address == Convert.ToString(2))
                                {
                                    retValue = GetActualValue(strBuilder.ToString());
                                    DeviceModel.FlowTimeBaseValue = retValue;
                                    // The unit string is rebuilt from both base values each time
                                    // either one arrives. Because the time base is queried first,
                                    // this first build uses the volume base stored on the previous
                                    // pass.
                                    DeviceModel.FlowRateUnit = DataConversionHelper.GetVolumeBaseUnit(DeviceModel.FlowVolumeBaseValue) + "/" + DataConversionHelper.GetTimeBaseUnit(DeviceModel.FlowTimeBaseValue);
                                    GetFlowTimeBaseValueComplete?.TrySetResult(true);
                                }
                                else if (address == Convert.ToString(3))
                                {
                                    retValue = GetActualValue(strBuilder.ToString());
                                    DeviceModel.FlowVolumeBaseValue = retValue;
                                    // Rebuilt here as well, so once both base replies of a pass
                                    // have arrived the flow rate unit reflects both.
                                    DeviceModel.FlowRateUnit = DataConversionHelper.GetVolumeBaseUnit(DeviceModel.FlowVolumeBaseValue) + "/" + DataConversionHelper.GetTimeBaseUnit(DeviceModel.FlowTimeBaseValue);
                                    GetFlowVolumeBaseValueComplete?.TrySetResult(true);
                                }
                                else if (address == Convert.ToString(10))
                                {
                                    retValue = GetActualValue(strBuilder.ToString());
                                    DeviceModel.TotalVolumeBaseValue = retValue;
                                    // Total and Grand Total share the one unit reported at address
                                    // 10.
                                    DeviceModel.VolumeTotalUnit = DataConversionHelper.GetVolumeBaseUnit(DeviceModel.TotalVolumeBaseValue);
                                    DeviceModel.VolumeGrandTotalUnit = DataConversionHelper.GetVolumeBaseUnit(DeviceModel.TotalVolumeBaseValue);
                                    GetTotalVolumeBaseValueComplete?.TrySetResult(true);
                                }
                            }
                            else if (strBuilder.ToString().StartsWith("$sot,"))
                            {
                                // Acknowledgements carry no value; only the address is used to
                                // pick which reset source to complete.
                                string address = GetAddressValue(strBuilder.ToString());
                                if (address == Convert.ToString(25))
                                {
                                    ResetTotalComplete?.TrySetResult(true);
                                }
                                else if (address == Convert.ToString(26))
                                {
                                    ResetGrandTotalComplete?.TrySetResult(true);
                                }
                            }

                            // The builder is cleared after every terminated reply, whether or not
                            // it was recognised, so the next reply starts clean.
                            strBuilder.Clear();
                        }
                        else
                        {
                            // Reached only while a reply is open, that is, after a '$' and before
                            // its '\r'.
                            strBuilder.Append(item);
                        }
                    }
                }
            }

            // Passed back to the Value setter, so Value ends up as the last parsed reading or as
            // an empty string.
            return retValue;
        }

        /// <summary>
        /// This method is used to get the address value.
        /// </summary>
        private string GetAddressValue(string value)
        {
            // An empty result matches none of the addresses tested by the caller, so malformed
            // replies are ignored.
            string number = string.Empty;

            if (!string.IsNullOrEmpty(value))
            {
                if (value.StartsWith("$got,") || value.StartsWith("$sot,"))
                {
                    // "$got,22,12.5" splits into "$got", "22" and "12.5". The address is the
                    // second field, here "22".
                    string[] array = value.Split(',');

                    //check array length
                    if (array.Length >= 2)
                    {
                        // Any field after the address is ignored here, so this works for
                        // value-less "$sot," replies as well.
                        number = array[1];
                    }
                }
            }

            return number;
        }

        /// <summary>
        /// This method is used to get the actual value.
        /// </summary>
        private string GetActualValue(string value)
        {
            // Only "$got," replies carry a value, so anything else yields an empty string.
            string number = string.Empty;

            if (!string.IsNullOrEmpty(value) && value.StartsWith("$got,"))
            {
                string[] array = value.Split(',');

                //check array length
                if (array.Length >= 3)
                {
                    // Takes only the third field. For "$got,22" there are just two fields and an
                    // empty string is returned.
                    number = array[2];
                }
            }

            return number;
        }

        /// <summary>
        /// This method is used to navigate to Device Scan Page.
        /// </summary>
        private async Task NavigateToDeviceScanPageAsync()
        {
            // Polling is paused before the prompt so that no queries run while the user decides.
            DeviceModel.IsDataPolling = false;

            bool answer = await Application.Current.MainPage.DisplayAlert
           ("Disconnect Device", "Are you sure you want to disconnect from this device?", "Yes", "No");

            if (answer)
            {
                // Navigate to Device Scan Page
                await DeviceHelper.NavigateToDeviceScanPage();

                // The connection is cancelled only after navigation completes, and only if the
                // device still reports itself as connected.
                if (device.Status == ConnectionStatus.Connected)
                {
                    device.CancelConnection();
                }
            }
            else
            {
                // Declining the disconnect resumes polling for the next pass of GetDeviceData.
                DeviceModel.IsDataPolling = true;
            }
        }

        /// <summary>
        /// This method is used to navigate to Device Data Configuration Page.
        /// </summary>
        private async Task TabMenuPageAsync()
        {
            // If any popup is already open, the call returns without pushing the configuration
            // page again or pausing polling.
            if (PopupNavigation.Instance.PopupStack.Count > 0)
                return;

            // The configuration page was built once in the constructor and is reused.
            // Menu_Disappearing turns polling back on when it closes.
            DeviceModel.IsDataPolling = false;

            // Device Configuration Page Navigation
            await PopupNavigation.Instance.PushAsync(menu, true);
        }

        /// <summary>
        /// This method is used to check the pop up closed event
        /// </summary>
        private void Menu_Disappearing(object sender, EventArgs e)
        {
            // Raised whenever the reused configuration popup disappears, so polling resumes
            // however it was closed.
            DeviceModel.IsDataPolling = true;
        }

        /// <summary>
        /// This method display the popup message
        /// </summary>
        private void DisplayPopupMessage(string title, string message, string cancel)
        {
            // Posts the alert to the main thread, since the reset flows call this from Task.Run
            // worker threads. The caller does not wait for the alert to close.
            Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
            {
                await App.Current.MainPage.DisplayAlert(title, message, cancel);
            });
        }
    }
}
