#undef DEBUG

using System;

namespace IxdeVio
{
    /// <summary>
    /// Класс реализует криптоалгоритм симметричного
    /// блочного преобразования для защиты конфиденциальной информации
    /// согласно ДСТУ 7624:2014 (http://dstu.com.ua/ucrustnd2014/dstu7624-14.rar)
    /// </summary>
    public partial class Dstu7624
    {
        #region Общие функции

        /// <summary>
        /// A key wrapping algorithm.
        /// Функция зашифровывания данных, длина которых является произвольным целым числом байтов.
        /// </summary>
        /// <param name="inbuf">Source data buffer</param>
        /// <param name="inofs">Offset</param>
        /// <param name="nn">Number of bytes to encrypt</param>
        /// <param name="padMode">Вид дополнения</param>
        /// <returns>Encrypted data buffer (adjacent from position 0)</returns>
        public byte[] EncryptKW(byte[] inbuf, int inofs, int nn, int padMode)
        {
            int
                r, nblocks, wnbytes;
            byte[]
                buf;
            bool
                toPad;          // Признак необходимости дополнения

            r = rows * 4;
            switch (padMode)
            {
                case 2:
                    // Mode 2 pads only empty input or input that is not a whole number of blocks.
                    toPad = nn == 0 || (nn & (2 * r - 1)) != 0;
                    break;
                case 0:
                    toPad = false;
                    break;
                default:
                    toPad = true;
                    break;
            }
            if (!toPad)
            {
                if (nn < 2 * r)
                    return null;    // Сообщение слишком короткое
                // nn is rounded up to whole blocks plus one zero block; nn 32, r 8 gives 48. The
                // mask needs 2 * r to be a power of two.
                wnbytes = (nn + 2 * r) & (-(2 * r));
            }
            else
            {
                // r is half a block. Rounds data, the r-byte length field and the 0x80 byte up to
                // whole blocks, then adds one zero block. Example: r 8, nn 5 gives 32.
                wnbytes = (nn + 5 * r) & (-(2 * r));
            }
            if (!emode)
                switchMode(true);
            nblocks = wnbytes / r;
            int rounds = (nblocks - 1) * 6;
            // Start half-block chosen so that i + rounds is a multiple of nblocks; the moving
            // window then ends at index 0 and the output needs no final rotation. Example: nblocks
            // 4, rounds 18, i = 2.
            int i = (nblocks - rounds % nblocks) % nblocks;
            buf = new byte[wnbytes];

            ///////////////////
            // Загрузка входных данных, размещенных в X[i]...X[nblocks-1]
            ///////////////////
            int j = i * r;
            int k = (nblocks - i) * r;
            if (nn < k)
                k = nn;
            Array.Copy(inbuf, inofs, buf, j, k);
            j += k;
            if (nn > k)
            {
                j = 0;
                Array.Copy(inbuf, inofs + k, buf, 0, nn - k);
                j += nn - k;
            }
            if (toPad)
            {
                // Дополнение данных нулями
                Array.Clear(buf, j, r);
                // Размещение длины информационной части выходных данных (в битах)
                Array.Copy(BitConverter.GetBytes((ulong)nn * 8), 0, buf, j, 8);
                // Размещение единичного бита после последнего бита данных
                buf[j + r] = 0x80;
                // Дополнение данных нулями
                nn = -(nn + 1 + r) & (2 * r - 1);
                j += r + 1;
                Array.Clear(buf, j, nn);
                j += nn;
            }
            // With i == 2 the data and padding end exactly at the buffer end, so the zero block
            // wraps to the start; any other i leaves j already there.
            if (i == 2)
                j = 0;
            Array.Clear(buf, j, r * 2);
            ///////////////////
            // Основной цикл
            j = i * r;
            int jj = i;
            for (int round = 1; round <= rounds; round++)
            {
                if (jj < nblocks - 1)
                {
                    encryptBlock(buf, j);
                    // The round number goes little-endian into the second half of the block;
                    // DecryptKW removes it with the same counter.
                    buf[j + r] ^= (byte)round;
                    buf[j + r + 1] ^= (byte)(round >> 8);
                    buf[j + r + 2] ^= (byte)(round >> 16);
                    buf[j + r + 3] ^= (byte)(round >> 24);
                    j += r;
                    jj++;
                }
                else
                {   // Обработка последнего блока
                    // The last half-block and the first are not adjacent, so they are joined in
                    // iv, which this overwrites.
                    Buffer.BlockCopy(buf, j, iv, 0, r);
                    Buffer.BlockCopy(buf, 0, iv, r, r);
                    encryptBlock(iv, 0);
                    iv[r] ^= (byte)round;
                    iv[r + 1] ^= (byte)(round >> 8);
                    iv[r + 2] ^= (byte)(round >> 16);
                    iv[r + 3] ^= (byte)(round >> 24);
                    Buffer.BlockCopy(iv, 0, buf, j, r);
                    Buffer.BlockCopy(iv, r, buf, 0, r);
                    j = 0;
                    jj = 0;
                }
            }

            return buf;
        }

        /// <summary>
        /// Функция расшифрования данных, длина которых является произвольным целым числом байтов.
        /// </summary>
        /// <param name="inbuf">Source data buffer</param>
        /// <param name="inofs">Offset</param>
        /// <param name="nn">Number of bytes to decrypt</param>
        /// <param name="padMode">Вид дополнения</param>
        /// <returns>Number of decrypted bytes</returns>
        public int DecryptKW(byte[] inbuf, int inofs, int nn, int padMode)
        {
            int
                r = rows * 4;
            // At least one data block and the zero block are required.
            if (nn < 4 * r)
                return 0;
            if (emode)
                switchMode(false);
            int rounds = (nn / r - 1) * 6;
            #region // Основной цикл
            // Each round rotates the whole buffer right by one half-block in place, removes the
            // counter and decrypts the first block, reversing EncryptKW.
            for (int round = rounds; round > 0; round--)
            {
                /////////
                // Обработка первого блока
                Array.Copy(inbuf, inofs + nn - r, iv, 0, r);
                Array.Copy(inbuf, inofs, inbuf, inofs + r, nn - r);
                Array.Copy(iv, 0, inbuf, inofs, r);
                /////////
                inbuf[inofs + r] ^= (byte)round;
                inbuf[inofs + r + 1] ^= (byte)(round >> 8);
                inbuf[inofs + r + 2] ^= (byte)(round >> 16);
                inbuf[inofs + r + 3] ^= (byte)(round >> 24);
                decryptBlock(inbuf, inofs);
            }
            #endregion
            // Контроль дополнения
            nn -= 2 * r;
            // The zero block appended by EncryptKW must decrypt to zeros, otherwise -1.
            for (int i = 0; i < 2 * r; i++)
                if (inbuf[inofs + nn + i] != 0)
                    return -1;
            int retval = nn;
            if (padMode == 0)
                return retval; /* No padding check */
            int nzeros;
            for (nzeros = 0; nzeros < 2 * r; nzeros++)
            {
                if (inbuf[inofs + nn - nzeros - 1] != 0)
                    break;
            }
            // The tail is the r-byte length field, the 0x80 byte and nzeros zeros.
            int ntail = r + 1 + nzeros;
            if (ntail > nn || nzeros >= 2 * r)
            {
                // In mode 2 input without valid padding is taken as unpadded and returned whole.
                if (padMode != 2)
                    return -1;
                else
                    return retval;
            }
            // Cleared first so bytes after the 8-byte length match the zeros EncryptKW wrote.
            Array.Clear(iv, 0, 2 * r);
            Array.Copy(BitConverter.GetBytes((ulong)(nn - ntail) * 8), 0, iv, 0, 8);
            for (int i = 0; i < r; i++)
            {
                if (inbuf[inofs + nn - ntail + i] != iv[i])
                {
                    if (padMode != 2)
                        return -1;
                    else
                        return retval;
                }
            }
            retval = nn - ntail;
            return retval;
        }
        #endregion
        #region Генератор псевдорандомных последовательностей
        /// <summary>
        /// Инициализация генератора псевдорандомных последовательностей
        /// </summary>
        /// <param name="D">Заполняющая часть</param>
        /// <param name="S">Секретные seed</param>
        public void InitPRNG(byte[] D, byte[] S)
        {
            if (!emode)
                switchMode(true);
            int bufLen = rows * 8;
            // D and S longer than one block are truncated; shorter ones are zero-filled by the
            // clears below.
            int dLen = D.Length, sLen = S.Length;
            // в состоянии gamma размещается заполняющая часть D
            if (dLen > bufLen)
                dLen = bufLen;
            // секретные seed размещаются в состоянии IV
            if (sLen > bufLen)
                sLen = bufLen;
            // iv and gamma hold the generator state; EncryptKW and DecryptKW also use iv as
            // scratch, so calling them changes the sequence.
            Array.Clear(iv, 0, iv.Length);
            Array.Clear(gamma, 0, gamma.Length);
            Array.Copy(D, 0, gamma, 0, dLen);
            Array.Copy(S, 0, iv, 0, sLen);
            encryptBlock(gamma, 0);
            // Состояние генератора - совокупность массивов IV, gamma и значения D
        }

        /// <summary>
        /// Генерация псевдорандомной последовательности
        /// </summary>
        /// <param name="outbuf">Выходной буфер</param>
        /// <param name="pos">Смещение в выходном буфере size_t</param>
        /// <param name="nn">Количество генерируемых байтов</param>
        /// <param name="bitsPerBlock">0(256)/7/6/5/4(16)/3/2/1(2)/0(256)</param>
        public void GeneratePRNG(byte[] outbuf, int pos, int nn, int bitsPerBlock)
        {
            if (!emode)
                switchMode(true);

            // Values outside 1..8 take a whole byte per step.
            if (bitsPerBlock > 8 || bitsPerBlock <= 0)
                bitsPerBlock = 8;
            int mask = (1 << bitsPerBlock) - 1;
            while (nn-- != 0)
            {
                int rand = 0;
                int shift = 0;
                do
                {
                    xorBlock(iv, 0, gamma); // IV = IV XOR gamma;
                    encryptBlock(iv, 0);	// IV = E(K, IV);
                    // Takes bitsPerBlock low bits per step. Example: 3 bits gives shifts 0, 3, 6;
                    // the last step's top bit falls outside the byte.
                    rand |= (iv[0] & mask) << shift;
                    xorBlock(iv, 0, gamma); 	// IV = IV XOR gamma;
                    encryptBlock(iv, 0);	// IV = E(K, IV);
                    shift += bitsPerBlock;
                } while (shift < 8);
                outbuf[pos++] = (byte)rand;
            }
            // Состояние генератора - совокупность массивов IV, gamma и значения D
        }
        #endregion
    } // class Dstu7624
} // namespace IxdeVio
