/*
 * Dotted OID strings for CMS data content, the two ESS signing-certificate attributes, and the
 * SHA-1 and SHA-256 digests.
 */
namespace BridaVia
{
    /// <summary>
    /// OID, используемые в CMS
    /// </summary>
    public static class Guids
    {
        public const string OID_PKCS7_DATA = "1.2.840.113549.1.7.1";
        public const string OID_SMIME_SGC_ESSCERTID = "1.2.840.113549.1.9.16.2.12";
        public const string OID_SMIME_SGC_ESSCERTID_V2 = "1.2.840.113549.1.9.16.2.47";
        public const string OID_SHA1 = "1.3.14.3.2.26";
        public const string OID_SHA256 = "2.16.840.1.101.3.4.2.1";
    }
}
