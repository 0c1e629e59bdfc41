using System;
using System.IO;
using System.Linq;
using System.Threading;
using Acr.UserDialogs;
using GalreVo;
using GalreVo.Console;
using Plugin.BluetoothLE;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalreVo.Tests
{
    /// <summary>Starts the app as the head does, on a clean screen, with fresh meters in range.</summary>
    public abstract class AppTest
    {
        protected readonly StringWriter Screen = new StringWriter();
        protected readonly App App;

        protected AppTest()
        {
            Alert alert;
            while ((alert = ConsoleRenderer.NextAlert(0)) != null) alert.Answer(false);
            while (PopupNavigation.Instance.PopupStack.Count > 0) PopupNavigation.Instance.PopAsync();
            CrossBleAdapter.Current.SetAdapterState(true);
            lock (CrossBleAdapter.InRange)
            {
                CrossBleAdapter.InRange.Clear();
                CrossBleAdapter.InRange.Add(new FlowMeter("FAC"));
                CrossBleAdapter.InRange.Add(new FlowMeter("RT50"));
            }
            lock (UserDialogs.Shown) UserDialogs.Shown.Clear();
            ConsoleRenderer.Out = TextWriter.Synchronized(Screen);
            App = Program.Start();
        }

        protected INavigation Navigation => App.MainPage.Navigation;

        protected static FlowMeter Meter(string type) => CrossBleAdapter.InRange.First(m => m.Type == type);

        /// <summary>Waits for the alert on top of the screen and checks its title.</summary>
        protected static Alert AlertTitled(string title)
        {
            var alert = ConsoleRenderer.NextAlert();
            Assert.NotNull(alert);
            Assert.Equal(title, alert.Title);
            return alert;
        }

        protected static void Eventually(Func<bool> condition, int timeoutMilliseconds = 10000)
        {
            for (var waited = 0; !condition(); waited += 20)
            {
                Assert.True(waited < timeoutMilliseconds, "timed out");
                Thread.Sleep(20);
            }
        }

        protected static bool Toasted(string message)
        {
            lock (UserDialogs.Shown) return UserDialogs.Shown.Contains("toast: " + message);
        }
    }
}
