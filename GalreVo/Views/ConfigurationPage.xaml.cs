/*
 * Popup that binds to a view model built from a scan result and screen name, turning its TX
 * notifications on once the popup has appeared and off as it begins to close.
 */
using GalreVo.ViewModels;

using Rg.Plugins.Popup.Pages;
using GalreVo.Constants;
using Xamarin.Forms.Xaml;

namespace GalreVo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ConfigurationPage : PopupPage
    {
        /// <summary>
        /// Kept alongside BindingContext so the appearing and disappearing hooks reach the same
        /// instance the XAML binds to.
        /// </summary>
        private ConfigurationViewModel configurationViewModel;

        public ConfigurationPage(ScanResultViewModel scanResultViewModel, ScreenName screenName = ScreenName.Default)
        {
            InitializeComponent();

            //  Disable default animation
            this.IsAnimationEnabled = false;

            //  Dismiss popup when background clicked
            this.CloseWhenBackgroundIsClicked = true;

            //  Add ConfigurationViewModel for this ConfigurationPage
            this.BindingContext = configurationViewModel = new ConfigurationViewModel(scanResultViewModel, screenName);
        }

        protected override void OnAppearingAnimationEnd()
        {
            configurationViewModel.EnableTXNotifications();
        }

        /// <summary>
        /// Pairs with the enable call above, so notifications stop as soon as the popup starts to
        /// leave.
        /// </summary>
        protected override void OnDisappearingAnimationBegin()
        {
            configurationViewModel.DisableTXNotifications();
        }
    }
}
