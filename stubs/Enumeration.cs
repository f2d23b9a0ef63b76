// Stand-in for the Windows Runtime's device enumeration API (Windows.Devices.Enumeration), which no
// machine here has. Only what BLE_Control.cs calls; watchers see the stand-in devices of
// Windows.Devices.Bluetooth.BluetoothLEDevice.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Foundation;

namespace Windows.Devices.Enumeration
{
    public enum DeviceInformationKind
    {
        AssociationEndpoint
    }

    /// <summary>
    /// Has only Allowed, and both RequestAccessAsync stubs return it; the Windows enum also has
    /// Unspecified, DeniedByUser and DeniedBySystem.
    /// </summary>
    public enum DeviceAccessStatus
    {
        Allowed
    }

    public enum DevicePairingResultStatus
    {
        Paired,
        Failed
    }

    public class DevicePairingResult
    {
        public DevicePairingResultStatus Status { get; internal set; }
    }

    public class DeviceInformationUpdate
    {
    }

    public class DeviceInformationPairing
    {
        internal bool AcceptsPairing;

        public bool IsPaired { get; internal set; }

        /// <summary>
        /// Pairs a device that accepts pairing; started watchers then raise Updated for it.
        /// </summary>
        public Task<DevicePairingResult> PairAsync()
        {
            if (!AcceptsPairing)
            {
                return Task.FromResult(new DevicePairingResult() { Status = DevicePairingResultStatus.Failed });
            }
            IsPaired = true;
            DeviceWatcher.RaiseUpdated();
            return Task.FromResult(new DevicePairingResult() { Status = DevicePairingResultStatus.Paired });
        }
    }

    public class DeviceInformation
    {
        public string Id { get; internal set; }
        public string Name { get; internal set; }
        public DeviceInformationPairing Pairing { get; internal set; }

        /// <summary>
        /// Ignores additionalProperties and kind and keeps the filter as plain text, which Start
        /// compares whole against a device's selector; Windows parses the filter as an AQS query
        /// and uses the kind.
        /// </summary>
        public static DeviceWatcher CreateWatcher(string aqsFilter, IEnumerable<string> additionalProperties, DeviceInformationKind kind)
        {
            return new DeviceWatcher(aqsFilter);
        }
    }

    /// <summary>
    /// Watches the stand-in devices whose selector matches this watcher's filter. Events are raised on
    /// the calling thread.
    /// </summary>
    public class DeviceWatcher
    {
        static readonly List<DeviceWatcher> started = new List<DeviceWatcher>();
        readonly string filter;

        internal DeviceWatcher(string filter)
        {
            this.filter = filter;
        }

        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Updated;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Removed;
        public event TypedEventHandler<DeviceWatcher, object> EnumerationCompleted;
        public event TypedEventHandler<DeviceWatcher, object> Stopped;

        public void Start()
        {
            started.Add(this);
            foreach (BluetoothLEDevice device in BluetoothLEDevice.All())
            {
                if (!started.Contains(this))
                {
                    return;
                }
                if (device.Selector == filter)
                {
                    Added?.Invoke(this, device.DeviceInformation);
                }
            }
            if (started.Contains(this))
            {
                EnumerationCompleted?.Invoke(this, null);
            }
        }

        public void Stop()
        {
            if (started.Remove(this))
            {
                Stopped?.Invoke(this, null);
            }
        }

        /// <summary>
        /// Tells the started watchers that a device's selector changed from oldSelector.
        /// </summary>
        internal static void RaiseSelectorChanged(BluetoothLEDevice device, string oldSelector)
        {
            foreach (DeviceWatcher watcher in started.ToList())
            {
                if (device.Selector == watcher.filter)
                {
                    watcher.Added?.Invoke(watcher, device.DeviceInformation);
                }
                else if (oldSelector == watcher.filter)
                {
                    watcher.Removed?.Invoke(watcher, new DeviceInformationUpdate());
                }
            }
        }

        internal static void RaiseUpdated()
        {
            foreach (DeviceWatcher watcher in started.ToList())
            {
                watcher.Updated?.Invoke(watcher, new DeviceInformationUpdate());
            }
        }
    }
}
