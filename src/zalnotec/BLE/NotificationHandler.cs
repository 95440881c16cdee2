using System;

namespace zalnotec.BLE
{
    /*
     * A new value notified by a subscribed characteristic.
     */
    public delegate void NotificationHandler(Device device, CharacteristicHandle characteristic, byte[] value, DateTime when);
}
