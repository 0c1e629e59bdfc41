/*
 * Binds the page to a view model built from the display settings and scan-result models, then
 * disposes that view model's notification subscription when the page leaves the screen.
 */
using GalreVo.Models;
using GalreVo.ViewModels;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GalreVo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DisplaySettingsPage : ContentPage
    {
        DisplaySettingsViewModel viewModel;

        public DisplaySettingsPage(DisplaySettingsModel displaySettingsModel, ScanResultViewModel scanResultViewModel)
        {
            InitializeComponent();

            // The field keeps the same instance so OnDisappearing can reach its subscription.
            BindingContext = viewModel = new DisplaySettingsViewModel(displaySettingsModel, scanResultViewModel);
        }

        protected override void OnDisappearing()
        {
            // The null-conditional call skips disposal when no subscription exists.
            viewModel.TXNotificationSubscription?.Dispose();
        }
    }
}
