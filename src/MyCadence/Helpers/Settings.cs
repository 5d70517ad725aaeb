/*
 * Exposes each stored setting as a static property that reads and writes Preferences directly,
 * keyed by the property's own name. Nothing is cached in this class, so a get returns whatever the
 * last set stored. The second argument of each Get is the value returned while that key has never
 * been set, such as 150 for FontSize or 3 for SensorTimeout.
 */
using System;
using Xamarin.Essentials;

namespace MyCadence.Helpers
{
    public static class Settings
    {
        public static bool IsPro
        {
            get => Preferences.Get(nameof(IsPro), false);
            set => Preferences.Set(nameof(IsPro), value);
        }

        public static string DeviceId
        {
            get => Preferences.Get(nameof(DeviceId), string.Empty);
            set => Preferences.Set(nameof(DeviceId), value);
        }

        public static string DeviceName
        {
            get => Preferences.Get(nameof(DeviceName), "Cadence");
            set => Preferences.Set(nameof(DeviceName), value);
        }

        public static string CharacteristicId
        {
            get => Preferences.Get(nameof(CharacteristicId), string.Empty);
            set => Preferences.Set(nameof(CharacteristicId), value);
        }

        public static bool ShowAverage
        {
            get => Preferences.Get(nameof(ShowAverage), false);
            set => Preferences.Set(nameof(ShowAverage), value);
        }

        public static bool ShowRotations
        {
            get => Preferences.Get(nameof(ShowRotations), false);
            set => Preferences.Set(nameof(ShowRotations), value);
        }

        public static bool ShowTime
        {
            get => Preferences.Get(nameof(ShowTime), false);
            set => Preferences.Set(nameof(ShowTime), value);
        }

        public static int FontSize
        {
            get => Preferences.Get(nameof(FontSize), 150);
            set => Preferences.Set(nameof(FontSize), value);
        }

        // Seconds without a new crank event before the cadence reads 0.
        public static int SensorTimeout
        {
            // CadenceMeasurement.TryParseData compares this with the seconds since the last new
            // crank event. With the default of 3, a sensor that repeats the same event time for 3
            // s or more yields 0 rpm instead of the last value.
            get => Preferences.Get(nameof(SensorTimeout), 3);
            set => Preferences.Set(nameof(SensorTimeout), value);
        }

        public static int Usage
        {
            get => Preferences.Get(nameof(Usage), 0);
            set => Preferences.Set(nameof(Usage), value);
        }

        public static bool DebugMode
        {
            // Logger copies this only in Init, so a change reaches the logger at the next Init
            // unless Logger.DebugMode is set as well.
            get => Preferences.Get(nameof(DebugMode), false);
            set => Preferences.Set(nameof(DebugMode), value);
        }

        // 0 system, 1 light, 2 dark.
        public static int Theme
        {
            // TheTheme.SetTheme casts this number straight to OSAppTheme and assigns it to
            // Application.UserAppTheme.
            get => Preferences.Get(nameof(Theme), 0);
            set => Preferences.Set(nameof(Theme), value);
        }

        public static string ProPrice
        {
            get => Preferences.Get(nameof(ProPrice), string.Empty);
            set => Preferences.Set(nameof(ProPrice), value);
        }

        public static DateTime ProPriceDate
        {
            // DateTime.MinValue is returned until a price date has been stored.
            get => Preferences.Get(nameof(ProPriceDate), DateTime.MinValue);
            set => Preferences.Set(nameof(ProPriceDate), value);
        }

        public static bool CustomTheme
        {
            // When true, TheTheme.SetTheme parses the three hex colours below with Color.FromHex
            // instead of copying the built-in window resources.
            get => Preferences.Get(nameof(CustomTheme), false);
            set => Preferences.Set(nameof(CustomTheme), value);
        }

        public static string TextColor
        {
            get => Preferences.Get(nameof(TextColor), "#FFFFFF");
            set => Preferences.Set(nameof(TextColor), value);
        }

        public static string StartColor
        {
            get => Preferences.Get(nameof(StartColor), "#DF6E57");
            set => Preferences.Set(nameof(StartColor), value);
        }

        public static string EndColor
        {
            get => Preferences.Get(nameof(EndColor), "#2E2545");
            set => Preferences.Set(nameof(EndColor), value);
        }
    }
}
