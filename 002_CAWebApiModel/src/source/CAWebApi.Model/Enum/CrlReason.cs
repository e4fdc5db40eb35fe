using System;

namespace CAWebApi.Model.Enum
{
    /// <summary>
    /// Reason code for CRL entry extension defined in RFC5280.
    /// </summary>
    public enum CrlReason
    {
        /// <summary>
        /// unspecified (0),
        /// </summary>
        Unspecified = 0,
        /// <summary>
        /// keyCompromise(1),
        /// </summary>
        KeyCompromise = 1,
        /// <summary>
        /// cACompromise(2), 
        /// </summary>
        CACompromise = 2,
        /// <summary>
        /// affiliationChanged(3),
        /// </summary>
        AffiliationChanged = 3,
        /// <summary>
        /// superseded(4),
        /// </summary>
        Superseded = 4,
        /// <summary>
        /// cessationOfOperation(5),
        /// </summary>
        CessationOfOperation = 5,
        /// <summary>
        /// certificateHold(6),
        /// </summary>
        CertificateHold = 6,
        /// <summary>
        /// removeFromCRL(7),
        /// </summary>
        RemoveFromCRL = 7,
        /// <summary>
        /// privilegeWithdrawn(8)
        /// </summary>
        PrivilegeWithdrawn = 8
    }
}
