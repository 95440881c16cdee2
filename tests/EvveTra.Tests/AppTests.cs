/*
 * Drives the app end to end through Session. Most tests load the radio fixture or an edited copy
 * of it, run screen commands such as tap, toggle, pick, type and wait, and wait for text on the
 * rendered screen. Each test then checks the alerts, the SHARE and EMAIL lines the stubs print,
 * the files the app writes, and the fields of the stub Logger objects the app changed over BLE.
 * Every Session is disposed by using. A new Session given an old one's home sees the preferences
 * that session saved.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Xunit;

namespace EvveTra.Tests
{
    // The app's tasks, driven through App and its pages on the phone stand-in as a user would.
    public class AppTests
    {
        [Fact]
        public void StartShowsTheVersionAsksPermissionsAndAlertsWhenBluetoothIsOff()
        {
            using (var on = new Session())
            {
                Assert.Contains("TalroMex Lite " + Xamarin.Essentials.AppInfo.VersionString, on.Phone.Screen());
                // Location reads Granted only because the app requested it at start: the
                // permissions stub reports Unknown for anything never requested.
                Assert.Equal(PermissionStatus.Granted, CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Location).Result);
                Assert.Empty(on.Phone.Alerts);
            }
            // The fixture text is edited so the radio loads with BluetoothOn false, which makes
            // StartListening return false; the alert can come after the first screen, hence the
            // wait.
            using (var off = new Session(Session.Loggers.Replace("bluetooth on", "bluetooth off")))
            {
                off.Until(() => off.Phone.Alerts.Any(), "no alert");
                Assert.StartsWith("ALERT Bluetooth is off", off.Phone.Alerts.Single());
                // Without Bluetooth the Start button leads nowhere.
                Assert.Contains("[bStart Start]", off.Run("tap Start"));
            }
        }

        [Fact]
        public void SettingsAreSavedAndShownAgainAfterBackAndRestart()
        {
            string home;
            using (var session = new Session())
            {
                home = session.Home;
                // One toggle turns cStopAfterViewdata off, so it starts on; index 1 of each picker
                // is its second choice, shown after the restart as Farhenheit and TXT.
                session.Run("tap Settings", "toggle cStopAfterViewdata", "pick cbTemperatureMode 1", "type tbRate 7", "pick cbShareFormat 1", "tap Back");
                Assert.Contains("tbRate _7_", session.Run("tap Settings"));
            }
            // Reusing the first session's home makes this session read the same saved preferences,
            // as after an app restart.
            using (var restarted = new Session(home: home))
            {
                string screen = restarted.Run("tap Settings");
                Assert.Contains("cStopAfterViewdata (off)", screen);
                Assert.Contains("cbTemperatureMode <Farhenheit>", screen);
                Assert.Contains("tbRate _7_", screen);
                Assert.Contains("cbShareFormat <TXT>", screen);
                // The Start page takes the saved rate as its default.
                Assert.Contains("tbRate _7_", restarted.Run("tap Back", "tap Start"));
            }
        }

        [Fact]
        public void FindLoggersListsThemWithTheirReadingsAndInfo()
        {
            using (var session = new Session())
            {
                // Before the first advertisement arrives the list is empty and asks for pairing;
                // the radio's timer first fires 100 ms after listening starts.
                Assert.Contains("PLEASE PAIR ANY TALROMEX DEVICE", session.Run("tap Start"));
                // The screen shows dates month first: 01/10/2026 is 10 January, the same reading
                // the xlsx test checks as 2026-01-10.
                string screen = session.WaitFor("01/10/2026 08:00:00");
                Assert.Contains("TEMPBLE1-Fridge | AA:00:00:00:00:01 | +4.50°C | 90.2% | OK | NONE", screen);
                Assert.Contains("TEMPBLE1-Van | AA:00:00:00:00:03 | +7.00°C | 78.4% | ALARM", screen);
                Assert.DoesNotContain("PLEASE PAIR", screen);
                // Stopped loggers first, paired before unpaired.
                Assert.True(screen.IndexOf("Cellar") < screen.IndexOf("Freezer") && screen.IndexOf("Fridge") < screen.IndexOf("Van"));
            }
            // A fixture with only the Bluetooth line gives a radio with no loggers; waiting 1.5 s
            // covers the advertising ticks at 0.1 s and 1.1 s, which send nothing.
            using (var empty = new Session("bluetooth on\n"))
            {
                empty.Run("tap Start", "wait 1.5");
                Assert.Contains("PLEASE PAIR ANY TALROMEX DEVICE", empty.Phone.Screen());
            }
        }

        [Fact]
        public void StartLoggersWritesRateClockAndStartTime()
        {
            using (var session = new Session())
            {
                session.Run("tap Start");
                // Selecting the Van raises the not-paired alert; UpdatePairedDevices leaves
                // loggers marked unpaired out of the paired set.
                session.Item("lvStart", "TEMPBLE1-Van");
                Assert.Equal("ALERT Warning: Device is not paired.", session.Phone.Alerts.Last());
                session.Item("lvStart", "TEMPBLE2-Freezer");
                session.Item("lvStart", "TEMPBLE1-Fridge");
                // A non-numeric rate is rejected with an alert before anything is written to a
                // logger.
                session.Run("type tbRate five", "tap bStart");
                Assert.Equal("ALERT Alert: please enter a valid value for rate", session.Phone.Alerts.Last());
                // One second of slack is needed because the 2a08 start time is stored in whole
                // seconds, so Started can fall up to a second before the current time.
                DateTime before = DateTime.Now.AddSeconds(-1);
                session.Run("type tbRate 5", "tap bStart");
                session.WaitFor("[bARchive View data]");
                foreach (var logger in new[] { session.Logger("TEMPBLE2-Freezer"), session.Logger("TEMPBLE1-Fridge") })
                {
                    // A rate of 5 on the page becomes 300 on the logger, 5 × 60 seconds, sent as
                    // the two bytes 2C 01.
                    Assert.Equal(300, logger.Rate);
                    Assert.InRange(logger.Started.Value, before, DateTime.Now);
                    // Byte 9 is the last of the ten 2a0c clock bytes, the same final byte
                    // WriteCharacteristicDateTime2A2B gives in BleTests.
                    Assert.Equal(1, logger.Clock[9]);
                }
                // Only two alerts: the Van warning and the rejected rate; the successful start
                // raises none.
                Assert.Equal(2, session.Phone.Alerts.Count);
            }
        }

        [Fact]
        public void StartingWarnsOfAFailedLoggerRetriesItAndSkipsIt()
        {
            using (var session = new Session())
            {
                session.Run("tap Start");
                session.Item("lvStart", "TEMPBLE1-Cellar");
                session.Item("lvStart", "TEMPBLE1-Fridge");
                session.Run("tap bStart");
                // The Cellar draws no not-paired alert yet fails to start, which fits an
                // unreachable logger: UpdatePairedDevices counts it as paired while ConnectAsync
                // returns null for it.
                string screen = session.WaitFor("[bRetry Retry]");
                Assert.Contains("WARNING: Not all dataloggers have been started", screen);
                Assert.Contains("[bContinue Skip]", screen);
                Assert.Contains("TEMPBLE1-Cellar", screen);
                Assert.DoesNotContain("TEMPBLE1-Fridge", screen);
                session.Run("tap Retry");
                // Retry fails again because nothing about the Cellar changed, so the Retry button
                // returns.
                session.WaitFor("[bRetry Retry]");
                session.Run("tap Skip");
                session.Until(() => session.Phone.Alerts.Count == 1, "no alert");
                Assert.Equal("ALERT Alert: Some datalogger have not been started", session.Phone.Alerts.Single());
                // The Start page stays, with the failed logger still selected for another try.
                Assert.Contains("TEMPBLE1-Cellar | AA:00:00:00:00:04 | °C | 39.2% | OK | FAILED | Selected: True", session.Phone.Screen());
                // 900 is 15 × 60 seconds: the Fridge was started at the page's default rate
                // although the Cellar failed, replacing the 60 it was loaded with.
                Assert.Equal(900, session.Logger("TEMPBLE1-Fridge").Rate);
            }
        }

        [Fact]
        public void StartingRetrySucceedsOnceTheLoggerAnswers()
        {
            using (var session = new Session())
            {
                session.Run("tap Start");
                session.Item("lvStart", "TEMPBLE1-Cellar");
                session.Item("lvStart", "TEMPBLE2-Freezer");
                // Made unreachable after selection, the Freezer passes the pairing check but fails
                // to connect.
                session.Logger("TEMPBLE2-Freezer").Reach = "unreachable";
                session.Run("tap bStart");
                session.WaitFor("[bRetry Retry]");
                // With every selected logger failed there is nothing to skip, and no Skip button
                // is shown.
                Assert.DoesNotContain("[bContinue Skip]", session.Phone.Screen());
                session.Logger("TEMPBLE1-Cellar").Reach = "paired";
                session.Logger("TEMPBLE2-Freezer").Reach = "paired";
                // The failed loggers start again one at a time.
                Assert.Single(Regex.Matches(session.Run("tap Retry"), @"\| STARTING \|"));
                session.WaitFor("[bARchive View data]");
                // Both loggers got the default 900 s on retry, and no alert appears because all of
                // them started in the end.
                Assert.Equal(900, session.Logger("TEMPBLE1-Cellar").Rate);
                Assert.Equal(900, session.Logger("TEMPBLE2-Freezer").Rate);
                Assert.Empty(session.Phone.Alerts);
            }
        }

        [Fact]
        public void ViewDataSharesTxtInFahrenheitFromTheStartTimeAndStopsTheLogger()
        {
            using (var session = new Session())
            {
                // Fahrenheit and TXT sharing are chosen, while stopping after viewing stays at its
                // default, on.
                session.Run("tap Settings", "pick cbTemperatureMode 1", "pick cbShareFormat 1", "tap Back", "tap View data");
                session.WaitFor("01/10/2026 08:00:00");
                session.Item("lvViewData", "TEMPBLE1-Fridge");
                session.Item("lvViewData", "TEMPBLE1-Cellar");
                // Only the Fridge's mission reaches the file: the Cellar cannot be reached, so its
                // download fails with an alert and it is left out.
                session.Run("tap Share");
                session.Until(() => session.Output.Contains("SHARE "), "nothing shared");
                Assert.EndsWith(".txt", session.SharedFile());
                string text = File.ReadAllText(session.SharedFile());
                Assert.Contains("Mission of datalogger:TEMPBLE1-Fridge", text);
                Assert.DoesNotContain("Cellar", text);
                Assert.Contains("Temperature (Fahrenheit)", text);
                // 4.0 °C × 9/5 + 32 gives 39.2 °F and 5.0 °C gives 41.0; the file writes dates day
                // first, unlike the screen.
                Assert.Contains("10/01/2026 08:00:00\t39.2", text);
                Assert.Contains("10/01/2026 08:01:00\t41.0", text);
                // Earlier readings are excluded because writing fff5 queues only recordings at or
                // after the start time, and fff6 hands them out two per read until the end mark.
                Assert.DoesNotContain("09/01/2026", text);
                Assert.Equal("ALERT Alert: Data of TEMPBLE1-Cellar could not be downloaded", session.Phone.Alerts.Single());
                // With stopping on, viewing the data writes a rate of 0, which stops the logger.
                Assert.Equal(0, session.Logger("TEMPBLE1-Fridge").Rate);
            }
        }

        [Fact]
        public void ViewDataSharesXlsxAndLeavesTheLoggerRunningWhenStopIsOff()
        {
            using (var session = new Session())
            {
                session.Run("tap Settings", "toggle cStopAfterViewdata", "tap Back", "tap View data");
                // Share stays disabled until a logger is selected in the list.
                Assert.Contains("[bShare Share] (disabled)", session.WaitFor("01/10/2026 08:00:00"));
                session.Item("lvViewData", "TEMPBLE1-Fridge");
                session.Run("tap Share");
                session.Until(() => session.Output.Contains("SHARE "), "nothing shared");
                Assert.EndsWith(".xlsx", session.SharedFile());
                using (var workbook = new XLWorkbook(session.SharedFile()))
                {
                    IXLWorksheet sheet = workbook.Worksheet("TEMPBLE1-Fridge");
                    // Column 1 holds the times and column 2 the Celsius values; the last row is
                    // the 08:01 reading of 5.0 °C.
                    Assert.Equal(new DateTime(2026, 1, 10, 8, 1, 0), sheet.Column(1).CellsUsed().Last().GetDateTime());
                    Assert.Equal(5.0, sheet.Column(2).CellsUsed().Last().GetDouble());
                }
                // 60 is the rate the Fridge was loaded with; with stopping off the app writes no
                // rate.
                Assert.Equal(60, session.Logger("TEMPBLE1-Fridge").Rate);
            }
        }

        [Fact]
        public void EmailSendsTheMissionFileToTheRecipient()
        {
            using (var session = new Session(start: false))
            {
                // The app's pages are not involved: SHARE.Email is called directly, and the Email
                // stub prints one EMAIL line naming the recipient and the attachments.
                new SHARE().Email(new System.Collections.ObjectModel.ObservableCollection<TEMPBLE> { ShareTests.Mission("TEMPBLE1-A", 3.5) }, "qa@example.com");
                string line = session.Output.Split('\n').Single(l => l.StartsWith("EMAIL "));
                Assert.StartsWith("EMAIL qa@example.com ", line);
                // What follows the recipient on the EMAIL line is the attachment path, a single
                // file here.
                string file = line.Substring("EMAIL qa@example.com ".Length).Trim();
                Assert.EndsWith(".xlsx", file);
                using (var workbook = new XLWorkbook(file))
                    Assert.Equal(3.5, workbook.Worksheet("TEMPBLE1-A").Column(2).CellsUsed().Last().GetDouble());
            }
        }
    }
}
