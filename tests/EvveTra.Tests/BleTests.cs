using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using zalnotec.BLE;
using Xunit;

namespace EvveTra.Tests
{
    // The library's own calls, through a device of the test's own.
    public class BleTests
    {
        /// <summary>
        /// Records each write's bytes and each device-level subscribe flag; Answer fixes the
        /// subscription result, and Confirm, when set, keeps subscriptions pending until the test
        /// completes it.
        /// </summary>
        class TestDevice : Device
        {
            public readonly List<byte[]> Writes = new List<byte[]>();
            public readonly List<bool> Subscriptions = new List<bool>();
            public bool Answer = true;
            public TaskCompletionSource<bool> Confirm;

            public override CharacteristicHandle GetCharacteristicHandle(Uuid serviceUUID, Uuid characteristicUUID) => new CharacteristicHandle(serviceUUID, characteristicUUID);
            public override DescriptorHandle GetDescriptorHandle(Uuid serviceUUID, Uuid characteristicUUID, Uuid descriptorUUID) => new DescriptorHandle(serviceUUID, characteristicUUID, descriptorUUID);
            public override Task<byte[]> ReadCharacteristic(CharacteristicHandle handle) => Task.FromResult<byte[]>(null);
            public override Task<bool> WriteCharacteristic(CharacteristicHandle handle, byte[] data) { Writes.Add(data); return Task.FromResult(true); }
            public override Task<bool> SubscribeCharacteristic(CharacteristicHandle handle, bool subscribe, bool indicate) { Subscriptions.Add(subscribe); return Confirm?.Task ?? Task.FromResult(Answer); }
        }

        static CharacteristicHandle Handle(string characteristic) => new CharacteristicHandle(new Uuid("181a"), new Uuid(characteristic));

        [Fact]
        public void UuidsCompareInTheirShortForm()
        {
            // A four-digit UUID expands into the Bluetooth base UUID in lowercase, and a base UUID
            // collapses back to four digits; one whose first block differs, as with 1234180f,
            // stays long but lowercase.
            Assert.Equal("0000180f-0000-1000-8000-00805f9b34fb", BLE.MakeLongFormUUID("180F"));
            Assert.Equal("180f", BLE.MakeShortFormUUID("0000180F-0000-1000-8000-00805F9B34FB"));
            Assert.Equal("1234180f-0000-1000-8000-00805f9b34fb", BLE.MakeShortFormUUID("1234180F-0000-1000-8000-00805F9B34FB"));
            // Uuids built from either form are equal and hash alike, so they can key dictionaries
            // and sets; a Uuid is not equal to its string.
            Assert.Equal(new Uuid("180f"), new Uuid("0000180F-0000-1000-8000-00805F9B34FB"));
            Assert.Equal(new Uuid("180f").GetHashCode(), new Uuid("0000180f-0000-1000-8000-00805f9b34fb").GetHashCode());
            Assert.NotEqual(new Uuid("180f"), new Uuid("2a19"));
            Assert.False(new Uuid("180f").Equals("180f"));
        }

        [Fact]
        public void HandlesAreEqualByTheirIdentifiers()
        {
            // Handles compare by their service and characteristic whatever the form or case of
            // each UUID, and a descriptor handle is not equal to a characteristic handle.
            Assert.Equal(Handle("fff7"), new CharacteristicHandle(new Uuid("0000181a-0000-1000-8000-00805f9b34fb"), new Uuid("FFF7")));
            Assert.NotEqual(Handle("fff7"), Handle("fff6"));
            Assert.Equal(new DescriptorHandle(new Uuid("181a"), new Uuid("fff7"), new Uuid("2902")), new DescriptorHandle(new Uuid("181A"), new Uuid("fff7"), new Uuid("00002902-0000-1000-8000-00805f9b34fb")));
            Assert.False(new DescriptorHandle(new Uuid("181a"), new Uuid("fff7"), new Uuid("2902")).Equals(Handle("fff7")));
            using (new Session(start: false))
                Assert.Equal(Handle("fff7"), new TestDevice().GetCharacteristicHandle("0000181A-0000-1000-8000-00805F9B34FB", "fff7"));
        }

        [Fact]
        public void OneDeviceSubscriptionServesAllHandlersOfACharacteristic()
        {
            var device = new TestDevice();
            var seen = new List<string>();
            NotificationHandler first = (d, c, value, when) => seen.Add("first " + value[0]);
            NotificationHandler second = (d, c, value, when) => seen.Add("second " + value[0]);
            // The first handler creates the one device subscription and the second only joins it,
            // so Subscriptions records a single true.
            Assert.True(device.SubscribeCharacteristic(Handle("fff7"), false, first).Result);
            Assert.True(device.SubscribeCharacteristic(Handle("fff7"), false, second).Result);
            Assert.Equal(new[] { true }, device.Subscriptions);

            device.NotifyCharacteristic(Handle("fff7"), new byte[] { 1 }, DateTime.Now);
            // A notification for fff6 has no handlers and reaches nobody.
            device.NotifyCharacteristic(Handle("fff6"), new byte[] { 2 }, DateTime.Now);
            Assert.Equal(new[] { "first 1", "second 1" }, seen);

            // Removing one handler keeps the device subscribed for the other, so value 3 reaches
            // only the second handler.
            Assert.True(device.UnsubscribeCharacteristic(Handle("fff7"), first).Result);
            device.NotifyCharacteristic(Handle("fff7"), new byte[] { 3 }, DateTime.Now);
            Assert.Equal(new[] { true }, device.Subscriptions);
            // Removing the last handler unsubscribes the device, which records false; value 4 then
            // reaches nobody, and a further unsubscribe returns false.
            Assert.True(device.UnsubscribeCharacteristic(Handle("fff7"), second).Result);
            Assert.Equal(new[] { true, false }, device.Subscriptions);
            device.NotifyCharacteristic(Handle("fff7"), new byte[] { 4 }, DateTime.Now);
            Assert.Equal(new[] { "first 1", "second 1", "second 3" }, seen);
            Assert.False(device.UnsubscribeCharacteristic(Handle("fff7"), second).Result);
        }

        [Fact]
        public void HandlersThatSubscribeBeforeTheDeviceConfirmsJoinOneGroup()
        {
            var device = new TestDevice { Confirm = new TaskCompletionSource<bool>() };
            int calls = 0;
            // Both calls are made while the device's confirmation is still pending, and both
            // finish with its result once SetResult runs.
            Task<bool> first = device.SubscribeCharacteristic(Handle("fff7"), false, (d, c, v, w) => calls++);
            Task<bool> second = device.SubscribeCharacteristic(Handle("fff7"), false, (d, c, v, w) => calls++);
            device.Confirm.SetResult(true);
            Assert.True(first.Result);
            Assert.True(second.Result);
            device.NotifyCharacteristic(Handle("fff7"), new byte[] { 1 }, DateTime.Now);
            // One notification calls both handlers, so the second joined the first's pending group
            // and was not lost.
            Assert.Equal(2, calls);
        }

        [Fact]
        public void AFailedSubscriptionLeavesNoGroupBehind()
        {
            var device = new TestDevice { Answer = false };
            int calls = 0;
            // The device refuses, so the subscription returns false and the handler is not kept:
            // the notification that follows calls nothing.
            Assert.False(device.SubscribeCharacteristic(Handle("fff7"), true, (d, c, v, w) => calls++).Result);
            device.NotifyCharacteristic(Handle("fff7"), new byte[] { 1 }, DateTime.Now);
            device.Answer = true;
            // The retry reaches the device again, giving two recorded calls, so the failed attempt
            // left no group for it to join.
            Assert.True(device.SubscribeCharacteristic(Handle("fff7"), true, (d, c, v, w) => calls++).Result);
            Assert.Equal(2, device.Subscriptions.Count);
            Assert.Equal(0, calls);
        }

        [Fact]
        public void WritesEncodeNumbersAndTimes()
        {
            var device = new TestDevice();
            // 300 is 0x012C, written low byte first.
            device.WriteCharacteristicUInt16(Handle("2a21"), 300).Wait();
            // The 2a08 time is seven bytes: 2024 as 0x07E8 low byte first, then month, day, hour,
            // minute and second.
            device.WriteCharacteristicDateTime2A08(Handle("2a08"), new DateTime(2024, 3, 5, 14, 7, 9)).Wait();
            // 2a2b adds three bytes to those seven: 500 ms as 128 in units of 1/256 s, the
            // weekday, and a final 1.
            device.WriteCharacteristicDateTime2A2B(Handle("2a2b"), new DateTime(2024, 3, 10, 14, 7, 9, 500)).Wait();
            Assert.Equal(new byte[] { 0x2C, 0x01 }, device.Writes[0]);
            Assert.Equal(new byte[] { 0xE8, 0x07, 3, 5, 14, 7, 9 }, device.Writes[1]);
            // 2024-03-10 is a Sunday, weekday 7.
            Assert.Equal(new byte[] { 0xE8, 0x07, 3, 10, 14, 7, 9, 128, 7, 1 }, device.Writes[2]);
            var sb = new StringBuilder();
            // Each byte is dumped as a space followed by two lowercase hex digits.
            device.dumpByteArray(sb, new byte[] { 10, 255 });
            Assert.Equal(" 0a ff", sb.ToString());
        }

        [Fact]
        public void DiagnosticsFollowTheVerbosityAndTheAddressFilter()
        {
            using (var session = new Session(start: false))
            {
                // Warning is below Info, so this first read prints nothing.
                BLE.ble().setDiagnosticVerbosity(Verbosity.Warning);
                ReadCalibration(session, "TEMPBLE1-Fridge");
                BLE.ble().setDiagnosticVerbosity(Verbosity.Info);
                // The filter names only the Freezer's address, so the next Fridge read is silent
                // and the Freezer read is traced.
                BLE.ble().setDiagnosticFilter("AA:00:00:00:00:02");
                ReadCalibration(session, "TEMPBLE1-Fridge");
                ReadCalibration(session, "TEMPBLE2-Freezer");
                // An empty filter lets every address through again, because All over no elements
                // is true.
                BLE.ble().setDiagnosticFilter(new string[0]);
                ReadCalibration(session, "TEMPBLE1-Fridge");
                // The fff7 bytes are the calibration date as little-endian seconds since
                // 2000-01-01, as Logger.Read encodes them.
                Assert.Equal(new[] { "BLE AA:00:00:00:00:02 read fff7: 00 42 07 2f", "BLE AA:00:00:00:00:01 read fff7: 80 0a 55 2f" }, session.Output.Split('\n').Where(l => l.StartsWith("BLE")));
            }
        }

        static void ReadCalibration(Session session, string name)
        {
            // ConnectAsync finds the logger by the address in its own advertisement; the read of
            // fff7 then triggers a trace line when diagnostics allow it.
            Device device = BLE.ble().ConnectAsync(session.Logger(name).Advertise()).Result;
            device.ReadCharacteristic(device.GetCharacteristicHandle("181a", "fff7")).Wait();
        }
    }
}
