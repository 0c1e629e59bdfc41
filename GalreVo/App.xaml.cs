/*
 * Xamarin.Forms application entry point that loads its XAML, sets a navigation root page, and
 * checks Bluetooth status when the app starts.
 */
using GalreVo.Helper;
using GalreVo.Interface;
using GalreVo.Views;
using Xamarin.Forms;

namespace GalreVo
{
    public partial class App : Application
    {
        public App()
        {
            InitializeComponent();
            DependencyService.Get<IAppInfoProvider>();
            // Wrapping MainPage in a NavigationPage gives it a navigation stack for pushing
            // further pages.
            MainPage = new NavigationPage(new MainPage());
        }

        protected override void OnStart()
        {
            // Runs only on start, not when the app resumes from sleep.
            DeviceHelper.CheckMobileBluetoothStatus();
        }

        protected override void OnSleep()
        {
        }

        protected override void OnResume()
        {
        }
    }
}
