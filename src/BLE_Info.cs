using System;
using System.Collections.Generic;

using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

namespace BLELib
{
    /// <summary>
    /// 服务与特征的名称，数据的显示格式
    /// </summary>
    public static class BLE_Info
    {
        static readonly Dictionary<int, string> serviceNames = new Dictionary<int, string>() { { 0x180F, "Battery" } };
        static readonly Dictionary<int, string> characteristicNames = new Dictionary<int, string>() { { 0x2A19, "BatteryLevel" } };

        public static string GetServiceName(GattDeviceService service)
        {
            return GetName(service.Uuid, serviceNames);
        }

        public static string GetCharacteristicName(GattCharacteristic characteristic)
        {
            return GetName(characteristic.Uuid, characteristicNames);
        }

        /// <summary>
        /// A UUID on the Bluetooth base UUID is named by its 16-bit short id: by its name where one is
        /// known, otherwise by the short id in decimal. Any other UUID is named by its text.
        /// </summary>
        static string GetName(Guid uuid, Dictionary<int, string> names)
        {
            string text = uuid.ToString();
            if (!text.StartsWith("0000") || !text.EndsWith("-0000-1000-8000-00805f9b34fb"))
            {
                return text;
            }
            int shortId = Convert.ToInt32(text.Substring(4, 4), 16);
            return names.TryGetValue(shortId, out string name) ? name : shortId.ToString();
        }

        /// <summary>
        /// format为显示格式的名称：没有显示格式时为"HEX"，按字节显示
        /// </summary>
        public static void FormatValueByPresentation(IBuffer buffer, GattPresentationFormat presentationFormat, out string format)
        {
            format = presentationFormat == null ? "HEX" : "PRESENTATION";
        }
    }
}
