/*
 * Drives the settings menu popup for one connected Bluetooth LE device. The constructor takes the
 * device, its name and its two GATT characteristics from the scan result, sets visibility and
 * bolds the menu entry for the current screen. Menu taps go to SetControlsBehavior on the main
 * thread, which navigates, disconnects, exits or runs a factory reset. Once EnableTXNotifications
 * is called, notifications from CharacteristicTX are decoded as UTF-8 into Value, whose setter
 * passes each chunk to a frame parser. That parser completes the two TaskCompletionSource fields
 * that SetFactoryReset awaits, so SetPassword and ResetFactory must create them before a reply is
 * parsed.
 */
using GalreVo.Helper;
using GalreVo.Models;
using GalreVo.Views;
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Plugin.BluetoothLE;
using Xamarin.Forms;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Windows.Input;
using Acr.UserDialogs;
using GalreVo.Constants;
using GalreVo.Interface;
using ReactiveUI;
using Rg.Plugins.Popup.Contracts;
using Rg.Plugins.Popup.Services;

namespace GalreVo.ViewModels
{
    public class ConfigurationViewModel : BaseViewModel
    {
        /// <summary>
        /// Passed unchanged to every settings page this menu opens, so each page reaches the same
        /// device and characteristics.
        /// </summary>
        readonly ScanResultViewModel scanResultViewModel;
        readonly IDevice device;

        /// <summary>
        /// Source of device replies: notifications from this characteristic feed SetReadValue and
        /// then the frame parser.
        /// </summary>
        public IGattCharacteristic CharacteristicTX { get; set; }
        /// <summary>
        /// Characteristic that commands are written to, such as the password and factory reset
        /// commands.
        /// </summary>
        public IGattCharacteristic CharacteristicRX { get; set; }

        /// <summary>
        /// Kept so DisableTXNotifications can dispose it and stop feeding Value.
        /// </summary>
        public IDisposable TXNotificationSubscription;
        public ICommand TapCommandExpandConfigurationSetting { get; }

        /// <summary>
        /// Exactly one of these nine fields becomes Bold after ShowHideMenus, or none for an
        /// unlisted screen. SetControlsBehavior reads Bold as "this page is already open".
        /// </summary>
        private FontAttributes fontAttributesSystemSettingsPage;
        private FontAttributes fontAttributesOutputSettingsPage;
        private FontAttributes fontAttributesOutputCalibrationPage;
        private FontAttributes fontAttributesLinearizerPage;
        private FontAttributes fontAttributesDiagnosticsPage;
        private FontAttributes fontAttributesDeviceLogPage;
        private FontAttributes fontAttributesDateTimeSettingsPage;
        private FontAttributes fontAttributesDisplaySettingsPage;
        private FontAttributes fontAttributesAboutPage;

        public FontAttributes FontAttributesSystemSettingsPage
        {
            get => fontAttributesSystemSettingsPage;

            set => this.RaiseAndSetIfChanged(ref fontAttributesSystemSettingsPage, value);
        }

        public FontAttributes FontAttributesOutputSettingsPage
        {
            get => fontAttributesOutputSettingsPage;

            set => this.RaiseAndSetIfChanged(ref fontAttributesOutputSettingsPage, value);
        }

        public FontAttributes FontAttributesOutputCalibrationPage
        {
            get => fontAttributesOutputCalibrationPage;

            set => this.RaiseAndSetIfChanged(ref fontAttributesOutputCalibrationPage, value);
        }

        public FontAttributes FontAttributesLinearizerPage
        {
            get => fontAttributesLinearizerPage;

            set => this.RaiseAndSetIfChanged(ref fontAttributesLinearizerPage, value);
        }

        public FontAttributes FontAttributesDiagnosticsPage
        {
            get => fontAttributesDiagnosticsPage;

            set => this.RaiseAndSetIfChanged(ref fontAttributesDiagnosticsPage, value);
        }

        public FontAttributes FontAttributesDeviceLogPage
        {
            get => fontAttributesDeviceLogPage;

            set => this.RaiseAndSetIfChanged(ref fontAttributesDeviceLogPage, value);
        }

        public FontAttributes FontAttributesDateTimeSettingsPage
        {
            get => fontAttributesDateTimeSettingsPage;

            set => this.RaiseAndSetIfChanged(ref fontAttributesDateTimeSettingsPage, value);
        }

        public FontAttributes FontAttributesDisplaySettingsPage
        {
            get => fontAttributesDisplaySettingsPage;

            set => this.RaiseAndSetIfChanged(ref fontAttributesDisplaySettingsPage, value);
        }

        public FontAttributes FontAttributesAboutPage
        {
            get => fontAttributesAboutPage;

            set => this.RaiseAndSetIfChanged(ref fontAttributesAboutPage, value);
        }

        private bool isVisible;

        public bool IsVisible
        {
            get => isVisible;

            set => this.RaiseAndSetIfChanged(ref isVisible, value);
        }

        /// <summary>
        /// True only when the scan result's DeviceType is exactly "RT50".
        /// </summary>
        private bool isRT50Device;

        public bool IsRT50Device
        {
            get => isRT50Device;

            set => this.RaiseAndSetIfChanged(ref isRT50Device, value);
        }

        /// <summary>
        /// Last text chunk decoded from a TX notification.
        /// </summary>
        private string value;

        public string Value
        {
            get { return value; }
            set
            {
                // The incoming chunk is parsed before it is stored, so a reply frame that ends in
                // this chunk completes its pending task even when the same text arrives twice and
                // RaiseAndSetIfChanged raises no change.
                GetCharacteristicData(value);
                this.RaiseAndSetIfChanged(ref this.value, value);
            }
        }

        private string powerSource;

        public string PowerSource
        {
            get => powerSource;

            set => this.RaiseAndSetIfChanged(ref powerSource, value);
        }

        private string deviceName;
        
        public string DeviceName
        {
            get => deviceName;

            set => this.RaiseAndSetIfChanged(ref deviceName, value);
        }

        /// <summary>
        /// Both stay null until ResetFactory or SetPassword creates them. The parser uses
        /// null-conditional calls, so a matching reply that arrives earlier is dropped.
        /// </summary>
        TaskCompletionSource<bool> ResetFactoryComplete;
        TaskCompletionSource<bool> SetPasswordComplete;

        public ConfigurationViewModel(ScanResultViewModel scanResultViewModel, ScreenName screenName)
        {
            try
            {
                // Device, name and characteristics are copied from the scan result, so this view
                // model works with whatever connection the scan page set up.
                device = scanResultViewModel.Device;

                DeviceName = scanResultViewModel.LocalName;
                CharacteristicTX = scanResultViewModel.CharacteristicTX;
                CharacteristicRX = scanResultViewModel.CharacteristicRX;

                IsVisible = true;
                IsRT50Device = scanResultViewModel.DeviceType == "RT50";
                PowerSource = scanResultViewModel.PowerSource;
                this.scanResultViewModel = scanResultViewModel;

                // IsVisible is cleared only for an RT50 whose PowerSource is neither "1" nor "2".
                // For example, an RT50 with "3" hides it, while any non-RT50 device keeps it true.
                if (scanResultViewModel.DeviceType == "RT50" && scanResultViewModel.PowerSource != "1" && scanResultViewModel.PowerSource != "2")
                {
                    IsVisible = false;
                }

                // Bolds the entry for the screen that opened this menu, marking it as the current
                // page.
                ShowHideMenus(screenName);

                // The command parameter is the tab key string that SetControlsBehavior switches
                // on.
                TapCommandExpandConfigurationSetting = new Command<string>(Tapped);
            }
            catch
            {
            }
        }

        /// <summary>
        /// EnableTXNotifications
        /// </summary>
        public void EnableTXNotifications()
        {
            // Each notification is decoded as UTF-8 text and assigned to Value. Errors from the
            // stream are shown to the user as an alert with the full exception text.
            TXNotificationSubscription = CharacteristicTX
                .WhenNotificationReceived()
                .Subscribe(x =>
                {
                    SetReadValue(x, true);
                }, ex =>
                {
                    UserDialogs.Instance.Alert(ex.ToString());
                });
        }

        /// <summary>
        /// DisableTXNotifications
        /// </summary>
        public void DisableTXNotifications()
        {
            // Null-conditional, so calling this before EnableTXNotifications does nothing.
            TXNotificationSubscription?.Dispose();
        }

        /// <summary>
        /// Show and hide menu for which device Setting is open
        /// </summary>
        /// <param name="screenName"></param>
        private void ShowHideMenus(ScreenName screenName)
        {
            // All entries are cleared first, so only the one chosen by the switch ends up Bold.
            FontAttributesSystemSettingsPage = FontAttributes.None;
            FontAttributesOutputSettingsPage = FontAttributes.None;
            FontAttributesOutputCalibrationPage = FontAttributes.None;
            FontAttributesDeviceLogPage = FontAttributes.None;
            FontAttributesDiagnosticsPage = FontAttributes.None;
            FontAttributesDisplaySettingsPage = FontAttributes.None;
            FontAttributesLinearizerPage = FontAttributes.None;
            FontAttributesDateTimeSettingsPage = FontAttributes.None;
            FontAttributesAboutPage = FontAttributes.None;

            switch (screenName)
            {
                case ScreenName.SystemSettingsPage:
                    FontAttributesSystemSettingsPage = FontAttributes.Bold;
                    break;
                case ScreenName.OutputSettingsPage:
                    FontAttributesOutputSettingsPage = FontAttributes.Bold;
                    break;
                case ScreenName.OutputCalibrationPage:
                    FontAttributesOutputCalibrationPage = FontAttributes.Bold;
                    break;
                case ScreenName.DeviceLogPage:
                    FontAttributesDeviceLogPage = FontAttributes.Bold;
                    break;
                case ScreenName.DiagnosticsPage:
                    FontAttributesDiagnosticsPage = FontAttributes.Bold;
                    break;
                case ScreenName.DisplaySettingsPage:
                    FontAttributesDisplaySettingsPage = FontAttributes.Bold;
                    break;
                case ScreenName.LinearizerPage:
                    FontAttributesLinearizerPage = FontAttributes.Bold;
                    break;
                case ScreenName.RTCDateTimeSettingsPage:
                    FontAttributesDateTimeSettingsPage = FontAttributes.Bold;
                    break;
                case ScreenName.AboutPage:
                    FontAttributesAboutPage = FontAttributes.Bold;
                    break;
                // Any other screen leaves every entry non-bold, so tapping any page entry then
                // navigates.
                default:
                    break;
            }
        }

        /// <summary>
        /// SetReadValue
        /// </summary>
        /// <param name="result"></param>
        /// <param name="fromUtf8"></param>
        private void SetReadValue(CharacteristicGattResult result, bool fromUtf8)
        {
            // A result with null Data leaves Value unchanged.
            if (result.Data != null)
            {
                // With fromUtf8 the bytes become text. Otherwise they become hyphen-separated hex,
                // for example bytes 0x0A and 0xFF give "0A-FF".
                Value = fromUtf8 ? Encoding.UTF8.GetString(result.Data, 0, result.Data.Length) : BitConverter.ToString(result.Data);
            }
        }

        /// <summary>
        /// Kept across calls so a reply frame split over several notifications is joined up. For
        /// example, "$sot,5" in one chunk and "\r" in the next still complete the password task.
        /// </summary>
        StringBuilder strBuilder = new StringBuilder();

        /// <summary>
        /// Map data receive from device TX channel
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private string GetCharacteristicData(string value)
        {
            // The returned string stays empty. The Value setter ignores it and relies only on the
            // task side effects below.
            string address = string.Empty;

            if (!string.IsNullOrEmpty(value))
            {
                foreach (char c in value.ToCharArray())
                {
                    // A '$' always starts a new frame and drops any half-built one.
                    if (c.Equals('$'))
                    {
                        strBuilder.Clear();
                        strBuilder.Append(c);
                    }
                    else if (strBuilder.Length > 0)
                    {
                        // A carriage return ends the frame. Only frames starting with "$sot," are
                        // checked, and the builder is cleared either way.
                        if (c.Equals('\r'))
                        {
                            if (strBuilder.ToString().StartsWith("$sot,"))
                            {
                                var responseValue = GetAddressValue(strBuilder.ToString());

                                // A second field of "254" completes the factory reset wait and "5"
                                // completes the password wait. Any other value is ignored. For
                                // example, "$sot,254\r" gives "254" and completes
                                // ResetFactoryComplete.
                                if (responseValue.Equals(Convert.ToString(254)))
                                {
                                    // TrySetResult means a repeated reply after completion does no
                                    // harm.
                                    ResetFactoryComplete?.TrySetResult(true);
                                }
                                else if(responseValue.Equals(Convert.ToString(5)))
                                {
                                    SetPasswordComplete?.TrySetResult(true);
                                }
                            }
                            strBuilder.Clear();
                        }
                        else
                        {
                            strBuilder.Append(c);
                        }
                    }
                }
            }

            return address;
        }

        /// <summary>
        /// Extract Address Value
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private string GetAddressValue(string value)
        {
            // Returns the text between the first and second commas of a "$sot," frame, or empty
            // for anything else. For example, "$sot,254,1" gives "254", "$sot," gives "" and
            // "$sot" gives "".
            string address = string.Empty;

            if (!string.IsNullOrEmpty(value) && value.StartsWith("$sot,"))
            {
                string[] addressArray = value.Split(',');
                if (addressArray.Length >= 2)
                {
                    address = addressArray[1];
                }
            }

            return address;
        }

        /// <summary>
        /// Reset Factory Setting
        /// </summary>
        /// <returns></returns>
        async Task SetFactoryReset()
        {
            try
            {
                // Notifications must be on before any command is written, or the replies that
                // complete the waits would never reach the parser.
                if (!CharacteristicTX.IsNotifying)
                {
                    await CharacteristicTX.EnableNotifications();
                }

                // Goes ahead only if RX supports write-with-response and TX supports notify.
                // Otherwise the method returns without prompting.
                if (CharacteristicRX.CanWriteWithResponse() && CharacteristicTX.CanNotify())
                {
                    if (await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Factory Reset", "Restore all settings to factory defaults?\n\nCurrent settings will be lost.", "Continue", "Cancel"))
                    {
                        // The steps run in order: write the password, write the reset, await the
                        // password reply, then await the reset reply. The boolean result of each
                        // GattTask call gates the next step.
                        if (await DeviceHelper.GattTask(SetPassword()))
                        {
                            if (await DeviceHelper.GattTask(ResetFactory()))
                            {
                                //Wait for response for password command
                                if (await DeviceHelper.GattTask(SetPasswordComplete.Task))
                                {
                                    //Wait for response for reset factory setting command
                                    if (await DeviceHelper.GattTask(ResetFactoryComplete.Task))
                                    {
                                        // After a confirmed reset the popup is closed, the app
                                        // returns to the scan page and the link is dropped, so the
                                        // user must reconnect.
                                        await CloseMenuPopup();
                                        await DeviceHelper.NavigateToDeviceScanPage();

                                        if (device.Status.Equals(ConnectionStatus.Connected))
                                        {
                                            device.CancelConnection();
                                        }

                                        await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Factory Reset", "Settings have been restored to factory defaults.\n\nPlease reconnect to device.", "Close");
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception in the sequence, including a failed write, is logged rather than
                // rethrown. The menu stays where it is.
                ExceptionHelper.GenerateLog("SetFactoryReset  - " + ex.ToString(), "Error");
            }
        }

        /// <summary>
        /// Send Reset Factory Setting Command
        /// </summary>
        /// <returns></returns>
        async Task ResetFactory()
        {
            // A fresh completion source is created before writing, so a reply from an earlier
            // attempt cannot satisfy this one.
            ResetFactoryComplete = new TaskCompletionSource<bool>();

            var command = Constant.COMMAND_RESET_DEVICE_SET;
            // Commands are sent as the UTF-8 bytes of a constant string.
            var commandInBytes = Encoding.UTF8.GetBytes(command);

            await CharacteristicRX.Write(commandInBytes);
        }

        /// <summary>
        /// Send Password for Reset Factory Setting
        /// </summary>
        /// <returns></returns>
        async Task SetPassword()
        {
            // Created before the write so the parser has a target as soon as the "$sot,5" reply
            // arrives.
            SetPasswordComplete = new TaskCompletionSource<bool>();

            var command = Constant.COMMAND_DEVICE_PASSWORD_SET;
            var commandInBytes = Encoding.UTF8.GetBytes(command);

            await CharacteristicRX.Write(commandInBytes);
        }

        /// <summary>
        /// Disconnect Pop up for disconnect device
        /// </summary>
        /// <returns></returns>
        async Task DisconnectPopup()
        {
            if (await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Disconnect Device", "Are you sure you want to disconnect from this device?", "Yes", "No"))
            {
                // The popup is closed before navigating, and the connection is cancelled only if
                // the device still reports Connected.
                await CloseMenuPopup();
                await DeviceHelper.NavigateToDeviceScanPage();

                if (device.Status.Equals(ConnectionStatus.Connected))
                {
                    device.CancelConnection();
                }
            }
        }

        /// <summary>
        /// Exit Pop up for close application
        /// </summary>
        /// <returns></returns>
        async Task ExitPopup()
        {
            if (await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Exit Application", "Are you sure you want to exit?", "Yes", "No"))
            {
                // The connection is released before the platform close service ends the app.
                await CloseMenuPopup();

                if (device.Status.Equals(ConnectionStatus.Connected))
                {
                    device.CancelConnection();
                }

                // Closing is delegated to the platform implementation of ICloseApplication
                // resolved through DependencyService.
                DependencyService.Get<ICloseApplication>().Close();
            }
        }

        /// <summary>
        /// Navigate to System Setting Page
        /// </summary>
        /// <returns></returns>
        async Task SystemSettingsNavigation()
        {
            // Each navigation closes the menu popup first and then pushes a page built with a
            // fresh model and the shared scan result view model.
            await CloseMenuPopup();
            await DeviceHelper.NavigateToDeviceSettingsPage(new SystemSettingsPage(new SystemSettingsModel(), scanResultViewModel));
        }

        /// <summary>
        /// Navigate to Output Settings Page
        /// </summary>
        /// <returns></returns>
        async Task OutputSettingsNavigation()
        {
            await CloseMenuPopup();
            await DeviceHelper.NavigateToDeviceSettingsPage(new OutputSettingsPage(new OutputSettingsModel(), scanResultViewModel));
        }

        /// <summary>
        /// Navigate to Output Calibration Page
        /// </summary>
        /// <returns></returns>
        async Task OutputCalibrationNavigation()
        {
            await CloseMenuPopup();
            await DeviceHelper.NavigateToDeviceSettingsPage(new OutputCalibrationPage(new CalibrationModel(), scanResultViewModel));
        }

        /// <summary>
        /// Navigate to Linearizer Page
        /// </summary>
        /// <returns></returns>
        async Task LinearizerNavigation()
        {
            await CloseMenuPopup();
            await DeviceHelper.NavigateToDeviceSettingsPage(new LinearizerPage(new LinearizerDataModel(), scanResultViewModel));
        }

        /// <summary>
        /// Navigate to RTC Date Time Settings Page
        /// </summary>
        /// <returns></returns>
        async Task RTCDateTimeSettingsNavigation()
        {
            await CloseMenuPopup();
            await DeviceHelper.NavigateToDeviceSettingsPage(new RTCDateTimeSettingsPage(new RTCDateTimeSettingsModel(), scanResultViewModel));
        }

        /// <summary>
        /// Navigate to Display Settings Page
        /// </summary>
        /// <returns></returns>
        async Task DisplaySettingsNavigation()
        {
            await CloseMenuPopup();
            await DeviceHelper.NavigateToDeviceSettingsPage(new DisplaySettingsPage(new DisplaySettingsModel(), scanResultViewModel));
        }

        /// <summary>
        /// Navigate to Device Log Page
        /// </summary>
        /// <returns></returns>
        async Task DeviceLogNavigation()
        {
            await CloseMenuPopup();
            // Unlike the plain settings pages, this page, Diagnostics and About first go to the
            // device data page and then push their own page.
            await DeviceHelper.NavigateToDeviceDataPage();
            await DeviceHelper.NavigateToDeviceSettingsPage(new DeviceLogPage(new DeviceLogModel(), scanResultViewModel));
        }

        /// <summary>
        /// Navigate to Diagnostics Page
        /// </summary>
        /// <returns></returns>
        async Task DiagnosticsNavigation()
        {
            await CloseMenuPopup();
            await DeviceHelper.NavigateToDeviceDataPage();
            await DeviceHelper.NavigateToDeviceSettingsPage(new DiagnosticsPage(new DiagnosticsModel(), scanResultViewModel));
        }

        /// <summary>
        /// Navigate to About Page
        /// </summary>
        /// <returns></returns>
        async Task AboutNavigation()
        {
            await CloseMenuPopup();
            await DeviceHelper.NavigateToDeviceDataPage();
            await DeviceHelper.NavigateToDeviceSettingsPage(new AboutDevicePage(new DeviceDetailsModel(), scanResultViewModel));
        }

        /// <summary>
        /// Setting Page open if not already open from pop up
        /// </summary>
        /// <param name="settingTabName"></param>
        private void Tapped(string settingTabName)
        {
            // Runs on the main thread because the handler shows dialogs and changes navigation.
            Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
            {
                await SetControlsBehavior(settingTabName);
            });
        }

        /// <summary>
        /// Navigate to different setting from pop up
        /// </summary>
        /// <param name="settingTabName"></param>
        private async Task SetControlsBehavior(string settingTabName)
        {
            // Keys must match the command parameters exactly. An unknown key does nothing and
            // leaves the popup open.
            switch (settingTabName)
            {
                case "SystemSettingsVisibility":

                    // A Bold entry means this page is already showing, so the popup is only closed
                    // instead of pushing a duplicate page.
                    if (FontAttributesSystemSettingsPage != FontAttributes.Bold)
                    {
                        await SystemSettingsNavigation();
                    }
                    else
                    {
                        await CloseMenuPopup();
                    }
                    break;

                case "OutputSettingsVisibility":

                    if (FontAttributesOutputSettingsPage != FontAttributes.Bold)
                    {
                        await OutputSettingsNavigation();
                    }
                    else
                    {
                        await CloseMenuPopup();
                    }
                    break;

                case "OutputCalibrationVisibility":

                    if (FontAttributesOutputCalibrationPage != FontAttributes.Bold)
                    {
                        await OutputCalibrationNavigation();
                    }
                    else
                    {
                        await CloseMenuPopup();
                    }
                    break;

                case "LinearizerVisibility":

                    if (FontAttributesLinearizerPage != FontAttributes.Bold)
                    {
                        await LinearizerNavigation();
                    }
                    else
                    {
                        await CloseMenuPopup();
                    }
                    break;

                case "DiagnosticsVisibility":

                    if (FontAttributesDiagnosticsPage != FontAttributes.Bold)
                    {
                        await DiagnosticsNavigation();
                    }
                    else
                    {
                        await CloseMenuPopup();
                    }
                    break;

                case "DeviceLogVisibility":

                    if (FontAttributesDeviceLogPage != FontAttributes.Bold)
                    {
                        await DeviceLogNavigation();
                    }
                    else
                    {
                        await CloseMenuPopup();
                    }
                    break;

                case "DateTimeSettingsVisibility":

                    if (FontAttributesDateTimeSettingsPage != FontAttributes.Bold)
                    {
                        await RTCDateTimeSettingsNavigation();
                    }
                    else
                    {
                        await CloseMenuPopup();
                    }
                    break;

                case "DisplaySettingsVisibility":

                    if (FontAttributesDisplaySettingsPage != FontAttributes.Bold)
                    {
                        await DisplaySettingsNavigation();
                    }
                    else
                    {
                        await CloseMenuPopup();
                    }
                    break;
                case "AboutVisibility":

                    if (FontAttributesAboutPage != FontAttributes.Bold)
                    {
                        await AboutNavigation();
                    }
                    else
                    {
                        await CloseMenuPopup();
                    }
                    break;

                case "FactoryResetVisibility":

                    // Factory reset, disconnect and exit ignore the Bold state and always run
                    // their confirm flow.
                    await SetFactoryReset();
                    break;

                case "DisconnectVisibility":

                    await DisconnectPopup();
                    break;

                case "ExitVisibility":

                    await ExitPopup();
                    break;
            }
        }

        /// <summary>
        /// Close Settings Pop up
        /// </summary>
        /// <returns></returns>
        private async Task CloseMenuPopup()
        {
            // Pops only the topmost popup, and does nothing when no popup is open, so every flow
            // can call it without checking first.
            if (PopupNavigation.Instance.PopupStack.Count > 0)
            {
                await PopupNavigation.Instance.PopAsync(true);
            }
        }
    }
}
