/*
 * A view model that reads and writes four output settings on a Bluetooth LE device: the forced
 * output value and the output type of channels A and B. It works by writing UTF-8 text commands to
 * the RX characteristic and parsing "$got," and "$sot," reply lines that arrive as notifications
 * on the TX characteristic. Each request method creates a fresh TaskCompletionSource before it
 * writes. The notification path (SetReadValue, then the Value setter, then GetCharacteristicData)
 * completes the matching source when a reply line with that address ends. GetOutputSettingData and
 * SetOutputSettingData first send all their commands and then await the completions in the same
 * order. Channel A is handled only when the device is not an RT50 or its power source is "1".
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
using System.Globalization;
using System.Linq;
using System.Reactive.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using Constant = GalreVo.Constants.Constant;

namespace GalreVo.ViewModels
{
    public class OutputSettingsViewModel : BaseViewModel
    {
        #region Private variables
        /// <summary>
        /// Built once in the constructor and pushed as a popup by TabMenuPageAsync each time the
        /// menu is tapped.
        /// </summary>
        ConfigurationPage menu { get; set; }
        /// <summary>
        /// Starts at 0.5 because a read is already started when the view model is constructed.
        /// </summary>
        double pageBackgroundOpacityStatus = 0.5;
        /// <summary>
        /// Holds the reply line currently being assembled. It is a field, not a local, so a line
        /// split across several notifications is joined across calls to GetCharacteristicData.
        /// </summary>
        StringBuilder strBuilder = new StringBuilder();
        bool channelAToggle;
        bool channelBToggle;
        bool isChannelAForcedEnable;
        bool isChannelBForcedEnable;
        /// <summary>
        /// Holds the value parsed from the last "$got," line, not the raw notification text.
        /// </summary>
        string value;
        bool isReadingData;
        bool isWritingData;
        bool isPageEnable;
        readonly Plugin.BluetoothLE.IDevice device;
        public IDisposable TXNotificationSubscription;
        /// <summary>
        /// Each of these is replaced by its Set method just before the write. GetCharacteristicData
        /// completes it with true when the matching "$sot," acknowledgement arrives, and
        /// SetOutputSettingData awaits it.
        /// </summary>
        TaskCompletionSource<bool> SetForcedOutputChannelAComplete;
        TaskCompletionSource<bool> SetForcedOutputChannelBComplete;
        TaskCompletionSource<bool> SetChannelAOutputTypeComplete;
        TaskCompletionSource<bool> SetChannelBOutputTypeComplete;
        /// <summary>
        /// Same pattern for reads: the Get methods create these, and they are completed by "$got,"
        /// replies that carry the value.
        /// </summary>
        TaskCompletionSource<bool> GetForcedOutputChannelAComplete;
        TaskCompletionSource<bool> GetForcedOutputChannelBComplete;
        TaskCompletionSource<bool> GetChannelAOutputTypeComplete;
        TaskCompletionSource<bool> GetChannelBOutputTypeComplete;
        #endregion

        #region Public properties
        public IGattCharacteristic CharacteristicTX { get; set; }
        public IGattCharacteristic CharacteristicRX { get; set; }
        public ICommand TapCommandBackPageNavigation { get; set; }
        public ICommand ChannelAForcedOutputToggle { get; }
        public ICommand ChannelBForcedOutputToggle { get; }
        public ICommand ForcedOutputAUnfocused { get; }
        public ICommand ForcedOutputBUnfocused { get; }
        public ICommand OutputSettingsSetCommand { get; }
        public OutputSettingsModel OutputSettingsModel { get; set; }
        public ICommand TapCommand { get; }
        public bool ChannelAToggle
        {
            get => channelAToggle;
            set => this.RaiseAndSetIfChanged(ref channelAToggle, value);
        }
        public bool ChannelBToggle
        {
            get => channelBToggle;
            set => this.RaiseAndSetIfChanged(ref channelBToggle, value);
        }
        public bool IsChannelAForcedEnable
        {
            get => isChannelAForcedEnable;
            set => this.RaiseAndSetIfChanged(ref isChannelAForcedEnable, value);
        }
        public bool IsChannelBForcedEnable
        {
            get => isChannelBForcedEnable;
            set => this.RaiseAndSetIfChanged(ref isChannelBForcedEnable, value);
        }
        /// <summary>
        /// The setter parses the incoming text instead of storing it. For example, "$got,41,2.50\r"
        /// stores "2.50". A chunk holding no complete "$got," line stores an empty string.
        /// </summary>
        public string Value
        {
            get => value;
            set
            {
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
        /// <summary>
        /// OutputSettingsSetCommand starts a save only while this is false.
        /// </summary>
        public bool IsValid;
        /// <summary>
        /// Set to 0.5 while a read or write is in progress and back to 1.0 when it ends.
        /// </summary>
        public double PageBackgroundOpacity
		{
            get => pageBackgroundOpacityStatus;
            private set => this.RaiseAndSetIfChanged(ref pageBackgroundOpacityStatus, value);
        }
        public string DeviceName { get; set; }
        #endregion

        #region Constructor
        public OutputSettingsViewModel(OutputSettingsModel outputSettingsModel, ScanResultViewModel scanResultViewModel)
        {
            device = scanResultViewModel.Device;
            DeviceName = scanResultViewModel.LocalName;
            CharacteristicTX = scanResultViewModel.CharacteristicTX;
            CharacteristicRX = scanResultViewModel.CharacteristicRX;
            // Subscribes before the first read is started so that no reply is missed. Payloads are
            // decoded as UTF-8, and stream errors are shown as an alert with the full exception
            // text.
            TXNotificationSubscription = CharacteristicTX.WhenNotificationReceived().Subscribe(
             x =>
             {
                 SetReadValue(x, true);
             }, ex =>
             {
                 UserDialogs.Instance.Alert(ex.ToString());
             });
            OutputSettingsModel = outputSettingsModel;
            OutputSettingsModel.IsRT50Device = scanResultViewModel.DeviceType == "RT50";
            OutputSettingsModel.PowerSource = scanResultViewModel.PowerSource;
            // The default for every device. Only an RT50 whose power source is "2" is switched to
            // AC below.
            OutputSettingsModel.IsPowerSourceDC = true;

            // On an RT50 the power source code picks the mode: "1" keeps DC, "2" sets AC, and any
            // other code hides the section through IsVisible while IsPowerSourceDC stays true.
            if (OutputSettingsModel.IsRT50Device)
            {
                if (OutputSettingsModel.PowerSource == "1") //DC
                {
                    OutputSettingsModel.IsPowerSourceDC = true;
                }
                else if (OutputSettingsModel.PowerSource == "2") //AC
                {
                    OutputSettingsModel.IsPowerSourceDC = false;
                }
                else
                {
                   OutputSettingsModel.IsVisible = false;
                }
            }
            menu = new ConfigurationPage(scanResultViewModel, ScreenName.OutputSettingsPage);
            // Runs the initial read in the background. GetOutputSettingData catches and logs its
            // own exceptions, so nothing is thrown back here.
            Task.Run(async () => await GetOutputSettingData());
            OutputSettingsSetCommand = ReactiveUI.ReactiveCommand.Create(() =>
            {
                if (!IsValid)
                {
                    Task.Run(async () => await SetOutputSettingData());
                }
                else
                {
                    return;
                }
            });
            // Flags the forced value as changed so the next save sends it. When the toggle is off,
            // the field shows "0.00", while SetForcedOutputChannelA sends "-1" because it reads
            // the toggle state.
            ChannelAForcedOutputToggle = ReactiveUI.ReactiveCommand.Create(() =>
            {
                OutputSettingsModel.IsChanged = true;
                OutputSettingsModel.IsForcedOutputChannelA = true;
                IsChannelAForcedEnable = ChannelAToggle;
                if (!ChannelAToggle)
                {
                    OutputSettingsModel.ForcedOutputChannelA = "0.00";
                }
            });
            ChannelBForcedOutputToggle = ReactiveUI.ReactiveCommand.Create(() =>
            {
                OutputSettingsModel.IsChanged = true;
                OutputSettingsModel.IsForcedOutputChannelB = true;
                IsChannelBForcedEnable = ChannelBToggle;
                if (!ChannelBToggle)
                {
                    OutputSettingsModel.ForcedOutputChannelB = "0.00";
                }
            });
            TapCommandBackPageNavigation = ReactiveUI.ReactiveCommand.Create(async () => { await DeviceHelper.NavigateToDeviceDataPage(); });
            TapCommand = ReactiveUI.ReactiveCommand.Create(async () => { await TabMenuPageAsync(); });
            // Validates the channel A entry when it loses focus. An empty field reverts to the
            // last confirmed value (the Actual field). Unparsable text or a value above 10.0
            // reverts and shows a warning. Otherwise the value is normalised, e.g. "3.5" becomes
            // "3.50". With the invariant culture and NumberStyles.Float, "3,5" fails to parse and
            // is reverted.
            ForcedOutputAUnfocused = ReactiveUI.ReactiveCommand.Create(() =>
            {
                if (string.IsNullOrEmpty(OutputSettingsModel.ForcedOutputChannelA))
                {
                    OutputSettingsModel.ForcedOutputChannelA = OutputSettingsModel.ForcedOutputChannelAActual;
                }
                else
                {
                    if (!double.TryParse(OutputSettingsModel.ForcedOutputChannelA, NumberStyles.Float, CultureInfo.InvariantCulture, out double val) || val > 10.0)
                    {
                        OutputSettingsModel.ForcedOutputChannelA = OutputSettingsModel.ForcedOutputChannelAActual;
                        Application.Current.MainPage.DisplayAlert("Warning", "Max for Voltage Output should be 10.0.", "Close");
                    }
                    else
					{
                        // The chained assignment stores the normalised text both as the displayed
                        // value and as the value to restore later.
                        OutputSettingsModel.ForcedOutputChannelA = OutputSettingsModel.ForcedOutputChannelAActual = val.ToString("0.00", CultureInfo.InvariantCulture);
                    }
                }
            });
            // Same rules as channel A, with a limit of 20.0. For example, "25" is reverted with a
            // warning and "7" becomes "7.00".
            ForcedOutputBUnfocused = ReactiveUI.ReactiveCommand.Create(() =>
            {
                if (string.IsNullOrEmpty(OutputSettingsModel.ForcedOutputChannelB))
                {
                    OutputSettingsModel.ForcedOutputChannelB = OutputSettingsModel.ForcedOutputChannelBActual;
                }
                else
                {
                    if (!double.TryParse(OutputSettingsModel.ForcedOutputChannelB, NumberStyles.Float, CultureInfo.InvariantCulture, out double val) || val > 20.0)
                    {
                        OutputSettingsModel.ForcedOutputChannelB = OutputSettingsModel.ForcedOutputChannelBActual;
                        Application.Current.MainPage.DisplayAlert("Warning", "Max for Current Output should be 20.0.", "Close");
                    }
                    else
                    {
                        OutputSettingsModel.ForcedOutputChannelB = OutputSettingsModel.ForcedOutputChannelBActual = val.ToString("0.00", CultureInfo.InvariantCulture);
                    }
                }
            });
        }
        #endregion

        #region Methods
        /// <summary>
        /// Saves only the settings whose change flags are set. It enables TX notifications if
        /// needed and needs RX write-with-response and TX notify; without them it returns false
        /// with no message. All writes go out first, then each acknowledgement is awaited in the
        /// same order, and any false result stops the save. On success it re-reads every setting
        /// and shows a toast.
        /// </summary>
        async Task<bool> SetOutputSettingData()
        {
            try
            {
                if (CharacteristicTX.IsNotifying == false)
                {
                    await CharacteristicTX.EnableNotifications();
                }
                if (CharacteristicRX.CanWriteWithResponse() && CharacteristicTX.CanNotify())
				{
                    PageBackgroundOpacity = 0.5;
                    IsReadingData = false;
                    IsWritingData = true;
                    IsPageEnable = false;
                    // Channel A is written only for non-RT50 devices or an RT50 on DC ("1"). The
                    // same condition guards the wait for acknowledgements below, so a source is
                    // only awaited if it was created in this call.
                    if (!OutputSettingsModel.IsRT50Device || OutputSettingsModel.PowerSource == "1") //DC
                    {
                        if (OutputSettingsModel.IsForcedOutputChannelA)
						{
					        var isChannelASet = await DeviceHelper.GattTask(SetForcedOutputChannelA());
                            if (!isChannelASet)
                            {
                                return false;
                            }
                        }
                        if (OutputSettingsModel.IsChannelAOutputType)
						{
                            var isChannelAType = await DeviceHelper.GattTask(SetChannelAOutputType());
                            if (!isChannelAType)
                            {
                                return false;
                            }
                        }
                    }
                    if (OutputSettingsModel.IsForcedOutputChannelB)
					{
                        var isChannelBSet = await DeviceHelper.GattTask(SetForcedOutputChannelB());
                        if (!isChannelBSet)
                        {
                            return false;
                        }
                    }
                    if (OutputSettingsModel.IsChannelBOutputType)
					{
                        var isChannelBType = await DeviceHelper.GattTask(SetChannelBOutputType());
                        if (!isChannelBType)
                        {
                            return false;
                        }
                    }
                    // These sources were created by the Set methods above, so the Task awaited
                    // belongs to the command just written.
                    if (!OutputSettingsModel.IsRT50Device || OutputSettingsModel.PowerSource == "1") //DC
                    {
                        if (OutputSettingsModel.IsForcedOutputChannelA)
						{
                            var isChannelASet = await DeviceHelper.GattTask(SetForcedOutputChannelAComplete.Task);
                            if (!isChannelASet)
                            {
                                return false;
                            }
                        }
                        if (OutputSettingsModel.IsChannelAOutputType)
						{
                            var isChannelAType = await DeviceHelper.GattTask(SetChannelAOutputTypeComplete.Task);
                            if (!isChannelAType)
                            {
                                return false;
                            }
                        }
                    }
                    if (OutputSettingsModel.IsForcedOutputChannelB)
					{
                        var isChannelBSet = await DeviceHelper.GattTask(SetForcedOutputChannelBComplete.Task);
                        if (!isChannelBSet)
                        {
                            return false;
                        }
                    }
                    if (OutputSettingsModel.IsChannelBOutputType)
                    {
                        var isChannelBType = await DeviceHelper.GattTask(SetChannelBOutputTypeComplete.Task);
                        if (!isChannelBType)
                        {
                            return false;
                        }
                    }
                    // The re-read loads the values the device actually holds and clears the change
                    // flags. Its own finally block resets the page state before this method's
                    // finally runs.
                    var res = await GetOutputSettingData();
                    if (res)
					{
						UserDialogs.Instance.Toast("Output Settings have been saved.");
						return true;
					}
				}
            }
            catch (Exception ex)
            {
                // Any exception, including one rethrown by a Set method, is logged here, and the
                // method returns false.
                ExceptionHelper.GenerateLog("SetOutputSettingData  - " + ex.ToString(), "Error");
            }
            finally
            {
			    IsWritingData = false;
			    IsReadingData = false;
			    IsPageEnable = true;
			    PageBackgroundOpacity = 1.0;
            }
			return false;
		}
		/// <summary>
		/// Sends "-1" when the toggle is off and the typed value otherwise. GetCharacteristicData
		/// treats a negative value read back as "off". The completion source is created before the
		/// write, so a fast acknowledgement still finds it.
		/// </summary>
		async Task SetForcedOutputChannelA()
		{
			try
			{
                var value = ChannelAToggle ? OutputSettingsModel.ForcedOutputChannelA : "-1";
				SetForcedOutputChannelAComplete = new TaskCompletionSource<bool>();
                var writeForcedOutputChannelACommand = string.Format(Constant.COMMAND_FORCED_OUTPUT_CHANNEL_A_SET, value);
                var bytes = Encoding.UTF8.GetBytes(writeForcedOutputChannelACommand);
                await CharacteristicRX.Write(bytes);
            }
			catch (Exception ex)
			{
                // Rethrown so the returned task faults, and the failure reaches the caller's catch
                // block.
                throw;
            }
		}
        async Task SetForcedOutputChannelB()
        {
            try
            {
                var value = ChannelBToggle ? OutputSettingsModel.ForcedOutputChannelB : "-1";
				SetForcedOutputChannelBComplete = new TaskCompletionSource<bool>();
                var writeForcedOutputChannelBCommand = string.Format(Constant.COMMAND_FORCED_OUTPUT_CHANNEL_B_SET, value);
                var bytes = Encoding.UTF8.GetBytes(writeForcedOutputChannelBCommand);
                await CharacteristicRX.Write(bytes);
            }
            catch (Exception ex)
            {
                throw;
            }
        }
        /// <summary>
        /// Sends the model's ChannelAOutputType text, which the read path fills with the raw number
        /// from the device's reply.
        /// </summary>
        async Task SetChannelAOutputType()
        {
            try
			{
                SetChannelAOutputTypeComplete = new TaskCompletionSource<bool>();
                var writeChannelAOutputTypeCommand = string.Format(Constant.COMMAND_CHANNEL_A_OUTPUT_TYPE_SET, OutputSettingsModel.ChannelAOutputType);
                var bytes = Encoding.UTF8.GetBytes(writeChannelAOutputTypeCommand);
                await CharacteristicRX.Write(bytes);
            }
            catch (Exception ex)
            {
                throw;
            }
        }
        /// <summary>
        /// Same as the channel A version, using channel B's command format and completion source.
        /// </summary>
        async Task SetChannelBOutputType()
        {
            try
            {
				SetChannelBOutputTypeComplete = new TaskCompletionSource<bool>();
                var writeChannelBOutputTypeCommand = string.Format(Constant.COMMAND_CHANNEL_B_OUTPUT_TYPE_SET, OutputSettingsModel.ChannelBOutputType);
                var bytes = Encoding.UTF8.GetBytes(writeChannelBOutputTypeCommand);
                await CharacteristicRX.Write(bytes);
            }
            catch (Exception ex)
            {
                throw;
            }
        }
        /// <summary>
        /// Marshals the alert to the main thread, so it can be called from the background tasks
        /// used by this view model.
        /// </summary>
        void DisplayPopupMessage(string title, string message, string cancel)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                await Application.Current.MainPage.DisplayAlert(title, message, cancel);
            });
        }

        /// <summary>
        /// Ignores the tap while any popup is open, so the same menu instance is not pushed twice.
        /// </summary>
        async Task TabMenuPageAsync()
        {
            if (PopupNavigation.Instance.PopupStack.Count > 0)
                return;
            await PopupNavigation.Instance.PushAsync(menu);
        }
        /// <summary>
        /// Notifications with null data are ignored. The subscription always passes fromUtf8 true,
        /// so replies reach the parser as text.
        /// </summary>
        void SetReadValue(CharacteristicGattResult result, bool fromUtf8)
        {
            if (result.Data != null)
            {
                Value = fromUtf8
                    ? Encoding.UTF8.GetString(result.Data, 0, result.Data.Length)
                    : BitConverter.ToString(result.Data);
            }
        }
        /// <summary>
        /// A small line parser. A '$' starts a new line and discards any partial one. Characters
        /// that arrive before any '$' are dropped. Characters are then buffered until '\r', which
        /// is not stored. At that point the line is dispatched by prefix and address, and the
        /// buffer is cleared. It returns the value of the last "$got," line completed in this
        /// chunk.
        /// </summary>
        string GetCharacteristicData(string value)
        {
            string actualValue = string.Empty;
            try
            {
                if (!string.IsNullOrEmpty(value))
                {
                    //Breaking down the string character wise
                    foreach (char ch in value.ToCharArray())
                    {
                        //Checking if the character is '$', (start command)
                        if (ch == '$')
                        {
                            strBuilder.Clear();
                            strBuilder.Append(ch);
                        }
                        //Append all the data in between start and end command
                        else if (strBuilder.Length > 0)
                        {
                            //Checking if the character is '\r', (end command)
                            if (ch == '\r')
                            {
                                // A "$got," line answers a read. The second field is the address
                                // and the third is the value, e.g. "$got,42,1" sets channel A's
                                // output type to 1.
                                if (strBuilder.ToString().StartsWith("$got,"))
                                {
                                    var addressValue = GetAddressValue(strBuilder.ToString());
                                    if (addressValue == (41).ToString())//ForcedOutputChannelA
                                    {
                                        actualValue = GetActualValue(strBuilder.ToString());
                                        OutputSettingsModel.ForcedOutputChannelA = actualValue;
                                        if (!string.IsNullOrEmpty(OutputSettingsModel.ForcedOutputChannelA) &&  Convert.ToDouble(OutputSettingsModel.ForcedOutputChannelA, CultureInfo.InvariantCulture) < 0)
                                        {
                                            ChannelAToggle = false;
                                            OutputSettingsModel.ForcedOutputChannelA = "0.00";
                                            IsChannelAForcedEnable = false;
                                        }
                                        else
                                        {
                                            ChannelAToggle = true;
                                            IsChannelAForcedEnable = true;
                                        }
                                        // Remembers the confirmed value, which the unfocus
                                        // commands restore when an entry is empty or invalid.
                                        OutputSettingsModel.ForcedOutputChannelAActual = OutputSettingsModel.ForcedOutputChannelA;
                                        // Null-conditional because a reply can arrive before any
                                        // read has created the source. TrySetResult makes a
                                        // repeated reply harmless.
                                        GetForcedOutputChannelAComplete?.TrySetResult(true);
                                    }
                                    else if (addressValue == (61).ToString())//ForcedOutputChannelB
                                    {
                                        actualValue = GetActualValue(strBuilder.ToString());
                                        OutputSettingsModel.ForcedOutputChannelB = actualValue;
                                        if (!string.IsNullOrEmpty(OutputSettingsModel.ForcedOutputChannelB) && Convert.ToDouble(OutputSettingsModel.ForcedOutputChannelB, CultureInfo.InvariantCulture) < 0)
                                        {
                                            ChannelBToggle = false;
                                            OutputSettingsModel.ForcedOutputChannelB = "0.00";
                                            IsChannelBForcedEnable = false;
                                        }
                                        else
                                        {
                                            ChannelBToggle = true;
                                            IsChannelBForcedEnable = true;
                                        }
                                        OutputSettingsModel.ForcedOutputChannelBActual = OutputSettingsModel.ForcedOutputChannelB;
                                        GetForcedOutputChannelBComplete?.TrySetResult(true);
                                    }
                                    else if (addressValue == (42).ToString())//ChannelAOutputType
                                    {
                                        actualValue = GetActualValue(strBuilder.ToString());
                                        // The value must be an integer or Convert.ToInt32 throws.
                                        // The value list must be a List of int/string pairs or the
                                        // cast throws. A key not in the list selects the default
                                        // pair.
                                        OutputSettingsModel.SelectedChannelAOutputTypeValue = GetEnumValue(Convert.ToInt32(actualValue), (List<KeyValuePair<int, string>>)OutputSettingsModel.ChannelAOutputTypeValue);
                                        OutputSettingsModel.ChannelAOutputType = actualValue;
                                        GetChannelAOutputTypeComplete?.TrySetResult(true);
                                    }
                                    else if (addressValue == (62).ToString())//ChannelBOutputType
                                    {
                                        actualValue = GetActualValue(strBuilder.ToString());
                                        OutputSettingsModel.SelectedChannelBOutputTypeValue = GetEnumValue(Convert.ToInt32(actualValue), (List<KeyValuePair<int, string>>)OutputSettingsModel.ChannelBOutputTypeValue);
                                        OutputSettingsModel.ChannelBOutputType = actualValue;
                                        GetChannelBOutputTypeComplete?.TrySetResult(true);
                                    }
                                }
                                else if (strBuilder.ToString().StartsWith("$sot,"))
                                {
                                    var addressValue = GetAddressValue(strBuilder.ToString());
                                    if (addressValue == (41).ToString())//ForcedOutputChannelA
                                    {
                                        SetForcedOutputChannelAComplete?.TrySetResult(true);
                                    }
                                    else if (addressValue == (61).ToString())//ForcedOutputChannelB
                                    {
                                        SetForcedOutputChannelBComplete?.TrySetResult(true);
                                    }
                                    else if (addressValue == (42).ToString())//ChannelAOutputType
                                    {
                                        SetChannelAOutputTypeComplete?.TrySetResult(true);
                                    }
                                    else if (addressValue == (62).ToString())//ChannelBOutputType
                                    {
                                        SetChannelBOutputTypeComplete?.TrySetResult(true);
                                    }
                                }
                                // Cleared after every finished line, so lines with an unknown
                                // prefix or address are dropped without effect.
                                strBuilder.Clear();
                            }
                            else
                            {
                                //If the character is not '\r' then append the character
                                strBuilder.Append(ch);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw;
            }
            return actualValue;
        }
        /// <summary>
        /// Returns the second comma-separated field of a "$got," or "$sot," line, e.g. "$sot,61"
        /// gives "61". Any other input gives an empty string.
        /// </summary>
        string GetAddressValue(string value)
        {
            string response = string.Empty;
            try
            {
                if (!string.IsNullOrEmpty(value))
                {
                    if (value.StartsWith("$got,") || value.StartsWith("$sot,"))
                    {
                        var splitValue = value.Split(',');
                        if(splitValue.Length >= 2)
						{
                            response = splitValue[1];
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw;
            }
            return response;
        }
        /// <summary>
        /// Returns the third field of a "$got," line, e.g. "$got,41,2.50" gives "2.50". Extra
        /// fields are ignored, and "$sot," lines or lines with too few fields give an empty string.
        /// </summary>
        string GetActualValue(string value)
        {
            string response = string.Empty;
            try
            {
                if (!string.IsNullOrEmpty(value))
                {
                    if (value.StartsWith("$got,"))
                    {
                        var splitValue = value.Split(',');
                        if (splitValue.Length >= 3)
                        {
                            response = splitValue[2];
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw;
            }
            return response;
        }
        /// <summary>
        /// Returns the first pair whose key matches. If none matches, it returns
        /// default(KeyValuePair), with key 0 and a null value.
        /// </summary>
        KeyValuePair<int, string> GetEnumValue(int key, List<KeyValuePair<int, string>> collection)
        {
            return collection.Where(val => val.Key == key).FirstOrDefault();
        }

        /// <summary>
        /// Each read request creates its completion source before writing a fixed command, so that
        /// the "$got," reply can complete it.
        /// </summary>
        async Task GetForcedOutputChannelA()
        {
            try
            {
                GetForcedOutputChannelAComplete = new TaskCompletionSource<bool>();
                var readForcedOutputChannelACommand = Constant.COMMAND_FORCED_OUTPUT_CHANNEL_A_GET;
                var bytes = Encoding.UTF8.GetBytes(readForcedOutputChannelACommand);
                await CharacteristicRX.Write(bytes);
            }
            catch (Exception ex)
            {
                throw;
            }
        }
        async Task GetForcedOutputChannelB()
        {
            try
            {
                GetForcedOutputChannelBComplete = new TaskCompletionSource<bool>();
                var readForcedOutputChannelBCommand = Constant.COMMAND_FORCED_OUTPUT_CHANNEL_B_GET;
                var bytes = Encoding.UTF8.GetBytes(readForcedOutputChannelBCommand);
                await CharacteristicRX.Write(bytes);
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        async Task GetChannelAOutputType()
        {
            try
            {
                GetChannelAOutputTypeComplete = new TaskCompletionSource<bool>();
                var readCommand = Constant.COMMAND_CHANNEL_A_OUTPUT_TYPE_GET;
                var bytes = Encoding.UTF8.GetBytes(readCommand);
                await CharacteristicRX.Write(bytes);
            }
            catch (Exception ex)
            {
                throw;
            }
        }
        async Task GetChannelBOutputType()
        {
            try
            {
                GetChannelBOutputTypeComplete = new TaskCompletionSource<bool>();
                var readCommand = Constant.COMMAND_CHANNEL_B_OUTPUT_TYPE_GET;
                var bytes = Encoding.UTF8.GetBytes(readCommand);
                await CharacteristicRX.Write(bytes);
            }
            catch (Exception ex)
            {
                throw;
            }
        }
        /// <summary>
        /// Loads the settings from the device. It writes each read command first and then awaits
        /// every reply in the same order, so that replies arriving while later commands are still
        /// being written still complete their sources. It returns true only after all the awaited
        /// replies have arrived.
        /// </summary>
        async Task<bool> GetOutputSettingData()
        {
            try
            {
                if (CharacteristicTX.IsNotifying == false)
                {
                    await CharacteristicTX.EnableNotifications();
                }

                if (CharacteristicRX.CanWriteWithResponse() && CharacteristicTX.CanNotify())
                {
                    PageBackgroundOpacity = 0.5;
                    IsPageEnable = false;
                    IsWritingData = false;
                    IsReadingData = true;
                    // An RT50 on AC or with an unknown power source skips channel A for both the
                    // request and the wait. Only channel B is read in that case.
                    if (!OutputSettingsModel.IsRT50Device || OutputSettingsModel.PowerSource == "1") //DC
                    {
                        var isChannelATaskCompleted = await DeviceHelper.GattTask(GetForcedOutputChannelA());
                        if(!isChannelATaskCompleted)
						{
                            return false;
						}
                        var isChannelATypeTaskCompleted = await DeviceHelper.GattTask(GetChannelAOutputType());
                        if (!isChannelATypeTaskCompleted)
                        {
                            return false;
                        }
                    }
                    var isChannelBTaskCompleted = await DeviceHelper.GattTask(GetForcedOutputChannelB());
                    if (!isChannelBTaskCompleted)
                    {
                        return false;
                    }
                    var isChannelBTypeTaskCompleted = await DeviceHelper.GattTask(GetChannelBOutputType());
                    if (!isChannelBTypeTaskCompleted)
                    {
                        return false;
                    }
                    if (!OutputSettingsModel.IsRT50Device || OutputSettingsModel.PowerSource == "1") //DC
                    {
                        var isChannelATaskCompleted = await DeviceHelper.GattTask(GetForcedOutputChannelAComplete.Task);
                        if (!isChannelATaskCompleted)
                        {
                            return false;
                        }
                        var isChannelATypeTaskCompleted = await DeviceHelper.GattTask(GetChannelAOutputTypeComplete.Task);
                        if (!isChannelATypeTaskCompleted)
                        {
                            return false;
                        }
                    }
                    var isChannelBTaskCompletedValue = await DeviceHelper.GattTask(GetForcedOutputChannelBComplete.Task);
                    if (!isChannelBTaskCompletedValue)
                    {
                        return false;
                    }
                    var isChannelBTypeTaskCompletedValue = await DeviceHelper.GattTask(GetChannelBOutputTypeComplete.Task);
                    if (!isChannelBTypeTaskCompletedValue)
                    {
                        return false;
                    }
                    // Once the values are fresh from the device, the change flags are cleared so
                    // the next save sends only later edits.
                    OutputSettingsModel.IsForcedOutputChannelA = false;
                    OutputSettingsModel.IsChannelAOutputType = false;
                    OutputSettingsModel.IsForcedOutputChannelB = false;
                    OutputSettingsModel.IsChannelBOutputType = false;
                    OutputSettingsModel.IsChanged = false;
                    IsWritingData = false;
                    IsReadingData = false;
                    IsPageEnable = true;
                    PageBackgroundOpacity = 1.0;
                    return true;
                }
            }
            catch (Exception ex)
            {
                // The failure is logged and false is returned. The finally block still restores
                // the page state.
                ExceptionHelper.GenerateLog("GetOutputSettingData  - " + ex.ToString(), "Error");
            }
            finally
            {
                IsWritingData = false;
                IsReadingData = false;
                IsPageEnable = true;
                PageBackgroundOpacity = 1.0;
            }
            return false;
        }
        #endregion
    }
}
