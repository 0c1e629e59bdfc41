/*
 * Xamarin.Forms page whose content is declared in paired XAML.
 */
using Xamarin.Forms;

namespace GalreVo.Views
{
    public partial class MainPage : ContentPage
    {
        public MainPage()
        {
            // Builds the XAML-declared content; must run before touching named elements.
            InitializeComponent();
        }
    }
}
