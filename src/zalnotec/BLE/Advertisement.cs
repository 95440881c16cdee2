using System;
using System.Collections.Generic;

namespace zalnotec.BLE
{
    /*
     * News about a device that is advertising data.
     */
    public class Advertisement
    {
        public string deviceName;         // Name of the device.
        public string deviceAddress;      // Address (MAC) of the device.
        public DateTime when;             // Time the advertisement was received.
        public List<string> services;     // Services advertised.
        /// <summary>
        /// Keys are the short-form identifiers produced by MakeShortFormUUID, so lookups must use
        /// that form.
        /// </summary>
        public Dictionary<string, byte[]> serviceData;   // Service data indexed by service identifier (UUID).
        public int rssi;                  // Signal strength.
    }
}
