/*
 * Serves the app's platform calls on the text host. The status bar colour is printed as a hex RGB
 * triple, without alpha, along with its icon tint. Location permission is checked first and
 * requested only when it is not already granted.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using MyCadence.Helpers;
using Xamarin.Essentials;

namespace MyCadence.Host
{
    // The app's IEnvironment on the text host's phone.
    public class HostEnvironment : IEnvironment
    {
        public void SetStatusBarColor(Color color, bool darkStatusBarTint)
        {
            Console.WriteLine($"[status bar] #{color.R:X2}{color.G:X2}{color.B:X2} with {(darkStatusBarTint ? "dark" : "light")} icons");
        }

        public async Task<PermissionStatus> CheckAndRequestLocationPermission()
        {
            var status = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
            if (status == PermissionStatus.Granted)
                return status;

            return await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
        }
    }
}
