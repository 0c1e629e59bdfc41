/*
 * Page that binds to a new scan view model and, when hidden, disposes and clears that model's scan
 * subscription.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using GalreVo.ViewModels;

namespace GalreVo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeviceScanPage : ContentPage
    {
        private ViewModels.DeviceScanViewModel viewModel;

        public DeviceScanPage()
        {
            InitializeComponent();
            BindingContext = viewModel = new DeviceScanViewModel();
        }

        protected override void OnDisappearing()
        {
            // Clearing the subscription after disposing it means a later disappearance skips
            // disposal through the null check.
            viewModel.ScanSubscription?.Dispose();
            viewModel.ScanSubscription = null;
        }
    }
}
