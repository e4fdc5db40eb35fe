using BridaVia.Algorithms;
using BridaVia.Transport;

namespace BridaVia
{
    /// <summary>
    /// SignaturePolicy-разбор/сборка атрибута SignaturePolicyIdentifier(ETSI TS 101 733).
    /// </summary>
    public class SignaturePolicy
    {
        #region Private Members

        /// <summary>
        /// OID политики подписи
        /// </summary>
        private string policyId;

        /// <summary>
        /// SPURI, если не null, то SigPolicyQualifierInfo-id-spq-ets-uri-1.2.840.113549.1.9.16.5.1
        /// </summary>
        private string uri;

        /// <summary>
        /// SPUserNotice-explicitText, если не null, то SigPolicyQualifierInfo-id-spq-ets-unotice-1.2.840.113549.1.9.16.5.2
        /// </summary>
        private string explicitText;

        /// <summary>
        /// SPUserNotice-noticeRef-organization, если не null,
        /// то SigPolicyQualifierInfo-id-spq-ets-unotice-1.2.840.113549.1.9.16.5.2
        /// </summary>
        private string organization;

        /// <summary>
        /// хеш документа политики
        /// </summary>
        private byte[] hash;

        /// <summary>
        /// хэш-алгоритм для hash или null
        /// </summary>
        private string hashOid;

        /// <summary>
        /// параметры хэш-алгоритма или null
        /// </summary>
        private byte[] hashParams;

        #endregion

        /// <summary>
        /// Политика с OID и URI; хеш-алгоритм по умолчанию ГОСТ 34.311.
        /// </summary>
        public SignaturePolicy(string sigPolicyId, string textUri)
        {
            policyId = sigPolicyId;
            uri = textUri;
            // Only the hash algorithm is preset; hash itself stays null until calcPolicyHash fills
            // it.
            hashOid = "1.2.804.2.1.1.1.1.2.1";
        }

        /// <summary>
        /// Политика с дополнительными текстовыми атрибутами (SPUserNotice).
        /// </summary>
        public SignaturePolicy(string sigPolicyId, string textUri, string utfOrganization, string utfExplicitText)
        {
            policyId = sigPolicyId;
            uri = textUri;
            organization = utfOrganization;
            explicitText = utfExplicitText;
            hashOid = "1.2.804.2.1.1.1.1.2.1";
        }

        /// <summary>
        /// разбор политики из DER-данных SignaturePolicyId
        /// </summary>
        /// <param name="derData">входящие DER-данные</param>
        public SignaturePolicy(byte[] derData)
        {
            // Input must be one complete DER element: more than 2 bytes, with its encoded total
            // length equal to the array length. Trailing or missing bytes are rejected.
            if (derData.Length <= 2 ||
                Ddec.DerGetTotalSize(derData) != derData.Length)
            {
                throw new DsDataCorruptedException();
            }
            
            string oidPolicy;
            int ret = Ddec.DerGetElementOid(derData, "SD", out oidPolicy);
            if (ret != 0)
            {
                throw new DsDataCorruptedException();
            }
            policyId = oidPolicy;
            ret = Ddec.DerGetElementOid(derData, "SdSSD", out oidPolicy);
            if (ret != 0)
            {
                throw new DsDataCorruptedException();
            }
            hashOid = oidPolicy;
            ret = Ddec.DerGetElementBuf(derData, "SdSSdx", out hashParams);
            //ret!=0-может быть null
            ret = Ddec.DerGetElementBuf(derData, "SdSsQ", out hash);
            //ret!=0-пока что обрабатываем как есть, так как возможен случай хеша неизвестного типа

            //перебираем дополнительные атрибуты
            Ddec.DerSearchRec p;
            // Qualifiers are optional. Entries without a readable OID or with other OIDs are
            // skipped, and a repeated qualifier overwrites the earlier value.
            ret = Ddec.DerFindFirstElement(derData, "SdsS", out p);
            while (ret == 0)
            {
                ret = Ddec.DerGetElementOid(p.der, "SD", out oidPolicy);
                if (ret == 0)
                {
                    if (oidPolicy == "1.2.840.113549.1.9.16.5.1")
                    {
                        // Read failures here are ignored, and the rest of the policy still loads.
                        Ddec.DerGetElementStr(p.der, "SdC", out uri);
                    }
                    if (oidPolicy == "1.2.840.113549.1.9.16.5.2")
                    {
                        Ddec.DerGetElementStr(p.der, "SdSSC", out organization);
                        Ddec.DerGetElementStr(p.der, "SdSsC", out explicitText);
                    }
                }
                ret = Ddec.DerFindNextElement(ref p);
            }
        }

        /// <summary>
        /// OID политики подписи
        /// </summary>
        public string getOid()
        {
            return policyId;
        }

        /// <summary>
        /// URI для SPURI-id-spq-ets-uri-1.2.840.113549.1.9.16.5.1
        /// </summary>
        public string getUri()
        {
            return uri;
        }

        /// <summary>
        /// Текстовое сообщение о политике SPUserNotice-id-spq-ets-unotice-1.2.840.113549.1.9.16.5.2
        /// </summary>
        public string getExplicitText()
        {
            return explicitText;
        }

        /// <summary>
        /// Название организации-эмитента текстового сообщения о политике SPUserNotice-id-spq-ets-unotice-1.2.840.113549.1.9.16.5.2
        /// </summary>
        public string getOrganization()
        {
            return organization;
        }

        /// <summary>
        /// Составление хеша политики
        /// </summary>
        public void calcPolicyHash(CryptoAlgorithmFactory algs, string dgAlgOid, byte[] dgAlgParams, UriTransport transport)
        {
            //грузим документ политики
            byte[] data = transport.get(uri, null, null);
            //создаём хэш-алгоритм по заказу клиента
            hashOid = dgAlgOid;
            // uri must be set, since the document is fetched from it above. hashOid and hashParams
            // are replaced before the algorithm is looked up, so on DsAlgorithmException the
            // object keeps the new OID with the old hash.
            hashParams = null;
            if (dgAlgParams != null)
            {
                hashParams = dgAlgParams;
            }
            MessageDigestAlg d = algs.getDigestAlg(dgAlgOid, dgAlgParams, null);
            if (d == null)
            {
                throw new DsAlgorithmException();
            }
            //собственно хешируем и пишем значение
            d.update(data);
            hash = d.getDigest();
        }

        /// <summary>
        /// Составляет кодированную структуру SignaturePolicyId. Поля OID ставятся автоматически.
        /// </summary>
        /// <returns>Кодированный DER секции SignaturePolicy</returns>
        public byte[] getEncoded()
        {
            DerEncoder puc = new DerEncoder();
            puc.SeqBegin();
            puc.addOid(policyId); //sigPolicyId
            puc.SeqBegin(); //sigPolicyHash
            puc.SeqBegin();
            puc.addOid(hashOid); //hashAlgorithm
            // Parameters are omitted when null, so an absent field round-trips as absent, not as a
            // DER NULL.
            if (hashParams != null)
            {
                puc.addObject(hashParams);
            }
            puc.SeqEnd();
            // hash must have been set by parsing or by calcPolicyHash before encoding.
            puc.addOctets(hash); //hashValue
            puc.SeqEnd();

            //выдача дополнительных SigPolicyQualifierInfo по {id-spq-ets-uri,id-spq-ets-unotice}
            puc.SeqBegin();

            // The qualifiers sequence is always written, and it is empty when uri, organization
            // and explicitText are all null.
            if (uri != null)
            {
                puc.SeqBegin();
                puc.addOid("1.2.840.113549.1.9.16.5.1"); //id-spq-ets-uri
                // Tag 22 is IA5String for the URI; tag 12 below is UTF8String.
                puc.addSpecific(22, uri); //SPURI
                puc.SeqEnd();
            }
            if (organization != null || explicitText != null)
            {
                puc.SeqBegin();
                puc.addOid("1.2.840.113549.1.9.16.5.2"); //id-spq-ets-unotice
                puc.SeqBegin();
                if (organization != null)
                {
                    puc.SeqBegin(); //noticeRef
                    puc.addSpecific(12, organization); //noticeRef.organization
                    // noticeNumbers is always {1}. Parsing does not read it, so a decoded policy
                    // re-encodes with 1 whatever it held.
                    puc.SeqBegin(); //noticeRef.noticeNumbers[]={1}
                    puc.addInteger(1); //noticeRef.noticeNumbers[0]
                    puc.SeqEnd();
                    puc.SeqEnd();
                }
                if (explicitText != null)
                {
                    puc.addSpecific(12, explicitText); //explicitText
                }
                // This closes the SPUserNotice sequence and then the qualifier. The order of
                // SeqEnd calls must mirror the SeqBegin calls above.
                puc.SeqEnd();
                puc.SeqEnd();
            }

            // This closes the qualifiers list and then the outer SignaturePolicyId.
            puc.SeqEnd();
            puc.SeqEnd();
            return puc.getEncoded();
        }

    }
}
