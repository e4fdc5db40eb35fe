namespace BridaVia.Algorithms
{
    /// <summary>
    /// Составные части байта тега ASN.1
    /// </summary>
    public static class Asn1
    {
        public const byte ASN1_CLASS_Universal = 0x00;
        public const byte ASN1_FLAG_STRUCTURED = 0x20;
        public const byte ASN1_TYPE_OctetString = 0x04;
        public const byte ASN1_TYPE_SEQUENCE = 0x10;
    }
}
