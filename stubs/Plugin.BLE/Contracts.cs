// Stand-in for the Plugin.BLE package: the types UWB.LE names (see Bluetooth.cs).
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE.Abstractions
{
    public struct ConnectParameters
    {
        /// <summary>
        /// The autoConnect argument is dropped in this stub, which keeps nothing; the Plugin.BLE
        /// struct stores it in its AutoConnect property.
        /// </summary>
        public ConnectParameters(bool autoConnect)
        {
        }
    }

    /// <summary>
    /// This stub has only two states, while Plugin.BLE also has Connecting and Limited.
    /// </summary>
    public enum DeviceState
    {
        Disconnected,
        Connected
    }
}

namespace Plugin.BLE.Abstractions.Contracts
{
    public enum ScanMode
    {
        LowLatency
    }

    public interface IBluetoothLE
    {
        IAdapter Adapter { get; }
    }

    public interface IAdapter
    {
        event EventHandler<DeviceEventArgs> DeviceDiscovered;
        event EventHandler ScanTimeoutElapsed;
        int ScanTimeout { get; set; }
        ScanMode ScanMode { get; set; }
        Task StartScanningForDevicesAsync();
        Task StopScanningForDevicesAsync();
        IReadOnlyList<IDevice> GetSystemConnectedOrPairedDevices();
        Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters = default, CancellationToken cancellationToken = default);
        Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid, ConnectParameters connectParameters = default, CancellationToken cancellationToken = default);
        Task DisconnectDeviceAsync(IDevice device);
    }

    public interface IDevice
    {
        string Name { get; }
        object NativeDevice { get; }
        Guid Id { get; }
        DeviceState State { get; }
        Task<IService> GetServiceAsync(Guid id);
    }

    public interface IService
    {
        Task<ICharacteristic> GetCharacteristicAsync(Guid id);
    }

    public interface ICharacteristic
    {
        byte[] Value { get; }
        event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;
        Task StartUpdatesAsync();
    }
}

namespace Plugin.BLE.Abstractions.EventArgs
{
    public class DeviceEventArgs : System.EventArgs
    {
        public DeviceEventArgs(Contracts.IDevice device)
        {
            Device = device;
        }

        public Contracts.IDevice Device { get; }
    }

    public class CharacteristicUpdatedEventArgs : System.EventArgs
    {
        public CharacteristicUpdatedEventArgs(Contracts.ICharacteristic characteristic)
        {
            Characteristic = characteristic;
        }

        public Contracts.ICharacteristic Characteristic { get; }
    }
}
