/*
 * Binds a new RTCDateTimeSettingsViewModel built from the given settings model and scan result
 * view model, and on leaving the page clears its polling flag and disposes its TX notification
 * subscription.
 */
using GalreVo.ViewModels;
using GalreVo.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GalreVo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RTCDateTimeSettingsPage : ContentPage
    {
        RTCDateTimeSettingsViewModel viewModel;

        public RTCDateTimeSettingsPage(RTCDateTimeSettingsModel dateTimeSettings, ScanResultViewModel scanResultViewModel)
        {
            InitializeComponent();

            BindingContext = viewModel = new RTCDateTimeSettingsViewModel(dateTimeSettings, scanResultViewModel);
        }

        protected override void OnDisappearing()
        {
            viewModel.RTCDateTimeSettingsModel.IsDataPolling = false;

            // The null-conditional call skips disposal when no subscription was set.
            viewModel.TXNotificationSubscription?.Dispose();
        }
    }
}
