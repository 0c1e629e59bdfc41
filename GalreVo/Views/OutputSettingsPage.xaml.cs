/*
 * Shows the output settings screen, binding it to a view model built from the given settings and
 * scan result, and disposes that view model's notification subscription when the page disappears.
 */
using GalreVo.Models;
using GalreVo.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace GalreVo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class OutputSettingsPage : ContentPage
    {
        readonly OutputSettingsViewModel viewModel;
        public OutputSettingsPage(OutputSettingsModel outputSettingsModel,ScanResultViewModel scanResultViewModel)
        {
            InitializeComponent();
            On<iOS>().SetUseSafeArea(true);
            // The view model is also kept in a field so OnDisappearing can reach its subscription.
            BindingContext = viewModel = new OutputSettingsViewModel(outputSettingsModel, scanResultViewModel);

        }


        protected override void OnDisappearing()
        {
            // The null-conditional call skips disposal when no subscription is set.
            viewModel.TXNotificationSubscription?.Dispose();
        }
    }
}
