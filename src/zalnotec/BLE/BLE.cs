using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace zalnotec.BLE
{
    public class BLE
    {
        private static BLE singleBLE = null;
        /// <summary>
        /// Creating the instance also refreshes paired devices, so the platform service must
        /// already be registered.
        /// </summary>
        public static BLE ble()
        {
            if (singleBLE == null)
            {
                singleBLE = new BLE();
                // The lazy creation has no lock, so concurrent first calls can each create and
                // refresh an instance.
                singleBLE.UpdatePairedDevices();
            }
            return (singleBLE);
        }
        private BLE() {}

        public bool IsBlueToothOn()
        {
            return (DependencyService.Get<iBLE>().IsBlueToothOn());
        }

        public bool StartListening(AdvertisementHandler handler)
        {
            // Paired devices are refreshed before each scan so IsDevicePaired reflects current
            // pairings.
            UpdatePairedDevices();
            return (DependencyService.Get<iBLE>().StartListening(handler));
        }

        public bool StopListening()
        {
            return (DependencyService.Get<iBLE>().StopListening());
        }

        public Task<Device> ConnectAsync(Advertisement advertisement)
        {
            return (DependencyService.Get<iBLE>().ConnectAsync(advertisement));
        }

        public Task<Boolean> DisconnectAsync(Device device)
        {
            return (DependencyService.Get<iBLE>().DisconnectAsync(device));
        }

        public void UpdatePairedDevices()
        {
            DependencyService.Get<iBLE>().UpdatePairedDevices();
        }

        public bool IsDevicePaired(Advertisement advertisement)
        {
            return (DependencyService.Get<iBLE>().IsDevicePaired(advertisement));
        }

        public Uuid MakeUUID(string uuid)
        {
            return (DependencyService.Get<iBLE>().MakeUUID(uuid));
        }

        // Converts a UUID string to 128-bit notation, for example 00001234-0000-1000-8000-00805F9B34FB,
        public static string MakeLongFormUUID(string UUID)
        {
            // If the current item is represented in short-form notation,
            // convert it to the 128-bit notation
            if (UUID.Length == 4)
            {
                // Only four-character input is expanded; every other length is just lowercased.
                UUID = "0000" + UUID + "-0000-1000-8000-00805f9b34fb";
            }
            return UUID.ToLower();
        }

        // Shorten a UUID string in long form any notation down to 4 digits, when possible.
        public static string MakeShortFormUUID(string UUID)
        {
            // make lower case, just to be safe
            UUID = UUID.ToLower();
            // get rid of "0000" prefix and "-0000-1000-8000-00805f9b34fb" suffix if
            // possible, shorting very common UUID strings to only the 4 characters
            // that are usually unique
            if ((UUID.Length == 36) && UUID.StartsWith("0000") && UUID.EndsWith("-0000-1000-8000-00805f9b34fb"))
            {
                // Keeps the four digits after the "0000" prefix, e.g.
                // "0000180f-0000-1000-8000-00805f9b34fb" becomes "180f".
                UUID = UUID.Substring(4, 4);
            }
            return UUID;
        }

        public void setDiagnosticVerbosity(Verbosity verbosity)
        {
            DependencyService.Get<iBLE>().setDiagnosticVerbosity(verbosity);
        }

        public void setDiagnosticFilter(string address)
        {
            // A single address becomes a one-element filter list.
            DependencyService.Get<iBLE>().setDiagnosticFilter(new string[] { address });
        }

        public void setDiagnosticFilter(IEnumerable<string> addresses)
        {
            DependencyService.Get<iBLE>().setDiagnosticFilter(addresses);
        }
    }
}
