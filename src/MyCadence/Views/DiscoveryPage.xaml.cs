/*
 * Scans for Bluetooth LE devices advertising the cadence service, lists each named device once,
 * and lets the user pick one to connect to and test. Picking a device stops the scan and any
 * earlier connection, saves the device to Settings, finds a notify characteristic on the cadence
 * service and subscribes to it. A fixed number of notifications are then read and parsed before
 * Stop disconnects and a verdict is shown. Handlers share the adapter, the subscribed
 * characteristic, pickedDevice, tokenSource and the validData/count pair, and Stop is the single
 * teardown path used by the timeout, page exit, selection and the test itself.
 */
using MvvmHelpers;
using MyCadence.Helpers;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using IBluetoothLE = Plugin.BLE.Abstractions.Contracts.IBluetoothLE;
using IService = Plugin.BLE.Abstractions.Contracts.IService;

namespace MyCadence.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DiscoveryPage : ContentPage
    {
        /// <summary>
        /// Guards the duplicate check and the add on Items so the two run as one step.
        /// </summary>
        private readonly object locker = new object();
        public ObservableRangeCollection<IDevice> Items { get; } = new ObservableRangeCollection<IDevice>();

        /// <summary>
        /// Backing text for the status label, starting as a prompt until a device is picked.
        /// </summary>
        private string cadence = "Tap sensor to test";

        /// <summary>
        /// Created for each connection attempt so Stop can cancel a connect still in progress.
        /// </summary>
        private CancellationTokenSource tokenSource = null;

        private readonly IAdapter adapter;
        private bool isScanning = false;
        /// <summary>
        /// The subscribed notify characteristic; Stop unsubscribes and clears it.
        /// </summary>
        private ICharacteristic characteristic;

        public DiscoveryPage()
        {
            InitializeComponent();

            // The page is its own binding source, so XAML binds directly to Items, Cadence and
            // IsScanning.
            this.BindingContext = this;

            adapter = Plugin.BLE.CrossBluetoothLE.Current.Adapter; 
            adapter.ScanMode = ScanMode.Balanced;
            // 30000 ms, so a scan ends by itself after 30 seconds and raises ScanTimeoutElapsed.
            adapter.ScanTimeout = 30000;
        }

        public string Cadence
        {
            get => cadence;
            set
            {
                cadence = value;
                this.OnPropertyChanged("Cadence");
            }
        }

        public bool IsScanning
        {
            get => isScanning;
            set
            {
                isScanning = value;
                this.OnPropertyChanged("IsScanning");
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            MyCadence.Helpers.TheTheme.SetTheme();
            // Subscribed on each appearance and removed in OnDisappearing, so handlers on the
            // shared adapter do not stack up across visits.
            adapter.DeviceDiscovered += Adapter_DeviceDiscovered;
            adapter.ScanTimeoutElapsed += Adapter_ScanTimeoutElapsed;
        }

        /// <summary>
        /// Resets the scan state when the timeout fires, and warns only if no named device was
        /// found.
        /// </summary>
        private async void Adapter_ScanTimeoutElapsed(object sender, EventArgs e)
        {
            await Stop();
            if (Items.Count == 0)
            {
                await DisplayAlert("No devices found", "Unable to detect any device broadcasting cadence. Ensure no other apps or devices are connected to the sensor, and try again.", "OK");
            }

        }

        /// <summary>
        /// Leaving the page ends scanning and tears down any test connection before the handlers
        /// are removed.
        /// </summary>
        protected override async void OnDisappearing()
        {
            base.OnDisappearing();
            await Stop();
            adapter.DeviceDiscovered -= Adapter_DeviceDiscovered;
            adapter.ScanTimeoutElapsed -= Adapter_ScanTimeoutElapsed;
            Logger.Init();
        }

        private async void Adapter_DeviceDiscovered(object sender, Plugin.BLE.Abstractions.EventArgs.DeviceEventArgs e)
        {
            try
            {
                // Discovery events can arrive off the UI thread while Items is bound to the list,
                // so the change is posted to the main thread. Unnamed devices and repeat Ids are
                // skipped, though every event is still logged below.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    lock (locker)
                    {
                        if (!string.IsNullOrWhiteSpace(e.Device.Name))
                        {
                            if (!Items.Any(d2 => d2.Id == e.Device.Id))
                            {
                                Items.Add(e.Device);
                            }
                        }
                    }
                });
                Logger.AppendLine($"Device found: {e.Device.Name} | {e.Device.Id}");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// One button toggles between starting and stopping the scan based on IsScanning.
        /// </summary>
        private async void ButtonScan_Clicked(object sender, EventArgs e)
        {
            if (!IsScanning)
            {
                await Start();
            }
            else
            {
                await Stop();
            }
        }

        private async Task Start()
        {
            // Ignores a second start while a scan is running.
            if (IsScanning)
            {
                return;
            }
            try
            {        
                if (Xamarin.Essentials.DeviceInfo.Platform == DevicePlatform.Android)
                {
                    // On Android, scanning goes ahead only once location permission is granted;
                    // otherwise it returns silently.
                    var status = await DependencyService.Get<IEnvironment>().CheckAndRequestLocationPermission();
                    if (status != PermissionStatus.Granted)
                    {
                        return;
                    }
                }

                IBluetoothLE bluetooth = CrossBluetoothLE.Current;
                if (!bluetooth.IsAvailable || bluetooth.State != BluetoothState.On)
                {
                    // DisplayAlert returns true when the user taps "Open Settings".
                    if (await this.DisplayAlert("Bluetooth", "Bluetooth is not available or is turned off. Please check bluetooth settings.", "Open Settings", "OK"))
                    {
                        AppInfo.ShowSettingsUI();
                    }
                    return;
                }

                // Clears results from any earlier scan before the new one fills the list.
                Items.Clear();
                Logger.AppendLine("Scanning for devices");
                // The scan is filtered to the cadence service and not awaited, so Start returns
                // while it runs; the catch covers only failures raised while starting it.
                adapter.StartScanningForDevicesAsync(new Guid[] { CadenceMeasurement.CadenceService }).ContinueWith((r) =>
                {
                });
            }
            catch (Exception ex)
            {
                await this.DisplayAlert("Error", $"Unable to start scanning for devices: {ex.Message}", "OK");
                return;
            }

            // Reached only when no check returned early and no exception occurred.
            ButtonScan.Text = "Stop Scan";
            IsScanning = true;
        }

        /// <summary>
        /// Tears down in order: cancel a pending connect, stop notifications, disconnect, then stop
        /// scanning. Each step swallows its own errors so the later steps still run.
        /// </summary>
        private async Task Stop()
        {
            tokenSource?.Cancel();
            tokenSource = null;

            try
            {
                if (characteristic != null)
                {
                    characteristic.ValueUpdated -= Characteristic_ValueUpdated;
                    await characteristic.StopUpdatesAsync();
                    characteristic = null;
                }
            }
            catch (Exception)
            {
            }

            try
            {
                // pickedDevice is set only when this page made the connection, so an
                // already-connected device is not disconnected here.
                if (pickedDevice != null)
                {
                    await adapter.DisconnectDeviceAsync(pickedDevice);
                }

                pickedDevice = null;
            }
            catch (Exception)
            {

            }

            // Connection teardown above runs even when no scan is active; only the scan stop
            // depends on IsScanning.
            if (!IsScanning)
            {
                return;
            }

            try
            {
                await adapter.StopScanningForDevicesAsync();
            }
            catch (Exception ex)
            {
                await this.DisplayAlert("Error", $"Unable to stop scanning for devices: {ex.Message}", "OK");
                return;
            }

            // Posted to the main thread because Stop is also called from characteristic
            // notifications.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                ButtonScan.Text = "Start Scan";
                IsScanning = false;
            });
        }

        private async void ListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            try
            {
                var device = e.SelectedItem as IDevice;
                if (device == null)
                {
                    return;
                }

                // Stops scanning and drops any earlier sensor before connecting to the new one.
                await this.Stop();
                CadenceMeasurement.Reset();

                // The device is saved before connecting; CharacteristicId stays empty until a
                // usable characteristic is found.
                Settings.DeviceId = device.Id.ToString();
                Settings.DeviceName = device.Name;
                Settings.CharacteristicId = string.Empty;
                Cadence = "Connecting...";
                validData = false;
                // Reuses an existing connection when the adapter already holds one for this Id.
                var connectedDevice = adapter.ConnectedDevices.FirstOrDefault((di) => di.Id == device.Id);
                if (connectedDevice == null)
                {
                    Logger.AppendLine($"Connecting to {device.Id}");
                    tokenSource = new CancellationTokenSource();
                    await adapter.ConnectToDeviceAsync(device, new ConnectParameters(), tokenSource.Token);
                    connectedDevice = adapter.ConnectedDevices.FirstOrDefault((di) => di.Id == device.Id);
                    pickedDevice = connectedDevice;
                    Logger.AppendLine($"Connected to: {device.Id}");
                }
                else
                {
                    Logger.AppendLine($"Already connected to {connectedDevice.Id}");
                }

                // Service listing is logged only in debug mode, which a failed test switches on.
                if (Logger.DebugMode)
                {
                    var services = await connectedDevice.GetServicesAsync();
                    foreach (var service in services)
                    {
                        Logger.AppendLine($"Service found: {service.Id}");
                    }
                }

                var cadenceService = await connectedDevice.GetServiceAsync(CadenceMeasurement.CadenceService);
                Logger.AppendLine($"Looking for Cadence Notify Id");
                // Tries the known notify Id first, then a characteristic with the Uuid string
                // "2a5b" that supports notify, then any characteristic that supports notify.
                characteristic = await cadenceService.GetCharacteristicAsync(CadenceMeasurement.CadenceNotifyId);
                if (characteristic == null || !characteristic.Properties.HasFlag(CharacteristicPropertyType.Notify))
                {
                    var characteristics = await cadenceService.GetCharacteristicsAsync();
                    characteristic = characteristics.FirstOrDefault((j) => j.Uuid == "2a5b" && j.Properties.HasFlag(CharacteristicPropertyType.Notify));
                    if (characteristic == null)
                    {
                        Logger.AppendLine($"Looking for first notify characteristic");
                        characteristic = characteristics.FirstOrDefault((j) => j.Properties.HasFlag(CharacteristicPropertyType.Notify));
                    }
                    else
                    {
                        Logger.AppendLine($"Found by looking for Uuid");
                    }
                }

                if (characteristic == null)
                {
                    Logger.AppendLine($"Did not find characteristic");
                    await this.DisplayAlert("Issue!", $"Connected to sensor, but could not find notify data for cadence.", "OK");
                }
                else
                {
                    Cadence = "Testing...";
                    Logger.AppendLine($"Found characteristic  {characteristic.Id}");

                    // Resets the notification counter before subscribing so each test starts its
                    // count at zero.
                    count = 0;
                    Settings.CharacteristicId = characteristic.Id.ToString();
                    characteristic.ValueUpdated += Characteristic_ValueUpdated;
                    await characteristic.StartUpdatesAsync();

                    await this.DisplayAlert("Connected!", $"Connected to sensor, sensor saved as preference, please wait as we try to read data.", "OK");
                }
            }
            catch (Exception ex)
            {
                Logger.AppendLine(ex.ToString());
                await this.DisplayAlert("Issue!", $"Unable to connect to cadence sensor. Please ensure no other app is connected and try again.", "OK");
            }

            ((ListView)sender).SelectedItem = null;
        }

        /// <summary>
        /// validData becomes true once any parsed reading falls in range; count tracks
        /// notifications received in the current test.
        /// </summary>
        private bool validData = false;
        private IDevice pickedDevice;
        private int count = 0;

        private async void Characteristic_ValueUpdated(object sender, Plugin.BLE.Abstractions.EventArgs.CharacteristicUpdatedEventArgs e)
        {
            // The second clause is covered by the first, so the test ends on the 7th notification
            // when a valid reading has arrived, or on the 14th otherwise. The notification that
            // ends the test is not parsed.
            count++;
            if (
                    (count > 6 && validData) ||
                    (count > 8 && validData) || 
                    count > 13
                )
            {
                await Stop();
                count = 0;

                // Checks the final notification to tell a sensor sending only wheel data apart
                // from one with no usable data.
                var wheelOnly = CadenceMeasurement.HasWheelOnly(e.Characteristic.Value);

                MainThread.BeginInvokeOnMainThread(() =>
                {
                    if (validData)
                    {
                        Cadence = "Verified, saved, & disconnected.";
                    }
                    else if (wheelOnly)
                    {
                        Cadence = "Sensor is in speed mode, please change to cadence mode.";
                    }
                    else
                    {
                        Cadence = "Unable to verify cadence sensor.";
                    }

                    // A failed test reveals the diagnostics panel and turns on debug logging, so
                    // the next attempt records more detail.
                    if (!validData)
                    {
                        GridDiagnostics.IsVisible = true;
                        SwitchDiagnostics.IsToggled = true;
                        Logger.DebugMode = true;
                    }
                });
            }
            else
            {
                var bytes = e.Characteristic.Value;
                int rpm = CadenceMeasurement.TryParseData(bytes);
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // Readings from 0 to 199 count as valid; -1 keeps "Testing..." shown, and any
                    // other value leaves the text unchanged.
                    if (rpm >= 0 && rpm < 200)
                    {
                        validData = true;
                        Cadence = $"{rpm}";
                    }
                    else if (rpm == -1)
                    {
                        Cadence = $"Testing...";
                    }
                });
            }
        }

        private async void ButtonEmail_Clicked(object sender, EventArgs e)
        {
            // Sends the collected log by email.
            await Logger.SendEmail();
        }

        private void SwitchDiagnostics_Toggled(object sender, ToggledEventArgs e)
        {
            // Keeps Logger.DebugMode in step with the diagnostics switch.
            Logger.DebugMode = e.Value;
        }
    }
}
