using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace zalnotec.BLE
{
    /*
     * News of an advertising device, delivered while listening.
     */
    public delegate void AdvertisementHandler(Advertisement advertisement);

    /*
     * The platform's Bluetooth LE radio, registered with the DependencyService.
     */
    public interface iBLE
    {
        bool IsBlueToothOn();
        bool StartListening(AdvertisementHandler handler);
        bool StopListening();
        Task<Device> ConnectAsync(Advertisement advertisement);
        Task<Boolean> DisconnectAsync(Device device);
        void UpdatePairedDevices();
        bool IsDevicePaired(Advertisement advertisement);
        Uuid MakeUUID(string uuid);
        void setDiagnosticVerbosity(Verbosity verbosity);
        void setDiagnosticFilter(IEnumerable<string> addresses);
    }
}
