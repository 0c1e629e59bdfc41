// Stand-ins for the phone's plug-ins Acr.UserDialogs, Plugin.Connectivity, Plugin.Clipboard and Plugin.Geolocator.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Acr.UserDialogs
{
    public interface IUserDialogs
    {
        void Toast(string message);
        void Alert(string message, string title = null, string okText = null);
    }

    public static class UserDialogs
    {
        public static IUserDialogs Instance { get; } = new Dialogs();

        /// <summary>What the dialogs showed, oldest first.</summary>
        public static List<string> Shown { get; } = new List<string>();

        private sealed class Dialogs : IUserDialogs
        {
            public void Toast(string message) => Show("toast: " + message);

            /// <summary>
            /// The okText argument is ignored. Acr.UserDialogs uses it as the label of the dialog's
            /// button.
            /// </summary>
            public void Alert(string message, string title = null, string okText = null) => Show("alert: " + (title == null ? message : title + ": " + message));

            private static void Show(string text)
            {
                lock (Shown) Shown.Add(text);
                ConsoleRenderer.Print(text);
            }
        }
    }
}

namespace Plugin.Connectivity
{
    public interface IConnectivity
    {
        /// <summary>
        /// IsConnected here starts as true and can be set. In Plugin.Connectivity it is read-only
        /// and reports the device's actual network state.
        /// </summary>
        bool IsConnected { get; set; }
    }

    public static class CrossConnectivity
    {
        public static IConnectivity Current { get; } = new Connectivity();

        private sealed class Connectivity : IConnectivity
        {
            public bool IsConnected { get; set; } = true;
        }
    }
}

namespace Plugin.Clipboard
{
    public interface IClipboard
    {
        void SetText(string text);
        string GetText();
    }

    public static class CrossClipboard
    {
        public static IClipboard Current { get; } = new Clipboard();

        private sealed class Clipboard : IClipboard
        {
            private string text;

            public void SetText(string value) => text = value;

            public string GetText() => text;
        }
    }
}

namespace Plugin.Geolocator.Abstractions
{
    public class Position { }

    public class Address
    {
        public string CountryCode { get; set; }
    }

    public interface IGeolocator
    {
        double DesiredAccuracy { get; set; }
        bool IsGeolocationAvailable { get; }
        bool IsGeolocationEnabled { get; }
        Task<Position> GetLastKnownLocationAsync();
        Task<Position> GetPositionAsync(TimeSpan? timeout = null, CancellationToken? token = null, bool includeHeading = false);
        Task<IEnumerable<Address>> GetAddressesForPositionAsync(Position position);
    }
}

namespace Plugin.Geolocator
{
    using Plugin.Geolocator.Abstractions;

    public static class CrossGeolocator
    {
        public static bool IsSupported => true;

        public static IGeolocator Current { get; } = new Geolocator();

        // This machine has no GPS: location is never available.
        private sealed class Geolocator : IGeolocator
        {
            public double DesiredAccuracy { get; set; }

            public bool IsGeolocationAvailable => false;

            public bool IsGeolocationEnabled => false;

            public Task<Position> GetLastKnownLocationAsync() => Task.FromResult<Position>(null);

            public Task<Position> GetPositionAsync(TimeSpan? timeout = null, CancellationToken? token = null, bool includeHeading = false)
                => Task.FromException<Position>(new InvalidOperationException("Location is not available."));

            public Task<IEnumerable<Address>> GetAddressesForPositionAsync(Position position)
                => Task.FromResult<IEnumerable<Address>>(new Address[0]);
        }
    }
}
