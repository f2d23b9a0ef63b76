// Stand-in for the Windows Runtime's GATT client API (Windows.Devices.Bluetooth.GenericAttributeProfile)
// and for the remote device's services and characteristics, which no machine here has. Only what
// BLE_Control.cs calls, plus the constructors, Value, Cccd and Send with which the example and tests
// play the device.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus
    {
        Success,
        Unreachable
    }

    /// <summary>
    /// The characteristic property bits of the Bluetooth Core Specification.
    /// </summary>
    [Flags]
    public enum GattCharacteristicProperties
    {
        None = 0,
        Read = 0x02,
        WriteWithoutResponse = 0x04,
        Write = 0x08,
        Notify = 0x10,
        Indicate = 0x20
    }

    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        None,
        Notify,
        Indicate
    }

    public enum GattWriteOption
    {
        WriteWithResponse,
        WriteWithoutResponse
    }

    public class GattPresentationFormat
    {
    }

    public class GattDeviceServicesResult
    {
        public GattCommunicationStatus Status { get; internal set; }
        public IReadOnlyList<GattDeviceService> Services { get; internal set; }
    }

    public class GattCharacteristicsResult
    {
        public GattCommunicationStatus Status { get; internal set; }
        public IReadOnlyList<GattCharacteristic> Characteristics { get; internal set; }
    }

    public class GattDescriptorsResult
    {
        public GattCommunicationStatus Status { get; internal set; }
    }

    public class GattReadResult
    {
        public GattCommunicationStatus Status { get; internal set; }
        public IBuffer Value { get; internal set; }
    }

    public class GattWriteResult
    {
        public GattCommunicationStatus Status { get; internal set; }
    }

    public class GattValueChangedEventArgs
    {
        public IBuffer CharacteristicValue { get; internal set; }
    }

    public class GattDeviceService
    {
        readonly List<GattCharacteristic> characteristics;

        public GattDeviceService(Guid uuid, params GattCharacteristic[] characteristics)
        {
            Uuid = uuid;
            this.characteristics = characteristics.ToList();
        }

        public Guid Uuid { get; private set; }

        public Task<DeviceAccessStatus> RequestAccessAsync()
        {
            return Task.FromResult(DeviceAccessStatus.Allowed);
        }

        public Task<GattCharacteristicsResult> GetCharacteristicsAsync(BluetoothCacheMode cacheMode)
        {
            return Task.FromResult(new GattCharacteristicsResult() { Status = GattCommunicationStatus.Success, Characteristics = characteristics });
        }
    }

    /// <summary>
    /// A characteristic of a stand-in device, holding its current value and its client
    /// characteristic configuration descriptor (CCCD).
    /// </summary>
    public class GattCharacteristic
    {
        public GattCharacteristic(Guid uuid, GattCharacteristicProperties properties, params GattPresentationFormat[] presentationFormats)
        {
            Uuid = uuid;
            CharacteristicProperties = properties;
            PresentationFormats = presentationFormats.ToList();
            Value = new byte[0];
        }

        public Guid Uuid { get; private set; }
        public GattCharacteristicProperties CharacteristicProperties { get; private set; }
        public IReadOnlyList<GattPresentationFormat> PresentationFormats { get; private set; }

        /// <summary>
        /// The value on the device: what a read returns and what a write stores.
        /// </summary>
        public byte[] Value { get; set; }

        public GattClientCharacteristicConfigurationDescriptorValue Cccd { get; private set; }

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        /// <summary>
        /// The device sends value; it reaches ValueChanged only while the CCCD is Notify or Indicate.
        /// </summary>
        public void Send(byte[] value)
        {
            if (Cccd != GattClientCharacteristicConfigurationDescriptorValue.None)
            {
                ValueChanged?.Invoke(this, new GattValueChangedEventArgs() { CharacteristicValue = value.AsBuffer() });
            }
        }

        /// <summary>
        /// Reads, writes and CCCD writes go over the radio: the device answers a few milliseconds
        /// later, on another thread.
        /// </summary>
        static Task<T> OverTheRadio<T>(Func<T> answer)
        {
            return Task.Delay(5).ContinueWith(delay => answer());
        }

        public Task<GattDescriptorsResult> GetDescriptorsAsync(BluetoothCacheMode cacheMode)
        {
            return Task.FromResult(new GattDescriptorsResult() { Status = GattCommunicationStatus.Success });
        }

        public Task<GattReadResult> ReadValueAsync(BluetoothCacheMode cacheMode)
        {
            return OverTheRadio(() => new GattReadResult() { Status = GattCommunicationStatus.Success, Value = Value.AsBuffer() });
        }

        public Task<GattWriteResult> WriteValueWithResultAsync(IBuffer value, GattWriteOption writeOption)
        {
            CryptographicBuffer.CopyToByteArray(value, out byte[] bytes);
            return OverTheRadio(() =>
            {
                Value = bytes;
                return new GattWriteResult() { Status = GattCommunicationStatus.Success };
            });
        }

        public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            return OverTheRadio(() =>
            {
                Cccd = clientCharacteristicConfigurationDescriptorValue;
                return GattCommunicationStatus.Success;
            });
        }
    }
}
