/*
 * Reads up to thirty log entries from a Bluetooth LE device and shows them as a list. The
 * constructor starts GetDeviceLog in the background. That method turns on notifications on the TX
 * characteristic and routes each received chunk through the Value setter into
 * GetCharacteristicData. It then writes a request on RX for each index from 29 down to 0 and waits
 * for the matching reply. GetCharacteristicData rebuilds "$gotlog," lines across chunks in the
 * shared strBuilder, stores each distinct payload in DeviceLogModel.DeviceLogList and completes
 * GetDeviceLogEntryComplete with the parsed address. When the loop stops, GetDeviceLogData turns
 * the stored strings into rows and the page is enabled.
 */
namespace GalreVo.ViewModels
{
    using Acr.UserDialogs;
    using GalreVo.Constants;
    using GalreVo.Helper;
    using GalreVo.Models;
    using GalreVo.Views;
    using Plugin.BluetoothLE;
    using Rg.Plugins.Popup.Services;
    using ReactiveUI;
    using System;
    using System.Collections.Generic;
    using System.Reactive.Linq;
    using System.Text;
    using System.Threading.Tasks;
    using System.Windows.Input;
    using Xamarin.Forms;

    public class DeviceLogViewModel : BaseViewModel
    {
        /// <summary>
        /// Keeps the partly received line between notifications, because one reply line can be
        /// split over several chunks.
        /// </summary>
        private StringBuilder strBuilder = new StringBuilder();
        /// <summary>
        /// Inclusive address range, 0 to 29, which gives thirty entries; it is used both for
        /// requests and for accepting replies.
        /// </summary>
        private const int LOG_START = 0;
        private const int LOG_END = 29;
        private ConfigurationPage menu;
        private readonly IDevice device;
        private double pageBackgroundOpacityStatus = 0.5;
        public IDisposable TXNotificationSubscription;
        private List<DeviceLogModel> deviceLogData;
        private string value;
        private bool isReadingData;
        private bool isPageEnable;
        /// <summary>
        /// Replaced before every request and completed with the address parsed from the reply, so
        /// the loop in GetDeviceLog can check that the reply matches the index it asked for.
        /// </summary>
        private TaskCompletionSource<int> GetDeviceLogEntryComplete;
        public IGattCharacteristic CharacteristicTX { get; set; }
        public IGattCharacteristic CharacteristicRX { get; set; }

        public DeviceLogModel DeviceLogModel { get; set; }
        public ICommand TapCommandBackPageNavigation { get; set; }
        public ICommand CopyDeviceLogCommand { get; }
        public ICommand TapCommand { get; }
        public List<DeviceLogModel> DeviceLogData
        {
            get => deviceLogData;
            set => this.RaiseAndSetIfChanged(ref deviceLogData, value);
        }

        public string Value
        {
            get => this.value;
            // The field does not keep the raw chunk. It keeps the payload of the last complete
            // in-range log line found in that chunk, or an empty string if no line ended in it.
            set
            {
                var deviceLogValue = this.GetCharacteristicData(value);
                this.RaiseAndSetIfChanged(ref this.value, deviceLogValue);
            }
        }

        public bool IsReadingData
        {
            get => isReadingData;
            private set => this.RaiseAndSetIfChanged(ref isReadingData, value);
        }

        public bool IsPageEnable
        {
            get => isPageEnable;
            private set => this.RaiseAndSetIfChanged(ref isPageEnable, value);
        }

        public double PageBackgroundOpacity
        {
            get { return pageBackgroundOpacityStatus; }
            private set
            {
                this.RaiseAndSetIfChanged(ref pageBackgroundOpacityStatus, value);
            }
        }

        public string DeviceName { get; set; }

        // Constructor defination  
        public DeviceLogViewModel(DeviceLogModel deviceLogModel, ScanResultViewModel scanResultViewModel)
        {
            // The page starts dimmed and disabled, with the busy flag set, until GetDeviceLog
            // finishes or fails.
            PageBackgroundOpacity = 0.5;
            IsReadingData = true;
            IsPageEnable = false;
            device = scanResultViewModel.Device;
            DeviceName = scanResultViewModel.LocalName;
            CharacteristicTX = scanResultViewModel.CharacteristicTX;
            CharacteristicRX = scanResultViewModel.CharacteristicRX;
            this.DeviceLogModel = deviceLogModel;
            TapCommandBackPageNavigation = ReactiveCommand.Create(async () =>
            {
                await DeviceHelper.NavigateToDeviceDataPage();
            });

            TapCommand = ReactiveCommand.Create(async () =>
            {
                await TabMenuPageAsync();
            });
            // Created once and reused by TabMenuPageAsync on each tap.
            menu = new ConfigurationPage(scanResultViewModel, ScreenName.DeviceLogPage);
            // Runs without being awaited, so the constructor returns at once; failures are caught
            // and reported inside GetDeviceLog.
            Task.Run(async () => await GetDeviceLog());

            CopyDeviceLogCommand = ReactiveCommand.Create(() =>
            {
                CopyDeviceLog();
            });

        }

        private async Task TabMenuPageAsync()
        {
            // Does nothing while any popup is open, so the menu cannot be pushed on top of itself.
            if (PopupNavigation.Instance.PopupStack.Count > 0)
            {
                return;
            }
            await PopupNavigation.Instance.PushAsync(menu);
        }

        private void DisplayPopupMessage(string title, string message, string cancel)
        {
            // Runs on the main thread because it is called from the background task's catch block.
            Device.BeginInvokeOnMainThread(async () => await App.Current.MainPage.DisplayAlert(title, message, cancel));
        }

        private void SetReadValue(CharacteristicGattResult result, bool fromUtf8)
        {
            if (result.Data != null)
            {
                this.Value = fromUtf8
                    ? Encoding.UTF8.GetString(result.Data, 0, result.Data.Length)
                    : BitConverter.ToString(result.Data);
            }
        }

        /// <summary>
        /// Scans character by character. A '$' discards anything buffered and starts a new line,
        /// other characters are buffered only after a '$' has been seen, and '\r' ends the line.
        /// For example, chunks "$gotlog,5,abc" and ",d\r" give the buffer "$gotlog,5,abc,d",
        /// address 5 and the payload "5,abc,d".
        /// </summary>
        private string GetCharacteristicData(string value)
        {
            string deviceLogData = string.Empty;
            if (!string.IsNullOrEmpty(value))
            {
                char[] valueStrArray = value.ToCharArray();
                foreach (var v in valueStrArray)
                {
                    if (v == '$')
                    {
                        strBuilder.Clear();
                        strBuilder.Append(v);
                    }
                    else
                    {
                        if (strBuilder.Length > 0)
                        {
                            if (v == '\r')
                            {
                                if (strBuilder.ToString().StartsWith("$gotlog,"))
                                {
                                    int addressValue = GetLogAddressValue(strBuilder.ToString());
                                    if (addressValue >= LOG_START && addressValue <= LOG_END)
                                    {
                                        // Removing the prefix keeps the address as the payload's
                                        // first field, which GetDeviceLogData later reads as the
                                        // index.
                                        deviceLogData = strBuilder.Replace("$gotlog,", "").ToString();
                                        if (DeviceLogModel.DeviceLogList == null)
                                        {
                                            DeviceLogModel.DeviceLogList = new List<string>();
                                        }
                                        // An exact repeat of a stored payload is not added again.
                                        if (!DeviceLogModel.DeviceLogList.Contains(deviceLogData))
                                        {
                                            DeviceLogModel.DeviceLogList.Add(deviceLogData);
                                        }
                                        // Null-conditional, since a line could arrive before any
                                        // request has created the source; TrySetResult ignores a
                                        // second completion of the same source.
                                        GetDeviceLogEntryComplete?.TrySetResult(addressValue);
                                    }

                                }
                                strBuilder.Clear();
                            }
                            else
                            {
                                strBuilder.Append(v);
                            }
                        }
                    }
                }
            }
            return deviceLogData;
        }

        /// <summary>
        /// Returns -1 when the text is not a "$gotlog," line or has no second field. A non-numeric
        /// second field yields 0, because TryParse writes 0 on failure.
        /// </summary>
        private int GetLogAddressValue(string value)
        {
            int address = -1;
            if (!string.IsNullOrEmpty(value))
            {
                if (value.StartsWith("$gotlog,"))
                {
                    string[] valueArray = value.Split(',');
                    if (valueArray.Length >= 2)
                    {
                        int.TryParse(valueArray[1], out address);
                    }
                }
            }
            return address;
        }

        /// <summary>
        /// Each payload is split on commas into index, timestamp, grand total and total. Payloads
        /// with fewer than four fields are skipped, and rows keep the order they were received in,
        /// from 29 down.
        /// </summary>
        private List<DeviceLogModel> GetDeviceLogData()
        {
            List<DeviceLogModel> deviceLogList = new List<DeviceLogModel>();
            if (DeviceLogModel.DeviceLogList != null)
            {
                foreach (var item in DeviceLogModel.DeviceLogList)
                {
                    DeviceLogModel deviceLogModel = new DeviceLogModel();
                    string[] deviceArrayValue = item.Split(',');
                    if (deviceArrayValue.Length >= 4)
                    {
                        // The first entry with timestamp "0" and both totals starting with "-1"
                        // ends the list, and every entry stored after it is dropped.
                        if (deviceArrayValue[1] == "0" && deviceArrayValue[2].StartsWith("-1") && deviceArrayValue[3].StartsWith("-1"))
                        {
                            break;
                        }
                        deviceLogModel.Index = deviceArrayValue[0];
                        deviceLogModel.DateTime = GetDateTimeStamp(deviceArrayValue[1]);
                        // A value starting with "-1" is shown as "0".
                        deviceLogModel.Total = deviceArrayValue[3].StartsWith("-1") ? "0" : deviceArrayValue[3];
                        deviceLogModel.GrandTotal = deviceArrayValue[2].StartsWith("-1") ? "0" : deviceArrayValue[2];
                        deviceLogList.Add(deviceLogModel);
                    }
                }
            }
            return deviceLogList;
        }

        private string GetDateTimeStamp(string value)
        {
            string datetime = "0";
            if (!string.IsNullOrEmpty(value) && value != "0")
            {
                // Adds a fixed offset to the device's seconds before treating them as Unix
                // seconds, so "100" becomes 946684900. The result is UTC clock time formatted in
                // the current culture. A non-numeric value throws, and the exception reaches the
                // catch in GetDeviceLog.
                datetime = DateTimeOffset.FromUnixTimeSeconds(Convert.ToInt64(value) + 946684800).DateTime.ToString();
            }
            return datetime;
        }

        private void CopyDeviceLog()
        {
            Manager.ConfigurationManager.CopyDeviceLog(DeviceLogData);
        }

        private async Task GetDeviceLog()
        {
            try
            {
                // Retries until the characteristic reports that it is notifying.
                while (CharacteristicTX.IsNotifying == false)
                {
                    await this.CharacteristicTX.EnableNotifications(false);
                }
                // Subscribes before any request is written, so no reply is missed.
                TXNotificationSubscription = CharacteristicTX.WhenNotificationReceived().Subscribe(x =>
                {
                    SetReadValue(x, true);
                },
                ex => UserDialogs.Instance.Alert(ex.ToString())
                );
                // If either capability is missing, the loop and the final updates are skipped, and
                // the page stays dimmed and disabled.
                if (CharacteristicRX.CanWriteWithResponse() && CharacteristicTX.CanNotify())
                {
                    for (int index = LOG_END; index >= LOG_START; index--)
                    {
                        // Stops when the write does not succeed as judged by
                        // DeviceHelper.GattTask.
                        if (!await DeviceHelper.GattTask(GetDeviceLogEntry(index)))
                        {
                            break;
                        }
                        // Waits for GetCharacteristicData to complete the source created by
                        // GetDeviceLogEntry.
                        if (!await DeviceHelper.GattTask(GetDeviceLogEntryComplete.Task))
                        {
                            break;
                        }
                        // Stops on a reply for a different address; entries already collected are
                        // still shown.
                        if (GetDeviceLogEntryComplete?.Task?.Result != index)
                        {
                            break;
                        }

                    }
                    // Runs however the loop ended.
                    DeviceLogData = GetDeviceLogData();
                    IsReadingData = false;
                    IsPageEnable = true;
                    PageBackgroundOpacity = 1;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.GenerateLog("GetDeviceLog  - " + ex.ToString(), "Error");
                IsReadingData = false;
                IsPageEnable = true;
                PageBackgroundOpacity = 1;
                DisplayPopupMessage("Error", "Failed to Read Device Log.", "Close");
            }
        }

        private async Task GetDeviceLogEntry(int index)
        {
            // A new source is created before the write so that this request's reply completes it
            // rather than the previous one.
            GetDeviceLogEntryComplete = new TaskCompletionSource<int>();
            // The index is formatted into the command text, which is sent as UTF-8 bytes.
            string cmd = string.Format(Constant.COMMAND_DEVICE_LOG_GET, index);
            byte[] commandbytes = Encoding.UTF8.GetBytes(cmd);
            await this.CharacteristicRX.Write(commandbytes);
        }
    }
}
