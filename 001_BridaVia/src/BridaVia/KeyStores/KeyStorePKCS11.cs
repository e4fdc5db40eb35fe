namespace BridaVia.KeyStores {
    using System;
    using System.Collections.Generic;

    using Algorithms;
    using Certificates;
    using PrivateKeys;
    using Pkcs11.Wrapper;
    using Pkcs11Module = BridaVia.PrivateKeys.Pkcs11Module;
    using Transport;

public class KeyStorePKCS11 : KeyStore {
    protected  Pkcs11Module[] p11mods;

    protected class SlotRecord {
        public  int      moduleIx;
        public  uint     mSlot;

        public  String   description;
        public  String   label;
        public  String   serial;
        public  uint     flags;

        public  String   refId;

        public  Pkcs11Session session0;
        public  bool     stillPresent;

        public SlotRecord(int mIx, uint slot, String id) {
            moduleIx = mIx;
            mSlot    = slot;
            refId    = id;
            session0 = null;
            stillPresent = true;
        }
    }
    protected SlotRecord[] slots;

    protected struct CertRecord {
        public  Certificate  cert;
        public  int          slot;

        public CertRecord(Certificate cert, int slot) {
            this.cert = cert;
            this.slot = slot;
        }
    }
    protected CertRecord[] certs;

    private CryptoAlgorithmFactory  algs;

    private const uint CKK_DSTU4145 = 0x80420131;

//////////////////////////////////////
//
    private static readonly char[] libsSeparator = {';'};

    /**
     * Constructor for a PKCS#11 store.
     * @param libraryList is a semicolon-separated list of PKCS#11 library files
     * @param algs is the CryptoAlgorithmFactory instance for the store
     **/
    public KeyStorePKCS11(String libraryList, CryptoAlgorithmFactory algs) {
        this.algs = algs;
        // Empty entries, such as a trailing ';', are dropped. An empty list leaves found at 0 and
        // throws not-found.
        String[] libs = libraryList.Split(libsSeparator, StringSplitOptions.RemoveEmptyEntries);
        Pkcs11Module[] all = new Pkcs11Module[libs.Length];
        int found = 0;

        for (int i = 0; i < libs.Length; i++) {
            all[i] = null;
            try {
                all[i] = new Pkcs11Module(libs[i]);
                found++;
            } catch (Pkcs11Exception p11x) {
                // A single library fails hard: error code 2 becomes not-found, and anything else
                // is wrapped. With several libraries, each failure is tolerated, and only an empty
                // result is an error.
                if (libs.Length == 1) {
                    if (p11x.getErrorCode() == 2)
                        throw new KeyStoreNotFoundException();
                    throw new KeyStorePkcs11Exception(p11x);
                }
            }
        }
        if (found == 0)
            throw new KeyStoreNotFoundException();
        // Only loaded modules are kept, in list order. SlotRecord.moduleIx indexes this compacted
        // array, not the original list.
        p11mods = new Pkcs11Module[found];
        found = 0;
        for (int i = 0; i < all.Length; i++) {
            if (all[i] != null) {
                p11mods[found++] = all[i];
            }
        }
    }

    /**
     * Constructor for a PKCS#11 store.
     * @param libraryList is a semicolon-separated list of PKCS#11 library files
     **/
    public KeyStorePKCS11(String libraryList)
        : this(libraryList, new InternationalAlgFactory()) {
    }

    /**
     * This method recreates (or augments) the slot-list using the given slot info
     * (both token info and slot description).
     * @param mIx is an index of the module that owns the slot
     * @param slotId is the slot number
     * @param si is the CK_SLOT_INFO instance for the slot
     * @param ti is the CK_TOKEN_INFO instance for the token in the slot
     **/
    private void addSlotRecord(int mIx, uint slotId, CK_SLOT_INFO si, CK_TOKEN_INFO ti) {
        String sSerial = System.Text.Encoding.UTF8.GetString(ti.serialNumber).Trim();
        String sDescr  = System.Text.Encoding.UTF8.GetString(si.slotDescription).Trim();
        // The identity is serial@description rather than the module slot number. A token seen
        // again in a rescan therefore keeps its array index. Records are never removed, only
        // marked as absent.
        String sId     = sSerial + '@' + sDescr;
        int iNew = 0;

        if (slots == null) {
            slots = new SlotRecord[1];
        } else {
            for (int i = 0; i < slots.Length; i++) {
                if (slots[i].refId.Equals(sId)) {
                    // existing slot
                    slots[i].stillPresent = true;
                    // Probes the cached session. If the token was reinserted or the session died,
                    // the session is dropped so that ensureSession opens a new one.
                    if (slots[i].session0 != null) {
                        try {
                            slots[i].session0.getSessionState();
                        } catch (Pkcs11Exception) {
                            slots[i].session0 = null;
                        }
                    }
                    return;
                }
            }
            iNew = slots.Length;
            Array.Resize<SlotRecord>(ref slots, iNew + 1);
        }
        SlotRecord rec = new SlotRecord(mIx, slotId, sId);
        rec.description = sDescr;
        rec.serial      = sSerial;
        rec.label       = System.Text.Encoding.UTF8.GetString(ti.label).Trim();
        // Packs both flag sets into one word: the low 4 bits hold slot flags and the token flags
        // sit above them. For example, slot flags 0x5 and token flags 0x400 give 0x4005. The top 4
        // bits of the token flags fall off the 32-bit shift.
        rec.flags       = (si.flags & 15) + (ti.flags << 4);
        slots[iNew] = rec;
    }

    /**
     * Enumerate all slots and re-read slot information.
     **/
    private void rescanSlots() {
        // Every record is marked absent first. addSlotRecord marks again only the tokens still
        // reported, and the others keep their index with stillPresent false.
        if (slots != null) {
            for (int i = 0; i < slots.Length; i++)
                slots[i].stillPresent = false;
        }
        for (int i = 0; i < p11mods.Length; i++) {
            uint[] amSlots;

            try {
                // Passing true lists only slots with a token present. A module that fails here is
                // skipped, and so is a single slot whose info cannot be read.
                p11mods[i].getSlotList(true, out amSlots);
            } catch (Pkcs11Exception) {
                continue;
            }
            foreach (uint mSlot in amSlots) {
                CK_SLOT_INFO  si;
                CK_TOKEN_INFO ti;

                try {
                    si = p11mods[i].getSlotInfo(mSlot);
                    ti = p11mods[i].getTokenInfo(mSlot);
                    addSlotRecord(i, mSlot, si, ti);
                } catch (Exception) {
                    // Nothing special
                    ;
                }
            }
        }
        // Guarantees a non-null array even when nothing was found, so callers can use slots.Length
        // without a null check.
        if (slots == null)
            slots = new SlotRecord[0];
    }

    /**
     * Ensure that the slot-list is present. Re-read list if necessary.
     **/
    private void ensureSlots() {
        if (slots == null) {
            rescanSlots();
        }
    }

    /**
     * Ensure that a session for the given token (slot) is already created, 
     * creating it if it does not exist.
     * @param slot is the slot index
     **/
    private void ensureSession(int slot) {
        if (slots == null)
            rescanSlots();
        // stillPresent is not checked, so an index of an absent slot still reaches newSession.
        if (slot < 0 || slot >= slots.Length)
            throw new DsInvalidParamException();

        if (slots[slot].session0 == null) {
            // One session per slot is opened lazily and shared by every operation on that slot.
            slots[slot].session0 = p11mods[slots[slot].moduleIx].newSession(slots[slot].mSlot);
        }
    }

    /**
     * Ensure that the certificate list is present, searching all keystores for
     * available certificates (public keys) if necessary.
     **/
    private void ensureCertificates() {
        // Built once and reused. enumSlots with rescan, deleteKeyEntry and setCertificate reset it
        // to null to force a rebuild.
        if (certs != null)
            return;
        ensureSlots();
        List<CertRecord> certList = new List<CertRecord>();

        for (int i = 0; i < slots.Length; i++) {
            try {
                if (slots[i].stillPresent) {
                    ensureSession(i);
                    uint[] amObj = slots[i].session0.findAllObjects(DCR.CKO_CERTIFICATE);

                    foreach (uint m in amObj) {
                        Byte[] baCert;
                        try {
                            baCert = slots[i].session0.getAttributeValue(m, DCR.CKA_VALUE);
                            certList.Add(new CertRecord(new Certificate(baCert), i));
                        } catch (DsException) {
                            continue;
                        }
                    }
                }
            } catch (Pkcs11Exception) {
                ;
            }
        }
        certs = certList.ToArray();
    }

//////////////////////////////////////
//       KeyStore interface
//
//    @see BridaVia.KeyStores.KeyStore


    public Pkcs11Session getSlotSession(int slot) {
        // Returns the shared session that every other method also uses for this slot.
        ensureSession(slot);
        return slots[slot].session0;
    }

    /**
     * This extracts an attribute value by which an object can be found in PKCS#11 store.
     * This is a utility method used to access public key objects by their public key value.
     * @param publicKeyInfo is an ASN.1 encoded Subject_Public_Key_Info blob
     * @param attrValue is the output parameter for attribute value (byte[])
     * @return the ID of attribute for search (e.g. CKA_MODULUS, CKA_EC_POINT, etc.)
     **/
    protected virtual uint extractKeySearchAttribute(byte[] publicKeyInfo, out byte[] attrValue) {
        String alg;
        byte[] aPubKey;

        Ddec.DerGetElementOid(publicKeyInfo, "SSD", out alg);
        Ddec.DerGetElementBuf(publicKeyInfo, "SsG", out aPubKey);
        if (alg.Equals("1.2.840.113549.1.1.1")) {
            // Modulus, without leading zero
            byte[] aModulus;
            if (Ddec.DerGetElementBuf(aPubKey, "SI", out aModulus) != 0)
                throw new KeyStoreNotFoundException();
            // A DER INTEGER carries a leading zero when the top bit of the modulus is set, and the
            // token stores it without one. For example, 00 C3 ... (257 bytes) becomes C3 ... (256
            // bytes). A one-byte value is kept even if it is zero.
            if (aModulus.Length > 1 && aModulus[0] == 0) {
                Array.Copy(aModulus, 1, aModulus, 0, aModulus.Length - 1);
                Array.Resize<byte>(ref aModulus, aModulus.Length - 1);
            }
            attrValue = aModulus;
            return DCR.CKA_MODULUS;
        } else 
            if (alg.Equals("1.2.840.10045.2.1")) {
            // Enveloped point, as octet string
            int iUnwrap = 2 + ((aPubKey.Length >> 7) & 1);
            byte[] aPoint = new byte[iUnwrap + aPubKey.Length];
            Array.Copy(aPubKey, 0, aPoint, iUnwrap, aPubKey.Length);
            aPoint[0] = 4;
            aPoint[1] = 0x81;
            aPoint[iUnwrap-1] = (byte)aPubKey.Length;
            attrValue = aPoint;
            return DCR.CKA_EC_POINT;
        } else 
            if (alg.Equals("1.2.804.2.1.1.1.1.3.1.1.1.1")) {
            // Hack: convert little-endian (DSTU 4145) to big-endian (W3 XMLSEC)
            byte[] aTmp = new byte[aPubKey.Length - 2];
            Array.Copy(aPubKey, 2, aTmp, 0, aTmp.Length);
            Array.Reverse(aTmp);
            Array.Copy(aTmp, 0, aPubKey, 2, aTmp.Length);
        }
        // Point value
        attrValue = aPubKey;
        return DCR.CKA_EC_POINT;
    }

    /**
     * This extracts key generation parameters required for key generation.
     * @param algOid is the OID of subject public key algorithm (e.g. rsaEncryption)
     * @param publicKeyInfo ia an ASN.1 encoded Subject_Public_Key_Info blob
     * @param keyParams if the extracted parameter blob (definite vary by algorithm)
     * @result the number of bits in the subject public key (0 if undetermined)
     **/
    protected virtual int extractKeyGenerationParams(String algOid, byte[] publicKeyInfo, out byte[] keyParams) {
        keyParams = null;
        if (algOid.Equals("1.2.840.113549.1.1.1")) {
            byte[] aPubKey;
            Ddec.DerGetElementBuf(publicKeyInfo, "SsGSI", out aPubKey);
            // Rounds the DER integer length down to a multiple of 4 bytes, which drops a leading
            // zero byte. For example, 257 bytes gives 256 * 8 = 2048 bits, and 129 bytes gives
            // 1024.
            return (aPubKey.Length & ~3) * 8;
        } else {
            Ddec.DerGetElementBuf(publicKeyInfo, "SSdx", out keyParams);
            if (algOid.Equals("1.2.804.2.1.1.1.1.3.1.1.1.1")) {
                // Hack: convert reverse-endian parameters to more simple ones
                byte[] aReversed;
                Pointer ptr;
                int     cbLen;
                // The parameters are patched in place through the pointer. The second field is
                // rewritten only when the first reversal succeeds, and the result of the second
                // reversal is not checked.
                if (Ddec.DerGetElementReverse(keyParams, "SSoe0siQ", out aReversed) == 0) {
                    Ddec.DerGetElementPtr(keyParams, "SSoe0siQ", out ptr, out cbLen);
                    ptr.UpdateData(aReversed, cbLen);
                    Ddec.DerGetElementReverse(keyParams, "SSoe0siqiQ", out aReversed);
                    Ddec.DerGetElementPtr(keyParams, "SSoe0siqiQ", out ptr, out cbLen);
                    ptr.UpdateData(aReversed, cbLen);
                }
            }
            return 0;
        }
    }

    /**
     * This converts PKCS#11 key algorithm (CKK) to DB algorithm OID.
     * this method recognizes RSA, ECDSA and DSTU 4145.
     * @param pkcs11_CKK_KEY_TYPE is CKA that reflects the key algorithm (e.g. CKK_RSA)
     * @return the OID of corresponding key encryption algorithm (e.g. RSA_ENCRYPTION)
     **/
    protected virtual String extractAlgOid(uint pkcs11_CKK_KEY_TYPE) {
        if (pkcs11_CKK_KEY_TYPE == CKK_DSTU4145)
            return "1.2.804.2.1.1.1.1.3.1.1";
        if (pkcs11_CKK_KEY_TYPE == DCR.CKK_RSA)
            return "1.2.840.113549.1.1.1";
        if (pkcs11_CKK_KEY_TYPE == DCR.CKK_ECDSA)
            return "1.2.840.10045.2.1";
        throw new DsAlgorithmException("CKK " + Convert.ToString(pkcs11_CKK_KEY_TYPE, 16));
    }

    /**
     * This creates a private key object.
     * @param slot is the insert slot
     * @param hPriv is the private object
     * @param label is the key label (null for existing keys)
     * @param allowEncryption is a key usage flag, should encryption (decryption) be allowed for the key
     * @param algOid is the OID of key encryption algorithm (e.g. DSTU4145 or RSA) 
     * @param keyLength is the length of the key in bits
     * @param keyParams is the parameters for key generation, of NULL is the key is requested
     * @return the created private key object
     **/
    protected virtual PrivateKey createPrivateKey(int slot, uint hPriv, String label, bool allowEncryption,
        String algOid, int keyLength, byte[] keyParams) {

        // StartsWith accepts both the base OID returned by extractAlgOid and longer OIDs under it,
        // such as the one tested in extractKeySearchAttribute.
        if (algOid.StartsWith("1.2.804.2.1.1.1.1.3.1.1"))
            return new PrivateKeyDstu(this, slot, slots[slot].session0, hPriv, label, allowEncryption, algOid,
                keyLength, keyParams, algs);
        if (algOid.Equals("1.2.840.113549.1.1.1"))
            return new PrivateKeyRsa(this, slot, slots[slot].session0, hPriv, label, allowEncryption, algOid,
                keyLength, keyParams, algs);
        if (algOid.Equals("1.2.840.10045.2.1"))
            return new PrivateKeyEcdsa(this, slot, slots[slot].session0, hPriv, label, allowEncryption, algOid,
                keyLength, keyParams, algs);
        throw new DsAlgorithmException(algOid);
    }

    /**
     * Enumerate PKCS#11 slots with tokens.
     * @param rescan is the option that forces recreation of the list
     * @return an array of slots with tokens, or an empty array
     **/
    public override int[] enumSlots(bool rescan) {
        if (rescan) {
            rescanSlots();
            // Slot contents may have changed, so the certificate cache is rebuilt on next use.
            certs = null;
        } else
            ensureSlots();
        List<int> idxs = new List<int>();
        // Absent slots keep their index but are left out of the result.
        for (int i = 0; i < slots.Length; i++)
            if (slots[i].stillPresent) {
                idxs.Add(i);
            }
        return idxs.ToArray();
    }

    /** 
     * Enumerate public key object label strings in a slot.
     * Labels correspond to PKCS#11 attribute CKA_LABEL.
     * @param slot is a slot index
     * @return an array of object labels (strings)
     **/
    public override String[] enumLabels(int slot) {
        List<String> labels = new List<String>();
        uint[] objs;
        try {
            ensureSession(slot);
            objs = slots[slot].session0.findAllObjects(DCR.CKO_PUBLIC_KEY);
        } catch (Pkcs11Exception p11x) {
            throw new KeyStorePkcs11Exception(p11x);
        }
        foreach (uint hPriv in objs) {
            String label = null;
            try {
                Byte[] baLabel = slots[slot].session0.getAttributeValue(hPriv, DCR.CKA_LABEL);
                if (baLabel.Length > 0)
                    label = System.Text.Encoding.UTF8.GetString(baLabel);
            } catch (DsException) {
                ;
            }
            // Labels that are empty, unreadable or already used are replaced by "##" plus the
            // object handle. getPrivateKey and getKeyIdentifier parse this form back into the
            // handle.
            if (label == null)
                label = "##" + Convert.ToString(hPriv);
            if (labels.IndexOf(label) >= 0)
                label = "##" + Convert.ToString(hPriv);
            labels.Add(label);
        }
        return labels.ToArray();
    }

    /**
     * Returns a descriptive information from a given slot (version-2.2 or better).
     * @param slot is a slot index
     * @return an instance of SlotInfo class
     **/
    public override SlotInfo getSlotInfo(int slot) {
        ensureSlots();
        if (slot < 0 || slot >= slots.Length)
            throw new DsInvalidParamException();
        SlotInfo si = new SlotInfo();

        si.description = slots[slot].description;
        si.label = slots[slot].label;
        si.serial = slots[slot].serial;
        try {
            CK_TOKEN_INFO ti = p11mods[slots[slot].moduleIx].getTokenInfo(slots[slot].mSlot);
            si.flags = (slots[slot].flags & 15) + (ti.flags << 4);
            si.minPasswordLength = (int)ti.ulMinPinLen;
            si.maxPasswordLength = (int)ti.ulMaxPinLen;
        } catch (Pkcs11Exception p11x) {
            throw new KeyStorePkcs11Exception(p11x);
        }
        si.hardware  = (si.flags & DCR.CKF_HW_SLOT) != 0;
        // The token flag has to be shifted by 4 to match the packing used in addSlotRecord.
        // CKF_HW_SLOT is a slot flag, so it stays in the low nibble unshifted.
        si.pinpad    = (si.flags & (DCR.CKF_PROTECTED_AUTHENTICATION_PATH << 4)) != 0;
        return si;
    }

    /**
     * Log in to a slot with a given password (also known as PIN).
     * @param slot is a slot index
     * @param password is a password (PIN) string
     **/
    public override void login(int slot, String password) {
        try {
            ensureSession(slot);
            slots[slot].session0.login(password);
        } catch (Pkcs11Exception p11x) {
            long err = p11x.getErrorCode();
            // The range check followed by an offset switch maps only invalid, incorrect and locked
            // PIN results. Any other code inside the range falls through to the generic wrapper.
            if (err >= DCR.CKR_PIN_INCORRECT && err <= DCR.CKR_PIN_LOCKED) {
                switch ((int)(err-DCR.CKR_PIN_INCORRECT)) {
                case (int)(DCR.CKR_PIN_INVALID-DCR.CKR_PIN_INCORRECT):
                    throw new KeyStoreInvalidPasswordException();
                case (int)(DCR.CKR_PIN_INCORRECT-DCR.CKR_PIN_INCORRECT):
                    throw new KeyStoreInvalidPasswordException();
                case (int)(DCR.CKR_PIN_LOCKED-DCR.CKR_PIN_INCORRECT):
                    throw new KeyStoreLockedException("", p11x);
                }
            }
            throw new KeyStorePkcs11Exception(p11x);
        }
    }

    /**
     * Determine the login status of a slot.
     * @param slot is a slot index
     **/
    public override bool isLoggedIn(int slot) {
        try {
            ensureSession(slot);
            // Tests the CKS_RO_USER_FUNCTIONS bit of the session state rather than comparing it
            // for equality.
            return (slots[slot].session0.getSessionState() & DCR.CKS_RO_USER_FUNCTIONS) != 0;
        } catch (Pkcs11Exception p11x) {
            throw new KeyStorePkcs11Exception(p11x);
        }
    }

    /**
     * Log out from a slot if possible. The slot must be logged in.
     * @param slot is a slot index 
     **/
    public override void logout(int slot) {
        try {
            ensureSession(slot);
            slots[slot].session0.logout();
        } catch (Pkcs11Exception p11x) {
            throw new KeyStorePkcs11Exception(p11x);
        }
    }

    /**
     * Change password (also known as PIN) in a slot (only if this operation is
     * allowed wile being logged in).
     * @param slot is a slot index
     * @param oldPassword is the old password
     * @param newPassword is the new password
     **/
    public override void changePassword(int slot, String oldPassword, String newPassword) {
        try {
            ensureSession(slot);
            slots[slot].session0.changePin(oldPassword, newPassword);
        } catch (Pkcs11Exception p11x) {
            long err = p11x.getErrorCode();
            if (err >= DCR.CKR_PIN_INCORRECT && err <= DCR.CKR_PIN_LOCKED) {
                switch ((int)(err-DCR.CKR_PIN_INCORRECT)) {
                case (int)(DCR.CKR_PIN_INVALID-DCR.CKR_PIN_INCORRECT):
                    throw new KeyStoreInvalidPasswordException();
                case (int)(DCR.CKR_PIN_INCORRECT-DCR.CKR_PIN_INCORRECT):
                    throw new KeyStoreInvalidPasswordException();
                case (int)(DCR.CKR_PIN_LOCKED-DCR.CKR_PIN_INCORRECT):
                    throw new KeyStoreLockedException("", p11x);
                }
            }
            throw new KeyStorePkcs11Exception(p11x);
        }
    }

    /**
     * Find slot index by a slot id. An id starting with '@' is matched against
     * the initial characters of slot descriptions. Any other id is first matched
     * against the initial characters of slot labels, then against serial numbers.
     * An empty id selects the first present slot.
     * 
     * @param idString is either a serial number, a label, or a slot description
     *         string in a form '@description'
     *
     * @return an index of the first matching slot found (slots are enumerated
     *         in a way they appear in the C_GetSlotList)
     **/
    public override int findSlot(String idString) {
        ensureSlots();
        if (idString == null || idString.Length == 0) {
            // We are lazy, let's find whichever we have
            for (int i = 0; i < slots.Length; i++) {
                if (slots[i].stillPresent)
                    return i;
            }
            throw new KeyStoreNotFoundException();
        }
        if (idString[0] == '@') {
            for (int i = 0; i < slots.Length; i++) {
                // An id of "@" alone gives an empty prefix, which matches the first present slot.
                // Absent slots are never matched.
                if (slots[i].stillPresent && slots[i].description.StartsWith(idString.Substring(1)))
                    return i;
            }
        } else {
            for (int i = 0; i < slots.Length; i++) {
                // Label matching is by prefix, so "abc" matches "abcdef". Serials must match
                // exactly.
                if (slots[i].stillPresent && slots[i].label.StartsWith(idString))
                    return i;
            }
            for (int i = 0; i < slots.Length; i++) {
                if (slots[i].stillPresent && slots[i].serial.Equals(idString))
                    return i;
            }
        }
        throw new KeyStoreNotFoundException();
    }

    /**
     * Find slot index by a public key (or any other certificate field). Every
     * certificate field must be encoded as an PKIX Subject_Public_Key_Info blob.
     * The method creates appropriate fields with the following algorithms:
     * - RSA: CKA_MODULUS;
     * - DSA: CKA_EC_POINT;
     * - ECDSA: CKA_EC_POINT;
     * - DSTU 4145: CKA_EC_POINT.
     * @param cert is the certificate with public key (of any other type supported by the store type)
     * @return an index of the first matching slot found (slots are enumerated
     *         in a way they appear in the C_GetSlotList)
     **/
    public override int findSlot(Certificate cert) {
        byte[] baAttr;
        uint mAttr = extractKeySearchAttribute(cert.getPublicKeyInfo(), out baAttr);
        ensureSlots();
        for (int i = 0; i < slots.Length; i++) {
            try {
                if (slots[i].stillPresent) {
                    ensureSession(i);
                    // Used only as an existence probe: a key that is not found throws, and the
                    // next slot is tried.
                    slots[i].session0.getPublicKeyHandle(null, mAttr, baAttr);
                    return i;
                }
            } catch (Pkcs11Exception) {
                // Continue
                ;
            }
        }
        throw new KeyStoreNotFoundException();
    }

    /**
     * Find slot index by a DER-encoded subject key identifier.
     * @param derCertIdentifier is a DER-encoded subject key identifier
     * @return an index of the first matching slot found (slots are enumerated
     *         in a way they appear in the C_GetSlotList)
     **/
    public override int findSlot(byte[] derCertIdentifier) {
        ensureCertificates();
        // Reads only the cached list, so tokens changed since the last rescan are not seen.
        for (int i = 0; i < certs.Length; i++) {
            if (certs[i].cert.isMyIdentifier(derCertIdentifier)) {
                return certs[i].slot;
            }
        }
        throw new KeyStoreNotFoundException();
    }

    /**
     * Find private key in a slot. The search is performed for the given certificate,
     * which be of any PKI type (X.509, PGP, or MIME).
     * @param slot is a slot index
     * @param cert is the certificate with public key (of any other type supported by the store type)
     * @return a PrivateKey instance
     **/
    public override PrivateKey getPrivateKey(int slot, Certificate cert) {
        byte[] baAttr;
        uint mAttr = extractKeySearchAttribute(cert.getPublicKeyInfo(), out baAttr);
        try {
            ensureSession(slot);
            uint hPub = slots[slot].session0.getPublicKeyHandle(null, mAttr, baAttr);
            // The private key is the object bound to the public key found by key value; handle
            // lookup is never done by label.
            uint hPriv = slots[slot].session0.getBindedObjectHandle(hPub, DCR.CKO_PRIVATE_KEY);
            return createPrivateKey(slot, hPriv, null, false, cert.getPublicKeyAlgOid(), -1, null);
        } catch (Pkcs11Exception p11x) {
            throw new KeyStoreNotFoundException("", p11x);
        } catch (DsException dsx) {
            throw new KeyStoreNotFoundException("", dsx);
        }
    }

    /**
     * Find private key in a slot. The search is performed for the given subject key identifier
     * (certificate that contains the specified keyIdentifier must be in the certificate store).
     * @param slot is a slot index
     * @param derCertIdentifier is a DER-encoded subject key identifier
     * @return a PrivateKey instance
     **/
    public override PrivateKey getPrivateKey(int slot, byte[] derCertIdentifier) {
        ensureCertificates();
        Certificate cert = null;
        for (int i = 0; i < certs.Length; i++) {
            if (certs[i].slot == slot && certs[i].cert.isMyIdentifier(derCertIdentifier)) {
                cert = certs[i].cert;
                break;
            }
        }
        if (cert == null)
            throw new KeyStoreNotFoundException();
        return getPrivateKey(slot, cert);
    }

    /**
     * Find private key in a slot. The search is performed for given key label.
     * @param slot is a slot index
     * @param label is a label of the key object (CKA_LABEL)
     * @return a PrivateKey instance
     **/
    public override PrivateKey getPrivateKey(int slot, String label) {
        // Called outside the try block, so a bad slot index raises DsInvalidParamException instead
        // of not-found.
        ensureSession(slot);
        try {
            uint hObj;

            if (label.StartsWith("##")) {
                // The text after "##" must be a decimal handle. Convert.ToUInt32 throws
                // FormatException otherwise, and that exception is not caught here.
                hObj = Convert.ToUInt32(label.Substring(2));
            } else {
            	hObj = slots[slot].session0.getPublicKeyHandle(label, 0, null);
            }
            uint hPriv = slots[slot].session0.getBindedObjectHandle(hObj, DCR.CKO_PRIVATE_KEY);
            Byte[] baType = slots[slot].session0.getAttributeValue(hPriv, DCR.CKA_KEY_TYPE);
            // CKA_KEY_TYPE is a native CK_ULONG, and its first 4 bytes are read in host byte
            // order.
            uint   mType = BitConverter.ToUInt32(baType, 0);
            return createPrivateKey(slot, hPriv, null, false, extractAlgOid(mType), -1, null);
        } catch (Pkcs11Exception) {
            throw new KeyStoreNotFoundException();
        }
    }

    /**
     * Get the key identifier of a key object. May return null if the object must be generated first.
     * @param slot is a slot index
     * @param label is a label of the key object (CKA_LABEL)
     * @return the 'key identifier' (hash value of the encoded public key)
     */
    public override byte[] getKeyIdentifier(int slot, String label) {
        try {
            ensureSession(slot);
            uint hObj;
            if (label.StartsWith("##")) {
                hObj = Convert.ToUInt32(label.Substring(2));
            } else {
                hObj = slots[slot].session0.getPublicKeyHandle(label, 0, null);
            }
            Byte[] baID = slots[slot].session0.getAttributeValue(hObj, DCR.CKA_ID);
            // An ID shorter than 32 bytes is replaced only for DSTU 4145 keys, by a digest of
            // CKA_EC_POINT. Other key types return the stored ID unchanged.
            if (baID.Length < 32) {
                // Try to fix it
                Byte[] baType = slots[slot].session0.getAttributeValue(hObj, DCR.CKA_KEY_TYPE);
                uint   mType  = BitConverter.ToUInt32(baType, 0);
                if (mType == CKK_DSTU4145) {
                    Byte[] aPoint = slots[slot].session0.getAttributeValue(hObj, DCR.CKA_EC_POINT);
                    MessageDigestAlg hash = algs.getDigestAlg("1.2.804.2.1.1.1.1.2.1", null, null);
                    
                    hash.update(aPoint);
                    baID = hash.getDigest();
                }
            }
            return baID;
        } catch (Pkcs11Exception) {
            // Null here is passed on unchanged by findAssociatedCertificates. ArraysEquals never
            // matches null, so no existing certificate record is matched for such a key.
            return null;
        }
    }

    /**
     * Generate a key pair in a slot.
     * @param slot is a slot index
     * @param label is the key label to set for a generated key
     * @param allowEncryption determines allowed key usage (false = sign/verify, true = unwrapKey/wrapKey)
     * @param algOid is the key encryption algorithm OID
     * @param keyLength is the requested key length in bits
     * @param keyParams holds additional encryption parameters (varies by algorithm)
     * @return a generated instance of PrivateKey
     **/
    public override PrivateKey generatePrivateKey(int slot, String label, bool allowEncryption, String algOid, int keyLength,
        byte[] keyParams) {
        ensureSession(slot);
        try {
            // Handle 0 with a label asks createPrivateKey to generate a new key pair.
            return createPrivateKey(slot, 0, label, allowEncryption, algOid, keyLength, keyParams);
        } catch (Pkcs11Exception p11x) {
            if (p11x.getErrorCode() == DCR.CKR_USER_NOT_LOGGED_IN)
                throw new KeyStoreLoginRequiredException();
            if (p11x.getErrorCode() == DCR.CKR_DEVICE_MEMORY)
                throw new KeyStoreNoMemoryException();
            throw new KeyStorePkcs11Exception(p11x);
        }
    }

    /**
     * Generate a key pair in a slot.
     * @param slot is a slot index
     * @param label is the key label to set for a generated key
     * @param templateCert is a stub certificate (certificate request) that specifies key parameters (algorithm, parameters, etc.)
     * @return (self) a generated instance of PrivateKey
     **/
    public override PrivateKey generatePrivateKeyByTemplate(int slot, String label, Certificate templateCert) {
        byte[] baGenParams;
        // Any usage bit in 0x38 allows encryption; getCertificates uses the same mask for usage
        // flag 2.
        bool   bAllowEnc = (templateCert.getKu() & 0x38) != 0;
        String algOid    = templateCert.getPublicKeyAlgOid();
        int    nKeyLen   = extractKeyGenerationParams(algOid, templateCert.getPublicKeyInfo(), out baGenParams);
        return generatePrivateKey(slot, label, bAllowEnc, algOid, nKeyLen, baGenParams);
    }

    /**
     * Delete a private key object from the store.
     * @param slot is a slot index
     * @param privKey is the existing private key object in the same store
     **/
    public override void deleteKeyEntry(int slot, PrivateKey privKey) {
        try {
            privKey.deleteContainer();
            // The cache is reset only after a successful delete.
            certs = null; // reset the certificate set as it is out of sync
        } catch (Pkcs11Exception p11x) {
            if (p11x.getErrorCode() == DCR.CKR_USER_NOT_LOGGED_IN)
                throw new KeyStoreLoginRequiredException();
            throw new KeyStorePkcs11Exception(p11x);
        }
    }

    /**
     * Gets a certificate object the key pair object in the store.
     * @param nslot, if specified non-negative,  restricts the search to the given slot
     * @param privKey is the existing private key object in the same store
     * @result a matching certificate object, or NULL if no suitable certificates are found
     **/
    public override Certificate getCertificate(int nslot, PrivateKey privKey) {
        ensureCertificates();
        // A negative nslot means all slots; only an index past the end is rejected.
        if (nslot >= slots.Length)
            throw new DsInvalidParamException();
        byte[] baPubKey;
        byte[] baPair = privKey.getPublicKeyInfo();
        Ddec.DerGetElementBuf(baPair, "SsG", out baPubKey);
        for (int i = 0; i < certs.Length; i++) {
            if (nslot >= 0 && nslot != certs[i].slot)
                continue;
            byte[] aCert = certs[i].cert.getPublicKey();
            // Compares the raw public key bits of the private key with each certificate. Every
            // byte is visited, whatever the position of the first difference.
            if (aCert != null && baPubKey != null && aCert.Length == baPubKey.Length) {
                byte bz = 0;
                for (int j = 0; j < aCert.Length; j++)
                    bz |= (byte)(aCert[j] ^ baPubKey[j]);
                if (bz == 0)
                    return certs[i].cert;
            }
        }
        return null;
    }

    /** 
     * Gets a list of certificates from a given keystore that correspond to private
     * keys from that keystore. The returned list may be narrowed by usage flags (if 
     * they are non-zero) and algorithm OID prefix. If no matching certificates are 
     * found, an empty array is returned.
     * @param nslot, if specified non-negative,  restricts the search to the given slot
     * @param withKeyOnly, if not zero, restricts the search to certificates with a matching private key 
     * @param usageFlags are the key usage flags from exKeyUsage
     * @param algOidPrefix is the prefix of the matching algorithm OID (e.g. '1.2.804.2')
     * @result the array of Certificate or empty array if no matching certificates found
     **/
    public override Certificate[] getCertificates(int nslot, bool withKeyOnly, uint usageFlags, String algOidPrefix) {
        ensureCertificates();
        if (nslot >= slots.Length)
            throw new DsInvalidParamException();
        List<Certificate> ncerts = new List<Certificate>();
        for (int i = 0; i < certs.Length; i++) {
            if (nslot >= 0 && nslot != certs[i].slot)
                continue;
            byte ku = certs[i].cert.getKu();
            // Each requested usage bit must be satisfied on its own, so setting several bits
            // narrows the result.
            if ((usageFlags & 4) != 0 && (ku & 0x06) == 0)
                continue;
            if ((usageFlags & 1) != 0 && (ku & 0xC0) == 0)
                continue;
            if ((usageFlags & 2) != 0 && (ku & 0x38) == 0)
                continue;
            if (algOidPrefix != null && !certs[i].cert.getPublicKeyAlgOid().StartsWith(algOidPrefix))
                continue;
            if (withKeyOnly != false) {
                byte[] baValue;
                uint   mAttr = extractKeySearchAttribute(certs[i].cert.getPublicKeyInfo(), out baValue);
                try {
                    ensureSession(certs[i].slot);
                    // Checks for the public key object on the certificate's own slot; a
                    // certificate without one is skipped.
                    slots[certs[i].slot].session0.getPublicKeyHandle(null, mAttr, baValue);
                } catch (Pkcs11Exception) {
                    continue;
                }
            }
            ncerts.Add(certs[i].cert);
        }
        return ncerts.ToArray();
    }

    /**
     * Finds a complete certificate chain (up to self-signed root) from available certificates for a given end certificate.
     * @param cert is an end-entity certificate of the chain
     * @return an array of certificates excluding the end-entity and including all the intermediate certificates (empty array if no chain found)
     **/
    public override Certificate[] getCertificateChain(Certificate cert) {
        ensureCertificates();
        if (cert.isSelfSigned())
            return new Certificate[0];
        Certificate[] nchain = new Certificate[16];
        int nlen = 0;
        bool bAdded;
        do {
            bAdded = false;
            for (int i = 0; i < certs.Length; i++) {
                if (certs[i].cert.isSignerOf(cert)) {
                    cert = certs[i].cert;
                    nchain[nlen++] = cert;
                    bAdded = true;
                    break;
                }
            }
        } while (bAdded && !cert.isSelfSigned() && nlen < 16);
        Array.Resize<Certificate>(ref nchain, nlen);
        return nchain;
    }

    /**
     * Set the certificate for a private key object (assuming they both in the current store).
     * @param slot is a slot index
     * @param privKey is a private key, may be null if the private key is unknown/unusable for operations (a decoy certificate)
     * @param cert must be the same certificate, as obtained by getCertificate method
     **/
    public override void setCertificate(int slot, PrivateKey privKey, Certificate cert) {
        // Find object
        uint hPub;
        byte[] baId = null;
        byte[] publicKeyInfo = null;
        ensureSession(slot);
        Pkcs11Session s = slots[slot].session0;

        if (cert != null) {
            publicKeyInfo = cert.getPublicKeyInfo();
        } else {
            publicKeyInfo = privKey.getPublicKeyInfo();
        }
        try {
            byte[] baPubKey;
            uint   mAttr = extractKeySearchAttribute(publicKeyInfo, out baPubKey);
            hPub = s.getPublicKeyHandle(null, mAttr, baPubKey);
            baId = s.getAttributeValue(hPub, DCR.CKA_ID);
        } catch (Pkcs11Exception) {
            throw new KeyStoreNotFoundException();
        }
        // The cache is dropped before the token is changed, so a failure below cannot leave stale
        // entries in it.
        certs = null; // invalidate cert table
        // Remove any certificates with identical CKA_ID
        for (int i = 0; i < 10; i++) {
            try {
                uint hCast = s.getBindedObjectHandle(hPub, DCR.CKO_CERTIFICATE);
                s.destroyObject(hCast);
            } catch (Pkcs11Exception p11x) {
                if (p11x.getErrorCode() == DCR.CKR_USER_NOT_LOGGED_IN)
                    throw new KeyStoreLoginRequiredException();
                break;
            }
        }
        // With a null certificate the call only removes the existing certificates;
        // setCertificateChain relies on this for an empty chain.
        if (cert != null) {
            CK_ATTRIBUTE[] attrs = new CK_ATTRIBUTE[6];

            attrs[0] = AttributeUtil.createIntAttribute(CKA.CLASS, DCR.CKO_CERTIFICATE);
            attrs[1] = AttributeUtil.createIntAttribute(CKA.CERTIFICATE_TYPE, DCR.CKC_X_509);
            attrs[2] = AttributeUtil.createAttribute(CKA.TOKEN, true);
            // Reusing the public key's CKA_ID lets getBindedObjectHandle find this certificate
            // again from the key.
            attrs[3] = AttributeUtil.createAttribute(CKA.ID, baId);
            attrs[4] = AttributeUtil.createAttribute(CKA.VALUE, cert.getEncoded());
            attrs[5] = AttributeUtil.createAttribute(CKA.SUBJECT, cert.getSubjectDN());
            try {
                s.createObject(attrs);
            } catch (Pkcs11Exception p11x) {
                if (p11x.getErrorCode() == DCR.CKR_USER_NOT_LOGGED_IN)
                    throw new KeyStoreLoginRequiredException();
                if (p11x.getErrorCode() == DCR.CKR_DEVICE_MEMORY)
                    throw new KeyStoreNoMemoryException();
                throw new KeyStorePkcs11Exception(p11x);
            } finally {
                for (int i = 0; i < attrs.Length; i++) {
                    // Free all allocated attribute values
                    AttributeUtil.freeAttribute(ref attrs[i]);
                }
            }
        }
    }

    /**
     * Set the certificate chain for a private key object (assuming they both in the current store).
     * In PKCS#11 case this stores the corresponding end-entity certificate only.
     * @param slot is a slot index
     * @param privKey is a private key, may be null if the private key is unknown/unusable for operations (a decoy certificate)
     * @param certs must be an array of certificates, as obtained by getCertificateChain method
     **/
    public override void setCertificateChain(int slot, PrivateKey privKey, Certificate[] certs) {
        Certificate endEntity = null;
        if (certs != null && certs.Length > 0)
            endEntity = certs[0];
        setCertificate(slot, privKey, endEntity);
    }

    public override void updateSlot(int slot) {
    }

//////////////////////////////////////
//       Associated certificates
//
//    @see BridaVia.KeyStores.KeyStore

    private static bool ArraysEquals(byte[] a1, byte[] a2) {
        // Two null arrays also compare unequal.
        if (a1 == null || a2 == null || a1.Length != a2.Length)
            return false;
        for (int i = 0; i < a1.Length; i++)
            if (a1[i] != a2[i])
                return false;
        return true;
    }

    /// <summary>
    /// Replaces the last self-signed certificate whose key identifier matches. A new record is
    /// appended only when no cached certificate has that identifier. If matches exist but none is
    /// self-signed, nothing changes.
    /// </summary>
    private int changeSuitableCertificate(int slotIx, byte[] kid, byte[] certBlob) {
        // Now select a suitable certificate (latest self-signed certificate with identical KeyID) and replace it
        int    iReplacedCertIx = -1;
        bool   bAdded = true;
        for (int i = 0; i < certs.Length; i++) {
            try {
                Certificate c = certs[i].cert;
                if (!ArraysEquals(kid, c.getSubjectKeyIdentifier()))
                    continue;
                bAdded = false; // at least one certificate with matching KeyID present
                if (c.isSelfSigned()) {
                    iReplacedCertIx = i;
                }
            } catch (DsException) {
                ;
            }
        }
        int iNew = 0;
        if (iReplacedCertIx >= 0) {
            // CertRecord is a struct, but indexing the array gives the element itself, so this
            // updates the cached entry.
            certs[iReplacedCertIx].cert = new Certificate(certBlob);
        }
        if (bAdded) {
            Array.Resize<CertRecord>(ref certs, certs.Length + 1);
            ref CertRecord xrcd = ref certs[certs.Length - 1];
            xrcd = new CertRecord(new Certificate(certBlob), slotIx);
            iNew++;
        }
        // Counts only appended certificates; a replacement returns 0.
        return iNew;
    }

    private int findExternalCertificates(int slotIx, String pathList, byte[] kid) {
        int iNew = 0;
        if (pathList != null && pathList.Length > 0) {
            String[] aPaths = pathList.Split(new char[]{';'});
            foreach (String sPath0 in aPaths) {
                String sPath = sPath0;

                // Entries starting with '*' are reserved for CMP server addresses and are skipped
                // here. Empty entries are skipped too.
                if (sPath.StartsWith("*")) { // url
                    sPath = null;
                }
                if (sPath != null && sPath.Length > 0) {
                    CertstoreDir finder = new CertstoreDir(sPath);
                    byte[] certBlob = finder.findCertificate(1, kid);
                    if (certBlob != null) {
                        iNew += changeSuitableCertificate(slotIx, kid, certBlob);
                    }
                }
            }
        }
        return iNew;
    }

    private int findExternalCertificatesCMP(int slotIx, UriTransport transport, String urlList, byte[] kid) {
        int iNew = 0;
        byte[][] aAuth = new byte[2][];
        int iFill = 0;
        // Only the key identifier is sent; the second authentication value stays null.
        aAuth[iFill++] = kid;
        if (urlList != null && urlList.Length > 0) {
            String[] aUrls = urlList.Split(new char[]{';'});
            foreach (string url in aUrls) {
                String sUrl = url;
                if (sUrl != null && sUrl.Length > 0) {
                    CertificateFinder cf;
                    try {
                        cf = DatSlot.RequestCmpServer(transport, sUrl, aAuth[0], aAuth[1], 0);
                    } catch (Exception) {
                        cf = null;
                    }
                    bool bFound = false;
                    if (cf != null) {
                        try {
                            byte[] certBlob = cf.findCertificate(1, kid);
                            if (certBlob != null) {
                                bFound = true;
                                iNew += changeSuitableCertificate(slotIx, kid, certBlob);
                            }
                        } catch (CertificateException) {
                            ;
                        }
                    }
                    // Stops at the first server that returns a certificate; servers that fail or
                    // throw are skipped.
                    if (bFound)
                        break; // No need to ask other servers
                }
            }
        }
        return iNew;
    }

    /**
     * Find suitable certificates for each key pair in slot(s).
     * If a suitable certificate was found it is added to the cached certificate
     * list of the store.
     * For each slot a certificate list is used in conjunction with file paths
     * defined by a 'pathList' semicolon-separated string.
     * Files paths in the search string that start with an asterisk ('*')
     * are considered non-functional (used by getCertificatesByCMP method).
     * @param nslot, if specified non-negative,  restricts the search to the given slot
     * @param pathList is directories and/or files where certificates are stored
     * @return the number of certificates found and added
     **/
    public override int findAssociatedCertificates(int nslot, String pathList) {
        ensureCertificates();
        if (nslot >= slots.Length)
            throw new DsInvalidParamException();
        int iFound = 0;
        for (int i = 0; i < slots.Length; i++) {
            if (nslot >= 0 && nslot != i)
                continue;
            String[] aLabels = enumLabels(i);
            for (int j = 0; j < aLabels.Length; j++) {
                byte[] kid = getKeyIdentifier(i, aLabels[j]);
                iFound  += findExternalCertificates(i, pathList, kid);
            }
        }
        return iFound;
    }

    /**
     * Find suitable certificates for each key pair in slot(s).
     * If a suitable certificate was found it is added to the cached certificate
     * list of the store.
     * For each slot the certificate servers listed in a semicolon-separated
     * 'urlList' are queried until one of them returns a certificate.
     * @param nslot, if specified non-negative,  restricts the search to the given slot
     * @param transport is the transport module to use for message exchange
     * @param urlList is a semicolon-separated list of CMP server addresses
     * @return the number of certificates found and added
     **/
    public override int findAssociatedCertificatesByCMP(int nslot, UriTransport transport, String urlList) {
        ensureCertificates();
        if (nslot >= slots.Length)
            throw new DsInvalidParamException();
        int iFound = 0;
        for (int i = 0; i < slots.Length; i++) {
            if (nslot >= 0 && nslot != i)
                continue;
            String[] aLabels = enumLabels(i);
            for (int j = 0; j < aLabels.Length; j++) {
                byte[] kid = getKeyIdentifier(i, aLabels[j]);
                iFound  += findExternalCertificatesCMP(i, transport, urlList, kid);
            }
        }
        return iFound;
    }

    /**
     * Stores associated certificate of one or all slots into a given cache folder.
     * @param nslot, if specified non-negative,  restricts the search to the given slot
     * @param folderPath is a full path for the certificate stub folder
     **/
    public override void storeAssociatedCertificates(int nslot, String folderPath) {
        ensureCertificates();
        if (nslot >= slots.Length)
            throw new DsInvalidParamException();
        for (int i = 0; i < certs.Length; i++) {
            if (nslot >= 0 && nslot != certs[i].slot)
                continue;
            Certificate c = certs[i].cert;
            String ppath = System.IO.Path.Combine(folderPath, CertstoreCms.makeCachingFilename(c));
            // An existing file with the same name is overwritten, and the folder must already
            // exist.
            System.IO.File.WriteAllBytes(ppath, c.getEncoded());
        }
    }
}

}
