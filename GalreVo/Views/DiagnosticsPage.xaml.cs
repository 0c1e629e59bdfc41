using GalreVo.Models;
using GalreVo.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GalreVo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DiagnosticsPage : ContentPage
    {
        DiagnosticsViewModel viewModel;

        /// <summary>
        /// Constructor 
        /// </summary>
        /// <param name="diagnosticsModel">DiagnosticsModel object</param>
        /// <param name="scanResultViewModel">scanResultViewModel object</param>
        public DiagnosticsPage(DiagnosticsModel diagnosticsModel, ScanResultViewModel scanResultViewModel)
        {
            InitializeComponent();
            // The field keeps this same bound instance so OnDisappearing can stop its polling and
            // subscription.
            BindingContext = viewModel = new DiagnosticsViewModel(diagnosticsModel, scanResultViewModel); //initialise viewmodel
        }

        /// <summary>
        /// Disappearing handler to turn off the polling of the raw frequency
        /// </summary>
        protected override void OnDisappearing()
        {
            viewModel.DiagnosticsModel.IsDataPolling = false;

            // The subscription may be null, so the null-conditional call skips disposal instead of
            // throwing.
            viewModel.TXNotificationSubscription?.Dispose();
            
        }
    }
}
