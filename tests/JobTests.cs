/*
 * These tests run the whole app on the text host from start to finish: setup, configuring a
 * sensor, riding, settings, pro purchase, theme, font size, support mail and the older settings
 * page. Each test gives a sensor description and a command script, then checks the printed screens
 * and the values left in Settings. Several checks split the output on a marker such as "[page]
 * CadencePage" or "== CadencePage" so that they look only at what was printed after a given point.
 */
using System.Linq;
using MyCadence.Helpers;
using MyCadence.Views;
using Xamarin.Forms;
using Xunit;

namespace MyCadence.Tests
{
    public class JobTests : Phone
    {
        [Fact]
        public void StartShowsConfigureUntilASensorIsSaved()
        {
            // With no sensor described and none saved yet, only the Configure path is expected.
            // After SaveSensor, a fresh run must show the saved sensor's name and the Start button
            // instead.
            var screen = Run("", "show");
            Assert.Contains("LabelTitle: \"Cadence\"", screen);
            Assert.Contains("ButtonConfigure: [Configure]", screen);
            Assert.DoesNotContain("ButtonStartStop", screen);

            SaveSensor();
            screen = Run("", "show");
            Assert.Contains("LabelTitle: \"Crank\"", screen);
            Assert.Contains("ButtonStartStop: [Start]", screen);
            Assert.DoesNotContain("ButtonConfigure", screen);
        }

        [Fact]
        public void ConfigureListsNamedSensorsThenVerifiesAndSavesOne()
        {
            // Notifications are slowed to every 300 ms so the first show sees the device list
            // before verification ends. A second device is added with only an id, which gives it
            // no name. Its id must not appear anywhere, so only named devices are expected to be
            // listed.
            var screen = Run(CadenceSensor.Replace("every 100", "every 300") + "device 5d6e7f80-1a2b-3c4d-5e6f-708192a3b4c5\nservice 1816\n",
                "tap Configure", "tap Scan", "alert accept", "wait 0.5", "show", "select ListView 0", "alert accept", "wait 1", "show", "wait 2.5", "show", "back", "show");

            Assert.Contains("\"Crank\"", screen);
            Assert.DoesNotContain("5d6e7f80", screen);
            Assert.Contains("\"90\"", screen);
            Assert.Contains("\"Verified, saved, & disconnected.\"", screen);
            Assert.Contains("[bluetooth] disconnected from Crank", screen);
            Assert.Equal(SensorId, Settings.DeviceId);
            Assert.Equal("Crank", Settings.DeviceName);
            Assert.Equal(CadenceMeasurement.CadenceNotifyId.ToString(), Settings.CharacteristicId);
            // Only the output after the last return to the cadence page is checked. This proves
            // the page reflects the newly saved sensor.
            Assert.Contains("LabelTitle: \"Crank\"", screen.Split("[page] CadencePage").Last());
            Assert.Contains("ButtonStartStop: [Start]", screen.Split("[page] CadencePage").Last());

            // A characteristic that offers read as well as notify is found, saved and ridden with.
            screen = Run(CadenceSensor.Replace("2a5b notify", "2a5b notify read"), "tap gear", "tap Setup Sensor", "tap Scan", "alert accept", "wait 0.5",
                "select ListView 0", "alert accept", "wait 1.5", "show", "back", "back", "tap Start", "wait 1", "show", "tap Stop");
            Assert.Contains("\"Verified, saved, & disconnected.\"", screen);
            // The last cadence page here comes from the ride that follows the second
            // configuration, so 90 there shows that the saved characteristic is used for riding.
            Assert.Contains("LabelCadence: \"90\"", screen.Split("[page] CadencePage").Last());
        }

        [Fact]
        public void RideShowsLiveCadenceAndStopDisconnects()
        {
            SaveSensor();
            var screen = Run(CadenceSensor, "tap Start", "wait 1", "show", "tap Stop", "show");

            Assert.Contains("LabelCadence: \"90\"", screen);
            Assert.Contains("ButtonStartStop: [Stop]", screen);
            Assert.Contains("[bluetooth] disconnected from Crank", screen);
            // The text after the first disconnect line must show the Start button again, so Stop
            // both disconnects and resets the button.
            Assert.Contains("ButtonStartStop: [Start]", screen.Split("[bluetooth] disconnected")[1]);

            screen = Run(CadenceSensor.Replace("2a5b notify", "2a5b notify read"), "tap Start", "wait 1", "show", "tap Stop");
            Assert.Contains("LabelCadence: \"90\"", screen);
        }

        [Fact]
        public void SettingsKeepTheNameAndIntervalAndApplyTheTheme()
        {
            SaveSensor();
            // The set command names its target by its first word and passes the rest of the line
            // as the value, so "Blue Crank" arrives whole.
            var screen = Run("", "tap gear", "show", "set EntryDisplayName Blue Crank", "set SliderUpdateInterval 0.5", "tap Dark", "show",
                "tap Buy Sensor", "show", "tap Shop for a Sensor", "back", "back", "show");

            Assert.Contains("LabelId: \"" + SensorId + "\"", screen);
            Assert.Contains("LabelUpdateInterval: \"5 seconds\"", screen);
            Assert.Contains("== NewSettingsPage \"Settings\" background #FF2E2545 ==", screen);
            Assert.Contains("RadioButtonSystem: ( ) System", screen);
            Assert.Contains("ButtonShop: [Shop for a Sensor]", screen);
            Assert.Contains("[browser] https://www.amazon.com/s?k=bluetooth+cadence+sensor", screen);
            Assert.Contains("LabelTitle: \"Blue Crank\" #FFF3F2F1", screen);
            Assert.Equal(5, Settings.SensorTimeout);
            Assert.Equal(2, Settings.Theme);
        }

        [Fact]
        public void ProUnpaidIsRefusedEverywhere()
        {
            // No product is listed and payment is not let through, so buying, restoring and the
            // custom theme are all expected to be refused, and pro stays off.
            var screen = Run("", "tap star", "alert accept", "alert accept", "tap Restore Purchase", "alert accept", "tap Custom Theme", "show");

            Assert.Contains("[alert] Pro Mode:", screen);
            Assert.Contains("[alert] Uh Oh!: Payment does not seem to be enabled/allowed, please try again.", screen);
            Assert.Contains("[alert] Hmmmm!: Looks like we couldn't find your previous purchase.", screen);
            Assert.Contains("[alert] Upgrade to pro:", screen);
            Assert.Contains("SwitchAverage: switch off (disabled)", screen);
            Assert.Contains("SwitchTime: switch off (disabled)", screen);
            Assert.False(Settings.IsPro);
        }

        [Fact]
        public void ProBoughtUnlocksAverageRotationsAndTime()
        {
            SaveSensor();
            Store.ListProduct("pro", "$1.99");
            Store.LetPaymentGoThrough();
            var screen = Run(CadenceSensor, "tap gear", "wait 0.5", "show", "tap ButtonPurchasePro", "show",
                "set SwitchAverage on", "set SwitchRotations on", "set SwitchTime on", "back", "tap Start", "wait 1.2", "show", "tap Stop");

            Assert.Contains("ButtonPurchasePro: [PRO MODE - $1.99]", screen);
            // The output is split after the purchase confirmation so that the following checks
            // apply only to screens printed once pro is on.
            var bought = screen.Split("Pro mode is enabled!")[1];
            Assert.DoesNotContain("ButtonPurchasePro", bought);
            Assert.DoesNotContain("ButtonRestore", bought);
            // The text host prints " (disabled)" after a disabled element. A newline right after
            // "switch off" therefore proves the switch has become enabled.
            Assert.Contains("SwitchAverage: switch off\n", bought);
            Assert.Contains("LabelAverage: \"90 avg.\"", screen);
            // Rotations and elapsed time depend on timing, so only their format is matched.
            Assert.Matches("LabelRotations: \"\\d+ rots.\"", screen);
            Assert.Matches("LabelTime: \"00:00:0\\d\"", screen);
            Assert.DoesNotContain("ImageButtonPro", screen.Split("[page] CadencePage")[1]);
        }

        [Fact]
        public void CustomThemeColoursTheCadencePageUntilTurnedOff()
        {
            Store.LetPaymentGoThrough();
            var screen = Run("", "tap gear", "wait 0.5", "tap ButtonPurchasePro", "tap Custom Theme", "set SwitchCustomTheme on", "set ColorPickerTheme #00FF00",
                "back", "back", "show", "tap gear", "tap Custom Theme", "set SwitchCustomTheme off", "back", "back", "show");

            Assert.Equal("#FF00FF00", Settings.TextColor);
            // Each printed cadence page starts with "== CadencePage", so index 1 is the page shown
            // while the custom theme is on and index 2 is the page shown after it is turned off.
            var pages = screen.Split("== CadencePage");
            Assert.Contains("LabelTitle: \"Cadence\" #FF00FF00", pages[1]);
            Assert.Contains("LabelTitle: \"Cadence\" #FF2E2545", pages[2]);
            // The text host prints a gradient background as its stop colours joined by "to". This
            // shows that the gradient returns once the custom colour is off.
            Assert.Contains("background #FFF3F2F1 to #FFDF6E57", pages[2]);
        }

        [Fact]
        public void FontSizeIsKeptAndSizesTheCadence()
        {
            var screen = Run("", "tap gear", "tap Cadence Font Size", "set SliderFontSize 0.5", "show", "back", "back", "show");

            Assert.Contains("== FontSizePage \"Cadence Font Size (175)\"", screen);
            Assert.Contains("LabelCadenceTest: \"125\" #FF000000 size 175", screen);
            // The cadence label is empty because no ride is running, but it must already use the
            // font size chosen on the other page.
            Assert.Contains("LabelCadence: \"\" #FF2E2545 size 175", screen);
            Assert.Equal(175, Settings.FontSize);
        }

        [Fact]
        public void SupportEmailHoldsTheRideLog()
        {
            SaveSensor();
            var screen = Run(CadenceSensor, "tap gear", "set SwitchDebug on", "back", "tap Start", "wait 0.3", "tap Stop", "tap gear", "tap Send Support Email");

            // Only the text after the mail header is checked, so the log lines must be inside the
            // mail body. The log comes from the short ride taken with the debug switch on.
            var mail = screen.Split("[email] to support@refractored.com: My Cadence Support")[1];
            Assert.Contains("Connecting to to: " + SensorId, mail);
            Assert.Contains("Connected to device! Starting characteristic updates", mail);
        }

        [Fact]
        public void OlderSettingsPageOpensWhenPushedAndItsCellsWork()
        {
            SaveSensor();
            // This test drives the text host directly instead of through Run. It feeds the
            // commands on standard input and captures standard output, so the older SettingsPage
            // can be pushed as the main page.
            System.Console.SetIn(new System.IO.StringReader("show\ntap Buy Cadence Sensor\nback\ntap Xamarin.Forms\ntap Set Theme Colors"));
            var output = new System.IO.StringWriter();
            System.Console.SetOut(output);
            // A tap matches an element by its name, its caption or its type name, so cell captions
            // such as "Buy Cadence Sensor" work as targets.
            TextHost.Run(() => new App { MainPage = new NavigationPage(new SettingsPage()) });
            var screen = output.ToString();

            Assert.Contains("CellId: Id " + SensorId, screen);
            Assert.Contains("EntryName: Display Name: entry \"Crank\"", screen);
            Assert.Contains("[page] BuyPage", screen);
            Assert.Contains("[browser] https://www.github.com/xamarin/xamarin.forms", screen);
            Assert.Contains("[alert] Upgrade to pro:", screen);
        }
    }
}
