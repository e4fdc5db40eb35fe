/*
 * Fixes the ASN.1 universal tag bytes as integer constants for code that encodes or parses DER.
 */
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
        /// <summary>
        /// SEQUENCE and SET carry the constructed bit 0x20 over the universal numbers 0x10 and
        /// 0x11.
        /// </summary>
        public const int DER_SEQUENCE = 0x30;
        public const int DER_SET = 0x31;
    }
}
