/*
 * Reads the meter's linearizer table over Bluetooth into LinearizerDataModel, lets the page toggle
 * the table and add, delete or edit rows, then writes back only what differs. Each command is
 * written as UTF-8 to the RX characteristic. The reply arrives in TX notifications, which the
 * constructor's subscription passes through Value into GetCharacteristicData; that method rebuilds
 * reply lines across notifications and completes the TaskCompletionSource the sender is awaiting.
 * Commands go out one at a time, and each TaskCompletionSource is replaced before its command is
 * written so the reply finds it. tableEnabledOnDevice and rowCountOnDevice hold what was last read
 * and serve as the baseline for UpdateChanged, and every successful write ends with a fresh read
 * that resets them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reactive.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using Acr.UserDialogs;
using GalreVo.Constants;
using GalreVo.Helper;
using GalreVo.Models;
using GalreVo.Views;
using Plugin.BluetoothLE;
using ReactiveUI;
using Rg.Plugins.Popup.Services;

namespace GalreVo.ViewModels
{
    /// <summary>
    /// Reads, edits and writes the meter's linearizer table: its on/off flag and its rows of frequency and K-factor.
    /// </summary>
    public class LinearizerDataViewModel : BaseViewModel
    {
        /// <summary>
        /// Rows that the meter's table holds.
        /// </summary>
        private const int LINEARIZER_ROWS = 10;

        private readonly IDevice device;
        private readonly ConfigurationPage menu;
        /// <summary>
        /// Holds the reply being assembled. It outlives a single notification because one reply can
        /// arrive split over several, and a '$' restarts it.
        /// </summary>
        private readonly StringBuilder strBuilder = new StringBuilder();
        /// <summary>
        /// Filled by $gotlt replies during the current read. It is cleared when a read starts and
        /// copied into the model when the read succeeds.
        /// </summary>
        private readonly List<LinearizerTableModel> rowsRead = new List<LinearizerTableModel>();
        private popupLTData popup;
        private string value;
        private bool isPageEnable;
        private double pageBackgroundOpacityStatus = 0.5;
        private string busyText;
        private string frequencyValue;
        private string kFactorValue;
        /// <summary>
        /// The flag and row count last read from the meter; UpdateChanged compares the page against
        /// these.
        /// </summary>
        private bool tableEnabledOnDevice;
        private int rowCountOnDevice;
        /// <summary>
        /// Each source is replaced just before its command is written and is completed by
        /// GetCharacteristicData when the matching reply arrives. TrySetResult ignores a second
        /// reply for a source that is already complete.
        /// </summary>
        private TaskCompletionSource<bool> GetTableEnabledComplete;
        private TaskCompletionSource<bool> SetTableEnabledComplete;
        private TaskCompletionSource<int> GetRowComplete;
        private TaskCompletionSource<int> SetRowComplete;

        /// <summary>
        /// Every TX notification goes through SetReadValue until this subscription is disposed.
        /// </summary>
        public IDisposable TXNotificationSubscription;

        public LinearizerDataViewModel(LinearizerDataModel linearizerDataModel, ScanResultViewModel scanResultViewModel)
        {
            device = scanResultViewModel.Device;
            DeviceName = scanResultViewModel.LocalName;
            CharacteristicTX = scanResultViewModel.CharacteristicTX;
            CharacteristicRX = scanResultViewModel.CharacteristicRX;

            // This subscribes before the first read starts below, so no reply to that read can
            // reach the meter's notifications unparsed. Errors from the notification stream are
            // shown as an alert with the exception text.
            TXNotificationSubscription = CharacteristicTX.WhenNotificationReceived().Subscribe(
                x => SetReadValue(x, true),
                ex => UserDialogs.Instance.Alert(ex.ToString()));

            LinearizerDataModel = linearizerDataModel;
            // This is an exact, case-sensitive match, so any other type string, or null, leaves
            // the flag false.
            LinearizerDataModel.IsRT50Device = scanResultViewModel.DeviceType == "RT50";
            menu = new ConfigurationPage(scanResultViewModel, ScreenName.LinearizerPage);
            // The first read runs on a thread-pool thread and is not awaited. The constructor
            // returns while the table is still loading, and the read's true or false result is
            // discarded.
            Task.Run(async () => await GetLinearizerData());

            TapCommandBackPageNavigation = ReactiveCommand.Create(async () => await DeviceHelper.NavigateToDeviceDataPage());
            TapCommand = ReactiveCommand.Create(async () => await TabMenuPageAsync());
            LinearizerToggleSwitchCommand = ReactiveCommand.Create(() => UpdateChanged());
            LinearizerAddCommand = ReactiveCommand.Create(async () => await OpenAddPopupAsync());
            AddCommand = ReactiveCommand.Create(async () => await AddRowAsync());
            CancelCommand = ReactiveCommand.Create(async () => await PopupNavigation.Instance.PopAsync());
            LinearizerDeleteCommand = ReactiveCommand.Create(() => DeleteSelectedRows());
            LinearizerSetCommand = ReactiveCommand.Create(() =>
            {
                Task.Run(async () => await SetLinearizerData());
            });
        }

        public IGattCharacteristic CharacteristicTX { get; set; }

        public IGattCharacteristic CharacteristicRX { get; set; }

        public LinearizerDataModel LinearizerDataModel { get; set; }

        public string DeviceName { get; set; }

        public ICommand TapCommandBackPageNavigation { get; }

        public ICommand TapCommand { get; }

        public ICommand LinearizerToggleSwitchCommand { get; }

        public ICommand LinearizerAddCommand { get; }

        public ICommand LinearizerDeleteCommand { get; }

        public ICommand LinearizerSetCommand { get; }

        public ICommand AddCommand { get; }

        public ICommand CancelCommand { get; }

        public string Value
        {
            get => value;
            set
            {
                // Setting Value parses the raw notification text. The stored value is the flag
                // from a $got,120 reply that finished in that text, and is empty for anything
                // else, such as row replies.
                var actualValue = GetCharacteristicData(value);
                this.RaiseAndSetIfChanged(ref this.value, actualValue);
            }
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

        public string BusyText
        {
            get => busyText;
            private set => this.RaiseAndSetIfChanged(ref busyText, value);
        }

        /// <summary>
        /// Frequency typed into the add popup.
        /// </summary>
        public string FrequencyValue
        {
            get => frequencyValue;
            set => this.RaiseAndSetIfChanged(ref frequencyValue, value);
        }

        /// <summary>
        /// K-factor typed into the add popup.
        /// </summary>
        public string KFactorValue
        {
            get => kFactorValue;
            set => this.RaiseAndSetIfChanged(ref kFactorValue, value);
        }

        /// <summary>
        /// When the model has no list yet, this returns a new empty list each time, so adding to it
        /// directly would lose the row. AddRowAsync and DeleteSelectedRows instead build a new list
        /// and hand it to ShowRows.
        /// </summary>
        private List<LinearizerTableModel> Rows => LinearizerDataModel.LinearizerTableDataList ?? new List<LinearizerTableModel>();

        private async Task TabMenuPageAsync()
        {
            // Returns while any popup is open, so a second tap cannot stack another menu on top.
            if (PopupNavigation.Instance.PopupStack.Count > 0)
            {
                return;
            }

            await PopupNavigation.Instance.PushAsync(menu);
        }

        private async Task OpenAddPopupAsync()
        {
            if (PopupNavigation.Instance.PopupStack.Count > 0)
            {
                return;
            }

            // The fields are cleared before each opening because the popup object is reused and
            // would otherwise show the last entry.
            FrequencyValue = string.Empty;
            KFactorValue = string.Empty;
            popup = popup ?? new popupLTData(this);
            await PopupNavigation.Instance.PushAsync(popup);
        }

        private async Task AddRowAsync()
        {
            // Returning before PopAsync leaves the popup open, so the user can correct the entry.
            if (!IsNumber(FrequencyValue) || !IsNumber(KFactorValue))
            {
                await DeviceHelper.DisplayPopupMessage("Invalid Value", "Please enter a number for the frequency and the K-factor.", "Close");
                return;
            }

            // Index is one-based and follows the current count, so adding to three rows gives row
            // 4. Concat builds a new list rather than adding to the one already shown.
            var row = new LinearizerTableModel { LTFrequency = FrequencyValue, LTKFactor = KFactorValue, Index = Rows.Count + 1 };
            ShowRows(Rows.Concat(new[] { row }).ToList());
            UpdateChanged();
            await PopupNavigation.Instance.PopAsync();
        }

        private void DeleteSelectedRows()
        {
            var kept = Rows.Where(row => !row.SelectedRow).ToList();
            // When nothing is selected, the list and the flags are left untouched.
            if (kept.Count == Rows.Count)
            {
                return;
            }

            // Renumbers from 1 so the shown numbers stay contiguous: deleting row 2 of 4 turns
            // rows 1, 3 and 4 into 1, 2 and 3. The write loop sends each row to its list position,
            // so a shifted row reaches its new place on the meter only if its IsIndexChanged flag
            // is set.
            for (int i = 0; i < kept.Count; i++)
            {
                kept[i].Index = i + 1;
            }

            ShowRows(kept);
            UpdateChanged();
        }

        /// <summary>
        /// Shows the rows, and follows their edits into the page's changed flag.
        /// </summary>
        private void ShowRows(List<LinearizerTableModel> rows)
        {
            // Only rows that Except does not find in the shown list get a handler, so rows kept
            // through a delete are not subscribed twice. The handler recomputes the changed flags
            // whenever a row's IsIndexChanged changes.
            foreach (var row in rows.Except(Rows))
            {
                ((INotifyPropertyChanged)row).PropertyChanged += (sender, e) =>
                {
                    if (e.PropertyName == nameof(LinearizerTableModel.IsIndexChanged))
                    {
                        UpdateChanged();
                    }
                };
            }

            LinearizerDataModel.LinearizerTableDataList = rows;
            // Adding stays allowed below ten rows (9 rows allows it, 10 does not), and deleting is
            // allowed whenever there is at least one row.
            LinearizerDataModel.IsAddChanged = rows.Count < LINEARIZER_ROWS;
            LinearizerDataModel.IsDeleteChanged = rows.Count > 0;
        }

        private void UpdateChanged()
        {
            LinearizerDataModel.IsLTEnabledChanged = LinearizerDataModel.LinearizerTableEnabled != tableEnabledOnDevice;
            // The page counts as changed when the toggle differs from the meter, when the row
            // count differs from the count read, or when any row has IsIndexChanged set. For
            // example, deleting one of five read rows gives 4 against 5.
            LinearizerDataModel.IsChanged = LinearizerDataModel.IsLTEnabledChanged || Rows.Count != rowCountOnDevice || Rows.Any(row => row.IsIndexChanged);
        }

        private static bool IsNumber(string text)
        {
            // Parses with the invariant culture and NumberStyles.Float: "12.5" and "1e3" pass,
            // while "12,5", empty text and null fail.
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
        }

        private void SetBusy(string text)
        {
            // A text marks the page busy, disabled and dimmed to 0.5 opacity; passing null undoes
            // all three.
            BusyText = text;
            IsBusy = text != null;
            IsPageEnable = text == null;
            PageBackgroundOpacity = text == null ? 1 : 0.5;
        }

        private async Task<bool> GetLinearizerData()
        {
            try
            {
                // Awaiting the returned observable waits until notifications are on before any
                // command is sent.
                if (!CharacteristicTX.IsNotifying)
                {
                    await CharacteristicTX.EnableNotifications(false);
                }

                // If RX cannot be written or TX cannot notify, nothing is sent, and the method
                // clears the busy state and returns false.
                if (CharacteristicRX.CanWriteWithResponse() && CharacteristicTX.CanNotify())
                {
                    SetBusy("Reading Data...");
                    rowsRead.Clear();
                    GetTableEnabledComplete = new TaskCompletionSource<bool>();
                    // Each step counts only when DeviceHelper.GattTask gives true. Because &&
                    // stops at the first false, no row is requested if the flag reply failed.
                    var isSuccess = await DeviceHelper.GattTask(Write(Constant.COMMAND_LINEARIZER_ENABLED_GET))
                        && await DeviceHelper.GattTask(GetTableEnabledComplete.Task);

                    for (int index = 0; isSuccess && index < LINEARIZER_ROWS; index++)
                    {
                        GetRowComplete = new TaskCompletionSource<int>();
                        isSuccess = await DeviceHelper.GattTask(Write(string.Format(Constant.COMMAND_LINEARIZER_ROW_GET, index)))
                            && await DeviceHelper.GattTask(GetRowComplete.Task);
                        // A row of 0 and 0 is not added to rowsRead, so the count stays equal to
                        // the index. With rows 0 and 1 filled and row 2 empty, the count is 2
                        // after index 2, and the loop ends with two rows.
                        if (isSuccess && rowsRead.Count == index)
                        {
                            // An empty row ends the table.
                            break;
                        }
                    }

                    if (isSuccess)
                    {
                        // Marks the freshly read rows as matching the meter. This runs before
                        // ShowRows attaches handlers, so it triggers no UpdateChanged.
                        foreach (var row in rowsRead)
                        {
                            row.IsIndexChanged = false;
                        }

                        rowCountOnDevice = rowsRead.Count;
                        // A copy is shown because rowsRead is cleared at the start of the next
                        // read, which would otherwise empty the page's list.
                        ShowRows(rowsRead.ToList());
                        UpdateChanged();
                    }

                    // A failed read still clears the busy state, but it keeps the shown rows and
                    // the baseline values from the last good read.
                    SetBusy(null);
                    return isSuccess;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.GenerateLog("GetLinearizerData  - " + ex.ToString(), "Error");
            }

            SetBusy(null);
            return false;
        }

        private async Task<bool> SetLinearizerData()
        {
            try
            {
                // Works on a snapshot of the list, so a new list set while the write is running
                // does not change which rows are sent.
                var rows = Rows.ToList();
                // A single row that fails the number check stops the write before anything is
                // sent. Busy was not set yet, so there is nothing to undo.
                if (rows.Any(row => !IsNumber(row.LTFrequency) || !IsNumber(row.LTKFactor)))
                {
                    await DeviceHelper.DisplayPopupMessage("Invalid Value", "Please enter a number for the frequency and the K-factor.", "Close");
                    return false;
                }

                if (!CharacteristicTX.IsNotifying)
                {
                    await CharacteristicTX.EnableNotifications(false);
                }

                if (CharacteristicRX.CanWriteWithResponse() && CharacteristicTX.CanNotify())
                {
                    SetBusy("Writing Data...");
                    var isSuccess = true;
                    // The flag is written only when it differs from the value last read from the
                    // meter.
                    if (LinearizerDataModel.IsLTEnabledChanged)
                    {
                        SetTableEnabledComplete = new TaskCompletionSource<bool>();
                        isSuccess = await DeviceHelper.GattTask(Write(string.Format(Constant.COMMAND_LINEARIZER_ENABLED_SET, Convert.ToInt32(LinearizerDataModel.LinearizerTableEnabled))))
                            && await DeviceHelper.GattTask(SetTableEnabledComplete.Task);
                    }

                    // Changed rows are written; rows past the end are cleared on the meter.
                    for (int index = 0; isSuccess && index < Math.Max(rows.Count, rowCountOnDevice); index++)
                    {
                        // Rows inside the list are sent only when flagged as changed, and indexes
                        // past the list end, up to the count last read, are cleared. For example,
                        // with 5 rows read and 3 kept, indexes 0 to 2 are sent if changed and 3
                        // and 4 get 0 and 0.
                        if (index < rows.Count && !rows[index].IsIndexChanged)
                        {
                            continue;
                        }

                        var command = index < rows.Count
                            ? string.Format(Constant.COMMAND_LINEARIZER_ROW_SET, index, rows[index].LTFrequency, rows[index].LTKFactor)
                            : string.Format(Constant.COMMAND_LINEARIZER_ROW_SET, index, 0, 0);
                        SetRowComplete = new TaskCompletionSource<int>();
                        isSuccess = await DeviceHelper.GattTask(Write(command))
                            && await DeviceHelper.GattTask(SetRowComplete.Task);
                    }

                    // The save is reported only if a fresh read also succeeds. That read clears
                    // the busy state and resets the baseline and the row flags.
                    if (isSuccess && await GetLinearizerData())
                    {
                        UserDialogs.Instance.Toast("Linearizer Table has been saved.");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.GenerateLog("SetLinearizerData  - " + ex.ToString(), "Error");
            }

            // Reached on any failure, including a failed re-read, which has already cleared the
            // busy state itself.
            SetBusy(null);
            return false;
        }

        private async Task Write(string command)
        {
            // Awaiting the write's observable means the write finishes before the caller starts
            // waiting for the reply.
            await CharacteristicRX.Write(Encoding.UTF8.GetBytes(command));
        }

        private void SetReadValue(CharacteristicGattResult result, bool fromUtf8)
        {
            // Notifications without data are ignored. The constructor always passes true, so the
            // text path is the one in use; the other path would turn the bytes into
            // hyphen-separated hex.
            if (result.Data != null)
            {
                Value = fromUtf8 ? Encoding.UTF8.GetString(result.Data, 0, result.Data.Length) : BitConverter.ToString(result.Data);
            }
        }

        private string GetCharacteristicData(string value)
        {
            string actualValue = string.Empty;
            if (!string.IsNullOrEmpty(value))
            {
                foreach (char ch in value.ToCharArray())
                {
                    // A '$' starts a new reply and drops any unfinished one. Characters before the
                    // first '$', and the '\n' after each '\r', are skipped because the builder is
                    // empty at that point.
                    if (ch == '$')
                    {
                        strBuilder.Clear();
                        strBuilder.Append(ch);
                    }
                    else if (strBuilder.Length > 0)
                    {
                        if (ch == '\r')
                        {
                            // For example, the notifications "$gotlt,2,15" and ".5,1.02" plus the
                            // line end build "$gotlt,2,15.5,1.02". That adds row 3 with frequency
                            // 15.5 and K-factor 1.02 and completes the row wait with 2.
                            string[] fields = strBuilder.ToString().Split(',');
                            // Only address 120 is handled. Any value other than "0" counts as
                            // enabled, and this value is also what Value returns.
                            if (fields[0] == "$got" && fields.Length >= 3 && fields[1] == "120")
                            {
                                actualValue = fields[2];
                                tableEnabledOnDevice = actualValue != "0";
                                LinearizerDataModel.LinearizerTableEnabled = tableEnabledOnDevice;
                                GetTableEnabledComplete?.TrySetResult(true);
                            }
                            else if (fields[0] == "$sot" && fields.Length >= 2 && fields[1] == "120")
                            {
                                SetTableEnabledComplete?.TrySetResult(true);
                            }
                            else if (fields[0] == "$gotlt" && fields.Length >= 4 && int.TryParse(fields[1], out int index))
                            {
                                // An empty row of 0 and 0 is not added, but its wait is still
                                // completed so the read loop can stop.
                                if (!(fields[2] == "0" && fields[3] == "0"))
                                {
                                    rowsRead.Add(new LinearizerTableModel { Index = index + 1, LTFrequency = fields[2], LTKFactor = fields[3] });
                                }

                                GetRowComplete?.TrySetResult(index);
                            }
                            else if (fields[0] == "$sotlt" && fields.Length >= 2 && int.TryParse(fields[1], out int setIndex))
                            {
                                // Set replies only release the waiting writer; the values they
                                // echo are not compared with what was sent.
                                SetRowComplete?.TrySetResult(setIndex);
                            }

                            // The builder is cleared after every finished line, known or not, so
                            // unrecognised replies are dropped.
                            strBuilder.Clear();
                        }
                        else
                        {
                            strBuilder.Append(ch);
                        }
                    }
                }
            }

            return actualValue;
        }
    }
}
