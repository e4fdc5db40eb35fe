namespace BridaVia.Algorithms
{
    /// <summary>
    /// Схемы шифрования ключа (encSchema для CmsEnveloped.addRecipient)
    /// </summary>
    public static class KeyEncryptionAlg
    {
        // ECDH на эфемерном ключе (P112), KDF на ГОСТ 34.311 и при шифрах ДСТУ 7624 (бит 0x100)
        public const int ECDHE256GOST3411 = 0x100;
    }
}
