/*
 * Holds one PKCS#12 (PFX) container in memory as a flat list of bags and can serialise it back.
 * The constructor keeps the raw authenticated-safe and MAC blocks and lists the plain bags;
 * encrypted content stays hidden until login verifies the password against the MAC, caches it and
 * parses again. Edits through insertBag, removeBag, setBagAttribute, changePassword or the
 * certificate finders set modified. getEncoded, called directly or through logout, then re-encodes
 * the bags and recomputes the MAC with the cached password. The default OID fields are shared by
 * parsing, setSlotProperty and the encoders, and pick the algorithms used when writing.
 */
using System;

using System.IO;
using BridaVia.Algorithms;
using BridaVia.Certificates;
using BridaVia.PrivateKeys;
using BridaVia.Transport;

namespace BridaVia.KeyStores {
	internal class PfxSlot {
		/// <summary>
		/// Every bag in document order, plain or encrypted. Indices returned by the lookup methods
		/// point into this array and shift when removeBag runs.
		/// </summary>
		public PfxBag[] bags = new PfxBag[0];
		public string description;
		/// <summary>
		/// True when the slot was built without data and nothing has been inserted yet. login then
		/// compares against the password cached by changePassword instead of checking a MAC.
		/// </summary>
		public bool empty;
		/// <summary>
		/// Set by every edit. getEncoded rebuilds authSafe and macData only while this is true.
		/// </summary>
		public bool modified;
		public string fileName;

		/// <summary>
		/// Raw authenticated-safe content: a sequence of ContentInfo blocks. It is the exact byte
		/// range the MAC covers.
		/// </summary>
		private byte[] authSafe;
		private byte[] macData;
		private CryptoAlgorithmFactory algs;
		/// <summary>
		/// Default OIDs for MAC digest, PBE scheme, PBKDF2 PRF and content cipher. They are filled
		/// from the loaded file, from setSlotProperty or by selectAlgsSet on first encode.
		/// </summary>
		private string defAuthOid;
		private string defPbeOid;
		private string defPrfOid;
		private string defEncOid;

		private int defaultIterations = 10000;
		private int defaultSaltLength = 16;
		public bool defaultEncryptCert;
		/// <summary>
		/// Password kept after a successful login (or set on an empty slot). It is needed to
		/// decrypt on parse and to encrypt and MAC on encode.
		/// </summary>
		private string cachedPsw;
		private bool loggedIn;

		public PfxSlot(byte[] data, string description, CryptoAlgorithmFactory algs) {
			this.algs = algs;
			this.description = description;
			loggedIn = false;
			// A null data array yields an empty slot with no authSafe. getEncoded on it throws
			// until bags are inserted and the slot is logged in.
			empty = data == null;
			if (data != null) {
				authSafe = DerGetBytes(data, "SiSdE0Q");
				macData = DerGetBytes(data, "Siss");
				// A missing MAC block is tolerated here, but a missing authenticated safe is
				// treated as corrupt input.
				if (authSafe == null) throw new DsDataCorruptedException();
				defAuthOid = DerGetOid(macData, "SSSD");
				// Still logged out at this point, so only unencrypted content is listed.
				parseAuthSafe();
			}
		}

		private byte[] DerGetBytes(Pointer der, string tpl) {
			byte[] result;
			Ddec.DerGetElementBuf(der, tpl, out result);
			return result;
		}

		private byte[] DerGetBytes(byte[] der, string tpl) {
			return DerGetBytes(new Pointer(der), tpl);
		}

		private string DerGetOid(Pointer der, string tpl) {
			string result;
			// A lookup failure yields an empty string, so callers can use Equals without a null
			// check.
			if (Ddec.DerGetElementOid(der, tpl, out result) != 0) return "";
			return result;
		}

		private string DerGetOid(byte[] der, string tpl) {
			return DerGetOid(new Pointer(der), tpl);
		}

		private static bool ArraysEquals(byte[] a1, byte[] a2) {
			// A null on either side counts as a mismatch, so bags lacking an identifier never
			// match one another.
			if (a1 == null || a2 == null || a1.Length != a2.Length) return false;
			for (int i = 0; i < a1.Length; i++)
				if (a1[i] != a2[i]) return false;
			return true;
		}

		private void parseAuthSafe() {
			Ddec.DerSearchRec rec;
			Ddec.DerFindElementInit(authSafe, "S", out rec);
			// Walks each ContentInfo: PKCS#7 data is parsed directly, and PKCS#7 encryptedData is
			// decrypted with the cached password first.
			while (Ddec.DerFindNextElement(ref rec) == 0) {
				string oid = DerGetOid(rec.der, "SD");
				if (oid.Equals("1.2.840.113549.1.7.1")) {
					byte[] safeContent = DerGetBytes(rec.der, "SdE0Q");
					parseBags(safeContent, false);
				}
				// Before login, encrypted blocks are skipped entirely, so their bags do not appear
				// in the list at all.
				if (oid.Equals("1.2.840.113549.1.7.6") && loggedIn) {
					int ctl;
					string ciOid = DerGetOid(rec.der, "SdE0SiSdSD");
					byte[] paramBytes = DerGetBytes(rec.der, "SdE0SiSdSds");
					byte[] eCont = DerGetBytes(rec.der, "SdE0SiSdsY0");
				
					PasswordBasedAlg cipher = algs.getPasswordBasedAlg(cachedPsw, ciOid, paramBytes);
					ContentEncryptionAlg dec = cipher.getEncryptor();
					if (dec == null) throw new DsAlgorithmException();
					dec.decryptFinal(eCont, 0, eCont.Length, out ctl);
					// decryptFinal reports the plaintext length in ctl, and the buffer is trimmed
					// to it before parsing.
					Array.Resize(ref eCont, ctl);
					parseBags(eCont, true);
				}
			}
		}

		private void addBag(byte[] bagdata, int bagType, byte[] bagAttribs, bool storeEncrypted) {
			PfxBag bg = new PfxBag();
			bg.data = bagdata;
			bg.type = bagType;
			bg.attribs = bagAttribs;
			bg.encrypted = storeEncrypted;
			// Grows the array by one for each bag, keeping document order.
			Array.Resize(ref bags, bags.Length+1);
			bags[bags.Length - 1] = bg;
		}

		private void parseBags(byte[] safeContent, bool initiallyEncrypted) {
			Ddec.DerSearchRec rec;
			Ddec.DerFindElementInit(safeContent, "S", out rec);
			while (Ddec.DerFindNextElement(ref rec) == 0) {
				string bagTypeOid = DerGetOid(rec.der, "SD");
				byte[] attribs = DerGetBytes(rec.der, "Sde0u");
				// The five PKCS#12 bag types: key, shrouded key, certificate, CRL and secret. Any
				// other bag type is dropped silently.
				if (bagTypeOid.Equals("1.2.840.113549.1.12.10.1.1")) {
					byte[] key = DerGetBytes(rec.der, "SdE0s");
					addBag(key, PfxBag.PRIVATE_KEY, attribs, initiallyEncrypted);
				}
				if (bagTypeOid.Equals("1.2.840.113549.1.12.10.1.2")) {
					string eaOid = DerGetOid(rec.der, "SdE0SSD");
					byte[] paramBytes = DerGetBytes(rec.der, "SdE0SSds");
					// Shrouded keys are decrypted to plain PKCS#8 on load. When logged out, a bag
					// with null data still keeps the key's position and attributes.
					if (loggedIn) {
						PasswordBasedAlg cipher = algs.getPasswordBasedAlg(cachedPsw, eaOid, paramBytes);
						ContentEncryptionAlg dec = cipher.getEncryptor();
						if (dec == null) throw new DsAlgorithmException();
						// The first shrouded key decrypted supplies the default PBE scheme, PRF
						// and cipher, so a re-encode reuses the file's own algorithms.
						if (defPbeOid == null) {
							defPbeOid = cipher.getOid();
							defPrfOid = cipher.getKdf2PrfOid();
							defEncOid = cipher.getPbe2EncOid();
						}
						int l1;
						byte[] key = DerGetBytes(rec.der, "SdE0SsQ");
						dec.decryptFinal(key, 0, key.Length, out l1);
						Array.Resize(ref key, l1);
						addBag(key, PfxBag.ENCRYPTED_PRIVATE_KEY, attribs, initiallyEncrypted);
					}
					else {
						addBag(null, PfxBag.ENCRYPTED_PRIVATE_KEY, attribs, initiallyEncrypted);
					}
				}
				if (bagTypeOid.Equals("1.2.840.113549.1.12.10.1.3")) {
					byte[] cert = DerGetBytes(rec.der, "SdE0SdE0Q");
					addBag(cert, PfxBag.CERTIFICATE, attribs, initiallyEncrypted);
				}
				if (bagTypeOid.Equals("1.2.840.113549.1.12.10.1.4")) {
					byte[] crl = DerGetBytes(rec.der, "SdE0SdE0Q");
					addBag(crl, PfxBag.CRL, attribs, initiallyEncrypted);
				}
				if (bagTypeOid.Equals("1.2.840.113549.1.12.10.1.5")) {
					byte[] secret = DerGetBytes(rec.der, "SdE0x");
					addBag(secret, PfxBag.SECRET, attribs, initiallyEncrypted);
				}
			}
		}

		/// <summary>
		/// Picks a whole algorithm set from the decoded keys. It keeps the 1.2.804 set only if no
		/// decoded key has an algorithm OID outside that arc. Example: a single key under
		/// 1.2.840.113549.1.1.1 switches everything to the SHA-1 and 3DES set. Placeholder keys
		/// with null data are ignored.
		/// </summary>
		private void selectAlgsSet() {
			int pidx = 804;
			for (int i = 0; i < bags.Length; i++) {
				PfxBag bag = bags[i];
				if (bag.type == PfxBag.PRIVATE_KEY || bag.type == PfxBag.ENCRYPTED_PRIVATE_KEY) {
					if (bag.data != null) {
						string pkeyOid;
						Ddec.DerGetElementOid(bag.data, "SiSD", out pkeyOid);
						if (! pkeyOid.StartsWith("1.2.804.")) pidx = 840;
					}
				}
			}
			if (pidx == 804) {
				defAuthOid = "1.2.804.2.1.1.1.1.2.1";
				defPbeOid  = "1.2.840.113549.1.5.13"; // PBES2
				defPrfOid  = "1.2.804.2.1.1.1.1.1.2";
				defEncOid  = "1.2.804.2.1.1.1.1.1.1.3";
			}
			if (pidx == 840) {
				defAuthOid = "1.3.14.3.2.26"; // sha1
				defPbeOid  = "1.2.840.113549.1.12.1.3"; // pbe-sha1-3-des-cbc
				defPrfOid  = null;
				defEncOid  = null;
			}
		}

		/// <summary>
		/// Draws a fresh random salt on every call and builds the cipher from the current defaults.
		/// If derAlg is given, it writes the AlgorithmIdentifier there before the caller appends
		/// the ciphertext. The output buffer gets 32 bytes of headroom and is then cut to the
		/// length encryptFinal returns.
		/// </summary>
		private byte[] pbeEncrypt(bool keyMode, byte[] indata, DerEncoder derAlg) {
			if (defAuthOid == null || defPbeOid == null) selectAlgsSet();
			byte[] salt = new byte[defaultSaltLength];
			algs.generateRandom(salt);
			PasswordBasedAlg cipher = algs.getPasswordBasedAlg(cachedPsw, defPbeOid, salt, defaultIterations, defPrfOid, defEncOid);
			if (derAlg!=null) {
				derAlg.SeqBegin();
				derAlg.addOid(cipher.getOid());
				derAlg.addDerParams(cipher.getParams());
				derAlg.SeqEnd();
			}
			byte[] outdata = new byte[indata.Length+32];
			ContentEncryptionAlg enc = cipher.getEncryptor();
			if (enc == null) throw new DsAlgorithmException();
			int l2 = enc.encryptFinal(indata, 0, indata.Length, outdata, 0);
			Array.Resize(ref outdata, l2);
			return outdata;
		}

		private byte[] encodeBag(PfxBag bag) {
			DerEncoder encoder = new DerEncoder();
			encoder.SeqBegin();
			// Appends the bag type to the bag OID prefix, so each PfxBag constant must equal its
			// bag OID's last arc for a parsed file to round-trip.
			encoder.addOid("1.2.840.113549.1.12.10.1." + bag.type);
			encoder.SpecificBegin(0xa0);
			switch (bag.type) {
			case PfxBag.PRIVATE_KEY:      encoder.addObject(bag.data); break;
			// Shrouded keys are re-encrypted on every encode, each with its own new salt.
			case PfxBag.ENCRYPTED_PRIVATE_KEY:
				encoder.SeqBegin();
				byte[] encrData = pbeEncrypt(true, bag.data, encoder);
				encoder.addOctets(encrData);
				encoder.SeqEnd();
				break;
			case PfxBag.CERTIFICATE:
			case PfxBag.CRL:
				encoder.SeqBegin();
				// Under the arc rule, a certificate (type 3) gives the certType OID
				// 1.2.840.113549.1.9.22.1 and a CRL (type 4) gives the crlType OID
				// 1.2.840.113549.1.9.23.1.
				encoder.addOid("1.2.840.113549.1.9." + Convert.ToString(bag.type+19) + ".1");
				encoder.SpecificBegin(0xa0);
				encoder.addOctets(bag.data);
				encoder.SpecificEnd();
				encoder.SeqEnd();
				break;
			case PfxBag.SECRET:           encoder.addObject(bag.data); break;
			}
			encoder.SpecificEnd();
			encoder.addDerParams(bag.attribs);
			encoder.SeqEnd();
			return encoder.getEncoded();
		}

		/// <summary>
		/// Splits bags by their encrypted flag into two SafeContents. The plain one is written as a
		/// data ContentInfo; the other is encrypted as a whole into an EncryptedData (version 0). A
		/// ContentInfo is left out when it would hold no bags.
		/// </summary>
		private void encodeAuthSafe() {
			DerEncoder encoder = new DerEncoder();
			encoder.SeqBegin();
			DerEncoder egrp = new DerEncoder();
			egrp.SeqBegin();
			bool havePlain = false;
			bool haveEnc = false;
			for (int i = 0; i < bags.Length; i++) {
				byte[] bag = encodeBag(bags[i]);
				if (bags[i].encrypted) {
					egrp.addObject(bag);
					haveEnc = true;
				} else {
					encoder.addObject(bag);
					havePlain = true;
				}
			}
			encoder.SeqEnd();
			egrp.SeqEnd();
			DerEncoder enc = new DerEncoder();
			enc.SeqBegin();
			if (havePlain) {
				enc.SeqBegin();
				enc.addOid("1.2.840.113549.1.7.1");
				enc.SpecificBegin(0xa0);
				enc.addOctets(encoder.getEncoded());
				enc.SpecificEnd();
				enc.SeqEnd();
			}
			if (haveEnc) {
				enc.SeqBegin();
				enc.addOid("1.2.840.113549.1.7.6");
				enc.SpecificBegin(0xa0);
				enc.SeqBegin();
				enc.addInteger(0);
				enc.SeqBegin();
				enc.addOid("1.2.840.113549.1.7.1");
				// The encryption AlgorithmIdentifier lands between the content type and the [0]
				// implicit ciphertext, as the EncryptedContentInfo layout requires.
				byte[] encr = pbeEncrypt(false, egrp.getEncoded(), enc);
				enc.addSpecific(0x80, encr);
				enc.SeqEnd();
				enc.SeqEnd();
				enc.SpecificEnd();
				enc.SeqEnd();
			}
			enc.SeqEnd();
			authSafe = enc.getEncoded();
		}

		/// <summary>
		/// Must run after encodeAuthSafe, because the digest covers the freshly built authSafe. It
		/// writes MacData as DigestInfo (algorithm with NULL parameters, digest), then salt, then
		/// iteration count, with a new salt each time.
		/// </summary>
		private void encodeMacData() {
			if (defAuthOid == null) {
				selectAlgsSet();
			}
			byte[] salt = new byte[defaultSaltLength];
			algs.generateRandom(salt);
			PasswordBasedAlg alg = algs.getPasswordBasedAlg(cachedPsw, defAuthOid, salt, defaultIterations, null, null);
			MessageDigestAlg md = alg.getDigester();
			if (md == null) throw new DsAlgorithmException();
			md.update(authSafe);
			DerEncoder md64 = new DerEncoder();
			md64.SeqBegin();
			md64.SeqBegin();
			md64.SeqBegin();
			md64.addOid(alg.getOid());
			md64.addNull();
			md64.SeqEnd();
			md64.addOctets(md.getDigest());
			md64.SeqEnd();
			md64.addOctets(salt);
			md64.addInteger(defaultIterations);
			md64.SeqEnd();
			macData = md64.getEncoded();
		}

		public bool setSlotProperty(string propertyName, string propertyValue) {
			// Expects "auth,pbe,prf,enc[,iterations[,saltLength]]"; the first four fields must be
			// present but may be empty. Empty fields keep the current value. Example:
			// "1.3.14.3.2.26,,,,2048" sets the MAC digest and 2048 iterations only.
			if (propertyName.Equals("algs", StringComparison.OrdinalIgnoreCase)) {
				string[] fields = propertyValue.Split(',');
				if (fields[0].Length > 0) defAuthOid = fields[0];
				if (fields[1].Length > 0) defPbeOid = fields[1];
				if (fields[2].Length > 0) defPrfOid = fields[2];
				if (fields[3].Length > 0) defEncOid = fields[3];
				if (fields.Length > 4 && fields[4].Length > 0) defaultIterations = Convert.ToInt32(fields[4]);
				if (fields.Length > 5 && fields[5].Length > 0) defaultSaltLength = Convert.ToInt32(fields[5]);
				return true;
			}
			if (propertyName.Equals("decryptCerts", StringComparison.OrdinalIgnoreCase)) {
				string[] fields = propertyValue.Split(',');
				// Only the value "now" acts. Any other value falls through and returns false.
				if (fields.Length > 0 && fields[0].Equals("now")) {
					for (int i = 0; i < bags.Length; i++)
						if (bags[i].type == PfxBag.CERTIFICATE || bags[i].type == PfxBag.CRL) {
							bags[i].encrypted = false;
							modified = true;
						}
					return true;
				}
			}
			if (propertyName.Equals("certificateEncryption", StringComparison.OrdinalIgnoreCase)) {
				string[] fields = propertyValue.Split(',');
				if (fields.Length > 0) defaultEncryptCert = fields[0].Equals("true");
				return true;
			}
			return false;
		}

		public byte[] getEncoded() {
			if (modified) {
				// Re-encoding needs the cached password. A modified slot that is logged out cannot
				// be serialised.
				if (!loggedIn) throw new DsInvalidOperationException("not logged in");
				encodeAuthSafe();
				encodeMacData();
				modified = false;
			}
			if (authSafe == null) throw new DsInvalidOperationException("empty slot");
			DerEncoder encoder = new DerEncoder();
			encoder.SeqBegin();
			// PFX version 3, the authenticated safe wrapped as PKCS#7 data, then the MAC block.
			encoder.addInteger(3);
			encoder.SeqBegin();
			encoder.addOid("1.2.840.113549.1.7.1");
			encoder.SpecificBegin(0xa0);
			encoder.addOctets(authSafe);
			encoder.SpecificEnd();
			encoder.SeqEnd();
			encoder.addObject(macData);
			encoder.SeqEnd();
			return encoder.getEncoded();
		}

		public int insertBag(byte[] bagdata, int bagType, byte[] bagAttribs) {
			bool enc = false;
			// Only certificates and CRLs follow defaultEncryptCert. Every other type goes into the
			// plain group; a shrouded key is still encrypted on its own during encoding.
			if (bagType == PfxBag.CERTIFICATE || bagType == PfxBag.CRL) enc = defaultEncryptCert;
			addBag(bagdata, bagType, bagAttribs, enc);
			modified = true;
			empty = false;
			return bags.Length - 1;
		}

		public void removeBag(int bix) {
			// Shifts later bags down by one, so every index above bix drops by one.
			for (int i = bix; i < bags.Length-1; i++) bags[i] = bags[i+1];
			Array.Resize(ref bags, bags.Length-1);
			modified = true;
		}

		public bool login(string password) {
			if (loggedIn) throw new KeyStoreException("already loggedIn", null);
			if (empty) {
				// An empty slot has no MAC to check. Login succeeds only with the password set
				// earlier by changePassword.
				if (cachedPsw == null || ! cachedPsw.Equals(password)) return false;
				loggedIn = true;
				return true;
			}
			string macOid = DerGetOid(macData, "SSSD");
			byte[] salt = DerGetBytes(macData, "SsQ");
			byte[] macValue = DerGetBytes(macData, "SSsQ");
			int iterCount;
			// A missing iteration count defaults to 1.
			if (Ddec.DerGetElementInt(macData, "SsqI", out iterCount) != 0) iterCount = 1;
			PasswordBasedAlg alg = algs.getPasswordBasedAlg(password, macOid, salt, iterCount, null, null);
			if (alg == null) throw new DsAlgorithmException();
			MessageDigestAlg md = alg.getDigester();
			if (md == null) throw new DsAlgorithmException();
			md.update(authSafe);
			byte[] macDigest = md.getDigest();
			if (macValue.Length != macDigest.Length) return false;
			for (int i = 0; i < macValue.Length; i++)
				if (macValue[i]!=macDigest[i]) return false;
			cachedPsw = password;
			loggedIn = true;
			empty = false;
			// Clears the list and parses again so that encrypted content and shrouded keys now
			// decrypt with the verified password.
			bags = new PfxBag[0];
			try {
				parseAuthSafe();
			} catch (System.Security.Cryptography.CryptographicException) {
				cachedPsw = null;
				loggedIn = false;
				parseAuthSafe();
				return false;
			}
			return true;
		}

		public void logout() {
			if (modified) {
				// Re-encoding must happen while the password is still cached. The encoded bytes
				// are discarded, and only authSafe and macData are refreshed.
				getEncoded();
			}
			cachedPsw = null;
			loggedIn = false;
		}

		public bool isLoggedIn() {
			return loggedIn;
		}

		public bool changePassword(string oldPassword, string newPassword) {
			// When logged in, the new password only takes effect at the next getEncoded.
			if (loggedIn) {
				if (!oldPassword.Equals(cachedPsw)) return false;
				cachedPsw = newPassword;
				modified = true;
			}
			else {
				if (empty) {
					cachedPsw = newPassword;
				}
				else {
					// A non-empty slot that is logged out is opened with the old password, marked
					// modified and closed. logout then rewrites it under the new password.
					if (!login(oldPassword)) return false;
					cachedPsw = newPassword;
					modified = true;
					logout();
				}
			}
			return true;
		}

		public string getBagLabel(int bagIx) {
			string label = null;
			// Reads the friendlyName attribute. A missing or empty name gives "##" plus the index,
			// for example "##2".
			if (bags[bagIx].attribs!=null) Ddec.DerGetElementStr(bags[bagIx].attribs, "a1.2.840.113549.1.9.20UC", out label);
			if (label == null || label.Length == 0)
				return "##"+Convert.ToString(bagIx);
			else
				return label;
		}

		/// <summary>
		/// Rebuilds the attribute SET, copying every attribute whose OID differs from attrOid, and
		/// then appends the new one. Setting an existing OID therefore replaces it.
		/// </summary>
		public void setBagAttribute(int bagIx, string attrOid, byte attrTag, byte[] attrValue) {
			DerEncoder encoder = new DerEncoder();
			encoder.SetBegin();
			if (bags[bagIx].attribs!=null) {
				Ddec.DerSearchRec rec;
				Ddec.DerFindElementInit(bags[bagIx].attribs, "U", out rec);
				while (Ddec.DerFindNextElement(ref rec) == 0) {
					string oid;
					Ddec.DerGetElementOid(rec.der, "SD", out oid);
					if (! attrOid.Equals(oid)) {
						encoder.addObject(rec.der.Copy(rec.size));
					}
				}
			}
			encoder.SeqBegin();
			encoder.addOid(attrOid);
			encoder.SetBegin();
			encoder.addSpecific(attrTag, attrValue);
			encoder.SetEnd();
			encoder.SeqEnd();
			encoder.SetEnd();
			bags[bagIx].attribs = encoder.getEncoded();
			modified = true;
		}

		public int keyByKeyIdentifier(byte[] skid) {
			for (int i = 0; i < bags.Length; i++) {
				PfxBag bag = bags[i];
				if (bag.type == PfxBag.PRIVATE_KEY || bag.type == PfxBag.ENCRYPTED_PRIVATE_KEY) {
					if (bag.attribs != null) {
						byte[] ckid;
						// Matches on the localKeyId attribute bytes.
						Ddec.DerGetElementBuf(bag.attribs, "a1.2.840.113549.1.9.21UQ", out ckid);
						if (ArraysEquals(ckid, skid)) return i;
					}
				}
			}
			return -1;
		}

		public int keyByCertId(byte[] derCertIdentifier) {
			for (int i = 0; i < bags.Length; i++) {
				if (bags[i].type == PfxBag.CERTIFICATE) {
					Certificate cert = new Certificate(bags[i].data);
					// For a matching certificate, tries its subject key identifier against
					// localKeyId first and then falls back to comparing public keys.
					if (cert.isMyIdentifier(derCertIdentifier)) {
						int ix;
						byte[] skid = cert.getSubjectKeyIdentifier();
						if (skid!=null) {
							ix = keyByKeyIdentifier(skid);
							if (ix>=0) return ix;
						}
						ix = keyByPublic(cert.getPublicKeyInfo());
						if (ix>=0) return ix;
					}
				}
			}
			return -1;
		}

		public int keyByPublic(byte[] pubKeyInfo) {
			byte[] pubKey;
			Ddec.DerGetElementBuf(pubKeyInfo, "SsG", out pubKey);
			for (int i = 0; i < bags.Length; i++) {
				PfxBag bag = bags[i];
				if (bag.type == PfxBag.PRIVATE_KEY || bag.type == PfxBag.ENCRYPTED_PRIVATE_KEY) {
					if (bag.data != null) {
						// Derives the key's public key once and caches it in the bag for later
						// lookups.
						if (bag.pubkey==null) {
							PrivateKey priv = algs.getSignerAlg(bag.data, null, 0, null);
							if (priv!=null) {
								Ddec.DerGetElementBuf(priv.getPublicKeyInfo(), "SsG", out bag.pubkey);
								priv.cleanup();
							}
						}
						if (ArraysEquals(pubKey, bag.pubkey)) return i;
					}
				}
			}
			return -1;
		}

		public int keyByPkcs8(byte[] pkcs8) {
			byte[] tpkcs8;
			// Extracts the same inner element from the given PKCS#8 blob and from each decoded
			// key, and compares the two byte for byte.
			Ddec.DerGetElementBuf(pkcs8, "SisQ", out tpkcs8);
			for (int i = 0; i < bags.Length; i++) {
				PfxBag bag = bags[i];
				if (bag.type == PfxBag.PRIVATE_KEY || bag.type == PfxBag.ENCRYPTED_PRIVATE_KEY) {
					if (bag.data != null) {
						byte[] tkey;
						Ddec.DerGetElementBuf(bag.data, "SisQ", out tkey);
						if (ArraysEquals(tpkcs8, tkey)) return i;
					}
				}
			}
			return -1;
		}

		public int keyByLabel(string label) {
			for (int i = 0; i < bags.Length; i++) {
				PfxBag bag = bags[i];
				if (bag.type == PfxBag.PRIVATE_KEY || bag.type == PfxBag.ENCRYPTED_PRIVATE_KEY) {
					// Placeholder keys with null data never match by label.
					if (bag.data != null && label.Equals(getBagLabel(i))) return i;
				}
			}
			return -1;
		}

		public byte[] keyIdByLabel(string label) {
			for (int i = 0; i < bags.Length; i++) {
				PfxBag bag = bags[i];
				if (bag.type == PfxBag.PRIVATE_KEY || bag.type == PfxBag.ENCRYPTED_PRIVATE_KEY) {
					// Unlike keyByLabel, this also matches placeholder keys, since it reads only
					// attributes.
					if (label.Equals(getBagLabel(i))) {
						byte[] buf;
						buf = Ddec.TryGetElementBuf(bag.attribs, "a1.2.840.113549.1.9.21UQ");
						return buf;
					}
				}
			}
			return null;
		}

		public int certByPublic(byte[] pubKeyInfo) {
			if (pubKeyInfo == null) return -1;
			byte[] pubKey;
			Ddec.DerGetElementBuf(pubKeyInfo, "SsG", out pubKey);
			for (int i = 0; i < bags.Length; i++) {
				if (bags[i].type == PfxBag.CERTIFICATE) {
					Certificate c = new Certificate(bags[i].data);
					byte[] xPubKey = c.getPublicKey();
					if (ArraysEquals(pubKey, xPubKey)) return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// Any certificate whose subject key identifier equals kid blocks insertion. The last
		/// self-signed match is overwritten with certBlob. With no match, certBlob is added and
		/// tagged with kid as an octet-string localKeyId. keyBagIx is not read.
		/// </summary>
		private void changeSuitableCertificate(int keyBagIx, byte[] kid, byte[] certBlob) {
			int expired = -1;
			bool needInsert = true;
			for (int i = 0; i < bags.Length; i++) {
				if (bags[i].type == PfxBag.CERTIFICATE) {
					try {
						Certificate cert = new Certificate(bags[i].data);
						if (ArraysEquals(kid, cert.getSubjectKeyIdentifier())) {
							needInsert = false;
							if (cert.isSelfSigned()) expired = i;
						}
					} catch (DsException) { }
				}
			}
			if (expired >= 0) 
				bags[expired].data = certBlob;
			if (needInsert) {
				int crtix = insertBag(certBlob, PfxBag.CERTIFICATE, null);
				this.setBagAttribute(crtix, "1.2.840.113549.1.9.21", 0x04, kid);
			}
		}

		public int findExternalCertificates(string pathList) {
			if (pathList != null && pathList.Length > 0) {
				string[] lst = pathList.Split(';');
				foreach (string sa in lst) {
					string p = sa;
					// A leading "*" means relative to the slot file's directory. Example: fileName
					// "C:\keys\a.pfx" with "*\certs" gives "C:\keys\certs". Without a fileName,
					// the entry is skipped.
					if (p.StartsWith("*")) {
						if (fileName == null)
							p = null;
						else
							p = Path.GetDirectoryName(fileName) + p.Substring(1);
					}
					if (p != null && p.Length > 0) {
						CertstoreDir csd = new CertstoreDir(p);
						for (int i = 0; i < bags.Length; i++) {
							PfxBag bg = bags[i];
							if (bg.type == PfxBag.PRIVATE_KEY || bg.type == PfxBag.ENCRYPTED_PRIVATE_KEY) {
								byte[] kid = Ddec.TryGetElementBuf(bg.attribs, "a1.2.840.113549.1.9.21UQ");
								byte[] cbl = csd.findCertificate(1, kid);
								
								if (cbl != null) this.changeSuitableCertificate(i, kid, cbl);
							}
						}
					}
				}
			}
			// Returns the number of certificate bags after the search, including any that were
			// already there.
			int counter = 0;
			for (int i = 0; i < bags.Length; i++)
				if (bags[i].type == PfxBag.CERTIFICATE) counter++;
			return counter;
		}

		public int findExternalCertificatesCMP(UriTransport transport, string urlList) {
			// Only the localKeyId values of the first two key bags are sent. Unused entries remain
			// null.
			byte[][] findCert = new byte[2][];
			int ref_counter = 0;
			for (int i = 0; i < bags.Length; i++) {
				PfxBag bg = bags[i];
				if (bg.type == PfxBag.PRIVATE_KEY || bg.type == PfxBag.ENCRYPTED_PRIVATE_KEY) {
					byte[] kid = this.DerGetBytes(bg.attribs, "a1.2.840.113549.1.9.21UQ");
					findCert[ref_counter++] = kid;
					if (ref_counter == 2) break;
				}
			}
			if (urlList != null && urlList.Length > 0) {
				string[] lst = urlList.Split(';');
				foreach (string sa in lst) {
					string p = sa;
					if (p != null && p.Length > 0) {
						CertificateFinder cert;
						try { cert = DatSlot.RequestCmpServer(transport, p, findCert[0], findCert[1], 0); }
						catch (Exception) { cert = null; }
						bool insertAll = false;
						if (cert != null) {
							for (int i = 0; i < bags.Length; i++) {
								PfxBag bg = bags[i];
								if (bg.type == PfxBag.PRIVATE_KEY || bg.type == PfxBag.ENCRYPTED_PRIVATE_KEY) {
									byte[] kid = this.DerGetBytes(bg.attribs, "a1.2.840.113549.1.9.21UQ");
									if (kid != null) {
										try {
											byte[] certBlob = cert.findCertificate(1, kid);
											if (certBlob != null) {
												insertAll = true;
												this.changeSuitableCertificate(i, kid, certBlob);
											}
										} catch (CertificateException) { }
									}
								}
							}
						}
						// Stops at the first URL that supplied a certificate for at least one key.
						if (insertAll) break;
					}
				}
			}
			int counter = 0;
			for (int i = 0; i < bags.Length; i++)
				if (bags[i].type == PfxBag.CERTIFICATE) counter++;
			return counter;
		}

		public override string ToString() {
			return description;
		}
	}
}
