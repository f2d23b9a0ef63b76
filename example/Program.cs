using System;
using System.Text;
using BLELib;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace BLELib.Example
{
    /// <summary>
    /// Drives BLELib as a Windows program would, against a device played through the stand-in in stubs/.
    /// </summary>
    static class Program
    {
        static void Main()
        {
            Console.OutputEncoding = new UTF8Encoding(false);

            // The device: data service 0xFFF0/0xFFF1 and battery service 0x180F/0x2A19, connected.
            var data = new GattCharacteristic(new Guid("0000fff1-0000-1000-8000-00805f9b34fb"),
                GattCharacteristicProperties.Read | GattCharacteristicProperties.Write | GattCharacteristicProperties.Notify);
            var battery = new GattCharacteristic(new Guid("00002a19-0000-1000-8000-00805f9b34fb"),
                GattCharacteristicProperties.Read | GattCharacteristicProperties.Notify);
            var device = new BluetoothLEDevice("example-device", "YXT-01", false, true,
                new GattDeviceService(new Guid("0000fff0-0000-1000-8000-00805f9b34fb"), data),
                new GattDeviceService(new Guid("0000180f-0000-1000-8000-00805f9b34fb"), battery));
            device.Connect();

            var ble = new BLE_Control();
            ble.BLEStatusEvent += Print;
            ble.BLEMessageEvent += Print;
            ble.StartMatch(device.Name);

            // Notifications: report 5, report 6 with sub id 0x03, and a battery level of 100.
            data.Send(new byte[] { 0x15, 0x01 });
            data.Send(new byte[] { 0x06, 0x00, 0x00, 0x03 });
            battery.Send(new byte[] { 0x64 });

            // Write.
            Console.WriteLine("WriteBLE: " + ble.WriteBLE("01 a2"));
            Console.WriteLine("device received: " + BitConverter.ToString(data.Value).Replace('-', ' '));

            // Read.
            data.Value = new byte[] { 0x12, 0x34 };
            Console.WriteLine("ReadBLE: " + ble.ReadBLE());

            // The device disconnects and connects again.
            device.Disconnect();
            device.Connect();

            // Close.
            Console.WriteLine("CloseBLE: " + ble.CloseBLE());
        }

        static void Print(string publisher, BLEDevice report)
        {
            Console.WriteLine("0x{0:X} {1} {2}", report.StatusCode, report.StatusMessage, report.Data);
        }
    }
}
