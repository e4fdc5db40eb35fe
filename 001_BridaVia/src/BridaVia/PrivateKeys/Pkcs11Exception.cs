namespace BridaVia.PrivateKeys
{
    /// <summary>
    /// An exception which indicates that an error related to the base pkcs#11 library occured.
    /// </summary>
    public class Pkcs11Exception: DsException
    {
        /// <summary>
        /// Creates a new instance of the <see cref="Pkcs11Exception"/> class.
        /// </summary>
        /// <param name="errorCode">The error code of this exception.</param>
        /// <param name="message">The error message of this exception.</param>
        public Pkcs11Exception(uint errorCode, string message)
            : base(errorCode, message)
        {
        }

        /// <summary>
        /// Creates a new instance of the <see cref="Pkcs11Exception"/> class.
        /// </summary>
        /// <param name="errorCode">The error code of this exception.</param>
        public Pkcs11Exception(uint errorCode)
            : base(errorCode)
        {
        }
    }
}
