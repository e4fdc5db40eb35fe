using System;
using IxdeVio;

namespace BridaVia.Algorithms
{
    /// <summary>
    /// Алгоритм хеширования ДСТУ 7564, модифицированный в MAC.
    /// </summary>
    class MessageMacDstu7564 : MessageDigestAlg
    {
        /// <summary>
        /// Ссылка на соответствующий хеш-объект класса, реализующий основное
        /// внутреннее шифрование для данного алгоритма.
        /// </summary>
        private Dstu7564 h;

        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="digestLength">Длина хешируемого в байтах, 32, 48 или 64.</param>
        /// <param name="keyOctets">Ключ MAC.</param>
        public MessageMacDstu7564(int digestLength, byte[] keyOctets)
        {
            //стандартный алгоритм
            h = new Dstu7564(digestLength);
            //превращение в MAC
            h.initHMAC(keyOctets, 0);
        }

        /// <summary>
        /// Получение стандартного Object Identifier алгоритма в строковом представлении,
        /// который соответствует алгоритму преобразования.
        /// </summary>
        public override string getOid()
        {
            // MAC OIDs end in 4 to 6, while the plain digest variants in MessageDigestDstu7564 end
            // in 1 to 3. Other sizes give null.
            switch (h.getDigestSize())
            {
                case 32:
                    return "1.2.804.2.1.1.1.1.2.2.4";
                case 48:
                    return "1.2.804.2.1.1.1.1.2.2.5";
                case 64:
                    return "1.2.804.2.1.1.1.1.2.2.6";
                default:
                    return null;
            }
        }

        /// <summary>
        /// getParams - получить кодированные параметры(null если их нет)
        /// </summary>
        public override byte[] getParams()
        {
            return null;
        }

        /// <summary>
        /// Получение размера блока информации, который должен обрабатываться алгоритмом.
        /// </summary>
        public override int getBlockSize()
        {
            //ДСТУ 7564-ая имеет строку в 64 байта для 32-байтного случая и 128 для других
            if (h.getDigestSize() == 32)
            {
                return 64;
            }
            return 128;
        }

        /// <summary>
        /// Добавление к текущему набору обрабатываемых данных - дополнение к обрабатываемым.
        /// </summary>
        public override void update(byte[] data, int ofs, int len)
        {
            h.update(data, ofs, len);
        }

        /// <summary>
        /// Добавление к текущему набору обрабатываемых данных - дополнение к обрабатываемым.
        /// </summary>
        public override void update(byte[] data)
        {
            // A null array throws here on data.Length.
            h.update(data, 0, data.Length);
        }

        /// <summary>
        /// Получение результата (32, 48 или 64 байта).
        /// </summary>
        public override byte[] getDigest()
        {
            // finalHMAC, not finalDigest, so the key given to initHMAC in the constructor enters
            // the result.
            return h.finalHMAC();
        }
    }
}
