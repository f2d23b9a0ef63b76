/*
 * Exercises BLE_Control against devices built in each test. ConnectDevice builds and connects a
 * device. Library returns a BLE_Control whose BLEStatusEvent and BLEMessageEvent reports land in
 * the reports and messages lists. Connected chains the two, runs StartMatch and clears the lists,
 * so a test starts from a matched device. Assertions check those lists and the device's pairing,
 * CCCD and value. Calls that wait on the device's delayed answers go through ReturnsOnUiThread,
 * which catches a call that would hang on a thread whose posted work never runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BLELib;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Xunit;

// The stand-in devices and watchers live in static state. Watchers that never matched stay started,
// so each test names its devices differently.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BLELib.Tests
{
    public class BLE_ControlTests
    {
        /// <summary>
        /// The default data properties; the notifyless case drops Notify to check that matching
        /// then fails.
        /// </summary>
        const GattCharacteristicProperties ReadWriteNotify =
            GattCharacteristicProperties.Read | GattCharacteristicProperties.Write | GattCharacteristicProperties.Notify;

        /// <summary>
        /// Every BLEStatusEvent report, in order; most assertions read the last entry or search the
        /// whole list.
        /// </summary>
        readonly List<BLEDevice> reports = new List<BLEDevice>();
        readonly List<BLEDevice> messages = new List<BLEDevice>();
        BluetoothLEDevice device;
        GattCharacteristic data;
        GattCharacteristic battery;

        /// <summary>
        /// Makes an unpaired device named name with 0xFFF0/0xFFF1 and 0x180F/0x2A19, and connects it.
        /// </summary>
        void ConnectDevice(string name, bool acceptsPairing = true, GattCharacteristicProperties dataProperties = ReadWriteNotify)
        {
            data = new GattCharacteristic(new Guid("0000fff1-0000-1000-8000-00805f9b34fb"), dataProperties);
            battery = new GattCharacteristic(new Guid("00002a19-0000-1000-8000-00805f9b34fb"),
                GattCharacteristicProperties.Read | GattCharacteristicProperties.Notify);
            device = new BluetoothLEDevice(name, name, false, acceptsPairing,
                new GattDeviceService(new Guid("0000fff0-0000-1000-8000-00805f9b34fb"), data),
                new GattDeviceService(new Guid("0000180f-0000-1000-8000-00805f9b34fb"), battery));
            device.Connect();
        }

        BLE_Control Library()
        {
            var ble = new BLE_Control();
            ble.BLEStatusEvent += (publisher, report) => reports.Add(report);
            ble.BLEMessageEvent += (publisher, report) => messages.Add(report);
            return ble;
        }

        /// <summary>
        /// Precondition for the later tests: the last report after StartMatch must be status 1. The
        /// lists are cleared afterwards, so counts and orders asserted later hold only what follows
        /// the match.
        /// </summary>
        BLE_Control Connected(string name)
        {
            ConnectDevice(name);
            BLE_Control ble = Library();
            ble.StartMatch(name);
            Assert.Equal(1, reports.Last().StatusCode);
            reports.Clear();
            return ble;
        }

        bool Reported(string message)
        {
            return reports.Any(r => r.StatusMessage == message);
        }

        /// <summary>
        /// Runs call on a thread that, like a Windows Forms UI thread, has a synchronization context
        /// and is blocked while call runs. False when call has not returned within five seconds.
        /// </summary>
        static bool ReturnsOnUiThread(Action call)
        {
            var thread = new Thread(() =>
            {
                // Set on the new thread itself, so awaits inside call capture BlockedUiContext
                // rather than no context.
                SynchronizationContext.SetSynchronizationContext(new BlockedUiContext());
                call();
            }) { IsBackground = true };
            thread.Start();
            // The thread is background, so a call that never returns does not keep the test run
            // alive after Join gives up.
            return thread.Join(5000);
        }

        /// <summary>
        /// What is posted to a UI thread that is blocked in a call does not run.
        /// </summary>
        class BlockedUiContext : SynchronizationContext
        {
            /// <summary>
            /// Dropping every callback means a call that blocks until a posted continuation runs
            /// never returns, and Join then times out.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state)
            {
            }
        }

        [Fact]
        public void StartMatchPairsConnectsAndSubscribesTheNamedDevice()
        {
            ConnectDevice("B");
            BLE_Control ble = Library();

            // Only B exists, so the test also shows that a comma-separated list matches any one
            // listed name.
            ble.StartMatch("A,B");

            Assert.Equal(1, reports.Last().StatusCode);
            Assert.Equal("找到设备并且停止搜索,找到的设备编号：1", reports.Last().StatusMessage);
            // ConnectDevice makes the device unpaired, so true here shows StartMatch paired it.
            Assert.True(device.DeviceInformation.Pairing.IsPaired);
            // The stub sets Cccd only inside the delayed answer on another thread, so these pass
            // only once both CCCD writes have completed before StartMatch returned.
            Assert.Equal(GattClientCharacteristicConfigurationDescriptorValue.Notify, data.Cccd);
            Assert.Equal(GattClientCharacteristicConfigurationDescriptorValue.Notify, battery.Cccd);

            bool matched = false;
            Assert.True(ReturnsOnUiThread(() => matched = ble.MatchDeviceState()));
            Assert.True(matched);
        }

        [Fact]
        public void StartMatchLeavesUnlistedUnpairableAndNotifylessDevicesUnconnected()
        {
            // Four independent failures, each on a newly named device, since watchers left started
            // from earlier cases still see later devices. Each case must report its own message
            // and never status 1.
            ConnectDevice("unlisted");
            Library().StartMatch("listed-1,listed-2");
            Assert.True(Reported("设备搜索完毕"));
            Assert.DoesNotContain(reports, r => r.StatusCode == 1);

            reports.Clear();
            ConnectDevice("unpairable", acceptsPairing: false);
            Library().StartMatch("unpairable");
            Assert.True(Reported("设备配对失败"));
            Assert.DoesNotContain(reports, r => r.StatusCode == 1);

            reports.Clear();
            ConnectDevice("notifyless", dataProperties: GattCharacteristicProperties.Read | GattCharacteristicProperties.Write);
            Library().StartMatch("notifyless");
            Assert.True(Reported("该特征不支持任何操作或缺少操作"));
            Assert.DoesNotContain(reports, r => r.StatusCode == 1);

            reports.Clear();
            // Built already paired and reusing the last battery characteristic, so neither pairing
            // nor notify support fails; the device lacks the 0xFFF0 service.
            device = new BluetoothLEDevice("battery-only", "battery-only", true, true,
                new GattDeviceService(new Guid("0000180f-0000-1000-8000-00805f9b34fb"), battery));
            device.Connect();
            Library().StartMatch("battery-only");
            Assert.True(Reported("没有找到服务"));
            Assert.DoesNotContain(reports, r => r.StatusCode == 1);
        }

        [Fact]
        public void NotificationsAreReportedByReportId()
        {
            Connected("notifier");

            // One data notification with each of three first bytes plus a battery one. Only the
            // first data notification and the battery one reach BLEStatusEvent, as 0x500 and 0x10.
            // The 0x06 one reaches only BLEMessageEvent as 0x603. The 0x07 one reaches neither.
            data.Send(new byte[] { 0x15, 0x01 });
            data.Send(new byte[] { 0x06, 0x00, 0x00, 0x03 });
            battery.Send(new byte[] { 0x64 });
            data.Send(new byte[] { 0x07, 0x01 });

            Assert.Equal(new[] { 0x500, 0x10 }, reports.Select(r => r.StatusCode));
            Assert.Equal("15 01", reports[0].Data);
            Assert.Equal("64", reports[1].Data);
            Assert.Equal(0x603, Assert.Single(messages).StatusCode);
        }

        [Fact]
        public void ConnectionChangesAreReported()
        {
            Connected("flaky");

            // Disconnect then Connect each raise ConnectionStatusChanged once; exactly two
            // reports, 2 then 3, are expected.
            device.Disconnect();
            device.Connect();

            Assert.Equal(new[] { 2, 3 }, reports.Select(r => r.StatusCode));
        }

        [Fact]
        public void ReadBLEReturnsTheValueAsHexTextOnceConnected()
        {
            BLE_Control ble = Connected("readable");
            data.Value = new byte[] { 0x01, 0xA2 };

            string read = null;
            Assert.True(ReturnsOnUiThread(() => read = ble.ReadBLE()));
            Assert.Equal("01 A2", read);

            // A library that never matched has nothing to read: it returns empty text and reports
            // it.
            Assert.Equal("", Library().ReadBLE());
            Assert.True(Reported("未找到可读取的特征"));
        }

        [Fact]
        public void WriteBLEPutsHexTextOnTheDevice()
        {
            BLE_Control ble = Connected("writable");

            bool written = false;
            Assert.True(ReturnsOnUiThread(() => written = ble.WriteBLE("01 a2")));
            Assert.True(written);
            Assert.Equal(new byte[] { 0x01, 0xA2 }, data.Value);

            // Empty text and an odd count of hex digits are both refused with false, each with its
            // own message.
            Assert.False(ble.WriteBLE(""));
            Assert.True(Reported("数据为空"));
            Assert.False(ble.WriteBLE("01 a"));
            Assert.True(Reported("写入失败"));
        }

        [Fact]
        public void CloseBLEUnsubscribesEverySlot()
        {
            BLE_Control ble = Connected("closable");

            bool closed = false;
            Assert.True(ReturnsOnUiThread(() => closed = ble.CloseBLE()));
            Assert.True(closed);
            Assert.Equal(GattClientCharacteristicConfigurationDescriptorValue.None, data.Cccd);
            Assert.Equal(GattClientCharacteristicConfigurationDescriptorValue.None, battery.Cccd);
            // With the CCCDs back at None the stub drops Send, so no report can arrive.
            data.Send(new byte[] { 0x15 });
            battery.Send(new byte[] { 0x64 });
            Assert.Empty(reports);

            // The same library can match again after closing; the fresh reports show both
            // subscriptions are back.
            ble.StartMatch("closable");
            reports.Clear();
            data.Send(new byte[] { 0x15 });
            battery.Send(new byte[] { 0x64 });
            Assert.Equal(new[] { 0x500, 0x10 }, reports.Select(r => r.StatusCode));

            // A library that never matched has nothing to close and returns false.
            Assert.False(Library().CloseBLE());
        }

        [Fact]
        public void WatcherReportsRemovalUpdateAndStop()
        {
            // Matching starts before any device exists, so everything that follows arrives through
            // the watcher's events.
            BLE_Control ble = Library();
            ble.StartMatch("watched");

            // Connecting passer-by and then disconnecting it raises Removed on every started
            // watcher whose filter equals the connected selector.
            ConnectDevice("passer-by");
            device.Disconnect();
            Assert.True(Reported("设备移除"));

            // The new device accepts pairing but is not paired. Pairing it makes the stub raise
            // Updated on every started watcher, which must surface as status 17. The match must
            // then stop the search and end on status 1.
            ConnectDevice("watched");
            Assert.Contains(reports, r => r.StatusCode == 17 && r.StatusMessage == "设备更新");
            Assert.True(Reported("设备搜索停止"));
            Assert.Equal(1, reports.Last().StatusCode);
        }
    }
}
