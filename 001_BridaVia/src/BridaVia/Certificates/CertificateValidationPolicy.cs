/*
 * Default certificate validation policy built from virtual hooks that a subclass overrides. The
 * filters accept every certificate, CRL and OCSP response by returning 0, CRL checking may be
 * bypassed at any depth, and timestamp time extension and unhashed OCSP are refused. OID lists
 * come back as single strings separated by a comma and a space, the same shape
 * Ddec.DerIsOidInCsvList splits on.
 */
namespace BridaVia.Certificates {
    /// <summary>
    /// Интерфейс, позволяющий в ходе построения квалификаиций 
    /// выявлять и обрабатывать ошибки и предупреждения
    /// </summary>
    public class CertificateValidationPolicy {
        public CertificateValidationPolicy() {
        }

        public virtual int filterCert (Certificate cert, int depth) {
            return 0;
        }

        public virtual int filterCrl (CertRevocationList crl, int depth) {
            return 0;
        }

        public virtual int filterOcsp (OcspResponse ocsp, int depth) {
            return 0;
        }

        public virtual bool allowBypassCrl (Certificate cert, int depth) {
            return true;
        }

        public virtual bool allowTsTimeExtension () {
            return false;
        }

        public virtual bool allowUnhashedOcsp () {
            return false;
        }

        public virtual string getSupportedExtension () {
            return "2.5.29.15, 2.5.29.19, 2.5.29.32, 2.5.29.37, 1.3.6.1.5.5.7.1.3";
        }

        public virtual string getAcceptablePolicy ()
        {
            return "0.4.0.1862.1.1, 0.4.0.1862.1.2, 0.4.0.1862.1.4, 0.4.0.1862.1.5, 0.4.0.1862.1.6, 1.3.6.1.5.5.7.11.1, 1.3.6.1.5.5.7.11.2";
        }

        public virtual string getObligePolicy() {
            return null;
        }

        /// <summary>
        /// Picks the OCSP hash from the certificate's signature OID by prefix. ECDSA-with-SHA2 OIDs
        /// (1.2.840.10045.4.3.x) map to SHA-256 (2.16.840.1.101.3.4.2.1). So does any OID starting
        /// 1.2.840.113549.1.1.1, and because this is a prefix test it also matches .10 through .14.
        /// Others, such as 1.2.840.113549.1.1.5, fall back to SHA-1 (1.3.14.3.2.26).
        /// </summary>
        public virtual string getOcspDigsetOid(Certificate cert) {
            string sgn = cert.getSignatureAlgOid();
            if(sgn.StartsWith("1.2.840.10045.4.3.")) return "2.16.840.1.101.3.4.2.1";
            if(sgn.StartsWith("1.2.840.113549.1.1.1")) return "2.16.840.1.101.3.4.2.1";
            return "1.3.14.3.2.26";
        }

        public virtual int getOcspTimeTolerance () {
            return 4200;
        }

        public virtual string getDisplayName(int langCode)
        {
            return "General policy";
        }
    }
}
