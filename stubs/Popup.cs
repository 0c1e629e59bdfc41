// Stand-in for Rg.Plugins.Popup: popup pages shown over the current page, on a stack of their own.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Contracts;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Pages
{
    public class PopupPage : ContentPage
    {
        public bool IsAnimationEnabled { get; set; } = true;

        public bool CloseWhenBackgroundIsClicked { get; set; }

        protected virtual void OnAppearingAnimationEnd() { }

        protected virtual void OnDisappearingAnimationBegin() { }

        internal void SendAppearingAnimationEnd() => OnAppearingAnimationEnd();

        internal void SendDisappearingAnimationBegin() => OnDisappearingAnimationBegin();
    }
}

namespace Rg.Plugins.Popup.Contracts
{
    public interface IPopupNavigation
    {
        IReadOnlyList<PopupPage> PopupStack { get; }
        Task PushAsync(PopupPage page, bool animate = true);
        Task PopAsync(bool animate = true);
    }
}

namespace Rg.Plugins.Popup.Services
{
    public static class PopupNavigation
    {
        public static IPopupNavigation Instance { get; } = new Navigation();

        private sealed class Navigation : IPopupNavigation
        {
            private readonly List<PopupPage> stack = new List<PopupPage>();

            public IReadOnlyList<PopupPage> PopupStack { get { lock (stack) return stack.ToList(); } }

            /// <summary>
            /// The animate flag and IsAnimationEnabled are ignored, so the page appears and its
            /// appearing-animation end runs at once. Rg.Plugins.Popup plays the animation between
            /// those two steps.
            /// </summary>
            public Task PushAsync(PopupPage page, bool animate = true)
            {
                lock (stack) stack.Add(page);
                page.SendAppearing();
                page.SendAppearingAnimationEnd();
                return Task.CompletedTask;
            }

            public Task PopAsync(bool animate = true)
            {
                PopupPage page;
                lock (stack)
                {
                    if (stack.Count == 0) return Task.CompletedTask;
                    page = stack[stack.Count - 1];
                    stack.RemoveAt(stack.Count - 1);
                }
                page.SendDisappearingAnimationBegin();
                page.SendDisappearing();
                return Task.CompletedTask;
            }
        }
    }
}
