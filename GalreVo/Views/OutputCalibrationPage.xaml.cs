using GalreVo.Models;
using GalreVo.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GalreVo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class OutputCalibrationPage : ContentPage
    {
        OutputCalibrationViewModel viewModel;
        public OutputCalibrationPage(CalibrationModel calibrationModel, ScanResultViewModel scanResultViewModel)
        {
            InitializeComponent();
            // The view model is kept in a field as well as set as the binding context, so that
            // OnDisappearing can reach its subscription.
            this.BindingContext = viewModel = new OutputCalibrationViewModel(calibrationModel, scanResultViewModel);
        }

        protected override void OnDisappearing()
        {
            // Ends the view model's TX notification subscription when the page leaves the screen;
            // the null check skips this when no subscription exists.
            viewModel.TXNotificationSubscription?.Dispose();
        }
    }
}
