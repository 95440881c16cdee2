/*
 * Drives TEMPBLE1 against the simulated loggers listed in Session.Loggers, without starting the
 * app. Connect builds a logger object from a simulated advertisement. Each test then calls
 * GetInfo, StartAsync, StopAsync or DownloadAsync and compares the result with both the object's
 * properties and the simulated logger's own state. The paired, unpaired, never-started and
 * unreachable loggers in that list give the success and failure cases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace EvveTra.Tests
{
    // TEMPBLE1's protocol against the simulated loggers of the phone stand-in.
    public class Tempble1Tests
    {
        /// <summary>
        /// Each call builds a new object from a fresh advertisement, so nothing read through one
        /// Connect carries over to another.
        /// </summary>
        static TEMPBLE1 Connect(Session session, string name, bool paired = true) =>
            new TEMPBLE1(TEMPBLE.READ.UNIT.CELSIUS, session.Logger(name).Advertise(), paired);

        [Fact]
        public void GetInfoReadsCalibrationRateAndStartTime()
        {
            using (var session = new Session(start: false))
            {
                var fridge = Connect(session, "TEMPBLE1-Fridge");
                Assert.True(fridge.GetInfo().Result);
                Assert.Equal(new DateTime(2025, 3, 1), fridge.Calibrated);
                Assert.Equal(60u, fridge.Rate);
                Assert.Equal(new DateTime(2026, 1, 10, 8, 0, 0), fridge.Started);
                Assert.Equal(1M, fridge.Progress);

                // A logger that was never started has no start time to read.
                var freezer = Connect(session, "TEMPBLE2-Freezer");
                // The freezer's start time is "-", so GetInfo reports failure and Started stays at
                // DateTime.MaxValue, yet the calibration date is still read.
                Assert.False(freezer.GetInfo().Result);
                Assert.Equal(new DateTime(2025, 1, 1), freezer.Calibrated);
                Assert.Equal(DateTime.MaxValue, freezer.Started);

                Assert.False(Connect(session, "TEMPBLE1-Van", paired: false).GetInfo().Result);
                var cellar = Connect(session, "TEMPBLE1-Cellar");
                Assert.False(cellar.GetInfo().Result);
                // The unreachable cellar yields nothing: its Calibrated year differs from the 2025
                // in the file, so the date was never read.
                Assert.Equal(1966, cellar.Calibrated.Year);
            }
        }

        [Fact]
        public void StartAndStopSetTheLoggersRateAndStatus()
        {
            using (var session = new Session(start: false))
            {
                var freezer = Connect(session, "TEMPBLE2-Freezer");
                // The second of slack lets the range check pass even if the stored start time
                // drops fractions of a second.
                DateTime before = DateTime.Now.AddSeconds(-1);
                Assert.True(freezer.StartAsync(10).Result);
                var logger = session.Logger("TEMPBLE2-Freezer");
                // StartAsync(10) sets the simulated rate to 600, sixty times its argument.
                Assert.Equal(600, logger.Rate);
                Assert.InRange(logger.Started.Value, before, DateTime.Now);
                Assert.Equal(TEMPBLE.START_STATUS.STARTED, freezer.StartStatus);
                Assert.Equal(TEMPBLE.CONNECTION_STATUS.OK, freezer.ConnectionStatus);

                Assert.True(freezer.StopAsync().Result);
                Assert.Equal(0, logger.Rate);
                Assert.Equal(TEMPBLE.START_STATUS.STOPPED, freezer.StartStatus);

                var cellar = Connect(session, "TEMPBLE1-Cellar");
                Assert.False(cellar.StartAsync(10).Result);
                Assert.Equal(TEMPBLE.START_STATUS.FAILED, cellar.StartStatus);
                // Resetting to NONE shows that the failed StopAsync sets FAILED itself rather than
                // keeping the earlier value.
                cellar.StartStatus = TEMPBLE.START_STATUS.NONE;
                Assert.False(cellar.StopAsync().Result);
                Assert.Equal(TEMPBLE.START_STATUS.FAILED, cellar.StartStatus);
            }
        }

        [Fact]
        public void DownloadAddsEachRecordingFromTheStartTimeOnce()
        {
            using (var session = new Session(start: false))
            {
                var fridge = Connect(session, "TEMPBLE1-Fridge");
                fridge.GetInfo().Wait();
                // This reading exists only on the simulated logger, so the download has to fetch
                // it from there.
                session.Logger("TEMPBLE1-Fridge").Readings[new DateTime(2026, 1, 10, 8, 2, 0)] = 6.5f;
                var added = new List<DateTime>();
                fridge.RecordingAdded += (s, e) => added.Add(e.When);
                // The first download starts at the 08:00 start time, so the 9 January reading is
                // skipped. The second, from 08:01, sees 08:01 and 08:02 again but raises no event
                // for them, leaving three events.
                Assert.True(fridge.DownloadAsync().Result);
                Assert.True(fridge.DownloadAsync(new DateTime(2026, 1, 10, 8, 1, 0)).Result);
                Assert.Equal(new[] { 0, 1, 2 }.Select(m => new DateTime(2026, 1, 10, 8, m, 0)), added);
                Assert.Equal(new[] { 4.0, 5.0, 6.5 }, fridge.Recordings.Values.Select(r => r[0].Value.Value));
                Assert.Equal(TEMPBLE.CONNECTION_STATUS.OK, fridge.ConnectionStatus);
                Assert.Equal(1M, fridge.Progress);

                Assert.False(Connect(session, "TEMPBLE1-Cellar").DownloadAsync(DateTime.Today).Result);
            }
        }
    }
}
