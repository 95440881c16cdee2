using zalnotec.BLE;

namespace EvveTra
{
    /// <summary>
    /// Loggers named TEMPBLE2*; they speak TEMPBLE1's protocol.
    /// </summary>
    public class TEMPBLE2 : TEMPBLE1
    {
        public TEMPBLE2(TEMPBLE.READ.UNIT temperatureUnit, Advertisement connectAdvertisment, bool paired) : base(temperatureUnit, connectAdvertisment, paired)
        {
        }
    }
}
