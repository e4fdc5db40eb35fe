using System;
using System.Security.Cryptography;
using System.IO;
using System.Collections.Generic;
using System.Text;
using BridaVia.Transport;
using BridaVia.Certificates;
using BridaVia.Algorithms;
using BridaVia.PrivateKeys;

namespace BridaVia.KeyStores
{
    #region KeyStorePKCS12
    /// <summary> 
    /// KeyStore storing its credentials in a PKCS#12 file. 
    /// All files are loaded into memory and changes are synchronized upon request.
    /// Each PKCS#12 file is represented as a slot, identified by its basename
    /// (lacking the '.p12' extension).
    /// The private keys are identified by their localKeyId as a raw identifier.
    /// The private keys are identified by their friendlyName as a label.
    /// In this implementation, a certificate is searched by its subjectKeyId if available, 
    /// or else by the same public key it certifies.
    /// </summary>
    public class KeyStorePKCS12 : KeyStore
    {
        CryptoAlgorithmFactory algs;
        PfxSlot[] slots = new PfxSlot[0];
        #region public
        /// <summary>
        ///  Create an empty store, with one slot.
        /// </summary>
        /// <param name="algs"></param>
        public KeyStorePKCS12(CryptoAlgorithmFactory algs)
        {
            // This constructor and the blob constructor always yield exactly one slot named
            // "default". Such a slot has no fileName, so updateSlot refuses it.
            this.algs = algs;
            addSlot(null, "default");
        }

        /// <summary>
        /// Create a store with binary contents, with one slot.
        /// </summary>
        /// <param name="pfxBlob"></param>
        /// <param name="algs"></param>
        public KeyStorePKCS12(byte[] pfxBlob, CryptoAlgorithmFactory algs)
        {
            this.algs = algs;
            addSlot(pfxBlob, "default");
        }

        /// <summary>
        /// Create a store from one or more .p12/.pfx files, using a filename mask. 
        /// Additional slots can be created from memory structures.
        /// </summary>
        /// <param name="fileMask"></param>
        /// <param name="algs"></param>
        public KeyStorePKCS12(string fileMask, CryptoAlgorithmFactory algs)
        {
            this.algs = algs;

            string directoryPart = Path.GetDirectoryName(fileMask);
            string filePart = Path.GetFileName(fileMask);

            // Without wildcards the mask is a single path that must exist. With wildcards, a mask
            // matching no files leaves the store with no slots, and findSlot on an empty id then
            // throws.
            string[] filenames = { fileMask };
            if (filePart.IndexOfAny(new char[] { '*', '?' }) >= 0)
            {
                // A mask with no directory part is searched in the current directory.
                filenames = Directory.GetFiles(String.IsNullOrEmpty(directoryPart) ? "." : directoryPart, filePart);
            }
            else
            {
                if (!File.Exists(filenames[0]))
                    throw new FileNotFoundException("", filenames[0]);
            }

            foreach (string filename in filenames)
            {
                byte[] fileData = File.ReadAllBytes(filename);
                // The file must be exactly one DER object; trailing bytes or a truncated encoding
                // are rejected before any slot is created.
                if (fileData.Length != Ddec.DerGetTotalSize(fileData))
                    throw new DsDataCorruptedException();

                int slot = addSlot(fileData, Path.GetFileNameWithoutExtension(filename));
                // Only file-backed slots get fileName, which updateSlot requires for writing back.
                slots[slot].fileName = filename;
            }
        }

        private void ensureSlot(int slot)
        {
            if (slot < 0 || slot >= slots.Length)
                throw new DsInvalidParamException();
        }
        #endregion
        #region KeyStore abstract methods implementation

        /// <summary>
        /// By public key bit length or by some other means, extract
        /// extra parameters needed for key generation.
        /// </summary>
        /// <param name="algOid"></param>
        /// <param name="publicKeyInfo"></param>
        /// <param name="keyParams"></param>
        /// <returns></returns>
        protected virtual int extractKeyGenerationParams(string algOid, byte[] publicKeyInfo, out byte[] keyParams)
        {
            keyParams = null;
            if (algOid.Equals("1.2.840.113549.1.1.1"))
            {
                byte[] modulus; Ddec.DerGetElementBuf(publicKeyInfo, "SsGSI", out modulus);
                // For RSA the modulus integer may carry a leading zero sign byte, and masking the
                // length down to a multiple of four bytes drops it. For example, a 2048-bit
                // modulus encoded in 257 bytes gives 257 & ~3 = 256, and 256 * 8 = 2048. Lengths
                // that are not a multiple of four round down in the same way.
                return (modulus.Length & (~3)) * 8;
            }
            else
            {
                // For algorithms other than RSA, the returned length is 0 and the parameters taken
                // from the public key info are the only input for key generation.
                Ddec.DerGetElementBuf(publicKeyInfo, "SSdx", out keyParams);
                return 0;
            }
        }

        /// <summary> 
        /// Explicitly create an additional slot, with a password-protected .p12/.pfx 
        /// contents kept in memory, or empty contents. 
        /// It will be possible to import keys into the new slot, for storage purposes.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="slotDescription"></param>
        /// <returns></returns>
        public int addSlot(byte[] data, string slotDescription)
        {
            int sn = slots.Length;
            // The slot is parsed before the array grows, so a parse failure leaves the slot list
            // unchanged. Slots are never removed, so an index returned here stays valid for the
            // life of the store.
            PfxSlot slot = new PfxSlot(data, slotDescription, algs);
            Array.Resize(ref slots, sn + 1);
            slots[sn] = slot;
            return sn;
        }
        /// <summary>
        /// Return the DER-encoded PFX/PKCS#12 blob corresponding to the slot, after a possible modification.
        /// </summary>
        /// <param name="slot"></param>
        /// <returns></returns>
        public override byte[] getEncoded(int slot)
        {
            ensureSlot(slot);
            return slots[slot].getEncoded();
        }

        /// <summary> Write the slot contents back to the file it was loaded from.
        /// </summary>
        /// <param name="slot"></param>
        public override void updateSlot(int slot)
        {
            ensureSlot(slot);
            // Slots made from a blob or created empty have no file to write to.
            if (slots[slot].fileName == null)
                throw new DsInvalidOperationException("memory slot");
            File.WriteAllBytes(slots[slot].fileName, slots[slot].getEncoded());
        }

        /// <summary>
        /// This tries to access a bag structure, assumed to be a private key,
        /// decode it, and import it into an adapter class.
        /// </summary>
        /// <param name="slot"></param>
        /// <param name="bagIx"></param>
        /// <returns></returns>
        protected PrivateKey makeKey(int slot, int bagIx)
        {
            // A negative index is the "no match" result of the lookup methods. makeKey does not
            // check the slot number, so callers must pass one already accepted by ensureSlot.
            if (bagIx < 0)
                throw new KeyStoreNotFoundException();

            // Bag data is null while the key is still encrypted, so a login is required before the
            // key can be used.
            byte[] pkcs8 = slots[slot].bags[bagIx].data;
            if (pkcs8 == null)
                throw new KeyStoreLoginRequiredException();  // private key encrypted, access not yet authenticated

            PrivateKey privKey = null;
            privKey = algs.getSignerAlg(pkcs8, null, -1, null);

            if (privKey == null)
                throw new DsAlgorithmException();

            return privKey;
        }

        /// <summary> 
        /// Return an array of slots available in the store.
        /// </summary>
        /// <param name="rescan"></param>
        /// <returns></returns>
        public override int[] enumSlots(bool rescan)
        {
            // Slot identifiers are simply array positions 0..n-1 in creation order.
            int[] ss = new int[slots.Length];
            for (int i = 0; i < ss.Length; i++)
                ss[i] = i;
            return ss;
        }

        /// <summary>
        /// Return an array of labels of private keys available in a slot.
        /// </summary>
        /// <param name="slot"></param>
        /// <returns></returns>
        public override string[] enumLabels(int slot)
        {
            ensureSlot(slot);

            List<string> labels = new List<string>();
            for (int j = 0; j < slots[slot].bags.Length; j++)
            {
                PfxBag bag = slots[slot].bags[j];
                // Only bags of type 1 or 2 count as keys here; certificate bags of type 3 are left
                // out.
                if (bag.type == 1 ||
                    bag.type == 2)
                {
                    labels.Add(slots[slot].getBagLabel(j));
                }
            }

            return labels.ToArray();
        }

        /// <summary> 
        /// Set a property of a slot.
        /// </summary>
        /// <param name="slot"></param>
        /// <param name="propertyName"></param>
        /// <param name="propertyValue"></param>
        /// <returns></returns>
        public override bool setSlotProperty(int slot, string propertyName, string propertyValue)
        {
            ensureSlot(slot);
            return slots[slot].setSlotProperty(propertyName, propertyValue);
        }

        /// <summary> 
        /// Return basic information regarding a slot.
        /// </summary>
        /// <param name="slot"></param>
        /// <returns></returns>
        public override SlotInfo getSlotInfo(int slot)
        {
            ensureSlot(slot);

            SlotInfo info = new SlotInfo();
            info.description = slots[slot].description;
            info.label = String.Empty;
            info.serial = String.Empty;
            info.flags = 73u;
            if (!slots[slot].empty)
                info.flags |= 16512u;

            info.minPasswordLength = 6;
            info.maxPasswordLength = 64;
            info.hardware = false;
            info.pinpad = false;
            return info;
        }

        /// <summary> 
        /// Search a slot by description, which is the basename
        /// of the file containing the .p12/.pfx load.
        /// If idString begins with '@' the search is a prefix search.
        /// Otherwise a match is a complete match, case-insensitive.
        /// If idString is null or zero length, the first slot is returned.
        /// No slot matching will raise an exception, 'KeyStoreNotFound'.
        /// </summary>
        /// <param name="idString"></param>
        /// <returns></returns>
        public override int findSlot(string idString)
        {
            // zero-length string is defined as matching the first slot
            if (idString == null || idString.Length == 0)
            {
                if (slots.Length>0)
                    return 0;
                throw new KeyStoreNotFoundException();
            }

            for (int sn=0; sn < slots.Length; sn++)
            {
                // A leading '@' selects a prefix match on the rest of the string. "@" alone is an
                // empty prefix and matches the first slot. Both comparisons use the current
                // culture and ignore case.
                if (idString[0] == '@')
                {
                    if (slots[sn].description.StartsWith(idString.Substring(1), StringComparison.CurrentCultureIgnoreCase))
                        return sn;
                }
                else
                {
                    if (slots[sn].description.Equals(idString, StringComparison.CurrentCultureIgnoreCase))
                        return sn;
                }
            }
            throw new KeyStoreNotFoundException();
        }

        /// <summary> 
        /// Search a slot containing a private key associated with a provided certificate.
        /// If associated with a subjectKeyId, this method ignores the signature relation.
        /// Elsewhere, the slot search relies on the public key part only.
        /// </summary>
        /// <param name="cert"></param>
        /// <returns></returns>
        public override int findSlot(Certificate cert)
        {
            // All slots are tried by subjectKeyIdentifier before any are tried by public key, so a
            // key-identifier match in a later slot wins over a public-key match in an earlier one.
            byte[] keyId = cert.getSubjectKeyIdentifier();
            if (keyId!=null)
            {
                for (int sn = 0; sn < slots.Length; sn++)
                {
                    if (slots[sn].keyByKeyIdentifier(keyId) >= 0)
                        return sn;
                }
            }

            byte[] publicKeyInfo = cert.getPublicKeyInfo();
            for (int sn = 0; sn < slots.Length; sn++)
            {
                if (slots[sn].keyByPublic(publicKeyInfo) >= 0)
                    return sn;
            }

            throw new KeyStoreNotFoundException();
        }

        /// <summary> 
        /// Search a slot containing a private key associated with a certificate
        /// identified by DER-encoded form of issuedBy and issuedTo values, or solely by RawKeyIdentifier.
        /// </summary>
        /// <param name="derCertIdentifier"></param>
        /// <returns></returns>
        public override int findSlot(byte[] derCertIdentifier)
        {
            // if an OCTET STRING, search by key identifier
            if (derCertIdentifier[0] == 4)
            {
                byte[] keyId;
                Ddec.DerGetElementBuf(derCertIdentifier, "Q", out keyId);
                // If no key identifier can be extracted, no slot is searched and the method falls
                // through to the not-found exception.
                if (keyId != null)
                {
                    for (int sn = 0; sn < slots.Length; sn++)
                    {
                        if (slots[sn].keyByKeyIdentifier(keyId) >= 0)
                            return sn;
                    }
                }
            }
            else
            {
                for (int sn = 0; sn < slots.Length; sn++)
                {
                    if (slots[sn].keyByCertId(derCertIdentifier) >= 0)
                        return sn;
                }
            }

            throw new KeyStoreNotFoundException();
        }

        /// <summary> Authenticate a login session within a slot, using a password or PIN. 
        /// It affects access to the private keys if the underlying .p12/.pfx file is encrypted.
        /// </summary>
        /// <param name="slot"></param>
        /// <param name="password"></param>
        public override void login(int slot, string password)
        {
            ensureSlot(slot);
            if (!slots[slot].login(password))
                throw new KeyStoreInvalidPasswordException();
        }

        /// <summary> Check a login status.
        /// </summary>
        /// <param name="slot"></param>
        public override bool isLoggedIn(int slot)
        {
            ensureSlot(slot);
            return slots[slot].isLoggedIn();
        }

        /// <summary> Terminate a login session for a given slot.
        /// </summary>
        /// <param name="slot"></param>
        public override void logout(int slot)
        {
            ensureSlot(slot);
            slots[slot].logout();
        }

        /// <summary> This replaces a user password or PIN required for future authentication.
        /// An old password must be supplied.
        /// </summary>
        /// <param name="slot"></param>
        /// <param name="oldPassword"></param>
        /// <param name="newPassword"></param>
        public override void changePassword(int slot, string oldPassword, string newPassword)
        {
            ensureSlot(slot);
            if (!slots[slot].changePassword(oldPassword, newPassword))
                throw new KeyStoreInvalidPasswordException();
        }

        /// <summary> 
        /// Locate a private key within a specified slot, 
        /// by the certificate's subjectKeyIdentifier or else by its public key.
        /// </summary>
        /// <param name="slot"></param>
        /// <param name="cert"></param>
        /// <returns></returns>
        public override PrivateKey getPrivateKey(int slot, Certificate cert)
        {
            ensureSlot(slot);
            int bagIx = -1;

            byte[] keyId = cert.getSubjectKeyIdentifier();
            if (keyId != null)
                bagIx = slots[slot].keyByKeyIdentifier(keyId);

            // The lookup falls back to the public key when the certificate has no
            // subjectKeyIdentifier or when no bag carries a matching one.
            if (bagIx < 0)
            {
                byte[] spki = cert.getPublicKeyInfo();
                bagIx = slots[slot].keyByPublic(spki);
            }
            return makeKey(slot, bagIx);
        }

        /// <summary>
        /// Locate a private key within a specified slot, 
        /// by DER-encoded certificate identifier in either format
        /// issuedBy || issuedTo or OCTET STRING keyIdentifier.
        /// </summary>
        /// <param name="slot"></param>
        /// <param name="derCertIdentifier"></param>
        /// <returns></returns>
        public override PrivateKey getPrivateKey(int slot, byte[] derCertIdentifier)
        {
            ensureSlot(slot);
            int bagIx = -1;
            // if an OCTET STRING, search by key identifier
            if (derCertIdentifier[0] == 4)
            {
                byte[] keyId;
                Ddec.DerGetElementBuf(derCertIdentifier, "Q", out keyId);
                if (keyId != null)
                {
                    bagIx = slots[slot].keyByKeyIdentifier(keyId);
                }
            }
            else
            {
                bagIx = slots[slot].keyByCertId(derCertIdentifier);
            }
            return makeKey(slot, bagIx);
        }

        /// <summary> 
        /// Locate a private key within a given slot, by label = friendlyName.
        /// </summary>
        /// <param name="slot"></param>
        /// <param name="label"></param>
        /// <returns>Adapted handler, which relies on the private key. 
        /// Use of the private key may raise a KeyStoreLoginRequired exception</returns>
        public override PrivateKey getPrivateKey(int slot, string label)
        {
            ensureSlot(slot);
            int bagIx = slots[slot].keyByLabel(label);
            return makeKey(slot, bagIx);
        }

        /// <summary> 
        /// Store a private key, exposed as a generic PrivateKey instance, 
        /// with an optional label. The slot must be logged in.
        /// </summary>
        /// <param name="slot">Slot descriptor returned by enumSlots.</param>
        /// <param name="label">A label assigned to the key, to be found by getPrivateKey() or enumLabels.</param>
        /// <param name="allowEncryption"></param>
        /// <param name="privKey"></param>
        public virtual void importPrivateKey(int slot, string label, bool allowEncryption, PrivateKey privKey)
        {
            ensureSlot(slot);
            if (!slots[slot].isLoggedIn())
                throw new KeyStoreLoginRequiredException();

            // The localKeyId is the private key's own digest over the element that "SsG" extracts
            // from its public key info. The same bytes are stored on the key bag under the PKCS#9
            // localKeyId attribute.
            byte[] keyId;
            Ddec.DerGetElementBuf(privKey.getPublicKeyInfo(), "SsG", out keyId);
            privKey.digestUpdate(keyId);
            keyId = privKey.digestGet();
            // The bag is inserted first because the attributes below are attached by the index it
            // returns.
            int newBagIndex = slots[slot].insertBag(privKey.getEncoded(), 2, null);
            slots[slot].setBagAttribute(newBagIndex,
                "1.2.840.113549.1.9.21", 4, keyId);

            // A null or empty label leaves the key without a friendlyName. The label is stored as
            // big-endian UTF-16 bytes under tag 30 (BMPString).
            if (label != null && label.Length > 0)
                slots[slot].setBagAttribute(newBagIndex,
                    "1.2.840.113549.1.9.20", 30, System.Text.Encoding.BigEndianUnicode.GetBytes(label));

            return;
        }

        /// <summary>
        /// Generate a private key via passed parameters and import it into the slot.
        /// </summary>
        /// <param name="slot">Slot where the key will be stored.</param>
        /// <param name="label"></param>
        /// <param name="allowEncryption"></param>
        /// <param name="algOid"></param>
        /// <param name="keyLength"></param>
        /// <param name="keyParams"></param>
        /// <returns>A private key object of a suitable algorithm.</returns>
        public override PrivateKey generatePrivateKey(int slot, string label, bool allowEncryption,
            string algOid, int keyLength, byte[] keyParams)
        {
            ensureSlot(slot);

            PrivateKey privKey = algs.getSignerAlg(null, algOid, keyLength, keyParams);
            if (privKey == null)
                throw new DsAlgorithmException();

            importPrivateKey(slot, label, allowEncryption, privKey);

            return privKey;
        }

        /// <summary>
        /// Generate a private key via information found in a certificate
        /// e.g. by keyAlg, keyLength, ku bits.
        /// </summary>
        /// <param name="slot">Slot where the key will be stored.</param>
        /// <param name="label"></param>
        /// <param name="templateCert"></param>
        /// <returns>A private key object of a suitable algorithm.</returns>
        public override PrivateKey generatePrivateKeyByTemplate(int slot, string label, Certificate templateCert)
        {
            byte[] keyParams;

            // signer key should be made non-exportable
            bool allowExport = (templateCert.getKu() & 56) != 0 || templateCert.getKu() == 0;
            string oid = templateCert.getPublicKeyAlgOid();
            // The key length and parameters come from the template's public key, so the new key
            // matches the template's algorithm and size.
            int keyLength = extractKeyGenerationParams(oid, templateCert.getPublicKeyInfo(), out keyParams);

            return generatePrivateKey(slot, label, allowExport,
                oid, keyLength, keyParams);
        }

        /// <summary>
        /// Remove a private key from a slot, specified by an adapted instance of the private key,
        /// along with its certificate.
        /// </summary>
        /// <param name="slot"></param>
        /// <param name="privKey"></param>
        public override void deleteKeyEntry(int slot, PrivateKey privKey)
        {
            ensureSlot(slot);

            if (!slots[slot].isLoggedIn())
                throw new KeyStoreLoginRequiredException();

            byte[] publicKeyInfo = privKey.getPublicKeyInfo();

            // An exact PKCS#8 match is preferred. The public key is used only when the encoding
            // differs.
            int bagIx = slots[slot].keyByPkcs8(privKey.getEncoded());
            if (bagIx < 0)
                bagIx = slots[slot].keyByPublic(publicKeyInfo);

            if (bagIx < 0)
                throw new KeyStoreNotFoundException();

            slots[slot].removeBag(bagIx);

            // The certificate index is looked up only after the key bag has been removed, because
            // the removal may change bag positions. Only the first certificate matching the public
            // key is removed.
            bagIx = slots[slot].certByPublic(publicKeyInfo);
            if (bagIx >= 0)
                slots[slot].removeBag(bagIx);
        }

        /// <summary>
        /// Locate a certificate within a specific slot (-1 for all slots), matching the supplied private key.
        /// </summary>
        /// <param name="nslot">Slot to start the search, or -1 for the whole store.</param>
        /// <param name="privKey"></param>
        /// <returns></returns>
        public override Certificate getCertificate(int nslot, PrivateKey privKey)
        {
            // Any negative slot number means every slot; a number past the end is rejected.
            if (nslot >= slots.Length)
                throw new DsInvalidParamException();

            byte[] publicKeyInfo = privKey.getPublicKeyInfo();
            Certificate cert = null;

            for (int sn = 0; sn < slots.Length; sn++)
            {
                if (nslot < 0 || nslot == sn)
                {
                    int bagIx = slots[sn].certByPublic(publicKeyInfo);
                    if (bagIx >= 0)
                    {
                        PfxBag bag = slots[sn].bags[bagIx];
                        try
                        {
                            // An undecodable certificate bag ends the search in this slot and
                            // moves to the next one. The first certificate that decodes is
                            // returned, and null means none was found.
                            cert = new Certificate(bag.data);
                        }
                        catch (CertificateException)
                        {
                            continue;
                        }
                        break;
                    }
                }
            }
            return cert;
        }

        /// <summary>
        /// Locate all certificates within a specific slot (-1 for all slots), matching specific criteria.
        /// </summary>
        /// <param name="nslot">Slot to start the search, or -1 for the whole store.</param>
        /// <param name="withKeyOnly"></param>
        /// <param name="usageFlags"></param>
        /// <param name="algOidPrefix"></param>
        /// <returns></returns>
        public override Certificate[] getCertificates(int nslot, bool withKeyOnly, uint usageFlags, string algOidPrefix)
        {
            if (nslot >= slots.Length)
                throw new DsInvalidParamException();

            List<Certificate> accum = new List<Certificate>();

            for (int sn = 0; sn < slots.Length; sn++)
            {
                if (nslot < 0 || nslot == sn)
                {
                    // All filters must pass together. For each usage flag set, the key usage must
                    // have at least one bit of the matching mask, and a certificate with no key
                    // usage bits fails any usage filter.
                    for (int i = 0; i < slots[sn].bags.Length; i++)
                    {
                        PfxBag bag = slots[sn].bags[i];
                        if (bag.type == 3)
                        {
                            Certificate cert = null;
                            try
                            {
                                cert = new Certificate(bag.data);
                            }
                            catch (CertificateException)
                            {
                                continue;
                            }

                            byte keyUsage = cert.getKu();

                            if ((usageFlags & 4u) != 0 &&
                                (keyUsage & 6) == 0)
                            {
                                continue;
                            }

                            if ((usageFlags & 1u) != 0 &&
                                (keyUsage & 192) == 0)
                            {
                                continue;
                            }

                            if ((usageFlags & 2u) != 0 &&
                                (keyUsage & 56) == 0)
                            {
                                continue;
                            }

                            if (algOidPrefix != null && !cert.getPublicKeyAlgOid().StartsWith(algOidPrefix))
                                continue;

                            // The key lookup mirrors getPrivateKey: subjectKeyIdentifier first,
                            // then public key, and only within the certificate's own slot.
                            if (withKeyOnly)
                            {
                                int bagIx = -1;
                                byte[] keyId = cert.getSubjectKeyIdentifier();
                                if (keyId != null)
                                {
                                    bagIx = slots[sn].keyByKeyIdentifier(keyId);
                                }

                                if (bagIx < 0)
                                {
                                    bagIx = slots[sn].keyByPublic(cert.getPublicKeyInfo());
                                }

                                if (bagIx < 0)
                                    continue;
                            }

                            accum.Add(cert);
                        }
                    }
                }
            }
            return accum.ToArray();
        }
        /// <summary>
        /// Locate all certificates up the cert chain for the given certificate.
        /// </summary>
        /// <param name="cert"></param>
        /// <returns></returns>
        public override Certificate[] getCertificateChain(Certificate cert)
        {
            if (cert.isSelfSigned())
                return new Certificate[0];

            // The fixed capacity of 16 is the chain length limit, and the array is trimmed to the
            // real count before returning.
            Certificate[] chain = new Certificate[16];
            int nc = 0;
            bool found;

            // Each level rescans all slots from the start and takes the first signer found. The
            // loop stops when no signer is found, when the newest link is self-signed, or when 16
            // entries are filled, which bounds the loop even if the certificates form a cycle.
            do
            {
                found = false;

                for (int sn = 0; sn < slots.Length; sn++)
                {
                    for (int i = 0; i < slots[sn].bags.Length; i++)
                    {
                        PfxBag bag = slots[sn].bags[i];
                        if (bag.type == 3)
                        {
                            Certificate c = new Certificate(bag.data);
                            if (c.isSignerOf(cert))
                            {
                                cert = c;
                                chain[nc++] = cert;
                                found = true;
                                break;
                            }
                        }
                    }
                    if (found)
                        break;
                }
            } while (found && !cert.isSelfSigned() && nc < 16);

            Array.Resize(ref chain, nc);
            return chain;
        }

        /// <summary> 
        /// Insert or remove a certificate corresponding to a private key.
        /// Removal occurs when cert is null and privKey refers to the slot.
        /// When adding a certificate, any previous certificate pertaining to the private key is deleted.
        /// </summary>
        /// <param name="slot">The slot where the PrivateKey has been generated.</param>
        /// <param name="privKey"></param>
        /// <param name="cert"></param>
        public override void setCertificate(int slot, PrivateKey privKey, Certificate cert)
        {
            ensureSlot(slot);

            if (!slots[slot].isLoggedIn())
                throw new KeyStoreLoginRequiredException();

            byte[] publicKeyInfo = null;

            if (cert != null)
            {
                publicKeyInfo = cert.getPublicKeyInfo();
            }
            else
            {
                publicKeyInfo = privKey.getPublicKeyInfo();
            }

            // When a certificate is supplied, the old certificate is located through the new
            // certificate's public key, not through privKey. The lookup and removal come before
            // keyByPkcs8 and insertBag, so the key index and new bag index are taken from the bag
            // list as it stands after the removal.
            int bagIx = slots[slot].certByPublic(publicKeyInfo);
            if (bagIx >= 0)
                slots[slot].removeBag(bagIx);

            if (cert != null)
            {
                int keyIx = slots[slot].keyByPkcs8(privKey.getEncoded());
                if (keyIx < 0)
                    throw new KeyStoreNotFoundException();

                int newBagIndex = slots[slot].insertBag(cert.getEncoded(), 3, null);

                byte[] keyId = cert.getSubjectKeyIdentifier();

                // The localKeyId link between key and certificate is written only when the
                // certificate has a subjectKeyIdentifier. Without one, the pair can still be
                // matched later through the public key.
                if (keyId != null)
                {
                    // insert attributes to refer from key to a certificate
                    slots[slot].setBagAttribute(keyIx, "1.2.840.113549.1.9.21", 4, keyId);
                    slots[slot].setBagAttribute(newBagIndex, "1.2.840.113549.1.9.21", 4, keyId);
                }
            }
        }

        /// <summary>
        /// Insert or remove a certificate chain corresponding to a private key.
        /// Removal occurs when cert is null and privKey refers to the slot.
        /// When adding a certificate, any previous certificate pertaining to the private key is deleted.
        /// </summary>
        /// <param name="slot"></param>
        /// <param name="privKey"></param>
        /// <param name="certs"></param>
        public override void setCertificateChain(int slot, PrivateKey privKey, Certificate[] certs)
        {
            // A null or empty chain removes the key's certificate. Otherwise only the first
            // certificate is linked to the key.
            Certificate singleCert = null;
            if (certs != null && certs.Length > 0)
            {
                singleCert = certs[0];
            }

            setCertificate(slot, privKey, singleCert);

            // private key has been linked to certs[0], other certs have to be stored alongside
            if (certs != null)
            {
                // The remaining certificates are appended as unlinked bags. No check is made here
                // for copies already present, so repeated calls add them again.
                for (int i = 1; i < certs.Length; i++)
                {
                    slots[slot].insertBag(certs[i].getEncoded(), 3, null);
                }
            }

        }

        /// <summary>
        ///  Return a copy of the keyIdentifier, by label, if defined.
        /// </summary>
        /// <param name="slot"></param>
        /// <param name="label"></param>
        /// <returns></returns>
        public override byte[] getKeyIdentifier(int slot, string label)
        {
            ensureSlot(slot);
            byte[] keyId = slots[slot].keyIdByLabel(label);
            // A clone is returned so callers cannot alter the identifier held in the slot.
            if (keyId != null)
                keyId = (byte[])keyId.Clone();
            return keyId;
        }

        /// <summary> 
        /// Search for files which appear to contain as-yet unstored certificates
        /// and absorb contained certificates into the slots of the KeyStore.
        /// Returns the number of certificates found.
        /// </summary>
        /// <param name="nslot"></param>
        /// <param name="pathList"></param>
        /// <returns></returns>
        public override int findAssociatedCertificates(int nslot, string pathList)
        {
            if (nslot >= slots.Length)
                throw new DsInvalidParamException();

            int nCertsFound = 0;

            for (int sn = 0; sn < slots.Length; sn++)
            {
                if (nslot < 0 || nslot == sn)
                {
                    // The per-slot counts are summed. With a negative nslot, every slot is
                    // searched.
                    nCertsFound += slots[sn].findExternalCertificates(pathList);
                }
            }

            return nCertsFound;
        }

        /// <summary> 
        /// Perform as findAssociatedCertificates, but obtain certificates 
        /// by CMP download via the given transport and URL list.
        /// </summary>
        /// <param name="nslot"></param>
        /// <param name="transport"></param>
        /// <param name="urlList"></param>
        /// <returns></returns>
        public override int findAssociatedCertificatesByCMP(int nslot, UriTransport transport, string urlList)
        {
            if (nslot >= slots.Length)
                throw new DsInvalidParamException();

            int nCertsFound = 0;

            for (int sn = 0; sn < slots.Length; sn++)
            {
                if (nslot < 0 || nslot == sn)
                {
                    nCertsFound += slots[sn].findExternalCertificatesCMP(transport, urlList);
                }
            }
            return nCertsFound;
        }

        /// <summary> 
        /// Copy all certificate blobs in store to a specified folder,
        /// using a specially constructed file name.
        /// </summary>
        /// <param name="nslot">Slot to start the search, or -1 for the whole store. </param>
        /// <param name="folderPath"></param>
        public override void storeAssociatedCertificates(int nslot, string folderPath)
        {
            if (nslot >= slots.Length)
                throw new DsInvalidParamException();

            for (int sn = 0; sn < slots.Length; sn++)
            {
                if (nslot < 0 || nslot == sn)
                {
                    for (int i = 0; i < slots[sn].bags.Length; i++)
                    {
                        PfxBag bag = slots[sn].bags[i];
                        if (bag.type == 3)
                        {
                            try
                            {
                                Certificate cert = new Certificate(bag.data);
                                // A certificate whose caching file name already exists overwrites
                                // that file. Undecodable bags are skipped, while I/O failures are
                                // not caught.
                                string filename = Path.Combine(folderPath,CertstoreCms.makeCachingFilename(cert));
                                File.WriteAllBytes(filename, cert.getEncoded());
                            }
                            catch (CertificateException)
                            {
                                continue;
                            }
                        }
                    }
                }
            }
        }
        #endregion
    }
    #endregion
}
