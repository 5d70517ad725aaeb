// Stand-in for Plugin.BLE (no registry here serves it): a radio that plays the peripherals described in a sensor file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE
{
    public static class CrossBluetoothLE
    {
        public static IBluetoothLE Current { get; private set; }

        // Plays the peripherals of the sensor file; with none, nothing is in range.
        public static void Load(string sensorFile) => Current = new Radio(sensorFile == null ? new string[0] : File.ReadAllLines(sensorFile));
    }

    class Radio : IBluetoothLE, IAdapter
    {
        const string BaseUuid = "-0000-1000-8000-00805f9b34fb";

        readonly List<Peripheral> peripherals = new List<Peripheral>();
        readonly List<IDevice> connected = new List<IDevice>();
        CancellationTokenSource scan;

        public Radio(IEnumerable<string> lines)
        {
            Peripheral peripheral = null;
            Service service = null;
            Characteristic characteristic = null;
            foreach (var line in lines)
            {
                var words = line.Split('#')[0].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                switch (words.FirstOrDefault())
                {
                    case null:
                        break;
                    case "bluetooth":
                        State = words[1] == "off" ? BluetoothState.Off : BluetoothState.On;
                        break;
                    case "device":
                        peripherals.Add(peripheral = new Peripheral { Id = Guid.Parse(words[1]), Name = words.Length > 2 ? string.Join(" ", words.Skip(2)) : null });
                        break;
                    case "service":
                        peripheral.Services.Add(service = new Service { Id = ToGuid(words[1]) });
                        break;
                    case "characteristic":
                        service.Characteristics.Add(characteristic = new Characteristic(this, peripheral, ToGuid(words[1]),
                            (words.Skip(2).Contains("notify") ? CharacteristicPropertyType.Notify : 0) | (words.Skip(2).Contains("read") ? CharacteristicPropertyType.Read : 0)));
                        break;
                    case "every":
                        characteristic.Every = int.Parse(words[1]);
                        break;
                    case "notify":
                        characteristic.Values.Add(Convert.FromHexString(string.Concat(words.Skip(1))));
                        break;
                    case "disconnect":
                        peripheral.Leaves = true;
                        break;
                    default:
                        throw new FormatException($"Sensor file: unknown line \"{line}\"");
                }
            }
        }

        static Guid ToGuid(string uuid) => Guid.Parse(uuid.Length <= 8 ? uuid.PadLeft(8, '0') + BaseUuid : uuid);

        internal static string ShortForm(Guid id) => id.ToString().EndsWith(BaseUuid) && id.ToString().StartsWith("0000") ? id.ToString().Substring(4, 4) : id.ToString();

        /// <summary>
        /// Always true in this stub, whereas Plugin.BLE reports whether the device supports
        /// Bluetooth LE.
        /// </summary>
        public bool IsAvailable => true;
        public BluetoothState State { get; } = BluetoothState.On;
        public IAdapter Adapter => this;
        public ScanMode ScanMode { get; set; }
        public int ScanTimeout { get; set; } = 10000;
        public event EventHandler<DeviceEventArgs> DeviceDiscovered;
        public event EventHandler<DeviceEventArgs> DeviceDisconnected;
        public event EventHandler ScanTimeoutElapsed;

        public IReadOnlyList<IDevice> ConnectedDevices
        {
            get
            {
                lock (connected)
                    return connected.ToList();
            }
        }

        public Task StartScanningForDevicesAsync(Guid[] serviceUuids)
        {
            var token = (scan = new CancellationTokenSource()).Token;
            return Task.Run(async () =>
            {
                // A null serviceUuids array throws here, while Plugin.BLE treats null as no
                // filter. All matching peripherals are also reported at once instead of as the
                // radio finds them.
                foreach (var peripheral in peripherals.Where(p => p.InRange && p.Services.Any(s => serviceUuids.Contains(s.Id))))
                    DeviceDiscovered?.Invoke(this, new DeviceEventArgs { Device = peripheral });
                await Task.Delay(ScanTimeout, token);
                ScanTimeoutElapsed?.Invoke(this, EventArgs.Empty);
            });
        }

        public Task StopScanningForDevicesAsync()
        {
            scan?.Cancel();
            return Task.CompletedTask;
        }

        public async Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters, CancellationToken cancellationToken)
        {
            // A peripheral out of range never answers: the call ends when its token is cancelled.
            if (!((Peripheral)device).InRange)
                await Task.Delay(Timeout.Infinite, cancellationToken);
            lock (connected)
                connected.Add(device);
            Console.WriteLine($"[bluetooth] connected to {device.Name}");
        }

        public async Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid, ConnectParameters connectParameters, CancellationToken cancellationToken)
        {
            var peripheral = peripherals.FirstOrDefault(p => p.Id == deviceGuid && p.InRange);
            if (peripheral == null)
                await Task.Delay(Timeout.Infinite, cancellationToken);
            await ConnectToDeviceAsync(peripheral, connectParameters, cancellationToken);
            return peripheral;
        }

        public Task DisconnectDeviceAsync(IDevice device)
        {
            ((Peripheral)device).StopUpdates();
            lock (connected)
                connected.Remove(device);
            Console.WriteLine($"[bluetooth] disconnected from {device.Name}");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Going out of range is raised as DeviceDisconnected here. Plugin.BLE reports a loss that
        /// was not asked for through its DeviceConnectionLost event.
        /// </summary>
        internal void Lose(Peripheral peripheral)
        {
            peripheral.InRange = false;
            lock (connected)
                connected.Remove(peripheral);
            Console.WriteLine($"[bluetooth] {peripheral.Name} went out of range");
            DeviceDisconnected?.Invoke(this, new DeviceEventArgs { Device = peripheral });
        }
    }

    class Peripheral : IDevice
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool InRange = true;
        public bool Leaves;
        public readonly List<Service> Services = new List<Service>();

        public Task<IReadOnlyList<IService>> GetServicesAsync() => Task.FromResult<IReadOnlyList<IService>>(Services);

        public Task<IService> GetServiceAsync(Guid id) => Task.FromResult<IService>(Services.FirstOrDefault(s => s.Id == id));

        public void StopUpdates() => Services.SelectMany(s => s.Characteristics).ToList().ForEach(c => c.StopUpdatesAsync());

        public void Dispose()
        {
        }
    }

    class Service : IService
    {
        public Guid Id { get; set; }
        public readonly List<Characteristic> Characteristics = new List<Characteristic>();

        public Task<ICharacteristic> GetCharacteristicAsync(Guid id) => Task.FromResult<ICharacteristic>(Characteristics.FirstOrDefault(c => c.Id == id));

        public Task<IReadOnlyList<ICharacteristic>> GetCharacteristicsAsync() => Task.FromResult<IReadOnlyList<ICharacteristic>>(Characteristics);
    }

    class Characteristic : ICharacteristic
    {
        readonly Radio radio;
        readonly Peripheral peripheral;
        CancellationTokenSource updates;
        public int Every = 1000;
        public readonly List<byte[]> Values = new List<byte[]>();

        public Characteristic(Radio radio, Peripheral peripheral, Guid id, CharacteristicPropertyType properties)
        {
            this.radio = radio;
            this.peripheral = peripheral;
            Id = id;
            Properties = properties;
        }

        public Guid Id { get; }
        public string Uuid => Radio.ShortForm(Id);
        public CharacteristicPropertyType Properties { get; }
        public byte[] Value { get; private set; }
        public event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;

        // Sends the values in order, the last again and again, or after it the peripheral leaves.
        public Task StartUpdatesAsync()
        {
            // There is no check of Properties here. Plugin.BLE throws InvalidOperationException
            // when a characteristic cannot send updates.
            var token = (updates = new CancellationTokenSource()).Token;
            if (Values.Count > 0)
            {
                Task.Run(async () =>
                {
                    for (var i = 0; !peripheral.Leaves || i < Values.Count; i++)
                    {
                        await Task.Delay(Every, token);
                        Value = Values[Math.Min(i, Values.Count - 1)];
                        ValueUpdated?.Invoke(this, new CharacteristicUpdatedEventArgs(this));
                    }
                    radio.Lose(peripheral);
                });
            }
            return Task.CompletedTask;
        }

        public Task StopUpdatesAsync()
        {
            updates?.Cancel();
            return Task.CompletedTask;
        }
    }
}

namespace Plugin.BLE.Abstractions
{
    /// <summary>
    /// This stub has only two states. Plugin.BLE also has Unknown, Unavailable, Unauthorized,
    /// TurningOn and TurningOff.
    /// </summary>
    public enum BluetoothState { Off, On }
    /// <summary>
    /// Plugin.BLE also offers Passive, LowPower and LowLatency.
    /// </summary>
    public enum ScanMode { Balanced }
    /// <summary>
    /// Only the Read and Notify flags exist here, with the same values as in Plugin.BLE, which also
    /// defines write, indicate and other flags.
    /// </summary>
    public enum CharacteristicPropertyType { Read = 2, Notify = 16 }

    public struct ConnectParameters
    {
        /// <summary>
        /// This stub ignores both arguments. Plugin.BLE keeps them as its AutoConnect and
        /// ForceBleTransport properties.
        /// </summary>
        public ConnectParameters(bool autoConnect = false, bool forceBleTransport = false)
        {
        }
    }
}

namespace Plugin.BLE.Abstractions.Contracts
{
    public interface IBluetoothLE
    {
        bool IsAvailable { get; }
        BluetoothState State { get; }
        IAdapter Adapter { get; }
    }

    public interface IAdapter
    {
        ScanMode ScanMode { get; set; }
        int ScanTimeout { get; set; }
        IReadOnlyList<IDevice> ConnectedDevices { get; }
        event EventHandler<DeviceEventArgs> DeviceDiscovered;
        event EventHandler<DeviceEventArgs> DeviceDisconnected;
        event EventHandler ScanTimeoutElapsed;
        Task StartScanningForDevicesAsync(Guid[] serviceUuids);
        Task StopScanningForDevicesAsync();
        Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters, CancellationToken cancellationToken);
        Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid, ConnectParameters connectParameters, CancellationToken cancellationToken);
        Task DisconnectDeviceAsync(IDevice device);
    }

    public interface IDevice : IDisposable
    {
        Guid Id { get; }
        string Name { get; }
        Task<IReadOnlyList<IService>> GetServicesAsync();
        Task<IService> GetServiceAsync(Guid id);
    }

    public interface IService
    {
        Guid Id { get; }
        Task<ICharacteristic> GetCharacteristicAsync(Guid id);
        Task<IReadOnlyList<ICharacteristic>> GetCharacteristicsAsync();
    }

    public interface ICharacteristic
    {
        Guid Id { get; }
        string Uuid { get; }
        CharacteristicPropertyType Properties { get; }
        byte[] Value { get; }
        event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;
        Task StartUpdatesAsync();
        Task StopUpdatesAsync();
    }
}

namespace Plugin.BLE.Abstractions.EventArgs
{
    public class DeviceEventArgs : System.EventArgs
    {
        public IDevice Device { get; set; }
    }

    public class CharacteristicUpdatedEventArgs : System.EventArgs
    {
        public CharacteristicUpdatedEventArgs(ICharacteristic characteristic)
        {
            Characteristic = characteristic;
        }

        public ICharacteristic Characteristic { get; }
    }
}
