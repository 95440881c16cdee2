// Stand-in for the phone's Bluetooth LE radio (iBLE) and the TEMPBLE loggers in its range, read
// from a text file. Each logger advertises about once a second from the radio's own thread and
// serves TEMPBLE1's characteristics on service 181a.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using zalnotec.BLE;

namespace Phone
{
    public class Radio : iBLE
    {
        public bool BluetoothOn = true;
        public readonly List<Logger> Loggers = new List<Logger>();
        HashSet<string> paired = new HashSet<string>();
        Timer advertising;
        internal Verbosity Verbosity = Verbosity.None;
        string[] filter = new string[0];

        /*
         * bluetooth on|off
         * logger NAME ADDRESS paired|unpaired|unreachable RSSI TEMPERATURE|- BATTERY(0-255) CALIBRATED(yyyy-MM-dd) RATE_SECONDS STARTED(yyyy-MM-ddTHH:mm:ss|-)
         * reading yyyy-MM-ddTHH:mm:ss CELSIUS   (a recording of the logger above)
         */
        public static Radio Load(string path)
        {
            var radio = new Radio();
            foreach (string line in File.ReadAllLines(path))
            {
                string[] w = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0 || w[0].StartsWith("#")) continue;
                if (w[0] == "bluetooth") radio.BluetoothOn = w[1] == "on";
                else if (w[0] == "logger") radio.Loggers.Add(new Logger
                {
                    Name = w[1],
                    Address = w[2],
                    Reach = w[3],
                    Rssi = int.Parse(w[4]),
                    Temperature = w[5] == "-" ? (float?)null : float.Parse(w[5], CultureInfo.InvariantCulture),
                    Battery = byte.Parse(w[6]),
                    Calibrated = DateTime.ParseExact(w[7], "yyyy-MM-dd", CultureInfo.InvariantCulture),
                    Rate = ushort.Parse(w[8]),
                    Started = w[9] == "-" ? (DateTime?)null : DateTime.ParseExact(w[9], "s", CultureInfo.InvariantCulture)
                });
                else if (w[0] == "reading") radio.Loggers.Last().Readings[DateTime.ParseExact(w[1], "s", CultureInfo.InvariantCulture)] = float.Parse(w[2], CultureInfo.InvariantCulture);
                else throw new FormatException("unknown line: " + line);
            }
            return radio;
        }

        public bool IsBlueToothOn() => BluetoothOn;

        public bool StartListening(AdvertisementHandler handler)
        {
            StopListening();
            if (!BluetoothOn) return false;
            advertising = new Timer(_ => { foreach (Logger logger in Loggers.ToList()) handler(logger.Advertise()); }, null, 100, 1000);
            return true;
        }

        public bool StopListening()
        {
            Interlocked.Exchange(ref advertising, null)?.Dispose();
            return true;
        }

        public async Task<Device> ConnectAsync(Advertisement advertisement)
        {
            await Task.Delay(20);
            Logger logger = Loggers.FirstOrDefault(l => l.Address == advertisement.deviceAddress);
            if (!BluetoothOn || logger == null || logger.Reach == "unreachable") return null;
            return new LoggerDevice(this, logger) { connectAdvertisment = advertisement };
        }

        public async Task<bool> DisconnectAsync(Device device)
        {
            await Task.Delay(5);
            return true;
        }

        public void UpdatePairedDevices()
        {
            paired = new HashSet<string>(Loggers.Where(l => l.Reach != "unpaired").Select(l => l.Address));
        }

        public bool IsDevicePaired(Advertisement advertisement) => paired.Contains(advertisement.deviceAddress);

        public Uuid MakeUUID(string uuid) => new Uuid(uuid);

        public void setDiagnosticVerbosity(Verbosity verbosity) => Verbosity = verbosity;

        public void setDiagnosticFilter(IEnumerable<string> addresses) => filter = addresses.ToArray();

        internal void Trace(Logger logger, string what, string characteristic, byte[] data, LoggerDevice device)
        {
            if (Verbosity < Verbosity.Info || !(filter.All(string.IsNullOrEmpty) || filter.Contains(logger.Address))) return;
            var sb = new StringBuilder("BLE " + logger.Address + " " + what + " " + characteristic + ":");
            device.dumpByteArray(sb, data);
            Console.WriteLine(sb);
        }
    }

    public class Logger
    {
        static readonly DateTime Epoch = new DateTime(2000, 1, 1);
        static readonly byte[] End = { 0xFF, 0xFF, 0xFF, 0xFF };

        public string Name, Address, Reach;
        public int Rssi;
        public float? Temperature;
        public byte Battery;
        public DateTime Calibrated;
        public ushort Rate;
        public DateTime? Started;
        public byte[] Clock = new byte[10];
        public readonly SortedDictionary<DateTime, float> Readings = new SortedDictionary<DateTime, float>();
        DateTime downloadFrom = DateTime.MaxValue;
        Queue<KeyValuePair<DateTime, float>> downloading = new Queue<KeyValuePair<DateTime, float>>();

        // Service data 181a: 4 bytes FF (a live value), the temperature as a float (4 bytes FF for
        // none), then the battery byte.
        public Advertisement Advertise()
        {
            byte[] temperature = Temperature.HasValue ? BitConverter.GetBytes(Temperature.Value) : End;
            return new Advertisement
            {
                deviceName = Name,
                deviceAddress = Address,
                when = DateTime.Now,
                rssi = Rssi,
                services = new List<string> { "181a" },
                serviceData = new Dictionary<string, byte[]> { { "181a", End.Concat(temperature).Concat(new[] { Battery }).ToArray() } }
            };
        }

        public bool Serves(string characteristic) => new[] { "fff7", "2a21", "2a08", "2a0c", "fff5", "fff6" }.Contains(characteristic);

        public byte[] Read(string characteristic)
        {
            lock (this)
            {
                switch (characteristic)
                {
                    case "fff7": return BitConverter.GetBytes((uint)(Calibrated - Epoch).TotalSeconds);
                    case "2a21": return BitConverter.GetBytes(Rate);
                    case "2a08": return Started.HasValue ? Time(Started.Value) : new byte[7];
                    case "2a0c": return Clock;
                    case "fff5": return Time(downloadFrom);
                    case "fff6":
                        // The next recordings, at most two a read, then the end mark.
                        if (downloading.Count == 0) return End;
                        var data = new List<byte>();
                        for (int i = 0; i < 2 && downloading.Count > 0; i++)
                        {
                            var reading = downloading.Dequeue();
                            data.AddRange(BitConverter.GetBytes((uint)(reading.Key - Epoch).TotalSeconds));
                            data.AddRange(BitConverter.GetBytes(reading.Value));
                        }
                        return data.ToArray();
                }
                return null;
            }
        }

        public void Write(string characteristic, byte[] data)
        {
            lock (this)
            {
                switch (characteristic)
                {
                    // A rate of 0 stops the logger; a new start time and rate start it again.
                    case "2a21": Rate = BitConverter.ToUInt16(data, 0); break;
                    case "2a08": Started = Time(data); break;
                    case "2a0c": Clock = data; break;
                    case "fff5":
                        downloadFrom = Time(data);
                        downloading = new Queue<KeyValuePair<DateTime, float>>(Readings.Where(r => r.Key >= downloadFrom));
                        break;
                }
            }
        }

        // Seven bytes: the year little-endian, then month, day, hour, minute and second.
        static byte[] Time(DateTime t) => new[] { (byte)(t.Year % 256), (byte)(t.Year / 256), (byte)t.Month, (byte)t.Day, (byte)t.Hour, (byte)t.Minute, (byte)t.Second };

        static DateTime Time(byte[] d) => new DateTime(BitConverter.ToUInt16(d, 0), d[2], d[3], d[4], d[5], d[6]);
    }

    public class LoggerDevice : Device
    {
        readonly Radio radio;
        readonly Logger logger;
        readonly HashSet<CharacteristicHandle> subscribed = new HashSet<CharacteristicHandle>();

        public LoggerDevice(Radio radio, Logger logger)
        {
            this.radio = radio;
            this.logger = logger;
        }

        static string Characteristic(CharacteristicHandle handle) => handle.UniqueId().Split('/')[1];

        public override CharacteristicHandle GetCharacteristicHandle(Uuid serviceUUID, Uuid characteristicUUID)
        {
            return serviceUUID.ToString() == "181a" && logger.Serves(characteristicUUID.ToString()) ? new CharacteristicHandle(serviceUUID, characteristicUUID) : null;
        }

        public override DescriptorHandle GetDescriptorHandle(Uuid serviceUUID, Uuid characteristicUUID, Uuid descriptorUUID)
        {
            return GetCharacteristicHandle(serviceUUID, characteristicUUID) == null ? null : new DescriptorHandle(serviceUUID, characteristicUUID, descriptorUUID);
        }

        public override async Task<byte[]> ReadCharacteristic(CharacteristicHandle handle)
        {
            await Task.Delay(5);
            byte[] data = logger.Read(Characteristic(handle));
            radio.Trace(logger, "read", Characteristic(handle), data ?? new byte[0], this);
            return data;
        }

        public override async Task<bool> WriteCharacteristic(CharacteristicHandle handle, byte[] data)
        {
            await Task.Delay(5);
            if (!logger.Serves(Characteristic(handle))) return false;
            logger.Write(Characteristic(handle), data);
            radio.Trace(logger, "write", Characteristic(handle), data, this);
            bool notify;
            lock (subscribed) notify = subscribed.Contains(handle);
            if (notify) NotifyCharacteristic(handle, data, DateTime.Now);
            return true;
        }

        public override async Task<bool> SubscribeCharacteristic(CharacteristicHandle handle, bool subscribe, bool indicate)
        {
            await Task.Delay(5);
            lock (subscribed)
            {
                if (subscribe) subscribed.Add(handle);
                else subscribed.Remove(handle);
            }
            return true;
        }
    }
}
