using System;
using System.Text;
using System.Collections.Generic;
using BridaVia.PrivateKeys;

namespace BridaVia
{
    /// <summary>
    /// Pkcs10Request-формирование PKCS#10 request in DER-encoded form
    /// </summary>
    public class Pkcs10Request
    {
        #region Private Members

        /// <summary>
        /// Закрытый ключ запроса
        /// </summary>
        private PrivateKey reqPrivKey;

        /// <summary>
        /// Открытый ключ в DER(заменяет reqPrivKey если заполнен)
        /// </summary>
        private byte[] pubKeyInfo;

        /// <summary>
        /// Серийный номер для выпускаемого сертификата
        /// </summary>
        private byte[] certSerial;

        /// <summary>
        /// Соответствие ключей OID и тегов в Subject
        /// </summary>
        private static readonly ST_X500KeysOidsTp[] X500KeysOidsTp = new ST_X500KeysOidsTp[]
        {
            new ST_X500KeysOidsTp("CN","2.5.4.3",0), 
            new ST_X500KeysOidsTp("SN","2.5.4.4",0),
            new ST_X500KeysOidsTp("?","2.5.4.5",19), //serialNumber, 19=PrintableString
            new ST_X500KeysOidsTp("C","2.5.4.6",19),
            new ST_X500KeysOidsTp("L","2.5.4.7",0), //localityName
            new ST_X500KeysOidsTp("ST","2.5.4.8",0), //stateOrProvinceName
            new ST_X500KeysOidsTp("O","2.5.4.10",0), //organizationName
            new ST_X500KeysOidsTp("OU","2.5.4.11",0), //organizationalUnitName
            new ST_X500KeysOidsTp("T","2.5.4.12",0), //title
            new ST_X500KeysOidsTp("?","2.5.4.20",19), //telephoneNumber
            new ST_X500KeysOidsTp("?","2.5.4.24",18), //x121Address, 18=NumericString
            new ST_X500KeysOidsTp("?","2.5.4.25",18), //internationalISDNNumber
            new ST_X500KeysOidsTp("?","2.5.4.27",19), //destinationIndicator
            new ST_X500KeysOidsTp("G","2.5.4.42",0),
            new ST_X500KeysOidsTp("I","2.5.4.43",0),
            new ST_X500KeysOidsTp("?","2.5.4.46",19), //dnQualifier            
            new ST_X500KeysOidsTp("DC","0.9.2342.19200300.100.1.25",22), //IA5String
            new ST_X500KeysOidsTp("E","1.2.840.113549.1.9.1",22),
            new ST_X500KeysOidsTp("STREET","2.5.4.9",0) //streetAddress
        };

        /// <summary>
        /// Структура соответствия ключей OID и тегов в Subject
        /// </summary>
        private class ST_X500KeysOidsTp
        {
            public string key;
            public string oid;
            public byte tag;
            public ST_X500KeysOidsTp(string _key, string _oid, byte _tag)
            {
                key = _key;
                oid = _oid;
                tag = _tag;
            }
        }

        /// <summary>
        /// Subject(DER-элементы)
        /// </summary>
        private List<byte[]> subject = new List<byte[]>();
    
        /// <summary>
        /// Extensions(DER-элементы внутри SEQ)
        /// </summary>
        private List<byte[]> extensions = new List<byte[]>();

        /// <summary>
        /// Directory attributes(DER-элементы внутри SetOf)
        /// </summary>
        private List<byte[]> dirattribs = new List<byte[]>();

        #endregion

        #region Constructors

        /// <summary>
        /// Формирует параметры запроса и использует в нём OID алгоритма
        /// </summary>
        public Pkcs10Request(PrivateKey key)
        {
            reqPrivKey = key;
        }

        /// <summary>
        /// Формирует параметры запроса c публичной частью ключа, заданной как SPKI(RFC5280)
        /// и использует в нём OID алгоритма.
        /// Тип: либо SubjectPublicKeyInfo(как getPublicKeyInfo),
        /// либо dirName->SubjectPublicKeyInfo,
        /// либо CertificateRequest(как getEncoded)
        /// </summary>
        public Pkcs10Request(byte[] publicInfo)
        {
            reqPrivKey = null;
            // Three input shapes are told apart by where an OID can be read. In the second and
            // third shapes the subject is taken from the input as well.
            if (Ddec.TryGetElementOid(publicInfo, "SSD") != null)
            {
                pubKeyInfo = publicInfo;
            }
            else if (Ddec.TryGetElementOid(publicInfo, "SSisSSD") != null)
            {
                pubKeyInfo = Ddec.TryGetElementBuf(publicInfo, "SSiss");
                setSubjectDN(Ddec.TryGetElementBuf(publicInfo, "SSis"));
            }
            else
            {
                pubKeyInfo = Ddec.TryGetElementBuf(publicInfo, "SSoe0isssss");
                setSubjectDN(Ddec.TryGetElementBuf(publicInfo, "SSoe0issss"));
            }
            // If none of the shapes gives an SPKI, the object is not built. Without a private key,
            // getEncoded and addExtensionSubjectKeyId throw later.
            if (pubKeyInfo == null)
            {
                throw new DsInvalidParamException();
            }
        }
        #endregion

        #region Subject

        /// <summary>
        /// Добавляет атрибут в имя субъекта в формате литерала и UTF8-строки
        /// Стандартные литералы: CN, SN, C, L, ST, O, OU, T, G, I, DC, E, STREET.
        /// Можно использовать OID в строковом представлении, например "2.5.29.17".
        /// </summary>
        /// <param name="nameKey">Литерал или OID для атрибута имени</param>
        /// <param name="nameUtf8">Значение атрибута имени</param>
        public void addSubjectName(string nameKey, string nameUtf8)
        {
            string oid = nameKey;
            //литерал начинается с буквы, OID - с цифры
            if (nameKey[0] >= 'A')
            {
                oid = null;
                for (int i = 0; i < X500KeysOidsTp.Length; i++)
                {
                    if (nameKey == X500KeysOidsTp[i].key)
                    {
                        oid = X500KeysOidsTp[i].oid; 
                        break;
                    }
                }
                if (oid == null)
                { //не нашли такой литерал
                    throw new DsInvalidParamException();
                }
            }
            byte tag = 0;
            // This runs for literals and OIDs alike. A table tag of 0 means there is no fixed
            // string type, so such rows end up as UTF8String, the same as unknown OIDs.
            for (int i = 0; i < X500KeysOidsTp.Length; i++)
            {
                if (oid == X500KeysOidsTp[i].oid)
                {
                    tag = X500KeysOidsTp[i].tag; 
                    break;
                }
            }
            if (tag == 0)
            {
                tag = 12; //oid не из стандартных, вероятно UTF8String
            }
            DerEncoder puc = new DerEncoder();
            puc.addSpecific(tag, nameUtf8);
            // The value is not checked against the character set of its tag.
            addSubjectComponent(oid, puc.getEncoded()); //без проверки типа
        }

        /// <summary>
        /// Добавляет атрибут в имя субъекта в формате OID и произвольными
        /// DER-данными ASN.1 (всяко бывает, конечно, это напр. UTF8String=="\x0C\x03ABC")
        /// </summary>
        /// <param name="oid">OID атрибута имени</param>
        /// <param name="derData">DER-данные об атрибуте имени</param>
        public void addSubjectComponent(string oid, byte[] derData)
        {
            DerEncoder puc = new DerEncoder();
            puc.SeqBegin();
            puc.addOid(oid);
            puc.addObject(derData);
            puc.SeqEnd();
            subject.Add(puc.getEncoded());
        }

        /// <summary>
        /// Устанавливает/удаляет атрибут в DN субъекта в формате OID и произвольными
        /// DER-данными ASN.1. Фактическая работа DER с OID - личное дело юзера.
        /// Если атрибут OID уже был, его значение меняется на новое, а порядок остаётся, а если нет, то добавляется.
        /// Если заданные данные==null, то атрибут OID удаляется.
        /// </summary>
        /// <param name="oid">OID атрибута имени</param>
        /// <param name="derData">DER-данные об атрибуте имени</param>
        public void setSubjectComponent(string oid, byte[] derData)
        {
            // The new attribute is encoded through addSubjectComponent and then popped off the
            // list straight away. Left in place, the search loop below would find it as a match.
            byte[] newAttr = null;
            if (derData != null)
            {
                addSubjectComponent(oid, derData);
                newAttr = subject[subject.Count - 1];
                subject.RemoveAt(subject.Count - 1);
            }
            for (int i = 0; i < subject.Count; i++)
            {
                string oid1 = Ddec.TryGetElementOid(subject[i], "SD");
                if (oid.Equals(oid1))
                { //нашли такой атрибут
                    // Only the first match takes the new value. newAttr then becomes null, so any
                    // later attribute with the same OID falls to the delete branch.
                    if (newAttr != null)
                    { //заменить атрибут
                        subject[i] = newAttr;
                        newAttr = null;
                    }
                    else
                    { //удалить атрибут
                        // After RemoveAt the next element shifts into slot i, so i is stepped back
                        // to check it too.
                        subject.RemoveAt(i); i--;
                    }
                }
            }
            if (newAttr != null)
            { //добавить атрибут
                // No attribute with this OID existed, so it is encoded again and appended at the
                // end. A null oid throws at oid.Equals before this point.
                addSubjectComponent(oid, derData);
            }
        }

        /// <summary>
        /// Устанавливает Subject из извлечённого из сертификата в виде DER-данных
        /// </summary>
        /// <param name="pDn">DER-данные Subject(RDNSequence)</param>
        public void setSubjectDN(byte[] pDn)
        {
            // The old subject is always cleared, even when pDn has no readable attributes.
            // Elements that cannot be read are skipped.
            subject.Clear();
            //проходим по всем атрибутам в dn
            Ddec.DerSearchRec p;
            int ret = Ddec.DerFindFirstElement(pDn, "S", out p);
            while (ret == 0)
            {
                byte[] puc;
                ret = Ddec.DerGetElementBuf(p.der, "U", out puc);
                if (ret == 0)
                {
                    subject.Add(puc);
                }
                ret = Ddec.DerFindNextElement(ref p);
            }
        }

        /// <summary>
        /// Устанавливает серийный номер в виде октетов (кодируется как INTEGER)
        /// для выпускаемого сертификата
        /// </summary>
        /// <param name="serialOctets">серийный номер октетов</param>
        public void setCertSerial(byte[] serialOctets)
        {
            certSerial = serialOctets;
        }
        #endregion

        #region Extensions

        /// <summary>
        /// Устанавливает произвольное расширение в запросе.
        /// Формат: SEQ{отп_OID, отп_Bool, OctetString{DER_данные_расш}}.
        /// </summary>
        /// <param name="oid">OID расширения</param>
        /// <param name="critical">Критичность расширения - true/false</param>
        /// <param name="pExt">DER-данные расширения</param>
        public void addExtension(string oid, bool critical, byte[] pExt)
        {
            DerEncoder pub = new DerEncoder();
            pub.SeqBegin();
            pub.addOid(oid);
            //для отрицательного случая отсутствует весь элемент, а не только bool=false
            //см RFC5280 4.1 - Certificate extensions
            if (critical)
            {
                pub.addBool(true);
            }
            pub.OctetBegin();
            pub.addObject(pExt);
            pub.OctetEnd();
            pub.SeqEnd();
            extensions.Add(pub.getEncoded());
        }

        /// <summary>
        /// Устанавливает расширение - биты применимости ключа KU.
        /// Кодирует как критичный битстринг.
        /// </summary>
        /// <param name="ku">байт - первые 8 битов KeyUsage</param>
        public void addExtensionKu(byte ku)
        {
            // The array is a ready BIT STRING: tag 3, length 2, the unused-bit count, then the
            // usage byte. The tests below get stricter in turn, so the last one that holds sets
            // the count. For example, ku=0x80 gives 7 and the bytes 03 02 07 80. ku=0xF0 gives 4,
            // because 0xF0&0x3F is 0x30, so the last two tests fail.
            byte[] kues = { 3, 2, 1, 0 };
            kues[3] = ku;
            if ((ku & 0x7) == 0)
            { //xyz
                kues[2] = 3; //7->3бита в первом байте
            }
            if ((ku & 0xF) == 0)
            { //wxyz
                kues[2] = 4; //15->4бита в первом байте
            }
            if ((ku & 0x3F) == 0)
            { //wxyzqp
                kues[2] = 6; //63->6бит в первом байте
            }
            if ((ku & 0x7F) == 0)
            { //wxyzqpu
                kues[2] = 7; //127->7бит в первом байте
            }
            addExtension("2.5.29.15", true, kues);
        }

        /// <summary>
        /// Устанавливает расширение применения "extended key usage" EKU - несколько битов ключа.
        /// </summary>
        /// <param name="critical">Критичность расширения - true/false</param>
        /// <param name="ekuList">список OID расширения, отделённый запятыми</param>
        public void addExtensionEku(bool critical, string ekuList)
        {
            DerEncoder pub = new DerEncoder();
            pub.SeqBegin();
            //из строки делаем SeqOf элементов-OID
            string[] oids = ekuList.Split(new char[]{',',' '}, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < oids.Length; i++)
            {
                pub.addOid(oids[i]);
            }
            pub.SeqEnd();
            addExtension("2.5.29.37", critical, pub.getEncoded()); //структура для OID внешняя по отношению к этому расширению
        }

        /// <summary>
        /// Устанавливает расширение - другое имя RFC822-адрес с e-mail
        /// </summary>
        /// <param name="email">адрес электронной почты</param>
        public void addExtensionRfc822Name(string email)
        {
            DerEncoder pub = new DerEncoder();
            pub.SeqBegin();
            // 0x81 is the context tag [1] of GeneralName, which is rfc822Name.
            pub.addSpecific(0x81, email);
            pub.SeqEnd();
            addExtension("2.5.29.17", false, pub.getEncoded()); //структура для OID внешняя по отношению к этому расширению
        }

        /// <summary>
        /// Устанавливает расширение - произвольный атрибут директории(всего-навсего Sequence возможных значений),
        /// я задаю простейший вариант с одним строковым значением произвольного типа.
        /// </summary>
        /// <param name="attrTypeOid">OID типа атрибута</param>
        /// <param name="value">значение атрибута</param>
        public void addDirectoryAttribute(string attrTypeOid, string value)
        {
            DerEncoder pub = new DerEncoder();
            pub.SeqBegin();
            pub.addOid(attrTypeOid);

            pub.SetBegin();
            byte tag = 19; //printableString
            byte[] buf = Encoding.UTF8.GetBytes(value);
            // More UTF-8 bytes than chars means a non-ASCII character is present. For example,
            // "abc" gives 3 bytes for 3 chars, so PrintableString; "äb" gives 3 bytes for 2 chars,
            // so UTF8String.
            if (buf.Length > value.Length)
            { //есть не-ASCII символы - UTF8String, а не PrintableString
                tag = 12;
            }
            pub.addSpecific(tag, buf);
            pub.SetEnd();

            pub.SeqEnd();
            dirattribs.Add(pub.getEncoded()); //структура для OID внешняя по отношению к этому атрибуту
        }

        /// <summary>
        /// Устанавливает расширение - внутренний идентификатор ключа
        /// </summary>
        public void addExtensionSubjectKeyId()
        {
            // The key identifier is a digest made by the private key, so this needs the key-based
            // constructor.
            if (reqPrivKey == null)
            {
                throw new DsInvalidOperationException();
            }
            //извлекаем BITSTRING из ключа открытого(SPKI), не meaning its length field
            byte[] pubKey;
            int ret = Ddec.DerGetElementBuf(getPublicKeyInfo(), "SsG", out pubKey);
            if (ret != 0)
            {
                throw new DsDataCorruptedException();
            }
            //хешируем его алгоритмом хеширования ключа
            reqPrivKey.digestUpdate(pubKey);
            byte[] puc = reqPrivKey.digestGet();
            //кодируем OCTET STRING
            DerEncoder pub = new DerEncoder();
            pub.addOctets(puc);
            addExtension("2.5.29.14", false, pub.getEncoded());
        }
        #endregion

        #region Get

        /// <summary>
        /// Составляет кодированную структуру Субъекта, по сути - RDNSequence
        /// </summary>
        /// <returns>Кодированный DER DN-Субъекта(RDNSequence)</returns>
        public byte[] getSubjectDN()
        {
            DerEncoder pub = new DerEncoder();
            //SEQUENCE из SET
            pub.SeqBegin();
            for (int i = 0; i < subject.Count; i++)
            {
                // Each attribute gets its own SET, so every RDN holds one attribute. List order is
                // output order.
                pub.SetBegin();
                pub.addObject(subject[i]);
                pub.SetEnd();
            }
            pub.SeqEnd();
            return pub.getEncoded();
        }

        /// <summary>
        /// Составляет кодированную структуру расширений запроса
        /// </summary>
        /// <returns>Кодированный DER структуры Extensions</returns>
        public byte[] getExtensions()
        {
            DerEncoder pub = new DerEncoder();
            pub.SeqBegin();
            //добавляем расширения, если заданы, как есть
            for (int i = 0; i < extensions.Count; i++)
            {
                pub.addObject(extensions[i]);
            }

            //добавляем атрибуты, если заданы
            //далее идёт SEQ{oid=subjectDirectoryAttributes,OCTET-String{SEQ+dirattribs[]
            if (dirattribs.Count > 0)
            {
                pub.SeqBegin();
                pub.addOid("2.5.29.9");
                pub.OctetBegin();
                pub.SeqBegin();
                for (int i = 0; i < dirattribs.Count; i++)
                {
                    pub.addObject(dirattribs[i]);
                }
                pub.SeqEnd();
                pub.OctetEnd();
                pub.SeqEnd();
            }
            pub.SeqEnd();
            return pub.getEncoded();
        }

        /// <summary>
        /// Составляет кодированную структуру PublicKeyInfo, которую можно положить в SubjectPublicKeyInfo
        /// формата PKCS#10 CertificationRequest
        /// </summary>
        /// <returns>Кодированный DER структуры PublicKeyInfo</returns>
        public byte[] getPublicKeyInfo()
        {
            if (pubKeyInfo == null)
            {
                if (reqPrivKey == null) throw new DsInvalidOperationException();
                // The key's SPKI is cached on first use, and later calls return the same array.
                pubKeyInfo = reqPrivKey.getPublicKeyInfo();
            }
            return pubKeyInfo;
        }

        /// <summary>
        /// Получает OID ключа в формате SPKI(RFC5280)-SEQ{ключ,данные,...}
        /// </summary>
        /// <returns>строка OID</returns>
        public string getPublicKeyAlgOid()
        {
            string oid;
            int ret = Ddec.DerGetElementOid(getPublicKeyInfo(), "SSD", out oid);
            if (ret != 0)
            {
                throw new DsDataCorruptedException();
            }
            return oid;
        }

        /// <summary>
        /// Составляет кодированную структуру запроса, подписанную ключом запроса
        /// </summary>
        /// <returns>Кодированный DER структуры PKCS#10</returns>
        public byte[] getEncoded()
        {
            DerEncoder pub = new DerEncoder();
            pub.SeqBegin(); //2
            // PKCS#10 version 0. The field order is fixed: version, subject, SPKI, then the [0]
            // attributes.
            pub.addInteger(0); //3
            pub.addObject(getSubjectDN()); //4
            pub.addObject(getPublicKeyInfo()); //4

            // The attributes [0] element is written only when extensions or directory attributes
            // exist.
            if (extensions.Count > 0 || dirattribs.Count > 0)
            {
                pub.SpecificBegin(0xA0); //4
                pub.SeqBegin(); //5
                pub.addOid("1.2.840.113549.1.9.14"); //6 - extensionRequest-1.2.840.113549.1.9.14
                pub.SetBegin(); //6
                pub.addObject(getExtensions()); //7
                pub.SetEnd();
                pub.SeqEnd();
                pub.SpecificEnd();
            }
            pub.SeqEnd();
            //подписываем
            if (reqPrivKey == null) throw new DsInvalidOperationException(); //методов для использования без ключа(serial) не делал
            return signAndEncode(pub.getEncoded(), reqPrivKey); //подписываем готовый блок
        }

        /// <summary>
        /// Составляет самоподписанный сертификат с заданным сроком действия
        /// </summary>
        /// <returns>Кодированный DER сертификата</returns>
        public byte[] getEncodedAsCert(int validityDays)
        {
            byte[] tbs = encodeCertTbs(validityDays, reqPrivKey, getSubjectDN());
            return signAndEncode(tbs, reqPrivKey); //подписываем готовый блок
        }

        /// <summary>
        /// Составляет самоподписанный сертификат сроком на 365 дней
        /// </summary>
        /// <returns>Кодированный DER сертификата</returns>
        public byte[] getEncodedAsCert()
        {
            return getEncodedAsCert(365); //по умолчанию 1 год на всё про всё
        }

        /// <summary>
        /// Составляет сертификат, выпущенный и подписанный ключом CA
        /// </summary>
        /// <returns>Кодированный DER сертификата</returns>
        public byte[] getEncodedAsIssued(int validityDays, PrivateKey caPrivKey, Certificate caCert)
        {
            //Добавляем расширение AuthorityKeyIdentifier со значением SubjectKeyIdentifier издателя.
            //Если этого не делать, то OpenSSL и пр. клиенты того не поймут и процесс верификации не пройдёт.
            byte[] last = caCert.getSubjectKeyIdentifier();
            // If the CA certificate has no SubjectKeyIdentifier, no AuthorityKeyIdentifier is
            // added.
            if (last != null)
            {
                DerEncoder pub = new DerEncoder();
                pub.SeqBegin();
                pub.addSpecific(0x80, last);
                pub.SeqEnd();
                addExtension("2.5.29.35", false, pub.getEncoded());
                //перемещаем расширение в начало списка
                extensions.Insert(0, extensions[extensions.Count - 1]);
                extensions.RemoveAt(extensions.Count - 1);
            }
            byte[] tbs = encodeCertTbs(validityDays, caPrivKey, caCert.getSubjectDN());
            return signAndEncode(tbs, caPrivKey); //подписываем готовый блок
        }

        /// <summary>
        /// Составляет кодированную структуру TBSCertificate
        /// с publicKey и возможным серийником
        /// </summary>
        /// <returns>Кодированный DER структуры TBSCertificate</returns>
        private byte[] encodeCertTbs(int validityDays, PrivateKey pk, byte[] issuerDn)
        {
            DerEncoder pub = new DerEncoder();
            pub.SeqBegin(); //1 - TBSCertificate
            pub.SpecificBegin(0xA0);
            // Version INTEGER 2 inside [0] marks an X.509 v3 certificate, which extensions
            // require.
            pub.addInteger(2); //3 - версия 3
            pub.SpecificEnd();
            if (certSerial != null)
            {
                // certSerial is written under tag 0x02 without any sign or length adjustment in
                // this method.
                pub.addSpecific(0x02, certSerial); //3 - кастомный серийник
            }
            else
            {
                // The serial comes from the clock ticks masked to 31 bits. It is never negative
                // and fits an int, but two certificates made close enough together can share a
                // serial.
                pub.addInteger((int)(DateTime.UtcNow.Ticks & 0x7fffffff)); //3 - заводской серийник
            }
            pub.SeqBegin(); //3 - AlgorithmIdentifier
            // With no key, the algorithm is the placeholder OID "1.1" with no parameters.
            // signAndEncode then writes an empty signature to match.
            if (pk == null)
            { //без ключа - пустой алгоритм
                pub.addOid("1.1");
            }
            else
            {
                // The inner signature algorithm comes from the same key as the outer one in
                // signAndEncode, so the two always agree.
                pub.addOid(pk.getHashWithSignOid());
                pub.addDerParams(pk.getHashWithSignParams());
            }
            pub.SeqEnd();
            pub.addObject(issuerDn); //Issuer
            //validity
            pub.SeqBegin();
            //округляем время до минут
            DateTime t = DateTime.UtcNow;
            // Only the seconds field is taken away, so the sub-second part stays. For example,
            // 12:34:56.789 becomes 12:34:00.789.
            t = t.AddSeconds(-t.Second);
            pub.addTime(t);
            // notAfter is notBefore plus validityDays. A negative value puts notAfter before
            // notBefore.
            pub.addTime(t.AddDays(validityDays));
            pub.SeqEnd();
            pub.addObject(getSubjectDN());
            pub.addObject(getPublicKeyInfo());
            // [3] extensions are written only when there is something to put in them;
            // getExtensions itself would return an empty SEQUENCE.
            if (extensions.Count > 0 || dirattribs.Count > 0)
            {
                pub.SpecificBegin(0xA3);
                pub.addObject(getExtensions());
                pub.SpecificEnd();
            }
            pub.SeqEnd();
            return pub.getEncoded();
        }

        /// <summary>
        /// Подписывает декодированный TBS-блок и формирует блок структуры вида
        /// SEQ{TBS,SEQ{alg-OID,params},BITSTRING{signature}}.
        /// </summary>
        private byte[] signAndEncode(byte[] tbsData, PrivateKey pk)
        {
            String signOid = "1.1";
            byte[] signParams = null;
            byte[] signValue = new byte[0];
            // With a null key the result has OID "1.1", null params and an empty BIT STRING as the
            // signature.
            if (pk != null)
            {
                //хешируем TBS-блок и подписываем
                pk.signatureUpdate(tbsData);
                signValue = pk.signatureGetAsRequest();
                signOid = pk.getHashWithSignOid();
                signParams = pk.getHashWithSignParams();
            }
            //формируем окончательный вывод: SEQ{TBS,SEQ{alg,params},BITSTRING{signature}}
            DerEncoder pub = new DerEncoder();
            pub.SeqBegin();
            pub.addObject(tbsData);
            pub.SeqBegin();
            pub.addOid(signOid);
            pub.addDerParams(signParams);
            pub.SeqEnd();
            pub.BitstringBegin();
            pub.addObject(signValue);
            pub.BitstringEnd();
            pub.SeqEnd();
            return pub.getEncoded();
        }

        #endregion
    }
}
