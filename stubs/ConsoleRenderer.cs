// Part of the Xamarin.Forms stand-in: the phone's screen and the user's fingers, on the console.
// It shows the top page (popup, else modal, else navigation page) with its bound values and taps, and works it from typed lines.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Services;

namespace Xamarin.Forms
{
    public sealed class Alert
    {
        private readonly TaskCompletionSource<bool> answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        internal Alert(string title, string message, string accept, string cancel)
        {
            Title = title;
            Message = message;
            Accept = accept;
            Cancel = cancel;
        }

        public string Title { get; }
        public string Message { get; }
        public string Accept { get; }
        public string Cancel { get; }
        internal Task<bool> Answered => answer.Task;

        /// <summary>Taps the accept button (true) or the cancel button (false).</summary>
        public void Answer(bool accept)
        {
            ConsoleRenderer.Remove(this);
            answer.TrySetResult(accept);
        }

        public override string ToString() => $"{Title}: {Message} [{(Accept == null ? Cancel : Accept + "/" + Cancel)}]";
    }

    public static class ConsoleRenderer
    {
        private static readonly List<Alert> alerts = new List<Alert>();
        private static bool running;

        public static TextWriter Out { get; set; } = Console.Out;

        public static void Print(string text)
        {
            lock (alerts) Out.WriteLine(text);
        }

        internal static Task<bool> ShowAlert(string title, string message, string accept, string cancel)
        {
            var alert = new Alert(title, message, accept, cancel);
            lock (alerts) alerts.Add(alert);
            Print(alert.ToString());
            return alert.Answered;
        }

        internal static void Remove(Alert alert)
        {
            lock (alerts) alerts.Remove(alert);
        }

        /// <summary>The oldest alert that waits for an answer, waiting for one up to the timeout.</summary>
        public static Alert NextAlert(int timeoutMilliseconds = 10000)
        {
            for (var waited = 0; ; waited += 20)
            {
                lock (alerts) if (alerts.Count > 0) return alerts[0];
                if (waited >= timeoutMilliseconds) return null;
                Thread.Sleep(20);
            }
        }

        /// <summary>The page on top of the screen.</summary>
        public static Page TopPage
        {
            get
            {
                var popup = PopupNavigation.Instance.PopupStack.LastOrDefault();
                if (popup != null) return popup;
                var main = Application.Current?.MainPage;
                return main is NavigationPage navigation ? navigation.CurrentPage : main;
            }
        }

        /// <summary>Shows the screen and works it from the typed lines until the input ends.</summary>
        public static void Run(TextReader input)
        {
            running = true;
            Render();
            string line;
            while ((line = input.ReadLine()) != null)
            {
                line = line.Trim();
                Alert alert;
                lock (alerts) alert = alerts.FirstOrDefault();
                if (alert != null)
                {
                    alert.Answer(alert.Accept != null && (line.Equals(alert.Accept, StringComparison.OrdinalIgnoreCase) || line.ToLowerInvariant() == "y" || line.ToLowerInvariant() == "yes"));
                }
                else if (line.Length > 0)
                {
                    var error = Handle(line);
                    if (error != null) Print(error);
                }
                Thread.Sleep(300);
                Render();
            }
        }

        /// <summary>Ends the app when it runs on the console (the platform's finish).</summary>
        public static void Stop()
        {
            if (!running) return;
            Print("The application has closed.");
            Environment.Exit(0);
        }

        private static string Handle(string line)
        {
            var page = TopPage;
            if (line == "back")
            {
                if (PopupNavigation.Instance.PopupStack.Count > 0) PopupNavigation.Instance.PopAsync();
                else if (page.Navigation.ModalStack.Count > 0) page.Navigation.PopModalAsync(false);
                else page.Navigation.PopAsync(false);
                return null;
            }
            if (page?.View == null) return "this page has no view";
            try
            {
                var equals = line.IndexOf('=');
                var space = line.IndexOf(' ');
                if (equals > 0 && (space < 0 || equals < space)) return page.View.Set(line.Substring(0, equals).Trim(), line.Substring(equals + 1).Trim());
                return space < 0 ? page.View.Tap(line, null) : page.View.Tap(line.Substring(0, space), line.Substring(space + 1).Trim());
            }
            catch (Exception e)
            {
                return "error: " + (e.InnerException ?? e).Message;
            }
        }

        private static void Render()
        {
            var page = TopPage;
            if (page == null) return;
            var lines = new List<string> { "", "=== " + page.GetType().Name + " ===" };
            if (page.View != null) lines.AddRange(page.View.Render());
            Alert alert;
            lock (alerts) alert = alerts.FirstOrDefault();
            if (alert != null) lines.Add("alert " + alert);
            Print(string.Join(Environment.NewLine, lines));
        }
    }
}
