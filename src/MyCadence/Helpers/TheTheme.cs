/*
 * Pushes theme choices into the application's resource dictionary and the status bar. SetTheme
 * first sets the app theme from settings. It then fills TextColor, BackgroundStart and
 * BackgroundEnd, either from the custom hex colours or from existing window resources chosen by
 * the current theme. SetStatusBar reads BackgroundStart back, so on the cadence page it depends on
 * SetTheme having run first.
 */
using System;
using Xamarin.Forms;

namespace MyCadence.Helpers
{
    public static class TheTheme
    {
        public static void SetTheme()
        {
            var app = Application.Current;
            app.UserAppTheme = (OSAppTheme)Settings.Theme;

            var resources = app.Resources;
            var dark = app.RequestedTheme == OSAppTheme.Dark;
            if (Settings.CustomTheme)
            {
                resources["TextColor"] = Color.FromHex(Settings.TextColor);
                resources["BackgroundStart"] = Color.FromHex(Settings.StartColor);
                resources["BackgroundEnd"] = Color.FromHex(Settings.EndColor);
            }
            else
            {
                resources["TextColor"] = resources[dark ? "WindowForegroundColorDark" : "WindowBackgroundColorDark"];
                resources["BackgroundStart"] = resources[dark ? "WindowBackgroundColorDark" : "WindowBackgroundColor"];
                resources["BackgroundEnd"] = resources["TheOrange"];
            }
        }

        // The Cadence page's background start while it shows, the window colour after it.
        public static void SetStatusBar(bool cadencePage)
        {
            var dark = Application.Current.RequestedTheme == OSAppTheme.Dark;
            var color = (Color)Application.Current.Resources[cadencePage ? "BackgroundStart" : dark ? "WindowBackgroundColorDark" : "WindowBackgroundColor"];

            // Converts a 0 to 1 colour channel to 0 to 255. For example, 0.5 gives 127.5, which
            // rounds to even, 128.
            int Byte(double value) => (int)Math.Round(value * 255);
            DependencyService.Get<IEnvironment>().SetStatusBarColor(
                System.Drawing.Color.FromArgb(Byte(color.A), Byte(color.R), Byte(color.G), Byte(color.B)),
                color.Luminosity > 0.5);
        }
    }
}
