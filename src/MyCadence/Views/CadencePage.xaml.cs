/*
 * Drives one cycling-cadence screen that connects over Bluetooth LE to the sensor saved in
 * Settings, subscribes to a notifying characteristic and turns each notification into cadence,
 * average, rotation and elapsed-time labels. OnAppearing picks the adapter and reads display
 * settings; the Start/Stop button then calls Start or Stop, and Start hands off to
 * StartCharacteristic, which wires Characteristic_ValueUpdated. The flags isConnected,
 * IsConnecting, isDisconnecting and manualStop are shared by these paths and decide which one may
 * run. A cancellation token lets the button or page exit abort a pending connect. Notification and
 * timer callbacks arrive off the UI thread and are marshalled to it before touching labels.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Essentials;
using Plugin.StoreReview;
using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions;
using MyCadence.Helpers;
using MyCadence.Views.SettingsPages;
using Plugin.BLE.Abstractions.EventArgs;

namespace MyCadence.Views
{
    public partial class CadencePage : ContentPage
    {
        private IAdapter adapter;
        private IDevice device;
        private ICharacteristic characteristic;
        private readonly object locker = new object();

        bool isConnected;
        bool manualStop;
        CancellationTokenSource tokenSource;
        bool isConnecting;

        readonly System.Timers.Timer timer;

        DateTime startTime = DateTime.UtcNow;
        DateTime lastTime = DateTime.UtcNow;

        /// <summary>
        /// Raises a property change because the page is its own BindingContext, so the XAML can
        /// bind to the connecting state.
        /// </summary>
        public bool IsConnecting 
        {
            get => isConnecting;
            set
            {
                isConnecting = value;
                OnPropertyChanged(nameof(IsConnecting));
            }
        }

        public CadencePage()
        {
            InitializeComponent();

            // Ticks every 800 ms to refresh the elapsed-time label; it runs only while a session
            // is active and the time label is shown.
            timer = new System.Timers.Timer(800);
            timer.Elapsed += TimerElapsed;
            timer.AutoReset = true;

            BindingContext = this;
        }

        bool showAverage;
        bool showRotations;
        bool showTime;

        /// <summary>
        /// Settings are read again on every appearance, so changes made on the settings or
        /// discovery pages take effect when the user returns.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            TheTheme.SetTheme();
            TheTheme.SetStatusBar(true);

            ImageButtonPro.IsVisible = !Settings.IsPro;

            if (!string.IsNullOrWhiteSpace(Settings.DeviceId))
            {
                LabelTitle.Text = Settings.DeviceName ?? string.Empty;
                ButtonConfigure.IsVisible = false;
                ButtonStartStop.IsVisible = true;
                // The adapter is assigned only when a sensor has been saved; Start returns at once
                // while it is null.
                adapter = CrossBluetoothLE.Current.Adapter;
            }
            else
            {
                LabelTitle.Text = "Cadence";
                ButtonConfigure.IsVisible = true;
                ButtonStartStop.IsVisible = false;
                adapter = null;
            }

            showAverage = Settings.ShowAverage;
            showRotations = Settings.ShowRotations;
            showTime = Settings.ShowTime;

            LabelAverage.IsVisible = showAverage;
            LabelRotations.IsVisible = showRotations;
            LabelTime.IsVisible = showTime;
            LabelCadence.FontSize = Settings.FontSize;
            LabelTitle.Text = Settings.DeviceName;

            device = null;

            if (adapter != null)
            {
                // Subscribed on each appearance and removed in OnDisappearing, which keeps the
                // handler from being attached twice.
                adapter.DeviceDisconnected += Adapter_DeviceDisconnected;
            }
        }

        /// <summary>
        /// The adapter raises this for any device. It acts only during an active session, tears the
        /// session down and then shows the disconnected notice.
        /// </summary>
        private async void Adapter_DeviceDisconnected(object sender, DeviceEventArgs e)
        {
            if (isConnected)
            {
                await Stop();
                MainThread.BeginInvokeOnMainThread(() => LabelDisconnected.IsVisible = true);
            }
        }

        protected override async void OnDisappearing()
        {
            base.OnDisappearing();
            TheTheme.SetStatusBar(false);
            // Setting manualStop first keeps a cancelled or failing Start from showing its error
            // alert after the page has gone.
            manualStop = true;
            tokenSource?.Cancel();
            await Stop();

            if(adapter != null)
            {
                adapter.DeviceDisconnected -= Adapter_DeviceDisconnected;
            }
        }

        void TimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Until the first notification arrives, startTime is not yet set, so the label is left
            // alone.
            if (firstValue)
                return;

            // Elapsed is raised on a thread-pool thread, so the label update is posted to the main
            // thread.
            MainThread.BeginInvokeOnMainThread(() => LabelTime.Text = string.Format(timeFormat, DateTime.UtcNow - startTime));
        }




        /// <summary>
        /// TimeSpan custom format with escaped colons; 1 h 5 min 3 s shows as 01:05:03.
        /// </summary>
        const string timeFormat = "{0:hh\\:mm\\:ss}";

        async Task Start()
        {
            // Prevents a second connect while one is pending and does nothing until a sensor has
            // been configured.
            if (IsConnecting || adapter == null)
                return;

            try
            {
                CadenceMeasurement.Reset();

                LabelDisconnected.IsVisible = false;
                LabelAverage.Text = "";
                LabelTime.Text = "";
                LabelRotations.Text = "";
                total = 0;
                count = 0;
                firstValue = true;

                var ble = CrossBluetoothLE.Current;
                if (!ble.IsAvailable || ble.State != BluetoothState.On)
                {
                    if (await DisplayAlert("Bluetooth", "Bluetooth is not available or is turned off. Please check bluetooth settings.", "Open Settings", "OK"))
                    {
                        AppInfo.ShowSettingsUI();
                    }

                    return;
                }


                // A malformed stored id throws here and ends in the catch block's error alert.
                var id = new Guid(Settings.DeviceId);
                Task<IDevice> connectDeviceTask = null;

                // A sensor the adapter already holds is reused instead of being connected again.
                device = adapter.ConnectedDevices.FirstOrDefault(di => di.Id == id);

                if (device == null)
                {

                    tokenSource = new CancellationTokenSource();
                    // The connect is cancelled after 20 seconds, or earlier through the Stop
                    // button or page exit; cancellation throws into the catch below.
                    tokenSource.CancelAfter(20000);

                    connectDeviceTask = adapter.ConnectToKnownDeviceAsync(id, new ConnectParameters(true, false), tokenSource.Token);
                    Logger.AppendLine($"Connecting to to: {id}");
                }
                else
                {
                    Logger.AppendLine($"Already connected to: {device.Id}");
                }

                // The button turns into Stop and IsConnecting is set before the await, so a tap
                // during connecting takes the cancel path in ButtonStartStop_Clicked.
                ButtonStartStop.Text = "Stop";
                IsConnecting = true;

                if (connectDeviceTask != null)
                {
                    device = await connectDeviceTask;
                    tokenSource?.Dispose();
                    tokenSource = null;
                }

                if (device == null)
                {
                    Logger.AppendLine("Unable to connect to sensor");
                    ButtonStartStop.Text = "Start";
                    IsConnecting = false;

                    if (!manualStop)
                    {
                        await DisplayAlert("Error", "Unable to connect to cadence sensor. Ensure no other apps are connected and try again.", "OK");
                    }
                    return;
                }

                Logger.AppendLine("Connected to device! Starting characteristic updates");

                // If no notifying characteristic is found this returns without error, and the
                // session still counts as connected but gets no values.
                await StartCharacteristic();
                isConnected = true;
                IsConnecting = false;

                DeviceDisplay.KeepScreenOn = true;

                if (showTime)
                {
                    timer.Enabled = true;
                }
            }
            catch (Exception)
            {
                ButtonStartStop.Text = "Start";
                IsConnecting = false;

                tokenSource?.Dispose();
                tokenSource = null;

                if (!manualStop)
                {
                    await DisplayAlert("Error", "Unable to connect to cadence sensor. Please ensure no other app is connected and try again.", "OK");
                }
                return;
            }
        }

        /// <summary>
        /// Picks the characteristic to subscribe to in three steps: the saved id if it notifies,
        /// then the first notifying characteristic whose Uuid string equals "2a5b", then any
        /// notifying characteristic. A null service makes a call below throw, and the exception
        /// goes to Start's catch.
        /// </summary>
        private async Task StartCharacteristic()
        {
            var cadenceService = await device.GetServiceAsync(CadenceMeasurement.CadenceService);

            if(!string.IsNullOrWhiteSpace(Settings.CharacteristicId))
            {
                var c = await cadenceService.GetCharacteristicAsync(new Guid(Settings.CharacteristicId));
                if(c != null && c.Properties.HasFlag(CharacteristicPropertyType.Notify))
                {
                    Logger.AppendLine($"Found update characteritic {c.Id}");

                    characteristic = c;
                    characteristic.ValueUpdated += Characteristic_ValueUpdated;
                    await characteristic.StartUpdatesAsync();
                    return;
                }
            }

            Logger.AppendLine("Looking for all characteristics");

            var characteristics = await cadenceService.GetCharacteristicsAsync();

            var uuid = "2a5b";
            var cha = characteristics.FirstOrDefault(j => j.Uuid == uuid && j.Properties.HasFlag(CharacteristicPropertyType.Notify));
            if(cha != null)
            {
                Logger.AppendLine($"Found characteristc manually via uuid: {cha.Id}");

                characteristic = cha;
                characteristic.ValueUpdated += Characteristic_ValueUpdated;
                await characteristic.StartUpdatesAsync();
                return;
            }

            foreach (var c in characteristics)
            {
                if(c.Properties.HasFlag(CharacteristicPropertyType.Notify))
                {
                    characteristic = c;
                    characteristic.ValueUpdated += Characteristic_ValueUpdated;

                    Logger.AppendLine($"Found characteristc manually to notify: {characteristic.Id}");

                    await characteristic.StartUpdatesAsync();
                    return;
                }
            }
        }

        /// <summary>
        /// Makes the handler discard the first notification and use it only to start the clocks.
        /// </summary>
        bool firstValue = true;

        double totalRots = 0;

        /// <summary>
        /// Returns unless a session is fully connected and no teardown is running, so a tap during
        /// connecting only cancels the token.
        /// </summary>
        async Task Stop()
        {
            if (IsConnecting)
                return;

            if (!isConnected)
                return;

            if (isDisconnecting)
                return;

            if (showTime)
            {
                // The timer is only enabled when showTime is set, so it only needs stopping in
                // that case.
                timer.Enabled = false;
            }

            try
            {
                isDisconnecting = true;

                if (characteristic != null)
                {
                    // Unsubscribing before stopping updates keeps late notifications from reaching
                    // the labels during teardown.
                    characteristic.ValueUpdated -= Characteristic_ValueUpdated;
                    await characteristic.StopUpdatesAsync();
                    characteristic = null;
                }

                // Disconnect is skipped when the adapter reports no connected devices, as after a
                // sensor-side drop.
                if (device != null && adapter.ConnectedDevices.Count() > 0)
                {
                    await adapter.DisconnectDeviceAsync(device);
                }

                device?.Dispose();
                device = null;
                isConnected = false;
                DeviceDisplay.KeepScreenOn = false;
            }
            catch (Exception ex)
            {
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    await DisplayAlert("Error", "Unable to disconnect. Trying to cleanup connection to be able to connect again. If you have issues, force close and re-open the app. Code: " + ex.Message, "OK");
                });

                // On failure the state is still cleared so Start can run again.
                try
                {
                    device?.Dispose();
                    device = null;
                    characteristic = null;
                    isConnected = false;
                }
                catch { }

                try
                {
                    DeviceDisplay.KeepScreenOn = false;
                }
                catch (Exception)
                {
                    // ignored
                }
            }
            finally
            {
                isDisconnecting = false;
            }

            // Runs after both success and failure. It bumps the stored usage count and asks for a
            // store review only when the count reaches exactly 5; for example, 4 becomes 5 and
            // triggers it, while later stops yield 6, 7 and so on.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                var usage = Settings.Usage;
                usage++;
                
                if(usage == 5)
                {
                    try
                    {
                        CrossStoreReview.Current.RequestReview(false);
                    }
                    catch { }
                }
                
                Settings.Usage = usage;

                ButtonStartStop.Text = "Start";
                IsConnecting = false;
                total = 0;
                usage = 0;
                totalRots = 0;
            });
        }




        /// <summary>
        /// Running sum and count of accepted cadence values for the average; both are reset in
        /// Start.
        /// </summary>
        double total;
        double count;

        /// <summary>
        /// Called on the Bluetooth thread, so parsing and all label work happen on the main thread.
        /// </summary>
        private void Characteristic_ValueUpdated(object sender, Plugin.BLE.Abstractions.EventArgs.CharacteristicUpdatedEventArgs e)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                var result = CadenceMeasurement.TryParseData(e.Characteristic.Value);

                if (firstValue)
                {
                    LabelCadence.Text = "...";
                    startTime = DateTime.UtcNow;
                    lastTime = DateTime.UtcNow;
                    firstValue = false;
                    totalRots = 0;
                    return;
                }

                // Only values from 0 to 199 count. -1 shows "?", and any other value is dropped
                // without changing the display.
                if (result >= 0 && result < 200)
                {
                    LabelCadence.Text = result + "";

                    total += result;
                    count++;

                    if (showAverage && count > 0)
                    {
                        // For values 80, 90 and 95 the total is 265 over 3, which is 88.33 and
                        // shows as "88 avg."; exact halves round up.
                        var avg = (int)Math.Round(total / count, MidpointRounding.AwayFromZero);
                        LabelAverage.Text = $"{avg} avg.";
                    }
                    
                    if (showRotations && count > 0)
                    {
                        // Rotations add minutes since the last accepted value times the current
                        // cadence; a 1.5 s gap at 90 rpm adds 0.025 × 90 = 2.25.
                        var diff = DateTime.UtcNow - lastTime;
                        lastTime = DateTime.UtcNow;

                        totalRots += (diff.TotalMinutes * result);

                        LabelRotations.Text = $"{totalRots:N0} rots.";
                    }
                }
                else if (result == -1)
                {
                    LabelCadence.Text = "?";
                }
            });
        }

        private async void ButtonStartStop_Clicked(object sender, EventArgs e)
        {
            // While connecting or connected, a tap cancels any pending connect and stops;
            // otherwise it clears manualStop so connect failures are reported.
            if (IsConnecting || isConnected)
            {
                manualStop = true;
                tokenSource?.Cancel();
                await Stop();
            }
            else
            {
                manualStop = false;
                await Start();
            }
        }

        private async void ButtonConfigure_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new DiscoveryPage());
        }

        private async void ImageButtonPro_Clicked(object sender, EventArgs e)
        {
            if (await DisplayAlert("Pro Mode", "Upgrade to Pro and customize your theme, display average cadence, elapsed time, rotations, remove this button, and support independent development.", "Upgrade Now", "Cancel"))
            {
                // The true argument is passed to the settings page opened from the Pro offer; the
                // plain settings button opens it without an argument.
                await Navigation.PushAsync(new NewSettingsPage(true));
            }
        }

        /// <summary>
        /// Set for the length of Stop's teardown so a concurrent Stop, for example from the
        /// disconnect event, returns early.
        /// </summary>
        bool isDisconnecting;

        private async void ImageButtonSettings_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new NewSettingsPage());
        }
    }
}
