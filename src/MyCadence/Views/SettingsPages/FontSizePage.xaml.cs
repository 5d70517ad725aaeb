/*
 * Lets the user choose a font size with a slider that holds the stored size divided by 350. The
 * page title and a sample label follow the slider as it moves, and the size is written back to
 * Settings when the page disappears.
 */
using MyCadence.Helpers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MyCadence.Views.SettingsPages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FontSizePage : ContentPage
    {
        public FontSizePage()
        {
            InitializeComponent();

            // Scales the stored size to the slider, so a stored 35 gives 0.1.
            SliderFontSize.Value = Settings.FontSize / 350d;

            double fontSize = SliderFontSize.Value * 350;

            this.Title = $"Cadence Font Size ({(int)fontSize})";
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            LabelCadenceTest.FontSize = Settings.FontSize;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // The int cast truncates, so a slider value of 0.123 saves 43 (43.05).
            Settings.FontSize = (int)(SliderFontSize.Value * 350);
        }

        private void SliderFontSize_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            double fontSize = e.NewValue * 350;

            this.Title = $"Cadence Font Size ({(int)fontSize})";

            // Previews the size on the sample label only; nothing is saved until the page
            // disappears.
            LabelCadenceTest.FontSize = fontSize;
        }
    }
}
