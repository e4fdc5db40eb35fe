namespace EltaRio
{
    /// <summary>  Назначение ключа (флаги KeyStore.USAGE_*)  </summary>
    public static class Purpose
    {
        /// <summary>
        /// This is a usage flag value; a usage of 0 in GetCertificateList means every purpose.
        /// </summary>
        public const uint Encrypt = 2;
    }

    public static class AvMonitor
    {
        /// <summary>  Длины ключей ДСТУ 4145 (биты)  </summary>
        public enum AvKeyLength
        {
            AvLen512 = 191,
            AvLen1024 = 257,
            AvLen2048 = 431
        }
    }
}
