using System.Linq;
using MyCadence.Helpers;
using Plugin.BLE;
using Xamarin.Forms;

namespace MyCadence.Host
{
    // The start, in the place of the Android head: dotnet run --project host -- SENSOR_FILE
    public static class Program
    {
        public static void Main(string[] args)
        {
            DependencyService.Register<IEnvironment, HostEnvironment>();
            CrossBluetoothLE.Load(args.FirstOrDefault());
            TextHost.Run(() => new App());
        }
    }
}
