using System;

namespace BridaVia
{
    /// <summary>
    /// TimeStampResponse-разбор ответа на RFC3161-запрос.
    /// </summary>
    public class TimeStampResponse
    {
        #region Private Members

        /// <summary>
        /// Код операции (PKIStatus). При разборе удачного ответа получаем 0
        /// </summary>
        private int status;

        /// <summary>
        /// Биты PKIFailureInfo неудачного ответа
        /// </summary>
        private uint failureInfo;

        /// <summary>
        /// Пояснение неудачного ответа - строка на UTF-8, обычно null
        /// </summary>
        private string statusString;

        /// <summary>
        /// Результирующий CMS-блок - TimeStampToken
        /// </summary>
        private byte[] cms;

        /// <summary>
        /// Результирующий DER-блок TstInfo, part of CMS.
        /// </summary>
        private byte[] pTstInfo;

        /// <summary>
        /// Образец алгоритма для compare-начала
        /// </summary>
        private BridaVia.Algorithms.MessageDigestAlg digestAlg;

        #endregion

        /// <summary>
        /// Разворот порядка битов в байте для failureInfo(бит0=MSB).
        /// </summary>
        private static uint bitrevers(byte b)
        {
            // Reverses the bits of one byte in three swaps: adjacent bits, then pairs, then
            // nibbles. E.g. 0x05 (00000101) becomes 0xA0, and 0x80 becomes 0x01.
            b = (byte)(((b & 0x55) << 1) | (((b & 0xFF) >> 1) & 0x55));
            b = (byte)(((b & 0x33) << 2) | (((b & 0xFF) >> 2) & 0x33));
            b = (byte)(((b & 0x0F) << 4) | (((b & 0xFF) >> 4) & 0x0F));
            return b;
        }

        /// <summary>
        /// Разбор ответа
        /// </summary>
        public TimeStampResponse(byte[] derData)
        {
            status = 0;
            failureInfo = 0;
            pTstInfo = null;
            digestAlg = null;
            // Input must be one complete DER element with no trailing bytes.
            if (derData.Length <= 2 ||
                Ddec.DerGetTotalSize(derData) != derData.Length)
            {
                throw new DsDataCorruptedException();
            }

            int ret = Ddec.DerGetElementInt(derData, "SSI", out status); //0-PKISTATUSINFO.status
            Pointer p;
            int len;
            if (ret != 0)
            { //статуса нет - считаем, что передан сам TimeStampToken
                // In this layout statusString and failureInfo are never read.
                ret = Ddec.DerGetElementPtr(derData, "s", out p, out len);
                if (ret != 0) { throw new DsDataCorruptedException(); }
            }
            else
            {
                Ddec.DerGetElementStr(derData, "SSiSC", out statusString); //1-PKISTATUSINFO.statusString
                ret = Ddec.DerGetElementPtr(derData, "SSiosG", out p, out len); //2-PKISTATUSINFO.failInfo
                //бит0=MSB
                if (ret == 0)
                {
                    // failInfo bytes are reversed and placed 8 bits apart, so standard bit n
                    // becomes bit n of failureInfo: first byte 0x80 gives 1, and second byte 0x40
                    // gives 0x200 (bit 9).
                    byte rrr = 0;
                    for (; len > 0; len--)
                    {
                        failureInfo |= bitrevers(p.Current) << rrr;
                        p.Next();
                        rrr += 8;
                    }
                }
                // The token is read only when present. A failure response without it still
                // constructs, but leaves pTstInfo null, so the getters throw
                // DsInvalidOperationException.
                ret = Ddec.DerGetElementPtr(derData, "Sss", out p, out len); //3-TimeStampToken
            }
            if (ret == 0)
            {
                cms = p.Copy(len); //1.2.840.113549.1.7.2
                string sss;
                // The content type must be id-ct-TSTInfo; any other signed content is rejected.
                ret = Ddec.DerGetElementOid(cms, "SdE0SiuSD", out sss);
                if (ret != 0 || sss != "1.2.840.113549.1.9.16.1.4")
                {
                    throw new DsDataCorruptedException();
                }
                ret = Ddec.DerGetElementBuf(cms, "SdE0SiuSdE0Q", out pTstInfo);
                // The extracted TSTInfo must be exactly one complete DER element.
                if (ret != 0 || pTstInfo.Length != Ddec.DerGetTotalSize(pTstInfo))
                {
                    throw new DsDataCorruptedException();
                }
            }
        }

        /// <summary>
        /// Статус операции, 0 - успех.
        /// </summary>
        public int getStatus()
        {
            return status;
        }

        /// <summary>
        /// Биты PKIFailureInfo неудачного ответа (бит0 стандарта - младший бит).
        /// </summary>
        public uint getFailureInfo()
        {
            return failureInfo;
        }

        /// <summary>
        /// Статус строка операции, в UTF8, это скорее лишь informal-комментарии ошибки.
        /// </summary>
        public string getStatusString()
        {
            return statusString;
        }

        /// <summary>
        /// Выдать CMS с готовой меткой времени, по сути - ответ для клиента.
        /// </summary>
        public byte[] getCms()
        {
            // pTstInfo, not cms, marks a usable token; it is set only after the content type check
            // passed.
            if (pTstInfo == null)
            {
                throw new DsInvalidOperationException();
            }
            return cms;
        }

        /// <summary>
        /// Извлечь используемую политику.
        /// </summary>
        public string getPolicy()
        {
            if (pTstInfo == null)
            {
                throw new DsInvalidOperationException();
            }
            string oid;
            int i = Ddec.DerGetElementOid(pTstInfo, "SiD", out oid);
            if (i != 0)
            {
                throw new DsDataCorruptedException();
            }
            return oid;
        }

        /// <summary>
        /// Извлечь серийный номер метки времени (не сертификата!)
        /// </summary>
        public byte[] getSerial()
        {
            if (pTstInfo == null)
            {
                throw new DsInvalidOperationException();
            }
            byte[] serial;
            int i = Ddec.DerGetElementBuf(pTstInfo, "SidsI", out serial); //serialNumber
            if (i != 0)
            {
                throw new DsDataCorruptedException();
            }
            return serial;
        }

        /// <summary>
        /// Извлечь время метки.
        /// </summary>
        public DateTime getGenerationTime()
        {
            if (pTstInfo == null)
            {
                throw new DsInvalidOperationException();
            }
            DateTime puc;
            int ret = Ddec.DerGetElementTime(pTstInfo, "SidsiT", out puc); //genTime
            if (ret != 0)
            {
                throw new DsDataCorruptedException();
            }
            return puc;
        }

        /// <summary>
        /// Сравнить соответствие с запросом - алгоритм хеширования, значение хеша, nonce.
        /// Policy не проверяю.
        /// </summary>
        public bool compareWithRequest(byte[] derReq)
        {
            // Mismatches and unreadable fields return false rather than throw.
            if (pTstInfo == null) return false;
            Pointer p1, p2;
            int len, l;
            int ret;
            //сравниваем алгоритм хеширования
            ret = Ddec.DerGetElementPtr(derReq, "SiSSD", out p1, out len);
            if (ret != 0) return false;
            ret = Ddec.DerGetElementPtr(pTstInfo, "SidSSD", out p2, out l);
            if (ret != 0 || len != l) return false;
            // Raw encoded bytes are compared, so the same algorithm encoded with NULL parameters
            // on one side and none on the other counts as a mismatch.
            if (!p1.CompareTo(p2.Copy(len))) return false;

            //сравниваем значение хеша
            ret = Ddec.DerGetElementPtr(derReq, "SiSsQ", out p1, out len);
            if (ret != 0) return false;
            ret = Ddec.DerGetElementPtr(pTstInfo, "SidSsQ", out p2, out l);
            if (ret != 0 || len != l) return false;
            if (!p1.CompareTo(p2.Copy(len))) return false;

            //сравниваем nonce, если он был в запросе
            ret = Ddec.DerGetElementPtr(derReq, "SisodI", out p1, out len);
            // A nonce is compared only when the request carried one; a nonce present only in the
            // response is ignored.
            if (ret == 0)
            {
                ret = Ddec.DerGetElementPtr(pTstInfo, "SidsitosobI", out p2, out l);
                if (ret != 0 || len != l) return false;
                if (!p1.CompareTo(p2.Copy(len))) return false;
            }
            return true;
        }

        /// <summary>
        /// Сравнить соответствие с запросом - алгоритм хеширования, значение хеша.
        /// </summary>
        public bool compareWithDigest(string hashOid, byte[] hashValue)
        {
            if (pTstInfo == null) return false;

            Pointer p2;
            int len;
            int ret;
            //сравниваем OID хэш-алгоритма
            if (hashOid != null && hashOid != string.Empty)
            {
                string sss;
                ret = Ddec.DerGetElementOid(pTstInfo, "SidSSD", out sss);
                if (ret != 0 || hashOid != sss)
                {
                    return false;
                }
            }
            //сравниваем хэш-значения
            ret = Ddec.DerGetElementPtr(pTstInfo, "SidSsQ", out p2, out len);
            // Lengths must match before the bytes are compared.
            if (ret != 0 || hashValue.Length != len)
            {
                return false;
            }
            if (!p2.CompareTo(hashValue))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Создать образец алгоритм для дальнейшего связанного compare, если не дать hashOid,
        /// то получаем из TST.
        /// </summary>
        public void compareWithDocBegin(string forceHashOid, BridaVia.Algorithms.CryptoAlgorithmFactory algs)
        {
            if (forceHashOid == null || forceHashOid == string.Empty)
            {
                string oid;
                if (Ddec.DerGetElementOid(pTstInfo, "SidSSD", out oid) != 0)
                {
                    throw new DsDataCorruptedException();
                }
                forceHashOid = oid;
            }
            // Parameters are passed as null, so the algorithm is built from the OID alone.
            digestAlg = algs.getDigestAlg(forceHashOid,null,null);
            if (digestAlg == null)
            {
                throw new DsAlgorithmException();
            }
        }

        /// <summary>
        /// Хеширование "своих" данных для дальнейшего сравнения
        /// </summary>
        public void compareWithDocUpdate(byte[] data)
        {
            if (digestAlg == null)
            {
                throw new DsInvalidOperationException();
            }
            // compareWithDocBegin must run first; otherwise this throws.
            digestAlg.update(data);
        }

        /// <summary>
        /// Сравнить запрошенное с хешем "своих" данных
        /// </summary>
        public bool compareWithDocFinal()
        {
            if (digestAlg == null)
            {
                throw new DsInvalidOperationException();
            }
            byte[] digest = digestAlg.getDigest();
            // The algorithm was fixed in compareWithDocBegin, so only the hash value is compared
            // here.
            return compareWithDigest(null,digest);
        }
    }
}
