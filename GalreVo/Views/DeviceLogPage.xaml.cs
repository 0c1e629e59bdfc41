/*
 * Shows a device log page bound to a view model built from the given log and scan models, and
 * disposes that view model's notification subscription when the page disappears.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using GalreVo.ViewModels;
using GalreVo.Models;

namespace GalreVo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeviceLogPage : ContentPage
    {
        DeviceLogViewModel viewModel;
        public DeviceLogPage(DeviceLogModel deviceLogModel, ScanResultViewModel scanResultViewModel)
        {
            InitializeComponent();
            this.BindingContext = viewModel = new DeviceLogViewModel(deviceLogModel, scanResultViewModel);
        }

        protected override void OnDisappearing()
        {
            // The null-conditional skips disposal when no subscription is held; this runs each
            // time the page disappears, not only when it closes.
            viewModel.TXNotificationSubscription?.Dispose();
        }
    }
}
