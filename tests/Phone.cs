using System;
using System.IO;
using MyCadence.Helpers;
using MyCadence.Host;
using Plugin.InAppBilling;
using Xamarin.Essentials;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MyCadence.Tests
{
    // Each test starts on a phone of its own: fresh preferences and an unpaid store.
    public abstract class Phone
    {
        protected const string SensorId = "6c2f0d7e-3a51-4a8e-9b1d-0f5a2c7e4b10";

        // A cadence sensor at 90 rpm: 3 crank turns every 2048/1024 s.
        protected const string CadenceSensor = "device " + SensorId + " Crank\nservice 1816\ncharacteristic 2a5b notify\nevery 100\n" +
            "notify 02 0000 0000\nnotify 02 0300 0008\nnotify 02 0600 0010\nnotify 02 0900 0018\nnotify 02 0c00 0020\n" +
            "notify 02 0f00 0028\nnotify 02 1200 0030\nnotify 02 1500 0038\nnotify 02 1800 0040\n";

        protected Phone()
        {
            // A new file name per test, so no test reads settings that another test saved.
            Preferences.FilePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            // This and Console are process-wide, which is why the assembly turns off parallel
            // tests.
            CrossInAppBilling.Current = new InAppBillingImplementation();
        }

        protected static InAppBillingImplementation Store => CrossInAppBilling.Current;

        // What a previous configuration leaves behind.
        protected static void SaveSensor()
        {
            // The same id as the device in CadenceSensor, so the host can find the saved sensor in
            // the sensor file.
            Settings.DeviceId = SensorId;
            Settings.DeviceName = "Crank";
        }

        // Starts the host as the README does, on a sensor file and typed commands, and answers what the phone showed.
        protected static string Run(string sensors, params string[] commands)
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, sensors);
            var output = new StringWriter();
            // One command per line; once they run out, reads hit end of input.
            Console.SetIn(new StringReader(string.Join("\n", commands)));
            // Synchronized, because a plain StringWriter is not safe for writes from several
            // threads.
            Console.SetOut(TextWriter.Synchronized(output));
            Program.Main(new[] { file });
            return output.ToString();
        }
    }
}
