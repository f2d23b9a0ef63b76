using System;
using System.Collections.Generic;
using BLELib;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Xunit;

// The stand-in devices and watchers live in static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BLELib.Tests
{
    public class ConnectTests
    {
        [Fact]
        public void StartMatchPairsConnectsAndSubscribesTheNamedDevice()
        {
            var data = new GattCharacteristic(new Guid("0000fff1-0000-1000-8000-00805f9b34fb"),
                GattCharacteristicProperties.Read | GattCharacteristicProperties.Write | GattCharacteristicProperties.Notify);
            var battery = new GattCharacteristic(new Guid("00002a19-0000-1000-8000-00805f9b34fb"),
                GattCharacteristicProperties.Read | GattCharacteristicProperties.Notify);
            var device = new BluetoothLEDevice("connect-B", "B", false, true,
                new GattDeviceService(new Guid("0000fff0-0000-1000-8000-00805f9b34fb"), data),
                new GattDeviceService(new Guid("0000180f-0000-1000-8000-00805f9b34fb"), battery));
            device.Connect();
            var reports = new List<BLEDevice>();
            var ble = new BLE_Control();
            ble.BLEStatusEvent += (publisher, report) => reports.Add(report);

            ble.StartMatch("A,B");

            BLEDevice last = reports[reports.Count - 1];
            Assert.Equal(1, last.StatusCode);
            Assert.Equal("找到设备并且停止搜索,找到的设备编号：1", last.StatusMessage);
            Assert.True(device.DeviceInformation.Pairing.IsPaired);
            Assert.Equal(GattClientCharacteristicConfigurationDescriptorValue.Notify, data.Cccd);
            Assert.Equal(GattClientCharacteristicConfigurationDescriptorValue.Notify, battery.Cccd);
        }
    }
}
