/*
 * Builds the library's algorithm objects from OID strings: digests, signature verifiers, HMACs and
 * MACs, content ciphers, key wrapping, password-based schemes, signing keys, symmetric wrapping
 * and random generators. Each lookup compares the OID with fixed strings or a fixed prefix and
 * returns null when nothing matches, so callers must check for null. Several builders call back
 * into getDigestAlg for the hash they wrap. The KDF OIDs chosen in getWrapAlg are the ones
 * getSymmetricWrappingAlg maps back to hashes. Generated parameters, keys and seeds all come from
 * one static PRNG that every instance shares behind a lock.
 */
using System;
using System.Security.Cryptography;
using BridaVia.Algorithms;
using BridaVia.KeyStores;
using BridaVia.PrivateKeys;
using BridaVia.Pkcs11;
using BridaVia.Pkcs11.Wrapper;

namespace BridaVia.Algorithms
{
    public class CryptolibAlgFactory : CryptoAlgorithmFactory
    {
        /// <summary>
        /// Guards both the lazy creation of rng and every use of it, so concurrent callers of
        /// generateRandom and getRandomNumberAlg never use the generator at the same time.
        /// </summary>
        static private Object rngLock = new Object();
	    /// <summary>
	    /// Created on first need rather than at type load, then shared by all instances of this
	    /// factory; nothing here resets it.
	    /// </summary>
	    static private PrngX917with7624 rng = null;

        public CryptolibAlgFactory()
        {

        }

        /// <summary>
        /// Maps a hash OID to a digest object. For the GOST 34.311 OID the S-box comes from the
        /// certificate's public-key parameters when the certificate's key OID is one of the two
        /// listed and those parameters exist; otherwise it comes from param, which may be null. The
        /// three DSTU 7564 OIDs differ only in output size: 256, 384 or 512.
        /// </summary>
        public override MessageDigestAlg getDigestAlg(string oid, byte[] param, Certificate cert)
        {
            if (oid.Equals("1.2.804.2.1.1.1.1.2.1"))
            {
                // ГОСТ 34.311
                if (cert != null)
                {
                    String pkOid = cert.getPublicKeyAlgOid();
                    if (pkOid.Equals("1.2.804.2.1.1.1.1.3.1.1") || pkOid.Equals("1.2.804.2.1.1.1.1.3.1.1.1.1"))
                    {
                        // DSTU41
                        byte[] certParams = cert.getPublicKeyAlgParams();
                        if (certParams != null)
                        {
                            byte[] sbox;
                            // Takes the S-box at element path "Sxq" of the certificate parameters,
                            // and it wins over any param passed in.
                            Ddec.DerGetElementBuf(certParams, "Sxq", out sbox);
                            return new MessageDigestGost34311(sbox);
                        }
                    }
                }
                return new MessageDigestGost34311(param);  // S-box может быть задан снаружи
            }

            if (oid.Equals("1.2.804.2.1.1.1.1.2.2.1"))
                return new MessageDigestDstu7564(256);

            if (oid.Equals("1.2.804.2.1.1.1.1.2.2.2"))
                return new MessageDigestDstu7564(384);

            if (oid.Equals("1.2.804.2.1.1.1.1.2.2.3"))
                return new MessageDigestDstu7564(512);

            return null;
        }

        /// <summary>
        /// Pairs each of four signature OIDs with a fixed hash OID. digestOid and digestParams are
        /// not read, so sgOid alone decides the hash. The certificate is forwarded so that the
        /// DSTU41 branch can take its S-box from the key parameters.
        /// </summary>
        public override MessageVerifierAlg getVerifierAlg(string digestOid, byte[] digestParams, string sgOid, byte[] sgParams, Certificate cert)
        {
            if(sgOid.Equals("1.2.804.2.1.1.1.1.3.1.1")) {   // DSTU41
                MessageDigestAlg dga = getDigestAlg("1.2.804.2.1.1.1.1.2.1", null, cert);
                if (dga == null) return null;
                return new MessageVerifierDstu4145(sgOid, sgParams, cert, dga);
            }
            if(sgOid.Equals("1.2.804.2.1.1.1.1.3.6.1.1")) {
                MessageDigestAlg dga = getDigestAlg("1.2.804.2.1.1.1.1.2.2.1", null, cert);
                if (dga == null) return null;
                return new MessageVerifierDstu4145(sgOid, sgParams, cert, dga);
            }
            if(sgOid.Equals("1.2.804.2.1.1.1.1.3.6.2.1")) {
                MessageDigestAlg dga = getDigestAlg("1.2.804.2.1.1.1.1.2.2.2", null, cert);
                if (dga == null) return null;
                return new MessageVerifierDstu4145(sgOid, sgParams, cert, dga);
            }
            if (sgOid.Equals("1.2.804.2.1.1.1.1.3.6.3.1"))
            {
                MessageDigestAlg dga = getDigestAlg("1.2.804.2.1.1.1.1.2.2.3", null, cert);
                if (dga == null) return null;
                return new MessageVerifierDstu4145(sgOid, sgParams, cert, dga);
            }
            return null;
        }

        /// <summary>
        /// Turns a MAC OID into a keyed hash. Four MAC OIDs are first rewritten to their digest
        /// OIDs, so they reach the generic HMAC at the end. OIDs 2.2.4 to 2.2.6 get a dedicated
        /// DSTU 7564 MAC instead. Any other OID is tried directly as a digest OID, so plain hash
        /// OIDs also yield an HMAC.
        /// </summary>
        public override MessageDigestAlg getHmacAlg(string oid, byte[] param, byte[] keyOctets)
        {
            if(oid.Equals("1.2.804.2.1.1.1.1.1.2")) {
                oid = "1.2.804.2.1.1.1.1.2.1";
            }

            if (oid.Equals("1.2.804.2.1.1.1.1.1.4.1")) {
                oid = "1.2.804.2.1.1.1.1.2.2.1";
            }
            if (oid.Equals("1.2.804.2.1.1.1.1.1.4.2")) {
                oid = "1.2.804.2.1.1.1.1.2.2.2";
            }
            if (oid.Equals("1.2.804.2.1.1.1.1.1.4.3")) {
                oid = "1.2.804.2.1.1.1.1.2.2.3";
            }

            /* ДСТУ 7564 HMAC */
            if (oid.Equals("1.2.804.2.1.1.1.1.2.2.4"))
                return new MessageMacDstu7564(256, keyOctets);

            if (oid.Equals("1.2.804.2.1.1.1.1.2.2.5"))
                return new MessageMacDstu7564(384, keyOctets);

            if (oid.Equals("1.2.804.2.1.1.1.1.2.2.6"))
                return new MessageMacDstu7564(512, keyOctets);


            // param matters only for the GOST 34.311 hash, where it supplies the S-box; null here
            // means the OID is unknown.
            MessageDigestAlg mda = getDigestAlg(oid, param, null);
            if (mda == null) return null;
            return new MessageHmacGeneral(mda, keyOctets);
        }

        /// <summary>
        /// The GOST 28147 OID maps to MacingGost28147 with mode 0. DSTU 7624 CMAC OIDs are decoded
        /// from the one character that follows the prefix.
        /// </summary>
        public override MessageDigestAlg getMacingAlg(string oid, byte[] param, byte[] keyOctets)
        {
            if (oid.Equals("1.2.804.2.1.1.1.1.1.1.4")) {
                return new MacingGost28147(0, param, keyOctets);
            }

            /* ДСТУ 7624 MAC */
            if(oid.StartsWith("1.2.804.2.1.1.1.1.1.3.4.")) {
                int bitStrength = 0;
                int keyStrength = 0;
                // Index 24 is the first character after the 24-character prefix, so "...3.4.4"
                // gives bitStrength 128 and keyStrength 256. A digit outside 1 to 5 leaves
                // keyStrength at 0, and the method returns null.
                switch(oid[24]) {
                    case '1':   bitStrength = 128;  keyStrength = 128; break;
                    case '2':   bitStrength = 256;  keyStrength = 256; break;
                    case '3':   bitStrength = 512;  keyStrength = 512; break;
                    case '4':   bitStrength = 128;  keyStrength = 256; break;
                    case '5':   bitStrength = 256;  keyStrength = 512; break;
                }

                if (keyStrength != 0) {
                    return new MacingDstu7624CMAC(bitStrength, param, keyOctets, keyStrength);
                }
            }

            return null;
        }

        /// <summary>
        /// Builds a content cipher for the three GOST 28147 OIDs or for DSTU 7624 OIDs, filling in
        /// a random parameter and a random key when the caller gives none. A parameter is generated
        /// when both key and param are null, or when param is the inherited GENERATE array; that
        /// array is compared by reference, not by content.
        /// </summary>
        public override ContentEncryptionAlg getEncryptionAlg(string oid, byte[] param, byte[] keyOctets)
        {
            if (oid.Equals("1.2.804.2.1.1.1.1.1.1.3") || oid.Equals("1.2.804.2.1.1.1.1.1.1.2") || oid.Equals("1.2.804.2.1.1.1.1.1.1.1"))
            {
                if ((keyOctets == null && param == null) || param == GENERATE) {
                    // Builds a 12-byte DER value: a SEQUENCE tag, length 10, an OCTET STRING tag,
                    // length 8, then 8 random bytes copied in at offset 4.
                    byte[] seedB = new byte[8];
                    generateRandom(seedB);
                    param = new byte[12];
                    Array.Copy(seedB, 0, param, 4, 8);
                    param[0] = Asn1.ASN1_CLASS_Universal | Asn1.ASN1_TYPE_SEQUENCE | Asn1.ASN1_FLAG_STRUCTURED;
                    param[1] = 12 - 2;
                    param[2] = Asn1.ASN1_CLASS_Universal | Asn1.ASN1_TYPE_OctetString;
                    param[3] = 8;
                }

                bool generated = false;
                // A missing key becomes 32 random bytes, and this local array is cleared once the
                // cipher object has been built from it.
                if(keyOctets == null) {
                    keyOctets = new byte[32];
                    generateRandom(keyOctets);
                    generated = true;
                }

                // Character 22 is the last digit after the 22-character prefix, so OIDs ending in
                // 1, 2 and 3 pass modes 1, 2 and 3.
                ContentEncryptionAlg cea = new ContentEncryptionGost28147(Convert.ToInt32(oid.Substring(22, 1)), param, keyOctets);
                if (generated) {
                    Array.Clear(keyOctets, 0, 32);
                }
                return cea;
            }
            
            // ДСТУ 7624
            if(oid.StartsWith("1.2.804.2.1.1.1.1.1.3.")) {
                // After the 22-character prefix the rest must be exactly three characters, "m.s",
                // where m picks the mode and s the strengths. For example "...1.3.3.5" gives mode
                // 3, bitStrength 256 and keyStrength 512. A mode digit of 4, or any unlisted
                // digit, leaves a zero and the method returns null.
                String stripped = oid.Substring(22);
                if(stripped.Length == 3) {
                    int mode = 0;
                    int bitStrength = 0;
                    int keyStrength = 0;

                    switch (stripped[2]) {
                    case '1':   bitStrength = 128;  keyStrength = 128; break;
                    case '2':   bitStrength = 256;  keyStrength = 256; break;
                    case '3':   bitStrength = 512;  keyStrength = 512; break;
                    case '4':   bitStrength = 128;  keyStrength = 256; break;
                    case '5':   bitStrength = 256;  keyStrength = 512; break;
                    }

                    switch (stripped[0]) {
                    case '1':   mode = 1;   break;
                    case '2':   mode = 2;   break;
                    case '3':   mode = 3;   break;
                    case '5':   mode = 5;   break;
                    case '6':   mode = 6;   break;
                    }

                    if ((keyOctets == null && param == null) || param == GENERATE) {
                        // The random parameter is as long as bitStrength. For 256 that means 32
                        // random bytes in a 36-byte array, with SEQUENCE length 34 and OCTET
                        // STRING length 32. At 512 the lengths are 66 and 64, which still fit the
                        // one-byte DER length form.
                        byte[] seedB = new byte[bitStrength/8];
                        generateRandom(seedB);
                        param = new byte[4 + bitStrength / 8];
                        Array.Copy(seedB, 0, param, 4, bitStrength/8);
                        param[0] = Asn1.ASN1_CLASS_Universal | Asn1.ASN1_TYPE_SEQUENCE | Asn1.ASN1_FLAG_STRUCTURED;
                        param[1] = (byte)(bitStrength / 8 + 2);
                        param[2] = Asn1.ASN1_CLASS_Universal | Asn1.ASN1_TYPE_OctetString;
                        param[3] = (byte)(bitStrength/8);
                    }

                    bool generated = false;
                    if(keyOctets == null) {
                        // The key size follows keyStrength, for example 64 bytes for 512, and the
                        // array is cleared after the cipher is built.
                        keyOctets = new byte[keyStrength/8];
                        generateRandom(keyOctets);
                        generated = true;
                    }

                    if(mode != 0 && keyStrength != 0) {
                        ContentEncryptionAlg cea = new ContentEncryptionDstu7624(bitStrength, mode, param, keyOctets, keyStrength);
                        if (generated) {
                            Array.Clear(keyOctets, 0, keyStrength/8);
                        }
                        return cea;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns a KeyWrapDstu4145 only when the certificate's public-key OID is one of the two
        /// DSTU41 OIDs or lies under the 3.6 arc; any other key gives null. encSchema acts as a bit
        /// set: 0x200 picks the second KDF OID of each pair, and 0x100 keeps the default KDF and
        /// eidLink even for DSTU 7624 content.
        /// </summary>
        public override KeyWrapAlg getWrapAlg(int encSchema, Certificate cert, string contentEncAlgOid)
        {
            String pkOid = cert.getPublicKeyAlgOid();
            if (pkOid.Equals("1.2.804.2.1.1.1.1.3.1.1") || pkOid.Equals("1.2.804.2.1.1.1.1.3.1.1.1.1") || pkOid.StartsWith("1.2.804.2.1.1.1.1.3.6."))
            {
                String kdfOid = "1.2.804.2.1.1.1.1.3.4";
                if ((encSchema & 0x200) != 0) {
                    kdfOid = "1.2.804.2.1.1.1.1.3.5";
                }

                byte[] eidLink = { 0x30, 0x0F, 0x06, 0x0B, 0x2A, 0x86, 0x24, 0x02, 0x01, 0x01, 0x01, 0x01, 0x01, 0x01, 0x05, 0x05, 0x00 };

                // Content under the DSTU 7624 arc switches to KDF 3.7, or 3.8 when 0x200 is set,
                // unless 0x100 is set. The last character of the content OID then picks eidLink.
                // With 0x400 set, case '2' uses the same bytes as case '4'.
                if ((encSchema & 0x100) == 0 && contentEncAlgOid != null && contentEncAlgOid.StartsWith("1.2.804.2.1.1.1.1.1.3.")) {
                    kdfOid = "1.2.804.2.1.1.1.1.3.7";
                    if ((encSchema & 0x200) != 0) {
                        kdfOid = "1.2.804.2.1.1.1.1.3.8";
                    }

                    switch (contentEncAlgOid[contentEncAlgOid.Length - 1]) {
                    case '1': eidLink = new byte[]{0x30, 0x0E, 0x06, 0x0C, 0x2A, 0x86, 0x24, 0x02, 0x01, 0x01, 0x01, 0x01, 0x01, 0x03, 0x0a, 0x01}; break;
                    case '2': 
                        eidLink = new byte[]{0x30, 0x0F, 0x06, 0x0B, 0x2A, 0x86, 0x24, 0x02, 0x01, 0x01, 0x01, 0x01, 0x01, 0x03, 0x0B, 0x05, 0x00};
                        if ((encSchema & 0x400) != 0) {
                            eidLink = new byte[]{0x30, 0x0E, 0x06, 0x0C, 0x2A, 0x86, 0x24, 0x02, 0x01, 0x01, 0x01, 0x01, 0x01, 0x03, 0x0A, 0x04};
                        }
                        break;
                    case '4': eidLink = new byte[]{0x30, 0x0E, 0x06, 0x0C, 0x2A, 0x86, 0x24, 0x02, 0x01, 0x01, 0x01, 0x01, 0x01, 0x03, 0x0A, 0x04}; break;
                    default:  eidLink = new byte[]{0x30, 0x0E, 0x06, 0x0C, 0x2A, 0x86, 0x24, 0x02, 0x01, 0x01, 0x01, 0x01, 0x01, 0x03, 0x0A, 0x05}; break;
                    }
                }

                // Passes this factory along, together with the chosen KDF OID, eidLink and the
                // full encSchema bits.
                return new KeyWrapDstu4145(encSchema, kdfOid, eidLink, cert, this);
            }

            return null;
        }

        /// <summary>
        /// For the two PBES2 OIDs, the whole DER param goes to PasswordBasedPBES2. Any other OID is
        /// used as a digest OID for PBES1, with salt read from path "SosQ" and iteration count from
        /// "SosqI" of param. param is parsed before the digest lookup, which returns null for an
        /// unknown OID.
        /// </summary>
        public override PasswordBasedAlg getPasswordBasedAlg(string password, string oid, byte[] param)
        {
            if (oid.Equals("1.2.840.113549.1.5.13") || oid.Equals("1.2.840.113549.1.5.14")) {
                return new PasswordBasedPBES2(password, oid, param, this);
            }

            byte[] salt;
            Ddec.DerGetElementBuf(param, "SosQ", out salt);
            int iterationCount;
            Ddec.DerGetElementInt(param, "SosqI", out iterationCount);

            MessageDigestAlg dga = this.getDigestAlg(oid, null, null);
            if (dga == null)
                return null;

            return new PasswordBasedPBES1(password, oid, dga, salt, iterationCount, this);
        }

        /// <summary>
        /// Makes the same choice as the overload above, but salt, iterations, PRF and cipher OIDs
        /// arrive directly, so no DER is parsed. kdf2PrfOid and pbe2EncOid are used only on the
        /// PBES2 path.
        /// </summary>
        public override PasswordBasedAlg getPasswordBasedAlg(string password, string oid, byte[] salt, int iterations, string kdf2PrfOid, string pbe2EncOid)
        {
            if (oid.Equals("1.2.840.113549.1.5.13") || oid.Equals("1.2.840.113549.1.5.14")) {
                return new PasswordBasedPBES2(password, oid, salt, iterations, kdf2PrfOid, pbe2EncOid, this);
            }

            MessageDigestAlg dga = this.getDigestAlg(oid, null, null);
            if (dga == null)
                return null;

            return new PasswordBasedPBES1(password, oid, dga, salt, iterations, this);
        }

        /// <summary>
        /// Wraps a PKCS#8 key for signing. A null algOid is read from the key's DER at path "SiSD".
        /// Only OIDs that begin with the DSTU41 OID (its longer variants included) or lie under the
        /// 3.6 arc are accepted; others give null.
        /// </summary>
        public override PrivateKey getSignerAlg(byte[] pkcs8key, String algOid, int keyLength, byte[] keyParams)
        {
            if (algOid == null) {
                Ddec.DerGetElementOid(pkcs8key, "SiSD", out algOid);
            }

            if (algOid != null && (algOid.StartsWith("1.2.804.2.1.1.1.1.3.1.1") || algOid.StartsWith("1.2.804.2.1.1.1.1.3.6."))) {
                return new PrivateKeyDstuPkcs8(pkcs8key, algOid, keyLength, keyParams, this);
            }

            return null;
        }

        /// <summary>
        /// kdfOid picks the hash: the 3.4 and 3.5 family, including the .0 forms, uses GOST 34.311;
        /// 3.7 and 3.8 use 256-bit DSTU 7564; 3.7.3 and 3.7.6 use 512-bit. The OID at path "SD" of
        /// param then picks the wrapping class. A null param, an unknown kdfOid or an unknown wrap
        /// OID gives null.
        /// </summary>
        public override SymmetricWrappingAlg getSymmetricWrappingAlg(string kdfOid, byte[] param, byte[] sharedSecret, byte[] commonData, int keyLength)
        {
            string digestOid = null;
            if (kdfOid.Equals("1.2.804.2.1.1.1.1.3.4") || kdfOid.Equals("1.2.804.2.1.1.1.1.3.5")) {
                digestOid = "1.2.804.2.1.1.1.1.2.1";
            } else if (kdfOid.Equals("1.2.804.2.1.1.1.1.3.7") || kdfOid.Equals("1.2.804.2.1.1.1.1.3.8")) {
                digestOid = "1.2.804.2.1.1.1.1.2.2.1";
            } else if (kdfOid.Equals("1.2.804.2.1.1.1.1.3.7.3") || kdfOid.Equals("1.2.804.2.1.1.1.1.3.7.6")) {
                digestOid = "1.2.804.2.1.1.1.1.2.2.3";
            } else if (kdfOid.Equals("1.2.804.2.1.1.1.1.3.4.0") || kdfOid.Equals("1.2.804.2.1.1.1.1.3.5.0")) {
                digestOid = "1.2.804.2.1.1.1.1.2.1";
            }

            if (digestOid != null && param != null)
            {
                // TryGetElementOid returns null when param holds no OID at that path, and the
                // method then falls through to null.
                String eidLink = Ddec.TryGetElementOid(param, "SD");
                if (eidLink != null) {
                    if (eidLink.Equals("1.2.804.2.1.1.1.1.1.1.5")) {
                        // 28147
                        MessageDigestAlg mda = this.getDigestAlg(digestOid, null, null);
                        return new SymmetricWrappingGost5(kdfOid, param, sharedSecret, commonData, mda, this);
                    } else if (eidLink.Equals("1.2.804.2.1.1.1.1.1.3.11")) {
                        MessageDigestAlg mda = this.getDigestAlg(digestOid, null, null);
                        return new SymmetricWrappingDstu7624wrap11(kdfOid, param, 256, sharedSecret, commonData, mda, this);
                    } else {
                        /* ДСТУ 7624 KW */
                        int bitStrength = 0;
                        if (eidLink.Equals("1.2.804.2.1.1.1.1.1.3.10.1")) {
                            // Each KW OID maps to one int that is passed as is: 10.4 gives 256 + 1
                            // = 257, and 10.3 gives 512 + 4 = 516.
                            bitStrength = 128 + 1;
                        }
                        if (eidLink.Equals("1.2.804.2.1.1.1.1.1.3.10.2")) {
                            bitStrength = 256 + 2;
                        }
                        if (eidLink.Equals("1.2.804.2.1.1.1.1.1.3.10.3")) {
                            bitStrength = 512 + 4;
                        }
                        if (eidLink.Equals("1.2.804.2.1.1.1.1.1.3.10.4")) {
                            bitStrength = 256 + 1;
                        }
                        if (eidLink.Equals("1.2.804.2.1.1.1.1.1.3.10.5")) {
                            bitStrength = 512 + 2;
                        }

                        if (bitStrength != 0) {
                            MessageDigestAlg mda = this.getDigestAlg(digestOid, null, null);
                            return new SymmetricWrappingDstu7624KW(kdfOid, param, bitStrength, sharedSecret, commonData, mda, this);
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Fills outbuf from the shared generator and creates it on first use. The random
        /// parameters and keys made in getEncryptionAlg come through here.
        /// </summary>
        public override void generateRandom(byte[] outbuf)
        {
            lock (rngLock)
            {
                if (rng == null)
                {
                    rng = new PrngX917with7624(128, 256, 1);
                }

                rng.GetBytes(outbuf);
            }
        }

        /// <summary>
        /// additionalSeed is fed to the shared generator even when bitPerRound is negative and null
        /// is returned. With separate set, a new generator is built from K, V and Dt, filled with
        /// 32, 16 and 16 bytes from the shared one. Otherwise the returned wrapper draws through
        /// this factory from the shared generator.
        /// </summary>
        public override System.Security.Cryptography.RandomNumberGenerator getRandomNumberAlg(bool separate, int bitPerRound, byte[] additionalSeed)
        {
            lock (rngLock)
            {
                if (rng == null)
                {
                    rng = new PrngX917with7624(128, 256, 1);
                }

                if (additionalSeed != null)
                    rng.addSeed(additionalSeed);
            }

            if (bitPerRound < 0)
                return null;	// Generate random not supported

            if (separate) {
                /* Определяем собственный параметр для RNG */
                byte[] K = new byte[32];
                byte[] V = new byte[16];
                byte[] Dt = new byte[16];
                generateRandom(V);
                generateRandom(Dt);
                generateRandom(K);
                return new PrngX917with7624(128, 256, bitPerRound, K, V, Dt);
            } else {
                /* Используем общий */
                return new PrngInterfaceWrapper(this);
            }
        }
    }
}
