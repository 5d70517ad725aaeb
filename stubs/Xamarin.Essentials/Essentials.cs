// Stand-in for Xamarin.Essentials (no registry here serves it): preferences kept in a plain file, and what the phone would
// show (browser, mail, settings screen, permission prompt) handed to the text host.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Xamarin.Essentials
{
    public static class Preferences
    {
        static readonly object gate = new object();

        // Where the preferences are kept; tests point it elsewhere.
        public static string FilePath { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "MyCadence", "preferences.txt");

        /// <summary>
        /// The whole file is read on every Get and Set, one key=value per line, split at the first
        /// '='. Xamarin.Essentials keeps preferences in the platform's own store instead.
        /// </summary>
        static Dictionary<string, string> Load() => File.Exists(FilePath)
            ? File.ReadAllLines(FilePath).Select(l => l.Split('=', 2)).ToDictionary(p => p[0], p => p[1])
            : new Dictionary<string, string>();

        public static T Get<T>(string key, T defaultValue)
        {
            lock (gate)
                return Load().TryGetValue(key, out var value) ? (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
        }

        public static void Set<T>(string key, T value)
        {
            lock (gate)
            {
                var all = Load();
                all[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath)));
                File.WriteAllLines(FilePath, all.Select(p => p.Key + "=" + p.Value));
            }
        }
    }

    public static class MainThread
    {
        public static void BeginInvokeOnMainThread(Action action) => Device.BeginInvokeOnMainThread(action);
    }

    public sealed class DevicePlatform
    {
        public static readonly DevicePlatform Android = new DevicePlatform();
    }

    public static class DeviceInfo
    {
        /// <summary>
        /// Always Android here, and Connectivity always reports Internet, unlike the real library,
        /// which reports the actual device and network.
        /// </summary>
        public static DevicePlatform Platform => DevicePlatform.Android;
    }

    public static class AppInfo
    {
        public static void ShowSettingsUI() => Console.WriteLine("[settings] the phone's settings screen opens");
    }

    public static class Browser
    {
        public static Task OpenAsync(string uri)
        {
            Console.WriteLine($"[browser] {uri}");
            return Task.CompletedTask;
        }
    }

    public class EmailMessage
    {
        public string Subject { get; set; }
        public string Body { get; set; }
        public List<string> To { get; set; }
    }

    public static class Email
    {
        public static Task ComposeAsync(EmailMessage message)
        {
            Console.WriteLine($"[email] to {string.Join(", ", message.To)}: {message.Subject}\n{message.Body}[end of email]");
            return Task.CompletedTask;
        }
    }

    public enum NetworkAccess { Internet }

    public static class Connectivity
    {
        public static NetworkAccess NetworkAccess => NetworkAccess.Internet;
    }

    public static class DeviceDisplay
    {
        public static bool KeepScreenOn { get; set; }
    }

    public static class VersionTracking
    {
        static Version Version => Application.Current.GetType().Assembly.GetName().Version;

        public static string CurrentVersion => Version.ToString(2);
        public static string CurrentBuild => Version.Build.ToString();
    }

    public enum PermissionStatus { Denied, Granted }

    public static class Permissions
    {
        public class BasePermission
        {
        }

        public class LocationWhenInUse : BasePermission
        {
        }

        // The phone keeps a permission once it is granted.
        public static Task<PermissionStatus> CheckStatusAsync<T>() where T : BasePermission =>
            Task.FromResult(Preferences.Get("Permissions." + typeof(T).Name, false) ? PermissionStatus.Granted : PermissionStatus.Denied);

        public static async Task<PermissionStatus> RequestAsync<T>() where T : BasePermission
        {
            if (await CheckStatusAsync<T>() == PermissionStatus.Granted)
                return PermissionStatus.Granted;
            // The prompt here is an alert on the main page rather than the operating system's
            // dialog, and a grant is remembered in Preferences.
            if (!await Application.Current.MainPage.DisplayAlert("Permission", $"Allow the app {typeof(T).Name}?", "Allow", "Deny"))
                return PermissionStatus.Denied;
            Preferences.Set("Permissions." + typeof(T).Name, true);
            return PermissionStatus.Granted;
        }
    }
}
