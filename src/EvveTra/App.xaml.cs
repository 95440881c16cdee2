using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EvveTra
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App : Application
    {
        public App()
        {
            InitializeComponent();
            // MainPage hides the navigation bar; the other pages are shown modally.
            MainPage = new NavigationPage(new MainPage());
        }
    }
}
