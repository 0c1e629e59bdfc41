/*
 * Xamarin.Forms page that builds a LinearizerDataViewModel from a linearizer data model and scan
 * results, binds it, and disposes the view model's notification subscription when the page
 * disappears.
 */
using System.Reactive;
using System.Reactive.Linq;
using GalreVo.Models;
using GalreVo.ViewModels;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GalreVo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LinearizerPage : ContentPage
    {
        private LinearizerDataViewModel viewModel;
        public LinearizerPage(LinearizerDataModel linearizerDataModel, ScanResultViewModel scanResultViewModel)
        {
            InitializeComponent();
            // The view model is kept in a field so OnDisappearing can reach its subscription.
            this.BindingContext = viewModel = new LinearizerDataViewModel(linearizerDataModel, scanResultViewModel);
        }

        protected override void OnDisappearing()
        {
            // The null-conditional skips disposal when no subscription was set.
            viewModel.TXNotificationSubscription?.Dispose();
        }       
    }
}
