/*
 * Roots navigation at the cadence page, and on start applies the saved theme before resetting the
 * support log from settings.
 */
using MyCadence.Helpers;
using MyCadence.Views;
using Xamarin.Forms;

namespace MyCadence
{
    public partial class App : Application
    {
        public App()
        {
            InitializeComponent();

            MainPage = new NavigationPage(new CadencePage());
        }

        protected override void OnStart()
        {
            TheTheme.SetTheme();
            Logger.Init();
        }
    }
}
