/*
 * Carries the id of one certificate, the status change to apply to it, and a CRL reason code.
 */
using CAWebApi.Model.Enum;

namespace CAWebApi.Model
{
    public class ChangeCertificateStatusModel
    {
        public int CertificateId { get; set; }
        public ChangeCertStatus ChangeType { get; set; }
        public CrlReason Reason { get; set; }
    }
}
