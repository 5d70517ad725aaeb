/*
 * These tests drive the app through the text host along its side paths: a sensor in speed mode, a
 * sensor whose values cannot be read, Bluetooth turned off, a sensor that leaves mid-ride,
 * unreadable ride data and the review request. Each test then checks the printed screen. The first
 * argument of Run is written in the sensor-file format that the stub radio reads, and the later
 * arguments are commands for the text host.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace MyCadence.Tests
{
    // The branches and error paths that configuring and riding rest on.
    public class BranchTests : Phone
    {
        /// <summary>
        /// The shared configure script opens Configure and scans. It accepts the first alert, waits
        /// half a second, picks the first listed sensor, accepts the second alert and waits 3
        /// seconds so the verification can finish before the screen is printed.
        /// </summary>
        const string Configure = "tap Configure\ntap Scan\nalert accept\nwait 0.5\nselect ListView 0\nalert accept\nwait 3\nshow";

        [Fact]
        public void SpeedOnlySensorAsksForCadenceModeAndTurnsDiagnosticsOn()
        {
            // Each value here has flags 01, which means wheel data only: 01 01000000 0004 holds 1
            // wheel revolution and a wheel event time. HasWheelOnly is true for it and
            // TryParseData gives -1. The two extra commands after the script answer the resulting
            // alert and open the mail.
            var screen = Run("device " + SensorId + " Speed\nservice 1816\ncharacteristic 2a5b notify\nevery 100\nnotify 01 01000000 0004\nnotify 01 02000000 0008\n",
                Configure, "select ListView 0", "alert accept", "wait 0.3", "tap mail");

            Assert.Contains("\"Sensor is in speed mode, please change to cadence mode.\"", screen);
            Assert.Contains("SwitchDiagnostics: switch on", screen);
            // Only the text after the first "[email]" marker is checked, so the connect line must
            // be inside the mail body and not only earlier in the output.
            Assert.Contains("Connecting to " + SensorId, screen.Split("[email]")[1]);
        }

        [Fact]
        public void SensorWithoutUsableDataCannotBeVerified()
        {
            // The value 02 01 sets the crank flag but is two bytes long, shorter than the five
            // that crank data needs. TryParseData therefore returns -1 for every notification, and
            // no cadence can ever be confirmed.
            var screen = Run("device " + SensorId + " Broken\nservice 1816\ncharacteristic 2a5b notify\nevery 100\nnotify 02 01\n", Configure);

            Assert.Contains("\"Unable to verify cadence sensor.\"", screen);
            Assert.Contains("SwitchDiagnostics: switch on", screen);
        }

        [Fact]
        public void BluetoothOffIsReportedBeforeScanningOrRiding()
        {
            // The "bluetooth off" line sets the stub radio's State to Off, so the alert is
            // expected before any scan runs.
            var screen = Run("bluetooth off\n" + CadenceSensor, "tap Configure", "tap Scan", "alert accept", "alert accept", "show");
            Assert.Contains("[alert] Bluetooth: Bluetooth is not available or is turned off.", screen);
            Assert.Contains("[settings]", screen);
            Assert.Contains("ButtonScan: [Scan]", screen);

            SaveSensor();
            // A second run, after a sensor is saved, checks the ride path: starting must raise the
            // same alert and must not connect.
            screen = Run("bluetooth off\n" + CadenceSensor, "tap Start", "show");
            Assert.Contains("[alert] Bluetooth:", screen);
            Assert.DoesNotContain("[bluetooth] connected", screen);
        }

        [Fact]
        public void LostSensorShowsDisconnected()
        {
            SaveSensor();
            // The values give 0 revolutions at time 0 and then 3 revolutions at 0x0800 = 2048
            // ticks, which is 90 rpm. The "disconnect" line makes the characteristic stop after
            // its last value and report the peripheral lost. With every 100 ms, this happens well
            // within the 1.5 second wait.
            var screen = Run("device " + SensorId + " Crank\nservice 1816\ncharacteristic 2a5b notify\nevery 100\nnotify 02 0000 0000\nnotify 02 0300 0008\ndisconnect\n",
                "tap Start", "wait 1.5", "show");

            Assert.Contains("[bluetooth] Crank went out of range", screen);
            Assert.Contains("LabelDisconnected: \"Disconnected\"", screen);
            Assert.Contains("ButtonStartStop: [Start]", screen);
        }

        [Fact]
        public void UnreadableRideDataShowsQuestionMark()
        {
            SaveSensor();
            // The only value is wheel data, so each reading gives -1, and the cadence label is
            // expected to show a question mark.
            var screen = Run("device " + SensorId + " Crank\nservice 1816\ncharacteristic 2a5b notify\nevery 100\nnotify 01 01000000 0004\n", "tap Start", "wait 1", "show", "tap Stop");

            Assert.Contains("LabelCadence: \"?\"", screen);
        }

        [Fact]
        public void FifthRideAsksForAReview()
        {
            SaveSensor();
            // Each entry holds two commands, a start and a stop. The assertions check that all six
            // rides disconnect and that exactly one review request is printed across the six
            // rides.
            var rides = Enumerable.Repeat("tap Start\ntap Stop", 6).ToArray();
            var screen = Run(CadenceSensor, rides);

            Assert.Equal(6, Regex.Matches(screen, "disconnected from Crank").Count);
            Assert.Single(Regex.Matches(screen, "\\[store\\] asks for a review"));
        }
    }
}
