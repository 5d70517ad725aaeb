/*
 * Lets the user edit three saved theme colours with one colour picker and turn a custom theme on
 * or off. The picker's index picks which setting the colour picker shows: 0 text, 1 start, 2 end.
 * Colour edits are saved back as hex to that setting, and the theme is reapplied. Handlers are
 * attached on appearing and detached on disappearing, so each visit starts on the text colour.
 */
using MyCadence.Helpers;
using Spillman.Xamarin.Forms.ColorPicker;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MyCadence.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ThemesPage : ContentPage
    {
        /// <summary>
        /// View model of the colour picker control, read from its binding context each time the
        /// page appears.
        /// </summary>
        ColorPickerViewModel cpmvm;

        public ThemesPage()
        {
            InitializeComponent();
            SwitchCustomTheme.IsToggled = Settings.CustomTheme;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            TheTheme.SetTheme();
            // Set before the handler is attached, so this reset does not itself reload a colour.
            PickerTheme.SelectedIndex = 0;
            PickerTheme.SelectedIndexChanged += PickerTheme_SelectedIndexChanged;
            cpmvm = ColorPickerTheme.BindingContext as ColorPickerViewModel;
            // Loaded before subscribing, so showing the saved colour is not saved back as an edit.
            cpmvm.Color = Color.FromHex(Settings.TextColor);
            cpmvm.PropertyChanged += Cpmvm_PropertyChanged;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            cpmvm.PropertyChanged -= Cpmvm_PropertyChanged;
            PickerTheme.SelectedIndexChanged -= PickerTheme_SelectedIndexChanged;
        }

        void PickerTheme_SelectedIndexChanged(object sender, EventArgs e)
        {
            switch (PickerTheme.SelectedIndex)
            {
                case 0:
                    cpmvm.Color = Color.FromHex(Settings.TextColor);
                    break;
                case 1:
                    cpmvm.Color = Color.FromHex(Settings.StartColor);
                    break;
                case 2:
                    cpmvm.Color = Color.FromHex(Settings.EndColor);
                    break;
            }
        }

        void Cpmvm_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Other view model properties are ignored, and only a colour change is saved.
            if (e.PropertyName != "Color")
            {
                return;
            }

            switch (PickerTheme.SelectedIndex)
            {
                case 0:
                    Settings.TextColor = cpmvm.Color.ToHex();
                    break;
                case 1:
                    Settings.StartColor = cpmvm.Color.ToHex();
                    break;
                case 2:
                    Settings.EndColor = cpmvm.Color.ToHex();
                    break;
            }
            // Reapplied after each saved colour so the change shows at once.
            TheTheme.SetTheme();
        }

        void Switch_Toggled(object sender, ToggledEventArgs e)
        {
            Settings.CustomTheme = SwitchCustomTheme.IsToggled;
            TheTheme.SetTheme();
        }
    }
}
