/*
 * Wraps a UUID string normalised by BLE.MakeShortFormUUID, so equality and hashing ignore case and
 * notation.
 */
using System;

namespace zalnotec.BLE
{
    /*
     * The unique identifier of a service.
     */
    public class Uuid
    {
        private string uuid;

        public Uuid(string uuid)
        {
            // "0000180F-0000-1000-8000-00805F9B34FB" and "180F" both become "180f".
            this.uuid = BLE.MakeShortFormUUID(uuid);
        }

        public override string ToString()
        {
            return (uuid);
        }

        public override bool Equals(object obj)
        {
            return (this.ToString().Equals((obj as Uuid)+""));
        }

        public override int GetHashCode()
        {
            return (this.ToString().GetHashCode());
        }
    }
}
