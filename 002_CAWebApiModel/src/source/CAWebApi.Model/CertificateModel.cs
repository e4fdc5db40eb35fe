/*
 * Plain data class holding one certificate's id, owner, subject name, template, serial, key
 * identifier, validity window, status and encoded bytes, with no logic or validation.
 */
using CAWebApi.Model.Enum;
using System;

namespace CAWebApi.Model
{
    public class CertificateModel
    {
        public int CertificateId { get; set; }
        public int UserId { get; set; }
        public string SubjectCommonName { get; set; }
        public string TemplateName { get; set; }
        public string SerialNumber { get; set; }
        public string PublicKeyIdentifier { get; set; }
        public DateTime NotBefore { get; set; }
        public DateTime NotAfter { get; set; }
        /// <summary>
        /// Until it is set, this holds Undefined, the enum's zero value.
        /// </summary>
        public CertificateStatus Status { get; set; }
        public byte[] EncodedCertificate { get; set; }
    }
}
