/*
 * Drives output calibration of a Bluetooth LE device by writing text commands to the RX
 * characteristic and parsing text replies that arrive as notifications on the TX characteristic.
 * The constructor subscribes to TX notifications, sets power-source flags on the model and starts
 * reading both channels' output types in the background. Each write method replaces its own
 * TaskCompletionSource field before writing, and callers then await the write followed by that
 * source's Task. The source is completed when GetCharacteristicData, run from the Value setter,
 * sees a reply frame carrying the matching address. The shared StringBuilder keeps partial frames
 * between notifications, so replies split across several packets still parse as one frame.
 */
namespace GalreVo.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reactive;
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
    using Xamarin.Forms;

    /// <summary>
    /// Output Calibration View Model
    /// </summary>
    public class OutputCalibrationViewModel : BaseViewModel
    {
        #region Private Variables
        /// <summary>
        /// Page background opacity
        /// </summary>
        private double pageBackgroundOpacityStatus = 0.5;

        /// <summary>
        /// Device
        /// </summary>
        private readonly IDevice device;

        /// <summary>
        /// Menu Page
        /// </summary>
        private ConfigurationPage menu;
            
        /// <summary>
        /// string value
        /// </summary>
        private string value;

        /// <summary>
        /// string builder
        /// </summary>
        private StringBuilder strBuilder = new StringBuilder();

        /// <summary>
        /// Reading Data status
        /// </summary>
        private bool isReadingData;

        /// <summary>
        /// Writing Data status
        /// </summary>
        private bool isWritingData;

        /// <summary>
        /// Is Page Enable flag
        /// </summary>
        private bool isPageEnable;

        /// <summary>
        /// Has Set High Calibration Channel B Complete status
        /// </summary>
        private TaskCompletionSource<bool> SetHighCalibrationChannelBComplete;

        /// <summary>
        /// Has Set Low Calibration Channel B Complete status
        /// </summary>
        private TaskCompletionSource<bool> SetLowCalibrationChannelBComplete;

        /// <summary>
        /// Has Set High Calibration Channel A Complete status
        /// </summary>
        private TaskCompletionSource<bool> SetHighCalibrationChannelAComplete;

        /// <summary>
        /// Has Set Low Calibration Channel A Complete status
        /// </summary>
        private TaskCompletionSource<bool> SetLowCalibrationChannelAComplete;

        /// <summary>
        /// Has Set Calibration Output Channel A Complete status
        /// </summary>
        private TaskCompletionSource<bool> SetCalibrationOutputChannelAComplete;

        /// <summary>
        /// Has Set Calibration Output ChanneL B Complete status
        /// </summary>
        private TaskCompletionSource<bool> SetCalibrationOutputChannelBComplete;

        /// <summary>
        /// Has Set Calibration Activate Complete status
        /// </summary>
        private TaskCompletionSource<bool> SetCalibrationActivateComplete;

        /// <summary>
        /// Has Get Channel A Output Type Complete status
        /// </summary>
        private TaskCompletionSource<bool> GetChannelAOutputTypeComplete;

        /// <summary>
        /// Has Get Channel B Output Type Complete status
        /// </summary>
        private TaskCompletionSource<bool> GetChannelBOutputTypeComplete;
        #endregion

        #region Public Variables
        /// <summary>
        /// TX notification subscription
        /// </summary>
        public IDisposable TXNotificationSubscription;

        /// <summary>
        /// Gets or sets the TX characteristic
        /// </summary>
        public IGattCharacteristic CharacteristicTX { get; set; }

        /// <summary>
        /// Gets or sets the RX characteristic
        /// </summary>
        public IGattCharacteristic CharacteristicRX { get; set; }

        /// <summary>
        /// Gets or sets the back page navigation command
        /// </summary>
        public ICommand TapCommandBackPageNavigation { get; set; }

        /// <summary>
        /// Gets the output tab click command.
        /// </summary>
        public Command<string> TapCommandOutput { get; }

        /// <summary>
        /// Gets the observed reading command.
        /// </summary>
        public ICommand ObservedReadingCommand { get; }

        /// <summary>
        /// Gets the calibration activate command
        /// </summary>
        public ICommand CalibrationActivateCommand { get; }

        /// <summary>
        /// Gets the set output type command.
        /// </summary>
        public Command<string> SetOutputTypeCommand { get; }

        /// <summary>
        /// Gets or sets the calibration model.
        /// </summary>
        public CalibrationModel CalibrationModel { get; set; }

        /// <summary>
        /// Gets the menu tap command
        /// </summary>
        public ICommand TapCommand { get; }

        /// <summary>
        /// Gets or sets Value
        /// </summary>
        public string Value
        {
            get
            {
                return this.value;
            }

            set
            {
                // The raw notification text is not stored. The parser runs first for its side
                // effects, and only its return value is kept. That value is empty unless a "$got,"
                // frame for address 42 or 62 ended inside this chunk, in which case it is the last
                // such value read.
                string charData = this.GetCharacteristicData(value);
                // Change notification is raised only when the parsed text differs from the stored
                // one. For example, two chunks that each yield an empty string raise nothing,
                // though both were still parsed.
                this.RaiseAndSetIfChanged(ref this.value, charData);
            }
        }

        /// <summary>
        /// Gets a value indicating whether IsReadingData
        /// </summary>
        public bool IsReadingData
        {
            get
            {
                return this.isReadingData;
            }

            private set
            {
                this.RaiseAndSetIfChanged(ref this.isReadingData, value);
            }
        }

        /// <summary>
        /// Gets a value indicating whether IsWritingData
        /// </summary>
        public bool IsWritingData
        {
            get
            {
                return this.isWritingData;
            }

            private set
            {
                this.RaiseAndSetIfChanged(ref this.isWritingData, value);
            }
        }

        /// <summary>
        /// Gets a value indicating whether IsPageEnable
        /// </summary>
        public bool IsPageEnable
        {
            get
            {
                return this.isPageEnable;
            }

            private set
            {
                this.RaiseAndSetIfChanged(ref this.isPageEnable, value);
            }
        }

        /// <summary>
        /// Gets the page background opacity
        /// </summary>
        public double PageBackgroundOpacity
        {
            get
            {
                return this.pageBackgroundOpacityStatus;
            }

            private set
            {
                this.RaiseAndSetIfChanged(ref this.pageBackgroundOpacityStatus, value);
            }
        }

        /// <summary>
        /// Gets or sets DeviceName
        /// </summary>
        public string DeviceName { get; set; }
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="OutputCalibrationViewModel"/> class.
        /// </summary>
        /// <param name="calibrationModel">Calibration Model</param>
        /// <param name="scanResultViewModel">Scan Result View Model</param>
        public OutputCalibrationViewModel(CalibrationModel calibrationModel, ScanResultViewModel scanResultViewModel)
        {
            // Every connection object comes from the scan result. CharacteristicTX must be
            // non-null, because it is subscribed to on the next step.
            this.device = scanResultViewModel.Device;
            this.DeviceName = scanResultViewModel.LocalName;
            this.CharacteristicTX = scanResultViewModel.CharacteristicTX;
            this.CharacteristicRX = scanResultViewModel.CharacteristicRX;
            // Each notification is decoded as UTF-8 and assigned to Value, so every reply frame
            // passes through GetCharacteristicData. Stream errors are shown as an alert. The
            // subscription is kept in a public field so the owner can dispose of it.
            this.TXNotificationSubscription = this.CharacteristicTX.WhenNotificationReceived().Subscribe(
                x =>
                {
                    this.SetReadValue(x, true);
                },
                ex => UserDialogs.Instance.Alert(ex.ToString()));

            this.CalibrationModel = calibrationModel;
            // Only an exact, case-sensitive device type of "RT50" marks the device as RT50. That
            // flag decides below whether the power source matters and whether channel A is read.
            this.CalibrationModel.IsRT50Device = scanResultViewModel.DeviceType == "RT50";
            this.CalibrationModel.PowerSource = scanResultViewModel.PowerSource;
            // DC is the default. For RT50 devices, power source "1" keeps DC, "2" clears it, and
            // any other value hides the calibration view while leaving DC true. Non-RT50 devices
            // keep DC true whatever their power source.
            this.CalibrationModel.IsPowerSourceDC = true;

            if (this.CalibrationModel.IsRT50Device)
            {
                if (this.CalibrationModel.PowerSource == "1")
                {
                    this.CalibrationModel.IsPowerSourceDC = true;
                }
                else if (this.CalibrationModel.PowerSource == "2")
                {
                    this.CalibrationModel.IsPowerSourceDC = false;
                }
                else
                {
                    this.CalibrationModel.IsVisible = false;
                }
            }

            // The configuration popup is built once here and pushed again each time
            // TabMenuPageAsync runs.
            this.menu = new ConfigurationPage(scanResultViewModel, GalreVo.Constants.ScreenName.OutputCalibrationPage);

            // The read is started on the thread pool and not awaited, so the constructor returns
            // before any reply arrives. The busy flags set inside GetOutputSettingData cover the
            // page until the read finishes.
            Task.Run(async () => await this.GetOutputSettingData());

            this.TapCommandOutput = new Command<string>(this.CalibrationResultTapCommand);

            // The command starts the BLE exchange on a background task and returns at once. The
            // bool result of SetCalibrationObservedReading is discarded.
            this.ObservedReadingCommand = ReactiveCommand.Create(() =>
            {
                Task.Run(async () => await this.SetCalibrationObservedReading());
            });

            // Like the observed reading command, this only starts SetCalibrationPointsActivate.
            // Page state and the success toast are handled inside that method.
            this.CalibrationActivateCommand = ReactiveCommand.Create(() =>
            {
                Task.Run(async () => await this.SetCalibrationPointsActivate());
            });

            // The parameter picks the calibration point. Exactly "Low" selects the low point, and
            // any other string selects high.
            this.SetOutputTypeCommand = new Command<string>(this.SetCalibrationOutput);
            this.TapCommandBackPageNavigation = ReactiveCommand.Create(async () => await DeviceHelper.NavigateToDeviceDataPage());
            this.TapCommand = ReactiveCommand.Create(async () => await this.TabMenuPageAsync());
        }

        #region Command Method
        /// <summary>
        /// Display the Shared principal information from menu and show menu page as popup. 
        /// </summary>
        /// <returns>Task to wait</returns>
        private async Task TabMenuPageAsync()
        {
            // If any popup is already open, this menu included, nothing is pushed. This keeps the
            // same page from being stacked twice.
            if (PopupNavigation.Instance.PopupStack.Count > 0)
            {
                return;
            }
 
            await PopupNavigation.Instance.PushAsync(this.menu);
        }

        /// <summary>
        /// Calibration Result Tab Command
        /// </summary>
        /// <param name="selectedTabCommandParameter">Selected Tab Command Parameter</param>
        private void CalibrationResultTapCommand(string selectedTabCommandParameter)
        {
            // Switching output tabs throws away the calibration in progress. Entered high and low
            // values and their change flags are cleared, the observed reading is unlocked, and the
            // type change is flagged.
            this.CalibrationModel.IsOutputTypeChanged = true;
            this.CalibrationModel.IsObservedReadingLocked = false;
            this.CalibrationModel.HighCalibrationValue = string.Empty;
            this.CalibrationModel.IsHighCalibrationChanged = false;
            this.CalibrationModel.LowCalibrationValue = string.Empty;
            this.CalibrationModel.IsLowCalibrationChanged = false;
            this.CalibrationModel.IsChanged = false;
            // The target output is recomputed for the current point using the newly selected type.
            // For example, channel B (key 1) at the low point gives "4", and at the high point
            // gives "20".
            if (this.CalibrationModel.CalibrationPoint == GalreVo.Constants.CalibrationPoint.Low)
            {
                this.CalibrationModel.CalibrationValue = this.GetOutputLowValue().ToString();
            }
            else
            {
                this.CalibrationModel.CalibrationValue = this.GetOutputHighValue().ToString();
            }
        }

        /// <summary>
        /// Set Calibration Output
        /// </summary>
        /// <param name="commandParameter">Command Parameter</param>
        private async void SetCalibrationOutput(string commandParameter)
        {
            // This is an async void handler, so every exception must be caught here. Failures are
            // only logged and never reach the command.
            try
            {
                // Notifications are enabled before writing so the device's "$sot," acknowledgement
                // can reach the parser.
                if (!this.CharacteristicTX.IsNotifying)
                {
                    await this.CharacteristicTX.EnableNotifications(false);
                }

                // The comparison is ordinal and case-sensitive. A null parameter throws inside the
                // try block and is logged.
                if (commandParameter.Equals("Low"))
                {
                    this.CalibrationModel.CalibrationPoint = GalreVo.Constants.CalibrationPoint.Low;
                    // The target comes from the output type table. For example, channel A with
                    // output type value key 3 gives low "2", and with key 2 gives high "10".
                    this.CalibrationModel.CalibrationValue = this.GetOutputLowValue().ToString();
                }
                else
                {
                    this.CalibrationModel.CalibrationPoint = GalreVo.Constants.CalibrationPoint.High;
                    this.CalibrationModel.CalibrationValue = this.GetOutputHighValue().ToString();
                }

                // Key 0 drives channel A and key 1 drives channel B. Any other key sets the
                // model's point and value but writes nothing to the device.
                if (this.CalibrationModel.SelectedOutputType.Key == 0)
                {
                    // SetCalibrationOutputChannelA replaces the completion source synchronously,
                    // before its first await. So by the time .Task is read, it already refers to
                    // this attempt's source, which the "41" acknowledgement completes. The outcome
                    // is only awaited, and nothing further happens on either result.
                    if (await DeviceHelper.GattTask(this.SetCalibrationOutputChannelA()))
                    {
                        if (await DeviceHelper.GattTask(this.SetCalibrationOutputChannelAComplete.Task))
                        {
                        }
                    }
                }
                else if (this.CalibrationModel.SelectedOutputType.Key == 1)
                {
                    // This mirrors channel A, but the completion source is the one completed by
                    // the "61" acknowledgement.
                    if (await DeviceHelper.GattTask(this.SetCalibrationOutputChannelB()))
                    {
                        if (await DeviceHelper.GattTask(this.SetCalibrationOutputChannelBComplete.Task))
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.GenerateLog("SetCalibrationOutput  - " + ex.ToString(), "Error");
            }
        }

        /// <summary>
        /// Set Calibration Observed Reading
        /// </summary>
        /// <returns>Task to wait</returns>
        private async Task<bool> SetCalibrationObservedReading()
        {
            try
            {
                if (!this.CharacteristicTX.IsNotifying)
                {
                    await this.CharacteristicTX.EnableNotifications(false);
                }

                // The exchange needs RX to accept writes with response and TX to support notify.
                // Otherwise nothing is written and the method returns false.
                if (this.CharacteristicRX.CanWriteWithResponse() && this.CharacteristicTX.CanNotify())
                {
                    // Channel and point together pick one of four commands. Key 0 or 1 chooses
                    // channel A or B, and CalibrationPoint chooses low or high.
                    if (this.CalibrationModel.SelectedOutputType.Key == 0)
                    {
                        if (this.CalibrationModel.CalibrationPoint == GalreVo.Constants.CalibrationPoint.Low)
                        {
                            // The observed reading is copied into the per-channel, per-point field
                            // first, because SetLowCalibrationChannelA formats its command from
                            // that field and not from the observed reading itself.
                            this.CalibrationModel.CalibrationChannelALow = this.CalibrationModel.CalibrationObservedReading;
                            if (await DeviceHelper.GattTask(this.SetLowCalibrationChannelA()))
                            {
                                if (await DeviceHelper.GattTask(this.SetLowCalibrationChannelAComplete.Task))
                                {
                                    // The displayed low value is updated only after the device
                                    // acknowledges with address "141". A failed write or reply
                                    // leaves the previous display.
                                    this.CalibrationModel.LowCalibrationValue = this.CalibrationModel.CalibrationChannelALow;
                                    return true;
                                }
                            }
                        }
                        else if (this.CalibrationModel.CalibrationPoint == GalreVo.Constants.CalibrationPoint.High)
                        {
                            // The channel A high reading is staged here and acknowledged by
                            // address "140".
                            this.CalibrationModel.CalibrationChannelAHigh = this.CalibrationModel.CalibrationObservedReading;
                            if (await DeviceHelper.GattTask(this.SetHighCalibrationChannelA()))
                            {
                                if (await DeviceHelper.GattTask(this.SetHighCalibrationChannelAComplete.Task))
                                {
                                    this.CalibrationModel.HighCalibrationValue = this.CalibrationModel.CalibrationChannelAHigh;
                                    return true;
                                }
                            }
                        }
                    }
                    else if (this.CalibrationModel.SelectedOutputType.Key == 1)
                    {
                        if (this.CalibrationModel.CalibrationPoint == GalreVo.Constants.CalibrationPoint.Low)
                        {
                            // The channel B low reading is staged here and acknowledged by address
                            // "143".
                            this.CalibrationModel.CalibrationChannelBLow = this.CalibrationModel.CalibrationObservedReading;
                            if (await DeviceHelper.GattTask(this.SetLowCalibrationChannelB()))
                            {
                                if (await DeviceHelper.GattTask(this.SetLowCalibrationChannelBComplete.Task))
                                {
                                    this.CalibrationModel.LowCalibrationValue = this.CalibrationModel.CalibrationChannelBLow;
                                    return true;
                                }
                            }
                        }
                        else if (this.CalibrationModel.CalibrationPoint == GalreVo.Constants.CalibrationPoint.High)
                        {
                            // The channel B high reading is staged here and acknowledged by
                            // address "142".
                            this.CalibrationModel.CalibrationChannelBHigh = this.CalibrationModel.CalibrationObservedReading;
                            if (await DeviceHelper.GattTask(this.SetHighCalibrationChannelB()))
                            {
                                if (await DeviceHelper.GattTask(this.SetHighCalibrationChannelBComplete.Task))
                                {
                                    this.CalibrationModel.HighCalibrationValue = this.CalibrationModel.CalibrationChannelBHigh;
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.GenerateLog("SetCalibrationObservedReading  - " + ex.ToString(), "Error");
            }

            // False is returned when the characteristics lack the needed support, when the point
            // is neither Low nor High, when the output type key is neither 0 nor 1, when a write
            // or reply fails, or when an exception is thrown.
            return false;
        }

        /// <summary>
        /// Set High Calibration Channel B
        /// </summary>
        /// <returns>Task to wait</returns>
        private async Task SetHighCalibrationChannelB()
        {
            // A fresh source is created before the write, so the "142" reply completes this
            // attempt. A source left from an earlier attempt is dropped and never completed.
            this.SetHighCalibrationChannelBComplete = new TaskCompletionSource<bool>();

            // The staged reading is inserted into the command template, and the text is sent as
            // UTF-8 bytes through the RX characteristic.
            string cmdSet = string.Format(Constant.COMMAND_CAL_HIGH_READING_CHANNEL_B_SET, this.CalibrationModel.CalibrationChannelBHigh);
            byte[] set = Encoding.UTF8.GetBytes(cmdSet);

            await this.CharacteristicRX.Write(set);
        }

        /// <summary>
        /// Set Low Calibration Channel B
        /// </summary>
        /// <returns>Task to wait</returns>
        private async Task SetLowCalibrationChannelB()
        {
            // The fresh source is completed by the "$sot," reply with address "143".
            this.SetLowCalibrationChannelBComplete = new TaskCompletionSource<bool>();

            string cmdSet = string.Format(Constant.COMMAND_CAL_LOW_READING_CHANNEL_B_SET, this.CalibrationModel.CalibrationChannelBLow);
            byte[] set = Encoding.UTF8.GetBytes(cmdSet);

            await this.CharacteristicRX.Write(set);
        }

        /// <summary>
        /// Set High Calibration Channel A
        /// </summary>
        /// <returns>Task to wait</returns>
        private async Task SetHighCalibrationChannelA()
        {
            // The fresh source is completed by the "$sot," reply with address "140".
            this.SetHighCalibrationChannelAComplete = new TaskCompletionSource<bool>();

            string cmdSet = string.Format(Constant.COMMAND_CAL_HIGH_READING_CHANNEL_A_SET, this.CalibrationModel.CalibrationChannelAHigh);
            byte[] set = Encoding.UTF8.GetBytes(cmdSet);

            await this.CharacteristicRX.Write(set);
        }

        /// <summary>
        /// Set Low Calibration Channel A
        /// </summary>
        /// <returns>Task to wait</returns>
        private async Task SetLowCalibrationChannelA()
        {
            // The fresh source is completed by the "$sot," reply with address "141".
            this.SetLowCalibrationChannelAComplete = new TaskCompletionSource<bool>();

            string cmdSet = string.Format(Constant.COMMAND_CAL_LOW_READING_CHANNEL_A_SET, this.CalibrationModel.CalibrationChannelALow);
            byte[] set = Encoding.UTF8.GetBytes(cmdSet);

            await this.CharacteristicRX.Write(set);
        }

        /// <summary>
        /// Set Calibration Output Channel A
        /// </summary>
        /// <returns>Task to wait</returns>
        private async Task SetCalibrationOutputChannelA()
        {
            // The command carries CalibrationValue, the target set from GetOutputLowValue or
            // GetOutputHighValue, and is acknowledged by address "41".
            this.SetCalibrationOutputChannelAComplete = new TaskCompletionSource<bool>();

            string cmdSet = string.Format(Constant.COMMAND_FORCED_OUTPUT_CHANNEL_A_SET, this.CalibrationModel.CalibrationValue);
            byte[] set = Encoding.UTF8.GetBytes(cmdSet);

            await this.CharacteristicRX.Write(set);
        }

        /// <summary>
        /// Set Calibration Output Channel B
        /// </summary>
        /// <returns>Task to wait</returns>
        private async Task SetCalibrationOutputChannelB()
        {
            // Same as channel A, but acknowledged by address "61".
            this.SetCalibrationOutputChannelBComplete = new TaskCompletionSource<bool>();

            string cmdSet = string.Format(Constant.COMMAND_FORCED_OUTPUT_CHANNEL_B_SET, this.CalibrationModel.CalibrationValue);
            byte[] set = Encoding.UTF8.GetBytes(cmdSet);

            await this.CharacteristicRX.Write(set);
        }

        /// <summary>
        /// Set Calibration Points Activate
        /// </summary>
        /// <returns>Task to wait</returns>
        private async Task<bool> SetCalibrationPointsActivate()
        {
            try
            {
                if (!this.CharacteristicTX.IsNotifying)
                {
                    await this.CharacteristicTX.EnableNotifications(false);
                }

                if (this.CharacteristicRX.CanWriteWithResponse() && this.CharacteristicTX.CanNotify())
                {
                    // The page is dimmed to 0.5 and disabled while the write is in flight.
                    // IsWritingData is set rather than IsReadingData, so the busy state shows a
                    // write.
                    this.PageBackgroundOpacity = 0.5;
                    this.IsReadingData = false;
                    this.IsWritingData = true;
                    this.IsPageEnable = false;

                    if (await DeviceHelper.GattTask(this.SetCalibrationActivate()))
                    {
                        if (await DeviceHelper.GattTask(this.SetCalibrationActivateComplete.Task))
                        {
                            // IsChanged is cleared only after the device acknowledges with address
                            // "144". The page is then re-enabled and the save is confirmed with a
                            // toast.
                            this.CalibrationModel.IsChanged = false;
                            this.IsWritingData = false;
                            this.IsReadingData = false;
                            this.IsPageEnable = true;
                            this.PageBackgroundOpacity = 1;
                            UserDialogs.Instance.Toast("Output Calibration has been saved.");
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.GenerateLog("SetCalibrationPointsActivate  - " + ex.ToString(), "Error");
            }

            // Every path that did not return true ends here: unsupported characteristics, a failed
            // write, a failed reply or an exception. All of them restore an enabled, fully opaque
            // page.
            this.IsWritingData = false;
            this.IsReadingData = false;
            this.IsPageEnable = true;
            this.PageBackgroundOpacity = 1;
            return false;
        }

        /// <summary>
        /// Set Calibration Activate
        /// </summary>
        /// <returns>Task to wait</returns>
        private async Task SetCalibrationActivate()
        {
            this.SetCalibrationActivateComplete = new TaskCompletionSource<bool>();

            // The selected output type key, 0 for channel A or 1 for channel B, is the only
            // argument, so activation applies to one channel per call.
            string cmdSet = string.Format(Constant.COMMAND_CAL_ACTIVATE_SET, this.CalibrationModel.SelectedOutputType.Key);
            byte[] set = Encoding.UTF8.GetBytes(cmdSet);

            await this.CharacteristicRX.Write(set);
        }

        /// <summary>
        /// Get Output Low Value
        /// </summary>
        /// <returns>Low output value</returns>
        private int GetOutputLowValue()
        {
            // The key maps to the lower bound of the output range. Channel A keys 0 to 3 give 0,
            // 1, 0 and 2, and any other channel A key gives 0. Channel B always gives 4. These
            // match GetRange(false, key) for keys 0 to 4.
            if (this.CalibrationModel.SelectedOutputType.Key == 0)
            {
                switch (this.CalibrationModel.SelectedChannelAOutputTypeValue.Key)
                {
                    case 0:
                        return 0;
                    case 1:
                        return 1;
                    case 2:
                        return 0;
                    case 3:
                        return 2;
                    default:
                        return 0;
                }
            }
            else if (this.CalibrationModel.SelectedOutputType.Key == 1)
            {
                return 4;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Get Output High Value
        /// </summary>
        /// <returns>High output value</returns>
        private int GetOutputHighValue()
        {
            // The key maps to the upper bound of the output range. Channel A keys 0 to 3 give 5,
            // 5, 10 and 10, and an unknown channel A key gives 5. Channel B gives 20. A type key
            // other than 0 or 1 gives 0 in both this method and GetOutputLowValue.
            if (this.CalibrationModel.SelectedOutputType.Key == 0)
            {
                switch (this.CalibrationModel.SelectedChannelAOutputTypeValue.Key)
                {
                    case 0:
                        return 5;
                    case 1:
                        return 5;
                    case 2:
                        return 10;
                    case 3:
                        return 10;
                    default:
                        return 5;
                }
            }
            else if (this.CalibrationModel.SelectedOutputType.Key == 1)
            {
                return 20;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Get Range bound for an output type
        /// </summary>
        /// <param name="bound">Bound Value</param>
        /// <param name="value">Get Value</param>
        /// <returns>Range bound value</returns>
        private int GetRange(bool bound, int value)
        {
            // When bound is true the upper limit is returned, otherwise the lower one. For
            // example, value 3 gives 10 or 2, and value 4 gives 20 or 4. Values outside 0 to 4
            // return -1 for either bound.
            switch (value)
            {
                case 0:
                    return bound ? 5 : 0;
                case 1:
                    return bound ? 5 : 1;
                case 2:
                    return bound ? 10 : 0;
                case 3:
                    return bound ? 10 : 2;
                case 4:
                    return bound ? 20 : 4;
                default:
                    return -1;
            }
        }
        #endregion

        #region Predefined Methods
        /// <summary>
        /// Get Output Setting Data
        /// </summary>
        /// <returns>Task to wait</returns>
        private async Task<bool> GetOutputSettingData()
        {
            bool status = false;
            try
            {
                if (!this.CharacteristicTX.IsNotifying)
                {
                    await this.CharacteristicTX.EnableNotifications(false);
                }

                if (this.CharacteristicRX.CanWriteWithResponse() && this.CharacteristicTX.CanNotify())
                {
                    // The page is dimmed and disabled with IsReadingData set, so the busy state
                    // shows a read while both output types are fetched.
                    this.PageBackgroundOpacity = 0.5;
                    this.IsReadingData = true;
                    this.IsWritingData = false;
                    this.IsPageEnable = false;

                    // The else-if chain runs each step only when every earlier step succeeded, and
                    // the first failure skips the rest. Both requests are written before either
                    // reply is awaited. Each source is created when its request is sent, so a
                    // reply that arrives early still completes it. Channel A is skipped entirely
                    // for RT50 devices whose power source is not "1".
                    if ((!this.CalibrationModel.IsRT50Device || this.CalibrationModel.PowerSource == "1") && !await DeviceHelper.GattTask(this.GetChannelAOutputType()))
                    {
                    }
                    else if (!await DeviceHelper.GattTask(this.GetChannelBOutputType()))
                    {
                    }
                    else if ((!this.CalibrationModel.IsRT50Device || this.CalibrationModel.PowerSource == "1") && !await DeviceHelper.GattTask(this.GetChannelAOutputTypeComplete.Task))
                    {
                    }
                    else if (!await DeviceHelper.GattTask(this.GetChannelBOutputTypeComplete.Task))
                    {
                    }

                    // The page is restored whichever step failed. Status is true whenever the
                    // characteristics supported the exchange, so it does not show whether every
                    // reply arrived.
                    this.IsWritingData = false;
                    this.IsReadingData = false;
                    this.IsPageEnable = true;
                    this.PageBackgroundOpacity = 1;
                    status = true;
                }
            }
            catch (Exception ex)
            {
                // An exception restores the page and shows an error popup. DisplayPopupMessage
                // marshals the popup to the main thread, because this method runs on the thread
                // pool.
                ExceptionHelper.GenerateLog("GetOutputSettingData  - " + ex.ToString(), "Error");
                this.IsWritingData = false;
                this.IsReadingData = false;
                this.IsPageEnable = true;
                this.PageBackgroundOpacity = 1;
                this.DisplayPopupMessage("Error", "Failed to Read Output Settings.", "Close");
            }

            return status;
        }

        /// <summary>
        /// Get Channel A Output Type
        /// </summary>
        /// <returns>Task to wait</returns>
        private async Task GetChannelAOutputType()
        {
            // The request has no arguments. Its "$got," reply with address "42" completes this
            // source and sets the model's channel A output type.
            this.GetChannelAOutputTypeComplete = new TaskCompletionSource<bool>();
            string cmdGet = Constant.COMMAND_CHANNEL_A_OUTPUT_TYPE_GET;
            byte[] set = Encoding.UTF8.GetBytes(cmdGet);

            await this.CharacteristicRX.Write(set);
        }

        /// <summary>
        /// Get Channel B Output Type
        /// </summary>
        /// <returns>Task to wait</returns>
        private async Task GetChannelBOutputType()
        {
            // The "$got," reply with address "62" completes this source and sets the channel B
            // output type.
            this.GetChannelBOutputTypeComplete = new TaskCompletionSource<bool>();
            string cmdGet = Constant.COMMAND_CHANNEL_B_OUTPUT_TYPE_GET;
            byte[] set = Encoding.UTF8.GetBytes(cmdGet);

            await this.CharacteristicRX.Write(set);
        }

        /// <summary>
        /// Set read value
        /// </summary>
        /// <param name="result">Characteristic gatt result</param>
        /// <param name="fromUtf8">From UTF8 flag</param>
        private void SetReadValue(CharacteristicGattResult result, bool fromUtf8)
        {
            // Notifications with null data are ignored. When fromUtf8 is true the bytes are
            // decoded as text. Otherwise they are shown as hyphenated hex, so bytes 0x24 and 0x67
            // become "24-67".
            if (result.Data != null)
            {
                this.Value = fromUtf8 ? Encoding.UTF8.GetString(result.Data, 0, result.Data.Length) : BitConverter.ToString(result.Data);
            }
        }

        /// <summary>
        /// Get Characteristics data
        /// </summary>
        /// <param name="value">String value</param>
        /// <returns>User interface value</returns>
        private string GetCharacteristicData(string value)
        {
            // Frames are assembled across chunks in the persistent builder. A '$' starts a new
            // frame and discards any partial one. A '\r' ends the frame and is not kept.
            // Characters arriving while no frame is open are dropped. For example, chunk
            // "$got,42,3" followed by chunk "\r" yields frame "$got,42,3", address "42" and value
            // "3".
            string text = string.Empty;
            if (!string.IsNullOrEmpty(value))
            {
                foreach (char ch in value.ToCharArray())
                {
                    if (ch == '$')
                    {
                        this.strBuilder.Clear();
                        this.strBuilder.Append(ch);
                    }
                    else
                    {
                        if (this.strBuilder.Length > 0)
                        {
                            if (ch == '\r')
                            {
                                // "$got," frames return a read value in their third field. "$sot,"
                                // frames only acknowledge a write, identified by the address in
                                // their second field.
                                if (this.strBuilder.ToString().StartsWith("$got,"))
                                {
                                    string address = this.GetAddressValue(this.strBuilder.ToString());
                                    switch (address)
                                    {
                                        case "42":
                                            {
                                                text = this.GetActualValue(this.strBuilder.ToString());
                                                // Convert.ToInt32 throws on an empty or non-numeric
                                                // field. The cast requires the model's collection to
                                                // be a List at run time. A key missing from the list
                                                // yields the default pair with key 0 and a null
                                                // value.
                                                this.CalibrationModel.SelectedChannelAOutputTypeValue = this.GetEnumValue(Convert.ToInt32(text), (List<KeyValuePair<int, string>>)this.CalibrationModel.ChannelAOutputTypeValue);
                                                this.CalibrationModel.ChannelAOutputType = text;
                                                // TrySetResult makes a duplicate reply harmless.
                                                // Completing this source lets GetOutputSettingData
                                                // move on to the channel B reply.
                                                if (this.GetChannelAOutputTypeComplete != null)
                                                {
                                                    this.GetChannelAOutputTypeComplete?.TrySetResult(true);
                                                }

                                                break;
                                            }

                                        case "62":
                                            {
                                                text = this.GetActualValue(this.strBuilder.ToString());
                                                // The channel B value is looked up in the channel B
                                                // table. Otherwise the handling matches address
                                                // "42".
                                                this.CalibrationModel.SelectedChannelBOutputTypeValue = this.GetEnumValue(Convert.ToInt32(text), (List<KeyValuePair<int, string>>)this.CalibrationModel.ChannelBOutputTypeValue);
                                                this.CalibrationModel.ChannelBOutputType = text;
                                                if (this.GetChannelBOutputTypeComplete != null)
                                                {
                                                    this.GetChannelBOutputTypeComplete?.TrySetResult(true);
                                                }

                                                break;
                                            }
                                    }
                                }
                                else if (this.strBuilder.ToString().StartsWith("$sot,"))
                                {
                                    string address = this.GetAddressValue(this.strBuilder.ToString());
                                    switch (address)
                                    {
                                        // Each acknowledgement address completes exactly one
                                        // pending write: "41" and "61" for forced output,
                                        // "141"/"140" for channel A low/high, "143"/"142" for
                                        // channel B low/high, and "144" for activation. Any other
                                        // address is ignored.
                                        case "41":
                                            {
                                                if (this.SetCalibrationOutputChannelAComplete != null)
                                                {
                                                    this.SetCalibrationOutputChannelAComplete?.TrySetResult(true);
                                                }

                                                break;
                                            }

                                        case "61":
                                            {
                                                if (this.SetCalibrationOutputChannelBComplete != null)
                                                {
                                                    this.SetCalibrationOutputChannelBComplete?.TrySetResult(true);
                                                }

                                                break;
                                            }

                                        case "141":
                                            {
                                                if (this.SetLowCalibrationChannelAComplete != null)
                                                {
                                                    this.SetLowCalibrationChannelAComplete?.TrySetResult(true);
                                                }

                                                break;
                                            }

                                        case "140":
                                            {
                                                if (this.SetHighCalibrationChannelAComplete != null)
                                                {
                                                    this.SetHighCalibrationChannelAComplete?.TrySetResult(true);
                                                }

                                                break;
                                            }

                                        case "143":
                                            {
                                                if (this.SetLowCalibrationChannelBComplete != null)
                                                {
                                                    this.SetLowCalibrationChannelBComplete?.TrySetResult(true);
                                                }

                                                break;
                                            }

                                        case "142":
                                            {
                                                if (this.SetHighCalibrationChannelBComplete != null)
                                                {
                                                    this.SetHighCalibrationChannelBComplete?.TrySetResult(true);
                                                }

                                                break;
                                            }

                                        case "144":
                                            {
                                                if (this.SetCalibrationActivateComplete != null)
                                                {
                                                    this.SetCalibrationActivateComplete?.TrySetResult(true);
                                                }

                                                break;
                                            }
                                    }
                                }

                                // The builder is cleared after every complete frame, whatever its
                                // prefix, so the next frame starts clean even if this one was not
                                // recognised.
                                this.strBuilder.Clear();
                            }
                            else
                            {
                                this.strBuilder.Append(ch);
                            }
                        }
                    }
                }
            }

            return text;
        }

        /// <summary>
        /// Get Address Value
        /// </summary>
        /// <param name="value">Value</param>
        /// <returns>Address Value</returns>
        private string GetAddressValue(string value)
        {
            string address = string.Empty;
            if (!string.IsNullOrEmpty(value))
            {
                // Only "$got," and "$sot," frames have an address, taken from the second comma
                // field. For example, "$sot,144" gives "144". Any other input gives an empty
                // string.
                if (value.StartsWith("$got,") ||
                    value.StartsWith("$sot,"))
                {
                    string[] dataArray = value.Split(',');
                    if (dataArray.Length >= 2)
                    {
                        address = dataArray[1];
                    }
                }
            }

            return address;
        }

        /// <summary>
        /// Get Actual Value
        /// </summary>
        /// <param name="value">Value</param>
        /// <returns>Actual Value</returns>
        private string GetActualValue(string value)
        {
            string actValue = string.Empty;
            if (!string.IsNullOrEmpty(value))
            {
                // The value is the third comma field of a "$got," frame. For example, "$got,42,3"
                // gives "3", while "$got,42" or any "$sot," frame gives an empty string.
                if (value.StartsWith("$got,"))
                {
                    string[] dataArray = value.Split(',');
                    if (dataArray.Length >= 3)
                    {
                        actValue = dataArray[2];
                    }
                }
            }

            return actValue;
        }

        /// <summary>
        /// Get Enum value with Key and Value collection
        /// </summary>
        /// <param name="key">Key</param>
        /// <param name="collection">Collection</param>
        /// <returns>Key and Value Pair</returns>
        private KeyValuePair<int, string> GetEnumValue(int key, List<KeyValuePair<int, string>> collection)
        {
            // The first pair whose key matches is returned. If none match, FirstOrDefault returns
            // default(KeyValuePair), which has key 0 and a null value.
            return collection
                .Where(val => val.Key == key)
                .FirstOrDefault();
        }

        /// <summary>
        /// Display popup message for the given title, message and cancel
        /// </summary>
        /// <param name="title">Title Value</param>
        /// <param name="message">Message Value</param>
        /// <param name="cancel">Cancel Value</param>
        private void DisplayPopupMessage(string title, string message, string cancel)
        {
            // The alert is posted to the UI thread and not awaited, so the caller continues before
            // the user closes it.
            Device.BeginInvokeOnMainThread(async () =>
            await Application.Current.MainPage.DisplayAlert(title, message, cancel));
        }
        #endregion
    }
}
