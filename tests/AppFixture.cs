/*
 * Every test class built on this fixture starts from the same state, because its constructor
 * undoes what the previous test left behind. It cancels any waiting alerts, pops the popups,
 * resets the adapter with one FAC and one RT50 meter in range, clears the shown dialogs and turns
 * connectivity on. Only then does it send the renderer's output to this test's writer and start
 * the app. The helpers drive the app through its view models rather than typed lines: Connect goes
 * from the main page through the scan page to the data page, Menu opens the popup menu and Modal
 * waits for a modal page. Eventually polls a condition and fails with the captured screen text.
 * Parallel runs are disabled for the assembly because all this state is static and shared.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Acr.UserDialogs;
using GalreVo;
using GalreVo.Console;
using GalreVo.ViewModels;
using Plugin.BluetoothLE;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalreVo.Tests
{
    /// <summary>Starts the app as the head does, on a clean screen, with fresh meters in range.</summary>
    public abstract class AppTest
    {
        /// <summary>
        /// Each test gets its own writer, so it holds only what the app printed during that test.
        /// </summary>
        protected readonly StringWriter Screen = new StringWriter();
        /// <summary>
        /// This is static so that the static Eventually can quote the screen; it refers to the
        /// writer of the test constructed last, which is the running one since tests do not run in
        /// parallel.
        /// </summary>
        private static StringWriter current;

        private static string ScreenText => current?.ToString();
        protected readonly App App;

        protected AppTest()
        {
            // NextAlert(0) checks once and returns null at once when nothing waits, so this loop
            // cancels each leftover alert without sleeping; Answer removes the alert, so the loop
            // moves on to the next one.
            Alert alert;
            while ((alert = ConsoleRenderer.NextAlert(0)) != null) alert.Answer(false);
            while (PopupNavigation.Instance.PopupStack.Count > 0) PopupNavigation.Instance.PopAsync();
            // FlowMeter numbers itself from a static count, so each test's meters get new names
            // and MAC addresses, such as FAC-1001 and then RT50-1002.
            CrossBleAdapter.Reset();
            lock (CrossBleAdapter.InRange)
            {
                CrossBleAdapter.InRange.Clear();
                CrossBleAdapter.InRange.Add(new FlowMeter("FAC"));
                CrossBleAdapter.InRange.Add(new FlowMeter("RT50"));
            }
            lock (UserDialogs.Shown) UserDialogs.Shown.Clear();
            Plugin.Connectivity.CrossConnectivity.Current.IsConnected = true;
            // Synchronized serializes writes the app makes from other threads, and the same
            // assignment points current at this writer.
            ConsoleRenderer.Out = TextWriter.Synchronized(current = Screen);
            // The app starts last, so it first sees the cleared dialogs, connectivity on and the
            // two meters.
            App = Program.Start();
        }

        protected INavigation Navigation => App.MainPage.Navigation;

        protected static FlowMeter Meter(string type) => CrossBleAdapter.InRange.First(m => m.Type == type);

        /// <summary>Waits for the alert on top of the screen and checks its title.</summary>
        /// <summary>Opens the scan page, connects to the meter of that type and waits for its data page.</summary>
        protected DeviceDataViewModel Connect(string type)
        {
            // Entry 1 is cast right after Execute, so ScanToggle must have pushed the scan page
            // before it returns.
            var main = (AdapterScanViewModel)Navigation.NavigationStack[0].BindingContext;
            main.ScanToggle.Execute(null);
            var scan = (DeviceScanViewModel)Navigation.NavigationStack[1].BindingContext;
            ScanResultViewModel device = null;
            // ToList copies the list before the search, because scan results may still be
            // arriving; the first device of the requested type is kept.
            Eventually(() => (device = scan.Devices.ToList().FirstOrDefault(d => d.DeviceType == type)) != null);
            scan.SelectDevice.Execute(device);
            Eventually(() => Navigation.NavigationStack.Count == 3);
            return (DeviceDataViewModel)Navigation.NavigationStack[2].BindingContext;
        }

        /// <summary>Opens the menu over the top page and taps one of its entries.</summary>
        protected ConfigurationViewModel Menu(System.Windows.Input.ICommand tapCommand, string entry = null)
        {
            // This waits for exactly one popup; an entry name becomes the parameter of the expand
            // command, and with no entry the menu is simply left open.
            tapCommand.Execute(null);
            Eventually(() => PopupNavigation.Instance.PopupStack.Count == 1);
            var menu = (ConfigurationViewModel)PopupNavigation.Instance.PopupStack[0].BindingContext;
            if (entry != null) menu.TapCommandExpandConfigurationSetting.Execute(entry);
            return menu;
        }

        /// <summary>The view model of the modal page on top, once it is there.</summary>
        protected T Modal<T>()
        {
            // A modal whose view model is of another type does not count, so in that case the wait
            // ends in a timeout failure.
            Eventually(() => Navigation.ModalStack.Count == 1 && Navigation.ModalStack[0].BindingContext is T);
            return (T)Navigation.ModalStack[0].BindingContext;
        }

        protected static Alert AlertTitled(string title)
        {
            // This waits up to 10 s for the oldest alert; the alert stays pending until answered,
            // so NextAlert returns it again to a caller that only checked it.
            var alert = ConsoleRenderer.NextAlert();
            Assert.NotNull(alert);
            Assert.Equal(title, alert.Title);
            return alert;
        }

        protected static void Eventually(Func<bool> condition, int timeoutMilliseconds = 10000)
        {
            // The condition is tried before any sleep, so one that is already true costs nothing;
            // with the default 10000 ms it fails after 500 sleeps of 20 ms, plus the time the
            // checks themselves take.
            for (var waited = 0; !condition(); waited += 20)
            {
                Assert.True(waited < timeoutMilliseconds, "timed out; the screen showed:\n" + ScreenText);
                Thread.Sleep(20);
            }
        }

        protected static bool Toasted(string message)
        {
            // This needs an exact match of one shown entry, including the prefix that toasts carry
            // in Shown.
            lock (UserDialogs.Shown) return UserDialogs.Shown.Contains("toast: " + message);
        }
    }
}
