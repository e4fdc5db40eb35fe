namespace BridaVia
{
    /// <summary>
    /// Универсальные теги ASN.1 (DER)
    /// </summary>
    public static class PkcsTag
    {
        public const int BERTAG_TYPE_BOOLEAN = 0x01;
        public const int DER_INTEGER = 0x02;
        public const int DER_BITSTRING = 0x03;
        public const int DER_OCTETSTRING = 0x04;
        public const int DER_NULL = 0x05;
        public const int DER_UTCTime = 0x17;
        public const int DER_GeneralizedTime = 0x18;
        public const int DER_SEQUENCE = 0x30;
        public const int DER_SET = 0x31;
    }

    public static class Guids
    {
        public const string OID_PKCS7_DATA = "1.2.840.113549.1.7.1";
        public const string OID_SMIME_SGC_ESSCERTID = "1.2.840.113549.1.9.16.2.12";
        public const string OID_SMIME_SGC_ESSCERTID_V2 = "1.2.840.113549.1.9.16.2.47";
        public const string OID_SHA1 = "1.3.14.3.2.26";
        public const string OID_SHA256 = "2.16.840.1.101.3.4.2.1";
    }
}
