/*
 * Scans for nearby Bluetooth LE devices, lists the ones whose advertised manufacturer data carries
 * a given prefix, and connects to the one the user picks. A scan runs for up to 20 seconds, and
 * the user can restart it by swiping. Picking a device stops the scan and starts a connection,
 * with a 10-second watchdog. Once connected, the code finds the TX and RX characteristics, then
 * writes text commands to RX. Replies arrive as TX notifications and pass through Value into a
 * line parser, which completes the waiting task for each reply; on success the device data page is
 * pushed.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using Acr.UserDialogs;
using GalreVo.Constants;
using GalreVo.Helper;
using GalreVo.Views;
using Plugin.BluetoothLE;
using ReactiveUI;
using Xamarin.Forms;

namespace GalreVo.ViewModels
{
    public class DeviceScanViewModel : BaseViewModel
    {
        /// <summary>
        /// The live scan subscription, or null when no scan is running. WaitScanDone, SelectDevice
        /// and the Connected handler dispose it and set it to null, and StartBLEScan only creates a
        /// new one while it is null.
        /// </summary>
        public IDisposable ScanSubscription;
        private string value;
        private bool isRefreshing;
        private bool isScanning;
        private bool isPageEnable;
        private string busyText;
        private bool isDeviceConnecting;
        private bool isDiscoveringServices;
        private bool isReadingData;
        /// <summary>
        /// These four sources are created just before the matching step and completed elsewhere.
        /// The characteristic ones are completed by the discovery subscription. The command ones
        /// are completed by GetCharacteristicData when a reply line is parsed.
        /// </summary>
        private TaskCompletionSource<bool> CharacteristicRXDiscovered;
        private TaskCompletionSource<bool> CharacteristicTXDiscovered;
        private TaskCompletionSource<bool> GetPowerSourceComplete;
        private TaskCompletionSource<bool> GetDeviceTypeComplete;
        /// <summary>
        /// Holds a partial reply line across notifications, so a line split over several packets is
        /// put back together before it is parsed.
        /// </summary>
        private StringBuilder strBuilder = new StringBuilder();
        /// <summary>
        /// Starts at 0.5, but the constructor sets it to 1. SelectDevice sets it to 0.5 again while
        /// connecting to dim the page.
        /// </summary>
        private double pageBackgroundOpacityStatus = 0.5;

        /// <summary>
        /// Static, so it is shared by every instance; it holds the device most recently picked in
        /// SelectDevice.
        /// </summary>
        public static IDevice DeviceDetail { get; set; }

        public ObservableCollection<ScanResultViewModel> Devices { get; }

        public ICommand TapCommandBackPageNavigation { get; }

        public ICommand SwipeDeviceList { get; }

        public ICommand SelectDevice { get; }

        /// <summary>
        /// Formats the adapter's name and status, for example "Phone (PoweredOn)". The constructor
        /// raises a change for it whenever the adapter status changes.
        /// </summary>
        public string Title => string.Format("{0} ({1})", CrossBleAdapter.Current.DeviceName, CrossBleAdapter.Current.Status);

        public string Value
        {
            get => value;
            // The incoming text goes through the line parser, so the stored value is only the
            // extracted field of a completed reply. It is an empty string when the chunk completes
            // no line.
            set
            {
                var actualValue = GetCharacteristicData(value);
                this.RaiseAndSetIfChanged(ref this.value, actualValue);
            }
        }

        public ScanResultViewModel ScanResultDevice { get; set; }

        public bool IsRefreshing
        {
            get => isRefreshing;
            private set => this.RaiseAndSetIfChanged(ref isRefreshing, value);
        }

        public bool IsScanning
        {
            get => isScanning;
            private set => this.RaiseAndSetIfChanged(ref isScanning, value);
        }

        public string DeviceLocalName { get; set; }

        public string MACAddress { get; set; }

        public string LocationCode { get; set; }

        public bool IsPageEnable
        {
            get => isPageEnable;
            private set => this.RaiseAndSetIfChanged(ref isPageEnable, value);
        }

        public string BusyText
        {
            get => busyText;
            private set => this.RaiseAndSetIfChanged(ref busyText, value);
        }

        public double PageBackgroundOpacity
        {
            get => pageBackgroundOpacityStatus;
            private set => this.RaiseAndSetIfChanged(ref pageBackgroundOpacityStatus, value);
        }

        public bool IsDeviceConnecting
        {
            get => isDeviceConnecting;
            // The three activity setters share one pattern: turning a flag on sets its BusyText
            // and IsBusy. Turning it off recomputes IsBusy from the other two flags, so IsBusy
            // stays true while any step is still active.
            private set
            {
                if (value)
                {
                    this.BusyText = "Connecting...";
                    this.IsBusy = true;

                }
                else
                {
                    this.IsBusy = this.IsDiscoveringServices || this.IsReadingData;
                }

                this.RaiseAndSetIfChanged(ref isDeviceConnecting, value);
            }
        }

        public bool IsDiscoveringServices
        {
            get => isDiscoveringServices;
            private set
            {
                if (value)
                {
                    this.BusyText = "Discovering Services...";
                    this.IsBusy = true;
                }
                else
                {
                    this.IsBusy = this.isDeviceConnecting || this.IsReadingData;
                }

                this.RaiseAndSetIfChanged(ref isDiscoveringServices, value);
            }
        }

        public bool IsReadingData
        {
            get => isReadingData;
            private set
            {
                if (value)
                {
                    this.BusyText = "Reading Data...";
                    this.IsBusy = true;
                }
                else
                {
                    this.IsBusy = this.IsDeviceConnecting || this.IsDiscoveringServices;
                }

                this.RaiseAndSetIfChanged(ref isReadingData, value);
            }
        }

        /// <summary>
        /// Runs on a swipe over the device list. It sets and then clears IsRefreshing, so the flag
        /// always ends false. It starts a new scan only when none is running.
        /// </summary>
        private void Swiped(string direction)
        {
            this.IsRefreshing = true;
            this.IsRefreshing = false;

            if (!this.IsScanning)
            {
                Task.Run(async () => await this.StartBLEScan());
            }
        }

        /// <summary>
        /// Every step is inside a try, so a failure while building the commands is logged instead
        /// of thrown. Setting the flags through their setters also gives IsBusy its first value.
        /// </summary>
        public DeviceScanViewModel()
        {
            try
            {
                this.IsScanning = false;
                this.IsDeviceConnecting = false;
                this.IsDiscoveringServices = false;
                this.IsReadingData = false;
                this.PageBackgroundOpacity = 1;
                this.IsPageEnable = true;

                this.Devices = new ObservableCollection<ScanResultViewModel>();
                // The first scan starts on a worker thread as soon as the view model exists,
                // without waiting for the page.
                Task.Run(async () => await this.StartBLEScan());

                TapCommandBackPageNavigation = ReactiveCommand.Create<Task>(
                    async () =>
                    {
                        await Application.Current.MainPage.Navigation.PopAsync(false);
                    });

                CrossBleAdapter.Current.WhenStatusChanged()
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(_ => this.RaisePropertyChanged(nameof(this.Title)));

                SwipeDeviceList = new Command<string>(Swiped);

                // Flow for a tapped device: ignore the placeholder row or an already connected
                // device. Then dim and disable the page, stop scanning, and connect. A status
                // subscription, made once per row, drives discovery, device info and navigation.
                this.SelectDevice = ReactiveCommand.Create<ScanResultViewModel>(scanResultViewModel =>
                {
                    try
                    {
                        //Prevent Device Selection When Device Not Found
                        if (scanResultViewModel.Name.Equals("No Devices Found"))
                        {
                            return;
                        }

                        if (scanResultViewModel.Device.Status == ConnectionStatus.Connected)
                        {
                            UserDialogs.Instance.Toast("Device already connected.");
                            return;
                        }

                        // The page stays disabled until the Connected handler finishes or
                        // CheckDeviceConnected gives up, and both paths restore it.
                        this.PageBackgroundOpacity = 0.5;
                        this.IsPageEnable = false;
                        this.IsDeviceConnecting = true;
                        DeviceDetail = scanResultViewModel.Device;

                        if (scanResultViewModel.Device.Status == ConnectionStatus.Disconnected)
                        {
                            // Setting IsScanning to false also makes a running WaitScanDone loop
                            // leave early.
                            ScanSubscription?.Dispose();
                            this.ScanSubscription = null;
                            this.IsScanning = false;

                            // AutoConnect is false, so the connection is a direct attempt and not
                            // a background reconnect. The watchdog below cancels it after 10
                            // seconds.
                            var config = new ConnectionConfig
                            {
                                AndroidConnectionPriority = ConnectionPriority.Low,
                                AutoConnect = false
                            };

                            scanResultViewModel.Device.Connect(config);
                        }

                        // Only one status subscription is kept per row, so tapping the same row
                        // again does not add duplicate handlers.
                        if (scanResultViewModel.StatusSubscription == null)
                        {
                            scanResultViewModel.StatusSubscription = scanResultViewModel.Device.WhenStatusChanged().ObserveOn(RxApp.MainThreadScheduler).Subscribe(async status =>
                            {
                                switch (status)
                                {
                                    case ConnectionStatus.Connecting:
                                        scanResultViewModel.IsConnected = false;
                                        break;

                                    // Discovery must succeed before GetDeviceInfo runs, because
                                    // GetDeviceInfo uses the TX and RX characteristics stored
                                    // during discovery. If either step fails, the connection is
                                    // cancelled and the page is re-enabled instead of navigating.
                                    case ConnectionStatus.Connected:
                                        ScanSubscription?.Dispose();
                                        this.ScanSubscription = null;
                                        this.IsDeviceConnecting = false;
                                        ScanResultDevice = scanResultViewModel;
                                        ScanResultDevice.IsConnected = true;
                                        var isTaskCompleted = await this.DiscoverGattServices();
                                        if (isTaskCompleted)
                                        {
                                            isTaskCompleted = await this.GetDeviceInfo();
                                        }

                                        if (isTaskCompleted)
                                        {
                                            this.IsDiscoveringServices = false;
                                            this.IsReadingData = false;
                                            this.IsBusy = false;
                                            this.IsPageEnable = true;
                                            this.PageBackgroundOpacity = 1;
                                            await Application.Current.MainPage.Navigation.PushAsync(new DeviceDataPage(this.ScanResultDevice));
                                        }
                                        else
                                        {
                                            ScanResultDevice.Device.CancelConnection();
                                            ScanResultDevice = null;
                                            this.IsDiscoveringServices = false;
                                            this.IsReadingData = false;
                                            this.IsBusy = false;
                                            this.IsPageEnable = true;
                                            this.PageBackgroundOpacity = 1;
                                        }

                                        break;

                                    // Acts only if this row was marked connected, so a disconnect
                                    // during a failed attempt does nothing here. After a real drop
                                    // it returns to the scan page and scans again.
                                    case ConnectionStatus.Disconnected:
                                        if (scanResultViewModel.IsConnected)
                                        {
                                            scanResultViewModel.IsConnected = false;
                                            scanResultViewModel.StatusSubscription?.Dispose();
                                            scanResultViewModel.StatusSubscription = null;
                                            await DeviceHelper.NavigateToDeviceScanPage();
                                            await this.StartBLEScan();
                                        }

                                        break;
                                }
                            });
                        }

                        // Starts the connection watchdog on a worker thread so the command returns
                        // at once.
                        Task.Run(() => this.CheckDeviceConnected(scanResultViewModel));
                    }
                    catch (Exception ex)
                    {
                        ExceptionHelper.GenerateLog("DeviceScanViewModel Constructor - " + ex.ToString(), "Error");
                    }
                });
            }
            catch (Exception ex)
            {
                ExceptionHelper.GenerateLog("DeviceScanViewModel Constructor - " + ex.ToString(), "Error");
            }
        }

        /// <summary>
        /// Ignored while a scan is running. Otherwise it cancels the connections of rows marked
        /// connected, clears the list on the main thread, and subscribes to the adapter scan. It
        /// then waits in WaitScanDone, so the returned task ends only when the scan ends.
        /// </summary>
        private async Task StartBLEScan()
        {
            if (this.IsScanning)
            {
                return;
            }

            foreach(var item in Devices.Where(x => x.IsConnected))
            {
                item.Device.CancelConnection();
            }
            
            Device.BeginInvokeOnMainThread(() => this.Devices.Clear());
            this.IsScanning = true;

            if (this.ScanSubscription == null)
            {
                // Results are batched into one-second buffers and applied on the main thread,
                // because OnScanResult changes the bound Devices collection.
                this.ScanSubscription = CrossBleAdapter.Current
                    .Scan()
                    .Buffer(TimeSpan.FromSeconds(1))
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(results =>
                    {
                        foreach (var result in results)
                        {
                            this.OnScanResult(result);
                        }
                    });
            }

            await Task.Run(() => WaitScanDone(20));
        }

        /// <summary>
        /// Polls IsScanning with no delay for up to the given number of seconds. If something else
        /// stops the scan early, it only cleans up and returns without adding the placeholder.
        /// After a full timeout it stops the scan itself.
        /// </summary>
        private void WaitScanDone(int seconds)
        {
            var stopwatch = new System.Diagnostics.Stopwatch();
            stopwatch.Start();
            while (stopwatch.Elapsed < TimeSpan.FromSeconds(seconds))
            {
                if (!this.IsScanning)
                {
                    this.ScanSubscription?.Dispose();
                    this.ScanSubscription = null;
                    this.IsScanning = false;
                    return;
                }
            }

            if (this.IsScanning)
            {
                this.ScanSubscription?.Dispose();
                this.ScanSubscription = null;
                this.IsScanning = false;
            }

            //Show No Devices Found
            Device.BeginInvokeOnMainThread(() =>
            {
                if (this.Devices.Count == 0)
                {
                    this.Devices.Clear();
                    this.Devices.Add(new ScanResultViewModel
                    {
                        Name = "No Devices Found",
                    });
                }
            });
        }

        /// <summary>
        /// Watchdog for a connection attempt. It returns as soon as IsDeviceConnecting becomes
        /// false, which the Connected handler does. If the flag is still set after 10 seconds and
        /// the device is not connected, it cancels the connection and restores the page.
        /// </summary>
        private void CheckDeviceConnected(ScanResultViewModel scanResultViewModel)
        {
            var stopwatch = new System.Diagnostics.Stopwatch();
            stopwatch.Start();
            while (stopwatch.Elapsed < TimeSpan.FromSeconds(10))
            {
                if (!this.IsDeviceConnecting)
                {
                    return;
                }
            }

            if (this.IsDeviceConnecting && scanResultViewModel.Device.Status != ConnectionStatus.Connected)
            {
                scanResultViewModel.Device.CancelConnection();
                this.IsDeviceConnecting = false;
                this.IsPageEnable = true;
                this.PageBackgroundOpacity = 1;
                UserDialogs.Instance.Toast("Device Connection Failed");
            }
        }

        /// <summary>
        /// Waits for the TX characteristic and then the RX one, each through DeviceHelper.GattTask.
        /// If that fails, a popup asks whether to continue, and a true answer counts as success.
        /// The discovery subscription is always disposed before returning.
        /// </summary>
        private async Task<bool> DiscoverGattServices()
        {
            bool servicesDiscovered = false;

            CharacteristicRXDiscovered = new TaskCompletionSource<bool>();
            CharacteristicTXDiscovered = new TaskCompletionSource<bool>();

            // Each discovered characteristic also records the device name and the native device's
            // text form. Only the two UUIDs from Constant are stored; they complete their sources
            // on the main thread.
            IDisposable serviceDiscoverySubscription = ScanResultDevice.Device
                .WhenAnyCharacteristicDiscovered()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(chs =>
                {
                    try
                    {
                        DeviceLocalName = chs.Service.Device.Name;
                        MACAddress = chs.Service.Device.NativeDevice.ToString();

                        if (chs.Uuid == Constant.UUID_TRANSPARENT_TX_PRIVATE_CHAR || chs.Uuid == Constant.UUID_TRANSPARENT_RX_PRIVATE_CHAR)
                        {
                            if (chs.Uuid == Constant.UUID_TRANSPARENT_TX_PRIVATE_CHAR)
                            {
                                ScanResultDevice.CharacteristicTX = chs;
                                CharacteristicTXDiscovered?.TrySetResult(true);
                                return;
                            }

                            if (chs.Uuid == Constant.UUID_TRANSPARENT_RX_PRIVATE_CHAR)
                            {
                                ScanResultDevice.CharacteristicRX = chs;
                                CharacteristicRXDiscovered.TrySetResult(true);
                                return;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ExceptionHelper.GenerateLog("WhenAnyCharacteristicDiscovered - " + ex.ToString(), "Error");
                    }
                });

            try
            {
                this.IsDiscoveringServices = true;
                var result = await DeviceHelper.GattTask(this.CharacteristicTXDiscovered.Task);
                if (result)
                {
                    result = await DeviceHelper.GattTask(this.CharacteristicRXDiscovered.Task);
                }

                servicesDiscovered = result;
                if (!servicesDiscovered)
                {
                    result = await DeviceHelper.DisplayPopupMessage("Error", "Failed to Discover Services.", "Continue", "Disconnect");
                }

                if (result)
                {
                    servicesDiscovered = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.GenerateLog("DiscoverGattServices - " + ex.ToString(), "Error");
            }

            serviceDiscoverySubscription?.Dispose();
            this.IsDiscoveringServices = false;

            return servicesDiscovered;
        }

        /// <summary>
        /// Creates the completion source before writing, so a reply that arrives quickly has a
        /// source to complete. The returned task covers only the write; the reply is awaited
        /// through GetPowerSourceComplete.
        /// </summary>
        private async Task GetPowerSource()
        {
            this.GetPowerSourceComplete = new TaskCompletionSource<bool>();
            var command = Constant.COMMAND_POWER_SOURCE_GET;
            var commandbytes = Encoding.UTF8.GetBytes(command);
            await ScanResultDevice.CharacteristicRX.Write(commandbytes);
        }

        /// <summary>
        /// Same pattern as GetPowerSource, with GetDeviceTypeComplete finished by a "Device Name:"
        /// reply line.
        /// </summary>
        private async Task GetDeviceType()
        {
            this.GetDeviceTypeComplete = new TaskCompletionSource<bool>();
            var command = Constant.COMMAND_DEVICE_TYPE_GET;
            var commandbytes = Encoding.UTF8.GetBytes(command);
            await ScanResultDevice.CharacteristicRX.Write(commandbytes);
        }

        /// <summary>
        /// Subscribes to TX notifications before enabling them, so no reply is missed. Each
        /// notification is decoded as UTF-8 into Value. If RX cannot write with response or TX
        /// cannot notify, both flags stay false and the method returns false without a popup.
        /// </summary>
        private async Task<bool> GetDeviceInfo()
        {
            bool isDevice = false;
            bool isPowerSource = false;
            IDisposable updateValueSubscription = ScanResultDevice.CharacteristicTX?.WhenNotificationReceived()
                .Subscribe(x => this.SetReadValue(x, true), ex => { UserDialogs.Instance.Alert(ex.ToString()); });

            try
            {
                this.IsReadingData = true;

                if (!ScanResultDevice.CharacteristicTX.IsNotifying)
                {
                    await ScanResultDevice.CharacteristicTX.EnableNotifications(false);
                }

                if (ScanResultDevice.CharacteristicRX.CanWriteWithResponse() && ScanResultDevice.CharacteristicTX.CanNotify())
                {
                    isDevice = await DeviceHelper.GattTask(this.GetDeviceType());
                    if (isDevice)
                    {
                        isDevice = await DeviceHelper.GattTask(this.GetDeviceTypeComplete.Task);
                    }

                    if (isDevice)
                    {
                        // The device type here is the one just parsed from the reply, which
                        // replaces the type guessed from the scan. Only "RT50" is asked for its
                        // power source; any other type passes this step.
                        if (ScanResultDevice.DeviceType == "RT50")
                        {
                            isPowerSource = await DeviceHelper.GattTask(this.GetPowerSource());
                            if (isPowerSource)
                            {
                                isPowerSource = await DeviceHelper.GattTask(this.GetPowerSourceComplete.Task);
                            }
                        }
                        else
                        {
                            isPowerSource = true;
                        }
                    }

                    if (!isDevice || !isPowerSource)
                    {
                        // A true answer from the popup treats both reads as successful, so the
                        // connection goes on with whatever values were parsed.
                        var result = await DeviceHelper.DisplayPopupMessage("Error", "Failed to Read Device Information.", "Continue", "Disconnect");
                        if (result)
                        {
                            isDevice = true;
                            isPowerSource = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.GenerateLog("GetDeviceInfo  - " + ex.ToString(), "Error");
            }
            finally
            {
                // Runs on both success and failure, so the notification subscription never
                // outlives this call.
                updateValueSubscription?.Dispose();
                this.IsReadingData = false;
            }

            return isDevice && isPowerSource;
        }

        /// <summary>
        /// Collects characters into strBuilder until a carriage return. A line must start with '$',
        /// which always restarts the buffer, or with 'D' when the buffer is empty; other characters
        /// before a start are dropped. For example, "$got,210,1\r\n" yields "1" and sets
        /// PowerSource. The trailing '\n' is dropped because the buffer is empty by then.
        /// </summary>
        private string GetCharacteristicData(string value)
        {
            string result = String.Empty;
            if (!string.IsNullOrEmpty(value))
            {
                foreach (char character in value.ToCharArray())
                {
                    if (character == '$')
                    {
                        strBuilder.Clear();
                        strBuilder.Append(character);
                    }
                    else if (strBuilder.Length == 0 && character == 'D')
                    {
                        strBuilder.Append(character);
                    }
                    else if (strBuilder.Length > 0)
                    {
                        if (character == '\r')
                        {
                            if (strBuilder.ToString().StartsWith("$got,"))
                            {
                                // Only replies for the address "210" count as the power source;
                                // other "$got," lines are parsed and thrown away.
                                if (this.GetAddressValue(strBuilder.ToString()) == Convert.ToString(210))
                                {
                                    result = GetActualValue(strBuilder.ToString());
                                    this.ScanResultDevice.PowerSource = result;
                                    this.GetPowerSourceComplete?.TrySetResult(true);
                                }
                            }
                            else if (strBuilder.ToString().StartsWith("Device Name:"))
                            {
                                // For example, "Device Name: RT50" yields "RT50", which sets
                                // DeviceType and completes GetDeviceTypeComplete.
                                result = GetDeviceType(strBuilder.ToString());
                                this.ScanResultDevice.DeviceType = result;
                                this.GetDeviceTypeComplete?.TrySetResult(true);
                            }

                            // The buffer is cleared after every finished line, whether or not it
                            // matched.
                            strBuilder.Clear();
                        }
                        else
                        {
                            strBuilder.Append(character);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the second comma-separated field of a "$got," line, for example "210" from
        /// "$got,210,1". It returns an empty string for other text or when there is no second
        /// field.
        /// </summary>
        private string GetAddressValue(string value)
        {
            string result = string.Empty;
            if (!string.IsNullOrEmpty(value) && value.StartsWith("$got,"))
            {
                string[] gotValues = value.Split(',');
                if (gotValues.Length >= 2)
                {
                    result = gotValues[1];
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the third comma-separated field, for example "1" from "$got,210,1". It returns
        /// an empty string when there are fewer than three fields.
        /// </summary>
        private string GetActualValue(string value)
        {
            string result = string.Empty;
            if (!string.IsNullOrEmpty(value) && value.StartsWith("$got,"))
            {
                string[] gotValues = value.Split(',');
                if (gotValues.Length >= 3)
                {
                    result = gotValues[2];
                }
            }

            return result;
        }

        /// <summary>
        /// Splits on ':' and trims the second part. If a name itself contains a colon, only the
        /// text up to that colon is kept.
        /// </summary>
        private string GetDeviceType(string value)
        {
            string result = string.Empty;
            if (!string.IsNullOrEmpty(value) && value.StartsWith("Device Name:"))
            {
                string[] gotValues = value.Split(':');
                if (gotValues.Length >= 2)
                {
                    result = gotValues[1].Trim();
                }
            }

            return result;
        }

        /// <summary>
        /// With fromUtf8 false, the bytes are shown as dash-separated hex, for example {0x01, 0xAB}
        /// gives "01-AB". A null payload leaves Value unchanged.
        /// </summary>
        private void SetReadValue(CharacteristicGattResult result, bool fromUtf8)
        {
            if (result.Data != null)
                this.Value = fromUtf8 ? Encoding.UTF8.GetString(result.Data, 0, result.Data.Length) : BitConverter.ToString(result.Data);
        }

        /// <summary>
        /// Unnamed devices are skipped. A device already listed, matched by Uuid, is updated
        /// without checking its manufacturer data again. A new device is added only if its
        /// manufacturer data turns into at least 8 hex characters (4 bytes) beginning with "D806".
        /// </summary>
        private void OnScanResult(IScanResult result)
        {
            if (string.IsNullOrEmpty(result.Device.Name))
            {
                return;
            }

            var model = this.Devices.FirstOrDefault(x => x.Uuid.Equals(result.Device.Uuid));
            if (model != null)
            {
                model.TrySet(result);
            }
            else
            {
                model = new ScanResultViewModel();

                // The bytes become a continuous upper-case hex string; for example {0xD8, 0x06,
                // 0x00, 0x00} gives "D8060000".
                var manufacturercode = result.AdvertisementData.ManufacturerData == null ? null : BitConverter.ToString(result.AdvertisementData.ManufacturerData).Replace("-", string.Empty);

                if (string.IsNullOrEmpty(manufacturercode))
                {
                    return;
                }

                if (manufacturercode.Length >= 8)
                {
                    if (manufacturercode.Substring(0, 4).ToUpper() != "D806")
                    {
                        return;
                    }

                    // Characters 4 to 7 pick the type: "0000" gives "FAC", and any other value
                    // gives "RT50". For example, "D8060000" gives FAC.
                    string devicetype = manufacturercode.Substring(4, 4);
                    switch (devicetype)
                    {
                        case "0000":
                            model.DeviceType = "FAC";
                            break;

                        default:
                            model.DeviceType = "RT50";
                            break;
                    }

                    model.TrySet(result);
                    this.Devices.Add(model);
                }
            }
        }
    }
}
