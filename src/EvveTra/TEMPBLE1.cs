/*
 * Drives one kind of BLE temperature logger over a single GATT service, using short-lived
 * connections: each public operation connects through the shared BLE instance, reads or writes
 * characteristics, and disconnects in a finally block. GetInfo reads the calibration time,
 * sampling rate and start time. StartAsync zeroes the rate, sets the clock and start time, then
 * writes the new rate. StopAsync only zeroes the rate. DownloadAsync writes a start time, then
 * reads 8-byte records until an all-0xFF timestamp ends the stream. Progress, ConnectionStatus and
 * StartStatus are inherited state that these methods update as they go, and update takes the
 * battery level from advertisement service data.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using zalnotec.BLE;
using Xamarin.Essentials;

namespace EvveTra
{
    public class TEMPBLE1 : TEMPBLE
    {        
        /// <summary>
        /// Every characteristic below is looked up under this service, and update matches
        /// advertisement service data against it.
        /// </summary>
        private const string TEMPBLE1_UUID_SERVICE = "181a";
        public const string TEMPBLE1_UUID_DATETIME_CHAR = "2a0c";
        public const string TEMPBLE1_UUID_START_CHAR = "2a08";
        public const string TEMPBLE1_UUID_RATE_CHAR = "2a21";
        /// <summary>
        /// The download protocol writes a 7-byte start time here, then reads the data
        /// characteristic repeatedly.
        /// </summary>
        public const string TEMPBLE1_UUID_DOWNLOAD_START_CHAR = "fff5";
        public const string TEMPBLE1_UUID_DOWNLOAD_DATA_CHAR = "fff6";
        public const string TEMPBLE1_UUID_CALIBRATION_CHAR = "fff7";
        

        private void Init()
        {
            

        }
        public TEMPBLE1()
        {
            Init();
        }
        /// <summary>
        /// Progress moves from 0.1 to 1 in fixed steps; every early return still runs the finally
        /// block, which disconnects and sets Progress to 1.
        /// </summary>
        public override async Task<bool> GetInfo()
        {
            if (!paired)
                return false;

            // Calibrated is set to this fixed date before connecting, so any failed step leaves
            // that value rather than the one from an earlier call.
            Calibrated = new DateTime(1966, 08, 01, 0, 0, 0);

            Device device = null;

            Progress = 0.1M;

            try
            {
                device = await BLE.ble().ConnectAsync(this.Adv);
                if (device == null)
                    return false;

                Progress = 0.3M;
                CharacteristicHandle chCalibration = device.GetCharacteristicHandle(TEMPBLE1_UUID_SERVICE, TEMPBLE1_UUID_CALIBRATION_CHAR);

                if (chCalibration == null)
                    return false;

                Progress = 0.5M;
                byte[] resultCh = await device.ReadCharacteristic(chCalibration);
                Progress = 0.6M;

                if (resultCh == null || resultCh.Length < 4)
                    return false;

                // The first four bytes are an unsigned count of seconds since 2000-01-01; for
                // example 86400 gives 2000-01-02 00:00:00.
                Calibrated = new DateTime(2000, 01, 01, 0, 0, 0).AddSeconds(BitConverter.ToUInt32(resultCh, 0));

                CharacteristicHandle chRate = device.GetCharacteristicHandle(TEMPBLE1_UUID_SERVICE, TEMPBLE1_UUID_RATE_CHAR);
                if (chRate == null)
                    return false;

                resultCh = await device.ReadCharacteristic(chRate);
                // Rate is taken from the first two bytes and kept in the device's seconds, the
                // same unit StartAsync writes.
                Rate = BitConverter.ToUInt16(resultCh, 0);

                Progress = 0.7M;
                CharacteristicHandle chStart = device.GetCharacteristicHandle(TEMPBLE1_UUID_SERVICE, TEMPBLE1_UUID_START_CHAR);
                if (chStart == null)
                    return false;

                resultCh = await device.ReadCharacteristic(chStart);
                // Decodes the year, month, day, hour, minute and second layout; an out-of-range
                // date throws inside the try and makes GetInfo return false.
                Started = ExactTime256(resultCh);


                Progress = 0.8M;
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return false;

            }
            finally
            {
                if (device != null)
                {
                    Progress = 0.9M;
                    await BLE.ble().DisconnectAsync(device);
                }
                Progress = 1M;
            }


        }
        public TEMPBLE1(TEMPBLE.READ.UNIT temperatureUnit, Advertisement connectAdvertisment, bool paired):base(temperatureUnit, connectAdvertisment, paired)
        {
            Init();
        }
        /// <summary>
        /// Battery is only updated when the service data for this service has at least nine bytes.
        /// </summary>
        public override void update(Advertisement adv, bool paired)
        {
            base.update(adv, paired);
            foreach (var data in adv.serviceData)
            if (new Uuid(data.Key).ToString().Equals(TEMPBLE1_UUID_SERVICE))
            {
                if (data.Value.Length > 8)
                {
                    // Scales the raw byte 0–255 to a percentage: 255 gives 100, and 128 gives
                    // about 50.2.
                    double batteryLevel = data.Value[8] == 0 ? 0 : (double)data.Value[8] * 100 / 255;
                    UpdateBattery(batteryLevel);
                }
            }
                
        }
        /// <summary>
        /// Reads a two-byte year in BitConverter byte order, then one byte each for month, day,
        /// hour, minute and second; bytes from index 7 on are ignored.
        /// </summary>
        private DateTime ExactTime256(byte[] data)
        {
            Int16 fSecond;
            Int16 fMinute;
            Int16 fHour;
            Int16 fDayofmonth;
            Int16 fMonth;
            Int16 fYear; ;
            fYear = BitConverter.ToInt16(data, 0);
            fMonth = data[2];
            fDayofmonth = data[3];
            fHour = data[4];
            fMinute = data[5];
            fSecond = data[6];
            return new DateTime(fYear, fMonth, fDayofmonth, fHour, fMinute, fSecond);
        }
        private byte[] ExactTime256(DateTime when)
        {
            byte[] result = new byte[10];
            // GetBytes on an int gives four bytes; only the two low-order ones (on a little-endian
            // host) are copied.
            byte[] year = BitConverter.GetBytes(when.Year);
            result[0] = year[0];
            result[1] = year[1];
            result[2] = (byte)when.Month;
            result[3] = (byte)when.Day;
            result[4] = (byte)when.Hour;
            result[5] = (byte)when.Minute;
            result[6] = (byte)when.Second;
            result[7] = 0;
            // Encodes the weekday as Monday 1 through Sunday 7.
            if (when.DayOfWeek == DayOfWeek.Monday)
                result[7] = 1;
            if (when.DayOfWeek == DayOfWeek.Tuesday)
                result[7] = 2;
            if (when.DayOfWeek == DayOfWeek.Wednesday)
                result[7] = 3;
            if (when.DayOfWeek == DayOfWeek.Thursday)
                result[7] = 4;
            if (when.DayOfWeek == DayOfWeek.Friday)
                result[7] = 5;
            if (when.DayOfWeek == DayOfWeek.Saturday)
                result[7] = 6;
            if (when.DayOfWeek == DayOfWeek.Sunday)
                result[7] = 7;
            // Converts milliseconds to 1/256 fractions of a second: 500 ms gives 128, and 999 ms
            // gives 255.
            result[8] = (byte)((when.Millisecond * 256) / 1000);
            result[9] = 1;
            return result;
        }
        public override async Task<bool> DownloadAsync(DateTime from)
        {           
            // The previous ConnectionStatus is saved here and restored in finally, whatever the
            // outcome.
            CONNECTION_STATUS originalConnectionStatus = ConnectionStatus;
            ConnectionStatus = CONNECTION_STATUS.PROGRESS;

            Device device = null;
            bool result = false;

            Progress = 0.1M;

            try
            {
                //Connect device
                device = await BLE.ble().ConnectAsync(this.Adv);
                if (device == null)
                    return false;
                //Initial download characteristic
                CharacteristicHandle chDownloadStart = device.GetCharacteristicHandle(TEMPBLE1_UUID_SERVICE, TEMPBLE1_UUID_DOWNLOAD_START_CHAR);
                if (chDownloadStart == null)
                    return false;
                CharacteristicHandle chDownloadData = device.GetCharacteristicHandle(TEMPBLE1_UUID_SERVICE, TEMPBLE1_UUID_DOWNLOAD_DATA_CHAR);
                if (chDownloadData == null)
                    return false;
                //if success set device to download from 'from'
                byte[] fromTime = new byte[7];
                // Casting the year to Int16 makes GetBytes return exactly two bytes, matching the
                // layout ExactTime256 reads.
                byte[] year = BitConverter.GetBytes((Int16)from.Year);
                fromTime[0] = year[0];
                fromTime[1] = year[1];
                fromTime[2] = (byte)from.Month;
                fromTime[3] = (byte)from.Day;
                fromTime[4] = (byte)from.Hour;
                fromTime[5] = (byte)from.Minute;
                fromTime[6] = (byte)from.Second;
                if (!await device.WriteCharacteristic(chDownloadStart, fromTime))
                    return false;

                // Estimates the number of reads as elapsed seconds divided by twice the rate,
                // which means one read per two sampling intervals; for example, one hour back at
                // Rate 60 gives 3600 / 120 = 30. When Rate is 0 the estimate is 0 and the loop
                // leaves Progress unchanged.
                double estimatedCnt = this.Rate == 0 ? 0 : (DateTime.Now - from).TotalSeconds / (2 * this.Rate);
                int cnt = 0;
                //read header UInt32 datetime, float temperature --> uint64!

                bool done = false;
                while (!done)
                {
                    if (estimatedCnt != 0)
                    {
                        // Spreads the reads over the 0.1–0.9 range; with 30 estimated reads, the
                        // 16th pass (cnt 15) sets 0.1 + 15 × 0.8 / 30 = 0.5.
                        double prog = 0.1 + cnt * 0.8 / estimatedCnt;
                        cnt++;
                        if (Progress.CompareTo((decimal)prog) != 0)
                            Progress = (decimal)prog;
                    }
                    // Each read returns a block of records; a null read aborts with false, but
                    // records already added stay in Recordings.
                    byte[] resultCh = await device.ReadCharacteristic(chDownloadData);
                    if (resultCh == null)
                        return false;
                    //parse data
                    //UInt32 time
                    //Float value
                    
                    for(int j = 0;j < resultCh.Length;j+=8)
                    {
                        //This means end of records
                        if(resultCh[j] == 0xFF && resultCh[j + 1] == 0xFF && resultCh[j + 2] == 0xFF && resultCh[j + 3] == 0xFF)
                        {
                            // Seeing the marker ends both this block and the outer loop; records
                            // after it in the same block are not parsed.
                            done = true;
                            break;
                        }

                        // Each record is a uint32 of seconds since 2000-01-01 followed by a
                        // four-byte float value at offset j + 4.
                        DateTime dttime = new DateTime(2000, 01, 01, 0, 0, 0).AddSeconds(BitConverter.ToUInt32(resultCh, j));
                        // Timestamps already present are skipped, so downloading an overlapping
                        // range neither duplicates entries nor raises the event again.
                        if (!Recordings.ContainsKey(dttime))
                        {
                            double value = BitConverter.ToSingle(resultCh, j + 4);
                            // Every value is stored as a Celsius temperature with the format
                            // "0.0".
                            READ[] rd = { new READ(READ.TYPE.TEMPERATURE, READ.UNIT.CELSIUS, "0.0", new READ.VALUE(dttime, value)) };
                            Recordings.Add(dttime, rd);
                            OnRecordingAdded(new RecordingAddedEventArgs(dttime, rd));
                        }                           
                    }                     
                }                
                // True is reached only after the end-of-records marker has been read.
                result = true;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.Message);
                result = false;
            }
            finally
            {
                if (device != null)
                {
                    Progress = 0.9M;
                    await BLE.ble().DisconnectAsync(device);
                }
                Progress = 1M;
                ConnectionStatus = originalConnectionStatus;
            }
            return result;
        }

        public override async Task<bool> StopAsync()
        {
            CONNECTION_STATUS originalConnectionStatus = ConnectionStatus;
            ConnectionStatus = CONNECTION_STATUS.PROGRESS;
            // StartStatus is STOPPING for the duration, then set in finally from the result.
            StartStatus = START_STATUS.STOPPING;

            Device device = null;
            bool result = false;
            try 
            {
                //Connect device
                device = await BLE.ble().ConnectAsync(Adv);
                if (device == null)
                    return false;
                //Set Rate to Zero
                CharacteristicHandle chRate = device.GetCharacteristicHandle(TEMPBLE1_UUID_SERVICE, TEMPBLE1_UUID_RATE_CHAR);
                if (chRate == null)
                    return false;

                // Writing a rate of 0 is the entire stop command; StartAsync uses the same write
                // to halt logging before reconfiguring.
                if (!await device.WriteCharacteristicUInt16(chRate, 0))
                    return false;

                result = true;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.Message);
                result = false;
            }
            finally
            {
                if (device != null)
                    await BLE.ble().DisconnectAsync(device);
                // The stop status becomes STOPPED on success and FAILED on any failure or
                // exception.
                StartStatus = result ? START_STATUS.STOPPED : START_STATUS.FAILED;
                ConnectionStatus = originalConnectionStatus;
            }
            return result;
        }
        /// <summary>
        /// The rate argument is in minutes and is converted to seconds before it is written.
        /// </summary>
        public override async Task<bool> StartAsync(uint rate)
        {
            CONNECTION_STATUS originalConnectionStatus = ConnectionStatus;
            ConnectionStatus = CONNECTION_STATUS.PROGRESS;
            StartStatus = START_STATUS.STARTING;

            Device device = null;
            bool result = false;
            try
            {
                //Connect device
                device = await BLE.ble().ConnectAsync(Adv);
                if (device == null)
                    return false;

                Progress = 0.1M;
                //Set Rate to Zero
                CharacteristicHandle chRate = device.GetCharacteristicHandle(TEMPBLE1_UUID_SERVICE, TEMPBLE1_UUID_RATE_CHAR);
                if (chRate == null)
                    return false;

                Progress = 0.2M;
                // Logging is halted first, so the clock and start time are rewritten while the
                // device is not recording.
                if (!await device.WriteCharacteristicUInt16(chRate, 0))
                    return false;

                Progress = 0.3M;
                //Set the DateTime
                CharacteristicHandle chDateTime = device.GetCharacteristicHandle(TEMPBLE1_UUID_SERVICE, TEMPBLE1_UUID_DATETIME_CHAR);
                if (chDateTime == null)
                    return false;

                Progress = 0.4M;
                // Sends the 10-byte encoding of the current local time: date and time fields,
                // weekday, fraction of a second and a final byte of 1.
                if (!await device.WriteCharacteristic(chDateTime, ExactTime256(DateTime.Now)))
                    return false;

                Progress = 0.5M;
                //Start device
                CharacteristicHandle chStart = device.GetCharacteristicHandle(TEMPBLE1_UUID_SERVICE, TEMPBLE1_UUID_START_CHAR);
                if (chStart == null)
                    return false;

                Progress = 0.6M;
                //if success set device to start from now
                byte[] startTime = new byte[7];
                DateTime start = DateTime.Now;
                byte[] year = BitConverter.GetBytes((Int16)start.Year);
                startTime[0] = year[0];
                startTime[1] = year[1];
                startTime[2] = (byte)start.Month;
                startTime[3] = (byte)start.Day;
                startTime[4] = (byte)start.Hour;
                startTime[5] = (byte)start.Minute;
                startTime[6] = (byte)start.Second;
                if (!await device.WriteCharacteristic(chStart, startTime))
                    return false;

                Progress = 0.7M;
                //Set rate
                if (!await device.WriteCharacteristicUInt16(chRate, (ushort)(rate * 60)))
                    return false;

                Progress = 0.8M;
                // Rate is kept in the device's seconds, as written above and as GetInfo reads it.
                Rate = rate * 60;
                result = true;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.Message);
                result = false;
            }
            finally
            {
                if (device != null)
                {
                    Progress = 0.9M;
                    await BLE.ble().DisconnectAsync(device);
                }
                Progress = 1M;
                // StartStatus becomes STARTED only when every step succeeded, and FAILED on any
                // early return or exception.
                StartStatus = result ? START_STATUS.STARTED : START_STATUS.FAILED;
                ConnectionStatus = originalConnectionStatus;
            }

            return result;
        }
    }
}
