/*
 * Identifies a characteristic by its service and characteristic Uuid pair. Equals and GetHashCode
 * both work on the ToString text, so handles built from equal Uuids match as keys.
 */
namespace zalnotec.BLE
{
    /*
     * A handle used to redirect read/write/subscribe commands, among others, to a specific service and characteristic.
     */
    public class CharacteristicHandle
    {
        private Uuid serviceUUID;
        private Uuid characteristicUUID;

        public CharacteristicHandle(Uuid serviceUUID, Uuid characteristicUUID)
        {
            this.serviceUUID = serviceUUID;
            this.characteristicUUID = characteristicUUID;
        }

        public override string ToString()
        {
            return ("Characteristic " + serviceUUID + "/" + characteristicUUID);
        }

        /// <summary>
        /// The pair without the prefix, which Device uses as its notification-group key.
        /// </summary>
        public string UniqueId() {
            return (serviceUUID + "/" + characteristicUUID);
        }

        /// <summary>
        /// A null or non-handle obj turns into "", which never equals the prefixed text, so the
        /// result is false.
        /// </summary>
        public override bool Equals(object obj)
        {
            return (this.ToString().Equals((obj as CharacteristicHandle)+""));
        }

        public override int GetHashCode()
        {
            return (this.ToString().GetHashCode());
        }
    }
}
