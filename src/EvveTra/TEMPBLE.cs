/*
 * Models a Bluetooth LE temperature sensor for data binding, and raises PropertyChanged when its
 * state changes. update() takes each advertisement and copies its address, name and signal
 * strength. It sets the connection status from the paired flag and decodes the "181a" service data
 * into temperature readings. Readings are kept in nested READ objects, which track the current,
 * minimum and maximum values and format them with a unit suffix. Concrete subclasses supply the
 * start, stop, info and download operations. CompareTo gives a list order based on pairing,
 * whether a temperature exists, and signal strength.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using EvveTra.Helpers;
using zalnotec.BLE;

namespace EvveTra
{
    /// <summary>
    /// Most property setters compare the old and new values and raise PropertyChanged only on a
    /// real change, so bound views are not refreshed needlessly.
    /// </summary>
    public abstract class TEMPBLE : IComparable, INotifyPropertyChanged
    {
        private Advertisement adv;
        private string address;
        private string name;

        /// <summary>
        /// Stays DateTime.MinValue until a caller sets Calibrated.
        /// </summary>
        private DateTime calibrated;
        /// <summary>
        /// Holds -1 until the first advertisement supplies a real signal strength.
        /// </summary>
        private int rssi;

        /// <summary>
        /// Written by update() on every call. It decides ConnectionStatus and is the first key in
        /// CompareTo.
        /// </summary>
        protected bool paired;

        private READ battery;
        /// <summary>
        /// The three thresholds are battery percentages and are tested upward in BatteryStatus,
        /// each bound inclusive: 60 or less is EMPTY, 80 or less LOW, 90 or less MID, above 90
        /// FULL.
        /// </summary>
        private const double BATTERY_EMPTY_VALUE = 60.0;
        private const double BATTERY_LOW_VALUE = 80.0;
        private const double BATTERY_MID_VALUE = 90.0;

        private READ temperature;

        private CONNECTION_STATUS connectionStatus;

        private bool selected;

        private const int START_TIMEOUT = 30000;
        private START_STATUS startStatus;
        private uint rate;

        /// <summary>
        /// Keyed by timestamp, so enumeration runs oldest first. Each entry holds the READ array
        /// captured at that moment.
        /// </summary>
        private SortedDictionary<DateTime, READ[]> recordings;

        /// <summary>
        /// A fraction where values strictly between 0 and 1 mean work is in progress.
        /// </summary>
        private decimal progress;
        /// <summary>
        /// DateTime.MaxValue marks "not started"; sStarted shows it as an empty string.
        /// </summary>
        private DateTime started;

        public Advertisement Adv {
            get { return adv; }
            private set { adv = value; }
        }
        public string Address {
            get { return address; }
            private set {
                // Init gives address a placeholder string, so Equals has a non-null receiver even
                // before the first advertisement.
                bool updated = !address.Equals(value);
                address = value;
                if(updated) OnPropertyChanged("Address");
            }
        }
        public string Name {
            get { return name; }
            private set {
                bool updated = !name.Equals(value);
                name = value;
                if (updated) OnPropertyChanged("Name");
            }
        }
        public DateTime Calibrated { 
            get { return calibrated; } 
            set {
                // Compares ticks only, so two values differing just in DateTimeKind do not raise
                // Calibrated.
                bool updated = value.Ticks != calibrated.Ticks;
                calibrated = value;
                if (updated) OnPropertyChanged("Calibrated");
            } 
        }
        public int Rssi {
            get { return rssi; }
            private set {
                bool updated = rssi != value;
                rssi = value;
                if (updated) OnPropertyChanged("Rssi");
            }
        }

        public READ Battery { get { return battery; } }
        public enum BATTERY_STATUS
        {
            UNKNOWN,
            FULL,
            MID,
            LOW,
            EMPTY
        }
        /// <summary>
        /// The battery READ starts as NaN, so the status is UNKNOWN until the first reading.
        /// Example: 80 gives LOW, 80.5 gives MID, 95 gives FULL.
        /// </summary>
        public BATTERY_STATUS BatteryStatus
        {
            get
            {
                if (Double.IsNaN(battery.Value.Value)) return BATTERY_STATUS.UNKNOWN;
                if (battery.Value.Value <= BATTERY_EMPTY_VALUE) return BATTERY_STATUS.EMPTY;
                if (battery.Value.Value <= BATTERY_LOW_VALUE) return BATTERY_STATUS.LOW;
                if (battery.Value.Value <= BATTERY_MID_VALUE) return BATTERY_STATUS.MID;
                return BATTERY_STATUS.FULL;
            }
        }
        public void UpdateBattery(DateTime when, double value)
        {
            // The status is captured before the update so the band can be compared afterwards.
            // Example: going from 91 to 89 raises both Battery and BatteryStatus, while 89 to 85
            // raises only Battery.
            BATTERY_STATUS previousStatus = BatteryStatus;
            // READ.Update returns true only when the numeric value differs. A new timestamp with
            // the same value raises nothing here.
            if (battery.Update(when, value))
            {
                OnPropertyChanged("Battery");
                if (BatteryStatus != previousStatus)
                    OnPropertyChanged("BatteryStatus");
            }
        }

        public void UpdateBattery(double value)
        {
            // Stamps the reading with local time.
            UpdateBattery(DateTime.Now, value);
        }

        public READ Temperature { get { return temperature; } }
        public void UpdateTemperature(DateTime when, double value)
        {
            // Temperature is raised only when the value itself changes, the same as for the
            // battery.
            if (temperature.Update(when, value))
                OnPropertyChanged("Temperature");
        }
        public void UpdateTemperature(double value)
        {
            UpdateTemperature(DateTime.Now, value);
        }

        public enum CONNECTION_STATUS
        {
            NONE,
            OK,
            WARNING,
            ALARM,
            PROGRESS
        }

        public CONNECTION_STATUS ConnectionStatus { 
            get { return connectionStatus; }
            protected set {
                bool updated = connectionStatus != value;
                connectionStatus = value;
                if(updated) OnPropertyChanged("ConnectionStatus");
            }
        }

        public enum SELECTION_STATUS
        {
            UNDEFINED,
            UNSELECTED,
            SELECTED
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged( string propertyName )
        {
            if( PropertyChanged != null )
                    PropertyChanged( this, new PropertyChangedEventArgs( propertyName ) );
        }

        public bool Selected { 
            get { return selected; } 
            // Raises both notifications even if the value is unchanged, because SelectionStatus is
            // derived from selected.
            set { 
                selected = value;
                OnPropertyChanged("Selected");
                OnPropertyChanged("SelectionStatus");
            }
        }

        /// <summary>
        /// Only SELECTED or UNSELECTED can come out; UNDEFINED is never produced here.
        /// </summary>
        public SELECTION_STATUS SelectionStatus {
            get
            {
                if (selected) return SELECTION_STATUS.SELECTED;
                return SELECTION_STATUS.UNSELECTED;
            }
        }


        /// <summary>
        /// Shared by both constructors so that every field has a defined value before update()
        /// runs. The temperature format "+0.00;-#.00" has separate positive and negative sections,
        /// so readings always carry a sign.
        /// </summary>
        private void Init(READ.UNIT temeperatureUnit)
        {
            address = "--:--:--:--:--:--";
            name = String.Empty;
            rssi = -1;
            battery = new READ(READ.TYPE.PERCENTAGE, READ.UNIT.PERCENT, "##0.0");
            temperature = new READ(READ.TYPE.TEMPERATURE, temeperatureUnit, "+0.00;-#.00");
            connectionStatus = CONNECTION_STATUS.NONE;
            selected = false;
            startStatus = START_STATUS.NONE;
            recordings = new SortedDictionary<DateTime, READ[]>();
            rate = 0;
            Notify = null;
            calibrated = DateTime.MinValue;
            paired = false;
            started = DateTime.MaxValue;
        }

        public TEMPBLE()
        {
            Init(READ.UNIT.CELSIUS);
        }
        /// <summary>
        /// Init must run first: update() compares against the placeholder address and name and
        /// updates the READ objects that Init creates.
        /// </summary>
        public TEMPBLE(READ.UNIT temperatureUnit, Advertisement connectAdvertisment, bool paired)
        {
            Init(temperatureUnit);
            this.Adv = connectAdvertisment;
            this.update(connectAdvertisment, paired);
        }


        public override string ToString()
        {
            // Falls back to the address for devices whose advertisements never carried a name.
            if (this.Name.Equals(String.Empty)) return this.Address;

            return this.Name;
        }
        /// <summary>
        /// Paired devices sort before unpaired ones. Within the same pairing, if both or neither
        /// have a temperature, the order is by RSSI ascending, so the stronger, less negative
        /// signal sorts later. Otherwise the sort mode decides whether devices with a temperature
        /// go first or last. A non-TEMPBLE argument compares as equal.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (!(obj is TEMPBLE)) return 0;
            if (((TEMPBLE)obj).paired == this.paired)
            {
                if ((Double.IsNaN(((TEMPBLE)obj).Temperature.Value.Value) && Double.IsNaN(this.Temperature.Value.Value)) || (!Double.IsNaN(((TEMPBLE)obj).Temperature.Value.Value) && !Double.IsNaN(this.Temperature.Value.Value)))
                {
                    return this.rssi.CompareTo(((TEMPBLE)obj).rssi);
                } else {
                    // Example: with STARTED_FIRST the selector is -1, so a device with a
                    // temperature returns -1 against one without and sorts ahead of it; in any
                    // other mode it sorts behind.
                    int selector = Helpers.Helpers.SortMode == Helpers.Helpers.SORT_MODE.STARTED_FIRST ? -1 : +1;
                    if (!Double.IsNaN(this.Temperature.Value.Value)) 
                        return selector; // obj < this
                    return -selector; //this < obj

                }
            }

            // Reached only when pairing differs: the unpaired side returns 1 and so sorts after
            // the paired one.
            if (!this.paired) return 1;
            return -1;
        }




        public event NotifyHandler Notify;
        /// <summary>
        /// Raises Notify only when a handler is attached.
        /// </summary>
        protected virtual void OnNotify(NotifyEventArgs e)
        {
            if (Notify != null)
                Notify(this, e);
        }
        /// <summary>
        /// paired is stored even for a null advertisement, but ConnectionStatus and the other
        /// fields are then left as they were.
        /// </summary>
        public virtual void update(Advertisement adv, bool paired)
        {
            this.paired = paired;

            if(adv == null) return;
            this.adv = adv;

            // A null or empty address or name keeps the previous value instead of blanking it.
            if (adv.deviceAddress != null && !adv.deviceAddress.Equals(String.Empty)) Address = adv.deviceAddress;
            if (adv.deviceName != null && !adv.deviceName.Equals(String.Empty)) Name = adv.deviceName;

            Rssi = adv.rssi;

            // Unpaired devices show ALARM and paired ones OK, on every advertisement.
            if (!paired)
                ConnectionStatus = CONNECTION_STATUS.ALARM;
            else
                ConnectionStatus = CONNECTION_STATUS.OK;

            foreach (var ad in adv.serviceData)
            {
                // Only the service data entry whose UUID prints as the short form "181a" is
                // decoded; all other entries are ignored.
                if(new Uuid(ad.Key).ToString().Equals("181a") == true)
                {
                    // The payload needs at least 8 bytes: a 4-byte timestamp followed by a 4-byte
                    // float.
                    if(ad.Value == null || ad.Value.Length < 8) continue;
                    // Four 0xFF bytes at offsets 4–7 mean there is no temperature, so the entry is
                    // skipped.
                    if(ad.Value[4] != 0xFF || ad.Value[5] != 0xFF || ad.Value[6] != 0xFF || ad.Value[7] != 0xFF) // temp_value
                    {
                        // Reads a 32-bit float from bytes 4–7 in the host's byte order.
                        var temp_value = BitConverter.ToSingle(ad.Value, 4);

                        // A timestamp of four 0xFF bytes marks a live reading, which is stamped
                        // with the current time instead.
                        if(ad.Value[0] != 0xFF || ad.Value[1] != 0xFF || ad.Value[2] != 0xFF || ad.Value[3] != 0xFF) // date
                        {
                            // The timestamp counts seconds from 2000-01-01 00:00. Example: 86400
                            // gives 2000-01-02 00:00.
                            var when = new DateTime(2000, 1, 1, 0, 0, 0).AddSeconds(BitConverter.ToUInt32(ad.Value, 0));
                            UpdateTemperature(when, temp_value);
                        }
                        else UpdateTemperature(temp_value); // live
                    }
                }
            }

        }

        public enum START_STATUS
        {
            NONE,
            STOPPING,
            STOPPED,
            STARTING,
            STARTED,
            FAILED
        }
        /// <summary>
        /// Publicly settable, so subclasses and callers can both move it through the START_STATUS
        /// states.
        /// </summary>
        public START_STATUS StartStatus { 
            get { return startStatus; } 
            set { 
                bool updated = startStatus != value;
                startStatus = value;
                if(updated) OnPropertyChanged("StartStatus");
            } 
        }

        public uint Rate { 
            get { return rate; }
            protected set { 
                bool rateChanged = rate != value;
                rate = value;
                if(rateChanged) OnPropertyChanged("Rate");
            } 
        }





        /// <summary>
        /// Returns the same dictionary instance, so changes made through it are seen by this
        /// object.
        /// </summary>
        public SortedDictionary<DateTime, READ[]> Recordings { get { return recordings; } }

        public delegate void RecordingAddedHandler(System.Object sender, RecordingAddedEventArgs e);
        public event RecordingAddedHandler RecordingAdded;
        /// <summary>
        /// Raises RecordingAdded only when a handler is attached.
        /// </summary>
        protected virtual void OnRecordingAdded(RecordingAddedEventArgs e)
        {
            if (RecordingAdded != null)
                RecordingAdded(this, e);
        }


        /// <summary>
        /// Downloads from the Started time, which is still DateTime.MaxValue if Started was never
        /// set.
        /// </summary>
        public async Task<bool> DownloadAsync() { return await DownloadAsync(started); }


        public decimal Progress
        {
            get { return progress; }
            protected set {
                // ProgressVisible is raised only when the value crosses into or out of the open
                // range (0,1). Example: 0 to 0.5 raises it, 0.5 to 0.7 does not, and 0.9 to 1
                // raises it again.
                bool triggerVisible = (progress > 0 && progress < 1) != (value > 0 && value < 1);
                bool updated = progress != value;
                progress = value; 
                if(updated) OnPropertyChanged("Progress");
                if(triggerVisible) OnPropertyChanged("ProgressVisible");
            }
        }
        public bool ProgressVisible { get { return progress > 0 && progress < 1; } }

        public DateTime Started { 
            get { return started; } 
            set {
                // sStarted is derived from started, so both names are raised together.
                bool updated = started.Ticks != value.Ticks;
                started = value;
                if(updated) {
                    OnPropertyChanged("Started");
                    OnPropertyChanged("sStarted");
                }
            }
        }
        public string sStarted {
            get { 
                if (started == DateTime.MaxValue) return String.Empty;
                return started.ToString();
            }
        }
        #region ABSTRAC_METHODS
        /// <summary>
        /// Each concrete sensor implements these device operations; DownloadAsync() forwards to the
        /// DateTime overload.
        /// </summary>
        public abstract Task<bool> GetInfo();
        public abstract Task<bool> StartAsync(uint rate);
        public abstract Task<bool> StopAsync();
        public abstract Task<bool> DownloadAsync(DateTime from);
        #endregion

        /// <summary>
        /// Holds one measured quantity: its latest value plus the lowest and highest values seen,
        /// each with its timestamp. It formats them using its type, unit and numeric format.
        /// </summary>
        public class READ : IComparable, INotifyPropertyChanged
        {
            private VALUE min;
            private VALUE value;
            private VALUE max;
            private TYPE type;
            private UNIT unit;
            private String format;
            private const int READ_TIMEOUT_SECONDS = 3600;

            public event PropertyChangedEventHandler PropertyChanged;
            private void OnPropertyChanged(string propertyName)
            {
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }

            public DateTime When
            {
                get { return value.When; }
            }
            public VALUE Value
            {
                get { return value; }
            }

            /// <summary>
            /// Stored values are treated as Celsius and converted only for display. Example: 20.0
            /// with FAHRENHEIT becomes 68, shown as "+68.00°F" with the temperature format; with
            /// KELVIN it becomes "+293.15°K". An unrecognised temperature unit falls into the
            /// Celsius case.
            /// </summary>
            private string ToString(double value)
            {
                string units = String.Empty;

                switch (type)
                {
                    case TYPE.NONE:
                    case TYPE.MAGNETIC:
                        break;
                    case TYPE.TENSION:
                        units = "Volt";
                        break;
                    case TYPE.PERCENTAGE:
                        units = "%";
                        break;
                    case TYPE.TEMPERATURE:
                        switch (unit)
                        {
                            default:
                            case UNIT.NONE:
                            case UNIT.CELSIUS:
                                units = "°C"; break;
                            case UNIT.KELVIN:
                                units = "°K";
                                value = value + 273.15;
                                break;
                            case UNIT.FAHRENHEIT:
                                units = "°F";
                                value = (value * 1.8) + 32;
                                break;
                        }
                        break;
                    case TYPE.INCLINATION:
                        switch (unit)
                        {
                            default:
                            case UNIT.NONE:
                            case UNIT.DEGREE:
                                units = "°";
                                break;
                        }
                        break;
                    case TYPE.ACCELERATION:
                        switch (unit)
                        {
                            default:
                            case UNIT.NONE:
                            case UNIT.G:
                                units = "G";
                                break;
                        }
                        break;
                    case TYPE.HUMIDITY:
                        switch (unit)
                        {
                            default:
                            case UNIT.NONE:
                            case UNIT.RH:
                                units = "%RH";
                                break;
                        }
                        break;
                }


                // A NaN value yields just the unit, for example "%" for a battery that has not
                // reported yet.
                if (Double.IsNaN(value)) return units;
                return String.Concat(value.ToString(this.format), units);
            }

            public string sValue
            {
                get
                {
                    return ToString(value.Value);
                }
            }

            public VALUE Min
            {
                get { return min; }
            }
            public string sMin
            {
                get
                {
                    return ToString(min.Value);
                }
            }

            public VALUE Max
            {
                get { return max; }
            }
            public string sMax
            {
                get
                {
                    return ToString(max.Value);
                }
            }

            /// <summary>
            /// Stays NaN until the first Update, because min and max start as NaN.
            /// </summary>
            public double Delta
            {
                get { return max.Value - min.Value; }
            }
            private void Init()
            {
                this.type = TYPE.NONE;
                this.unit = UNIT.NONE;
                this.format = "##0.0";
                this.min = new VALUE();
                this.value = new VALUE();
                this.max = new VALUE();
            }

            /// <summary>
            /// Always overwrites the timestamp and value, but returns true only when the value
            /// changed. double.Equals treats NaN as equal to NaN, so NaN followed by NaN counts as
            /// unchanged. Example: 21.5 then 20.0 moves min to 20.0, keeps max at 21.5 and returns
            /// true.
            /// </summary>
            public bool Update(DateTime when, double value)
            {
                bool whenChanged = !(this.value.When.Ticks.Equals(when.Ticks));
                this.value.When = when;

                bool valueChanged = !(this.value.Value.Equals(value));
                this.value.Value = value;

                // A NaN min is replaced by the first input. After that, comparisons against NaN
                // are false, so a NaN input never displaces a real min or max.
                if (Double.IsNaN(this.min.Value) || value < this.min.Value)
                {
                    min.When = when;
                    min.Value = value;
                    OnPropertyChanged("Min");
                }

                if (Double.IsNaN(this.max.Value) || value > this.max.Value)
                {
                    max.When = when;
                    max.Value = value;
                    OnPropertyChanged("Max");
                }

                if (valueChanged) OnPropertyChanged("Value");
                if (whenChanged) OnPropertyChanged("When");

                return valueChanged;
            }
            /// <summary>
            /// Copies the pair's timestamp and value through the main Update, so min and max
            /// tracking still applies.
            /// </summary>
            public void Update(VALUE value)
            {
                Update(value.When, value.Value);
            }

            public enum TYPE
            {
                NONE,
                TEMPERATURE,
                HUMIDITY,
                INCLINATION,
                ACCELERATION,
                TENSION,
                MAGNETIC,
                PERCENTAGE
            }
            public enum UNIT
            {
                NONE,
                KELVIN,
                CELSIUS,
                FAHRENHEIT,
                RH,
                DEGREE,
                G,
                VOLT,
                TESLA,
                PERCENT
            }

            /// <summary>
            /// Orders readings by the timestamp of their current value only.
            /// </summary>
            public int CompareTo(object obj)
            {
                if (!(obj is READ)) return 0;
                READ temp = (READ)obj;
                return Value.When.CompareTo(temp.Value.When);
            }

            public READ()
            {
                Init();
            }
            public READ(READ.TYPE type, READ.UNIT unit, String format)
            {
                Init();
                this.type = type;
                this.unit = unit;
                this.format = format;
            }
            public READ(READ.TYPE type, READ.UNIT unit, String format, VALUE value)
            {
                Init();
                this.type = type;
                this.unit = unit;
                this.format = format;
                this.Update(value);
            }
            public READ(READ.TYPE type, READ.UNIT unit, String format, DateTime when, double value)
            {
                Init();
                this.type = type;
                this.unit = unit;
                this.format = format;
                this.Update(when, value);
            }
            /// <summary>
            /// Copies type, unit, format and the current value into a new VALUE object. min and max
            /// are not copied and start empty.
            /// </summary>
            public READ(READ read)
            {
                Init();
                this.type = read.type;
                this.unit = read.unit;
                this.format = read.format;
                this.value = new VALUE(new DateTime(read.Value.When.Ticks), read.Value.Value);
            }

            /// <summary>
            /// A mutable timestamp and value pair. The setters are internal, so only code in this
            /// assembly can change it. A new instance holds DateTime.MinValue and NaN.
            /// </summary>
            public class VALUE
            {
                private DateTime when;
                private double value;

                public DateTime When { get { return when; } internal set { when = value; } }
                public double Value { get { return (this.value); } internal set { this.value = value; } }

                private void Init()
                {
                    this.when = DateTime.MinValue;
                    this.value = Double.NaN;
                }
                public VALUE()
                {
                    this.Init();
                }
                public VALUE(DateTime when, double value)
                {
                    this.when = when;
                    this.value = value;
                }
            }
        }

        /// <summary>
        /// Data stays null when only the characteristic is given.
        /// </summary>
        public class NotifyEventArgs : EventArgs
        {
            private string characteristic;
            private byte[] data;

            private void Init()
            {
                this.characteristic = String.Empty;
                this.data = null;
            }
            public NotifyEventArgs(string characteristic)
            {
                this.characteristic = characteristic;
            }

            public NotifyEventArgs(string characteristic, byte[] data)
            {
                this.characteristic = characteristic;
                this.data = data;
            }

            public string Characteristic { get { return characteristic; } }
            public byte[] Data { get { return data; } }
        }
        public delegate void NotifyHandler(object sender, NotifyEventArgs e);
        /// <summary>
        /// Both fields are readonly, so the event payload cannot be reassigned after construction.
        /// </summary>
        public class RecordingAddedEventArgs : EventArgs
        {
            readonly DateTime when;
            readonly READ[] read;

            public RecordingAddedEventArgs(DateTime when, READ[] read)
            {
                this.when = when;
                this.read = read;
            }
            public DateTime When { get { return when; } }
            public READ[] Read { get { return read; } }
        }
    }
}
