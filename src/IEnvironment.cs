/*
 * Declares an abstraction for setting the status bar color and getting location permission.
 */
using System.Drawing;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace MyCadence.Helpers
{
    public interface IEnvironment
    {
        /// <summary>
        /// Color here is System.Drawing.Color, not a platform-specific color type.
        /// </summary>
        void SetStatusBarColor(Color color, bool darkStatusBarTint);
        Task<PermissionStatus> CheckAndRequestLocationPermission();
    }
}
