/*
 * Code-behind for a page whose shop button opens a web search for Bluetooth cadence sensors in the
 * browser.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MyCadence.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BuyPage : ContentPage
    {
        public BuyPage()
        {
            InitializeComponent();
        }

        private async void ButtonShop_Clicked(object sender, EventArgs e)
        {
            await Browser.OpenAsync("https://www.amazon.com/s?k=bluetooth+cadence+sensor");
        }
    }
}
