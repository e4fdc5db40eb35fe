using System.Security.Cryptography.X509Certificates;

using BridaVia.Certificates;
using BridaVia.Transport;

namespace BridaVia.KeyStores
{
    #region SlotInfo
    /// <summary> Description of a slot information.</summary>
    public class SlotInfo
    {
        /// <summary> Information returned from getSlotInfo operation.
        /// The labels are the ones defined in PKCS#11.
        /// </summary>
        public string description;
        public string label;
        public string serial;
        /// <summary>
        /// These are raw PKCS#11 bit flags. They are kept unsigned so the high bit reads as set,
        /// not as a negative number.
        /// </summary>
        public uint flags;
        public int minPasswordLength;
        public int maxPasswordLength;
        public bool hardware;
        public bool pinpad;
    }
    #endregion
}
