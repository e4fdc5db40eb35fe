using System;
using IxdeVio;

namespace BridaVia.Algorithms
{
    /// <summary>
    /// Алгоритм хеширования ГОСТ Р34.11-94 с опциональными sBOX-параметрами.
    /// </summary>
    class MessageDigestGost34311 : MessageDigestAlg
    {
        #region private

        /// <summary>
        /// Ссылка на соответствующий хеш-объект класса, реализующий основное
        /// внутреннее шифрование для данного алгоритма.
        /// </summary>
        private Gost34311 h;

        /// <summary>
        /// Параметры sBOX, извлечённые при инициализации, для getParams. Параметры
        /// могут отличаться от исходных - например они начинают как
        /// 04-81-80-value, а кончают как 04-40-value, это нормально.
        /// </summary>
        private byte[] pParams;

        #endregion

        /// <summary>
        /// Создание алгоритма по параметрам sBOX.
        /// Если sBox такой же, как sBoxDefault, то параметры не отображаются.
        /// </summary>
        /// <param name="param">null или 05-.. - стандартный SBOX,
        /// 04-40-.. - SBOX из 64 байт,
        /// 04-81-80-.. - SBOX из 128 полубайтов
        /// </param>
        public MessageDigestGost34311(byte[] param)
        {
            pParams = null;

            // The S-box is always 64 bytes, whichever input form is given, and each accepted
            // branch below fills all of it.
            byte[] s = new byte[64];
            //default-значащий параметр
            if (param == null || param[0] == 5)
            {
                // param is tested for null before param[0] is read. First byte 5 is the DER NULL
                // tag and 4 the OCTET STRING tag. An empty non-null array throws
                // IndexOutOfRangeException here.
                Array.Copy(gostDefaultSBox, s, 64);
            }
            //явно заданный SBOX
            else if (param[0] == 4)
            {
                switch (param[1])
                {
                    //04-40-xx
                    case 64:
                        // Short form: length byte 0x40 = 64, and the S-box bytes start at offset
                        // 2. An array shorter than 66 bytes throws.
                        Array.Copy(param, 2, s, 0, 64);
                        break;
                    //04-81-80-xx
                    case 129: 
                        for (int i = 0; i < 64; i++)
                        {
                            // Long form 81-80 holds 128 bytes of one nibble each, from offset 3,
                            // high nibble first; e.g. 0x0A, 0x03 give 0xA3. The length byte at
                            // offset 2 is not read.
                            s[i] = (byte)(param[3 + i * 2] * 16 + param[3 + i * 2 + 1]);
                        }
                        break;
                    default:
                        throw new ArgumentException();
                }
                //определяем, значимый ли параметр, чтобы отображать это, или можно не отображать.
                //т.е. если наше значение заполнения равно стандартному, то не будем отображать.
                if (!ArraysEquals(s, gostDefaultSBox))
                {
                    pParams = new byte[66];
                    pParams[0] = 4;
                    pParams[1] = 64;
                    Array.Copy(s, 0, pParams, 2, 64);
                }
            }
            else
            {
                // Any other leading tag is rejected.
                throw new ArgumentException();
            }
            //создаём объект ГОСТ хеширования со всеми необходимыми параметрами
            h = new Gost34311(s, null, true);
        }

        /// <summary>
        /// Побайтное сравнение двух массивов.
        /// </summary>
        private static bool ArraysEquals(byte[] a1, byte[] a2)
        {
            if (a1.Length != a2.Length) return false;
            for (int i = 0; i < a1.Length; i++)
            {
                if (a1[i] != a2[i]) return false;
            }
            return true;
        }

        /// <summary>
        /// Получение стандартного Object Identifier алгоритма в строковом представлении,
        /// который соответствует алгоритму преобразования.
        /// </summary>
        public override string getOid()
        {
            return "1.2.804.2.1.1.1.1.2.1";
        }

        /// <summary>
        /// getParams - получить кодированные параметры(null если их нет) - OctetString(64)
        /// </summary>
        public override byte[] getParams()
        {
            return pParams;
        }

        /// <summary>
        /// Получение размера блока информации, который должен обрабатываться алгоритмом.
        /// </summary>
        public override int getBlockSize()
        {
            // MessageHmacGeneral pads or hashes its key to this 32-byte length.
            return 32;
        }

        /// <summary>
        /// Добавление к текущему набору обрабатываемых данных - дополнение к обрабатываемым.
        /// </summary>
        public override void update(byte[] data, int ofs, int len)
        {
            h.Hash(data, ofs, len);
        }

        /// <summary>
        /// Добавление к текущему набору обрабатываемых данных - дополнение к обрабатываемым.
        /// </summary>
        public override void update(byte[] data)
        {
            h.Hash(data, 0, data.Length);
        }

        /// <summary>
        /// Получение результата(32-байтное значение).
        /// </summary>
        public override byte[] getDigest()
        {
            return h.HashEnd();
        }

        //стандартный SBOX
        internal static byte[] gostDefaultSBox = {169, 214, 235, 69, 241, 60, 112, 130, 128, 196, 150, 123, 35, 31, 94, 173, 246, 88, 235, 164, 192, 55, 41, 29, 56, 217, 107, 240, 37, 202, 78, 23, 248, 233, 114, 13, 198, 21, 180, 58, 40, 151, 95, 11, 193, 222, 163, 100, 56, 181, 100, 234, 44, 23, 159, 208, 18, 62, 109, 184, 250, 197, 121, 4};

    }
}
