/*
 * Manages one password-protected key container slot holding up to two private keys, their key
 * identifiers and any certificates found for them. The constructor only validates and stores the
 * encrypted blob and an optional key-identifier record. login derives a Gost28147 key from the
 * password, decrypts the blob, checks a 4-byte MAC, and runs parseContainer to rebuild each key
 * into pkcs8keys. While logged in, the lookup methods map identifiers, public keys and labels to
 * bag index 0 or 1, bounded by bagsLength. After changePassword, getEncoded or logout re-encrypts
 * decryptedKey under cachedPsw.
 */
using System;
using System.Text;
using IxdeVio;
using System.IO;
using BridaVia.Algorithms;
using BridaVia.Certificates;
using BridaVia.PrivateKeys;
using BridaVia.Transport;

namespace BridaVia.KeyStores
{
    internal class DatSlot
    {
        public string description;
        /// <summary>
        /// True when no encrypted blob was supplied. Such a slot can still receive a password
        /// through changePassword and be logged into with it.
        /// </summary>
        public bool empty;
        /// <summary>
        /// Means decryptedKey must be re-encrypted under cachedPsw before encryptedKey is current
        /// again; getEncoded clears it after doing so.
        /// </summary>
        public bool modified;
        public string fileName;
        /// <summary>
        /// The number of keys in use, 1 or 2. Every per-bag array has two entries, and most lookups
        /// stop at this count.
        /// </summary>
        public int bagsLength = 2;
        
        /// <summary>
        /// Certificates matched to each bag. A self-signed entry may be replaced by later searches
        /// or trySuitableCertificate; any other entry is kept.
        /// </summary>
        private Certificate[] externalCerts = new Certificate[2];
        /// <summary>
        /// Public key bits per bag, filled lazily by keyByPublic; logout does not clear them.
        /// </summary>
        private byte[][] pubkeys = new byte[2][];
        private byte[][] pkcs8keys = new byte[2][];
        /// <summary>
        /// Key identifiers per bag. They are first taken as 32-byte values from data11, and
        /// parseContainer replaces them at login with those read from the container.
        /// </summary>
        private byte[][] kids = new byte[2][];

        private CryptoAlgorithmFactory algs;

        private byte[] encryptedKey;
        /// <summary>
        /// The plaintext container followed by trailing padding bytes. getEncoded requires its
        /// total length to be a multiple of 8.
        /// </summary>
        private byte[] decryptedKey;
        private byte[] keyidInfo;

        /// <summary>
        /// The password getEncoded uses for re-encryption; logout sets it to null.
        /// </summary>
        private string cachedPsw;        
        private bool loggedIn;

        public DatSlot(byte[] data6, byte[] data11, string description, CryptoAlgorithmFactory algs)
        {
            this.algs = algs;
            this.description = description;
            this.loggedIn = false;
            this.empty = (data6 == null);
            this.bagsLength = 2;

            if (data6 != null)
            {
                // data6 must be at least 64 bytes, a single DER element, and carry the expected
                // container OID. Anything else throws.
                if (data6.Length < 64 || Ddec.DerGetTotalSize(data6) != data6.Length)
                {
                    throw new DsDataCorruptedException();
                }

                string oid = Ddec.TryGetElementOid(data6, "SSD");
                if (oid == null || !oid.Equals("1.3.6.1.4.1.19398.1.1.1.2"))
                {
                    throw new DsDataCorruptedException();
                }

                encryptedKey = data6;

                // data11 is used only when it has at least 80 bytes and starts with 1. The
                // identifiers are read from offsets 16 and 48, 32 bytes each, and a zero at offset
                // 4 or 8 limits the slot to one key.
                if (data11 != null && data11.Length >= 80 && data11[0] == 1)
                {
                    keyidInfo = data11;

                    if (keyidInfo[4] == 0 || keyidInfo[8] == 0)
                    {
                        this.bagsLength = 1;
                    }

                    kids[0] = new byte[32];
                    Array.Copy(keyidInfo, 16, kids[0], 0, 32);
                    kids[1] = new byte[32];
                    Array.Copy(keyidInfo, 48, kids[1], 0, 32);
                }
            }
        }

        private byte[] DerGetBytes(byte[] der, string tpl)
        {
            return Ddec.TryGetElementBuf(der, tpl);
        }
		
		private static bool ArraysEquals(byte[] a1, byte[] a2)
		{
			// Null on either side never matches, not even null against null, so unset identifiers
			// or cache entries never compare equal.
			if (a1 == null || a2 == null || a1.Length != a2.Length)
			{
				return false;
			}

			for (int i = 0; i < a1.Length; i++ )
			{
				if (a1[i] != a2[i])
				{
					return false;
				}
			}

			return true;
		}		

        /// <summary>
        /// Reverses the bit order inside each byte in place, leaving byte order unchanged, by
        /// swapping adjacent bits, then bit pairs, then nibbles. For example, 0x12 (00010010)
        /// becomes 0x21, then 0x84, then 0x48 (01001000).
        /// </summary>
        private static void bitReverse(byte[] a)
        {
            if (a == null)
            {
                return;
            }

            for (int i = 0; i < a.Length; i++)
            {
                byte b = a[i];
                b = (byte)(((b & 0x55) << 1) | ((b >> 1) & 0x55));
                b = (byte)(((b & 0x33) << 2) | ((b >> 2) & 0x33));
                b = (byte)(((b & 0x0F) << 4) | ((b >> 4) & 0x0F));
                a[i] = b;
            }
        }

        private void parseContainer()
        {
            // Resets bagsLength to 1, overriding what data11 implied. It is raised to 2 below only
            // if the second key's identifier attribute exists. The first key is always wrapped as
            // SEQUENCE { INTEGER 0, parameters element, OCTET STRING key }.
            this.bagsLength = 1;

            byte[] kid1 = DerGetBytes(decryptedKey, "Sisqj0:1.3.6.1.4.1.19398.1.1.2.1 UQ");
            this.kids[0] = kid1;

            DerEncoder encPkcs8 = new DerEncoder();
            byte[] domainParams1 = DerGetBytes(decryptedKey, "Sis");
            byte[] point1 = DerGetBytes(decryptedKey, "SisQ");
            encPkcs8.SeqBegin();
            encPkcs8.addInteger(0);
            encPkcs8.addObject(domainParams1);
            encPkcs8.addOctets(point1);
            encPkcs8.SeqEnd();

            this.pkcs8keys[0] = encPkcs8.getEncoded();

            kid1 = DerGetBytes(decryptedKey, "Sisqj0:1.3.6.1.4.1.19398.1.1.2.5 UQ");

            if (kid1 != null)
            {
                this.bagsLength = 2;

                this.kids[1] = kid1;

                byte[] data2 = DerGetBytes(decryptedKey, "Sisqj0:1.3.6.1.4.1.19398.1.1.2.2 Us");

                byte[] info2 = DerGetBytes(data2, "SxQ");
                
                encPkcs8 = new DerEncoder();
                
                // A parameter set given as an OID is copied as that OID alone; otherwise an
                // explicit parameter SEQUENCE is assembled from the separate fields.
                string oid = Ddec.TryGetElementOid(data2, "SD");
                if (oid != null)
                {
                    encPkcs8.addOid(oid);
                }
                else
                { 
                    int P = 0;
                    int Q = 0;
                    encPkcs8.SeqBegin();
                    
                    int s1;
                    // When the s1 lookup gives 0, the alternative layout holding s1, P and Q one
                    // level deeper is read instead.
                    int s2 = Ddec.TryGetElementInt(data2, "SSoe0SI");
                    s1 = Ddec.TryGetElementInt(data2, "SSoe0SiI");
                    if (s1 == 0)
                    {
                        s1 = Ddec.TryGetElementInt(data2, "SSoe0SiSI");
                        P = Ddec.TryGetElementInt(data2, "SSoe0SiSiI");
                        Q = Ddec.TryGetElementInt(data2, "SSoe0SiSiiI");
                    }
                    
                    encPkcs8.SeqBegin();
                    encPkcs8.addInteger(s2);
                    // Writes s1 alone when Q is 0, or a nested SEQUENCE of Q, P and s1 in that
                    // order. Nothing follows s2 if s1 is still 0.
                    if (s1 != 0)
                    {
                        if (Q == 0)
                        {
                            encPkcs8.addInteger(s1);
                        }
                        else
                        {
                            encPkcs8.SeqBegin();
                            encPkcs8.addInteger(Q);
                            encPkcs8.addInteger(P);
                            encPkcs8.addInteger(s1);
                            encPkcs8.SeqEnd();
                        }
                    }
                    encPkcs8.SeqEnd();
                    
                    // The two plain elements are copied unchanged with addObject, while the two
                    // octet-string values go through addOctetsReverse.
                    byte[] octets1 = Ddec.TryGetElementBuf(data2, "SSoe0si");
                    encPkcs8.addObject(octets1);
                    octets1 = Ddec.TryGetElementBuf(data2, "SSoe0siQ");
                    encPkcs8.addOctetsReverse(octets1);
                    octets1 = Ddec.TryGetElementBuf(data2, "SSoe0siqi");
                    encPkcs8.addObject(octets1);
                    octets1 = Ddec.TryGetElementBuf(data2, "SSoe0siqiQ");
                    encPkcs8.addOctetsReverse(octets1);

                    encPkcs8.SeqEnd();
                }

                byte[] info1 = encPkcs8.getEncoded();

                byte[] point2 = DerGetBytes(decryptedKey, "Sisqj0:1.3.6.1.4.1.19398.1.1.2.3 UG");
                // The second key value is bit-reversed in place before it is wrapped; see
                // bitReverse.
                bitReverse(point2);

                encPkcs8 = new DerEncoder();
                encPkcs8.SeqBegin();
                encPkcs8.addInteger(0);

                encPkcs8.SeqBegin();
                encPkcs8.addOid("1.2.804.2.1.1.1.1.3.1.1");

                encPkcs8.SeqBegin();
                encPkcs8.addObject(info1);
                // info2 is optional and, when present, follows the parameters inside the same
                // SEQUENCE.
                if (info2 != null)
                {
                    encPkcs8.addOctets(info2);
                }
                encPkcs8.SeqEnd();

                encPkcs8.SeqEnd();

                encPkcs8.addOctets(point2);
                encPkcs8.SeqEnd();

                this.pkcs8keys[1] = encPkcs8.getEncoded();
            }
		}       
       
        /// <summary>
        /// Turns the password into the Gost28147 key by hashing its Encoding.Default bytes once
        /// with Gost34311, then rehashing the 32-byte digest 9999 times, 10000 hashes in all. The
        /// key therefore depends on the platform's Encoding.Default for non-ASCII passwords.
        /// </summary>
        private Gost28147 getEncryptor(string password)
        {
            byte[] bpsw = Encoding.Default.GetBytes(password);
            Gost34311 hashFunction = new Gost34311(null, null, true);
            hashFunction.Hash(bpsw, bpsw.Length);
            Array.Clear(bpsw, 0, bpsw.Length);
            byte[] salt = hashFunction.HashEnd();

            for (int i = 0; i < 9999; i++)
            {
                hashFunction.Hash(salt, 32);
                salt = hashFunction.HashEnd();
            }

            hashFunction.Clear();
            Gost28147 g28147 = new Gost28147(Gost28147.getVector("400D9F7957C1ACF28ABED466E53B28134A6334ABE5D116CCBD00F257799E882F7D11E942A7C3502C04FABB6E98D5863FD2A8E057FC13312FB5746B9E46CD098A"), salt, false);
            return g28147;
        }

        public byte[] getEncoded()
        {
            if (modified) 
            {
                if (!loggedIn)
                {
                    throw new DsInvalidOperationException("not logged in");
                }

                // Whole-buffer encryption needs a length that is a multiple of 8. For example, 203
                // DER bytes plus 5 padding bytes gives 208, so addition is 5.
                if (decryptedKey.Length % 8 != 0)
                {
                    throw new ArgumentException("assert mod8");
                }

                int dataLength = Ddec.DerGetTotalSize(decryptedKey);
                int addition = decryptedKey.Length - dataLength;
                encryptedKey = (byte[])decryptedKey.Clone();
                Gost28147 g28147 = getEncryptor(cachedPsw);
                byte[] imito = new byte[4];
                byte[] encAddition =  new byte[addition];

                g28147.ClearSync();
                // The MAC covers only the dataLength plaintext bytes and is taken before M1Enc
                // overwrites the buffer; login checks it in mirror order, after decrypting.
                g28147.MAC(encryptedKey, 0, dataLength);
                g28147.GetMAC4(imito, 0);
                g28147.M1Enc(encryptedKey, 0, encryptedKey.Length);
                // The encrypted padding is stored beside the MAC in the header, and the first
                // dataLength encrypted bytes go into the element written by addSpecific. login
                // reads and reassembles both parts.
                Array.Copy(encryptedKey, dataLength, encAddition, 0, addition);

                g28147.Cleanup();               

                DerEncoder der = new DerEncoder();
                
                der.SeqBegin();
                der.SeqBegin();
                der.addOid("1.3.6.1.4.1.19398.1.1.1.2");
                der.SeqBegin();
                der.addOctets(imito);
                der.addOctets(encAddition);
                der.SeqEnd();
                der.SeqEnd();
                der.addSpecific(4, encryptedKey, dataLength);

                der.SeqEnd();

                encryptedKey = der.getEncoded();
                modified = false;
            }

            // A slot that was never given a blob throws here.
            if (encryptedKey == null)
            {
                throw new DsInvalidOperationException("empty slot");
            }

            return encryptedKey;
        }

        public bool login(string password)
        {
            // A wrong password or damaged data returns false rather than throwing. For an empty
            // slot, login succeeds only with a password set earlier through changePassword.
            if (loggedIn)
            {
                throw new KeyStoreException("already loggedIn", null);
            }

            if (this.empty)
            {
                if (cachedPsw == null || !cachedPsw.Equals(password))
                {
                    return false;
                }
                this.loggedIn = true;
                return true;
            }

            int addLength = 0;
            // Reads the three header parts: the encrypted data, the 4-byte MAC and the optional
            // encrypted padding. They are joined back into one buffer before decryption.
            byte[] encodedData = DerGetBytes(encryptedKey, "SsQ");
            byte[] mac = DerGetBytes(encryptedKey, "SSdSQ");
            byte[] encodedAddition = DerGetBytes(encryptedKey, "SSdSqQ");
        
            if (encodedAddition != null)
            {
                addLength = encodedAddition.Length;
            }

            decryptedKey = new byte[encodedData.Length + addLength];
            Array.Copy(encodedData, 0, decryptedKey, 0, encodedData.Length);
            if (addLength > 0)
            {
                Array.Copy(encodedAddition, 0, decryptedKey, encodedData.Length, addLength);
            }

            Gost28147 g28147 = getEncryptor(password);
            g28147.M1Dec(decryptedKey, 0, decryptedKey.Length);

            g28147.ClearSync();
            g28147.MAC(decryptedKey, 0, encodedData.Length);
            bool success = g28147.CheckMAC4(mac, 0);
            g28147.Cleanup();
                        
            // The password is accepted only when the MAC matches, the plaintext starts with 0x30,
            // and its DER length equals the data part exactly, which excludes the padding.
            if (!success || decryptedKey[0] != 0x30 || Ddec.DerGetTotalSize(decryptedKey) != encodedData.Length)
            {
                return false;
            }
            
            // parseContainer runs before loggedIn is set, so if it throws the slot stays logged
            // out.
            this.parseContainer();
            cachedPsw = password;
            this.loggedIn = true;

            return true;
        }

        public void logout()
        {
            // Pending changes are flushed first, because getEncoded needs the plaintext and
            // cachedPsw that are wiped just after. The buffers are zeroed in place, not released.
            if (this.modified)
            {
                this.getEncoded();
            }
            if (this.decryptedKey != null) 
            {
                Array.Clear(decryptedKey, 0, decryptedKey.Length);
            }
            if (this.pkcs8keys[0] != null)
            {
                Array.Clear(pkcs8keys[0], 0, pkcs8keys[0].Length);
            }
            if (this.pkcs8keys[1] != null)
            {
                Array.Clear(pkcs8keys[1], 0, pkcs8keys[1].Length);
            }
            this.cachedPsw = null;
            this.loggedIn = false;
        }

        public bool isLoggedIn()
        {
            return this.loggedIn;
        }

        public bool changePassword(string oldPassword, string newPassword)
        {
             // When logged in, the old password must equal cachedPsw, and the change is written at
             // the next getEncoded or logout. An empty slot that is not logged in stores the new
             // password without checking the old one. Otherwise the method logs in with the old
             // password, swaps cachedPsw, sets modified and logs out, and that logout re-encrypts
             // under the new password.
             if(this.loggedIn)
             {
                 if (!oldPassword.Equals(this.cachedPsw))
                 {
                     return false;
                 }
                 this.cachedPsw = newPassword;
                 this.modified = !this.empty;
             }
             else if (this.empty)
             {
                 this.cachedPsw = newPassword;
             }
             else
             {
                 if (!login(oldPassword))
                 {
                     return false;
                 }
                 this.cachedPsw = newPassword;
                 this.modified = true;
                 logout();
             }

            return true;
        }
                
        public string getBagLabel(int bagIx)
        {
            // label starts as null, so this always returns "##" followed by the index, such as
            // "##1". keyByLabel and keyIdByLabel depend on that form.
            string label = null;
            if (label == null || label.Length == 0)
            {
                label = "##" + Convert.ToString(bagIx);
            }
            return label;
        }
        
        public byte[] pkcs8data(int bagIx)
        {
            // Returns the live array, not a copy; logout zeroes it in place, so a held reference
            // then reads zeros.
            if (bagIx >= bagsLength || !loggedIn)
            {
                return null;
            }
            return pkcs8keys[bagIx];
        }

		public int keyByKeyIdentifier(byte[] skid)
        {
			// Both identifiers are checked regardless of bagsLength; a null entry never matches.
			if (ArraysEquals(kids[0], skid))
			{
				return 0;
			}
			else if (ArraysEquals(kids[1], skid))
			{
				return 1;
			}
			else
			{
				return -1;
			}
        }
		
		public int keyByCertId(byte[] derCertIdentifier)
		{
			// A leading 0x30 byte is matched against each bag's certificate through
			// isMyIdentifier. A leading 4 byte has its first two bytes dropped and the rest
			// matched as a key identifier, so a 34-byte input yields 32 bytes. Inputs shorter than
			// 3 bytes or with any other first byte give -1.
			if (derCertIdentifier == null || derCertIdentifier.Length < 3)
			{
				return -1;
			}

			if (derCertIdentifier[0] == 0x30)
			{
				for (int i = 0; i < this.bagsLength; i++)
				{
					if (externalCerts[i] != null && externalCerts[i].isMyIdentifier(derCertIdentifier))
					{
						return i;
					}
				}
				return -1;
			}
			else if (derCertIdentifier[0] == 4)
			{
				byte[] wrapped = new byte[derCertIdentifier.Length - 2];
				Array.Copy(derCertIdentifier, 2, wrapped, 0, wrapped.Length);
				return keyByKeyIdentifier(wrapped);
			}
			else
			{
				return -1;
			}		
		}
      
		public int keyByPublic(byte[] pubKeyInfo)
		{
			// Compares the key bits with each bag's cached public key. While logged in, an empty
			// cache entry is first filled by loading the private key through getSignerAlg. When
			// logged out, only entries cached earlier can match.
			byte[] pubKey;
			Ddec.DerGetElementBuf(pubKeyInfo, "SsG", out pubKey);
			
			for (int i = 0; i < bagsLength; i++)
			{
				if (this.pubkeys[i] == null && this.loggedIn)
				{
					PrivateKey pk = this.algs.getSignerAlg(this.pkcs8data(i), null, 0, null);
					if (pk != null)
					{
						Ddec.DerGetElementBuf(pk.getPublicKeyInfo(), "SsG", out this.pubkeys[i]);
						pk.cleanup();
					}
				}
				
				if (ArraysEquals(pubKey, this.pubkeys[i]))
				{
					return i;
				}
			}
			return -1;
		}
		
        public int keyByLabel(string label)
        {
            for (int i = 0; i < bagsLength; i++)
            {
                if (label.Equals(getBagLabel(i)))
                {
                    return i;
                }
            }
            return -1;
        }

        public byte[] keyIdByLabel(string label)
        {
            for (int i = 0; i < bagsLength; i++)
            {
                if (label.Equals(getBagLabel(i)))
                {
                    return kids[i];
                }
            }
            return null;
        }

        public int certByPublic(byte[] pubKeyInfo)
        {
            // Null input gives -1; otherwise the key bits are compared with the public key of each
            // bag's found certificate.
            if (pubKeyInfo == null)
            {
                return -1;
            }

            byte[] publicKey;
            Ddec.DerGetElementBuf(pubKeyInfo, "SsG", out publicKey);

            for (int i = 0; i < bagsLength; i++)
            {
                if (this.externalCerts[i] != null)
                {
                    byte[] bb = this.externalCerts[i].getPublicKey();
                    if (ArraysEquals(publicKey, bb))
                    {
                        return i;
                    }
                }
            }

            return -1;
        }

        public Certificate getCert(int bagIx)
        {
            if (bagIx >= this.bagsLength)
            {
                return null;
            }
            return this.externalCerts[bagIx];
        }

        public bool trySuitableCertificate(int bagIx, Certificate cert)
        {
            // Uses the same replacement rule as the certificate searches: an empty or self-signed
            // entry is replaced, and any other entry is kept and false is returned.
            if (bagIx >= this.bagsLength)
            {
                return false;
            }
            if (this.externalCerts[bagIx] == null || this.externalCerts[bagIx].isSelfSigned())
            {
                this.externalCerts[bagIx] = cert;
                return true;
            }
            return false;
        }

        /// <summary>
        /// searches local certificate directories
        /// </summary>
        /// <param name="pathList">semicolon separated list of directories</param>
        public int findExternalCertificates(string pathList)
        {
            // A path starting with * is resolved against the directory of fileName; for example,
            // fileName C:\keys\k.dat turns *\certs into C:\keys\certs. Without fileName such a
            // path is skipped. The result counts bags holding a certificate, including ones found
            // earlier.
            if (pathList != null && pathList.Length > 0)
            {
                string[] paths = pathList.Split(';');

                foreach (string p0 in paths)
                {
                    string p = p0;

                    if (p.StartsWith("*"))
                    {
                        if (fileName == null)
                        {
                            p = null;
                        }
                        else
                        {
                            string parentDir = Path.GetDirectoryName(fileName);
                            p = parentDir + p.Substring(1);
                        }                    
                    }

                    if (p != null && p.Length > 0)
                    {
                        CertstoreDir dir = new CertstoreDir(p);

                        for (int i = 0; i < bagsLength; i++)
						{
							byte[] derCert = dir.findCertificate(
								1, 
								this.kids[i]);
							if (derCert != null)
							{
								Certificate cert = new Certificate(derCert);
								if (externalCerts[i] == null || externalCerts[i].isSelfSigned())
								{
									externalCerts[i] = cert;
								}
							}
						}
                    }
                }
            }
            
            int foundCerts = 0;
            for (int i = 0; i < bagsLength; i++)
            {
                if (externalCerts[i] != null)
                {
                    foundCerts++;
                }
            }
            return foundCerts;
        }
        
        public static CertstoreCms RequestCmpServer
            (UriTransport transport, string url, byte[] kid1, byte[] kid2, int extCertsLevel)
        {
            // -- кодируем запрос
            byte[] req = new byte[120];

            // Builds a fixed 120-byte request. Byte 0 is 13 and byte 8 is the request type.
            // 32-byte identifiers fill offsets 12 to 43 and 44 to 75, and bytes 108 and 112 flag
            // extCertsLevel above 0 and above 1.
            req[0] = 13;
            req[8] = 1; // requestType = 1
            if (kid2 != null) req[8] = 2;

            if (kid1 != null)
            {
                Array.Copy(kid1, 0, req, 12, kid1.Length);
            }
            if (kid2 != null)
            {
                Array.Copy(kid2, 0, req, 44, kid2.Length);
            }

            if (extCertsLevel > 0) 
            {
                req[108] = 1;
            }
            if (extCertsLevel > 1) 
            {
                req[112] = 1;
            }

            req[116] = 0;

            DerEncoder der = new DerEncoder();
            der.SeqBegin();
            der.addOid("1.2.840.113549.1.7.1");
            der.SpecificBegin(0xa0);
            der.addOctets(req);
            der.SpecificEnd();
            der.SeqEnd();
            // -- запрос закодирован

            if (transport is HttpTransport && !url.StartsWith("http"))
            {
                // A scheme is added only for HttpTransport, and only when the text does not
                // already start with http.
                url = "http://" + url;
            }
            
            // A URL ending in / is used as given, so it must already hold the full service path;
            // any other URL gets /services/cmp/ appended.
            if (!url.EndsWith("/"))
            {
                url += "/services/cmp/";
            }

            byte[] response = transport.post(url, der.getEncoded(), null, null);

            response = Ddec.TryGetElementBuf(response, "SdE0Q");

            // The first 8 bytes of the extracted element are skipped and the rest is parsed as
            // CmsSigned. A missing element or one of 8 bytes or fewer gives null.
            if (response != null && response.Length > 8)
            {
                // выдернем 8 байт

                byte[] der2 = new byte[response.Length - 8];
                Array.Copy(response, 8, der2, 0, response.Length - 8);

                CmsSigned cms = new CmsSigned(der2);
                return new CertstoreCms(cms);
            }

            return null;
        }

        public int findExternalCertificatesCMP(UriTransport transport, string urlList)
        {
            // Tries each server in order, treating a failed request like an empty answer. The
            // search stops after a server that supplied at least one certificate once every bag in
            // use has one. The result counts bags holding a certificate.
            if (urlList != null && urlList.Length > 0)
            {
                string[] paths = urlList.Split(';');
                foreach (string p in paths)
                {
                    if (p != null && p.Length > 0)
                    {
                        CertificateFinder cfinder;

                        try
                        {
                            // Both identifiers are sent, with extCertsLevel 0, so the request type
                            // is 2 whenever kids[1] is set, even when bagsLength is 1.
                            cfinder = DatSlot.RequestCmpServer(transport, p, this.kids[0], this.kids[1], 0);
                        }
                        catch (Exception)
                        {
                            cfinder = null;
                        }

                        bool certsFoundHere = false;

                        if (cfinder != null)
                        {
                            for (int i = 0; i < bagsLength; i++)
                            {
                                byte[] derCert = cfinder.findCertificate(
                                    1, 
                                    this.kids[i]);
									
                                if (derCert != null)
                                {
                                    Certificate cert = new Certificate(derCert);
                                    if (externalCerts[i] == null || externalCerts[i].isSelfSigned())
                                    {
                                        externalCerts[i] = cert;
                                    }
                                    certsFoundHere = true;
                                }
                            }
                        }

                        bool ok = (externalCerts[0] != null) && 
                                  ((externalCerts[1] != null) || bagsLength < 2);
			
                        if (certsFoundHere && ok)
                        {
                            break;
                        }
                    }
                }
            }

            int r = 0;
            for (int i = 0; i < bagsLength; i++)
            {
                if (externalCerts[i] != null)
                {
                    r++;
                }
            }
            return r;
        }
    }
}
