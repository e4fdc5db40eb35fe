/*
 * Wraps a PKCS#11 key store so the application can generate key pairs on a token slot, build
 * PKCS#10 certificate requests and signed certificate status-change requests, sign data into CMS
 * containers with optional time stamps, and decrypt enveloped CMS data. Subclasses supply LoginF,
 * and the key-generation, signing and decryption methods call it before they touch a private key.
 * A false result makes the method return early, with null where it returns a value, and the
 * callers above turn that null into an error code. SelectedSlot, PkSign, PkEnc and pubKey are
 * instance state shared across calls. The signing and decryption methods reset SelectedSlot from
 * the certificate they are given, key generation stores the new private key for a later DeleteKey,
 * and GetCurrentPublic hands back the last generated public key. Static helpers turn CA status
 * enums into Ukrainian display text and tag requests with a CA request id.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Windows;

using CAWebApi.Client;

using BridaVia;
using BridaVia.KeyStores;

using CAWebApi.Model.Enum;
using PrivateKeys = BridaVia.PrivateKeys;
using Algorithms = BridaVia.Algorithms;
using Transport = BridaVia.Transport;

namespace EltaRio
{
     /// <summary>
     /// Base for token-specific key managers. KStore must be assigned before any instance method
     /// that uses it, and SelectedSlot must point at the intended slot before the key-generation
     /// methods run, because they read it instead of taking a slot argument.
     /// </summary>
     public abstract class KeyManager
    {
        public static string REASONCODE_OID = "2.5.29.21";
        public static string SUBJECT_KEY_ID_OID = "2.5.29.14";

        /// <summary>
        /// Re-read from MainWindow on every access, so a change to MainWindow.baseUri affects the
        /// next request client that is created.
        /// </summary>
        static Uri baseUri { get { return MainWindow.baseUri; } }

        /// <summary>
        /// The single member has the same numeric value as ErrorCodes.ERR_KEY_BY_CERT_NOT_FOUND, so
        /// the two can be converted to each other by a cast.
        /// </summary>
        public enum ModuleError { CheckPrivateKeyLinkFail = (int)ErrorCodes.ERR_KEY_BY_CERT_NOT_FOUND }

        /// <summary>
        /// Only these three lengths pass the checks in GenerateSignKey and GenerateEncKey; any
        /// other value is rejected before a login prompt appears.
        /// </summary>
        public static readonly List<int> KeyLengthEnum = new List<int> { 191, 257, 431 };

        /// <summary>
        /// Filled by GenerateSignKey only when it is given a non-null parameter array; a later call
        /// with null reuses whatever was stored before, which may still be null.
        /// </summary>
        public byte[] SignKeyParams;
        /// <summary>
        /// Same rule as SignKeyParams, but it is filled by GenerateEncKey.
        /// </summary>
        public byte[] EncKeyParams;

        protected KeyStore KStore;
        /// <summary>
        /// Slot index used by the key-generation methods, SignRequest and DeleteKey; the signing
        /// and decryption methods overwrite it with the slot found for their certificate.
        /// </summary>
        protected int SelectedSlot;
        protected string SlotName;
        /// <summary>
        /// Last private key used or created for signing; DeleteKey removes this one when isEncKey
        /// is false.
        /// </summary>
        protected PrivateKeys.PrivateKey PkSign;
        /// <summary>
        /// Last private key used or created for encryption; DeleteKey removes this one when
        /// isEncKey is true.
        /// </summary>
        protected PrivateKeys.PrivateKey PkEnc;
        /// <summary>
        /// Public key taken from the most recent GenerateSignKey or GenerateEncKey call; whichever
        /// of the two ran last wins.
        /// </summary>
        protected byte[] pubKey;

        public static byte[] fullGostEncryptionParams = new byte[] { 48, 76, 4, 8, 65, 66, 67, 68, 69, 70, 71, 72, 4, 64, 169, 214, 235, 69, 241, 60, 112, 130, 128, 196, 150, 123, 35, 31, 94, 173, 246, 88, 235, 164, 192, 55, 41, 29, 56, 217, 107, 240, 37, 202, 78, 23, 248, 233, 114, 13, 198, 21, 180, 58, 40, 151, 95, 11, 193, 222, 163, 100, 56, 181, 100, 234, 44, 23, 159, 208, 18, 62, 109, 184, 250, 197, 121, 4 };
        public int SignKeyLength { get; set; }
        public int EncKeyLength { get; set; }

        /// <summary>
        /// Chunk size of 0x1000000 bytes (16,777,216) for feeding data into CMS updates and for
        /// reading encrypted files.
        /// </summary>
        readonly int buffLength = 0x1000000;

        protected KeyManager(string slotName)
        {
            SlotName = slotName;
        }

        /// <summary>
        /// The base returns an empty string; subclasses can override it to report an identifier for
        /// the current token.
        /// </summary>
        public virtual string GetCurrentUID()
        {
            return "";
        }

        /// <summary>
        /// Maps each known status to its Ukrainian label; a value outside the listed cases yields
        /// the "unknown code" prefix followed by the enum's string form.
        /// </summary>
        public static string GetCertificateStatusText(CertificateStatus code)
        {
            switch (code)
            {
                case CertificateStatus.Undefined: return "Не визначений";
                case CertificateStatus.Issued: return "Виданий";
                case CertificateStatus.Blocked: return "Заблокований";
                case CertificateStatus.Renewed: return "Поновлений";
                case CertificateStatus.Revoked: return "Відкликаний";
                case CertificateStatus.Expired: return "Не дійсний";
                case CertificateStatus.Replaced: return "Замінений";
                default: return "Невідомий код " + code;
            }
        }


        /// <summary>
        /// Collects every file in the p11LibExt folder beside the executing assembly into one
        /// semicolon-separated list and hands it to KeyStorePKCS11. For example, files a.dll and
        /// b.dll give "...\p11LibExt\a.dll;...\p11LibExt\b.dll;", with a trailing semicolon. A
        /// missing folder, an empty folder and any constructor failure all surface as the same
        /// ERR_BAD_PKCS11DLL, and the original exception is not kept.
        /// </summary>
        public static KeyStorePKCS11 CreateKeyStore()
        {
            KeyStorePKCS11 tempKstore = null;
            string libs = "";
            string utilitiesDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            bool checkLibDir = Directory.Exists(utilitiesDir + "\\p11LibExt");

            if (!checkLibDir)
            {
                throw new CryptoModuleException(ErrorCodes.ERR_BAD_PKCS11DLL);
            }


            // Takes every file whatever its extension, so any non-library file placed in the
            // folder also ends up in the list.
            foreach (string fileName in Directory.EnumerateFiles(utilitiesDir + "\\p11LibExt", "*.*"))
            {
                libs = libs + fileName + ";";
            }
            if (libs == "")
            {
                throw new CryptoModuleException(ErrorCodes.ERR_BAD_PKCS11DLL);
            }
            try
            {
                tempKstore = new KeyStorePKCS11(libs);
            }
            catch (Exception)
            {
                throw new CryptoModuleException(ErrorCodes.ERR_BAD_PKCS11DLL);
            }

            return tempKstore;
        }

        /// <summary>
        /// Maps each request status to its Ukrainian label; unlisted values produce the "unknown
        /// code" prefix followed by the value.
        /// </summary>
        public static string GetRequestStatusText(RequestStatus code)
        {
            switch (code)
            {
                case RequestStatus.Unknown: return "Не визначено";
                case RequestStatus.NotFound: return "Не знайдено";
                case RequestStatus.NotCompleted: return "Не завершено";
                case RequestStatus.Received: return "Отримано";
                case RequestStatus.Processing: return "На обробці";
                case RequestStatus.Refused: return "Відхилено";
                case RequestStatus.WaitConfirmation: return "Очікується підтвердження";
                case RequestStatus.CompletedWaitPublication: return "Завершено. Очікується опублікування";
                case RequestStatus.Certified: return "Засвідчено";
                case RequestStatus.CompletedNotPublicated: return "Завершено. Не опубліковано";
                default: return "Невідомий код " + code;
            }
        }

        /// <summary>
        /// Returns a Ukrainian noun for the requested action; Unspecified and any unlisted reason
        /// give the same word.
        /// </summary>
        public static string ReasonCodeToStr(CRLRequestReason code)
        {
            switch (code)
            {
                case CRLRequestReason.Unspecified: return "скасування";
                case CRLRequestReason.CertificateHold: return "блокування";
                case CRLRequestReason.RemoveFromCRL: return "поновлення";
                case CRLRequestReason.Reissue: return "перевидачу";
                default: return "скасування";
            }
        }

        /// <summary>
        /// Asks the CA web API for the request's status, using the proxy from the main window's
        /// settings. Any failure, including network errors, is reported as Unknown, so the caller
        /// always gets a label and never an exception from the call itself.
        /// </summary>
        public static string GetRequestStatus(int requestId)
        {
            RequestClient req = new RequestClient(baseUri);

            // Casts Application.Current.MainWindow to MainWindow, so this only works while the
            // application's main window is that type.
            req.Proxy = ((MainWindow)Application.Current.MainWindow).stGlobal.Config.GetSettingProxy();

            RequestStatus tempStatus;

            try
            {
                tempStatus = req.GetRequestStatus(requestId);
            }
            catch (Exception)
            {
                tempStatus = RequestStatus.Unknown;
            }

            return GetRequestStatusText(tempStatus);
        }


        /// <summary>
        /// Builds a DER SEQUENCE of the certificate serial, the given time and a nested SEQUENCE of
        /// two extensions: the reason code wrapped in an octet string and the certificate's subject
        /// key identifier. It then signs the encoding as attached CMS with the same certificate.
        /// The result is null if the user declines the PIN prompt, because GetSignedData returns
        /// null in that case.
        /// </summary>
        public byte[] GenerateCertChangeStatusRequest(Certificate cert, byte reasonCode, DateTime dt, string labelToShow)
        {
            DerEncoder DER = new DerEncoder();
            DER.SeqBegin();
            byte[] serial = cert.getSerial();
            DER.addObject(serial);
            DER.addTime(dt);
            //entryExtension
            DER.SeqBegin();
            DER.SeqBegin();
            DER.addOid(REASONCODE_OID);
            DER.OctetBegin();
            // The reason code travels as a single byte under tag 10, so only values 0–255 fit.
            DER.addSpecific(10, new byte[] { reasonCode });
            DER.OctetEnd();
            DER.SeqEnd();
            DER.SeqBegin();
            DER.addOid(SUBJECT_KEY_ID_OID);
            DER.OctetBegin();
            DER.addOctets(cert.getSubjectKeyIdentifier());
            DER.OctetEnd();
            DER.SeqEnd();
            DER.SeqEnd();
            //Закриваємо послідовність
            DER.SeqEnd();
            // GetSignedData also sets SelectedSlot to the slot that holds this certificate.
            return GetSignedData(DER.getEncoded(), true, cert, labelToShow, false, false, "Підписати запит");
        }

        /// <summary>
        /// Generates a new key from the old certificate's template and carries its subject,
        /// selected directory attributes, key usage, e-mail and stamp EKU over into a new request.
        /// Key-store out-of-memory conditions become ERR_TOKEN_MEMORY, other generation failures
        /// become ERR_GEN_KEY, and a declined login becomes ERR_CANCELED_BY_USER.
        /// </summary>
        public Pkcs10Request GenerateCertReIssueRequest(Certificate cert, bool toDev)
        {
            Pkcs10Request csr;
            try
            {
                csr = GenerateKeyByCert(cert, toDev);
            }
            catch (KeyStorePkcs11Exception ex)
            {
                // The Pkcs11 exception reports a full token only through the message of its inner
                // exception, so that text is compared directly.
                if (ex.InnerException.Message == "DEVICE_MEMORY")
                {
                    throw new CryptoModuleException(ErrorCodes.ERR_TOKEN_MEMORY);
                }
                else
                {
                    throw new CryptoModuleException(ErrorCodes.ERR_GEN_KEY, ex);
                }
            }
            catch (KeyStoreNoMemoryException)
            {
                throw new CryptoModuleException(ErrorCodes.ERR_TOKEN_MEMORY);
            }
            catch (Exception ex)
            {
                throw new CryptoModuleException(ErrorCodes.ERR_GEN_KEY, ex);
            }

            // GenerateKeyByCert returns null only when LoginF returns false, which is why null is
            // treated as a user cancellation rather than a failure.
            if (csr == null)
            {
                throw new CryptoModuleException(ErrorCodes.ERR_CANCELED_BY_USER);
            }

            csr.setSubjectDN(cert.getSubjectDN());

            // Each directory attribute is read inside its own try so that a missing or unreadable
            // attribute is simply skipped; the same OIDs are written by GenRequest from the
            // EDRPOU, DRFO and UNDR keys and by the toDev branch from the slot serial.
            string params2Add = null;
            string tempOidVal = null;
            try
            {
                params2Add = cert.getDirectoryAttribute("1.2.804.2.1.1.1.11.1.4.2.1");
            }
            catch
            { }
            if (!string.IsNullOrEmpty(params2Add)) { csr.addDirectoryAttribute("1.2.804.2.1.1.1.11.1.4.2.1", params2Add); }

            try
            {
                tempOidVal = cert.getDirectoryAttribute("1.2.804.2.1.1.1.11.1.4.1.1");
            }
            catch
            { }
            if (!string.IsNullOrEmpty(tempOidVal)) { csr.addDirectoryAttribute("1.2.804.2.1.1.1.11.1.4.1.1", tempOidVal); }

            tempOidVal = null;
            try
            {
                tempOidVal = cert.getDirectoryAttribute("1.2.804.2.1.1.1.11.1.4.11.1");
            }
            catch
            { }
            if (!string.IsNullOrEmpty(tempOidVal)) { csr.addDirectoryAttribute("1.2.804.2.1.1.1.11.1.4.11.1", tempOidVal); }

            params2Add = null;
            try
            {
                params2Add = cert.getDirectoryAttribute("1.2.804.2.1.1.1.11.1.4.7.1");
            }
            catch
            { }

            if (!string.IsNullOrEmpty(params2Add)) { csr.addDirectoryAttribute("1.2.804.2.1.1.1.11.1.4.7.1", params2Add); }

            // The key usage is copied unchanged, so the new key keeps the sign or encryption role
            // that GenerateKeyByCert inferred from the same value.
            csr.addExtensionKu(cert.getKu());

            string eMail = null;
            try
            {
                eMail = cert.getEMail();
            }
            catch
            {
                ;
            }
            if (!string.IsNullOrEmpty(eMail))
            {
                csr.addExtensionRfc822Name(eMail);
            }

            // The stamp EKU is carried over only if the old certificate had it; no other EKU from
            // the old certificate is copied.
            bool isEkuPresent = false;
            if (cert.isEkuPresent("1.2.804.2.1.1.1.3.9"))
            {
                isEkuPresent = true;
            }

            string ekuValue = "";

            if (isEkuPresent) { ekuValue = "1.2.804.2.1.1.1.3.9"; }

            // Same device marking as in GenRequest: a fixed extension, the slot's serial as a
            // directory attribute, and an extra EKU OID. For example, a stamp certificate with
            // toDev gives the EKU list "1.2.804.2.1.1.1.3.9,1.3.6.1.4.1.19398.1.1.8.23".
            if (toDev)
            {
                csr.addExtension("1.3.6.1.5.5.7.1.3", true, new byte[] {
                    0x30, 0x0A, 0x30, 0x08, 0x06, 0x06, 0x04, 0x00, 0x8E, 0x46, 0x01, 0x04
                });

                // Reads SelectedSlot, which GenerateKeyByCert used for the new key, so the serial
                // belongs to the token holding that key.
                SlotInfo SlInfo = KStore.getSlotInfo(SelectedSlot);
                csr.addDirectoryAttribute("1.2.804.2.1.1.1.11.1.4.7.1", SlInfo.serial);

                if (ekuValue != "") { ekuValue += ","; }
                ekuValue += "1.3.6.1.4.1.19398.1.1.8.23";

            }
            if (ekuValue != "") { csr.addExtensionEku(false, ekuValue); }

            csr.addExtensionSubjectKeyId();
            return csr;
        }

        /// <summary>
        /// Signs the encoded request as attached CMS with the old certificate, via GetSignedData,
        /// which also moves SelectedSlot to that certificate's slot.
        /// </summary>
        public byte[] SignReissueReq(Pkcs10Request req, Certificate cert, DateTime dt, string labelToShow)
        {
            return GetSignedData(req.getEncoded(), true, cert, labelToShow, false, false, "Підписати запит");
        }


        /// <summary>
        /// Validates the length, stores it and the optional parameters, generates a signing key on
        /// SelectedSlot, and builds the request from the subject data. It then parses the request's
        /// certificate-form encoding to pull out the public key for GetCurrentPublic. Null from
        /// GenKey, meaning the login was declined, surfaces as ERR_GEN_KEY.
        /// </summary>
        public virtual Pkcs10Request GenerateSignKey(int signKLength, byte[] signKPamars, Dictionary<string, string> data, bool toDev)
        {
            if ((!KeyLengthEnum.Contains(signKLength)))
            {
                throw new CryptoModuleException(ErrorCodes.ERR_WRONG_SIGNKEY_LENGTH);
            }
            else
            {
                SignKeyLength = signKLength;
            }
            if (signKPamars != null)
            {
                // Copies the array so that later changes by the caller do not alter the stored
                // parameters.
                SignKeyParams = new byte[signKPamars.Length];
                Array.Copy(signKPamars, SignKeyParams, signKPamars.Length);

            }
            PkSign = GenKey(SelectedSlot, SlotName, false, SignKeyLength, SignKeyParams);
            if (PkSign == null)
            {
                throw new CryptoModuleException(ErrorCodes.ERR_GEN_KEY);
            }
            Pkcs10Request csr = GenRequest(PkSign, data, false, toDev);
            Certificate cert = new Certificate(csr.getEncodedAsCert());
            pubKey = cert.getPublicKey();
            return csr;
        }

        /// <summary>
        /// Mirrors GenerateSignKey for the encryption key: it uses its own length and parameter
        /// fields, stores the key in PkEnc and passes toEnc=true so that GenRequest writes the
        /// encryption key usage.
        /// </summary>
        public virtual Pkcs10Request GenerateEncKey(int encKLength, byte[] encKPamars, Dictionary<string, string> data, bool toDev)
        {
            if ((!KeyLengthEnum.Contains(encKLength)))
            {
                throw new CryptoModuleException(ErrorCodes.ERR_WRONG_ENCKEY_LENGTH);
            }
            else
            {
                EncKeyLength = encKLength;
            }
            if (encKPamars != null)
            {
                EncKeyParams = new byte[encKPamars.Length];
                Array.Copy(encKPamars, EncKeyParams, encKPamars.Length);
            }
            PkEnc = GenKey(SelectedSlot, SlotName, true, EncKeyLength, EncKeyParams);
            if (PkEnc == null)
            {
                throw new CryptoModuleException(ErrorCodes.ERR_GEN_KEY);
            }
            Pkcs10Request csr = GenRequest(PkEnc, data, true, toDev);
            Certificate cert = new Certificate(csr.getEncodedAsCert());
            pubKey = cert.getPublicKey();
            return csr;
        }

        /// <summary>
        /// Logs in to the slot, then asks the key store to create a private key labelled with a
        /// role prefix and a time-derived hex suffix, passing a fixed algorithm OID. Null means the
        /// login was not completed.
        /// </summary>
        protected virtual PrivateKeys.PrivateKey GenKey(int slot, string labelToShow, bool toEnc, int keyLength, byte[] keyParams)
        {
            if (!LoginF(slot, Convert.ToString(labelToShow), "Генерація ключа", ""))
            {
                return null;
            }
            else
            {
                string label = toEnc ? "dstuEnc_" : "dstuSign_";
                DateTime dt = DateTime.Now;
                // The suffix folds the 64-bit tick count into 32 bits by XORing its high and low
                // halves. For example, ticks 0x0000000100000002 give 1 ^ 2 = 3, so the label is
                // "dstuSign_3". Two keys made within the same tick can therefore get the same
                // label.
                uint t = (uint)(dt.Ticks >> 32);
                t = t ^ (uint)dt.Ticks;
                label += Convert.ToString(t, 16);
                return KStore.generatePrivateKey(slot, label, toEnc, "1.2.804.2.1.1.1.1.3.1.1", keyLength, keyParams);
            }
        }

        /// <summary>
        /// Removes entries whose values are null or empty. The keys are gathered first because
        /// removing from a Dictionary while enumerating it throws InvalidOperationException.
        /// </summary>
        private static void DeleteEmpty(Dictionary<string, string> dict)
        {
            List<string> arr = new List<string>();
            foreach (KeyValuePair<string, string> entry in dict)
            {
                if (string.IsNullOrEmpty(entry.Value))
                    arr.Add(entry.Key);
            }
            foreach (var s in arr)
                dict.Remove(s);
        }

        /// <summary>
        /// Generates a key from the certificate's template on SelectedSlot and stores it as PkEnc
        /// or PkSign depending on the key usage. A declined login returns null; a null key from the
        /// store throws ERR_GEN_KEY.
        /// </summary>
        public virtual Pkcs10Request GenerateKeyByCert(Certificate cert, bool tDev)
        {
            if (!LoginF(SelectedSlot, SlotName, "Перевидача сертифіката", ""))
            {
                return null;
            }
            bool toEnc = false;
            // Any of bits 8, 16 or 32 marks the key as an encryption key. For example, key usage 8
            // gives 8 & 56 = 8, so the key is stored as an encryption key, while 192 gives 192 &
            // 56 = 0, so it is stored as a signing key. These are the same two values that
            // GenRequest writes.
            if ((cert.getKu() & 56) != 0)
            { toEnc = true; }
            PrivateKeys.PrivateKey pk = KStore.generatePrivateKeyByTemplate(SelectedSlot, SlotName, cert);
            if (pk == null)
            {
                throw new CryptoModuleException(ErrorCodes.ERR_GEN_KEY);
            }
            if (toEnc)
            {
                PkEnc = pk;
            }
            else
            {
                PkSign = pk;
            }
            // Null subject data makes GenRequest return a bare request, so the subject and
            // extensions are added afterwards by GenerateCertReIssueRequest.
            return GenRequest(pk, null, toEnc, tDev);
        }

        /// <summary>
        /// Turns the subject dictionary into a PKCS#10 request for the key. With null data the
        /// request carries only the key, with no subject, key usage or key identifier. Otherwise it
        /// strips empty values from the caller's dictionary, maps known keys to subject names,
        /// attributes and extensions, and ignores unknown keys.
        /// </summary>
        public Pkcs10Request GenRequest(PrivateKeys.PrivateKey pk, Dictionary<string, string> data, bool toEnc, bool toDev)
        {
            Pkcs10Request csr = new Pkcs10Request(pk);
            bool isStamp = false;
            if (data == null)
            {
                return csr;
            }

            // This changes the dictionary the caller passed in; after the call it no longer holds
            // the empty entries.
            DeleteEmpty(data);

            foreach (KeyValuePair<string, string> entry in data)
            {
                switch (entry.Key)
                {
                    case "CN":
                        csr.addSubjectName("CN", entry.Value);
                        break;
                    case "C":
                        csr.addSubjectName("C", entry.Value);
                        break;
                    case "O":
                        csr.addSubjectName("O", entry.Value);
                        break;
                    case "OU":
                        csr.addSubjectName("OU", entry.Value);
                        break;
                    case "SERIALNUMBER":
                        csr.addSubjectName("2.5.4.5", entry.Value);
                        break;
                    case "email":
                        csr.addExtensionRfc822Name(entry.Value);
                        break;
                    case "isStamp":
                        // The stamp EKU is added only for the exact lowercase string "true".
                        if (entry.Value == "true")
                        {
                            isStamp = true;
                        }
                        break;
                    case "SN":
                        csr.addSubjectName("SN", entry.Value);
                        break;
                    case "G":
                        csr.addSubjectName("G", entry.Value);
                        break;
                    case "T":
                        csr.addSubjectName("T", entry.Value);
                        break;
                    default:
                        break;
                }
            }

            // Precondition: data must hold a non-empty "L", and also a non-empty "ST" unless L is
            // one of the two listed cities, because DeleteEmpty has already removed empty entries
            // and the indexer throws KeyNotFoundException for a missing key.
            if ((data["L"] == "Київ") || (data["L"] == "Севастополь"))
            {
                csr.addSubjectName("L", data["L"]);
            }
            else
            {
                csr.addSubjectName("L", data["L"]);
                csr.addSubjectName("ST", data["ST"]);
            }

            if (data.ContainsKey("EDRPOU")) { csr.addDirectoryAttribute("1.2.804.2.1.1.1.11.1.4.2.1", data["EDRPOU"]); }
            if (data.ContainsKey("DRFO")) { csr.addDirectoryAttribute("1.2.804.2.1.1.1.11.1.4.1.1", data["DRFO"]); }
            if (data.ContainsKey("UNDR")) { csr.addDirectoryAttribute("1.2.804.2.1.1.1.11.1.4.11.1", data["UNDR"]); }

            // Key usage 8 for encryption keys and 192 for signing keys; GenerateKeyByCert and
            // SignRequest rely on these same values to tell the roles apart.
            if (toEnc)
            {
                csr.addExtensionKu(8);
            }
            else
            {
                csr.addExtensionKu(192);
            }

            csr.addExtensionSubjectKeyId();

            string ekuValue = "";
            if (isStamp) { ekuValue = "1.2.804.2.1.1.1.3.9"; }

            // In device mode the request gets a fixed extension, the token's serial under the
            // directory attribute OID that GenerateCertReIssueRequest also copies, and an extra
            // EKU appended after the stamp EKU, separated by a comma.
            if (toDev)
            {
                csr.addExtension("1.3.6.1.5.5.7.1.3", true, new byte[] {
                    0x30, 0x0A, 0x30, 0x08, 0x06, 0x06, 0x04, 0x00, 0x8E, 0x46, 0x01, 0x04
                });

                SlotInfo SlInfo = KStore.getSlotInfo(SelectedSlot);
                csr.addDirectoryAttribute("1.2.804.2.1.1.1.11.1.4.7.1", SlInfo.serial);

                if (ekuValue != "") { ekuValue += ","; }
                ekuValue += "1.3.6.1.4.1.19398.1.1.8.23";
            }

            if (ekuValue != "") { csr.addExtensionEku(false, ekuValue); }

            return csr;
        }

        /// <summary>
        /// Adds the CA request id and user type as one attribute in the form "id;type;". For
        /// example, id 15 and type 2 give "15;2;". A negative id leaves the request untouched.
        /// </summary>
        public static Pkcs10Request InsertCARequestIdAndUserType(Pkcs10Request request, int CaRequestId, int userType)
        {
            if (CaRequestId > -1)
            {
                string tempAttr = CaRequestId.ToString() + ";" + userType.ToString() + ";";
                request.addDirectoryAttribute("1.3.6.1.4.1.27990.2.6.4", tempAttr);
            }
            return request;
        }

        /// <summary>
        /// Same attribute as InsertCARequestIdAndUserType, with a fixed 0 in the type position and
        /// the serial appended. For example, id 15 and serial "A1" give "15;0;A1;".
        /// </summary>
        public static Pkcs10Request InsertCARequestIdAndSerial(Pkcs10Request request, int CaRequestId, string serial)
        {
            if (CaRequestId > -1)
            {
                string tempAttr = CaRequestId.ToString() + ";" + 0 + ";" + serial + ";";
                request.addDirectoryAttribute("1.3.6.1.4.1.27990.2.6.4", tempAttr);
            }
            return request;
        }



        /// <summary>
        /// Signs an existing request as attached CMS with the first certificate found on
        /// SelectedSlot, then records that certificate's private key as PkSign when the request's
        /// key usage is 192 and as PkEnc otherwise. A null request or a declined login returns
        /// null, and token errors become ERR_TOKEN_DISCONNECTED.
        /// </summary>
        public byte[] SignRequest(Pkcs10Request request, string labelToShow)
        {
            if (request != null)
            {
                CmsAdvanced cms = new CmsAdvanced(true, new Algorithms.InternationalAlgFactory());
                // The key usage is read by parsing the request's certificate-form encoding,
                // because that is how the Certificate type exposes it.
                byte reqKeyUsage = new Certificate(request.getEncodedAsCert()).getKu();
                // The certificate list is fetched before the login prompt, so an empty list fails
                // here with an indexing exception that the TokenException handler below does not
                // catch.
                Certificate cert = KStore.getCertificates(SelectedSlot, true, 0, null)[0];
                byte certKeyUsage = cert.getKu();
                try
                {
                    if (!(LoginF(SelectedSlot, labelToShow, "Підпис запиту на ключ", "")))
                    {
                        return null;
                    }
                    cms.addSigner
                        (cert.getEncoded(),
                        KStore.getPrivateKey(SelectedSlot, cert));
                    if (reqKeyUsage == 192)
                    {
                        PkSign = KStore.getPrivateKey(SelectedSlot, cert);
                    }
                    else
                    {
                        PkEnc = KStore.getPrivateKey(SelectedSlot, cert);
                    }

                    cms.update(request.getEncoded());
                    return cms.getEncoded();
                }
                catch (BridaVia.Pkcs11.TokenException e)
                {
                    throw new CryptoModuleException(ErrorCodes.ERR_TOKEN_DISCONNECTED, e);
                }
            }
            return null;
        }

        /// <summary>
        /// Finds the slot holding the certificate, logs in, signs the data in one update, and
        /// optionally time-stamps the signature using the TSP URL and proxy from the application
        /// settings. Network and socket errors during time-stamping become ERR_WRONG_TSP_URL. A
        /// declined login returns null. Passing addCerts=true throws NotSupportedException, and it
        /// does so only after the signing and time-stamping have already been done.
        /// </summary>
        public byte[] GetSignedData(byte[] data, bool isAttached, Certificate cer, string labelToShow, bool addCerts, bool addTimeStamp, string pinHeader = "Підписати документ")
        {
            // Overwrites the shared SelectedSlot, so later calls such as DeleteKey or SignRequest
            // act on this certificate's slot.
            SelectedSlot = KStore.findSlot(cer);

            if (!(LoginF(SelectedSlot, labelToShow, pinHeader, "Вибраний ключ на носії")))
            {
                return null;
            }

            PrivateKeys.PrivateKey pk = KStore.getPrivateKey(SelectedSlot, cer);
            CmsAdvanced cmsAdvanced = new CmsAdvanced(isAttached, new Algorithms.InternationalAlgFactory());

            cmsAdvanced.addSigner(cer.getEncoded(), pk);

            cmsAdvanced.update(data);

            if (addTimeStamp)
            {
                // Unlike the other two signing overloads, this one always uses the configured TSP
                // URL and never the TSA address from the certificate.
                string proxyHost = ((MainWindow)Application.Current.MainWindow).stGlobal.Config.ProxyHost;
                Int32 proxyPort = ((MainWindow)Application.Current.MainWindow).stGlobal.Config.ProxyPort;
                string proxyUser = ((MainWindow)Application.Current.MainWindow).stGlobal.Config.ProxyLogin;
                string proxyPass = ((MainWindow)Application.Current.MainWindow).stGlobal.Config.ProxyPass;
                string tspAddr = ((MainWindow)Application.Current.MainWindow).stGlobal.Config.TSPServerUrl; ;

                //Implementing HTTP client
                Transport.HttpTransport httpClient = new Transport.HttpTransport(proxyHost, Convert.ToInt32(proxyPort), proxyUser, proxyPass);

                cmsAdvanced.setSignatureTimeStampServer(httpClient, tspAddr);
                try
                {
                    cmsAdvanced.ensureTimeStamped();
                }
                catch (System.Net.Sockets.SocketException)
                {
                    throw new CryptoModuleException(ErrorCodes.ERR_WRONG_TSP_URL);
                }
                catch (System.Net.WebException)
                {
                    throw new CryptoModuleException(ErrorCodes.ERR_WRONG_TSP_URL);
                }
            }

            if (addCerts)
            {
                throw new NotSupportedException();
            }

            return cmsAdvanced.getEncoded();
        }

        /// <summary>
        /// Adds the certificate as one more signer to an existing CMS and feeds it the content
        /// again: the embedded content when the CMS is attached, otherwise a copy of data. The
        /// content goes in in chunks of buffLength bytes. Exceptions thrown while adding the signer
        /// or feeding data are replaced by their inner exception when one exists, so the caller
        /// sees the underlying cause.
        /// </summary>
        public byte[] GetSecondSignedData(CmsAdvanced cmsAdvanced, byte[] data, bool isAttached, Certificate cer, string labelToShow, bool addCerts, bool addTimeStamp)
        {
            SelectedSlot = KStore.findSlot(cer);

            if (!(LoginF(SelectedSlot, labelToShow, "Підписати документ", "Вибраний ключ на носії")))
            {
                return null;
            }

            try
            {
                PrivateKeys.PrivateKey pk = KStore.getPrivateKey(SelectedSlot, cer);
                cmsAdvanced.addSigner(cer.getEncoded(), pk);
            }
            catch (Exception exTemp)
            {
                Exception ex = exTemp.InnerException;
                if (ex != null)
                {
                    exTemp = ex;
                }
                throw exTemp;
            }


            byte[] buff;

            // Attached content is taken from the CMS itself, so data is not read on this path and
            // may be null; on the detached path data must not be null.
            if (cmsAdvanced.isContentAttached())
            {
                buff = cmsAdvanced.getContent();
            }
            else
            {
                buff = new byte[data.Length];
                Array.Copy(data, 0, buff, 0, buff.Length);
            }

            int datalen = 0;

            byte[] block = new byte[buffLength];
            try
            {
                while (datalen < buff.Length)
                {
                    // The strict comparison sends an exact final chunk through the else branch.
                    // For example, 40 MiB of content gives two full 16 MiB updates and then an 8
                    // MiB final chunk, while exactly 16 MiB gives a single final chunk of 16 MiB.
                    if (datalen + buffLength < buff.Length)
                    {
                        Array.Copy(buff, datalen, block, 0, buffLength);
                        // The same block array is reused for every full chunk, so it is
                        // overwritten by the next copy after each update.
                        cmsAdvanced.update(block);
                        datalen = datalen + buffLength;
                    }
                    else
                    {
                        byte[] finalblock = new byte[buff.Length - datalen];
                        Array.Copy(buff, datalen, finalblock, 0, buff.Length - datalen);
                        cmsAdvanced.update(finalblock);
                        datalen = datalen + (buff.Length - datalen);
                    }
                }

            }
            catch (Exception exTemp)
            {
                Exception ex = exTemp.InnerException;
                if (ex != null)
                {
                    exTemp = ex;
                }
                throw exTemp;
            }

            if (addTimeStamp)
            {
                string proxyHost = ((MainWindow)Application.Current.MainWindow).stGlobal.Config.ProxyHost;
                Int32 proxyPort = ((MainWindow)Application.Current.MainWindow).stGlobal.Config.ProxyPort;
                string proxyUser = ((MainWindow)Application.Current.MainWindow).stGlobal.Config.ProxyLogin;
                string proxyPass = ((MainWindow)Application.Current.MainWindow).stGlobal.Config.ProxyPass;

                // The certificate's first TSA address takes priority; the configured TSP URL is
                // used only when the certificate gives none or an empty one.
                string tspAddr = cer.getTSAServer(0);

                if (string.IsNullOrEmpty(tspAddr))
                {
                    tspAddr = ((MainWindow)Application.Current.MainWindow).stGlobal.Config.TSPServerUrl;
                }

                //Implementing HTTP client
                Transport.HttpTransport httpClient = new Transport.HttpTransport(proxyHost, Convert.ToInt32(proxyPort), proxyUser, proxyPass);

                cmsAdvanced.setSignatureTimeStampServer(httpClient, tspAddr);
                try
                {
                    cmsAdvanced.ensureTimeStamped();
                }
                catch (System.Net.Sockets.SocketException)
                {
                    throw new CryptoModuleException(ErrorCodes.ERR_WRONG_TSP_URL);
                }
                catch (System.Net.WebException)
                {
                    throw new CryptoModuleException(ErrorCodes.ERR_WRONG_TSP_URL);
                }
                catch (UriFormatException)
                {
                    throw new CryptoModuleException(ErrorCodes.ERR_WRONG_TSP_URL);
                }
                catch (Exception)
                {
                    throw new Exception();
                }
            }

            try
            {
                return cmsAdvanced.getEncoded();
            }
            catch (Exception exTemp)
            {
                throw exTemp;
            }
        }

        /// <summary>
        /// Stream-based variant: it creates a new CMS when none is given, adds the signer, and
        /// hashes the file stream chunk by chunk. When there is no stream, it falls back to the
        /// CMS's attached content. Time-stamping follows the same rules as GetSecondSignedData. A
        /// declined login returns null before the stream is touched.
        /// </summary>
        public byte[] GetSignedData(CmsAdvanced cmsAdvanced, FileStream fStream, bool isAttached, Certificate cer, string labelToShow, bool addCerts, bool addTimeStamp)
        {
            SelectedSlot = KStore.findSlot(cer);

            if (!(LoginF(SelectedSlot, labelToShow, "Підписати документ", "Вибраний ключ на носії")))
            {
                return null;
            }

            try
            {
                PrivateKeys.PrivateKey pk = KStore.getPrivateKey(SelectedSlot, cer);
                if (cmsAdvanced == null)
                {
                    cmsAdvanced = new CmsAdvanced(isAttached, new Algorithms.InternationalAlgFactory());
                }
                cmsAdvanced.addSigner(cer.getEncoded(), pk);
            }
            catch (Exception exTemp)
            {
                Exception ex = exTemp.InnerException;
                if (ex != null)
                {
                    exTemp = ex;
                }
                throw exTemp;
            }

            // The method takes ownership of the stream: it disposes it once reading ends or fails,
            // so the caller must not reuse it afterwards.
            if (fStream != null)
            {
                byte[] block = new byte[buffLength];
                try
                {
                    while (fStream.Position < fStream.Length)
                    {
                        int offset = fStream.Read(block, 0, buffLength);
                        // A full read passes the whole block; a shorter read is copied into an
                        // exactly sized array so that no stale bytes from an earlier read reach
                        // the CMS.
                        if (offset == buffLength)
                        {
                            cmsAdvanced.update(block);
                        }
                        else
                        {
                            byte[] finalblock = new byte[offset];
                            Array.Copy(block, 0, finalblock, 0, offset);
                            cmsAdvanced.update(finalblock);
                        }
                    }
                }
                finally
                {
                    if (fStream != null)
                    {
                        fStream.Dispose();
                    }
                }
            }
            else
            {
                byte[] buff;

                if (cmsAdvanced.isContentAttached())
                {
                    buff = cmsAdvanced.getContent();
                }
                else
                {
                    throw new CryptoModuleException(ErrorCodes.ERR_CHAIN_NOT_FOUND);
                }
                int datalen = 0;
                byte[] block = new byte[buffLength];
                try
                {
                    while (datalen < buff.Length)
                    {
                        if (datalen + buffLength < buff.Length)
                        {
                            Array.Copy(buff, datalen, block, 0, buffLength);
                            cmsAdvanced.update(block);
                            datalen = datalen + buffLength;
                        }
                        else
                        {
                            byte[] finalblock = new byte[buff.Length - datalen];
                            Array.Copy(buff, datalen, finalblock, 0, buff.Length - datalen);
                            cmsAdvanced.update(finalblock);
                            datalen = datalen + (buff.Length - datalen);
                        }
                    }
                }
                catch (Exception exTemp)
                {
                    Exception ex = exTemp.InnerException;
                    if (ex != null)
                    {
                        exTemp = ex;
                    }
                    throw exTemp;
                }
            }

            if (addTimeStamp)
            {
                string proxyHost = ((MainWindow)Application.Current.MainWindow).stGlobal.Config.ProxyHost;
                Int32 proxyPort = ((MainWindow)Application.Current.MainWindow).stGlobal.Config.ProxyPort;
                string proxyUser = ((MainWindow)Application.Current.MainWindow).stGlobal.Config.ProxyLogin;
                string proxyPass = ((MainWindow)Application.Current.MainWindow).stGlobal.Config.ProxyPass;
                string tspAddr = cer.getTSAServer(0);
                if (string.IsNullOrEmpty(tspAddr))
                {
                    tspAddr = ((MainWindow)Application.Current.MainWindow).stGlobal.Config.TSPServerUrl;
                }
                //Implementing HTTP client
                Transport.HttpTransport httpClient = new Transport.HttpTransport(proxyHost, Convert.ToInt32(proxyPort), proxyUser, proxyPass);
                cmsAdvanced.setSignatureTimeStampServer(httpClient, tspAddr);
                try
                {
                    cmsAdvanced.ensureTimeStamped();
                }
                catch (System.Net.Sockets.SocketException)
                {
                    throw new CryptoModuleException(ErrorCodes.ERR_WRONG_TSP_URL);
                }
                catch (System.Net.WebException)
                {
                    throw new CryptoModuleException(ErrorCodes.ERR_WRONG_TSP_URL);
                }
                catch (UriFormatException)
                {
                    throw new CryptoModuleException(ErrorCodes.ERR_WRONG_TSP_URL);
                }
                catch (Exception)
                {
                    throw new Exception();
                }
            }

            try
            {
                return cmsAdvanced.getEncoded();
            }
            catch (Exception exTemp)
            {
                throw exTemp;
            }
        }


        /// <summary>
        /// Decrypts the enveloped CMS in memory for the given recipient index with the
        /// certificate's private key. A declined login returns null, and a DsException from
        /// decryption becomes ERR_USAGE_KEY.
        /// </summary>
        public byte[] DecryptAttachedData(CmsEnveloped cms, int recipientIndex, Certificate cer, string labelToShow)
        {
            SelectedSlot = KStore.findSlot(cer);

            if (!(LoginF(SelectedSlot, labelToShow, "Розшифрувати документ", "Ключ на носії")))
            {
                return null;
            }
            PrivateKeys.PrivateKey pk = KStore.getPrivateKey(SelectedSlot, cer);

            byte[] decrBuff = new byte[0];
            try
            {
                decrBuff = cms.decrypt(recipientIndex, pk, new Algorithms.InternationalAlgFactory());
            }
            catch (DsException e)
            {
                throw new CryptoModuleException(ErrorCodes.ERR_USAGE_KEY, e);
            }
            return decrBuff;
        }

        /// <summary>
        /// Streams the encrypted file through a content decryptor into a newly created output file,
        /// page by page. A declined login returns without creating any file, and a failure to build
        /// the decryptor becomes ERR_USAGE_KEY. Both files are closed by the using blocks even if
        /// decryption throws.
        /// </summary>
        public void DecryptDetachedData(CmsEnveloped cms, int recipientIndex, Certificate cer, string encFilePath, string decFilePath, string labelToShow)
        {
            SelectedSlot = KStore.findSlot(cer);

            if (!(LoginF(SelectedSlot, labelToShow, "Розшифрувати документ", "Ключ на носії")))
            {
                return;
            }
            PrivateKeys.PrivateKey pk = KStore.getPrivateKey(SelectedSlot, cer);

            Algorithms.ContentEncryptionAlg dec = null;
            try
            {
                dec = cms.newContentDecryptor(recipientIndex, pk, new Algorithms.InternationalAlgFactory());
            }
            catch (Exception)
            {
                throw new CryptoModuleException(ErrorCodes.ERR_USAGE_KEY);
            }

            using (FileStream encFile = File.OpenRead(encFilePath))
            {
                using (FileStream decFile = File.Create(decFilePath))
                {
                    long fileLength = encFile.Length;
                    long remainingLength = 0;

                    byte[] buff = new byte[buffLength + 64];   // room for the last block (Kalyna's up to 64 bytes) that decryptFinal writes after a full page

                    int decLength;

                    int mod = 0;

                    int offset = 0;

                    while (remainingLength < fileLength)
                    {
                        offset = encFile.Read(buff, 0, buffLength);
                        remainingLength = remainingLength + offset;
                        // Only whole 16-byte blocks go to decrypt; the remainder is left in buff
                        // at offset for decryptFinal. For example, a last read of 100 bytes
                        // decrypts 96 and passes the final 4 at offset 96.
                        mod = offset % 16;
                        offset = offset - mod;
                        dec.decrypt(buff, 0, offset, out decLength);
                        decFile.Write(buff, 0, decLength);
                    }
                    // For an empty file the loop never runs, so decryptFinal is called with offset
                    // 0 and length 0.
                    dec.decryptFinal(buff, offset, mod, out decLength);
                    decFile.Write(buff, offset, decLength);
                }
            }
        }


        /// <summary>
        /// Deletes the last stored encryption or signing key from SelectedSlot. Key-store PKCS#11
        /// errors become ERR_TOKEN_DISCONNECTED, and every other failure becomes
        /// ERR_SLOT_NOT_FOUND.
        /// </summary>
        public virtual void DeleteKey(bool isEncKey)
        {
            try
            {
                KStore.deleteKeyEntry(SelectedSlot, (isEncKey) ? PkEnc : PkSign);
            }
            catch (KeyStorePkcs11Exception e)
            {
                throw new CryptoModuleException(ErrorCodes.ERR_TOKEN_DISCONNECTED, e);
            }
            catch (Exception e)
            {
                throw new CryptoModuleException(ErrorCodes.ERR_SLOT_NOT_FOUND, e);
            }
        }

        public abstract bool DelCertificate(Certificate cert);

        public abstract bool SetCertificate(Certificate cert);

        /// <summary>
        /// Implemented by subclasses to authenticate to the slot. The base class treats false as
        /// "do not continue" and stops before using any key.
        /// </summary>
        protected abstract bool LoginF(int slot, string labelToShow, string whyLogin, string greeting);

        /// <summary>
        /// Returns the stored array itself, not a copy; it is null until GenerateSignKey or
        /// GenerateEncKey has succeeded.
        /// </summary>
        public byte[] GetCurrentPublic()
        {
            return pubKey;
        }
    }
}
