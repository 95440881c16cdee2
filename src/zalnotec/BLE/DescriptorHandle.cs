/*
 * Identifies a descriptor by its service, characteristic and descriptor Uuids. Equals and
 * GetHashCode both compare the ToString text, which holds all three Uuids in short form, so
 * handles built from equal Uuids are interchangeable as keys.
 */
namespace zalnotec.BLE
{
    /*
     * A handle used to redirect read/write/subscribe commands, among others, to a specific service, characteristic, descriptor.
     */
    public class DescriptorHandle
    {
        private Uuid serviceUUID;
        private Uuid characteristicUUID;
        private Uuid descriptorUUID;

        public DescriptorHandle(Uuid serviceUUID, Uuid characteristicUUID, Uuid descriptorUUID)
        {
            this.serviceUUID = serviceUUID;
            this.characteristicUUID = characteristicUUID;
            this.descriptorUUID = descriptorUUID;
        }

        public override string ToString()
        {
            return ("Attribute " + serviceUUID + "/" + characteristicUUID + "/" + descriptorUUID);
        }

        /// <summary>
        /// A null or non-handle obj becomes "", which never equals the "Attribute ..." text, so the
        /// result is false.
        /// </summary>
        public override bool Equals(object obj)
        {
            return (this.ToString().Equals((obj as DescriptorHandle) + ""));
        }

        public override int GetHashCode()
        {
            return (this.ToString().GetHashCode());
        }
    }
}
