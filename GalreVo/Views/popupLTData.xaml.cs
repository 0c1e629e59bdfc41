using Xamarin.Forms.Xaml;
using Xamarin.Forms;
using Rg.Plugins.Popup.Pages;
using GalreVo.ViewModels;

namespace GalreVo.Views
{
    // Learn more about making custom code visible in the Xamarin.Forms previewer
    // by visiting https://aka.ms/xamarinforms-previewer
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class popupLTData : PopupPage
    {
        public popupLTData(LinearizerDataViewModel viewModel)
        {
            InitializeComponent();

            IsAnimationEnabled = false;
            // Tapping outside the popup dismisses it.
            CloseWhenBackgroundIsClicked = true;
            // XAML bindings resolve against the caller's view model once InitializeComponent has
            // built the controls.
            BindingContext = viewModel;
        }
    }
}
