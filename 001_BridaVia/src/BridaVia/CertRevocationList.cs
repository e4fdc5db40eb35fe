/*
 * Holds one DER-encoded certificate revocation list and answers questions about it by querying the
 * bytes through Ddec template strings. Both data-taking constructors load the bytes, pass them
 * through Certificate.filterPEM, and require the outer DER length to cover the whole buffer. They
 * then call refreshState, which checks for a required inner element and caches the list's
 * extensions in pExtensions. isDelta, getCrlNumber and getBaseCrlNumber read only that cache; the
 * remaining queries read crl on each call.
 */
using System;

namespace BridaVia
{
    public class CertRevocationList
    {
        private const int REASON_NOT_IN_CRL = -1;
        private const int REASON_UNSPECIFIED = 0;
        private const int REASON_HOLD = 6;
        private const int REASON_REMOVE = 8;

        private const uint ERR_FILE_NOT_FOUND = 4294967293u;
        private const uint ERR_CORRUPTED = 4294967287u;

        /// <summary>
        /// The whole encoded list after PEM filtering; getEncoded returns this same array, so
        /// callers share it.
        /// </summary>
        private byte[] crl;
        /// <summary>
        /// Holds a copy of the list-level extensions element, or emptyExtensions when the list has
        /// none. It is null only on an instance made by the parameterless constructor.
        /// </summary>
        private byte[] pExtensions;
        readonly byte[] emptyExtensions = new byte[] { 0x30, 0 };

        /// <summary>
        /// Is used for cloning only
        /// </summary>
        public CertRevocationList() 
        { 
        }
        
        /// <summary>
        /// Throws ERR_FILE_NOT_FOUND for a missing path. Throws ERR_CORRUPTED when the filtered
        /// data is under 8 bytes or its DER total size differs from the buffer length.
        /// </summary>
        public CertRevocationList(string fileName) 
        {
            if (!System.IO.File.Exists(fileName))
            {
                throw new CertificateException(ERR_FILE_NOT_FOUND);
            }

            crl = System.IO.File.ReadAllBytes(fileName);
            crl = Certificate.filterPEM(crl);

            if (crl.Length < 8 || crl.Length != Ddec.DerGetTotalSize(crl))
            {
                throw new CertificateException(ERR_CORRUPTED);
            }

            refreshState();
        }

        public CertRevocationList(byte[] pCRL) 
        {
            // Cloning first keeps crl from being the caller's array. This constructor also rejects
            // a buffer of exactly 8 bytes.
            crl = (byte[])pCRL.Clone();
            crl = Certificate.filterPEM(crl);
            
            int aLength = crl.Length;
            if (aLength <= 8 || Ddec.DerGetTotalSize(crl) != aLength)
            {
                throw new CertificateException(ERR_CORRUPTED);
            }

            refreshState();
        }

        public virtual CertRevocationList clone()
        {
            // The copy shares the crl and pExtensions arrays with this instance rather than
            // duplicating them.
            CertRevocationList retval = new CertRevocationList();
            retval.crl = this.crl;
            retval.pExtensions = this.pExtensions;
            return retval;
        }

        /// <summary>
        /// <code>
        /// CertificateList  ::=  SEQUENCE  {
        ///        tbsCertList          TBSCertList,
        ///        signatureAlgorithm   AlgorithmIdentifier,
        ///        signatureValue       BIT STRING  }
        /// </code>
        /// <p>This method returns an internal representation of ASN1 value of a CRL</p>
        /// </summary>
        /// <returns>Encoded CRL data</returns>
        public byte[] getEncoded()
        {
            return crl;
        }

        public byte[] getIssuerDN()
        {
            Pointer ptr;
            int length;

            int rv = Ddec.DerGetElementPtr(crl, "SSoiss", out ptr, out length);
            if (rv != 0)
            {
                throw new CertificateException(ERR_CORRUPTED);
            }

            byte[] retval = ptr.Copy(length);
            return retval;
        }

        public DateTime thisUpdate()
        { 
            DateTime retval;
            int rv = Ddec.DerGetElementTime(crl, "SSoissT", out retval);
            if (rv != 0)
            {
                throw new DsDataCorruptedException();
            }
            return retval;
        }

        public DateTime nextUpdate()
        {
            DateTime retval;
            // nextUpdate is optional, so a failed lookup returns DateTime.MinValue instead of
            // throwing, unlike thisUpdate.
            int rv = Ddec.DerGetElementTime(crl, "SSoisstT", out retval);
            if (rv != 0)
            {
                retval = DateTime.MinValue;
            }
            return retval;
        }

        public bool isValidAtTime(DateTime t)
        {
            // Passing DateTime.MinValue for t means the current UTC time. A list without
            // nextUpdate counts as valid at any time because nu becomes equal to t. Otherwise the
            // result is true up to and including nextUpdate.
            DateTime nu = this.nextUpdate();
            if (t == DateTime.MinValue)
            {
                t = System.DateTime.UtcNow;
            }

            if (nu == DateTime.MinValue)
            {
                nu = t;
            }

            return t <= nu;
        }

        public bool isSignedBy(Certificate caCert)
        {
            Pointer issuerPtr;
            int issuerLength;

            // Only the raw issuer bytes are compared with the CA's subject DN; no signature is
            // checked here.
            int rv = Ddec.DerGetElementPtr(crl, "SSoiss", out issuerPtr, out issuerLength);
            if (rv != 0)
            {
               throw new CertificateException(ERR_CORRUPTED);
            }

            byte[] ccDn = caCert.getSubjectDN();
            return issuerPtr.CompareTo(ccDn);
        }

        public bool isDelta()
        {
            int ext = Ddec.DerGetElementNull(pExtensions, "F2.5.29.27obQ");
            return ext == 0;
        }

        /// <summary>
        /// In absence of CRLNumber is zero.
        /// </summary>
        public ulong getCrlNumber()
        {
            ulong retval;
            // Any lookup failure maps to 0, whether the number is absent or cannot be read as an
            // integer.
            int rv = Ddec.DerGetElementInt(pExtensions, "F2.5.29.20obQI", out retval);
            if (rv != 0)
            {
                retval = 0UL;
            }
            return retval;
        }
        
        /// <summary>
        /// In absence of BaseCRLNumber is zero.
        /// </summary>
        public ulong getBaseCrlNumber()
        {
            ulong retval;
            int rv = Ddec.DerGetElementInt(pExtensions, "F2.5.29.27obQI", out retval);
            if (rv != 0)
            {
                retval = 0UL;
            }
            return retval;
        }

        public bool isCertificateValid(Certificate cert)
        {
            int dummy___;
            // Checks against the current UTC time and discards the reason code.
            return isCertificateValidAt(cert, DateTime.UtcNow, out dummy___);
        }

        /// <summary>
        /// проверяем, отозвали сертификат или нет
        /// </summary>
        public bool isCertificateValidAt(Certificate cert, DateTime at, out int reasonCode)
        {
            // Walks the revoked entries and acts on each one whose serial matches the
            // certificate's in both length and bytes. A matching entry revoked after 'at' stops
            // the walk and keeps the current result. Hold (6) sets retcode 0x11 and removeFromCRL
            // (8) sets 0x10; both let the walk continue, so a later match overwrites them. Any
            // other reason sets 0x31 and stops. The result is true only when the low bit is clear:
            // not listed or removeFromCRL gives true, while hold or any other reason gives false.
            Pointer ptr;
            int length;

            byte[] retval = cert.getSerial();
            int retlen = retval.Length;
            byte retcode = 0;

            // reasonCode stays -1 when no matching entry was processed. If the first search fails,
            // the loop never runs and the result is true.
            reasonCode = -1;

            // RevokedCertificates ::= SEQUENCE OF SEQUENCE {
            //      serial        CertificateSerialNumber,
            //      revocationDate   Time,
            //      extensions    optional
            // SEQUENCE OF Entry Extensions
            //          [0] IMPLICIT Extensions OPTIONAL }
            // CRLReason ::= ENUMERATED {
            //      unspecified             (0),
            //      keyCompromise           (1),
            //      cACompromise            (2),
            //      affiliationChanged      (3),
            //      superseded              (4),
            //      cessationOfOperation    (5),
            //      certificateHold         (6),
            //           value 7 is not used
            //      removeFromCRL           (8) }
            
            Ddec.DerSearchRec der = new Ddec.DerSearchRec();
            int rc = Ddec.DerFindFirstElement(crl, "SSoisstotS", out der);
            while (rc == 0) 
            {
                rc = Ddec.DerGetElementPtr(der.der, "Si", out ptr, out length);
                if (rc != 0) 
                {
                    throw new DsDataCorruptedException();
                }

                if (retlen == length && ptr.CompareTo(retval))
                {
                    DateTime revocationTime;
                    rc = Ddec.DerGetElementTime(der.der, "SiT", out revocationTime);
                    if (rc != 0) 
                    {
                        throw new DsDataCorruptedException();
                    }

                    if (revocationTime > at)
                        break;

                    reasonCode = 0;
                    // Takes the first content byte of the reason extension as the code. An entry
                    // without that extension keeps 0, which falls into the revoked branch.
                    rc = Ddec.DerGetElementPtr(der.der, "SitF2.5.29.21obQZ", out ptr, out length);
                    if (rc == 0)
                        reasonCode = ptr.Current;

                    if (reasonCode == 6)
                        // certificate on hold, can be used for verifying old signatures
                        retcode = 0x11;
                    else if (reasonCode == 8)
                        // removed from CRL, can be used for verifying old signatures
                        retcode = 0x10;
                    else 
                    {
                        // bad cert, cannot be used at all!!!
                        retcode = 0x31;
                        break;
                    }
                }
                
                rc = Ddec.DerFindNextElement(ref der);
            }

            return (retcode & 1) == 0;
        }

        /// <summary>
        /// алгоритм подписи (AlgorithmIdentifier)
        /// </summary>
        public byte[] getSignatureAlg()
        {
            Pointer ptr;
            int length;

            int rv = Ddec.DerGetElementPtr(crl, "Sss", out ptr, out length);
            if (rv != 0)
            {
                throw new CertificateException(ERR_CORRUPTED);
            }

            return ptr.Copy(length);
        }

        /// <summary>
        /// OID алгоритма подписи
        /// </summary>
        public string getSignatureAlgOid()
        {
            string retval;

            int rv = Ddec.DerGetElementOid(crl, "SsSD", out retval);
            if (rv != 0)
            {
                throw new CertificateException(ERR_CORRUPTED);
            }

            return retval;
        }

        public byte[] getSignatureAlgParams()
        {
            Pointer ptr;
            int length;

            // A parameters element of only two encoded bytes, meaning a tag with empty content, is
            // reported as null, the same as a missing one.
            int rv = Ddec.DerGetElementPtr(crl, "SsSdx", out ptr, out length);
            if (rv != 0 || length == 2)
            {
                return null;
            }

            return ptr.Copy(length);
        }

        internal void getSignedDataPtr(out Pointer sgdPtr, out int sgdSize)
        {
            // Unlike the public getters, this method and getSignaturePtr hand back positions
            // inside crl through Pointer rather than byte arrays.
            int rv = Ddec.DerGetElementPtr(crl, "Ss", out sgdPtr, out sgdSize);
            if (rv != 0)
            {
                throw new CertificateException(ERR_CORRUPTED);
            }
        }

        internal void getSignaturePtr(out Pointer sgPtr, out int sgSize)
        {
            int rv = Ddec.DerGetElementPtr(crl, "SssG", out sgPtr, out sgSize);
            if (rv != 0)
            {
                throw new CertificateException(ERR_CORRUPTED);
            }
        }

        private void refreshState()
        {
            Pointer ptr;
            int length;

            // This lookup only validates structure; a list lacking this element is rejected as
            // corrupted.
            int rv = Ddec.DerGetElementPtr(crl, "SSoisst", out ptr, out length);
            if (rv != 0)
            {
                throw new CertificateException(ERR_CORRUPTED);              
            }
            
            // Extensions are optional. When they are absent, pExtensions becomes emptyExtensions,
            // so the extension getters receive that value rather than null.
            rv = Ddec.DerGetElementPtr(crl, "SSoisstotosE0s", out ptr, out length); 
            if (rv != 0)
            {
                pExtensions = emptyExtensions;
                return;
            } 
            pExtensions = ptr.Copy(length);
        }
    }
}
