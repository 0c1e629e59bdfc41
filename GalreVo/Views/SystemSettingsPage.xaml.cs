/*
 * Shows the system settings screen, binding it to a view model built from the passed models and
 * releasing that model's TXNotificationSubscription when the page leaves view.
 */
using GalreVo.Models;
using GalreVo.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GalreVo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SystemSettingsPage : ContentPage
    {
        SystemSettingsViewModel viewModel;

        public SystemSettingsPage(SystemSettingsModel systemSettingsModel, ScanResultViewModel scanResultViewModel)
        {
            InitializeComponent();
            // Kept in a field so OnDisappearing can reach the view model later.
            BindingContext = viewModel = new SystemSettingsViewModel(systemSettingsModel, scanResultViewModel);
        }

        protected override void OnDisappearing()
        {
            // The null-conditional call lets the page disappear without error when no subscription
            // was set.
            viewModel.TXNotificationSubscription?.Dispose();
        }
    }    
}
