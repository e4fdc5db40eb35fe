using BridaVia.PrivateKeys;
using BridaVia.Pkcs11.Wrapper;

namespace BridaVia.Pkcs11
{
    /// <summary>
    /// Class TokenException.
    /// Represents a token exception of the Pkcs11 interface
    /// </summary>
    public class TokenException : Pkcs11Exception
    {
        #region Constructors

        /// <summary>
        /// Create a new instance of the <see cref="TokenException"/> class.
        /// </summary>
        public TokenException() : base((uint)CKR.CKR_GENERAL_ERROR)
        {
        }

        /// <summary>
        /// Create a new instance of the <see cref="TokenException"/> class.
        /// </summary>
        /// <param name="errorCode">The error code.</param>
        public TokenException(CKR errorCode)
            : base((uint)errorCode, errorCode.ToString())
        {
        }

        #endregion

        #region Public Members

        /// <summary>
        /// Gets the error code.
        /// </summary>
        /// <value>The error code of this exception.</value>
        public CKR ErrorCode => (CKR)getErrorCode();

        #endregion
    }
}
