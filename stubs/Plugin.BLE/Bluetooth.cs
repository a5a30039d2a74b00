// Stand-in for the Plugin.BLE package (the phone's Bluetooth LE radio and the UWB sensors it
// reaches), which the package registry here does not serve. Only the members UWB.LE calls.
// The radio sees the devices named in the setting BLE_DEVICES, "NAME=FILE;NAME2=FILE2": FILE holds
// one sample a line, and a device given with no file has no UART service. A connected sensor sends
// its file's samples, 64 a second, one 20-byte notification each (byte 5 the sample's place in its
// packet, bytes 9 and 10 the sample, little-endian), again from the start at the end of the file.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE
{
    public static class CrossBluetoothLE
    {
        static readonly Lazy<IBluetoothLE> _current = new Lazy<IBluetoothLE>(() => new BluetoothLE());

        public static IBluetoothLE Current => _current.Value;
    }

    class BluetoothLE : IBluetoothLE
    {
        public IAdapter Adapter { get; } = new Adapter(Environment.GetEnvironmentVariable("BLE_DEVICES") ?? "");
    }

    class Adapter : IAdapter
    {
        readonly List<Device> _devices = new List<Device>();
        CancellationTokenSource _scan;

        public Adapter(string devices)
        {
            foreach (var entry in devices.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = entry.Split(new[] { '=' }, 2);
                var file = parts.Length > 1 ? parts[1].Trim() : "";
                _devices.Add(new Device(parts[0].Trim(), file == "" ? null : file));
            }
        }

        public event EventHandler<DeviceEventArgs> DeviceDiscovered;
        public event EventHandler ScanTimeoutElapsed;
        public int ScanTimeout { get; set; } = 10000;
        public ScanMode ScanMode { get; set; }

        /// <summary>
        /// Every named device is reported at once before the wait, whether or not its file exists;
        /// Plugin.BLE reports devices one by one as the radio hears their advertisements during the
        /// scan.
        /// </summary>
        public async Task StartScanningForDevicesAsync()
        {
            _scan?.Cancel();
            var scan = _scan = new CancellationTokenSource();
            foreach (var device in _devices)
                DeviceDiscovered?.Invoke(this, new DeviceEventArgs(device));
            try
            {
                await Task.Delay(ScanTimeout, scan.Token);
            }
            catch (TaskCanceledException)
            {
                return;
            }
            ScanTimeoutElapsed?.Invoke(this, EventArgs.Empty);
        }

        public Task StopScanningForDevicesAsync()
        {
            _scan?.Cancel();
            return Task.CompletedTask;
        }

        public IReadOnlyList<IDevice> GetSystemConnectedOrPairedDevices()
        {
            // Lists only devices connected through this adapter, not the devices paired with the
            // phone that Plugin.BLE also returns.
            return _devices.Where(d => d.State == DeviceState.Connected).ToList();
        }

        /// <summary>
        /// Always succeeds at once and ignores the connect parameters, while Plugin.BLE waits for
        /// the radio and can fail to connect.
        /// </summary>
        public Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters = default, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ((Device)device).State = DeviceState.Connected;
            return Task.CompletedTask;
        }

        public async Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid, ConnectParameters connectParameters = default, CancellationToken cancellationToken = default)
        {
            var device = _devices.FirstOrDefault(d => d.Id == deviceGuid);
            if (device == null)
                throw new InvalidOperationException("No device in range has the id " + deviceGuid);
            await ConnectToDeviceAsync(device, connectParameters, cancellationToken);
            return device;
        }

        public Task DisconnectDeviceAsync(IDevice device)
        {
            ((Device)device).Disconnect();
            return Task.CompletedTask;
        }
    }

    class Device : IDevice
    {
        static readonly Guid UartService = Guid.Parse("6E400001-B5A3-F393-E0A9-E50E24DCCA9E");
        readonly string _file;
        Service _service;
        CancellationTokenSource _stream;

        public Device(string name, string file)
        {
            Name = name;
            _file = file;
            // The address and Id both come from MD5 hashes, starting from the name, so one name
            // always gives the same identity; Plugin.BLE takes them from the radio's hardware
            // address.
            var address = Hash(name);
            NativeDevice = string.Join(":", address.Take(6).Select(b => b.ToString("X2")));
            Id = new Guid(Hash((string)NativeDevice));
        }

        public string Name { get; }
        public object NativeDevice { get; }
        public Guid Id { get; }
        public DeviceState State { get; set; }

        public Task<IService> GetServiceAsync(Guid id)
        {
            if (_file == null || id != UartService || State != DeviceState.Connected)
                return Task.FromResult<IService>(null);
            return Task.FromResult<IService>(_service ?? (_service = new Service(this)));
        }

        internal void StartStream(Characteristic notify)
        {
            if (_stream != null || State != DeviceState.Connected)
                return;
            var samples = File.ReadAllLines(_file).Where(l => l.Trim() != "").Select(ParseSample).ToArray();
            var stop = _stream = new CancellationTokenSource();
            new Thread(() =>
            {
                var clock = Stopwatch.StartNew();
                for (long sent = 0; !stop.IsCancellationRequested; Thread.Sleep(10))
                {
                    for (long due = clock.ElapsedMilliseconds * 64 / 1000; sent < due && !stop.IsCancellationRequested; sent++)
                    {
                        var value = new byte[20];
                        var sample = samples[sent % samples.Length];
                        value[5] = (byte)(sent % 64);
                        value[9] = (byte)sample;
                        value[10] = (byte)(sample >> 8);
                        notify.Update(value);
                    }
                }
            }) { IsBackground = true, Name = "BLE " + Name }.Start();
        }

        internal void Disconnect()
        {
            _stream?.Cancel();
            _stream = null;
            State = DeviceState.Disconnected;
        }

        static short ParseSample(string line)
        {
            return short.TryParse(line.Trim(), out var value) ? value : (short)ushort.Parse(line.Trim());
        }

        static byte[] Hash(string text)
        {
            using (var md5 = MD5.Create())
                return md5.ComputeHash(Encoding.UTF8.GetBytes(text));
        }
    }

    class Service : IService
    {
        readonly Dictionary<Guid, Characteristic> _characteristics;

        public Service(Device device)
        {
            _characteristics = new Dictionary<Guid, Characteristic>
            {
                { Guid.Parse("6E400002-B5A3-F393-E0A9-E50E24DCCA9E"), new Characteristic(device, false) },
                { Guid.Parse("6E400003-B5A3-F393-E0A9-E50E24DCCA9E"), new Characteristic(device, true) },
            };
        }

        public Task<ICharacteristic> GetCharacteristicAsync(Guid id)
        {
            _characteristics.TryGetValue(id, out var characteristic);
            return Task.FromResult<ICharacteristic>(characteristic);
        }
    }

    class Characteristic : ICharacteristic
    {
        readonly Device _device;
        readonly bool _notify;

        public Characteristic(Device device, bool notify)
        {
            _device = device;
            _notify = notify;
        }

        public byte[] Value { get; private set; }
        public event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;

        public Task StartUpdatesAsync()
        {
            if (!_notify)
                throw new InvalidOperationException("This characteristic does not notify.");
            _device.StartStream(this);
            return Task.CompletedTask;
        }

        internal void Update(byte[] value)
        {
            Value = value;
            ValueUpdated?.Invoke(this, new CharacteristicUpdatedEventArgs(this));
        }
    }
}
