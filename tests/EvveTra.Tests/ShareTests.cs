/*
 * Checks the bytes the share code produces for TXT and XLSX from missions built in memory. Mission
 * makes a TEMPBLE1 with evenly spaced recordings. Shared sets the format and temperature
 * preferences and hands the missions to a Kept sharer, which holds the bytes instead of sending
 * them. Each test opens a Session without starting the app, so the preferences land in that test's
 * own folder.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using ClosedXML.Excel;
using zalnotec.BLE;
using Xamarin.Essentials;
using Xunit;

namespace EvveTra.Tests
{
    // The content of the shared TXT and XLSX files.
    public class ShareTests
    {
        /// <summary>
        /// Both overrides store the bytes, so Data holds whatever the last share or email produced.
        /// </summary>
        class Kept : iSHARE
        {
            public byte[] Data;
            protected override void Share(byte[] data) => Data = data;
            protected override void Email(byte[] data, string to) => Data = data;
        }

        internal static TEMPBLE Mission(string name, params double[] celsius)
        {
            var mission = new TEMPBLE1(TEMPBLE.READ.UNIT.CELSIUS, new Advertisement { deviceName = name, deviceAddress = name, serviceData = new Dictionary<string, byte[]>() }, true);
            mission.Calibrated = new DateTime(2025, 3, 1);
            // 1505 minutes from the first recording to the last: 1 day, 1 hour and 5 minutes.
            for (int i = 0; i < celsius.Length; i++)
            {
                // Recordings are spread evenly from 20:00. With three values the step is 1505 / 2
                // = 752.5 minutes, giving 20:00, 08:32:30 and 21:05 the next day. Max keeps a
                // single value from dividing by zero.
                DateTime when = new DateTime(2026, 1, 10, 20, 0, 0).AddMinutes(i * 1505.0 / Math.Max(1, celsius.Length - 1));
                mission.Recordings.Add(when, new[] { new TEMPBLE.READ(TEMPBLE.READ.TYPE.TEMPERATURE, TEMPBLE.READ.UNIT.CELSIUS, "0.0", new TEMPBLE.READ.VALUE(when, celsius[i])) });
            }
            return mission;
        }

        static byte[] Shared(int format, int temperatureMode, params TEMPBLE[] missions)
        {
            // In these tests format 1 gives text and 0 gives a workbook; TemperatureMode 1
            // converts to Fahrenheit and 0 keeps Celsius.
            Preferences.Set("ShareFormat", format);
            Preferences.Set("TemperatureMode", temperatureMode);
            var share = new Kept();
            share.Share(new ObservableCollection<TEMPBLE>(missions));
            return share.Data;
        }

        [Fact]
        public void TxtHoldsEachMissionsSummaryAndData()
        {
            using (new Session(start: false))
            {
                // ASCII decoding turns the degree sign into ?, which the expected lines keep.
                string text = Encoding.ASCII.GetString(Shared(1, 1, Mission("TEMPBLE1-A", 10, -5, 20), Mission("TEMPBLE1-B")));
                string[] lines = text.Split(Environment.NewLine);
                Assert.Equal("Mission of datalogger:TEMPBLE1-A", lines[0]);
                // -5 °C is -5 × 9 / 5 + 32 = 23 °F and 20 °C is 68 °F; the 10 °C first reading
                // shows as 50.0.
                Assert.Contains("Min temperature:23.0?F", lines);
                Assert.Contains("Max temperature:68.0?F", lines);
                Assert.Contains("Started on:10/01/2026 20:00:00", lines);
                Assert.Contains("Ended on:11/01/2026 21:05:00", lines);
                Assert.Contains("Run length (days hours:minutes):1 01:05", lines);
                Assert.Contains("When (dd/MM/yyyy HH:mm:ss) \tTemperature (Fahrenheit)", lines);
                Assert.Contains("10/01/2026 20:00:00\t50.0", lines);
                Assert.Contains("11/01/2026 21:05:00\t68.0", lines);
                // A mission with no recordings has no summary.
                string b = text.Substring(text.IndexOf("Mission of datalogger:TEMPBLE1-B"));
                Assert.DoesNotContain("temperature:", b);
                Assert.DoesNotContain("Run length", b);
            }
        }

        [Fact]
        public void XlsxHoldsASheetPerMissionWithDatesAndNumbers()
        {
            using (new Session(start: false))
            using (var workbook = new XLWorkbook(new MemoryStream(Shared(0, 0, Mission("TEMPBLE1-A", 10, -5, 20), Mission("TEMPBLE1-B")))))
            {
                Assert.Equal(new[] { "TEMPBLE1-A", "TEMPBLE1-B" }, workbook.Worksheets.Select(s => s.Name));
                IXLWorksheet a = workbook.Worksheet(1);
                Assert.Equal("TEMPBLE1-A", a.Cell("B1").GetText());
                Assert.Equal(new DateTime(2025, 3, 1), a.Cell("B2").GetDateTime());
                // Row 4 holds label, value and unit; with mode 0 the value stays in Celsius.
                Assert.Equal(new[] { "Min temperature", "-5.0", "°C" }, a.Row(4).Cells(1, 3).Select(c => c.GetFormattedString()));
                Assert.Equal(20, a.Cell("B5").GetDouble());
                Assert.Equal(new DateTime(2026, 1, 11, 21, 5, 0), a.Cell("B7").GetDateTime());
                Assert.Equal("1 01:05", a.Cell("B8").GetText());
                Assert.Equal("Temperature (°C)", a.Cell("B9").GetText());
                Assert.Equal("10.01.2026 20:00:00.000", a.Cell("A10").GetFormattedString());
                Assert.Equal(XLAlignmentHorizontalValues.Left, a.Cell("A10").Style.Alignment.Horizontal);
                // Data rows start at row 10, so the third recording, 20 °C, lands in B12.
                Assert.Equal(20, a.Cell("B12").GetDouble());
                // With no recordings the second sheet has no summary rows, so its data header
                // moves up from B9 to B5.
                Assert.Equal("Temperature (°C)", workbook.Worksheet(2).Cell("B5").GetText());
            }
        }
    }
}
