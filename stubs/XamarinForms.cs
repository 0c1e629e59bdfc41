// Stand-in for Xamarin.Forms, the host program: pages, navigation, alerts and commands as GalreVo calls them.
// The screen it draws on is ConsoleRenderer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Xamarin.Forms
{
    public enum FontAttributes { None = 0, Bold = 1, Italic = 2 }

    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    public class Command : ICommand
    {
        private readonly Action<object> execute;

        public Command(Action execute) : this(_ => execute()) { }

        public Command(Action<object> execute) { this.execute = execute; }

        /// <summary>
        /// CanExecute is always true and CanExecuteChanged keeps no handlers. Xamarin.Forms'
        /// Command takes a canExecute delegate and raises this event from ChangeCanExecute.
        /// </summary>
        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => execute(parameter);
    }

    public sealed class Command<T> : Command
    {
        // As in Xamarin.Forms, a parameter of another type is ignored.
        public Command(Action<T> execute) : base(o => { if (o is T || (o == null && default(T) == null)) execute((T)o); }) { }
    }

    public static class DependencyService
    {
        private static readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        public static void Register<T, TImpl>() where TImpl : class, T, new()
        {
            // The service is created here, at registration. Xamarin.Forms creates it on the first
            // Get instead.
            lock (services) services[typeof(T)] = new TImpl();
        }

        public static T Get<T>() where T : class
        {
            lock (services) return services.TryGetValue(typeof(T), out var service) ? (T)service : null;
        }
    }

    public static class Device
    {
        /// <summary>
        /// This is fixed at Android on every machine. In Xamarin.Forms it reports the platform the
        /// app actually runs on.
        /// </summary>
        public const string RuntimePlatform = "Android";

        /// <summary>
        /// The action runs at once on the calling thread, before this returns. Xamarin.Forms
        /// instead queues it for the main thread and may return before it runs.
        /// </summary>
        public static void BeginInvokeOnMainThread(Action action) => action();

        public static void OpenUri(Uri uri) => ConsoleRenderer.Print("open " + uri);
    }

    public class Application
    {
        public static Application Current { get; set; }

        public Application() { Current = this; }

        public Page MainPage { get; set; }

        /// <summary>Called by the platform head when the app starts.</summary>
        public void SendStart() => OnStart();

        protected virtual void OnStart() { }

        /// <summary>
        /// Nothing in this stub calls OnSleep or OnResume. Xamarin.Forms calls them when the app
        /// goes to the background and comes back.
        /// </summary>
        protected virtual void OnSleep() { }

        protected virtual void OnResume() { }

        protected void InitializeComponent() => XamlView.Load(this);
    }

    public class Page
    {
        private object bindingContext;

        internal XamlView View { get; set; }

        public object BindingContext
        {
            get => bindingContext;
            set { bindingContext = value; View?.Bind(); }
        }

        public virtual INavigation Navigation => (Application.Current?.MainPage as NavigationPage)?.Navigation;

        public event EventHandler Appearing;

        public event EventHandler Disappearing;

        protected virtual void OnAppearing() { }

        protected virtual void OnDisappearing() { }

        internal void SendAppearing()
        {
            OnAppearing();
            Appearing?.Invoke(this, EventArgs.Empty);
        }

        internal void SendDisappearing()
        {
            OnDisappearing();
            Disappearing?.Invoke(this, EventArgs.Empty);
        }

        public Task DisplayAlert(string title, string message, string cancel) => ConsoleRenderer.ShowAlert(title, message, null, cancel);

        public Task<bool> DisplayAlert(string title, string message, string accept, string cancel) => ConsoleRenderer.ShowAlert(title, message, accept, cancel);

        protected void InitializeComponent() => XamlView.Load(this);

        public PlatformConfiguration.IPlatformElementConfiguration<T, Page> On<T>() where T : PlatformConfiguration.IConfigPlatform
            => new PlatformConfiguration.PlatformElementConfiguration<T, Page>(this);
    }

    public class ContentPage : Page { }

    public interface INavigation
    {
        IReadOnlyList<Page> NavigationStack { get; }
        IReadOnlyList<Page> ModalStack { get; }
        Task PushAsync(Page page);
        Task PushAsync(Page page, bool animated);
        Task<Page> PopAsync();
        Task<Page> PopAsync(bool animated);
        Task PushModalAsync(Page page, bool animated);
        Task<Page> PopModalAsync(bool animated);
    }

    public class NavigationPage : Page
    {
        private readonly Stacks stacks;

        public NavigationPage(Page root) { stacks = new Stacks(root); }

        public override INavigation Navigation => stacks;

        /// <summary>The page that is shown: the top modal page, else the top of the navigation stack.</summary>
        internal Page CurrentPage => stacks.Top;

        private sealed class Stacks : INavigation
        {
            private readonly List<Page> navigation = new List<Page>();
            private readonly List<Page> modal = new List<Page>();

            public Stacks(Page root) { navigation.Add(root); }

            public IReadOnlyList<Page> NavigationStack { get { lock (this) return navigation.ToList(); } }

            public IReadOnlyList<Page> ModalStack { get { lock (this) return modal.ToList(); } }

            internal Page Top { get { lock (this) return modal.Count > 0 ? modal[modal.Count - 1] : navigation[navigation.Count - 1]; } }

            public Task PushAsync(Page page) => PushAsync(page, true);

            /// <summary>
            /// The animated flag is ignored, and the returned task is already complete.
            /// </summary>
            public Task PushAsync(Page page, bool animated) => Push(navigation, page);

            public Task PushModalAsync(Page page, bool animated) => Push(modal, page);

            public Task<Page> PopAsync() => PopAsync(true);

            public Task<Page> PopAsync(bool animated) => Pop(navigation, 1);

            public Task<Page> PopModalAsync(bool animated) => Pop(modal, 0);

            private Task Push(List<Page> stack, Page page)
            {
                Page previous;
                lock (this)
                {
                    previous = Top;
                    stack.Add(page);
                }
                previous.SendDisappearing();
                page.SendAppearing();
                return Task.CompletedTask;
            }

            private Task<Page> Pop(List<Page> stack, int keep)
            {
                Page page;
                lock (this)
                {
                    if (stack.Count <= keep) return Task.FromResult<Page>(null);
                    page = stack[stack.Count - 1];
                    stack.RemoveAt(stack.Count - 1);
                }
                page.SendDisappearing();
                Top.SendAppearing();
                return Task.FromResult(page);
            }
        }
    }

    namespace Xaml
    {
        public enum XamlCompilationOptions { Skip = 1, Compile = 2 }

        [AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly | AttributeTargets.Module)]
        public sealed class XamlCompilationAttribute : Attribute
        {
            public XamlCompilationAttribute(XamlCompilationOptions options) { }
        }
    }

    namespace PlatformConfiguration
    {
        public interface IConfigPlatform { }

        public sealed class iOS : IConfigPlatform { }

        public interface IPlatformElementConfiguration<TPlatform, TElement> where TPlatform : IConfigPlatform
        {
            TElement Element { get; }
        }

        internal sealed class PlatformElementConfiguration<TPlatform, TElement> : IPlatformElementConfiguration<TPlatform, TElement> where TPlatform : IConfigPlatform
        {
            public PlatformElementConfiguration(TElement element) { Element = element; }

            public TElement Element { get; }
        }

        namespace iOSSpecific
        {
            public static class Page
            {
                // The safe area is an iOS notch setting: nothing to do on this screen.
                public static IPlatformElementConfiguration<iOS, Forms.Page> SetUseSafeArea(this IPlatformElementConfiguration<iOS, Forms.Page> config, bool value) => config;
            }
        }
    }
}
