/*
 * Tests TEMPBLE1 objects built directly from hand-made advertisements, plus the READ value type
 * and the temperature helpers. Data packs a timestamp, a temperature and a battery byte, and Adv
 * puts them under one service-data key. The sort test sets the static SortMode before each Sort,
 * and the helper test needs a Session for its preferences folder. This shared state is why the
 * assembly's tests run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using zalnotec.BLE;
using Xunit;
using static EvveTra.Helpers.Helpers;

namespace EvveTra.Tests
{
    // TEMPBLE's advertisement, battery and sort rules, READ and the temperature helpers.
    public class TempbleTests
    {
        /// <summary>
        /// Four bytes of uint, four of float and one battery byte, in BitConverter's byte order; a
        /// missing value becomes four 0xFF bytes.
        /// </summary>
        static byte[] Data(uint? when, float? temperature, byte battery) =>
            (when.HasValue ? BitConverter.GetBytes(when.Value) : new byte[] { 0xFF, 0xFF, 0xFF, 0xFF })
            .Concat(temperature.HasValue ? BitConverter.GetBytes(temperature.Value) : new byte[] { 0xFF, 0xFF, 0xFF, 0xFF })
            .Concat(new[] { battery }).ToArray();

        static Advertisement Adv(string key, byte[] data, int rssi = -50, string address = "AA") =>
            new Advertisement { deviceName = "TEMPBLE1-" + address, deviceAddress = address, rssi = rssi, serviceData = new Dictionary<string, byte[]> { { key, data } } };

        [Fact]
        public void AdvertisementsGiveTemperatureBatteryAndPairing()
        {
            // An all-0xFF timestamp is taken as now, and battery byte 255 reads as 100.
            var live = new TEMPBLE1(TEMPBLE.READ.UNIT.CELSIUS, Adv("181a", Data(null, 21.5f, 255)), true);
            Assert.Equal(21.5, live.Temperature.Value.Value);
            Assert.InRange(live.Temperature.When, DateTime.Now.AddSeconds(-5), DateTime.Now);
            Assert.Equal(100, live.Battery.Value.Value);
            Assert.Equal(TEMPBLE.CONNECTION_STATUS.OK, live.ConnectionStatus);

            live.update(Adv("0000181a-0000-1000-8000-00805f9b34fb", Data(86400, 3f, 0)), false);
            // 86400 seconds after 2000-01-01 is 2000-01-02, so the timestamp counts seconds from
            // that date. The long-form key is read like the short one.
            Assert.Equal(new DateTime(2000, 1, 2), live.Temperature.When);
            Assert.Equal(3, live.Temperature.Value.Value);
            Assert.Equal(0, live.Battery.Value.Value);
            Assert.Equal(TEMPBLE.CONNECTION_STATUS.ALARM, live.ConnectionStatus);

            var none = new TEMPBLE1(TEMPBLE.READ.UNIT.CELSIUS, Adv("181a", Data(null, null, 128)), true);
            none.update(Adv("181a", new byte[] { 1, 2, 3 }), true);
            none.update(Adv("180f", Data(null, 9f, 9)), true);
            // Neither the three-byte data nor the data under the other key changes anything.
            // Temperature stays NaN from the all-0xFF field, and battery stays at 128 × 100 / 255
            // ≈ 50.2.
            Assert.True(double.IsNaN(none.Temperature.Value.Value));
            Assert.Equal(50.2, none.Battery.Value.Value, 1);
        }

        [Fact]
        public void BatteryStatusFollowsItsBandsAndIsRaisedOnlyWhenTheBandChanges()
        {
            var logger = new TEMPBLE1(TEMPBLE.READ.UNIT.CELSIUS, Adv("180f", new byte[0]), true);
            Assert.Equal(TEMPBLE.BATTERY_STATUS.UNKNOWN, logger.BatteryStatus);
            var raised = new List<string>();
            logger.PropertyChanged += (s, e) => raised.Add(e.PropertyName);
            var bands = new[] { 60.0, 60.1, 80.0, 80.1, 90.0, 90.1, 95 }.Select(v => { logger.UpdateBattery(v); return logger.BatteryStatus; });
            // ToArray runs the lazy Select once and in order. The cut-offs are 60, 80 and 90, and
            // a value on a boundary still falls in the lower band.
            Assert.Equal(new[] { TEMPBLE.BATTERY_STATUS.EMPTY, TEMPBLE.BATTERY_STATUS.LOW, TEMPBLE.BATTERY_STATUS.LOW, TEMPBLE.BATTERY_STATUS.MID, TEMPBLE.BATTERY_STATUS.MID, TEMPBLE.BATTERY_STATUS.FULL, TEMPBLE.BATTERY_STATUS.FULL }, bands.ToArray());
            Assert.Equal(7, raised.Count(p => p == "Battery"));
            // Battery is raised on all seven updates, but BatteryStatus only on the four band
            // changes from UNKNOWN through EMPTY, LOW, MID and FULL.
            Assert.Equal(4, raised.Count(p => p == "BatteryStatus"));
        }

        [Fact]
        public void SortPutsPairedFirstThenByTemperatureAndModeThenBySignal()
        {
            var unpaired = new TEMPBLE1(TEMPBLE.READ.UNIT.CELSIUS, Adv("181a", Data(null, 5f, 9), -40, "unpaired"), false);
            var noTemperature = new TEMPBLE1(TEMPBLE.READ.UNIT.CELSIUS, Adv("181a", Data(null, null, 9), -90, "none"), true);
            var strong = new TEMPBLE1(TEMPBLE.READ.UNIT.CELSIUS, Adv("181a", Data(null, 5f, 9), -40, "strong"), true);
            var weak = new TEMPBLE1(TEMPBLE.READ.UNIT.CELSIUS, Adv("181a", Data(null, 5f, 9), -80, "weak"), true);
            var list = new ObservableCollection<TEMPBLE> { unpaired, strong, noTemperature, weak };
            var actions = new List<NotifyCollectionChangedAction>();
            list.CollectionChanged += (s, e) => actions.Add(e.Action);

            SortMode = SORT_MODE.STOPPED_FIRST;
            Sort(list, (a, b) => a.CompareTo(b));
            // Paired loggers come before the unpaired one. With STOPPED_FIRST the logger without a
            // temperature leads, and among the rest -80 comes before -40.
            Assert.Equal(new[] { "none", "weak", "strong", "unpaired" }, list.Select(t => t.Address));
            // Sort reorders the collection with Move notifications only.
            Assert.All(actions, a => Assert.Equal(NotifyCollectionChangedAction.Move, a));

            SortMode = SORT_MODE.STARTED_FIRST;
            Sort(list, (a, b) => a.CompareTo(b));
            // With STARTED_FIRST the logger without a temperature drops behind the other paired
            // ones.
            Assert.Equal(new[] { "weak", "strong", "none", "unpaired" }, list.Select(t => t.Address));
        }

        [Fact]
        public void ReadKeepsMinAndMaxInCelsiusAndShowsItsUnit()
        {
            var read = new TEMPBLE.READ(TEMPBLE.READ.TYPE.TEMPERATURE, TEMPBLE.READ.UNIT.FAHRENHEIT, "0.0");
            Assert.Equal("°F", read.sValue);
            // Update returns true when it changes the reading and false for the repeated 30. The
            // NaN reading leaves min and max alone.
            Assert.True(read.Update(new DateTime(2026, 1, 1), 20));
            read.Update(new DateTime(2026, 1, 2), 10);
            read.Update(new DateTime(2026, 1, 3), 30);
            Assert.False(read.Update(new DateTime(2026, 1, 4), 30));
            read.Update(new DateTime(2026, 1, 5), double.NaN);
            Assert.Equal(new DateTime(2026, 1, 2), read.Min.When);
            // Delta is 30 - 10 = 20 in Celsius; only the strings convert, 10 °C to 50.0 °F and 30
            // °C to 86.0 °F.
            Assert.Equal(20, read.Delta);
            Assert.Equal("50.0°F", read.sMin);
            Assert.Equal("86.0°F", read.sMax);
            // 20 °C plus 273.15 gives 293.15 K.
            Assert.Equal("293.15°K", new TEMPBLE.READ(TEMPBLE.READ.TYPE.TEMPERATURE, TEMPBLE.READ.UNIT.KELVIN, "0.00", DateTime.Now, 20).sValue);
            Assert.Equal("55.0%", new TEMPBLE.READ(TEMPBLE.READ.TYPE.PERCENTAGE, TEMPBLE.READ.UNIT.PERCENT, "0.0", DateTime.Now, 55).sValue);
            var copy = new TEMPBLE.READ(read);
            // The copy starts with a NaN min and value, although the source's minimum is 10.
            Assert.True(double.IsNaN(copy.Min.Value) && double.IsNaN(copy.Value.Value));
        }

        [Fact]
        public void TemperatureHelpersFollowTheTemperatureModePreference()
        {
            using (new Session(start: false))
            {
                Assert.Equal(TEMPBLE.READ.UNIT.CELSIUS, TemperatureMode());
                Assert.Equal("°C", TemperatureUnit());
                Xamarin.Essentials.Preferences.Set("TemperatureMode", 1);
                Assert.Equal(TEMPBLE.READ.UNIT.FAHRENHEIT, TemperatureMode());
                // 100 °C is 212 °F, and -20 °C is -4 °F, formatted with the current culture.
                Assert.Equal(212, TemperatureValue(100));
                Assert.Equal((-4.0).ToString("0.0"), TemperatureString(-20));
                Assert.Equal("°F", TemperatureUnit());
                Assert.Equal("Fahrenheit", TemperatureUnitName());
                Xamarin.Essentials.Preferences.Set("TemperatureMode", 2);
                // Mode 2 names the unit Celsius, as the default mode does.
                Assert.Equal("Celsius", TemperatureUnitName());
            }
        }
    }
}
