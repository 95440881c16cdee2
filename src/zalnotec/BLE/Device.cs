/*
 * Base for a connected peripheral: subclasses supply handle lookup, reads, writes and the
 * device-level subscribe, and this class counts listeners per characteristic. Handlers for a
 * characteristic are grouped under its UniqueId. The first registration turns the device
 * subscription on, and the last removal turns it off. NotifyCharacteristic passes each incoming
 * value to the group, and the remaining helpers pack numbers and dates into bytes before writing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

namespace zalnotec.BLE
{
    public abstract class Device
    {
        /// <summary>
        /// The advertisement the device was connected from. Name and Address read it, so they throw
        /// while it is null.
        /// </summary>
        public Advertisement connectAdvertisment;

        public string Name { get => connectAdvertisment.deviceName; }
        public string Address { get => connectAdvertisment.deviceAddress; }

        private Dictionary<string, NotificationHandlerGroup> NotificationHandlerAll = new Dictionary<string, NotificationHandlerGroup>();

        /// <summary>
        /// Holds every handler for one characteristic. Removing the last delegate leaves the event
        /// null, which is what IsEmpty reports.
        /// </summary>
        private class NotificationHandlerGroup
        {
            private string name;

            public NotificationHandlerGroup(string name)
            {
                this.name = name;
            }

            public void Handle(Device device, CharacteristicHandle characteristic, byte[] value, DateTime when)
            {
                notificationHandler?.Invoke(device, characteristic, value, when);
            }

            public void Add(NotificationHandler handler)
            {
                notificationHandler += handler;
            }

            public void Remove(NotificationHandler handler)
            {
                notificationHandler -= handler;
            }

            public bool IsEmpty()
            {
                return (notificationHandler == null);
            }

            private event NotificationHandler notificationHandler;
        }

        public abstract CharacteristicHandle GetCharacteristicHandle(Uuid serviceUUID, Uuid characteristicUUID);

        public CharacteristicHandle GetCharacteristicHandle(string serviceUUID, string characteristicUUID)
        {
            return GetCharacteristicHandle(BLE.ble().MakeUUID(serviceUUID), BLE.ble().MakeUUID(characteristicUUID));
        }

        public abstract DescriptorHandle GetDescriptorHandle(Uuid serviceUUID, Uuid characteristicUUID, Uuid descriptorUUID);

        public abstract Task<byte[]> ReadCharacteristic(CharacteristicHandle handle);

        public abstract Task<bool> WriteCharacteristic(CharacteristicHandle handle, byte[] data);

        public abstract Task<bool> SubscribeCharacteristic(CharacteristicHandle handle, bool subscribe, bool indicate);

        public void NotifyCharacteristic(CharacteristicHandle handle, byte[] data, DateTime when)
        {
            NotificationHandlerGroup nhg = null;
            // Notifications for characteristics with no registered group are dropped. The handlers
            // run outside the lock.
            lock (NotificationHandlerAll) NotificationHandlerAll.TryGetValue(handle.UniqueId(), out nhg);
            if (nhg != null)
            {
                nhg.Handle(this, handle, data, when);
            }
        }

        /// <summary>
        /// The first handler for a characteristic starts the device-level subscription and is
        /// recorded only once that succeeds. Later handlers join the existing group at once and get
        /// true without touching the device. A false result registers nothing. An exception from
        /// the device subscribe faults the returned task through task.Result.
        /// </summary>
        public Task<bool> SubscribeCharacteristic(CharacteristicHandle handle, bool indicate, NotificationHandler handler)
        {
            NotificationHandlerGroup nhg = null;
            lock (NotificationHandlerAll)
            if (NotificationHandlerAll.TryGetValue(handle.UniqueId(), out nhg))
            {
                nhg.Add(handler);
                return (Task.FromResult(true));
            }
            else
            {
                return (SubscribeCharacteristic(handle, true, indicate).ContinueWith((task) => {
                    if (task.Result)
                    {
                        // Two first subscriptions for one characteristic can both have missed the
                        // lookup; the one that finishes second joins the group of the first.
                        lock (NotificationHandlerAll)
                        {
                            if (!NotificationHandlerAll.TryGetValue(handle.UniqueId(), out nhg))
                            {
                                nhg = new NotificationHandlerGroup(handle.ToString());
                                NotificationHandlerAll.Add(handle.UniqueId(), nhg);
                            }
                            nhg.Add(handler);
                        }
                        return (true);
                    }
                    return (false);
                }));
            }
        }

        /// <summary>
        /// Removes one handler. When the group becomes empty, it is dropped and the device
        /// subscription is switched off, and the result of that call is returned. False means no
        /// group existed for the characteristic.
        /// </summary>
        public Task<bool> UnsubscribeCharacteristic(CharacteristicHandle handle, NotificationHandler handler)
        {
            NotificationHandlerGroup nhg = null;
            lock (NotificationHandlerAll)
            if (NotificationHandlerAll.TryGetValue(handle.UniqueId(), out nhg))
            {
                nhg.Remove(handler);
                if (nhg.IsEmpty())
                {
                    NotificationHandlerAll.Remove(handle.UniqueId());
                    return (SubscribeCharacteristic(handle, false, false));
                }
                return (Task.FromResult(true));
            }
            else
            {
                return (Task.FromResult(false));
            }
        }

        /// <summary>
        /// Two bytes, in the byte order reported by BitConverter.IsLittleEndian.
        /// </summary>
        public Task<bool> WriteCharacteristicUInt16(CharacteristicHandle handle, UInt16 uint16)
        {
            return(WriteCharacteristic(handle, BitConverter.GetBytes(uint16)));
        }

        /// <summary>
        /// Ten-byte layout named after characteristic 0x2A2B: year low byte then high byte, month,
        /// day, hour, minute, second, fractions in 256ths of a second, weekday, and a final byte
        /// fixed at 1.
        /// </summary>
        public Task<bool> WriteCharacteristicDateTime2A2B(CharacteristicHandle handle, DateTime datetime)
        {
            byte[] data = new byte[10];
            data[0] = (byte)(datetime.Year % 256);
            data[1] = (byte)(datetime.Year / 256);
            data[2] = (byte)datetime.Month;
            data[3] = (byte)datetime.Day;
            data[4] = (byte)datetime.Hour;
            data[5] = (byte)datetime.Minute;
            data[6] = (byte)datetime.Second;
            // 500 ms gives 500*256/1000 = 128, and 999 ms gives 255, so the value always fits in a
            // byte.
            data[7] = (byte)(datetime.Millisecond * 256 / 1000);
            // The weekday runs from 1 for Monday to 7 for Sunday, which DayOfWeek numbers 0.
            data[8] = (byte)(datetime.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)datetime.DayOfWeek);
            data[9] = 1;
            return (WriteCharacteristic(handle, data));
        }

        /// <summary>
        /// The first seven bytes of the 2A2B layout, with no fractions, weekday or trailing byte.
        /// Year 2024 is written as 232 then 7, since 7*256+232 = 2024.
        /// </summary>
        public Task<bool> WriteCharacteristicDateTime2A08(CharacteristicHandle handle, DateTime datetime)
        {
            byte[] data = new byte[7];
            data[0] = (byte)(datetime.Year % 256);
            data[1] = (byte)(datetime.Year / 256);
            data[2] = (byte)datetime.Month;
            data[3] = (byte)datetime.Day;
            data[4] = (byte)datetime.Hour;
            data[5] = (byte)datetime.Minute;
            data[6] = (byte)datetime.Second;
            return (WriteCharacteristic(handle, data));
        }

        /// <summary>
        /// Appends each byte as a space and two lowercase hex digits, so {0x0A, 0xFF} adds " 0a ff"
        /// and an empty array adds nothing.
        /// </summary>
        public void dumpByteArray(StringBuilder sb, byte[] data)
        {
            foreach (byte b in data)
            {
                sb.Append(' ');
                sb.Append(b.ToString("x2"));
            }
        }
    }
}
