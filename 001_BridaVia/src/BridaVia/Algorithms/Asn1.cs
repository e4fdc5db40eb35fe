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

    /// <summary>
    /// Схемы шифрования ключа (encSchema для CmsEnveloped.addRecipient)
    /// </summary>
    public static class KeyEncryptionAlg
    {
        // ECDH на эфемерном ключе, KDF на ГОСТ 34.311 и для шифров ДСТУ 7624
        public const int ECDHE256GOST3411 = 0x100;
    }
}
