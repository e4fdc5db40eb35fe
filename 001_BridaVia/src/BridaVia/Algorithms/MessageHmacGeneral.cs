using System;

namespace BridaVia.Algorithms
{
    /// <summary>
    /// HMAC по RFC2104 поверх произвольного алгоритма хеширования.
    /// </summary>
    class MessageHmacGeneral : MessageDigestAlg
    {
        /// <summary>
        /// Ссылка на шаблонный объект хеширования.
        /// </summary>
        private MessageDigestAlg digestAlg;

        /// <summary>
        /// Ключ обёртки, не длиннее блока.
        /// </summary>
        private byte[] key;

        /// <summary>
        /// Переменная показывающая, перешли ли мы к хешированию данных.
        /// </summary>
        private bool initialized;

        /// <summary>
        /// Конструктор - заготовка ключей на случай перечитывания.
        /// </summary>
        public MessageHmacGeneral(MessageDigestAlg digestAlg,byte[] keyOctets)
        {
            this.digestAlg = digestAlg;
            initialized = false;
            // Keys longer than one block are first hashed with the same digestAlg, as RFC 2104
            // requires; a key exactly one block long is kept as is. startHmac relies on the stored
            // key never exceeding a block. The key is a copy, so later changes to keyOctets do not
            // reach it.
            if (keyOctets.Length > digestAlg.getBlockSize())
            {
                digestAlg.update(keyOctets);
                key = digestAlg.getDigest();
            }
            else
            {
                key = (byte[])keyOctets.Clone();
            }
        }

        /// <summary>
        /// Очистка ключа.
        /// </summary>
        ~MessageHmacGeneral()
        {
            if (key != null) { Array.Clear(key, 0, key.Length); }
        }

        /// <summary>Сейчас начнём получать данные xb=0x36 - initial, xb-0x5C #2</summary>
        private void startHmac(byte xb)
        {
            int len = digestAlg.getBlockSize();
            // A key shorter than the block is zero-padded before the XOR; e.g. block 32, key 20
            // bytes: pad bytes 20..31 equal xb itself.
            byte[] k = new byte[len]; //zero-fill
            Array.Copy(key, k, key.Length); //fill K'c[...]
            for (int i = 0; i < len; i++)
            {
                k[i] ^= xb; //XOR K'
            }
            digestAlg.update(k);
        }

        /// <summary>getOid-копия базового алгоритма</summary>
        public override string getOid(){return digestAlg.getOid();}
        /// <summary>getParams-копия базового алгоритма</summary>
        public override byte[] getParams(){return digestAlg.getParams();}
        /// <summary>getBlockSize-копия</summary>
        public override int getBlockSize(){return digestAlg.getBlockSize();}
        /// <summary>update data</summary>
        public override void update(byte[] data)
        {
            if (!initialized)
            {
                startHmac(0x36);
                initialized = true;
            }
            digestAlg.update(data);
        }
        /// <summary>update data, ofs, len</summary>
        public override void update(byte[] data, int ofs, int len)
        {
            if (!initialized)
            {
                startHmac(0x36);
                initialized = true;
            }
            digestAlg.update(data, ofs, len);
        }
        /// <summary>
        /// Получение результата HMAC.
        /// </summary>
        public override byte[] getDigest()
        {
            if (!initialized)
            {
                // With no data the inner pass still starts, giving the MAC of an empty message.
                // initialized is cleared so the next update begins a new inner pass with the same
                // key.
                startHmac(0x36);
            }
            initialized = false;
            byte[] digest = digestAlg.getDigest();
            // Outer pass: hash of (key XOR 0x5C) followed by the inner digest.
            startHmac(0x5C);
            digestAlg.update(digest);
            return digestAlg.getDigest();
        }
    }
}
