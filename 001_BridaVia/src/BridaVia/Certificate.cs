/*
 * Holds one X.509 certificate as DER bytes and answers questions about it by looking up element
 * paths in those bytes through Ddec. The constructors run filterPEM to turn PEM text into DER,
 * then parse checks the total size and probes a few required elements, throws CertificateException
 * on any failure, and caches the extensions block once. Getters either throw CertificateException
 * when a required element is missing or return null, 0 or a default for optional ones. The URI,
 * e-mail and EKU helpers walk lists with DerFindFirstElement and DerFindNextElement. isSignerOf
 * and isMyIdentifier compare byte arrays through isSame.
 */
using System;
using System.Text;
using BridaVia.Certificates;

namespace BridaVia
{
    /// <summary>
    /// Сертификат X.509 (разбор DER-кодировки средствами Ddec)
    /// </summary>
    public class Certificate
    {
        /// <summary>
        /// Codes carried by CertificateException: the first when the named file does not exist, the
        /// second for every parsing or lookup failure.
        /// </summary>
        private const uint ERR_FILE_NOT_FOUND = 4294967293u;
        private const uint ERR_CORRUPTED = 4294967287u;

        // TBSCertificate: version [0] (опционально), serial, signature, issuer, validity, subject, spki
        private const string TBS = "SSoe0";
        /// <summary>
        /// Maps short attribute names to dotted OIDs for getSubjectName. Every entry, the last one
        /// included, ends with a comma, and the lookup relies on that comma to find where the OID
        /// stops.
        /// </summary>
        private const string NAMES = "C=2.5.4.6,CN=2.5.4.3,SN=2.5.4.4,G=2.5.4.42,I=2.5.4.43,L=2.5.4.7,ST=2.5.4.8,STREET=2.5.4.9,"
            + "O=2.5.4.10,OU=2.5.4.11,T=2.5.4.12,SERIALNUMBER=2.5.4.5,DC=0.9.2342.19200300.100.1.25,E=1.2.840.113549.1.9.1,";

        /// <summary>
        /// The DER bytes after PEM filtering. getEncoded returns this same array and clones share
        /// it, so it must not be changed in place.
        /// </summary>
        private byte[] cert;
        /// <summary>
        /// The extensions SEQUENCE, located once in parse; the extension getters search it instead
        /// of the whole certificate.
        /// </summary>
        private byte[] extensions;
        /// <summary>
        /// An empty SEQUENCE (tag 0x30, length 0) used when the certificate has no extensions, so
        /// lookups find nothing instead of being handed null.
        /// </summary>
        readonly byte[] emptyExtensions = new byte[] { 0x30, 0 };

        /// <summary>
        /// Used only by clone, which fills the fields itself.
        /// </summary>
        private Certificate()
        {
        }

        /// <summary>
        /// A missing file is reported with the not-found code; errors raised by ReadAllBytes itself
        /// are not converted.
        /// </summary>
        public Certificate(string fileName)
        {
            if (!System.IO.File.Exists(fileName))
            {
                throw new CertificateException(ERR_FILE_NOT_FOUND);
            }
            parse(System.IO.File.ReadAllBytes(fileName));
        }

        public Certificate(byte[] der)
        {
            // The input is copied, so later changes to the caller's array do not reach this
            // certificate.
            parse((byte[])der.Clone());
        }

        private void parse(byte[] der)
        {
            cert = filterPEM(der);
            Pointer ptr;
            int length;
            DateTime tm;
            try
            {
                // Rejects input shorter than 8 bytes, or whose outer length differs from the array
                // length (so trailing bytes fail). It then probes the paths also used by
                // getPublicKey, by isValidAtTime for the end date and by getSignaturePtr, so a
                // certificate lacking them fails here.
                if (cert.Length < 8 || Ddec.DerGetTotalSize(cert) != cert.Length
                    || Ddec.DerGetElementPtr(cert, TBS + "issssS", out ptr, out length) != 0
                    || Ddec.DerGetElementTime(cert, TBS + "issStT", out tm) != 0
                    || Ddec.DerGetElementPtr(cert, "SssG", out ptr, out length) != 0)
                {
                    throw new CertificateException(ERR_CORRUPTED);
                }
            }
            catch (Exception e) when (!(e is CertificateException))
            {
                // Any other exception from the decoder, for example on truncated data, is reported
                // as the same corrupted-data error.
                throw new CertificateException(ERR_CORRUPTED);
            }
            // Extensions are optional; when they are absent the empty SEQUENCE is used.
            extensions = Ddec.TryGetElementBuf(cert, TBS + "isssssoy1oy2E3s") ?? emptyExtensions;
        }

        /// <summary>
        /// PEM (BASE64 между "-----BEGIN" и "-----END") в DER; DER возвращается как есть
        /// </summary>
        public static byte[] filterPEM(byte[] data)
        {
            // A first byte of 0x30 is the DER SEQUENCE tag, so such input is taken as DER and
            // returned untouched; null and empty input pass through too.
            if (data == null || data.Length == 0 || data[0] == 0x30)
            {
                return data;
            }
            string s = Encoding.ASCII.GetString(data);
            int b = s.IndexOf("-----BEGIN");
            if (b >= 0)
            {
                // Skips to the line after the BEGIN header. If there is no newline, IndexOf gives
                // -1, b becomes 0 and the data is returned unchanged.
                b = s.IndexOf('\n', b) + 1;
                int e = s.IndexOf("-----END", b);
                if (b == 0 || e < 0)
                {
                    return data;
                }
                // Without a BEGIN marker the whole text is tried as bare Base64.
                s = s.Substring(b, e - b);
            }
            try
            {
                // Convert.FromBase64String ignores whitespace, so the line breaks of the PEM body
                // need no removal.
                return Convert.FromBase64String(s);
            }
            catch (FormatException)
            {
                // Text that is not Base64 is returned as is; parse then rejects it through its
                // size checks.
                return data;
            }
        }

        /// <summary>
        /// The copy shares both byte arrays with this instance rather than duplicating them.
        /// </summary>
        public Certificate clone()
        {
            Certificate retval = new Certificate();
            retval.cert = this.cert;
            retval.extensions = this.extensions;
            return retval;
        }

        public byte[] getEncoded()
        {
            return cert;
        }

        public bool isEqualTo(byte[] der)
        {
            return isSame(cert, der);
        }

        public bool isEqualTo(Certificate other)
        {
            return other != null && isSame(cert, other.cert);
        }

        internal static bool isSame(byte[] a, byte[] b)
        {
            // Two nulls compare as different; the lengths must match before the contents are
            // compared.
            return a != null && b != null && a.Length == b.Length && new Pointer(a).CompareTo(b);
        }

        /// <summary>
        /// Any nonzero status from the decoder becomes the corrupted-data exception.
        /// </summary>
        private byte[] getElement(string tpl)
        {
            byte[] retval;
            if (Ddec.DerGetElementBuf(cert, tpl, out retval) != 0)
            {
                throw new CertificateException(ERR_CORRUPTED);
            }
            return retval;
        }

        /// <summary>
        /// INTEGER серийного номера (DER целиком)
        /// </summary>
        public byte[] getSerial()
        {
            return getElement(TBS + "i");
        }

        public string getSerialAsText()
        {
            // BitConverter gives pairs such as 01-A2-FF; removing the dashes yields 01A2FF.
            return BitConverter.ToString(getElement(TBS + "I")).Replace("-", "");
        }

        public byte[] getIssuerDN()
        {
            return getElement(TBS + "iss");
        }

        public byte[] getSubjectDN()
        {
            return getElement(TBS + "issss");
        }

        /// <summary>
        /// SubjectPublicKeyInfo целиком
        /// </summary>
        public byte[] getPublicKeyInfo()
        {
            return getElement(TBS + "isssss");
        }

        /// <summary>
        /// содержимое BIT STRING открытого ключа
        /// </summary>
        public byte[] getPublicKey()
        {
            return getElement(TBS + "issssSsG");
        }

        public string getPublicKeyAlgOid()
        {
            string retval;
            if (Ddec.DerGetElementOid(cert, TBS + "issssSSD", out retval) != 0)
            {
                throw new CertificateException(ERR_CORRUPTED);
            }
            return retval;
        }

        public byte[] getPublicKeyAlgParams()
        {
            // Returns null instead of throwing when the algorithm has no parameters.
            return Ddec.TryGetElementBuf(cert, TBS + "issssSSdx");
        }

        public string getSignatureAlgOid()
        {
            string retval;
            if (Ddec.DerGetElementOid(cert, "SsSD", out retval) != 0)
            {
                throw new CertificateException(ERR_CORRUPTED);
            }
            return retval;
        }

        public byte[] getSignatureAlgParams()
        {
            byte[] retval = Ddec.TryGetElementBuf(cert, "SsSdx");
            // A two-byte result is a tag with zero length, such as the NULL 05 00 that RSA
            // signature algorithms carry, and is reported as no parameters.
            return retval == null || retval.Length == 2 ? null : retval;
        }

        internal void getSignedDataPtr(out Pointer sgdPtr, out int sgdSize)
        {
            if (Ddec.DerGetElementPtr(cert, "Ss", out sgdPtr, out sgdSize) != 0)
            {
                throw new CertificateException(ERR_CORRUPTED);
            }
        }

        internal void getSignaturePtr(out Pointer sgPtr, out int sgSize)
        {
            if (Ddec.DerGetElementPtr(cert, "SssG", out sgPtr, out sgSize) != 0)
            {
                throw new CertificateException(ERR_CORRUPTED);
            }
        }

        public DateTime getNotBefore()
        {
            DateTime retval;
            Ddec.DerGetElementTime(cert, TBS + "issST", out retval);
            return retval;
        }

        public bool isValidAtTime(DateTime t)
        {
            DateTime notAfter;
            Ddec.DerGetElementTime(cert, TBS + "issStT", out notAfter);
            // Both bounds are inclusive: a time equal to notBefore or to notAfter counts as valid.
            return getNotBefore() <= t && t <= notAfter;
        }

        /// <summary>
        /// значение расширения (содержимое OCTET STRING) или null
        /// </summary>
        public byte[] getExtension(string oid, out bool critical)
        {
            // The flag is set by the Boolean lookup whatever its status; the value is null when no
            // extension with this OID exists.
            Ddec.DerGetElementBool(extensions, "F" + oid + "B", out critical);
            return Ddec.TryGetElementBuf(extensions, "F" + oid + "obQ");
        }

        public bool hasCriticalExtensionExcept(string oidList)
        {
            Ddec.DerSearchRec rec;
            // Walks each extension and stops at the first one marked critical whose OID is not in
            // the comma-separated oidList.
            for (int rc = Ddec.DerFindFirstElement(extensions, "S", out rec); rc == 0; rc = Ddec.DerFindNextElement(ref rec))
            {
                bool critical;
                if (Ddec.DerGetElementBool(rec.der, "SdB", out critical) == 0 && critical
                    && !Ddec.DerIsOidInCsvList(Ddec.TryGetElementBuf(rec.der, "Sd"), oidList))
                {
                    return true;
                }
            }
            return false;
        }

        public byte[] getSubjectKeyIdentifier()
        {
            return Ddec.TryGetElementBuf(extensions, "F2.5.29.14obQQ");
        }

        public byte[] getAuthorityKeyIdentifier()
        {
            return Ddec.TryGetElementBuf(extensions, "F2.5.29.35obQSY0");
        }

        /// <summary>
        /// первый байт KeyUsage (0 при отсутствии)
        /// </summary>
        public byte getKu()
        {
            byte[] ku = Ddec.TryGetElementBuf(extensions, "F2.5.29.15obQG");
            // Returns 0 when KeyUsage is absent or its content is empty.
            return ku == null || ku.Length == 0 ? (byte)0 : ku[0];
        }

        public bool isCA()
        {
            bool retval;
            Ddec.DerGetElementBool(extensions, "F2.5.29.19obQSB", out retval);
            return retval;
        }

        public int getMaxPathLength()
        {
            int retval;
            // No pathLenConstraint means no limit, which is reported as int.MaxValue.
            if (Ddec.DerGetElementInt(extensions, "F2.5.29.19obQSobI", out retval) != 0)
            {
                retval = int.MaxValue;
            }
            return retval;
        }

        public bool isEkuPresent(string ekuOid)
        {
            bool critical;
            byte[] eku = getExtension("2.5.29.37", out critical);
            if (eku == null)
            {
                return false;
            }
            Ddec.DerSearchRec rec;
            for (int rc = Ddec.DerFindFirstElement(eku, "S", out rec); rc == 0; rc = Ddec.DerFindNextElement(ref rec))
            {
                // ekuOid may be a comma-separated list; finding any listed OID among the
                // extension's entries makes the result true.
                if (Ddec.DerIsOidInCsvList(rec.der, ekuOid))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// без расширения ExtendedKeyUsage разрешено всё, иначе нужен OID или anyExtendedKeyUsage
        /// </summary>
        public bool isEkuAllowed(string ekuOid)
        {
            bool critical;
            // A null ekuOid, or a certificate without ExtendedKeyUsage, allows everything.
            // Otherwise anyExtendedKeyUsage is appended, so isEkuAllowed("1.3.6.1.5.5.7.3.4")
            // checks "1.3.6.1.5.5.7.3.4,2.5.29.37.0".
            return ekuOid == null || getExtension("2.5.29.37", out critical) == null || isEkuPresent(ekuOid + ",2.5.29.37.0");
        }

        public string getCRLDistributionPointUri(int index)
        {
            return getUri("2.5.29.31", null, index);
        }

        public string getFreshestCRLDistributionPointUri(int index)
        {
            return getUri("2.5.29.46", null, index);
        }

        public string getOCSPResponder(int index)
        {
            // Authority Information Access entries whose method is OCSP.
            return getUri("1.3.6.1.5.5.7.1.1", "1.3.6.1.5.5.7.48.1", index);
        }

        public string getTSAServer(int index)
        {
            // Subject Information Access entries whose method is time stamping.
            return getUri("1.3.6.1.5.5.7.1.11", "1.3.6.1.5.5.7.48.3", index);
        }

        /// <summary>
        /// index-й URI (GeneralName [6]): из fullName точек распространения СОС
        /// либо из AccessDescription с методом accessMethod
        /// </summary>
        private string getUri(string extOid, string accessMethod, int index)
        {
            bool critical;
            byte[] ext = getExtension(extOid, out critical);
            if (ext == null)
            {
                return null;
            }
            Ddec.DerSearchRec rec, name;
            for (int rc = Ddec.DerFindFirstElement(ext, "S", out rec); rc == 0; rc = Ddec.DerFindNextElement(ref rec))
            {
                // With an access method, entries whose method OID differs are skipped; CRL
                // distribution points have no method to test.
                if (accessMethod != null && !Ddec.DerIsOidInCsvList(Ddec.TryGetElementBuf(rec.der, "Sd"), accessMethod))
                {
                    continue;
                }
                // Distribution points are searched inside their fullName, access descriptions
                // inside the entry itself.
                for (int rn = Ddec.DerFindFirstElement(rec.der, accessMethod == null ? "SE0E0" : "S", out name); rn == 0; rn = Ddec.DerFindNextElement(ref name))
                {
                    string uri;
                    // Only names with tag 0x86 (URI, [6]) count, and index drops by one for each
                    // URI found, across all entries. So index 1 returns the second URI even when
                    // it sits in a later distribution point, and null comes back when there are
                    // fewer URIs.
                    if (name.der.Current == 0x86 && Ddec.DerGetElementStr(name.der, "Y6", out uri) == 0 && index-- == 0)
                    {
                        return uri;
                    }
                }
            }
            return null;
        }

        public bool isSelfSigned()
        {
            // Compares names and key identifiers only; no signature is checked here.
            return isSignerOf(this);
        }

        /// <summary>
        /// является ли этот сертификат издателем cert (по имени и идентификатору ключа)
        /// </summary>
        public bool isSignerOf(Certificate cert)
        {
            byte[] aki = cert.getAuthorityKeyIdentifier();
            byte[] ski = getSubjectKeyIdentifier();
            // When either key identifier is missing, the name match alone decides.
            return isSame(cert.getIssuerDN(), getSubjectDN()) && (aki == null || ski == null || isSame(aki, ski));
        }

        /// <summary>
        /// IssuerAndSerialNumber (SEQUENCE) либо идентификатор ключа субъекта (OCTET STRING, [0])
        /// </summary>
        public bool isMyIdentifier(byte[] derCertIdentifier)
        {
            // A SEQUENCE tag means IssuerAndSerialNumber: both the issuer name and the serial must
            // match.
            if (derCertIdentifier[0] == 0x30)
            {
                Pointer ptr;
                int length;
                return Ddec.DerGetElementPtr(derCertIdentifier, "Ss", out ptr, out length) == 0
                    && CertificateFinder.compareToDN(ptr._data, ptr._pos, length, getIssuerDN())
                    && isSame(Ddec.TryGetElementBuf(derCertIdentifier, "Ssi"), getSerial());
            }
            // Otherwise the input is a key identifier; when the constructed bit 0x20 is set, it is
            // first unwrapped from an explicit tag.
            byte[] keyId = Ddec.TryGetElementBuf(derCertIdentifier, (derCertIdentifier[0] & 0x20) != 0 ? "EX" : "X");
            return isSame(keyId, getSubjectKeyIdentifier());
        }

        public bool getSubjectName(string attr, out string value)
        {
            string oid = attr;
            // The leading comma lets the first entry match and stops one name matching the tail of
            // another. For "cn" the match is at index 10, the '=' is at 12, and the OID runs from
            // 13 to the next comma, giving 2.5.4.3.
            int ix = ("," + NAMES).IndexOf("," + attr.ToUpperInvariant() + "=");
            if (ix >= 0)
            {
                ix = NAMES.IndexOf('=', ix) + 1;
                oid = NAMES.Substring(ix, NAMES.IndexOf(',', ix) - ix);
            }
            else if (!System.Text.RegularExpressions.Regex.IsMatch(attr, @"^[0-9]+(\.[0-9]+)+$"))
            {
                value = null;   // neither a name of NAMES nor an OID (the page's "email"): not in the subject
                return false;
            }
            return Ddec.DerGetElementStr(getSubjectDN(), "F" + oid + "C", out value) == 0;
        }

        public string getSubjectName(string attr)
        {
            string retval;
            getSubjectName(attr, out retval);
            return retval;
        }

        /// <summary>
        /// атрибут из расширения SubjectDirectoryAttributes или null
        /// </summary>
        public string getDirectoryAttribute(string oid)
        {
            bool critical;
            string retval;
            byte[] attrs = getExtension("2.5.29.9", out critical);
            // Null when either the extension or the attribute is missing.
            if (attrs == null || Ddec.DerGetElementStr(attrs, "F" + oid + "UC", out retval) != 0)
            {
                return null;
            }
            return retval;
        }

        /// <summary>
        /// rfc822Name из SubjectAltName, иначе атрибут E имени субъекта
        /// </summary>
        public string getEMail()
        {
            bool critical;
            string retval;
            byte[] san = getExtension("2.5.29.17", out critical);
            if (san != null)
            {
                Ddec.DerSearchRec rec;
                for (int rc = Ddec.DerFindFirstElement(san, "S", out rec); rc == 0; rc = Ddec.DerFindNextElement(ref rec))
                {
                    // The first rfc822Name (tag 0x81, [1]) in SubjectAltName wins.
                    if (rec.der.Current == 0x81 && Ddec.DerGetElementStr(rec.der, "Y1", out retval) == 0)
                    {
                        return retval;
                    }
                }
            }
            // Falls back to the E attribute of the subject name, and throws when that is missing
            // too.
            if (!getSubjectName("E", out retval))
            {
                throw new CertificateDataNotFoundException();
            }
            return retval;
        }
    }
}
