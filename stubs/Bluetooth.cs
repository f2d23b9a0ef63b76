// Stand-in for the Windows Runtime's Bluetooth LE device API (Windows.Devices.Bluetooth) and for the
// remote device itself, which no machine here has. Only what BLE_Control.cs calls, plus the
// constructor, Connect and Disconnect with which the example and tests play the device.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Foundation;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothCacheMode
    {
        Cached,
        Uncached
    }

    public enum BluetoothConnectionStatus
    {
        Disconnected,
        Connected
    }

    /// <summary>
    /// A stand-in device, kept in static state by its id until another is made with the same id.
    /// Events are raised on the calling thread.
    /// </summary>
    public class BluetoothLEDevice : IDisposable
    {
        static readonly Dictionary<string, BluetoothLEDevice> devices = new Dictionary<string, BluetoothLEDevice>();
        readonly List<GattDeviceService> services;

        public BluetoothLEDevice(string id, string name, bool isPaired, bool acceptsPairing, params GattDeviceService[] services)
        {
            this.services = services.ToList();
            DeviceInformation = new DeviceInformation()
            {
                Id = id,
                Name = name,
                Pairing = new DeviceInformationPairing() { IsPaired = isPaired, AcceptsPairing = acceptsPairing }
            };
            devices[id] = this;
        }

        public DeviceInformation DeviceInformation { get; private set; }

        public string Name
        {
            get { return DeviceInformation.Name; }
        }

        public BluetoothConnectionStatus ConnectionStatus { get; private set; }

        public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;

        internal string Selector
        {
            get { return GetDeviceSelectorFromConnectionStatus(ConnectionStatus); }
        }

        internal static List<BluetoothLEDevice> All()
        {
            return devices.Values.ToList();
        }

        public static Task<BluetoothLEDevice> FromIdAsync(string deviceId)
        {
            devices.TryGetValue(deviceId, out BluetoothLEDevice device);
            return Task.FromResult(device);
        }

        public static string GetDeviceSelectorFromConnectionStatus(BluetoothConnectionStatus connectionStatus)
        {
            return "BluetoothLE.ConnectionStatus:" + connectionStatus;
        }

        public void Connect()
        {
            SetConnectionStatus(BluetoothConnectionStatus.Connected);
        }

        public void Disconnect()
        {
            SetConnectionStatus(BluetoothConnectionStatus.Disconnected);
        }

        void SetConnectionStatus(BluetoothConnectionStatus status)
        {
            if (status == ConnectionStatus)
            {
                return;
            }
            string oldSelector = Selector;
            ConnectionStatus = status;
            ConnectionStatusChanged?.Invoke(this, null);
            DeviceWatcher.RaiseSelectorChanged(this, oldSelector);
        }

        public Task<GattDeviceServicesResult> GetGattServicesAsync(BluetoothCacheMode cacheMode)
        {
            if (ConnectionStatus != BluetoothConnectionStatus.Connected)
            {
                return Task.FromResult(new GattDeviceServicesResult() { Status = GattCommunicationStatus.Unreachable });
            }
            return Task.FromResult(new GattDeviceServicesResult() { Status = GattCommunicationStatus.Success, Services = services });
        }

        public Task<DeviceAccessStatus> RequestAccessAsync()
        {
            return Task.FromResult(DeviceAccessStatus.Allowed);
        }

        /// <summary>
        /// Closes this handle: handlers attached to ConnectionStatusChanged hear nothing more.
        /// </summary>
        public void Dispose()
        {
            ConnectionStatusChanged = null;
        }
    }
}
