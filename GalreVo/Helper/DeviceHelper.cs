/*
 * Handles the Bluetooth adapter prompt, alert dialogs and resetting navigation on the
 * application's main page. It also provides a timeout guard for GATT tasks.
 * CheckMobileBluetoothStatus watches adapter status and runs AlertToChangeBluetoothOn when the
 * adapter is not powered on. That either turns the adapter on or falls back to NavigateToHomePage.
 * Every navigation helper first closes all modal pages through NavigateToDeviceDataPage, then
 * trims or pushes on the navigation stack.
 */
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using GalreVo.Constants;
using Plugin.BluetoothLE;
using Xamarin.Forms;

namespace GalreVo.Helper
{
    public class DeviceHelper
    {
        /// <summary>
        /// The captured taskExecuted flag allows one prompt per powered-off period and resets when
        /// the status returns to PoweredOn. Each call creates a new subscription with its own flag.
        /// </summary>
        public static void CheckMobileBluetoothStatus()
        {
            bool taskExecuted = false;
            CrossBleAdapter.Current.WhenStatusChanged()
            .Subscribe(async x =>
            {
                // Unknown status neither prompts nor resets the flag.
                if (CrossBleAdapter.Current.Status == AdapterStatus.Unknown)
                {
                    return;
                }

                if (CrossBleAdapter.Current.Status != AdapterStatus.PoweredOn)
                {
                    if (!taskExecuted)
                    {
                        await AlertToChangeBluetoothOn();
                        // The flag is set only after the whole prompt flow, including any
                        // navigation, has completed.
                        taskExecuted = true;
                    }
                }
                else
                {
                    taskExecuted = false;
                }
            });
        }

        public static async Task DisplayPopupMessage(string title, string message, string cancel)
        {
                await Application.Current.MainPage.DisplayAlert(title, message, cancel);   
        }

        public static async Task<bool> DisplayPopupMessage(string title, string message, string accept, string cancel)
        {
                return await Application.Current.MainPage.DisplayAlert(title, message, accept, cancel);               
        }
		
        private static async Task AlertToChangeBluetoothOn()
        {
            // Only Android asks the user. On other platforms proceedNavigation stays false, so the
            // code goes straight to home navigation with no dialog.
            bool proceedNavigation = Device.RuntimePlatform == "Android";
            if (proceedNavigation)
            {
                proceedNavigation = await Application.Current.MainPage.DisplayAlert("Bluetooth Disabled", "Do you want to enable bluetooth?", "Yes", "No");
            }

            if (proceedNavigation)
            {
                CrossBleAdapter.Current.SetAdapterState(true);
            }
            else
            {
                // Declining the dialog, or running on a non-Android platform, returns the app to
                // the root page.
                await DeviceHelper.NavigateToHomePage();
            }
        }

        /// <summary>
        /// After modals close, pages are popped without animation until only the root page remains.
        /// </summary>
        internal static async Task NavigateToHomePage()
        {
            await DeviceHelper.NavigateToDeviceDataPage();
            while (Application.Current.MainPage.Navigation.NavigationStack.Count > 1)
            {
                await Application.Current.MainPage.Navigation.PopAsync(false);
            }
        }

        /// <summary>
        /// Same as going home, but the bottom two pages of the navigation stack are kept.
        /// </summary>
        internal static async Task NavigateToDeviceScanPage()
        {
            await DeviceHelper.NavigateToDeviceDataPage();
            while (Application.Current.MainPage.Navigation.NavigationStack.Count > 2)
            {
                await Application.Current.MainPage.Navigation.PopAsync(false);
            }
        }

        /// <summary>
        /// Pops every modal page without animation. The other navigation helpers call this first,
        /// so they work on a stack with no modals.
        /// </summary>
        internal static async Task NavigateToDeviceDataPage()
        {
            while (Application.Current.MainPage.Navigation.ModalStack.Count > 0)
            {
                await Application.Current.MainPage.Navigation.PopModalAsync(false);
            }
        }

        /// <summary>
        /// newPage is pushed modally only when more than two pages remain after modals close.
        /// Otherwise it is not shown.
        /// </summary>
        internal static async Task NavigateToDeviceSettingsPage(Page newPage)
        {
            await DeviceHelper.NavigateToDeviceDataPage();
            if (Application.Current.MainPage.Navigation.NavigationStack.Count > 2)
            {
                await Application.Current.MainPage.Navigation.PushModalAsync(newPage, false);
            }
        }

        /// <summary>
        /// Guard gatt action with a timeout of 5 seconds.
        /// </summary>
        internal static async Task<bool> GattTask(Task task)
        {
            // The race does not cancel the task, which keeps running after a timeout. A task that
            // faults before 5000 ms still counts as completed, so the method returns true.
            var r = await Task.WhenAny(task, Task.Delay(5000));

            if (task == r)
            {
                // task completed within timeout
                return true;
            }
            else
            {
                // timeout logic
                return false;
            }
        }
    }
}
