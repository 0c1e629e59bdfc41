/*
 * Polls a Bluetooth LE device for a raw frequency reading and shows it on a diagnostics page. The
 * constructor takes the device and its TX and RX characteristics from the scan result, subscribes
 * to TX notifications and starts a background loop. While polling is on, that loop writes a
 * diagnostics command to RX about once a second. Notification bytes are decoded as UTF-8 and
 * passed through the Value setter, which rebuilds "$"-started, carriage-return-ended frames,
 * copies a "$got," reply for address 20 into the model and completes the task the loop awaits.
 * Opening the configuration popup pauses polling, and the popup's Disappearing event resumes it.
 */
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

namespace GalreVo.ViewModels
{
    /// <summary>
    /// Diagnositcs View Model
    /// </summary>
    public class DiagnosticsViewModel : BaseViewModel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DiagnosticsViewModel"/> class.
        /// </summary>
        /// <param name="diagnosticsModel">Diagnostics Model</param>
        /// <param name="scanResultViewModel">Scan Result View Model</param>
        public DiagnosticsViewModel(DiagnosticsModel diagnosticsModel, ScanResultViewModel scanResultViewModel)
        {
            device = scanResultViewModel.Device;
            DeviceName = scanResultViewModel.LocalName;
            CharacteristicTX = scanResultViewModel.CharacteristicTX;
            CharacteristicRX = scanResultViewModel.CharacteristicRX;
            // The subscription is made before the loop starts so that early replies reach the
            // parser. The loop runs only while this field is non-null. Errors on the notification
            // stream are shown as an alert with the exception text.
            TXNotificationSubscription = CharacteristicTX.WhenNotificationReceived().Subscribe(
                            x =>
                            {
                                SetReadValue(x, true);
                            },
                            ex =>
                            {
                                Acr.UserDialogs.UserDialogs.Instance.Alert(ex.ToString());
                            });

            DiagnosticsModel = diagnosticsModel;
            // Polling starts switched on, so the first pass of the loop sends a request straight
            // away.
            DiagnosticsModel.IsDataPolling = true;
            menu = new ConfigurationPage(scanResultViewModel, ScreenName.DiagnosticsPage);
            menu.Disappearing += menu_Disappearing;
            // The constructor does not await the loop, so it returns at once. The loop logs its
            // own exceptions.
            Task.Run(async () =>
            {
                await GetDeviceDiagnosticsData();
            });
            TapCommandBackPageNavigation = ReactiveCommand.Create(async () =>
            {
                await DeviceHelper.NavigateToDeviceDataPage();
            });
            TapCommand = ReactiveCommand.Create(async () =>
            {
                await this.TabMenuPageAsync();
            });
        }

        /// <summary>
        /// Gets or sets the Characteristic value.
        /// </summary>
        public IGattCharacteristic CharacteristicTX { get; set; }

        /// <summary>
        /// Gets or sets the Characteristic Rx.
        /// </summary>
        public IGattCharacteristic CharacteristicRX { get; set; }

        /// <summary>
        /// Gets or sets the TapCommand on return page.
        /// </summary>
        public ICommand TapCommandBackPageNavigation { get; set; }

        /// <summary>
        /// Gets or sets the diagnosticsModel.
        /// </summary>
        public DiagnosticsModel DiagnosticsModel { get; set; }

        /// <summary>
        /// Gets the command that opens the configuration menu.
        /// </summary>
        public ICommand TapCommand { get; }

        /// <summary>
        /// The setter does not keep the assigned text. It stores whatever the frame parser returns,
        /// which is empty unless a matching frame was completed in this chunk.
        /// </summary>
        public string Value
        {
            get { return this.value; }
            set
            {
                // For example, the chunk "$got,20,1" returns "" and leaves "$got,20,1" buffered. A
                // following chunk "50.3\r" completes "$got,20,150.3", whose address is "20", and
                // returns "150.3".
                string getValue = GetCharacteristicData(value);
                this.RaiseAndSetIfChanged(ref this.value, getValue);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether gets the Read Data.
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
        /// Gets or sets a value indicating whether gets the IsEnable.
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
        /// Gets the page background opacity.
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
        /// Gets or sets the device name.
        /// </summary>
        public string DeviceName { get; set; }

        private readonly IDevice device;

        /// <summary>
        /// Configuration menu page
        /// </summary>
        private ConfigurationPage menu;

        public IDisposable TXNotificationSubscription;

        private readonly StringBuilder strBuilder = new StringBuilder();

        private string value;

        private bool isReadingData;

        private bool isPageEnable;

        /// <summary>
        /// Starts at 0.5 so the page appears dimmed until the first request pass finishes.
        /// </summary>
        private double pageBackgroundOpacityStatus = 0.5;

        /// <summary>
        /// GetDiagnosticsData replaces this before each write, and the frame parser completes it.
        /// It is null until the first write, which is why the parser uses a null-conditional call.
        /// </summary>
        private TaskCompletionSource<bool> GetDiagnosticsDataComplete;

        /// <summary>
        /// With fromUtf8 false the bytes are shown as hyphen-separated hex pairs. Results with null
        /// Data are ignored.
        /// </summary>
        private void SetReadValue(CharacteristicGattResult result, bool fromUtf8)
        {
            if (result.Data != null)
            {
                Value = fromUtf8 ? Encoding.UTF8.GetString(result.Data, 0, result.Data.Length) : BitConverter.ToString(result.Data);
            }
        }

        /// <summary>
        /// strBuilder lives across calls, so a frame split over several notifications is joined. A
        /// '$' discards any partial frame and starts a new one, and characters before the first '$'
        /// are dropped. A '\r' ends the frame and is not stored. If one chunk holds several
        /// matching frames, the last one sets the result.
        /// </summary>
        private string GetCharacteristicData(string value)
        {
            string getData = string.Empty;
            if (!string.IsNullOrEmpty(value))
            {
                foreach (var item in value.ToCharArray())
                {
                    if (item == '$')
                    {
                        strBuilder.Clear();
                        strBuilder.Append(item);
                    }
                    else if (strBuilder.Length > 0)
                    {
                        if (item == '\r')
                        {
                            // Convert.ToString(20) is "20", so the address field must match that
                            // text exactly; "020" would not.
                            if (strBuilder.ToString().StartsWith("$got,") && GetAddressValue(strBuilder.ToString()) == Convert.ToString(20))
                            {
                                getData = GetActualValue(strBuilder.ToString());
                                DiagnosticsModel.RawFrequency = getData;
                                DiagnosticsModel.RawFrequencyUnit = "Hz";
                                // TrySetResult is used so that a second reply to the same request
                                // does not throw.
                                GetDiagnosticsDataComplete?.TrySetResult(true);
                            }
                            strBuilder.Clear();
                        }
                        else
                        {
                            strBuilder.Append(item);
                        }
                    }
                }
            }
            return getData;
        }

        /// <summary>
        /// Returns the second comma-separated field, or empty when the text lacks the "$got,"
        /// prefix or has fewer than two fields.
        /// </summary>
        private string GetAddressValue(string value)
        {
            string response = string.Empty;
            if (!string.IsNullOrEmpty(value) && value.StartsWith("$got,"))
            {
                string[] address = value.Split(',');
                if (address.Length >= 2)
                {
                    response = address[1];
                }
            }
            return response;
        }

        /// <summary>
        /// Returns the third field only. For "$got,20,1,5" the result is "1".
        /// </summary>
        private string GetActualValue(string value)
        {
            string response = string.Empty;
            if (!string.IsNullOrEmpty(value) && value.StartsWith("$got,"))
            {
                string[] actualValue = value.Split(',');
                if (actualValue.Length >= 3)
                {
                    response = actualValue[2];
                }
            }
            return response;
        }

        private async Task GetDeviceDiagnosticsData()
        {
           try
            {
                PageBackgroundOpacity = 0.5;
                IsPageEnable = false;
                IsReadingData = true;
                while (TXNotificationSubscription != null)
                {
                    try
                    {
                        if (DiagnosticsModel.IsDataPolling)
                        {
                            // Notifications are checked on every pass and re-enabled if they are
                            // off.
                            if (!CharacteristicTX.IsNotifying)
                                await CharacteristicTX.EnableNotifications();

                            // If either characteristic lacks these properties, nothing is sent and
                            // the page stays disabled while the loop retries each second.
                            if (CharacteristicRX.CanWriteWithResponse() && CharacteristicTX.CanNotify())
                            {
                                // The boolean result decides whether the loop then waits for the
                                // reply frame.
                                bool isSendComplete = await DeviceHelper.GattTask(GetDiagnosticsData());
                                if (isSendComplete)
                                {

                                    // Waits on the completion source that the frame parser sets
                                    // once the address-20 reply arrives.
                                    await DeviceHelper.GattTask(GetDiagnosticsDataComplete.Task);


                                }
                                // The page is enabled after the first pass that attempts a
                                // request, even when the send reported false.
                                IsReadingData = false;
                                IsPageEnable = true;
                                PageBackgroundOpacity = 1;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors from a single pass are logged and the loop goes on to the next
                        // pass.
                        ExceptionHelper.GenerateLog($"GetDeviceDiagnosticsData  - {ex.ToString()}", "Error");
                    }

                    // The one-second pause also applies while polling is paused, so the loop keeps
                    // spinning at that rate.
                    await Task.Delay(TimeSpan.FromMilliseconds(1000));
                }
            }
            catch (Exception ex)
            {

               
                // Reached only by failures outside the per-pass handler; after this the loop does
                // not restart.
                ExceptionHelper.GenerateLog($"GetDeviceDiagnosticsData  - {ex.ToString()}", "Error");
            }
        }


        private async Task TabMenuPageAsync()
        {
            // If any popup is already open, the call returns, so the menu is never pushed twice.
            if(PopupNavigation.Instance.PopupStack.Count > 0)
            {
                return;
            }
            // Polling is paused before the push so that no requests are sent while the menu is
            // shown.
            DiagnosticsModel.IsDataPolling = false;
            await PopupNavigation.Instance.PushAsync(menu, true);
        }


        private void menu_Disappearing(object sender, EventArgs e)
        {
            // Resumes the polling that TabMenuPageAsync paused; the next loop pass sends a request
            // again.
            DiagnosticsModel.IsDataPolling = true;
        }


        private async Task GetDiagnosticsData()
        {
            // The completion source is created before the write, so a reply arriving during the
            // write completes this instance and not an older one.
            GetDiagnosticsDataComplete = new TaskCompletionSource<bool>();
            string value = Constant.COMMAND_DIAGNOSTICS_FREQUENCY_GET;
            byte[] data = System.Text.Encoding.UTF8.GetBytes(value);
            await CharacteristicRX.Write(data);
        }
    }
}
