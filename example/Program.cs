// The platform head, in the place of GalreVo.Android: it registers the platform services, starts the app,
// and shows it on the console renderer, which stands in for the phone's screen.
using GalreVo.Interface;
using Xamarin.Forms;

namespace GalreVo.Console
{
    public static class Program
    {
        /// <summary>Starts the app as the platform does: services first, then App, then its start.</summary>
        public static App Start()
        {
            DependencyService.Register<IAppInfoProvider, AppInfoProvider>();
            DependencyService.Register<ICloseApplication, CloseApplication>();
            var app = new App();
            app.SendStart();
            return app;
        }

        public static void Main()
        {
            Start();
            ConsoleRenderer.Run(System.Console.In);
        }
    }

    public class AppInfoProvider : IAppInfoProvider
    {
        public string VersionName => typeof(Program).Assembly.GetName().Version.ToString(3);
    }

    public class CloseApplication : ICloseApplication
    {
        /// <summary>True once the app asked to be closed.</summary>
        public static bool Closed { get; private set; }

        public void Close()
        {
            Closed = true;
            ConsoleRenderer.Stop();
        }
    }
}
