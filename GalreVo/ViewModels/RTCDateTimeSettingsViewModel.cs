/*
 * Reads and writes a BLE device's real-time clock date, clock time and a contract timer, and shows
 * them on a page, using text commands over a GATT characteristic pair. Commands are UTF-8 strings
 * written to CharacteristicRX. Replies arrive as notifications on CharacteristicTX, which the
 * subscription passes to SetReadValue, then Value, then GetCharacteristicData. That parser
 * completes the TaskCompletionSource fields that each write helper created just before its write.
 * Operations write every request first, then await the matching replies in the same order, and
 * stop at the first false. A background loop re-polls the device's current date and time every
 * second while IsDataPolling is true.
 */
using GalreVo.Constants;
using GalreVo.Helper;
using GalreVo.Models;
using GalreVo.Views;
using Plugin.BluetoothLE;
using ReactiveUI;
using Rg.Plugins.Popup.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace GalreVo.ViewModels
{
    public class RTCDateTimeSettingsViewModel : BaseViewModel
    {

        #region "Private Variables"
        /// <summary>
        /// Created once in the constructor and reused on every tap, so its Disappearing handler is
        /// attached only once.
        /// </summary>
        ConfigurationPage menu = null;
        private readonly IDevice device;
        /// <summary>
        /// Fixed en-US culture, so the "month/day/year" string built in GetCurrentDateTime is
        /// parsed month-first whatever the phone's locale is.
        /// </summary>
        CultureInfo cultureinfo = new CultureInfo("en-US");
        /// <summary>
        /// Holds the frame being assembled across calls to GetCharacteristicData, so a reply split
        /// over two notifications is joined before it is parsed.
        /// </summary>
        StringBuilder strBuilder = new StringBuilder();
        /// <summary>
        /// Besides owning the notification subscription, this field controls the polling loop in
        /// GetCurrentDateTime, which runs only while it is non-null; setting it to null from
        /// outside ends that loop after its current pass.
        /// </summary>
        public IDisposable TXNotificationSubscription;
        string value = null;
        /// <summary>
        /// Busy flags for the view: reading, writing and page enabled are switched together with
        /// PageBackgroundOpacity at the start and end of each device operation.
        /// </summary>
        private bool isReadingData, isWritingData;
        private bool isPageEnable;
        private List<Task> tasks = new List<Task>();
        /// <summary>
        /// Starts at 0.5 (dimmed) because the initial read launched by the constructor begins with
        /// the page disabled.
        /// </summary>
        double pageBackgroundOpacityStatus = 0.5;
        /// <summary>
        /// Acknowledgment signals for write commands: each is replaced by a fresh instance in its
        /// write helper and completed by the "$sot," branch of the parser.
        /// </summary>
        TaskCompletionSource<bool> SetRTCDateComplete, SetRTCTimeComplete,
            SetRTCDateYearComplete, SetRTCDateMonthComplete, SetRTCDateDayComplete,
            SetRTCTimeSecondComplete, SetRTCTimeMinuteComplete, SetRTCTimeHourComplete,
            SetContractTimeHourComplete, SetContractTimeMinuteComplete, SetContractTimeEnabledComplete;

        /// <summary>
        /// Reply signals for read commands: each is replaced in its request helper and completed by
        /// the "$got," branch after the value has been stored in the model.
        /// </summary>
        TaskCompletionSource<bool> GetRTCDateYearComplete, GetRTCDateMonthComplete, GetRTCDateDayComplete,
            GetRTCTimeSecondComplete, GetRTCTimeMinuteComplete, GetRTCTimeHourComplete, GetContractTotalEnabledComplete, GetContractTimeMinuteComplete, GetContractTimeHourComplete, GetCurrentYearComplete, GetCurrentMonthComplete, GetCurrentDayComplete, GetCurrentHourComplete, GetCurrentMinuteComplete, GetCurrentSecondComplete;
        #endregion

        #region "Public Properties"
        /// <summary>
        /// Notifying characteristic: every notification on it is decoded as UTF-8 and passed
        /// through the Value setter to the frame parser.
        /// </summary>
        public IGattCharacteristic CharacteristicTX { get; set; }
        /// <summary>
        /// Write characteristic: every command, get or set, is written here as UTF-8 bytes.
        /// </summary>
        public IGattCharacteristic CharacteristicRX { get; set; }
        public RTCDateTimeSettingsModel RTCDateTimeSettingsModel { get; set; }
        public ICommand SetContractTimeCommand { get; }
        public ICommand SetRTCDateCommand { get; }
        public ICommand SetRTCTimeCommand { get; }
        public ICommand SetContractTimeEnabledCommand { get; }
        public ICommand DateFocused { get; set; }
        public ICommand TimeFocused { get; set; }
        public ICommand TapCommandBackPageNavigation { get; set; }
        public ICommand TapCommand { get; }
        /// <summary>
        /// The stored value is not the raw notification text but the parser's result: the value
        /// field of the last complete "$got," frame in the chunk, or empty.
        /// </summary>
        public string Value
        {
            get { return value; }
            set
            {
                // Parsing happens here as a side effect, so assigning Value is what updates the
                // model and completes the pending signals; RaiseAndSetIfChanged then raises
                // PropertyChanged only when the result differs.
                var actualValue = GetCharacteristicData(value);
                this.RaiseAndSetIfChanged(ref this.value, actualValue);
            }
        }
        public bool IsReadingData
        {
            get => isReadingData;
            private set => this.RaiseAndSetIfChanged(ref isReadingData, value);
        }
        public bool IsWritingData
        {
            get => isWritingData;
            private set => this.RaiseAndSetIfChanged(ref isWritingData, value);
        }
        public bool IsPageEnable
        {
            get => isPageEnable;
            private set => this.RaiseAndSetIfChanged(ref isPageEnable, value);
        }
        public double PageBackgroundOpacity
        {
            get => pageBackgroundOpacityStatus;
            private set => this.RaiseAndSetIfChanged(ref pageBackgroundOpacityStatus, value);
        }
        public string DeviceName { get; set; }
        #endregion

        /// <summary>
        /// Copies the device, its name and both characteristics from the scan result and subscribes
        /// to notifications. It then starts two background tasks that run at the same time on the
        /// same characteristics and parser: the endless current-time poll, and the one-time read of
        /// the date, time and contract settings. Neither task is awaited, so the constructor
        /// returns before any data arrives.
        /// </summary>
        public RTCDateTimeSettingsViewModel(RTCDateTimeSettingsModel rTCDateTimeSettingsModel, ScanResultViewModel scanResultViewModel)
        {
            device = scanResultViewModel.Device;
            DeviceName = scanResultViewModel.LocalName;
            CharacteristicTX = scanResultViewModel.CharacteristicTX;
            CharacteristicRX = scanResultViewModel.CharacteristicRX;

            // Every notification is decoded as UTF-8 text; an error in the notification stream is
            // shown to the user as an alert with the full exception text.
            TXNotificationSubscription = CharacteristicTX.WhenNotificationReceived()
           .Subscribe(x =>
           {
               SetReadValue(x, true);
           }, ex =>
           {
               Acr.UserDialogs.UserDialogs.Instance.Alert(ex.ToString());
           });


            RTCDateTimeSettingsModel = rTCDateTimeSettingsModel;
            // Polling must be on before the loop starts, or the first passes of GetCurrentDateTime
            // would skip the device.
            RTCDateTimeSettingsModel.IsDataPolling = true;
            // When the popup closes, the Disappearing handler turns polling back on after
            // TabMenuPageAsync paused it.
            menu = new ConfigurationPage(scanResultViewModel, ScreenName.RTCDateTimeSettingsPage);
            menu.Disappearing += menu_Disappearing;
            // Runs until TXNotificationSubscription becomes null; it is not awaited, so exceptions
            // are handled only inside GetCurrentDateTime.
            Task.Run(async () =>
            {
                await GetCurrentDateTime();
            });

            // The initial read: date, then time, then contract settings, each step only after the
            // previous one succeeded.
            Task.Run(async () =>
            {
                await GetDateTimeSettingData();
            });

            TapCommandBackPageNavigation = ReactiveCommand.Create(async () => await DeviceHelper.NavigateToDeviceDataPage());
            TapCommand = ReactiveCommand.Create(async () => await TabMenuPageAsync());
            // Each set command queues its operation on the thread pool and returns at once; the
            // bool result is discarded, so the user sees the outcome only through the toast and
            // the busy flags.
            SetContractTimeCommand = ReactiveCommand.Create(() => { Task.Run(async () => { return await SetContractTimeData(); }); });
            SetContractTimeEnabledCommand = ReactiveCommand.Create(() => { Task.Run(async () => { return await SetContractTimeEnabledData(); }); });
            SetRTCDateCommand = ReactiveCommand.Create(() => { Task.Run(async () => { return await SetRTCDateSetting(); }); });
            SetRTCTimeCommand = ReactiveCommand.Create(() => { Task.Run(async () => { return await SetRTCTimeSetting(); }); });
            // Focusing the date picker resets the selection to the phone's current date,
            // overwriting the value that polling seeded.
            DateFocused = ReactiveCommand.Create(() =>
            { RTCDateTimeSettingsModel.SelectedCurrentDate = DateTime.Now; });
            // Seconds are forced to 0; for example, at 14:07:53 the selection becomes 14:07:00.
            TimeFocused = ReactiveCommand.Create(() =>
            { RTCDateTimeSettingsModel.SelectedCurrentTime = new TimeSpan(DateTime.Now.Hour, DateTime.Now.Minute, 0); });
        }

        /// <summary>
        /// Opens the configuration menu as a popup and pauses device polling while it is open.
        /// </summary>
        async Task TabMenuPageAsync()
        {
            // If any popup is already on the stack, the menu is not pushed a second time.
            if (PopupNavigation.Instance.PopupStack.Count > 0)
                return;

            // Polling stops before the push, so the menu's own traffic does not interleave with
            // this page's requests on the same characteristic.
            RTCDateTimeSettingsModel.IsDataPolling = false;
            await PopupNavigation.Instance.PushAsync(menu);
        }

        /// <summary>
        /// Resumes polling for any closing of the menu, however it was closed.
        /// </summary>
        private void menu_Disappearing(object sender, EventArgs e)
        {
            RTCDateTimeSettingsModel.IsDataPolling = true;
        }

        /// <summary>
        /// Loads all settings from the device with the page dimmed and disabled, then re-enables it
        /// whether or not the reads succeeded.
        /// </summary>
        async Task GetDateTimeSettingData()
        {
            PageBackgroundOpacity = 0.5;
            IsPageEnable = false;
            IsWritingData = false;
            IsReadingData = true;

            // Nested ifs chain the reads: a failed date read skips the time read, and a failed
            // time read skips the contract read. Each called method also sets and restores the
            // busy flags itself.
            if (await GetRTCDate())
                if (await GetRTCTime())
                    await GetContractTimeData();

            // These final assignments guarantee the page is usable again even when a read in the
            // chain returned false.
            IsWritingData = false;
            IsReadingData = false;
            IsPageEnable = true;
            PageBackgroundOpacity = 1;
        }

        /// <summary>
        /// Shows an alert on the UI thread, because the callers run on background tasks.
        /// </summary>
        void DisplayPopupMessage(string title, string message, string cancel)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                await Application.Current.MainPage.DisplayAlert(title, message, cancel);
            });
        }

        /// <summary>
        /// With fromUtf8 true the bytes are decoded as text; with false they become hyphenated hex
        /// such as "01-0A". A notification with null Data is ignored and leaves Value unchanged.
        /// </summary>
        void SetReadValue(CharacteristicGattResult result, bool fromUtf8)
        {
            if (result.Data != null)
                Value = fromUtf8 ? Encoding.UTF8.GetString(result.Data, 0, result.Data.Length) : BitConverter.ToString(result.Data);
        }

        /// <summary>
        /// Scans the chunk one character at a time. '$' starts a frame, '\r' ends it, and anything
        /// received before a '$' is dropped. A completed "$got," frame stores its value field in
        /// the model property chosen by its address and completes that read's signal. A completed
        /// "$sot," frame only completes the matching write signal. Any other frame is discarded.
        /// The returned text is the value of the last "$got," frame completed in this chunk; the
        /// result is empty when the chunk completes only "$sot," frames or none.
        /// </summary>
        private string GetCharacteristicData(string value)
        {
            string getData = string.Empty;
            if (!string.IsNullOrEmpty(value))
            {
                char[] dataArray = value.ToCharArray();
                foreach (char item in dataArray)
                {
                    // A '$' always restarts the buffer, so an unfinished frame is abandoned when a
                    // new one begins.
                    if (item == '$')
                    {
                        strBuilder.Clear();
                        strBuilder.Append(item);
                    }
                    else if (strBuilder.Length > 0)
                    {
                        // Only '\r' ends a frame. A '\n' that follows is seen while the buffer is
                        // empty and is dropped, so "\r\n" line endings also work.
                        if (item == '\r')
                        {
                            // Addresses are compared as strings against Convert.ToString of each
                            // constant, so the reply text must match the constant's default string
                            // form exactly.
                            if (strBuilder.ToString().StartsWith("$got,"))
                            {
                                string address = GetAddressValue(strBuilder.ToString());
                                #region "GET Methods"
                                // Any value except the literal "0" counts as enabled; for example
                                // "1" or "01" both set TotalReset to true.
                                if (address == Convert.ToString(Constant.SET_TOTAL_ENABLED))
                                {
                                    getData = GetActualValue(strBuilder.ToString());
                                    RTCDateTimeSettingsModel.TotalReset = getData != "0";
                                    // The null-conditional call lets an unsolicited reply arrive
                                    // before any request has created the signal. TrySetResult
                                    // ignores a second reply for an already completed signal
                                    // instead of throwing.
                                    GetContractTotalEnabledComplete?.TrySetResult(true);
                                }
                                else if (address == Convert.ToString(Constant.SET_TIME_MINUTE_COUNTER))
                                {
                                    getData = GetActualValue(strBuilder.ToString());
                                    RTCDateTimeSettingsModel.ContractMinute = getData;
                                    GetContractTimeMinuteComplete?.TrySetResult(true);
                                }
                                else if (address == Convert.ToString(Constant.SET_TIME_HOUR_COUNTER))
                                {
                                    getData = GetActualValue(strBuilder.ToString());
                                    RTCDateTimeSettingsModel.ContractHour = getData;
                                    GetContractTimeHourComplete?.TrySetResult(true);
                                }
                                else if (address == Convert.ToString(Constant.SET_CURRENT_DATE_YEAR))
                                {
                                    getData = GetActualValue(strBuilder.ToString());
                                    RTCDateTimeSettingsModel.CurrentYear = getData;
                                    GetCurrentYearComplete?.TrySetResult(true);
                                }
                                else if (address == Convert.ToString(Constant.SET_CURRENT_DATE_MONTH))
                                {
                                    getData = GetActualValue(strBuilder.ToString());
                                    RTCDateTimeSettingsModel.CurrentMonth = getData;
                                    GetCurrentMonthComplete?.TrySetResult(true);
                                }
                                else if (address == Convert.ToString(Constant.SET_CURRENT_DATE_DAY))
                                {
                                    getData = GetActualValue(strBuilder.ToString());
                                    RTCDateTimeSettingsModel.CurrentDay = getData;
                                    GetCurrentDayComplete?.TrySetResult(true);
                                }
                                else if (address == Convert.ToString(Constant.SET_CURRENT_TIME_HOUR))
                                {
                                    getData = GetActualValue(strBuilder.ToString());
                                    RTCDateTimeSettingsModel.CurrentHour = getData;
                                    GetCurrentHourComplete?.TrySetResult(true);
                                }
                                else if (address == Convert.ToString(Constant.SET_CURRENT_TIME_MINUTE))
                                {
                                    getData = GetActualValue(strBuilder.ToString());
                                    RTCDateTimeSettingsModel.CurrentMinute = getData;
                                    GetCurrentMinuteComplete?.TrySetResult(true);
                                }
                                else if (address == Convert.ToString(Constant.SET_CURRENT_TIME_SECOND))
                                {
                                    getData = GetActualValue(strBuilder.ToString());
                                    RTCDateTimeSettingsModel.CurrentSecond = getData;
                                    GetCurrentSecondComplete?.TrySetResult(true);
                                }
                                else if (address == Convert.ToString(Constant.SET_DATE_YEAR))
                                {
                                    getData = GetActualValue(strBuilder.ToString());
                                    RTCDateTimeSettingsModel.RTCDateYear = getData;
                                    GetRTCDateYearComplete?.TrySetResult(true);
                                }
                                else if (address == Convert.ToString(Constant.SET_DATE_MONTH))
                                {
                                    getData = GetActualValue(strBuilder.ToString());
                                    RTCDateTimeSettingsModel.RTCDateMonth = getData;
                                    GetRTCDateMonthComplete?.TrySetResult(true);
                                }
                                else if (address == Convert.ToString(Constant.SET_DATE_DAY))
                                {
                                    getData = GetActualValue(strBuilder.ToString());
                                    RTCDateTimeSettingsModel.RTCDateDay = getData;
                                    GetRTCDateDayComplete?.TrySetResult(true);
                                }
                                else if (address == Convert.ToString(Constant.SET_TIME_HOUR))
                                {
                                    getData = GetActualValue(strBuilder.ToString());
                                    RTCDateTimeSettingsModel.RTCTimeHour = getData;
                                    GetRTCTimeHourComplete?.TrySetResult(true);
                                }
                                else if (address == Convert.ToString(Constant.SET_TIME_MINUTE))
                                {
                                    getData = GetActualValue(strBuilder.ToString());
                                    RTCDateTimeSettingsModel.RTCTimeMinute = getData;
                                    GetRTCTimeMinuteComplete?.TrySetResult(true);
                                }
                                else if (address == Convert.ToString(Constant.SET_TIME_SECOND))
                                {
                                    getData = GetActualValue(strBuilder.ToString());
                                    RTCDateTimeSettingsModel.RTCTimeSecond = getData;
                                    GetRTCTimeSecondComplete?.TrySetResult(true);
                                }
                                #endregion
                            }
                            else if (strBuilder.ToString().StartsWith("$sot,"))
                            {
                                // Write acknowledgments carry no value to store; only the address
                                // decides which signal completes.
                                string address = GetAddressValue(strBuilder.ToString());
                                #region "SET Methods"
                                if (address == Convert.ToString(Constant.SET_TOTAL_ENABLED))
                                {
                                    SetContractTimeEnabledComplete?.TrySetResult(true);
                                }
                                else if (address == Convert.ToString(Constant.SET_TIME_MINUTE_COUNTER))
                                {
                                    SetContractTimeMinuteComplete?.TrySetResult(true);
                                }
                                else if (address == Convert.ToString(Constant.SET_TIME_HOUR_COUNTER))
                                {
                                    SetContractTimeHourComplete?.TrySetResult(true);
                                }
                                else if (address == Convert.ToString(Constant.SET_RTC))
                                {
                                    // The SET_RTC and SET_RTC_TIME addresses appear only here, as
                                    // acknowledgments for the commit commands sent by SetRTCDate
                                    // and SetRTCTime.
                                    SetRTCDateComplete?.TrySetResult(true);
                                }
                                else if (address == Convert.ToString(Constant.SET_DATE_YEAR))
                                {
                                    SetRTCDateYearComplete?.TrySetResult(true);
                                }
                                else if (address == Convert.ToString(Constant.SET_DATE_MONTH))
                                {
                                    SetRTCDateMonthComplete?.TrySetResult(true);
                                }
                                else if (address == Convert.ToString(Constant.SET_DATE_DAY))
                                {
                                    SetRTCDateDayComplete?.TrySetResult(true);
                                }
                                else if (address == Convert.ToString(Constant.SET_RTC_TIME))
                                {
                                    SetRTCTimeComplete?.TrySetResult(true);
                                }
                                else if (address == Convert.ToString(Constant.SET_TIME_HOUR))
                                {
                                    SetRTCTimeHourComplete?.TrySetResult(true);
                                }
                                else if (address == Convert.ToString(Constant.SET_TIME_MINUTE))
                                {
                                    SetRTCTimeMinuteComplete?.TrySetResult(true);
                                }
                                else if (address == Convert.ToString(Constant.SET_TIME_SECOND))
                                {
                                    SetRTCTimeSecondComplete?.TrySetResult(true);
                                }
                                #endregion
                            }
                            // The buffer is cleared after every complete frame, recognized or not,
                            // so the next frame must begin with '$' again.
                            strBuilder.Clear();
                        }
                        else
                        {
                            // Characters are kept only while a frame is open; the check on buffer
                            // length above excludes stray characters between frames.
                            strBuilder.Append(item);
                        }
                    }
                }
            }

            // Only the last "$got," value survives; earlier frames in the same chunk have already
            // updated the model.
            return getData;
        }

        /// <summary>
        /// Get Address Value
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private string GetAddressValue(string value)
        {
            // Returns the second comma-separated field of a "$got," or "$sot," frame; for example
            // "$sot,X,1" gives "X". Anything else, or a frame with no comma after the prefix,
            // gives an empty string.
            string getAddress = string.Empty;
            if (!string.IsNullOrEmpty(value))
            {
                if (value.StartsWith("$got,") || value.StartsWith("$sot,"))
                {
                    // The frame still holds its "$" prefix at this point, so index 0 is "$got" or
                    // "$sot" and the address is at index 1.
                    string[] dataArr = value.Split(',');
                    if (dataArr.Length >= 2)
                        getAddress = dataArr[1];
                }
            }

            return getAddress;
        }

        /// <summary>
        /// Get Value
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private string GetActualValue(string value)
        {
            // Returns the third comma-separated field of a "$got," frame; for example "$got,X,42"
            // splits into "$got", "X", "42" and gives "42". Fields after the third are ignored,
            // and "$sot," frames or short frames give an empty string.
            string actualValue = string.Empty;
            if (!string.IsNullOrEmpty(value))
            {
                if (value.StartsWith("$got,"))
                {
                    string[] dataArr = value.Split(',');
                    if (dataArr.Length >= 3)
                        actualValue = dataArr[2];
                }
            }
            return actualValue;
        }

        /// <summary>
        /// Returns the first pair whose key matches; when none matches, FirstOrDefault gives the
        /// default pair with key 0 and a null value.
        /// </summary>
        KeyValuePair<int, string> GetEnumValue(int volumeBaseValue, List<KeyValuePair<int, string>> collection)
        {
            return collection.Where(volB => volB.Key == volumeBaseValue).FirstOrDefault();
        }

        /// <summary>
        /// Set RTC Date
        /// </summary>
        /// <returns></returns>
        async Task<bool> SetRTCDateSetting()
        {
            // Writes the selected date to the device clock and reads it back. Year, month and day
            // are derived from SelectedCurrentDate and stored in the model, because the write
            // helpers read them from there. On success the changed flag is cleared and a toast is
            // shown. On failure or exception the page is re-enabled and false is returned, with
            // nothing shown to the user.
            try
            {
                // Notifications must be on, or the acknowledgments awaited below never reach the
                // parser.
                if (CharacteristicTX.IsNotifying == false)
                    await CharacteristicTX.EnableNotifications(false);

                // If the characteristics cannot write with response or notify, nothing is sent and
                // the method falls through to the failure path.
                if (CharacteristicRX.CanWriteWithResponse() && CharacteristicTX.CanNotify())
                {
                    PageBackgroundOpacity = 0.5;
                    IsPageEnable = false;
                    IsWritingData = true;
                    IsReadingData = false;

                    // Month and day are sent without leading zeros; for example March 5 gives "3"
                    // and "5".
                    RTCDateTimeSettingsModel.RTCDateMonth = RTCDateTimeSettingsModel.SelectedCurrentDate.Month.ToString();
                    RTCDateTimeSettingsModel.RTCDateDay = RTCDateTimeSettingsModel.SelectedCurrentDate.Day.ToString();
                    // Only the last two digits of the year are sent: "2024".Remove(0, 2) gives
                    // "24".
                    RTCDateTimeSettingsModel.RTCDateYear = RTCDateTimeSettingsModel.SelectedCurrentDate.Year.ToString().Remove(0, 2);

                    // Order matters: the three field writes go first and the commit write goes
                    // last. Each helper creates its signal before writing, so an acknowledgment
                    // that arrives early still completes it. The four acknowledgments are then
                    // awaited in the same order, and a final read-back refreshes the model. &&
                    // stops at the first false, skipping every later step.
                    if (await DeviceHelper.GattTask(SetRTCDateYear()) &&
                        await DeviceHelper.GattTask(SetRTCDateMonth()) &&
                        await DeviceHelper.GattTask(SetRTCDateDay()) &&
                        await DeviceHelper.GattTask(SetRTCDate()) &&
                        await DeviceHelper.GattTask(SetRTCDateYearComplete.Task) &&
                        await DeviceHelper.GattTask(SetRTCDateMonthComplete.Task) &&
                        await DeviceHelper.GattTask(SetRTCDateDayComplete.Task) &&
                        await DeviceHelper.GattTask(SetRTCDateComplete.Task)
                        && await GetRTCDate())
                    {
                        // IsRTCDateChanged is cleared only after the device has acknowledged every
                        // write and the read-back has succeeded.
                        RTCDateTimeSettingsModel.IsRTCDateChanged = false;
                        IsWritingData = false;
                        IsReadingData = false;
                        IsPageEnable = true;
                        PageBackgroundOpacity = 1;
                        Acr.UserDialogs.UserDialogs.Instance.Toast("Date has been set.");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from writes or awaits are logged and end in the failure path below,
                // with no alert.
                ExceptionHelper.GenerateLog("SetRTCDateSetting  - " + ex.ToString(), "Error");
            }

            // Shared exit for a capability failure, a false step or an exception; the busy state
            // is undone so the page is never left disabled.
            IsWritingData = false;
            IsReadingData = false;
            IsPageEnable = true;
            PageBackgroundOpacity = 1;
            return false;
        }

        /// <summary>
        /// Set RTC Time
        /// </summary>
        /// <returns></returns>
        async Task<bool> SetRTCTimeSetting()
        {
            // Same pattern as SetRTCDateSetting for the time: hour, minute and second writes, then
            // the commit write, then their acknowledgments in that order, then a read-back with
            // GetRTCTime.
            try
            {
                if (CharacteristicTX.IsNotifying == false)
                    await CharacteristicTX.EnableNotifications(false);

                if (CharacteristicRX.CanWriteWithResponse() && CharacteristicTX.CanNotify())
                {
                    PageBackgroundOpacity = 0.5;
                    IsPageEnable = false;
                    IsWritingData = true;
                    IsReadingData = false;

                    // Hour and minute are derived inside their helpers from SelectedCurrentTime.
                    // Second is sent as the model already holds it.
                    if (await DeviceHelper.GattTask(SetRTCTimeHour()) &&
                           await DeviceHelper.GattTask(SetRTCTimeMinute()) &&
                           await DeviceHelper.GattTask(SetRTCTimeSecond()) &&
                        await DeviceHelper.GattTask(SetRTCTime()) &&
                        await DeviceHelper.GattTask(SetRTCTimeHourComplete.Task) &&
                        await DeviceHelper.GattTask(SetRTCTimeMinuteComplete.Task) &&
                        await DeviceHelper.GattTask(SetRTCTimeSecondComplete.Task) &&
                        await DeviceHelper.GattTask(SetRTCTimeComplete.Task)
                        && await GetRTCTime())
                    {
                        RTCDateTimeSettingsModel.IsRTCTimeChanged = false;
                        IsWritingData = false;
                        IsReadingData = false;
                        IsPageEnable = true;
                        PageBackgroundOpacity = 1;
                        Acr.UserDialogs.UserDialogs.Instance.Toast("Time has been set.");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.GenerateLog("SetRTCTimeSetting  - " + ex.ToString(), "Error");

            }

            IsWritingData = false;
            IsReadingData = false;
            IsPageEnable = true;
            PageBackgroundOpacity = 1;
            return false;
        }

        /// <summary>
        /// Commit command for the date, written after the year, month and day fields; its
        /// acknowledgment arrives at address SET_RTC.
        /// </summary>
        async Task SetRTCDate()
        {
            // The signal is replaced before the write so a reply cannot arrive while the previous,
            // already completed instance is still in place.
            SetRTCDateComplete = new TaskCompletionSource<bool>();
            string command = string.Format(Constant.COMMAND_DATE_RTC_UPDATE, "1");
            var commandArr = Encoding.UTF8.GetBytes(command);
            await CharacteristicRX.Write(commandArr);
        }

        async Task SetRTCTime()
        {
            SetRTCTimeComplete = new TaskCompletionSource<bool>();
            string command = string.Format(Constant.COMMAND_TIME_RTC_UPDATE, "1");
            var commandArr = Encoding.UTF8.GetBytes(command);
            await CharacteristicRX.Write(commandArr);
        }

        /// <summary>
        /// Sends RTCDateYear as SetRTCDateSetting left it: the two-digit year.
        /// </summary>
        async Task SetRTCDateYear()
        {
            SetRTCDateYearComplete = new TaskCompletionSource<bool>();
            string command = string.Format(Constant.COMMAND_DATE_YEAR_SET, RTCDateTimeSettingsModel.RTCDateYear);
            var commandArr = Encoding.UTF8.GetBytes(command);
            await CharacteristicRX.Write(commandArr);
        }

        async Task SetRTCDateMonth()
        {
            SetRTCDateMonthComplete = new TaskCompletionSource<bool>();
            string command = string.Format(Constant.COMMAND_DATE_MONTH_SET, RTCDateTimeSettingsModel.RTCDateMonth);
            var commandArr = Encoding.UTF8.GetBytes(command);
            await CharacteristicRX.Write(commandArr);
        }

        async Task SetRTCDateDay()
        {
            SetRTCDateDayComplete = new TaskCompletionSource<bool>();
            string command = string.Format(Constant.COMMAND_DATE_DAY_SET, RTCDateTimeSettingsModel.RTCDateDay);
            var commandArr = Encoding.UTF8.GetBytes(command);
            await CharacteristicRX.Write(commandArr);
        }
        /// <summary>
        /// The second is not recomputed from SelectedCurrentTime, which always has 0 seconds. The
        /// command carries whatever RTCTimeSecond holds, which is the value from the most recent
        /// time read.
        /// </summary>
        async Task SetRTCTimeSecond()
        {
            SetRTCTimeSecondComplete = new TaskCompletionSource<bool>();
            string command = string.Format(Constant.COMMAND_TIME_SECOND_SET, RTCDateTimeSettingsModel.RTCTimeSecond);
            var commandArr = Encoding.UTF8.GetBytes(command);
            await CharacteristicRX.Write(commandArr);
        }

        async Task SetRTCTimeMinute()
        {
            // Adding the TimeSpan to DateTime's minimum value extracts the minute; for example
            // 14:07 gives "7". A span of a day or more wraps, because only the time of day is
            // kept.
            RTCDateTimeSettingsModel.RTCTimeMinute = new DateTime().Add(RTCDateTimeSettingsModel.SelectedCurrentTime).Minute.ToString();
            SetRTCTimeMinuteComplete = new TaskCompletionSource<bool>();
            string command = string.Format(Constant.COMMAND_TIME_MINUTE_SET, RTCDateTimeSettingsModel.RTCTimeMinute);
            var commandArr = Encoding.UTF8.GetBytes(command);
            await CharacteristicRX.Write(commandArr);
        }

        async Task SetRTCTimeHour()
        {
            // Extracts the 24-hour hour from the selected time; for example 14:07 gives "14", and
            // a span of 25 hours would give "1".
            RTCDateTimeSettingsModel.RTCTimeHour = new DateTime().Add(RTCDateTimeSettingsModel.SelectedCurrentTime).Hour.ToString();
            SetRTCTimeHourComplete = new TaskCompletionSource<bool>();
            string command = string.Format(Constant.COMMAND_TIME_HOUR_SET, RTCDateTimeSettingsModel.RTCTimeHour);
            var commandArr = Encoding.UTF8.GetBytes(command);
            await CharacteristicRX.Write(commandArr);
        }

        /// <summary>
        /// Set Contract Time
        /// </summary>
        /// <returns></returns>
        async Task<bool> SetContractTimeData()
        {
            // Writes the selected contract time: the hour, then the minute, then their two
            // acknowledgments in order, then a full contract read-back. The changed flag is
            // cleared and a toast is shown only when every step succeeds; otherwise the page is
            // re-enabled and false is returned.
            try
            {
                if (CharacteristicTX.IsNotifying == false)
                    await CharacteristicTX.EnableNotifications(false);

                if (CharacteristicRX.CanWriteWithResponse() && CharacteristicTX.CanNotify())
                {
                    PageBackgroundOpacity = 0.5;
                    IsPageEnable = false;
                    IsWritingData = true;
                    IsReadingData = false;

                    // The hour and minute helpers store their derived values in the model before
                    // writing, so the read-back that follows overwrites them with what the device
                    // reports.
                    if (await DeviceHelper.GattTask(SetContractTimeHour()) &&
                           await DeviceHelper.GattTask(SetContractTimeMinute()) &&
                        await DeviceHelper.GattTask(SetContractTimeHourComplete.Task) &&
                        await DeviceHelper.GattTask(SetContractTimeMinuteComplete.Task)
                        && await GetContractTimeData())
                    {
                        RTCDateTimeSettingsModel.IsContractChanged = false;
                        IsWritingData = false;
                        IsReadingData = false;
                        IsPageEnable = true;
                        PageBackgroundOpacity = 1;
                        Acr.UserDialogs.UserDialogs.Instance.Toast("Contract Time has been set.");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.GenerateLog("SetContractTimeData  - " + ex.ToString(), "Error");

            }

            IsWritingData = false;
            IsReadingData = false;
            IsPageEnable = true;
            PageBackgroundOpacity = 1;
            return false;
        }

        /// <summary>
        /// Set Contract Time Enabled
        /// </summary>
        /// <returns></returns>
        async Task<bool> SetContractTimeEnabledData()
        {
            // Sends the current TotalReset flag, waits for its acknowledgment, then re-reads all
            // contract settings so the toggle reflects the device state.
            try
            {
                if (CharacteristicTX.IsNotifying == false)
                    await CharacteristicTX.EnableNotifications(false);

                if (CharacteristicRX.CanWriteWithResponse() && CharacteristicTX.CanNotify())
                {
                    PageBackgroundOpacity = 0.5;
                    IsPageEnable = false;
                    IsWritingData = true;
                    IsReadingData = false;
                    if ((await DeviceHelper.GattTask(SetContractTimeEnabled())) &&
                       (await DeviceHelper.GattTask(SetContractTimeEnabledComplete.Task)) &&
                        (await GetContractTimeData()))
                    {
                        RTCDateTimeSettingsModel.IsResetTotalChanged = false;
                        IsWritingData = false;
                        IsReadingData = false;
                        IsPageEnable = true;
                        PageBackgroundOpacity = 1;
                        // The message uses TotalReset after the read-back, so it reports the state
                        // the device returned, not just the value that was sent.
                        Acr.UserDialogs.UserDialogs.Instance.Toast("Contract Time has been " + (RTCDateTimeSettingsModel.TotalReset ? "enabled." : "disabled."));
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.GenerateLog("SetContractTimeEnabled  - " + ex.ToString(), "Error");
            }

            IsWritingData = false;
            IsReadingData = false;
            IsPageEnable = true;
            PageBackgroundOpacity = 1;
            return false;
        }

        async Task SetContractTimeHour()
        {
            // Same extraction as SetRTCTimeHour, but from SelectedContractTime; for example 2:30
            // gives "2".
            RTCDateTimeSettingsModel.ContractHour = new DateTime().Add(RTCDateTimeSettingsModel.SelectedContractTime).Hour.ToString();
            SetContractTimeHourComplete = new TaskCompletionSource<bool>();
            string command = string.Format(Constant.COMMAND_CONTRACT_TIME_HOUR_SET, RTCDateTimeSettingsModel.ContractHour);
            var commandArr = Encoding.UTF8.GetBytes(command);
            await CharacteristicRX.Write(commandArr);
        }

        async Task SetContractTimeMinute()
        {
            RTCDateTimeSettingsModel.ContractMinute = new DateTime().Add(RTCDateTimeSettingsModel.SelectedContractTime).Minute.ToString();
            SetContractTimeMinuteComplete = new TaskCompletionSource<bool>();
            string command = string.Format(Constant.COMMAND_CONTRACT_TIME_MINUTE_SET, RTCDateTimeSettingsModel.ContractMinute);
            var commandArr = Encoding.UTF8.GetBytes(command);
            await CharacteristicRX.Write(commandArr);
        }

        async Task SetContractTimeEnabled()
        {
            SetContractTimeEnabledComplete = new TaskCompletionSource<bool>();
            // Convert.ToInt32 on a bool gives 1 for true and 0 for false, so the command carries
            // "1" or "0".
            string command = string.Format(Constant.COMMAND_CONTRACT_TOTAL_ENABLED_SET, Convert.ToInt32(RTCDateTimeSettingsModel.TotalReset));
            var commandArr = Encoding.UTF8.GetBytes(command);
            await CharacteristicRX.Write(commandArr);
        }

        /// <summary>
        /// Get Current Date & Time
        /// </summary>
        /// <returns></returns>
        async Task GetCurrentDateTime()
        {
            // Polls the device's current date and time once a second until
            // TXNotificationSubscription is null. Each pass requests all six fields and waits for
            // all six replies. The parser stores every reply in the Current* model properties, so
            // those keep updating on every pass. The selected date and time are seeded from those
            // values only once.
            try
            {
                // runOne is the last operand of the && chain, so the requests and waits always
                // run, but the seeding block runs only on the first fully successful pass.
                bool runOne = true;
                // The loop reads the field again on each pass; no other exit exists besides the
                // outer catch.
                while (TXNotificationSubscription != null)
                {
                    try
                    {
                        // When polling is paused, the pass sends nothing but still waits one
                        // second below, so polling resumes within about a second of being turned
                        // back on.
                        if (RTCDateTimeSettingsModel.IsDataPolling == true)
                        {
                            if (CharacteristicTX.IsNotifying == false)
                                await CharacteristicTX.EnableNotifications(false);

                            if (CharacteristicRX.CanWriteWithResponse() && CharacteristicTX.CanNotify())
                            {
                                // All six requests are written first and the replies are awaited
                                // afterward in the same order; a false at any step skips the rest
                                // of this pass and the next pass tries again.
                                if (await DeviceHelper.GattTask(GetCurrentYear()) &&
                                    await DeviceHelper.GattTask(GetCurrentMonth()) &&
                                    await DeviceHelper.GattTask(GetCurrentDay()) &&
                                    await DeviceHelper.GattTask(GetCurrentHour()) &&
                                    await DeviceHelper.GattTask(GetCurrentMinute()) &&
                                    await DeviceHelper.GattTask(GetCurrentSecond()) &&

                                    await DeviceHelper.GattTask(GetCurrentYearComplete.Task) &&
                                    await DeviceHelper.GattTask(GetCurrentMonthComplete.Task) &&
                                    await DeviceHelper.GattTask(GetCurrentDayComplete.Task) &&
                                    await DeviceHelper.GattTask(GetCurrentHourComplete.Task) &&
                                    await DeviceHelper.GattTask(GetCurrentMinuteComplete.Task) &&
                                    await DeviceHelper.GattTask(GetCurrentSecondComplete.Task) && runOne)
                                {
                                    // For example, month "3", day "15" and year "2024" give
                                    // "3/15/2024", which the en-US culture reads as 15 March 2024.
                                    // A value that does not parse throws, and the inner catch logs
                                    // it.
                                    RTCDateTimeSettingsModel.SelectedCurrentDate = Convert.ToDateTime(RTCDateTimeSettingsModel.CurrentMonth + "/" + RTCDateTimeSettingsModel.CurrentDay + "/" + RTCDateTimeSettingsModel.CurrentYear, cultureinfo);
                                    RTCDateTimeSettingsModel.IsRTCDateChanged = false;
                                    // Seconds are dropped to match the picker; Convert.ToInt32
                                    // throws on non-numeric text, which is caught below.
                                    RTCDateTimeSettingsModel.SelectedCurrentTime = new TimeSpan(Convert.ToInt32(RTCDateTimeSettingsModel.CurrentHour), Convert.ToInt32(RTCDateTimeSettingsModel.CurrentMinute), 0);
                                    RTCDateTimeSettingsModel.IsRTCTimeChanged = false;
                                    // Clearing the flag keeps later passes from overwriting a date
                                    // or time the user has started editing.
                                    runOne = false;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors in one pass are logged and the loop continues, so one bad reply
                        // does not stop polling.
                        ExceptionHelper.GenerateLog("GetCurrentDateTime  - " + ex.ToString(), "Error");
                    }
                    // The one-second wait runs after every pass, whether it succeeded, failed or
                    // was skipped.
                    await Task.Delay(1000);
                }
            }
            catch (Exception ex)
            {
                // Reached only by an exception outside the per-pass try, and it ends polling for
                // the life of this view model.
                ExceptionHelper.GenerateLog("GetCurrentDateTime  - " + ex.ToString(), "Error");
            }
        }


        /// <summary>
        /// Get Contract Time
        /// </summary>
        /// <returns></returns>
        async Task<bool> GetContractTimeData()
        {
            // Reads the enabled flag, the minute and the hour of the contract timer, then builds
            // SelectedContractTime from the hour and minute and clears both changed flags. It
            // returns true only when all three requests were written and all three replies
            // arrived.
            try
            {
                if (CharacteristicTX.IsNotifying == false)
                    await CharacteristicTX.EnableNotifications(false);

                if (CharacteristicRX.CanWriteWithResponse() && CharacteristicTX.CanNotify())
                {
                    PageBackgroundOpacity = 0.5;
                    IsPageEnable = false;
                    IsWritingData = false;
                    IsReadingData = true;
                    // The request order here (enabled, minute, hour) differs from the write order
                    // in SetContractTimeData (hour, minute); each reply is matched by its address,
                    // not by its position.
                    if (await DeviceHelper.GattTask(GetContractTotalEnabled()) &&
                        await DeviceHelper.GattTask(GetContractTimeMinute()) &&
                        await DeviceHelper.GattTask(GetContractTimeHour()) &&
                        await DeviceHelper.GattTask(GetContractTotalEnabledComplete.Task) &&
                        await DeviceHelper.GattTask(GetContractTimeMinuteComplete.Task) &&
                        await DeviceHelper.GattTask(GetContractTimeHourComplete.Task))
                    {
                        // For example hour "2" and minute "30" give 02:30:00. Non-numeric text
                        // throws a FormatException, which is logged, and the method returns false.
                        RTCDateTimeSettingsModel.SelectedContractTime = new TimeSpan(Convert.ToInt32(RTCDateTimeSettingsModel.ContractHour), Convert.ToInt32(RTCDateTimeSettingsModel.ContractMinute), 0);
                        RTCDateTimeSettingsModel.IsContractChanged = false;
                        RTCDateTimeSettingsModel.IsResetTotalChanged = false;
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
                ExceptionHelper.GenerateLog("GetContractTimeData  - " + ex.ToString(), "Error");

            }

            IsWritingData = false;
            IsReadingData = false;
            IsPageEnable = true;
            PageBackgroundOpacity = 1;
            return false;
        }

        /// <summary>
        ///Get RTC Date
        /// </summary>
        /// <returns></returns>
        async Task<bool> GetRTCDate()
        {
            // Requests the RTC year, month and day, then waits for all three replies. The parser
            // stores them in RTCDateYear, RTCDateMonth and RTCDateDay; this method itself only
            // reports success.
            try
            {
                if (CharacteristicTX.IsNotifying == false)
                    await CharacteristicTX.EnableNotifications(false);

                if (CharacteristicRX.CanWriteWithResponse() && CharacteristicTX.CanNotify())
                {
                    PageBackgroundOpacity = 0.5;
                    IsPageEnable = false;
                    IsWritingData = false;
                    IsReadingData = true;
                    if (await DeviceHelper.GattTask(GetRTCDateYear()) &&
                        await DeviceHelper.GattTask(GetRTCDateMonth()) &&
                        await DeviceHelper.GattTask(GetRTCDateDay()) &&
                        await DeviceHelper.GattTask(GetRTCDateYearComplete.Task) &&
                        await DeviceHelper.GattTask(GetRTCDateMonthComplete.Task) &&
                        await DeviceHelper.GattTask(GetRTCDateDayComplete.Task))
                    {
                        // The page is re-enabled here even when this read is one step inside
                        // SetRTCDateSetting or GetDateTimeSettingData; those callers set the final
                        // state again afterward.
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
                ExceptionHelper.GenerateLog("GetRTCDate  - " + ex.ToString(), "Error");

            }

            IsWritingData = false;
            IsReadingData = false;
            IsPageEnable = true;
            PageBackgroundOpacity = 1;
            return false;
        }

        /// <summary>
        /// Get RTC Time
        /// </summary>
        /// <returns></returns>
        async Task<bool> GetRTCTime()
        {
            // Requests the RTC hour, minute and second, then waits for all three replies, which
            // the parser stores in RTCTimeHour, RTCTimeMinute and RTCTimeSecond.
            try
            {
                if (CharacteristicTX.IsNotifying == false)
                    await CharacteristicTX.EnableNotifications(false);

                if (CharacteristicRX.CanWriteWithResponse() && CharacteristicTX.CanNotify())
                {
                    PageBackgroundOpacity = 0.5;
                    IsPageEnable = false;
                    IsWritingData = false;
                    IsReadingData = true;
                    if (await DeviceHelper.GattTask(GetRTCTimeHour()) &&
                        await DeviceHelper.GattTask(GetRTCTimeMinute()) &&
                        await DeviceHelper.GattTask(GetRTCTimeSecond()) &&
                        await DeviceHelper.GattTask(GetRTCTimeHourComplete.Task) &&
                        await DeviceHelper.GattTask(GetRTCTimeMinuteComplete.Task) &&
                        await DeviceHelper.GattTask(GetRTCTimeSecondComplete.Task))
                    {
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
                ExceptionHelper.GenerateLog("GetRTCTime  - " + ex.ToString(), "Error");

            }

            IsWritingData = false;
            IsReadingData = false;
            IsPageEnable = true;
            PageBackgroundOpacity = 1;
            return false;
        }

        /// <summary>
        /// Each read helper below follows one pattern: replace its signal, then write a fixed
        /// command constant with no parameters. Completion of the signal comes only from the
        /// parser, when a "$got," frame with the matching address arrives.
        /// </summary>
        async Task GetRTCDateYear()
        {
            GetRTCDateYearComplete = new TaskCompletionSource<bool>();
            string command = Constant.COMMAND_DATE_YEAR_GET;
            var commandArr = Encoding.UTF8.GetBytes(command);
            await CharacteristicRX.Write(commandArr);
        }

        async Task GetRTCDateMonth()
        {
            GetRTCDateMonthComplete = new TaskCompletionSource<bool>();
            string command = Constant.COMMAND_DATE_MONTH_GET;
            var commandArr = Encoding.UTF8.GetBytes(command);
            await CharacteristicRX.Write(commandArr);
        }
        async Task GetRTCDateDay()
        {
            GetRTCDateDayComplete = new TaskCompletionSource<bool>();
            string command = Constant.COMMAND_DATE_DAY_GET;
            var commandArr = Encoding.UTF8.GetBytes(command);
            await CharacteristicRX.Write(commandArr);
        }

        async Task GetRTCTimeSecond()
        {
            GetRTCTimeSecondComplete = new TaskCompletionSource<bool>();
            string command = Constant.COMMAND_TIME_SECOND_GET;
            var commandArr = Encoding.UTF8.GetBytes(command);
            await CharacteristicRX.Write(commandArr);
        }

        async Task GetRTCTimeMinute()
        {
            GetRTCTimeMinuteComplete = new TaskCompletionSource<bool>();
            string command = Constant.COMMAND_TIME_MINUTE_GET;
            var commandArr = Encoding.UTF8.GetBytes(command);
            await CharacteristicRX.Write(commandArr);
        }

        async Task GetRTCTimeHour()
        {
            GetRTCTimeHourComplete = new TaskCompletionSource<bool>();
            string command = Constant.COMMAND_TIME_HOUR_GET;
            var commandArr = Encoding.UTF8.GetBytes(command);
            await CharacteristicRX.Write(commandArr);
        }

        /// <summary>
        /// The reply to this request is parsed as a flag: any value other than "0" sets TotalReset.
        /// </summary>
        async Task GetContractTotalEnabled()
        {
            GetContractTotalEnabledComplete = new TaskCompletionSource<bool>();
            string command = Constant.COMMAND_CONTRACT_TOTAL_ENABLED_GET;
            var commandArr = Encoding.UTF8.GetBytes(command);
            await CharacteristicRX.Write(commandArr);
        }

        async Task GetContractTimeMinute()
        {
            GetContractTimeMinuteComplete = new TaskCompletionSource<bool>();
            string command = Constant.COMMAND_CONTRACT_TIME_MINUTE_GET;
            var commandArr = Encoding.UTF8.GetBytes(command);
            await CharacteristicRX.Write(commandArr);
        }

        async Task GetContractTimeHour()
        {
            GetContractTimeHourComplete = new TaskCompletionSource<bool>();
            string command = Constant.COMMAND_CONTRACT_TIME_HOUR_GET;
            var commandArr = Encoding.UTF8.GetBytes(command);
            await CharacteristicRX.Write(commandArr);
        }

        /// <summary>
        /// The current-time requests share their reply addresses with no other request, so polling
        /// replies cannot complete the RTC read signals or change the RTC fields.
        /// </summary>
        async Task GetCurrentYear()
        {
            GetCurrentYearComplete = new TaskCompletionSource<bool>();
            string command = Constant.COMMAND_CURRENT_DATE_YEAR;
            var commandArr = Encoding.UTF8.GetBytes(command);
            await CharacteristicRX.Write(commandArr);
        }

        async Task GetCurrentMonth()
        {
            GetCurrentMonthComplete = new TaskCompletionSource<bool>();
            string command = Constant.COMMAND_CURRENT_DATE_MONTH;
            var commandArr = Encoding.UTF8.GetBytes(command);
            await CharacteristicRX.Write(commandArr);
        }
        async Task GetCurrentDay()
        {
            GetCurrentDayComplete = new TaskCompletionSource<bool>();
            string command = Constant.COMMAND_CURRENT_DATE_DAY;
            var commandArr = Encoding.UTF8.GetBytes(command);
            await CharacteristicRX.Write(commandArr);
        }

        async Task GetCurrentHour()
        {
            GetCurrentHourComplete = new TaskCompletionSource<bool>();
            string command = Constant.COMMAND_CURRENT_TIME_HOUR;
            var commandArr = Encoding.UTF8.GetBytes(command);
            await CharacteristicRX.Write(commandArr);
        }

        async Task GetCurrentMinute()
        {
            GetCurrentMinuteComplete = new TaskCompletionSource<bool>();
            string command = Constant.COMMAND_CURRENT_TIME_MINUTE;
            var commandArr = Encoding.UTF8.GetBytes(command);
            await CharacteristicRX.Write(commandArr);
        }

        /// <summary>
        /// Last of the six polling requests; GetCurrentDateTime awaits its reply after those of the
        /// other five.
        /// </summary>
        async Task GetCurrentSecond()
        {
            GetCurrentSecondComplete = new TaskCompletionSource<bool>();
            string command = Constant.COMMAND_CURRENT_TIME_SECOND;
            var commandArr = Encoding.UTF8.GetBytes(command);
            await CharacteristicRX.Write(commandArr);
        }
    }
}
