/*
 * Reads and writes a flow device's system settings over Bluetooth LE using a text command
 * protocol. Commands are written as UTF-8 strings to CharacteristicRX, and replies arrive as
 * notifications on CharacteristicTX. The constructor subscribes to those notifications, and each
 * chunk passes through the Value setter into GetCharacteristicData. That parser assembles frames
 * from '$' to '\r', copies values into SystemSettingsModel and completes the TaskCompletionSource
 * paired with each command. The batch read and write methods first send every command in a fixed
 * order, then await the completions in that same order, and toggle the busy and opacity properties
 * that lock the page.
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
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace GalreVo.ViewModels
{
    /// <summary>
    /// View model for the system settings page; it shares one SystemSettingsModel with the view and
    /// mutates it both from user edits and from device replies.
    /// </summary>
    public class SystemSettingsViewModel : BaseViewModel
    {
        /// <summary>
        /// Popup menu page built once in the constructor and pushed again on each tap.
        /// </summary>
        private ConfigurationPage menu;
        private readonly IDevice device;
        /// <summary>
        /// Holds the frame being assembled across notifications, so a reply split over several
        /// notification chunks is joined before it is parsed; only GetCharacteristicData reads or
        /// clears it.
        /// </summary>
        private StringBuilder strBuilder = new StringBuilder();
        /// <summary>
        /// Starts at 0.5 because the constructor immediately begins a read that dims the page; it
        /// is set back to 1 when a read or write batch ends.
        /// </summary>
        private double pageBackgroundOpacityStatus = 0.5;
        /// <summary>
        /// Kept so the notification subscription can be disposed by whoever owns this view model.
        /// </summary>
        public IDisposable TXNotificationSubscription;
        public IGattCharacteristic CharacteristicTX { get; set; }
        public IGattCharacteristic CharacteristicRX { get; set; }
        public SystemSettingsModel SystemSettingsModel { get; set; }
        public ICommand SystemSettingsSetCommand { get; }
        public ICommand TapCommandBackPageNavigation { get; set; }
        public ICommand KFactorUnfocused { get; }
        public ICommand MaxFlowRateUnfocused { get; }
        public ICommand BluetoothNameUnfocused { get; }
        public ICommand TapCommand { get; }
        string value;
        /// <summary>
        /// The setter does not store the incoming text: it runs the text through the frame parser
        /// and stores the parser's result, which is the last "$got" value completed in that chunk,
        /// or empty when the chunk completed no read reply.
        /// </summary>
        public string Value
        {
            get => value;
            set
            {
                var stringVal = GetCharacteristicData(value);
                this.RaiseAndSetIfChanged(ref this.value, stringVal);
            }
        }
        /// <summary>
        /// Busy flags for the view: a read batch sets IsReadingData and a write batch sets
        /// IsWritingData, each together with IsPageEnable false; both batch methods clear them
        /// again when they finish.
        /// </summary>
        private bool isReadingData;
        public bool IsReadingData
        {
            get => isReadingData;
            private set => this.RaiseAndSetIfChanged(ref isReadingData, value);
        }

        private bool isWritingData;
        public bool IsWritingData
        {
            get => isWritingData;
            private set => this.RaiseAndSetIfChanged(ref isWritingData, value);
        }

        /// <summary>
        /// False while a batch is running, so the view can block input during device traffic.
        /// </summary>
        private bool isPageEnable;
        public bool IsPageEnable
        {
            get => isPageEnable;
            private set => this.RaiseAndSetIfChanged(ref isPageEnable, value);
        }

        /// <summary>
        /// Backed by the same field that starts at 0.5; 0.5 marks a batch in progress and 1 marks
        /// an idle page.
        /// </summary>
        public double PageBackgroundOpacity
        {
            get => pageBackgroundOpacityStatus;
            private set => this.RaiseAndSetIfChanged(ref pageBackgroundOpacityStatus, value);
        }
        public string DeviceName { get; set; }

        #region Task Completion Source flags
        /// <summary>
        /// One completion source per command. Each is created immediately before its command is
        /// written and completed by the parser when the matching "$sot" reply (for the Set sources)
        /// or "$got" reply (for the Get sources) arrives. Awaiting one before its command has been
        /// sent would hit null.
        /// </summary>
        TaskCompletionSource<bool> SetKFactorComplete;
        TaskCompletionSource<bool> SetFilterSensitivityComplete;
        TaskCompletionSource<bool> SetFlowVolumeBaseValueComplete;
        TaskCompletionSource<bool> SetFlowTimeBaseValueComplete;
        TaskCompletionSource<bool> SetMaxFlowVolumeBaseValueComplete;
        TaskCompletionSource<bool> SetMaxFlowTimeBaseValueComplete;
        TaskCompletionSource<bool> SetMaxFlowRateComplete;
        TaskCompletionSource<bool> SetTotalVolumeBaseValueComplete;
        TaskCompletionSource<bool> SetBluetoothNameComplete;
        TaskCompletionSource<bool> GetKFactorComplete;
        TaskCompletionSource<bool> GetFilterSensitivityComplete;
        TaskCompletionSource<bool> GetFlowVolumeBaseValueComplete;
        TaskCompletionSource<bool> GetFlowTimeBaseValueComplete;
        TaskCompletionSource<bool> GetMaxFlowVolumeBaseValueComplete;
        TaskCompletionSource<bool> GetMaxFlowTimeBaseValueComplete;
        TaskCompletionSource<bool> GetMaxFlowRateComplete;
        TaskCompletionSource<bool> GetTotalVolumeBaseValueComplete;
        TaskCompletionSource<bool> GetBluetoothNameComplete;
        #endregion

        /// <summary>
        /// Copies the connection, device name and characteristics from the scan result. It then
        /// subscribes to notifications before any command is sent, so no reply is missed, and
        /// starts the first read of all settings.
        /// </summary>
        public SystemSettingsViewModel(SystemSettingsModel systemSettingsModel, ScanResultViewModel scanResultViewModel)
        {
            device = scanResultViewModel.Device;
            DeviceName = scanResultViewModel.LocalName;
            CharacteristicTX = scanResultViewModel.CharacteristicTX;
            CharacteristicRX = scanResultViewModel.CharacteristicRX;

            // Every notification chunk is decoded as UTF-8 and handed to the Value setter, which
            // drives the parser; errors from the notification stream are shown to the user as an
            // alert with the exception text.
            TXNotificationSubscription = CharacteristicTX.WhenNotificationReceived().Subscribe(
                  x => SetReadValue(x, true),
                  ex =>
                  {
                      UserDialogs.Instance.Alert(ex.ToString(), null, null);
                  });

            SystemSettingsModel = systemSettingsModel;
            // The device type string and the power source drive which settings are read and
            // written: the total volume base is handled only for "RT50", and the max flow group
            // only when IsMaxFlowRateSupported is true.
            SystemSettingsModel.IsRT50Device = scanResultViewModel.DeviceType == "RT50";
            SystemSettingsModel.PowerSource = scanResultViewModel.PowerSource;
            // For an "RT50" device, max flow is supported only when PowerSource is "1" or "2";
            // every other device type always supports it. For example, "RT50" with PowerSource "3"
            // skips all three max flow reads and writes.
            if (SystemSettingsModel.IsRT50Device)
            {
                if (SystemSettingsModel.PowerSource == "1")
                {
                    SystemSettingsModel.IsMaxFlowRateSupported = true;
                }
                else if (SystemSettingsModel.PowerSource == "2")
                {
                    SystemSettingsModel.IsMaxFlowRateSupported = true;
                }
                else
                {
                    SystemSettingsModel.IsMaxFlowRateSupported = false;
                }
            }
            else
            {
                SystemSettingsModel.IsMaxFlowRateSupported = true;
            }
            // Built once and reused; TabMenuPageAsync pushes this same instance.
            menu = new ConfigurationPage(scanResultViewModel, ScreenName.SystemSettingsPage);
            // The initial read runs on the thread pool and is not awaited, so the constructor
            // returns at once; the busy flags signal to the view when the read has finished.
            Task.Run(async () => { return await GetSystemSettingData(); });

            // Apply new command
            SystemSettingsSetCommand = ReactiveCommand.Create(() =>
            {
                // The save runs on the thread pool and is not awaited, so the command finishes
                // before the device has replied; progress is visible only through the busy flags
                // and the final toast.
                Task.Run(async () => { return await SetSystemSettingData(); });
            });

            TapCommandBackPageNavigation = ReactiveCommand.Create(async () =>
            {
                await DeviceHelper.NavigateToDeviceDataPage();
            });

            TapCommand = ReactiveCommand.Create(async () => { await TabMenuPageAsync(); });
            // Each unfocused command restores the last value read from the device when the user
            // leaves the box empty. A non-empty edit is kept as typed, and the save path skips
            // these three settings while they are empty.
            KFactorUnfocused = ReactiveCommand.Create(() =>
            {
                // To revert entered text, if nothing in the text-box (No reset by defalut for this text).
                if (string.IsNullOrEmpty(SystemSettingsModel.KFactor))
                {
                    SystemSettingsModel.KFactor = SystemSettingsModel.KFactorActualValue;
                }
            });

            MaxFlowRateUnfocused = ReactiveCommand.Create(() =>
            {
                // To revert entered text, if nothing in the text-box (No reset by defalut for this text).
                if (string.IsNullOrEmpty(SystemSettingsModel.MaxFlowRate))
                {
                    SystemSettingsModel.MaxFlowRate = SystemSettingsModel.MaxFlowRateActualValue;
                }
            });

            BluetoothNameUnfocused = ReactiveCommand.Create(() =>
            {
                // To revert entered text, if nothing in the text-box (No reset by defalut for this text).
                if (string.IsNullOrEmpty(SystemSettingsModel.BluetoothName))
                {
                    SystemSettingsModel.BluetoothName = SystemSettingsModel.BlueToothNameActualValue;
                }
            });
        }
        /// <summary>
        /// Sends every changed setting and then waits for every acknowledgement, stopping at the
        /// first failure. On success it rereads all settings, which also clears the change flags,
        /// and shows a toast. Any other outcome falls through to the lines at the end, which unlock
        /// the page and return false.
        /// </summary>
        private async Task<bool> SetSystemSettingData() //Write / Set Value
        {
            try
            {
                // Notification
                if (!CharacteristicTX.IsNotifying)
                {
                    await CharacteristicTX.EnableNotifications();
                }

                // The batch needs write-with-response on RX and notify on TX; without both,
                // nothing is sent and the method returns false.
                if (CharacteristicRX.CanWriteWithResponse() && CharacteristicTX.CanNotify())
                {
                    PageBackgroundOpacity = 0.5;
                    IsReadingData = false;
                    IsWritingData = true;
                    IsPageEnable = false;
                    // isSuccess chains the steps: once a GattTask result is false, every later
                    // write and wait is skipped.
                    var isSuccess = true;
                    // Phase one writes the commands. KFactor, max flow rate, max flow time, max
                    // flow volume and Bluetooth name are sent only when changed and non-empty;
                    // filter sensitivity and flow time and volume need only the changed flag.
                    if (SystemSettingsModel.IsKFactorChanged && !string.IsNullOrEmpty(SystemSettingsModel.KFactor))
                    {
                        isSuccess = await DeviceHelper.GattTask(SetKFactor());
                    }

                    if (isSuccess && SystemSettingsModel.IsFilterSensitivityChanged)
                    {
                        isSuccess = await DeviceHelper.GattTask(SetFilterSensitivity());
                    }

                    if (isSuccess && SystemSettingsModel.IsFlowTimeBaseValueChanged)
                    {
                        isSuccess = await DeviceHelper.GattTask(SetFlowTimeBaseValue());
                    }

                    if (isSuccess && SystemSettingsModel.IsFlowVolumeBaseValueChanged)
                    {
                        isSuccess = await DeviceHelper.GattTask(SetFlowVolumeBaseValue());
                    }

                    // The three max flow settings are sent only when the device supports them, in
                    // the order rate, time base, volume base.
                    if (isSuccess)
                    {
                        if (SystemSettingsModel.IsMaxFlowRateSupported)
                        {
                            if (SystemSettingsModel.IsMaxFlowRateChanged && !string.IsNullOrEmpty(SystemSettingsModel.MaxFlowRate))
                            {
                                isSuccess = await DeviceHelper.GattTask(SetMaxFlowRate());
                            }

                            if (isSuccess && SystemSettingsModel.IsMaxFlowTimeBaseValueChanged && !string.IsNullOrEmpty(SystemSettingsModel.MaxFlowTimeBaseValue))
                            {
                                isSuccess = await DeviceHelper.GattTask(SetMaxFlowTimeBaseValue());
                            }

                            if (isSuccess && SystemSettingsModel.IsMaxFlowVolumeBaseValueChanged && !string.IsNullOrEmpty(SystemSettingsModel.MaxFlowVolumeBaseValue))
                            {
                                isSuccess = await DeviceHelper.GattTask(SetMaxFlowVolumeBaseValue());
                            }
                        }
                    }
                    if (isSuccess)
                    {
                        // The total volume base is written only to an "RT50" device.
                        if (SystemSettingsModel.IsRT50Device && SystemSettingsModel.IsVolumeBaseTotalValueChanged)
                        {
                            isSuccess = await DeviceHelper.GattTask(SetTotalVolumeBaseValue());
                        }

                        if (isSuccess && SystemSettingsModel.IsBluetoothNameChanged && !string.IsNullOrEmpty(SystemSettingsModel.BluetoothName))
                        {
                            isSuccess = await DeviceHelper.GattTask(SetBluetoothName());
                        }
                    }
                    // Phase two waits for the acknowledgements. Each condition here repeats the
                    // matching condition from phase one exactly, so every awaited source is one
                    // that phase one created. If the two ever differ, a source that was never
                    // created is null and awaiting it throws, which ends up in the catch.
                    if (isSuccess)
                    {
                        if (SystemSettingsModel.IsKFactorChanged && !string.IsNullOrEmpty(SystemSettingsModel.KFactor))
                        {
                            // An acknowledgement can arrive before it is awaited; the completion
                            // source keeps the result, so awaiting it afterwards still returns at
                            // once.
                            isSuccess = await DeviceHelper.GattTask(SetKFactorComplete.Task);
                        }
                        if (isSuccess && SystemSettingsModel.IsFilterSensitivityChanged)
                        {
                            isSuccess = await DeviceHelper.GattTask(SetFilterSensitivityComplete.Task);
                        }
                        if (isSuccess && SystemSettingsModel.IsFlowTimeBaseValueChanged)
                        {
                            isSuccess = await DeviceHelper.GattTask(SetFlowTimeBaseValueComplete.Task);
                        }
                        if (isSuccess && SystemSettingsModel.IsFlowVolumeBaseValueChanged)
                        {
                            isSuccess = await DeviceHelper.GattTask(SetFlowVolumeBaseValueComplete.Task);
                        }

                        if (isSuccess)
                        {
                            if (SystemSettingsModel.IsMaxFlowRateSupported)
                            {
                                if (SystemSettingsModel.IsMaxFlowRateChanged && !string.IsNullOrEmpty(SystemSettingsModel.MaxFlowRate))
                                {
                                    isSuccess = await DeviceHelper.GattTask(SetMaxFlowRateComplete.Task);
                                }
                                if (isSuccess && SystemSettingsModel.IsMaxFlowTimeBaseValueChanged && !string.IsNullOrEmpty(SystemSettingsModel.MaxFlowTimeBaseValue))
                                {
                                    isSuccess = await DeviceHelper.GattTask(SetMaxFlowTimeBaseValueComplete.Task);
                                }
                                if (isSuccess && SystemSettingsModel.IsMaxFlowVolumeBaseValueChanged && !string.IsNullOrEmpty(SystemSettingsModel.MaxFlowVolumeBaseValue))
                                {
                                    isSuccess = await DeviceHelper.GattTask(SetMaxFlowVolumeBaseValueComplete.Task);
                                }
                            }
                        }

                        if (isSuccess)
                        {
                            if (SystemSettingsModel.IsRT50Device && SystemSettingsModel.IsVolumeBaseTotalValueChanged)
                            {
                                isSuccess = await DeviceHelper.GattTask(SetTotalVolumeBaseValueComplete.Task);
                            }
                            if (isSuccess && SystemSettingsModel.IsBluetoothNameChanged && !string.IsNullOrEmpty(SystemSettingsModel.BluetoothName))
                            {
                                isSuccess = await DeviceHelper.GattTask(SetBluetoothNameComplete.Task);
                            }
                        }

                        // The reread refreshes the model with what the device now holds, resets
                        // the busy flags and clears the change flags; the success toast appears
                        // only when the reread also succeeds.
                        if (isSuccess && await GetSystemSettingData())
                        {
                            UserDialogs.Instance.Toast("System Settings have been saved.");
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A save failure is logged only; unlike a read failure, no popup is shown.
                ExceptionHelper.GenerateLog("SetSystemSettingData  - " + ex.ToString(), "Error");
            }
            // Reached on every failure path: a capability check that failed, a step that returned
            // false, a failed reread or an exception. It restores the idle page state.
            IsWritingData = false;
            IsReadingData = false;
            IsPageEnable = true;
            PageBackgroundOpacity = 1;

            return false;
        }

        /// <summary>
        /// Each Set method creates its completion source before writing. A "$sot" reply that
        /// arrives during the write then finds the source, instead of hitting null and being
        /// dropped by the ?. in the parser.
        /// </summary>
        private async Task SetKFactor()
        {
            // Set KFactor
            SetKFactorComplete = new TaskCompletionSource<bool>();
            // The template from Constant is filled with the current model text and sent as UTF-8
            // bytes; no validation or conversion of the value happens here.
            var command = string.Format(Constant.COMMAND_KFACTOR_SET, SystemSettingsModel.KFactor);
            var data = Encoding.UTF8.GetBytes(command);

            // Completes when the write itself finishes. The device's acknowledgement is signalled
            // separately through SetKFactorComplete.
            await CharacteristicRX.Write(data);
        }

        private async Task SetFilterSensitivity()
        {
            // Set Filter Sensitivity
            SetFilterSensitivityComplete = new TaskCompletionSource<bool>();
            // The raw DigitalFilterSensitivity text is sent, and the parser keeps it in step with
            // the selected list entry whenever a read reply arrives.
            var command = string.Format(Constant.COMMAND_FILTER_SENSITIVITY_SET, SystemSettingsModel.DigitalFilterSensitivity);
            var data = Encoding.UTF8.GetBytes(command);

            await CharacteristicRX.Write(data);
        }

        private async Task SetFlowVolumeBaseValue()
        {
            // Set FlowVolumeBase
            SetFlowVolumeBaseValueComplete = new TaskCompletionSource<bool>();
            var command = string.Format(Constant.COMMAND_FLOW_VOLUMEBASE_UNITS_SET, SystemSettingsModel.FlowVolumeBaseValue);
            var data = Encoding.UTF8.GetBytes(command);

            await CharacteristicRX.Write(data);
        }

        private async Task SetFlowTimeBaseValue()
        {
            // Set FlowTimeBase
            SetFlowTimeBaseValueComplete = new TaskCompletionSource<bool>();
            var command = string.Format(Constant.COMMAND_FLOW_TIMEBASE_UNITS_SET, SystemSettingsModel.FlowTimeBaseValue);
            var data = Encoding.UTF8.GetBytes(command);

            await CharacteristicRX.Write(data);
        }

        private async Task SetMaxFlowVolumeBaseValue()
        {
            // Set MaxFlowVolumeBase
            SetMaxFlowVolumeBaseValueComplete = new TaskCompletionSource<bool>();
            var command = string.Format(Constant.COMMAND_MAX_FLOW_VOLUMEBASE_UNITS_SET, SystemSettingsModel.MaxFlowVolumeBaseValue);
            var data = Encoding.UTF8.GetBytes(command);

            await CharacteristicRX.Write(data);
        }

        private async Task SetMaxFlowTimeBaseValue()
        {
            // Set MaxFlowtimeBase
            SetMaxFlowTimeBaseValueComplete = new TaskCompletionSource<bool>();
            var command = string.Format(Constant.COMMAND_MAX_FLOW_TIMEBASE_UNITS_SET, SystemSettingsModel.MaxFlowTimeBaseValue);
            var data = Encoding.UTF8.GetBytes(command);

            await CharacteristicRX.Write(data);
        }

        private async Task SetMaxFlowRate()
        {
            // Set Max Flow rate
            SetMaxFlowRateComplete = new TaskCompletionSource<bool>();
            var command = string.Format(Constant.COMMAND_MAX_FLOW_RATE_SET, SystemSettingsModel.MaxFlowRate);
            var data = Encoding.UTF8.GetBytes(command);

            await CharacteristicRX.Write(data);
        }

        private async Task SetTotalVolumeBaseValue()
        {
            // Set Total Volume Base value
            SetTotalVolumeBaseValueComplete = new TaskCompletionSource<bool>();
            // Only SetSystemSettingData calls this, and it does so only for an "RT50" device.
            var command = string.Format(Constant.COMMAND_TOTAL_VOLUMEBASE_UNIT_SET, SystemSettingsModel.TotalVolumeBaseValue);
            var data = Encoding.UTF8.GetBytes(command);

            await CharacteristicRX.Write(data);
        }

        private async Task SetBluetoothName()
        {
            // Set Bluetooth Name
            SetBluetoothNameComplete = new TaskCompletionSource<bool>();
            // The name is inserted into the command as typed. A name that contains a comma is
            // later read back only up to that comma, because the parser splits replies on commas.
            var command = string.Format(Constant.COMMAND_BLUETOOTH_NAME_SET, SystemSettingsModel.BluetoothName);
            var data = Encoding.UTF8.GetBytes(command);

            await CharacteristicRX.Write(data);
        }

        /// <summary>
        /// Opens the menu popup only when no popup is already showing, so repeated taps never stack
        /// several copies of it.
        /// </summary>
        private async Task TabMenuPageAsync()
        {
            if (PopupNavigation.Instance.PopupStack.Count > 0)
            {
                return;
            }
            await PopupNavigation.Instance.PushAsync(menu, true);
        }

        /// <summary>
        /// Dispatches the alert to the main thread, because the read and write batches run on
        /// thread-pool threads where the UI must not be touched.
        /// </summary>
        private void DisplayPopupMessage(string title, string message, string cancel)
        {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
            {
                await Application.Current.MainPage.DisplayAlert(title, message, cancel);
            });
        }


        #region Private Methods

        /// <summary>
        /// The subscription always passes true, so the data is decoded as UTF-8 text; with false it
        /// would become dash-separated hex pairs such as "0A-1F". A notification with null data
        /// leaves Value unchanged.
        /// </summary>
        private void SetReadValue(CharacteristicGattResult result, bool fromUtf8)
        {
            if (result.Data != null)
            {
                Value = fromUtf8
                    ? Encoding.UTF8.GetString(result.Data, 0, result.Data.Length)
                    : BitConverter.ToString(result.Data);
            }
        }

        /// <summary>
        /// Streams characters into strBuilder. A '$' starts a new frame and discards any unfinished
        /// one, characters before the first '$' are ignored, and '\r' ends the frame, which is then
        /// dispatched by prefix and address. Example: the chunk "$got,101,5.25\r" builds
        /// "$got,101,5.25", whose address is "101" and value "5.25", so KFactor and
        /// KFactorActualValue become "5.25" and the method returns "5.25".
        /// </summary>
        private string GetCharacteristicData(string value)
        {
            var valueString = string.Empty;
            if (!string.IsNullOrEmpty(value))
            {
                var characters = value.ToCharArray();
                foreach (var character in characters)
                {
                    // Restarting on '$' means a frame cut off by a new frame is dropped rather
                    // than merged with the new one.
                    if (character == '$')
                    {
                        strBuilder.Clear();
                        strBuilder.Append(character);
                    }
                    else if (strBuilder.Length != 0)
                    {
                        // Until the '\r' arrives, the frame stays in strBuilder; the next
                        // notification chunk continues it.
                        if (character == '\r')
                        {
                            // A "$got" frame is a read reply that carries a value in its third
                            // field. A "$sot" frame is a write acknowledgement, and only its
                            // address is used.
                            if (strBuilder.ToString().StartsWith("$got,"))
                            {
                                var addressValue = GetAddressValue(strBuilder.ToString());
                                // Addresses are compared as text. Convert.ToString(03) is "3", so
                                // only an address field of exactly "3" matches that branch, and
                                // the same holds for "2" and "1".
                                if (addressValue == Convert.ToString(101))
                                {
                                    // KFactor get response
                                    valueString = GetActualValue(strBuilder.ToString());
                                    // The actual-value copy is what the unfocused command restores
                                    // when the text box is left empty.
                                    SystemSettingsModel.KFactor = valueString;
                                    SystemSettingsModel.KFactorActualValue = valueString;
                                    GetKFactorComplete?.TrySetResult(true);
                                }
                                else if (addressValue == Convert.ToString(102))
                                {
                                    // Filter Sensitivity get response
                                    valueString = GetActualValue(strBuilder.ToString());
                                    // Convert.ToInt32 throws FormatException when the value field
                                    // is empty or not numeric. A number that is missing from the
                                    // list gives the default pair (key 0, null text) as the
                                    // selection. The model's list must really be a List, or the
                                    // cast throws.
                                    SystemSettingsModel.SelectedDigitalFilterSensitivity = GetEnumValue(Convert.ToInt32(valueString), (List<KeyValuePair<int, string>>)SystemSettingsModel.DigitalFilterSensitivityList);
                                    SystemSettingsModel.DigitalFilterSensitivity = valueString;
                                    GetFilterSensitivityComplete?.TrySetResult(true);
                                }
                                else if (addressValue == Convert.ToString(03))
                                {
                                    // Flow volume get response
                                    valueString = GetActualValue(strBuilder.ToString());
                                    SystemSettingsModel.SelectedFlowVolumeBase = GetEnumValue(Convert.ToInt32(valueString), (List<KeyValuePair<int, string>>)SystemSettingsModel.VolumeBaseUnitType);
                                    SystemSettingsModel.FlowVolumeBaseValue = valueString;
                                    GetFlowVolumeBaseValueComplete?.TrySetResult(true);
                                }
                                else if (addressValue == Convert.ToString(02))
                                {
                                    // Flow time get response
                                    valueString = GetActualValue(strBuilder.ToString());
                                    SystemSettingsModel.SelectedFlowTimeBase = GetEnumValue(Convert.ToInt32(valueString), (List<KeyValuePair<int, string>>)SystemSettingsModel.TimeBaseType);
                                    SystemSettingsModel.FlowTimeBaseValue = valueString;
                                    GetFlowTimeBaseValueComplete?.TrySetResult(true);
                                }
                                else if (addressValue == Convert.ToString(11))
                                {
                                    // Max Flow Volume get response
                                    valueString = GetActualValue(strBuilder.ToString());
                                    SystemSettingsModel.SelectedMaxFlowVolumeBase = GetEnumValue(Convert.ToInt32(valueString), (List<KeyValuePair<int, string>>)SystemSettingsModel.VolumeBaseUnitType);
                                    SystemSettingsModel.MaxFlowVolumeBaseValue = valueString;
                                    // The label combines the current max flow volume base with the
                                    // current max flow time base, so whichever of the two replies
                                    // arrives second produces the final label text.
                                    SystemSettingsModel.MaxFlowRateLabelText = "Max Flow Rate (" + DataConversionHelper.GetVolumeBaseUnit(SystemSettingsModel.MaxFlowVolumeBaseValue)
                                           + "/" + DataConversionHelper.GetTimeBaseUnit(SystemSettingsModel.MaxFlowTimeBaseValue) + ")";
                                    GetMaxFlowVolumeBaseValueComplete?.TrySetResult(true);
                                }
                                else if (addressValue == Convert.ToString(12))
                                {
                                    // Max Flow Time get response
                                    valueString = GetActualValue(strBuilder.ToString());
                                    SystemSettingsModel.SelectedMaxFlowTimeBase = GetEnumValue(Convert.ToInt32(valueString), (List<KeyValuePair<int, string>>)SystemSettingsModel.TimeBaseType);
                                    SystemSettingsModel.MaxFlowTimeBaseValue = valueString;
                                    SystemSettingsModel.MaxFlowRateLabelText = "Max Flow Rate (" + DataConversionHelper.GetVolumeBaseUnit(SystemSettingsModel.MaxFlowVolumeBaseValue)
                                            + "/" + DataConversionHelper.GetTimeBaseUnit(SystemSettingsModel.MaxFlowTimeBaseValue) + ")";
                                    GetMaxFlowTimeBaseValueComplete?.TrySetResult(true);
                                }
                                else if (addressValue == Convert.ToString(103))
                                {
                                    // Max Flow Rate get response
                                    valueString = GetActualValue(strBuilder.ToString());
                                    // Max flow rate is stored as the raw text, along with the copy
                                    // used for restoring an empty box.
                                    SystemSettingsModel.MaxFlowRate = valueString;
                                    SystemSettingsModel.MaxFlowRateActualValue = valueString;
                                    GetMaxFlowRateComplete?.TrySetResult(true);
                                }
                                else if (addressValue == Convert.ToString(10))
                                {
                                    // Total Volume Base get response
                                    valueString = GetActualValue(strBuilder.ToString());
                                    SystemSettingsModel.SelectedTotalVolumeBase = GetEnumValue(Convert.ToInt32(valueString), (List<KeyValuePair<int, string>>)SystemSettingsModel.VolumeBaseUnitType);
                                    SystemSettingsModel.TotalVolumeBaseValue = valueString;
                                    GetTotalVolumeBaseValueComplete?.TrySetResult(true);
                                }
                                else if (addressValue == Convert.ToString(01))
                                {
                                    // Bluetooth Name get response
                                    valueString = GetActualValue(strBuilder.ToString());
                                    SystemSettingsModel.BluetoothName = valueString;
                                    SystemSettingsModel.BlueToothNameActualValue = valueString;
                                    GetBluetoothNameComplete?.TrySetResult(true);
                                }
                            }
                            else if (strBuilder.ToString().StartsWith("$sot,"))
                            {
                                // Set data
                                var addressValue = GetAddressValue(strBuilder.ToString());
                                // Each acknowledgement completes its Set source with TrySetResult,
                                // so a second acknowledgement for the same address is ignored, and
                                // one that arrives before any Set call is dropped because the
                                // source is null.
                                if (addressValue == Convert.ToString(101))
                                {
                                    // KFactor set response
                                    SetKFactorComplete?.TrySetResult(true);
                                }
                                else if (addressValue == Convert.ToString(102))
                                {
                                    // Filter Sensitivity set response
                                    SetFilterSensitivityComplete?.TrySetResult(true);
                                }
                                else if (addressValue == Convert.ToString(02))
                                {
                                    // Flow time set response
                                    SetFlowTimeBaseValueComplete?.TrySetResult(true);
                                }
                                else if (addressValue == Convert.ToString(03))
                                {
                                    // Flow volume set response
                                    SetFlowVolumeBaseValueComplete?.TrySetResult(true);
                                }
                                else if (addressValue == Convert.ToString(11))
                                {
                                    // Max Flow Volume set response
                                    SetMaxFlowVolumeBaseValueComplete?.TrySetResult(true);
                                }
                                else if (addressValue == Convert.ToString(12))
                                {
                                    // Max Flow Time set response
                                    SetMaxFlowTimeBaseValueComplete?.TrySetResult(true);
                                }
                                else if (addressValue == Convert.ToString(103))
                                {
                                    // Max Flow Rate set response
                                    SetMaxFlowRateComplete?.TrySetResult(true);
                                }
                                else if (addressValue == Convert.ToString(10))
                                {
                                    // Total Volume Base set response
                                    SetTotalVolumeBaseValueComplete?.TrySetResult(true);
                                }
                                else if (addressValue == Convert.ToString(01))
                                {
                                    // Bluetooth Name set response
                                    SetBluetoothNameComplete?.TrySetResult(true);
                                }
                            }
                            // The frame is discarded once '\r' is handled, even when its prefix or
                            // address matched nothing.
                            strBuilder.Clear();
                        }
                        else
                        {
                            // Every character after the opening '$', except '\r', is kept,
                            // including commas.
                            strBuilder.Append(character);
                        }
                    }
                }
            }
            // Only the value of the last "$got" frame completed in this chunk is returned; "$sot"
            // frames and partial frames return empty.
            return valueString;
        }

        /// <summary>
        /// Returns the second comma-separated field of a "$got" or "$sot" frame. For example,
        /// "$sot,102" gives "102"; a frame with no comma, or any other prefix, gives empty.
        /// </summary>
        private string GetAddressValue(string value)
        {
            var address = string.Empty;
            if (!string.IsNullOrEmpty(value))
            {
                if (value.StartsWith("$got,") || value.StartsWith("$sot,"))
                {
                    string[] getStrings = value.Split(',');
                    if (getStrings.Length >= 2)
                    {
                        address = getStrings[1];
                    }
                }
            }
            return address;
        }

        /// <summary>
        /// Returns the third comma-separated field of a "$got" frame only. For example,
        /// "$got,1,Pump,A" gives "Pump", because any text after a further comma is cut off; a frame
        /// with fewer than three fields gives empty.
        /// </summary>
        private string GetActualValue(string value)
        {
            var actualValue = string.Empty;
            if (!string.IsNullOrEmpty(value) && value.StartsWith("$got,"))
            {
                string[] getStrings = value.Split(',');
                if (getStrings.Length >= 3)
                {
                    actualValue = getStrings[2];
                }
            }
            return actualValue;
        }
        #endregion

        #region Get Data

        /// <summary>
        /// Sends every read command that applies to this device, then waits for each reply in the
        /// same order. When all of them succeed, it clears the change flags so the next save sends
        /// only later edits. It returns false and leaves the busy flags untouched when the
        /// characteristics lack the needed capabilities.
        /// </summary>
        private async Task<bool> GetSystemSettingData()    //Read / Get Value
        {
            try
            {
                // Notification
                if (!CharacteristicTX.IsNotifying)
                {
                    await CharacteristicTX.EnableNotifications();
                }

                if (CharacteristicRX.CanWriteWithResponse() && CharacteristicTX.CanNotify())
                {
                    PageBackgroundOpacity = 0.5;
                    IsWritingData = false;
                    IsPageEnable = false;
                    IsReadingData = true;

                    // The order is KFactor, filter sensitivity, flow time base, flow volume base,
                    // then max flow rate, time base and volume base when supported, then total
                    // volume base for "RT50", and finally the Bluetooth name.
                    var isSuccess = await DeviceHelper.GattTask(GetKFactor());
                    if (isSuccess)
                    {
                        isSuccess = await DeviceHelper.GattTask(GetFilterSensitivity());
                    }
                    if (isSuccess)
                    {
                        isSuccess = await DeviceHelper.GattTask(GetFlowTimeBaseValue());
                    }
                    if (isSuccess)
                    {
                        isSuccess = await DeviceHelper.GattTask(GetFlowVolumeBaseValue());
                    }
                    // The max flow group is skipped entirely on an "RT50" device whose PowerSource
                    // is neither "1" nor "2".
                    if (isSuccess && SystemSettingsModel.IsMaxFlowRateSupported)
                    {
                        isSuccess = await DeviceHelper.GattTask(GetMaxFlowRate());
                        if (isSuccess)
                        {
                            isSuccess = await DeviceHelper.GattTask(GetMaxFlowTimeBaseValue());
                        }
                        if (isSuccess)
                        {
                            isSuccess = await DeviceHelper.GattTask(GetMaxFlowVolumeBaseValue());
                        }
                    }
                    if (isSuccess && SystemSettingsModel.IsRT50Device)
                    {
                        isSuccess = await DeviceHelper.GattTask(GetTotalVolumeBaseValue());
                    }
                    if (isSuccess)
                    {
                        isSuccess = await DeviceHelper.GattTask(GetBluetoothName());
                    }

                    // These waits must keep the same conditions as the sends above, so that each
                    // awaited Get source was created by its Get method in this call.
                    if (isSuccess)
                    {
                        isSuccess = await DeviceHelper.GattTask(GetKFactorComplete.Task);
                        if (isSuccess)
                        {
                            isSuccess = await DeviceHelper.GattTask(GetFilterSensitivityComplete.Task);
                        }
                        if (isSuccess)
                        {
                            isSuccess = await DeviceHelper.GattTask(GetFlowTimeBaseValueComplete.Task);
                        }
                        if (isSuccess)
                        {
                            isSuccess = await DeviceHelper.GattTask(GetFlowVolumeBaseValueComplete.Task);
                        }
                        if (isSuccess && SystemSettingsModel.IsMaxFlowRateSupported)
                        {
                            isSuccess = await DeviceHelper.GattTask(GetMaxFlowRateComplete.Task);
                            if (isSuccess)
                            {
                                isSuccess = await DeviceHelper.GattTask(GetMaxFlowTimeBaseValueComplete.Task);
                            }
                            if (isSuccess)
                            {
                                isSuccess = await DeviceHelper.GattTask(GetMaxFlowVolumeBaseValueComplete.Task);
                            }
                        }
                        if (isSuccess && SystemSettingsModel.IsRT50Device)
                        {
                            isSuccess = await DeviceHelper.GattTask(GetTotalVolumeBaseValueComplete.Task);
                        }
                        if (isSuccess)
                        {
                            isSuccess = await DeviceHelper.GattTask(GetBluetoothNameComplete.Task);
                        }

                        // The flags are cleared only after every reply has arrived, because each
                        // reply overwrites the model fields the user edits.
                        if (isSuccess)
                        {
                            SystemSettingsModel.IsKFactorChanged = false;
                            SystemSettingsModel.IsFilterSensitivityChanged = false;
                            SystemSettingsModel.IsFlowTimeBaseValueChanged = false;
                            SystemSettingsModel.IsFlowVolumeBaseValueChanged = false;
                            SystemSettingsModel.IsMaxFlowTimeBaseValueChanged = false;
                            SystemSettingsModel.IsMaxFlowVolumeBaseValueChanged = false;
                            SystemSettingsModel.IsMaxFlowRateChanged = false;
                            SystemSettingsModel.IsVolumeBaseTotalValueChanged = false;
                            SystemSettingsModel.IsBluetoothNameChanged = false;
                            SystemSettingsModel.IsChanged = false;
                        }
                    }

                    // The page is unlocked whether the replies succeeded or not; only the flag
                    // reset above depends on success.
                    IsWritingData = false;
                    IsReadingData = false;
                    IsPageEnable = true;
                    PageBackgroundOpacity = 1;
                    return isSuccess;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.GenerateLog("GetSystemSettingData  - " + ex.ToString(), "Error");
                IsWritingData = false;
                IsReadingData = false;
                IsPageEnable = true;
                PageBackgroundOpacity = 1;
                // Only a read failure that throws shows this popup; a read that simply returns
                // false shows nothing here.
                DisplayPopupMessage("Error", "Failed to Read System Settings.", "Close");
            }
            return false;
        }

        /// <summary>
        /// Each Get method creates its completion source before writing, so a fast "$got" reply
        /// still finds it; the command is a fixed string with no parameters.
        /// </summary>
        private async Task GetKFactor()
        {
            // Get KFactor
            GetKFactorComplete = new TaskCompletionSource<bool>();
            var command = Constant.COMMAND_KFACTOR_GET;
            var data = Encoding.UTF8.GetBytes(command);

            await CharacteristicRX.Write(data);
        }

        private async Task GetFilterSensitivity()
        {
            // Get Filter Sensitivity
            GetFilterSensitivityComplete = new TaskCompletionSource<bool>();
            var command = Constant.COMMAND_FILTER_SENSITIVITY_GET;
            var data = Encoding.UTF8.GetBytes(command);

            await CharacteristicRX.Write(data);
        }

        private async Task GetFlowVolumeBaseValue()
        {
            // Get FlowVolumeBase
            GetFlowVolumeBaseValueComplete = new TaskCompletionSource<bool>();
            // The flow volume base is read with COMMAND_VOLUMEBASE_UNITS_GET, while it is written
            // with COMMAND_FLOW_VOLUMEBASE_UNITS_SET; the reply is matched by address in the
            // parser, not by this name.
            var command = Constant.COMMAND_VOLUMEBASE_UNITS_GET;
            var data = Encoding.UTF8.GetBytes(command);

            await CharacteristicRX.Write(data);
        }

        private async Task GetFlowTimeBaseValue()
        {
            // Get FlowTimeBase
            GetFlowTimeBaseValueComplete = new TaskCompletionSource<bool>();
            var command = Constant.COMMAND_TIMEBASE_UNITS_GET;
            var data = Encoding.UTF8.GetBytes(command);

            await CharacteristicRX.Write(data);
        }

        private async Task GetMaxFlowVolumeBaseValue()
        {
            // Get MaxFlowVolumeBase
            GetMaxFlowVolumeBaseValueComplete = new TaskCompletionSource<bool>();
            var command = Constant.COMMAND_MAX_FLOW_VOLUMEBASE_UNITS_GET;
            var data = Encoding.UTF8.GetBytes(command);

            await CharacteristicRX.Write(data);
        }

        private async Task GetMaxFlowTimeBaseValue()
        {
            // Get Max Flow Time Base
            GetMaxFlowTimeBaseValueComplete = new TaskCompletionSource<bool>();
            var command = Constant.COMMAND_MAX_FLOW_TIMEBASE_UNITS_GET;
            var data = Encoding.UTF8.GetBytes(command);

            await CharacteristicRX.Write(data);
        }

        private async Task GetMaxFlowRate()
        {
            // Get Max Flow Rate
            GetMaxFlowRateComplete = new TaskCompletionSource<bool>();
            var command = Constant.COMMAND_MAX_FLOW_RATE_GET;
            var data = Encoding.UTF8.GetBytes(command);

            await CharacteristicRX.Write(data);
        }

        private async Task GetTotalVolumeBaseValue()
        {
            // Get TotalVolumeBase
            GetTotalVolumeBaseValueComplete = new TaskCompletionSource<bool>();
            // Only GetSystemSettingData calls this, and it does so only for an "RT50" device.
            var command = Constant.COMMAND_VOLUMEBASE_TOTAL_UNIT_GET;
            var data = Encoding.UTF8.GetBytes(command);

            await CharacteristicRX.Write(data);
        }

        private async Task GetBluetoothName()
        {
            // Get Bluetooth Name
            GetBluetoothNameComplete = new TaskCompletionSource<bool>();
            var command = Constant.COMMAND_BLUETOOTH_NAME_GET;
            var data = Encoding.UTF8.GetBytes(command);

            await CharacteristicRX.Write(data);
        }

        /// <summary>
        /// Finds the list entry whose key equals the number read from the device. FirstOrDefault
        /// returns default(KeyValuePair), with key 0 and null text, when nothing matches, and the
        /// first match when keys are duplicated.
        /// </summary>
        private KeyValuePair<int, string> GetEnumValue(int volumeBaseValue, List<KeyValuePair<int, string>> collection)
        {
            return collection.Where(volB => volB.Key == volumeBaseValue).FirstOrDefault();
        }

        #endregion
    }
}
