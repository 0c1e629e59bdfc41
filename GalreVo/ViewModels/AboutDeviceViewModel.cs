/*
 * Reads descriptive details from a connected Bluetooth LE device for an about page. The
 * constructor subscribes to notifications on the TX characteristic, then starts GetDeviceAboutData
 * in the background. That method writes four text queries to the RX characteristic and waits on
 * one TaskCompletionSource per query. Each notification is decoded as UTF-8 and passed through the
 * Value setter into GetCharacteristicData, which builds carriage-return terminated lines in a
 * shared StringBuilder, stores the parsed field on DeviceDetailsModel and completes the matching
 * source. When the sequence ends or throws, the loading flags change so the page becomes usable.
 */
using GalreVo.Constants;
using GalreVo.Models;
using GalreVo.Views;
using System;
using System.Reactive.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using Rg.Plugins.Popup.Services;
using ReactiveUI;
using Acr.UserDialogs;
using Plugin.BluetoothLE;

namespace GalreVo.ViewModels
{
    public class AboutDeviceViewModel : BaseViewModel
    {
        /// <summary>
        /// Holds the notification subscription made in the constructor; disposing it stops replies
        /// from reaching SetReadValue.
        /// </summary>
        public IDisposable TXNotificationSubscription;
        /// <summary>
        /// Built once in the constructor and reused each time TapCommand opens the menu popup.
        /// </summary>
        ConfigurationPage menu;
        readonly IDevice device;

        private string value;
        public ICommand TapCommandBackPageNavigation { get; set; }
        public ICommand TapCommand { get; }
        public IGattCharacteristic CharacteristicTX { get; set; }
        public IGattCharacteristic CharacteristicRX { get; set; }
        /// <summary>
        /// Kept across notifications, so a reply line split over several notifications is still
        /// joined before it is parsed.
        /// </summary>
        private readonly StringBuilder strBuilder = new StringBuilder();
        /// <summary>
        /// The setter stores the parsed result of the incoming text, not the raw text. It holds the
        /// last field from a line completed in this chunk, or an empty string when no line ended.
        /// </summary>
        public string Value
        {
            get => value; set
            {
                var str = GetCharacteristicData(value);
                this.RaiseAndSetIfChanged(ref this.value, str);
            }

        }
        public DeviceDetailsModel DeviceDetailsModel { get; set; }

        private bool isReadingData;
        public bool IsReadingData { get => isReadingData; private set => this.RaiseAndSetIfChanged(ref isReadingData, value); }

        private bool isPageEnable;
        public bool IsPageEnable { get => isPageEnable; private set => this.RaiseAndSetIfChanged(ref isPageEnable, value); }

        private double pageBackgroundOpacityStatus = 0.5;
        public double PageBackgroundOpacity { get => pageBackgroundOpacityStatus; private set => this.RaiseAndSetIfChanged(ref pageBackgroundOpacityStatus, value); }

        public string DeviceName { get; set; }

        /// <summary>
        /// Starts in a loading state with half opacity and the page disabled. GetDeviceAboutData
        /// reverses this when it finishes or fails.
        /// </summary>
        public AboutDeviceViewModel(DeviceDetailsModel deviceDetailsModel, ScanResultViewModel scanResultViewModel)
        {
            PageBackgroundOpacity = 0.5;
            IsReadingData = true;
            IsPageEnable = false;
            device = scanResultViewModel.Device;
            DeviceName = scanResultViewModel.LocalName;
            CharacteristicTX = scanResultViewModel.CharacteristicTX;
            CharacteristicRX = scanResultViewModel.CharacteristicRX;

            // Subscribes before the queries are sent so that no reply is missed; a stream error is
            // shown in an alert.
            TXNotificationSubscription = CharacteristicTX
                                                    .WhenNotificationReceived()
                                                    .Subscribe(x => SetReadValue(x, true), ex => UserDialogs.Instance.Alert(ex.ToString()));
            DeviceDetailsModel = deviceDetailsModel;
            menu = new ConfigurationPage(scanResultViewModel, ScreenName.AboutPage);

            // Fire-and-forget: the result is discarded, and failures are handled inside
            // GetDeviceAboutData itself.
            _ = Task.Run(async () => await GetDeviceAboutData());

            TapCommandBackPageNavigation = ReactiveCommand.Create(async () =>
            {
                await Helper.DeviceHelper.NavigateToDeviceDataPage();
            });
            TapCommand = ReactiveCommand.Create(async () =>
            {
                await TabMenuPageAsync();
            });
        }

        /// <summary>
        /// Only the UTF-8 path is used from this class. The other branch would give dash-separated
        /// hex such as "01-0A". Notifications with null data are ignored.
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
        /// Character-level parser. '$' anywhere clears the buffer and starts a new line. 'D' starts
        /// a line only when the buffer is empty. Other characters are dropped while the buffer is
        /// empty, and '\r' ends the line. A "\n" after "\r" therefore falls into an empty buffer
        /// and is dropped.
        /// </summary>
        private string GetCharacteristicData(string value)
        {
            var temp = string.Empty;
            if (!string.IsNullOrEmpty(value))
            {
                var charArray = value.ToCharArray();
                foreach (var chr in charArray)
                {
                    if (chr == '$')
                    {
                        strBuilder.Clear();
                        strBuilder.Append(chr);
                        continue;
                    }
                    else if (strBuilder.Length == 0 && chr == 'D')
                    {
                        strBuilder.Append(chr);
                        continue;
                    }
                    else if (strBuilder.Length > 0)
                    {
                        if (chr == '\r')
                        {
                            // Example: "$got,4,ABC123\r" gives address "4" and value "ABC123", so
                            // the text is stored as the serial number and GetSerialNumberComplete
                            // is completed.
                            if (strBuilder.ToString().StartsWith("$got,"))
                            {
                                var address = GetAddressValue(strBuilder.ToString());

                                // The address selects the field: 0 is the firmware version, 1 is
                                // the device name and 4 is the serial number. Other addresses are
                                // parsed but stored nowhere.
                                if (address == Convert.ToString(0))
                                {
                                    temp = GetActualValue(strBuilder.ToString());
                                    DeviceDetailsModel.FirmwareVersion = temp;
                                    // The null-conditional skips replies that arrive before the
                                    // query created its source, and TrySetResult ignores a second
                                    // reply for a source that is already complete.
                                    GetFirmwareVersionComplete?.TrySetResult(true);
                                }
                                else if (address == Convert.ToString(4))
                                {
                                    temp = GetActualValue(strBuilder.ToString());
                                    DeviceDetailsModel.SerialNumber = temp;
                                    GetSerialNumberComplete?.TrySetResult(true);
                                }
                                else if (address == Convert.ToString(1))
                                {
                                    temp = GetActualValue(strBuilder.ToString());
                                    DeviceDetailsModel.DeviceName = temp;
                                    GetBluetoothNameComplete?.TrySetResult(true);
                                }
                            }
                            else if (strBuilder.ToString().StartsWith("Device Name:"))
                            {
                                // Example: "Device Name: ABC\r" splits on ':' and trims to "ABC".
                                temp = GetDeviceType(strBuilder.ToString());
                                DeviceDetailsModel.DeviceType = temp;
                                GetDeviceTypeComplete?.TrySetResult(true);
                            }
                            // Cleared after every completed line, whether or not it matched a
                            // known prefix.
                            strBuilder.Clear();
                        }
                        else
                        {
                            strBuilder.Append(chr);
                        }
                    }
                }
            }
            return temp;
        }

        /// <summary>
        /// Returns the second comma field, or an empty string if the line is too short or lacks the
        /// "$got," prefix.
        /// </summary>
        private string GetAddressValue(string value)
        {
            var temp = string.Empty;
            if (!string.IsNullOrEmpty(value) && value.StartsWith("$got,"))
            {
                var vals = value.Split(',');
                if (vals.Length >= 2)
                {
                    temp = vals[1];
                }
            }
            return temp;
        }

        /// <summary>
        /// Takes only the third comma field, so a value that contains a comma is cut at that comma.
        /// </summary>
        private string GetActualValue(string value)
        {
            var temp = string.Empty;
            if (!string.IsNullOrEmpty(value) && value.StartsWith("$got,"))
            {
                var vals = value.Split(',');

                if (vals.Length >= 3)
                {
                    temp = vals[2];
                }
            }
            return temp;
        }

        /// <summary>
        /// Splits on every ':' and keeps only the text between the first and second colons.
        /// </summary>
        private string GetDeviceType(string value)
        {
            var temp = string.Empty;
            if (!string.IsNullOrEmpty(value) && value.StartsWith("Device Name:"))
            {
                var vals = value.Split(':');
                if (vals.Length >= 2)
                {
                    temp = vals[1].Trim();
                }
            }
            return temp;
        }
        /// <summary>
        /// Each query creates its completion source before it writes, so a reply that arrives while
        /// later queries are still being sent can complete it. The replies are then awaited in the
        /// same order as the queries. A false result from Helper.DeviceHelper.GattTask stops the
        /// chain, but the page is still enabled afterwards.
        /// </summary>
        private async Task<bool> GetDeviceAboutData()
        {
            try
            {
                // Notifications must be on before any query is written, or the replies would not
                // be delivered to SetReadValue.
                if (!CharacteristicTX.IsNotifying)
                {
                    await CharacteristicTX.EnableNotifications(false);
                }
                if (CharacteristicRX.CanWriteWithResponse() && CharacteristicTX.CanNotify())
                {
                    if (await Helper.DeviceHelper.GattTask(GetDeviceType()))
                    {
                        if (await Helper.DeviceHelper.GattTask(GetBluetoothName()))
                        {
                            if (await Helper.DeviceHelper.GattTask(GetFirmwareVersion()))
                            {
                                if (await Helper.DeviceHelper.GattTask(GetSerialNumber()))
                                {
                                    if (await Helper.DeviceHelper.GattTask(GetDeviceTypeComplete.Task))
                                    {
                                        if (await Helper.DeviceHelper.GattTask(GetBluetoothNameComplete.Task))
                                        {
                                            if (await Helper.DeviceHelper.GattTask(GetFirmwareVersionComplete.Task))
                                            {
                                                await Helper.DeviceHelper.GattTask(GetSerialNumberComplete.Task);
                                            }
                                        }
                                    }

                                }
                            }
                        }
                    }
                    IsReadingData = false;
                    IsPageEnable = true;
                    PageBackgroundOpacity = 1;
                    return true;
                }
                // Reached when the characteristics lack write-with-response or notify. The loading
                // flags are left unchanged here.
                return false;
            }
            catch (Exception ex)
            {
                Helper.ExceptionHelper.GenerateLog("GetDeviceAboutData  - " + ex.ToString(), "Error");
                IsReadingData = false;
                IsPageEnable = true;
                PageBackgroundOpacity = 1;
                // The alert is marshalled to the main thread because this method runs on a
                // background task.
                Device.BeginInvokeOnMainThread(async () => await Application.Current.MainPage.DisplayAlert("Error", "Failed to Read Device Information.", "Close"));
            }
            return false;
        }
        private async Task TabMenuPageAsync()
        {
            // Returns early while any popup is showing, so the single menu page is never pushed
            // twice.
            if (PopupNavigation.Instance.PopupStack.Count > 0)
            {
                return;
            }
            await PopupNavigation.Instance.PushAsync(menu);
        }

        /// <summary>
        /// Created by GetBluetoothName and completed by GetCharacteristicData when an address-1
        /// reply is parsed.
        /// </summary>
        private TaskCompletionSource<bool> GetBluetoothNameComplete;
        private async Task GetBluetoothName()
        {
            GetBluetoothNameComplete = new TaskCompletionSource<bool>();
            var command = Constant.COMMAND_BLUETOOTH_NAME_GET;

            var commandInBytes = Encoding.UTF8.GetBytes(command);
            // The command is sent as UTF-8 bytes on RX; the reply comes back through the TX
            // notification stream.
            await CharacteristicRX.Write(commandInBytes);
        }

        /// <summary>
        /// Created by GetSerialNumber and completed when an address-4 reply is parsed.
        /// </summary>
        private TaskCompletionSource<bool> GetSerialNumberComplete;
        private async Task GetSerialNumber()
        {
            GetSerialNumberComplete = new TaskCompletionSource<bool>();

            var command = Constant.COMMAND_SERIAL_NUMBER_GET;
            var commandInBytes = Encoding.UTF8.GetBytes(command);
            await CharacteristicRX.Write(commandInBytes);
        }

        /// <summary>
        /// Created by GetFirmwareVersion and completed when an address-0 reply is parsed.
        /// </summary>
        private TaskCompletionSource<bool> GetFirmwareVersionComplete;
        private async Task GetFirmwareVersion()
        {
            GetFirmwareVersionComplete = new TaskCompletionSource<bool>();

            var command = Constant.COMMAND_FIRMWARE_VERSION_GET;
            var commandInBytes = Encoding.UTF8.GetBytes(command);

            await CharacteristicRX.Write(commandInBytes);
        }

        /// <summary>
        /// Created by GetDeviceType and completed when a "Device Name:" line is parsed.
        /// </summary>
        private TaskCompletionSource<bool> GetDeviceTypeComplete;
        private async Task GetDeviceType()
        {
            GetDeviceTypeComplete = new TaskCompletionSource<bool>();
            var command = Constant.COMMAND_DEVICE_TYPE_GET;
            var commandInBytes = Encoding.UTF8.GetBytes(command);
            await CharacteristicRX.Write(commandInBytes);
        }
    }
}
