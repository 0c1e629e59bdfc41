/*
 * Shows data from a scanned device: the page builds its view model from the scan result, enables
 * TX notifications and sets the polling flag when shown, then starts reading data on a background
 * task, and clears the flag and disables notifications when hidden.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GalreVo.Views
{
    using System;
    using System.Threading.Tasks;

    using ViewModels;

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeviceDataPage : ContentPage
    {
        private DeviceDataViewModel viewModel;

        public DeviceDataPage(ScanResultViewModel scanResultViewModel)
        {
            this.InitializeComponent();
            // One instance serves as both field and binding context, so the lifecycle handlers act
            // on the object the XAML binds to.
            this.BindingContext = this.viewModel = new DeviceDataViewModel(scanResultViewModel);
        }

        protected override void OnAppearing()
        {
            this.viewModel.EnableTXNotifications();
            this.viewModel.DeviceModel.IsDataPolling = true;
            Task.Run(async () =>
            {
                await this.viewModel.GetDeviceData();
            });
        }

        protected override void OnDisappearing()
        {
            this.viewModel.DeviceModel.IsDataPolling = false;
            this.viewModel.DisableTXNotifications();
        }
    }
}
