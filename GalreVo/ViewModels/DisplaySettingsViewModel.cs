/*
 * Reads and writes four backlight and gate-time settings on a Bluetooth LE device and exposes them
 * to a settings page. Commands go out as UTF-8 text written to CharacteristicRX. Replies arrive as
 * notifications on CharacteristicTX and flow through SetReadValue into the Value setter. That
 * setter parses "$got," and "$sot," frames, updates DisplaySettingsModel and completes one
 * TaskCompletionSource per setting. GetDisplaySettingData and SetDisplaySettingData send the four
 * commands, await those sources, and toggle the busy and page-enable flags around the exchange.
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
using System.Reactive.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using String = System.String;

namespace GalreVo.ViewModels
{
    public class DisplaySettingsViewModel : BaseViewModel
    {
        #region Fields

        readonly IDevice device = null;

        /// <summary>
        /// Popup menu page built once in the constructor and pushed by TabMenuPageAsync.
        /// </summary>
        private ConfigurationPage menu;

        /// <summary>
        /// Holds the frame being assembled across calls to GetCharacteristicData; because it is a
        /// field, a frame split over several notifications continues where the previous one
        /// stopped.
        /// </summary>
        private readonly StringBuilder strBuilder = new StringBuilder();

        /// <summary>
        /// Stores the parsed actual value from the last "$got," frame, not the raw notification
        /// text.
        /// </summary>
        private string value = null;

        /// <summary>
        /// Starts at 0.5 so the page is dimmed until the first read finishes and sets it to 1.
        /// </summary>
        private double pageBackgroundOpacityStatus = 0.5;

        private bool isReadingData = false;

        private bool isWritingData = false;

        private bool isPageEnable = true;

        #endregion

        #region Properties

        /// <summary>
        /// TX is the notifying characteristic that carries replies; RX is written to with command
        /// bytes.
        /// </summary>
        public IGattCharacteristic CharacteristicTX { get; set; }
        public IGattCharacteristic CharacteristicRX { get; set; }

        public DisplaySettingsModel DisplaySettingsModel { get; set; }

        public ICommand BacklightOperationToggleCommand { get; }

        public ICommand BacklightAlwaysONToggleCommand { get; }

        public ICommand SetBacklightSettingCommand { get; }

        public ICommand TapCommandBackPageNavigation { get; set; }

        public ICommand GateTimeUnfocused { get; }

        public ICommand ONTimeUnfocused { get; }

        /// <summary>
        /// Handle of the notification subscription created in the constructor.
        /// </summary>
        public IDisposable TXNotificationSubscription = null;

        public ICommand TapCommand { get; }

        /// <summary>
        /// Each Get source is recreated by its Get method just before the command is written, and
        /// completed when a "$got," reply for its address (160 to 163) is parsed.
        /// </summary>
        TaskCompletionSource<bool> GetBacklightEnabledComplete;
        TaskCompletionSource<bool> GetBacklightAlwaysONComplete;
        TaskCompletionSource<bool> GetBacklightONTimeComplete;
        TaskCompletionSource<bool> GetGateTimeComplete;

        /// <summary>
        /// Completed by "$sot," acknowledgements for the same four addresses, after each Set method
        /// recreates its source.
        /// </summary>
        TaskCompletionSource<bool> SetBacklightEnabledComplete;
        TaskCompletionSource<bool> SetBacklightAlwaysONComplete;
        TaskCompletionSource<bool> SetBacklightONTimeComplete;
        TaskCompletionSource<bool> SetGateTimeComplete;

        public string Value
        {
            get => value;
            // The setter does not store the incoming text; it parses it through
            // GetCharacteristicData, which updates the model and completion sources as a side
            // effect. For example, the text "$got,162,30,10\r" leaves Value as "30".
            set
            {
                string val = GetCharacteristicData(value);
                this.RaiseAndSetIfChanged(ref this.value, val);
            }
        }

        public bool IsReadingData
        {
            get => isReadingData;
            private set { this.RaiseAndSetIfChanged(ref isReadingData, value); }
        }

        public bool IsWritingData
        {
            get => isWritingData;
            private set { this.RaiseAndSetIfChanged(ref isWritingData, value); }
        }

        public bool IsPageEnable
        {
            get => isPageEnable;
            private set { this.RaiseAndSetIfChanged(ref isPageEnable, value); }
        }

        /// <summary>
        /// Kept at 0.5 while a read or write runs and at 1 otherwise.
        /// </summary>
        public double PageBackgroundOpacity
        {
            get => pageBackgroundOpacityStatus;
            private set
            {
                //Opacity : $0.50, $1=100%
                this.RaiseAndSetIfChanged(ref pageBackgroundOpacityStatus, value);
            }
        }

        public string DeviceName { get; set; }

        #endregion

        /// <summary>
        /// Takes the device, name, characteristics, type and power source from the scan result,
        /// then starts reading the current settings without waiting for the read to finish.
        /// </summary>
        public DisplaySettingsViewModel(DisplaySettingsModel displaySettingsModel, ScanResultViewModel scanResultViewModel)
        {
            device = scanResultViewModel.Device;

            DeviceName = scanResultViewModel.LocalName;

            CharacteristicTX = scanResultViewModel.CharacteristicTX;
            CharacteristicRX = scanResultViewModel.CharacteristicRX;

            // Every notification is decoded as UTF-8 text (fromUtf8 is true), and errors from the
            // stream are shown as an alert.
            TXNotificationSubscription = CharacteristicTX.WhenNotificationReceived()
                                                .Subscribe(
                                                    x => SetReadValue(x, true),
                                                    ex => UserDialogs.Instance.Alert(ex.ToString())
                                                );

            DisplaySettingsModel = displaySettingsModel;

            // The device type is matched against the exact string "RT50".
            DisplaySettingsModel.IsRT50Device = scanResultViewModel.DeviceType == "RT50";

            DisplaySettingsModel.PowerSource = scanResultViewModel.PowerSource;

            // IsVisible is set only for RT50 devices: power source "1" or "2" shows the element,
            // and any other value hides it. For other device types it is left as the model had it.
            if (DisplaySettingsModel.IsRT50Device)
            {
                if (DisplaySettingsModel.PowerSource == "1") //USB / External Power		
                {
                    DisplaySettingsModel.IsVisible = true;
                }
                else if (DisplaySettingsModel.PowerSource == "2") //Batter	
                {
                    DisplaySettingsModel.IsVisible = true;
                }
                else //None
                {
                    DisplaySettingsModel.IsVisible = false;
                }
            }

            // ReactiveCommand.Create receives an async lambda as a plain action, so the command
            // returns without waiting for the navigation to finish.
            TapCommandBackPageNavigation = ReactiveCommand.Create(async () =>
            {
                await DeviceHelper.NavigateToDeviceDataPage();
            });

            TapCommand = ReactiveCommand.Create(async () =>
            {
                await TabMenuPageAsync();
            });

            menu = new ConfigurationPage(scanResultViewModel, ScreenName.DisplaySettingsPage);

            // The initial read runs on the thread pool and its boolean result is discarded;
            // failures surface only through the log and the restored UI flags.
            Task.Run(async () =>
            {
                return await GetDisplaySettingData();
            });

            // When the backlight is enabled, the ON time field is editable only if always-on is
            // off. When it is disabled, always-on is cleared and the ON time field is locked.
            BacklightOperationToggleCommand = ReactiveCommand.Create(() =>
            {
                //Enable or Disable
                if (DisplaySettingsModel.BacklightEnabled)
                {
                    DisplaySettingsModel.IsBacklightEnabled = true;
                    DisplaySettingsModel.IsBacklightONTime = !DisplaySettingsModel.BacklightAlwaysON;
                }
                else
                {
                    //if Disabled, disable always on and backlight ontime
                    DisplaySettingsModel.IsBacklightEnabled = false;
                    DisplaySettingsModel.BacklightAlwaysON = false;
                    DisplaySettingsModel.IsBacklightONTime = false;
                }
            });

            // The net result is that ON time is editable only when the backlight is enabled and
            // always-on is off. For example, Enabled=true and AlwaysON=false leaves
            // IsBacklightONTime true; any other combination leaves it false.
            BacklightAlwaysONToggleCommand = ReactiveCommand.Create(() =>
            {
                //Always ON
                DisplaySettingsModel.IsBacklightONTime = true;
                if (DisplaySettingsModel.BacklightAlwaysON)
                {
                    DisplaySettingsModel.IsBacklightONTime = false;
                }
                else
                {
                    if (!DisplaySettingsModel.BacklightEnabled)
                    {
                        DisplaySettingsModel.IsBacklightONTime = false;
                    }
                }
            });

            SetBacklightSettingCommand = ReactiveCommand.Create(() =>
            {
                // The save runs on the thread pool and its result is ignored; errors are logged
                // and reported inside SetDisplaySettingData.
                Task.Run(async () =>
                {
                    return await SetDisplaySettingData();
                });
            });

            // An empty gate-time entry is replaced with the last value read from the device when
            // the field loses focus.
            GateTimeUnfocused = ReactiveCommand.Create(() =>
            {
                if (String.IsNullOrEmpty(DisplaySettingsModel.GateTime))
                {
                    DisplaySettingsModel.GateTime = DisplaySettingsModel.GateTimeActualValue;
                }
            });

            // The same restore rule applies to the ON time field, using the value captured by the
            // last "$got,162" reply.
            ONTimeUnfocused = ReactiveCommand.Create(() =>
            {
                if (String.IsNullOrEmpty(DisplaySettingsModel.BacklightONTime))
                {
                    DisplaySettingsModel.BacklightONTime = DisplaySettingsModel.BacklightONTimeActualValue;
                }
            });
        }

        #region Method

        private async Task TabMenuPageAsync()
        {
            // Returns without pushing if any popup is already open, so the menu is not stacked on
            // top of another popup.
            if (PopupNavigation.Instance.PopupStack.Count > 0)
            {
                return;
            }
            await PopupNavigation.Instance.PushAsync(menu);
        }

        private void DisplayPopupMessage(string title, string message, string cancel)
        {
            // Alerts are dispatched to the main thread because callers such as
            // SetDisplaySettingData run on thread-pool threads.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await Application.Current.MainPage.DisplayAlert(title, message, cancel);
            });
        }

        void SetReadValue(CharacteristicGattResult result, bool fromUtf8)
        {
            // A reply with null data is ignored. With fromUtf8 false the bytes would be formatted
            // as hyphen-separated hex, such as "01-A2".
            if (result.Data != null)
                Value = fromUtf8
                    ? Encoding.UTF8.GetString(result.Data, 0, result.Data.Length)
                    : BitConverter.ToString(result.Data);
        }

        /// <summary>
        /// Scans the text one character at a time. A '$' starts a new frame and discards any
        /// partial frame, and characters before any '$' are dropped. '\r' ends the frame, which is
        /// dispatched by prefix and address and then cleared. Any other character is appended to
        /// the frame. Unknown prefixes or addresses are ignored. The method returns the actual
        /// value of the last "$got," frame for a known address in this text, or an empty string.
        /// </summary>
        private String GetCharacteristicData(string value)
        {
            String strActualValue = String.Empty;
            if (!String.IsNullOrEmpty(value))
            {
                foreach (char str in value.ToCharArray())
                {
                    // Even in the middle of a frame, a '$' restarts the buffer, so a lost '\r'
                    // costs only the frame in progress.
                    if (str == '$')
                    {
                        strBuilder.Clear();
                        strBuilder.Append(str);
                    }
                    else if (strBuilder.Length > 0)
                    {
                        // The terminating '\r' is never appended, so the last comma field carries
                        // no trailing carriage return.
                        if (str == '\r')
                        {
                            if (strBuilder.ToString().StartsWith("$got,"))
                            {
                                var strAddress = GetAddressValue(strBuilder.ToString());

                                // Addresses are compared as decimal strings, so only "160"
                                // matches; a reply such as "0160" would fall through.
                                if (strAddress == Convert.ToString(160))
                                {
                                    strActualValue = GetActualValue(strBuilder.ToString());

                                    // Any value other than "0", including an empty one, counts as
                                    // enabled.
                                    DisplaySettingsModel.BacklightEnabled = strActualValue != "0";

                                    //Backlight Enable
                                    this.GetBacklightEnabledComplete?.TrySetResult(true);
                                }
                                else if (strAddress == Convert.ToString(161))
                                {
                                    strActualValue = GetActualValue(strBuilder.ToString());

                                    DisplaySettingsModel.BacklightAlwaysON = strActualValue != "0";

                                    //Backlight ALways On
                                    this.GetBacklightAlwaysONComplete?.TrySetResult(true);
                                }
                                else if (strAddress == Convert.ToString(162))
                                {
                                    strActualValue = GetActualValue(strBuilder.ToString());

                                    // The value is also copied into BacklightONTimeActualValue so
                                    // the unfocus command can restore it if the field is emptied.
                                    DisplaySettingsModel.BacklightONTime = strActualValue;
                                    DisplaySettingsModel.BacklightONTimeActualValue = strActualValue;

                                    //Backlight ON Time
                                    this.GetBacklightONTimeComplete?.TrySetResult(true);
                                }
                                else if (strAddress == Convert.ToString(163))
                                {
                                    strActualValue = GetActualValue(strBuilder.ToString());

                                    // GateTimeActualValue keeps the device value for the
                                    // GateTimeUnfocused restore.
                                    DisplaySettingsModel.GateTime = strActualValue;
                                    DisplaySettingsModel.GateTimeActualValue = strActualValue;

                                    //Gate Time
                                    this.GetGateTimeComplete?.TrySetResult(true);
                                }
                            }
                            else if (strBuilder.ToString().StartsWith("$sot,"))
                            {
                                // Acknowledgements carry no value that is used here; they only
                                // complete the matching Set source.
                                var strAddress = GetAddressValue(strBuilder.ToString());

                                if (strAddress == Convert.ToString(160))
                                {
                                    //Backlight Enable
                                    this.SetBacklightEnabledComplete?.TrySetResult(true);
                                }
                                else if (strAddress == Convert.ToString(161))
                                {
                                    //Backlight ALways On
                                    this.SetBacklightAlwaysONComplete?.TrySetResult(true);
                                }
                                else if (strAddress == Convert.ToString(162))
                                {
                                    //Backlight ON Time
                                    this.SetBacklightONTimeComplete?.TrySetResult(true);
                                }
                                else if (strAddress == Convert.ToString(163))
                                {
                                    //Gate Time
                                    this.SetGateTimeComplete?.TrySetResult(true);
                                }
                            }
                            // Cleared after every complete frame, recognised or not, so the next
                            // frame must begin with '$'.
                            strBuilder.Clear();
                        }
                        else
                        {
                            strBuilder.Append(str);
                        }
                    }
                }
            }

            return strActualValue;
        }

        /// <summary>
        /// Returns the second comma-separated field of a "$got," or "$sot," frame; "$sot,163,5"
        /// gives "163". Any other prefix, or null or empty input, gives an empty string.
        /// </summary>
        private String GetAddressValue(string value)
        {
            String strAddress = String.Empty;
            if (!String.IsNullOrEmpty(value))
            {
                if (value.StartsWith("$got,") || value.StartsWith("$sot,"))
                {
                    var data = value.Split(',');
                    if (data.Length >= 2)
                    {
                        strAddress = data[1]; //$got,Address,...
                    }
                }
            }
            return strAddress;
        }

        /// <summary>
        /// Returns the third field of a "$got," frame; "$got,162,30,10" gives "30". Frames with
        /// fewer than three fields, "$sot," frames and empty input give an empty string.
        /// </summary>
        private String GetActualValue(string value)
        {
            String strActualValue = String.Empty;
            if (!String.IsNullOrEmpty(value))
            {
                //$got,Add,ActualValue,DefaultValue
                if (value.StartsWith("$got,"))
                {
                    var data = value.Split(',');
                    if (data.Length >= 3)
                    {
                        strActualValue = data[2]; //$got,Address,ActualValue,DefaultValue
                    }
                }
            }

            return strActualValue;
        }

        /// <summary>
        /// Enables TX notifications if needed and proceeds only when RX supports
        /// write-with-response and TX can notify. Otherwise, or on any exception, it restores the
        /// UI flags and returns false. SetDisplaySettingData also calls it to read back values
        /// after a save.
        /// </summary>
        private async Task<bool> GetDisplaySettingData()
        {
            try
            {
                if (!CharacteristicTX.IsNotifying)
                {
                    await CharacteristicTX.EnableNotifications();
                }

                if (CharacteristicRX.CanWriteWithResponse() && CharacteristicTX.CanNotify())
                {
                    PageBackgroundOpacity = 0.5;
                    IsPageEnable = false;

                    IsWritingData = false;
                    IsReadingData = true;

                    // The && chain runs left to right. The four Get calls each create their
                    // completion source before their .Task is read further along, and the first
                    // false result stops the remaining steps. All four commands are written before
                    // any reply is awaited.
                    if (await DeviceHelper.GattTask(GetGateTime())
                        && await DeviceHelper.GattTask(GetBacklightEnabled())
                        && await DeviceHelper.GattTask(GetBacklightAlwaysON())
                        && await DeviceHelper.GattTask(GetBacklightONTime())
                        && await DeviceHelper.GattTask(GetGateTimeComplete.Task)
                        && await DeviceHelper.GattTask(GetBacklightEnabledComplete.Task)
                        && await DeviceHelper.GattTask(GetBacklightAlwaysONComplete.Task)
                        && await DeviceHelper.GattTask(GetBacklightONTimeComplete.Task)
                        )
                    {
                        // Marks the model as matching the device after all four values have been
                        // read.
                        DisplaySettingsModel.IsChanged = false;

                        IsWritingData = false;
                        IsReadingData = false;
                        IsPageEnable = true;
                        PageBackgroundOpacity = 1;

                        return true;
                    }
                }

            }
            catch (Exception ex)
            {
                ExceptionHelper.GenerateLog("GetDisplaySettingData  - " + ex.ToString(), "Error");
            }

            IsWritingData = false;
            IsReadingData = false;
            IsPageEnable = true;
            PageBackgroundOpacity = 1;

            return false;
        }

        private async Task GetBacklightEnabled()
        {
            // The source is replaced before the write, so the reply to this request completes the
            // new source rather than an earlier one.
            GetBacklightEnabledComplete = new TaskCompletionSource<bool>();

            String strCommand = Constant.COMMAND_BACKLIGHT_ENABLED_GET;

            // Command constants are sent as their UTF-8 bytes; replies are parsed in the "$got,"
            // format by GetCharacteristicData.
            byte[] bytecommand = Encoding.UTF8.GetBytes(strCommand);

            //Read Current Values
            await CharacteristicRX.Write(bytecommand);
        }

        private async Task GetBacklightAlwaysON()
        {
            GetBacklightAlwaysONComplete = new TaskCompletionSource<bool>();

            String strCommand = Constant.COMMAND_BACKLIGHT_ALWAYS_ON_GET;

            byte[] bytecommand = Encoding.UTF8.GetBytes(strCommand);

            //Read Current Values
            await CharacteristicRX.Write(bytecommand);
        }

        private async Task GetBacklightONTime()
        {
            GetBacklightONTimeComplete = new TaskCompletionSource<bool>();

            String strCommand = Constant.COMMAND_BACKLIGHT_ON_TIME_GET;

            byte[] bytecommand = Encoding.UTF8.GetBytes(strCommand);

            //Read Current Values
            await CharacteristicRX.Write(bytecommand);
        }

        private async Task GetGateTime()
        {
            GetGateTimeComplete = new TaskCompletionSource<bool>();

            String strCommand = Constant.COMMAND_GATE_TIME_GET;

            byte[] bytecommand = Encoding.UTF8.GetBytes(strCommand);

            //Read Current Values
            await CharacteristicRX.Write(bytecommand);
        }

        /// <summary>
        /// Writes all four settings, waits for the four "$sot," acknowledgements in the same order
        /// pattern as the read, and then reads the settings back. The toast appears only if the
        /// read-back also succeeds. An exception shows an error popup, while a false result from
        /// any step fails silently with the UI flags restored.
        /// </summary>
        private async Task<bool> SetDisplaySettingData()
        {
            try
            {
                if (!CharacteristicTX.IsNotifying)
                {
                    await CharacteristicTX.EnableNotifications();
                }

                if (CharacteristicRX.CanWriteWithResponse() && CharacteristicTX.CanNotify())
                {
                    PageBackgroundOpacity = 0.5;
                    IsPageEnable = false;

                    IsWritingData = true;
                    IsReadingData = false;

                    if (await DeviceHelper.GattTask(SetGateTime())
                         && await DeviceHelper.GattTask(SetBacklightEnabled())
                        && await DeviceHelper.GattTask(SetBacklightAlwaysON())
                        && await DeviceHelper.GattTask(SetBacklightONTime())
                        && await DeviceHelper.GattTask(SetGateTimeComplete.Task)
                        && await DeviceHelper.GattTask(SetBacklightEnabledComplete.Task)
                        && await DeviceHelper.GattTask(SetBacklightAlwaysONComplete.Task)
                        && await DeviceHelper.GattTask(SetBacklightONTimeComplete.Task)
                        )
                    {
                        // The read-back refreshes the model and the ActualValue copies from the
                        // device, and clears the busy flags itself on success.
                        if (await GetDisplaySettingData())
                        {
                            UserDialogs.Instance.Toast("Display Settings have been saved.");
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.GenerateLog("SetDisplaySettingData  - " + ex.ToString(), "Error");
                DisplayPopupMessage("Error", "Failed to Save Display Settings.", "Close");
            }

            IsWritingData = false;
            IsReadingData = false;
            IsPageEnable = true;
            PageBackgroundOpacity = 1;

            return false;
        }

        private async Task SetBacklightEnabled()
        {
            SetBacklightEnabledComplete = new TaskCompletionSource<bool>();

            // The boolean is sent as 1 or 0 through Convert.ToInt32 and inserted into the command
            // format string.
            String strCommand = string.Format(Constant.COMMAND_BACKLIGHT_ENABLED_SET, Convert.ToInt32(DisplaySettingsModel.BacklightEnabled));

            byte[] bytecommand = Encoding.UTF8.GetBytes(strCommand);

            await CharacteristicRX.Write(bytecommand);
        }

        private async Task SetBacklightAlwaysON()
        {
            SetBacklightAlwaysONComplete = new TaskCompletionSource<bool>();

            String strCommand = string.Format(Constant.COMMAND_BACKLIGHT_ALWAYS_ON_SET, Convert.ToInt32(DisplaySettingsModel.BacklightAlwaysON));

            byte[] bytecommand = Encoding.UTF8.GetBytes(strCommand);
            await CharacteristicRX.Write(bytecommand);
        }

        private async Task SetBacklightONTime()
        {
            SetBacklightONTimeComplete = new TaskCompletionSource<bool>();

            // The ON time text is inserted into the command exactly as it stands in the model; no
            // range or format check is applied here.
            String strCommand = string.Format(Constant.COMMAND_BACKLIGHT_ON_TIME_SET, DisplaySettingsModel.BacklightONTime);

            byte[] bytecommand = Encoding.UTF8.GetBytes(strCommand);
            await CharacteristicRX.Write(bytecommand);
        }

        private async Task SetGateTime()
        {
            SetGateTimeComplete = new TaskCompletionSource<bool>();

            // Gate time is sent from the model string as well; an emptied field holds the restored
            // device value only if GateTimeUnfocused ran first.
            String strCommand = string.Format(Constant.COMMAND_GATE_TIME_SET, DisplaySettingsModel.GateTime);

            byte[] bytecommand = Encoding.UTF8.GetBytes(strCommand);
            await CharacteristicRX.Write(bytecommand);
        }
        #endregion
    }
}
