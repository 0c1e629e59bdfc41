/*
 * These tests drive the app against the two simulated meters through view-model commands, alerts
 * and meter registers. They cover the adapter switch and adapter loss, scanning and its filtering,
 * and connecting. They also check the live data and its polling, the totals resets, the popup menu
 * and its modal pages, disconnecting, factory reset and exit, recovery from a lost link, and reply
 * parsing. Each test starts on the fresh app and meters that AppTest provides. Tests answer alerts
 * through ConsoleRenderer's pending alerts. Expected numbers follow from the simulated meter's
 * defaults and from its own arithmetic.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalreVo.Console;
using GalreVo.Models;
using GalreVo.ViewModels;
using GalreVo.Views;
using Plugin.BluetoothLE;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xunit;

namespace GalreVo.Tests
{
    public class BluetoothTests : AppTest
    {
        /// <summary>
        /// This is the main page's view model, the first entry of the navigation stack.
        /// </summary>
        private AdapterScanViewModel Main => (AdapterScanViewModel)Navigation.NavigationStack[0].BindingContext;

        [Fact]
        public void SwitchTurnsTheAdapterOffAndTapToConnectFollows()
        {
            Main.ToggleSwitchCommand.Execute(null);

            Eventually(() => CrossBleAdapter.Current.Status == AdapterStatus.PoweredOff);
            Eventually(() => !Main.AdapterStatus && !Main.IsBluetoothOn);
            // Answering no leaves the adapter off; the next test's setup resets it.
            AlertTitled("Bluetooth Disabled").Answer(false);
        }

        [Fact]
        public void AdapterGoingOffAsksToEnableItAgain()
        {
            Connect("FAC");
            CrossBleAdapter.Current.SetAdapterState(false);
            Assert.Equal("Do you want to enable bluetooth?", AlertTitled("Bluetooth Disabled").Message);
            // NextAlert returns the same alert again, since checking it did not answer it; yes
            // turns the adapter back on.
            ConsoleRenderer.NextAlert().Answer(true);
            Eventually(() => CrossBleAdapter.Current.Status == AdapterStatus.PoweredOn);

            // Declining the second time makes the app drop back to the main page alone.
            CrossBleAdapter.Current.SetAdapterState(false);
            AlertTitled("Bluetooth Disabled").Answer(false);
            Eventually(() => Navigation.NavigationStack.Count == 1);
        }

        [Fact]
        public void ScanListsTheMetersWithTheirTypeAndSkipsOtherDevices()
        {
            // Both added devices must be skipped by the scan: one has an empty name, and the other
            // has manufacturer data unlike the meters' own.
            CrossBleAdapter.InRange.Add(new FlowMeter("FAC") { Name = "" });
            CrossBleAdapter.InRange.Add(new FlowMeter("FAC") { Name = "Headset", ManufacturerData = new byte[] { 0x4C, 0x00, 0x02, 0x15 } });

            Main.ScanToggle.Execute(null);
            var scan = (DeviceScanViewModel)Navigation.NavigationStack[1].BindingContext;
            Eventually(() => scan.Devices.Count == 2);
            // The pause gives late results time to arrive, so the check below also proves that
            // nothing more was listed.
            Thread.Sleep(1500);

            // Default names are the type, a dash and a number, such as FAC-1001, so each entry
            // pairs its detected type with its name's prefix, giving FAC-FAC.
            Assert.Equal(new[] { "FAC-FAC", "RT50-RT50" }, scan.Devices.Select(d => d.DeviceType + "-" + d.Name.Split('-')[0]).OrderBy(s => s));
        }

        [Fact]
        public void ScanWithNoneInRangeShowsNoDevicesFoundAndSwipeScansAgain()
        {
            CrossBleAdapter.InRange.Clear();
            Main.ScanToggle.Execute(null);
            var scan = (DeviceScanViewModel)Navigation.NavigationStack[1].BindingContext;

            // The scan must end with a single placeholder entry; up to 30 s are allowed for it to
            // finish.
            Eventually(() => !scan.IsScanning && scan.Devices.Count == 1, 30000);
            Assert.Equal("No Devices Found", scan.Devices[0].Name);

            var meter = new FlowMeter("RT50");
            CrossBleAdapter.InRange.Add(meter);
            // The meter was added after the first scan ended, so only a fresh scan started by the
            // swipe can list it.
            scan.SwipeDeviceList.Execute(null);
            Eventually(() => scan.Devices.ToList().Any(d => d.Name == meter.Name));
        }

        [Fact]
        public void ConnectReadsTypeAndPowerSourceThenOpensTheDataPage()
        {
            // The register is set before connecting, so the app must read the changed value while
            // it connects; "2" is expected to make IsPowerSourceDC false.
            Meter("RT50")[210] = "2";

            var data = Connect("RT50");

            Assert.IsType<DeviceDataPage>(Navigation.NavigationStack[2]);
            Assert.Equal("2", data.DeviceModel.PowerSource);
            Assert.False(data.DeviceModel.IsPowerSourceDC);
            Assert.Equal(Meter("RT50").Name, data.DeviceName);
        }

        [Fact]
        public void MeterThatDoesNotAnswerFailsToReadDeviceInformation()
        {
            // The meter still applies commands but drops its replies, so no read the app makes
            // gets an answer.
            Meter("FAC").Answers = false;
            Main.ScanToggle.Execute(null);
            var scan = (DeviceScanViewModel)Navigation.NavigationStack[1].BindingContext;
            Eventually(() => scan.Devices.Count == 2);
            var device = scan.Devices.First(d => d.DeviceType == "FAC");
            scan.SelectDevice.Execute(device);

            var alert = AlertTitled("Error");
            Assert.Equal("Failed to Read Device Information.", alert.Message);
            alert.Answer(false);
            Eventually(() => device.Device.Status == ConnectionStatus.Disconnected);
            // The app stays on the scan page.
            Assert.Equal(2, Navigation.NavigationStack.Count);
        }

        [Fact]
        public void LiveDataShowsRateAndOutputsAndPollsOnlyWhileShown()
        {
            var fac = Connect("FAC");
            // From the defaults, 125.0 / 100.0 = 1.25 per second, and unit code 1 multiplies by 60
            // to give 75.00 gal/min. That is 0.75 of the 100.0 maximum, so output A, with a span
            // of 0 to 10 from register 42, reads 7.50, and output B reads 4 + 16 × 0.75 = 16.00.
            Eventually(() => fac.DeviceModel.OutputValueChannelA != null && fac.DeviceModel.OutputValueChannelB != null);
            Assert.Equal("75.00", fac.DeviceModel.FlowRate);
            Assert.Equal("gal/min", fac.DeviceModel.FlowRateUnit);
            Assert.Equal("7.50", fac.DeviceModel.OutputValueChannelA);
            Assert.Equal("16.00", fac.DeviceModel.OutputValueChannelB);

            // 250.0 / 100.0 × 60 = 150.00.
            Meter("FAC")[20] = "250.0";
            Eventually(() => fac.DeviceModel.FlowRate == "150.00");

            Menu(fac.TapCommand, "AboutVisibility");
            Modal<AboutDeviceViewModel>();
            // The About modal must stop the polling: the register changes after a pause and is
            // checked 1.5 s later, when a running poll would show 50.0 / 100.0 × 60 = 30.00.
            Thread.Sleep(1200);
            Meter("FAC")[20] = "50.0";
            Thread.Sleep(1500);
            Assert.Equal("150.00", fac.DeviceModel.FlowRate);

            // Closing the modal must resume polling, which then picks up the 30.00.
            Navigation.PopModalAsync(false);
            Eventually(() => fac.DeviceModel.FlowRate == "30.00");
        }

        [Fact]
        public void RT50OnPowerSourceOneShowsTotalsButNoOutputA()
        {
            var rt50 = Connect("RT50");

            Eventually(() => rt50.DeviceModel.VolumeGrandTotal != null);
            Assert.Null(rt50.DeviceModel.OutputValueChannelA);
            // The total starts at 1234.5 and grows by 1.25 per second from when the meter was
            // made, so the upper bound allows about 52 s.
            Assert.InRange(double.Parse(rt50.DeviceModel.VolumeTotal), 1234.5, 1300);
            Assert.Equal("gal", rt50.DeviceModel.VolumeTotalUnit);
            Assert.Equal("gal", rt50.DeviceModel.VolumeGrandTotalUnit);
        }

        [Fact]
        public void ResetTotalAndGrandTotalZeroTheMetersCounters()
        {
            var rt50 = Connect("RT50");

            rt50.ResetTotalCommand.Execute(null);
            // Yes confirms the reset; the meter then restarts the total from zero but keeps the
            // grand total.
            AlertTitled("Confirm").Answer(true);
            Assert.Equal("Total has been reset.", AlertTitled("Confirmation").Message);
            // This returns the Confirmation alert just checked, which must be answered before the
            // next command's alerts can be read.
            ConsoleRenderer.NextAlert().Answer(false);
            // At 1.25 per second from zero, the total stays under 10 for about 8 s, while the
            // grand total keeps its 98765.4 start.
            Assert.True(double.Parse(Meter("RT50")[23]) < 10);
            Assert.True(double.Parse(Meter("RT50")[24]) > 90000);

            // In the simulated meter, the grand total reset zeroes both counters, so register 24
            // restarts near zero too.
            rt50.ResetGrandTotalCommand.Execute(null);
            AlertTitled("Confirm").Answer(true);
            Assert.Equal("Grand Total and Total have been reset.", AlertTitled("Confirmation").Message);
            ConsoleRenderer.NextAlert().Answer(false);
            Assert.True(double.Parse(Meter("RT50")[24]) < 10);
        }

        [Fact]
        public void MenuShowsEntriesForTheDeviceAndOpensThemOverTheDataPage()
        {
            var fac = Connect("FAC");

            // Picking the entry must close the popup and open a modal, so the navigation stack
            // still ends at the data page.
            var menu = Menu(fac.TapCommand, "SystemSettingsVisibility");
            Assert.True(menu.IsVisible);
            Assert.False(menu.IsRT50Device);
            var settings = Modal<SystemSettingsViewModel>();
            Assert.Empty(PopupNavigation.Instance.PopupStack);
            Assert.Equal(3, Navigation.NavigationStack.Count);

            // When the menu is opened again from the settings page, that page's entry must be bold
            // and the others plain.
            var again = Menu(settings.TapCommand);
            Assert.Equal(FontAttributes.Bold, again.FontAttributesSystemSettingsPage);
            Assert.Equal(FontAttributes.None, again.FontAttributesOutputSettingsPage);
        }

        [Fact]
        public void DisconnectGoesBackToTheScanPage()
        {
            var fac = Connect("FAC");
            // The device is taken before leaving, so its status can still be checked once the data
            // page is gone.
            var device = ((DeviceScanViewModel)Navigation.NavigationStack[1].BindingContext).ScanResultDevice.Device;

            fac.TapCommandBackPageNavigation.Execute(null);
            AlertTitled("Disconnect Device").Answer(true);

            Eventually(() => Navigation.NavigationStack.Count == 2 && device.Status == ConnectionStatus.Disconnected);
        }

        [Fact]
        public void FactoryResetRestoresTheDefaults()
        {
            var fac = Connect("FAC");
            // This gives the reset something to restore; apart from construction, only a write to
            // register 254 puts the defaults back in the simulated meter.
            Meter("FAC")[101] = "55.5";

            Menu(fac.TapCommand, "FactoryResetVisibility");
            AlertTitled("Factory Reset").Answer(true);

            Assert.StartsWith("Settings have been restored to factory defaults.", AlertTitled("Factory Reset").Message);
            ConsoleRenderer.NextAlert().Answer(false);
            Assert.Equal("100.0", Meter("FAC")[101]);
            // After the reset, the app must be back on the scan page.
            Assert.Equal(2, Navigation.NavigationStack.Count);
        }

        [Fact]
        public void ExitDisconnectsAndClosesTheApp()
        {
            var rt50 = Connect("RT50");
            var device = ((DeviceScanViewModel)Navigation.NavigationStack[1].BindingContext).ScanResultDevice.Device;

            Menu(rt50.TapCommand, "ExitVisibility");
            AlertTitled("Exit Application").Answer(true);

            // The device must already be disconnected once the app reports that it has closed.
            Eventually(() => CloseApplication.Closed);
            Assert.Equal(ConnectionStatus.Disconnected, device.Status);
        }

        /// <summary>Connects to the FAC, then loses the link; the app goes back to the scan page.</summary>
        private ScanResultViewModel LoseLink()
        {
            Connect("FAC");
            // This is read from a static field of the view model while the link is still up.
            var scanned = DeviceDataViewModel.ScanResultViewModelData;
            // The link drops on the radio's side, not on the screen's.
            Task.Run(scanned.Device.CancelConnection).Wait();
            // A null status subscription shows that the app stopped watching this device when it
            // went back to the scan page.
            Eventually(() => Navigation.NavigationStack.Count == 2 && scanned.StatusSubscription == null);
            return scanned;
        }

        [Fact]
        public void PagesReadOverALostLinkSayItFailedAndStayUsable()
        {
            var scanned = LoseLink();

            // Each page is built but not pushed; the alert that follows shows that building it
            // starts a read, which fails over the dropped link.
            foreach (var (open, message) in new (Func<Page>, string)[]
            {
                (() => new AboutDevicePage(new DeviceDetailsModel(), scanned), "Failed to Read Device Information."),
                (() => new OutputCalibrationPage(new CalibrationModel(), scanned), "Failed to Read Output Settings."),
                (() => new SystemSettingsPage(new SystemSettingsModel(), scanned), "Failed to Read System Settings."),
            })
            {
                // The view model is dynamic because the three view models are different types that
                // share these two properties.
                dynamic page = open().BindingContext;
                var alert = AlertTitled("Error");
                Assert.Equal(message, alert.Message);
                alert.Answer(false);
                Assert.True(page.IsPageEnable);
                Assert.False(page.IsReadingData);
            }
        }

        [Fact]
        public void LiveDataAndDiagnosticsPollAgainOnceALostLinkIsBack()
        {
            var scanned = LoseLink();
            // The data page is pushed and the diagnostics view model is made while the link is
            // down, so both must recover by themselves once it returns.
            var dataPage = new DeviceDataPage(scanned);
            Navigation.PushAsync(dataPage, false);
            var diagnostics = (DiagnosticsViewModel)new DiagnosticsPage(new DiagnosticsModel(), scanned).BindingContext;
            Thread.Sleep(300);

            // This reconnects the same device the app lost.
            scanned.Device.Connect();

            var data = (DeviceDataViewModel)dataPage.BindingContext;
            Eventually(() => data.DeviceModel.FlowRate == "75.00" && !data.IsReadingData);
            // 125.0 is the simulated meter's default text for register 20.
            Eventually(() => diagnostics.DiagnosticsModel.RawFrequency == "125.0" && diagnostics.IsPageEnable);
            // This pops the data page pushed above.
            Navigation.PopAsync(false);
        }

        [Fact]
        public void RepliesAreParsedAcrossNotificationsAndByKind()
        {
            Connect("FAC");
            var scanned = ((DeviceScanViewModel)Navigation.NavigationStack[1].BindingContext).ScanResultDevice;
            // This view model gets its replies by hand through Value rather than from the meter.
            var data = new DeviceDataViewModel(scanned);

            // The reply arrives in two pieces that must be joined up to the carriage return,
            // giving $got,3,7,2, where 7 is the value and 2 the meter's default.
            data.Value = "$got,3,";
            data.Value = "7,2\r";
            Assert.Equal("7", data.DeviceModel.FlowVolumeBaseValue);

            // A $sot echo and a $got for an unknown register must both leave the flow rate unset.
            data.Value = "$sot,22,12.5\r";
            data.Value = "$got,99,12.5\r";
            Assert.Null(data.DeviceModel.FlowRate);

            // The reply's text must be taken as it is, not reformatted to two decimals.
            data.Value = "$got,22,12.5\r";
            Assert.Equal("12.5", data.DeviceModel.FlowRate);
        }
    }
}
