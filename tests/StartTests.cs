/*
 * Drives the app's start screen through its view model and checks navigation setup, the about
 * alert, link opening and the contact section toggle. Each test reaches the view model through
 * Main, the binding context of the root page on the navigation stack.
 */
using GalreVo.ViewModels;
using GalreVo.Views;
using Xamarin.Forms;
using Xunit;

namespace GalreVo.Tests
{
    public class StartTests : AppTest
    {
        /// <summary>
        /// The cast fails the test with an exception if the root page is bound to another view
        /// model type.
        /// </summary>
        private AdapterScanViewModel Main => (AdapterScanViewModel)Navigation.NavigationStack[0].BindingContext;

        [Fact]
        public void StartsOnMainPageWithItsDeclaredViewModel()
        {
            Assert.IsType<NavigationPage>(App.MainPage);
            Assert.IsType<MainPage>(Assert.Single(Navigation.NavigationStack));
            Assert.True(Main.AdapterStatus);
        }

        [Fact]
        public void AboutAppShowsTheHeadsVersion()
        {
            Main.AboutAppCommand.Execute(null);

            var alert = AlertTitled("Brightwater Mobile Toolkit");
            Assert.EndsWith("Version: 1.0.0", alert.Message);
            alert.Answer(false);
        }

        [Fact]
        public void SocialLinksOpenTheirPages()
        {
            Main.FBPageCommand.Execute(null);
            Main.YouTubeCommand.Execute(null);
            Main.LinkedinPageCommand.Execute(null);
            Main.TwitterPageCommand.Execute(null);

            // Newlines become "|" so the four opens compare as one string; the trailing "|" means
            // each recorded line ends with a newline, kept in command order.
            Assert.Equal(
                "open https://www.facebook.com/brightwatercompany/|open https://www.youtube.com/user/BrightwaterCompany|" +
                "open https://www.linkedin.com/company/brightwater-company/|open https://twitter.com/BrightwaterCompany|",
                Screen.ToString().Replace(System.Environment.NewLine, "|"));
        }

        [Fact]
        public void GetInTouchShowsTheContactSectionAndCloseHidesIt()
        {
            Main.GetInTouchCommand.Execute(null);
            Assert.True(Main.IsSendEmailVisible);
            Assert.Equal(18, Main.FontSizeHeaderText);
            Assert.Equal(150, Main.LandingPageTextLayoutHeight);

            // Closing must restore both layout values rather than leave the reduced ones set on
            // opening.
            Main.CloseEmailSectionCommand.Execute(null);
            Assert.False(Main.IsSendEmailVisible);
            Assert.Equal(22, Main.FontSizeHeaderText);
            Assert.Equal(180, Main.LandingPageTextLayoutHeight);
        }
    }
}
