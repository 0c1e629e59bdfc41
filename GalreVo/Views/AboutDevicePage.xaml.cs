/*
 * Shows a scanned device's details through a view model built from the device details and scan
 * result, and ends that model's TX notification subscription when the page disappears.
 */
using GalreVo.Models;
using GalreVo.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GalreVo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AboutDevicePage : ContentPage
    {
        private AboutDeviceViewModel viewModel;

        public AboutDevicePage(DeviceDetailsModel deviceDetailsModel, ScanResultViewModel scanResultViewModel)
        {
            InitializeComponent();
            BindingContext = viewModel = new AboutDeviceViewModel(deviceDetailsModel, scanResultViewModel);
        }

        protected override void OnDisappearing()
        {
            // The null-conditional call skips disposal when the subscription is null.
            viewModel.TXNotificationSubscription?.Dispose();
        }

    }
}
