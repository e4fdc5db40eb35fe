/*
 * Holds one password-protected private key from a serialized record and keeps its clear copy only
 * between login and logout. The record carries the encrypted key, a hex key identifier and an
 * optional subject. The encrypted key is either a PBES2 structure or a legacy block whose first 8
 * bytes are a MAC, encrypted with a key derived from the password by digest. After login, the
 * cached password lets getEncoded re-encrypt after a password change. Lookups by label, identifier
 * or public key expose a single bag, index 0.
 */
using System;
using IxdeVio;
using System.IO;
using BridaVia.Algorithms;
using BridaVia.Transport;
using BridaVia.Certificates;
using BridaVia.PrivateKeys;

namespace BridaVia.KeyStores {
	// slot virtualization to avoid a lot of private keys stored in memory
	internal class Zs2Slot {
		private CryptoAlgorithmFactory algs;

		public String description;
		public bool empty = false;
		public bool modified = false;
		public String fileName;

		private Certificate externalCert;
		private byte[] textKid, textSubj;

		private byte[] encryptedKey;
		private byte[] decryptedKey;

		private byte[] pubkey;
		private byte[] pkcs8key;

		private byte[] kid;

		private String cachedPsw;
		private bool loggedIn;
		private bool pkcs5format;

		public int bagsLength = 1;

		// according PASS-12 ZS2 differ from ZS1 only by password based encryption data  
		public Zs2Slot(byte[] data, String description, CryptoAlgorithmFactory algs) {
			this.algs = algs;
			this.description = description;
			loggedIn = false;
			empty = (data == null);
			if (data != null) {
				// The record holds two fixed marker bytes, then three fields, each with a 4-byte
				// length header whose low three bytes are read little-endian. Byte 5 is the last
				// header byte of the first field and must be zero. Example: the header 10 01 00 00
				// gives 0x10 + 0x01*0x100 = 272 bytes.
				if ((data.Length<10) || (data[0]!=0x51)||(data[1]!=0x4C)||(data[5]!=0x00))
					throw new DsDataCorruptedException();
				int flen;
 
				int offset=2;
				flen = data[offset] + data[offset+1]*0x100+data[offset+2]*0x10000; 
				offset += 4;
				if (offset+flen>data.Length)
					throw new DsDataCorruptedException();
				encryptedKey = new byte[flen];
				Array.Copy(data, offset, encryptedKey, 0, flen);
				offset+=flen;
				if (offset+4>data.Length)
					throw new DsDataCorruptedException();
				flen = data[offset] + data[offset+1]*0x100+data[offset+2]*0x10000; 
				offset += 4;
				if (offset+flen>data.Length)
					throw new DsDataCorruptedException();
				textKid = new byte[flen];
				Array.Copy(data, offset, textKid, 0, flen);
				offset+=flen;
				textSubj=new byte[0];
				if (offset+4<=data.Length) {
					flen = data[offset] + data[offset+1]*0x100+data[offset+2]*0x10000; 
					offset += 4;
					if (offset+flen>data.Length)
						throw new DsDataCorruptedException();
					textSubj = new byte[flen];
					Array.Copy(data, offset, textSubj, 0, flen);
					offset+=flen;
				}
				pkcs5format = isPkcs5Format(encryptedKey);
				// Converts hex text to bytes. Letters carry bit 0x40, so adding 9 maps 'A' and 'a'
				// to nibble 0xA, and even positions fill the high nibble. So "1F" becomes 0x1F, an
				// odd trailing character is dropped, and text shorter than two characters leaves
				// kid null.
				if (textKid.Length>=2) {
					kid = new byte[textKid.Length/2];
					for (int i=0; i<kid.Length*2; i++) {
						int id=textKid[i];
						id+=((id & 0x40)>>6)*9;
						kid[i/2]|=(byte)((id&15)<<(4-(i&1)*4));
					}
				}
			}
		}

		private static bool isPkcs5Format(byte[] eKey) {
			// Requires a DER SEQUENCE whose second byte is in 0x80..0x83 and whose encoded size
			// equals the whole buffer. Only then is the inner algorithm OID read.
			if (eKey[0]==0x30 && (eKey[1] & 0xFC)==0x80 && Ddec.DerGetTotalSize(eKey)==eKey.Length) {
				string s=Ddec.TryGetElementOid(eKey, "SSD");
				return s!=null && s.Equals("1.2.840.113549.1.5.13"); // PBES2
			}
			return false;
		}

		private byte[] DerGetBytes(Pointer der, String tpl)  {
			byte[] r;
			Ddec.DerGetElementBuf(der, tpl, out r);
			return r;
		}

		private byte[] DerGetBytes(byte[] der, String tpl) {
			byte[] r;
			Ddec.DerGetElementBuf(der, tpl, out r);
			return r;
		}

		private static bool ArraysEquals(byte[] a1, byte[] a2) {
			if (a1==null || a2==null || a1.Length!=a2.Length)
				return false;
			for (int i=0; i<a1.Length; i++) {
				if (a1[i]!=a2[i])
					return false;
			}
			return true;
		}

		private Gost28147 getEncryptor(String password) {
			// The password is encoded with the platform's default code page, so the same password
			// can derive a different key on a system with another default.
			byte[] psw = System.Text.Encoding.Default.GetBytes(password);
			MessageDigestAlg digest = algs.getDigestAlg("1.2.804.2.1.1.1.1.2.1", null, null);
			digest.update(psw);
			Array.Clear(psw, 0, psw.Length);
			// The first 8 digest bytes become the sync vector, and the digest is then fed back
			// through itself five more times to give the key.
			byte[] vect = digest.getDigest();
			byte[] sync = new byte[8];
			Array.Copy(vect, sync, 8);
			for (int i=0; i<5; i++) {
				digest.update(vect);
				vect = digest.getDigest();
			}
			Gost28147 eg = new Gost28147(Gost28147.getVector("400D9F7957C1ACF28ABED466E53B28134A6334ABE5D116CCBD00F257799E882F7D11E942A7C3502C04FABB6E98D5863FD2A8E057FC13312FB5746B9E46CD098A"), vect, false);
			eg.SetSync(sync);
			return eg;
		}

		public byte[] getEncoded() {
			if (modified) {
				if (!loggedIn)
					throw new DsInvalidOperationException("not logged in");
				if (pkcs5format) {
					DerEncoder der=new DerEncoder();
					// Every save draws a fresh random salt and uses 1000 iterations. The buffer
					// leaves 64 spare bytes for padding and is then trimmed to the real length.
					byte[] salt = new byte[16];
					algs.generateRandom(salt);
					PasswordBasedAlg alg=algs.getPasswordBasedAlg(cachedPsw, "1.2.840.113549.1.5.13", salt, 1000, "1.2.804.2.1.1.1.1.1.2", "1.2.804.2.1.1.1.1.1.1.3");
					der.SeqBegin();
					der.SeqBegin();
					der.addOid(alg.getOid());
					der.addDerParams(alg.getParams());
					der.SeqEnd();
					ContentEncryptionAlg enc=alg.getEncryptor();
					if (enc==null)
						throw new DsAlgorithmException();
					byte[] encryptedKey0=new byte[decryptedKey.Length+64];
					int len2=enc.encryptFinal(decryptedKey, 0, decryptedKey.Length, encryptedKey0, 0);
					Array.Resize(ref encryptedKey0, len2);
					der.addOctets(encryptedKey0);
					der.SeqEnd();
					encryptedKey=der.getEncoded();
				} else {
					// In the legacy layout, the MAC over bytes 8 onward is written into the first
					// 8 bytes. A second encryptor with fresh sync state then encrypts the whole
					// buffer.
					encryptedKey=(byte[])decryptedKey.Clone();
					Gost28147 eg=getEncryptor(cachedPsw);
					eg.ClearSync();
					eg.MAC(encryptedKey, 8, encryptedKey.Length-8);
					eg.GetMAC8(encryptedKey, 0);
					eg.Cleanup();
					eg=getEncryptor(cachedPsw);
					eg.M3Enc(encryptedKey, 0, encryptedKey.Length);
					eg.Cleanup();
				}
				modified=false;
			}
			if(encryptedKey==null)
				throw new DsInvalidOperationException("empty slot");
			byte[] r=new byte[2+4+encryptedKey.Length+4+textKid.Length+4+textSubj.Length];
			r[0]=(byte)0x51;
			r[1]=(byte)0x4C;
			int len;
			int offset=2;
			// Only the low two bytes of each length are written. The other header bytes stay zero
			// from allocation, which keeps byte 5 zero as the constructor requires.
			len=encryptedKey.Length;
			r[offset+0]=(byte)len;
			r[offset+1]=(byte)(len>>8);
			offset+=4;
			Array.Copy(encryptedKey, 0, r, offset, len);
			offset+=len;
			len=textKid.Length;
			r[offset+0]=(byte)len;
			r[offset+1]=(byte)(len>>8);
			offset+=4;
			Array.Copy(textKid, 0, r, offset, len);
			offset+=len;
			len=textSubj.Length;
			r[offset+0]=(byte)len;
			r[offset+1]=(byte)(len>>8);
			offset+=4;
			Array.Copy(textSubj, 0, r, offset, len);
			offset+=len;
			return r;
		}

		public bool login(String password) {
			if (loggedIn)
				throw new KeyStoreException("already loggedIn",null);
			// An empty slot has no key, so login succeeds only with the password set earlier by
			// changePassword and fails if none was set.
			if (empty) {
				if (cachedPsw==null || !cachedPsw.Equals(password))
					return false;
				loggedIn=true;
				return true;
			}
			// A wrong password shows up as bad structure: the decrypted bytes must form one DER
			// SEQUENCE that fills the buffer and contains the expected inner element.
			if (pkcs5format) {
				string encOid=Ddec.TryGetElementOid(encryptedKey, "SSD");
				byte[] iv = DerGetBytes(encryptedKey, "SSds");
				PasswordBasedAlg alg=algs.getPasswordBasedAlg(password, encOid, iv);
				ContentEncryptionAlg enc=alg.getEncryptor();
				if (enc==null)
					throw new DsAlgorithmException();
				int len2;
				byte[] encBlock=DerGetBytes(encryptedKey, "SsQ");
				enc.decryptFinal(encBlock, 0, encBlock.Length, out len2);
				Array.Resize(ref encBlock, len2);
				decryptedKey=encBlock;
				if (decryptedKey[0]!=0x30 || Ddec.DerGetTotalSize(decryptedKey)!=decryptedKey.Length)
					return false;
				if (DerGetBytes(decryptedKey, "SiSdx")==null)
					return false;
			} else {
				// Decrypts the block, recomputes the MAC over bytes 8 onward and compares it with
				// the first 8 bytes. It then requires a SEQUENCE at offset 8 whose size fills the
				// rest.
				Gost28147 eg = getEncryptor(password);
				decryptedKey = (byte[])encryptedKey.Clone();
				eg.M3Dec(decryptedKey, 0, decryptedKey.Length);
				eg.ClearSync();
				eg.MAC(decryptedKey, 8, decryptedKey.Length-8);
				bool good=eg.CheckMAC8(decryptedKey, 0);
				eg.Cleanup();
				if (!good || decryptedKey[8]!= 0x30
						|| Ddec.DerGetTotalSize(new Pointer(decryptedKey, 8))!=decryptedKey.Length-8)
					return false;
			}
			cachedPsw=password;
			loggedIn=true;
			return true;
		}

		public void logout() {
			// Pending changes are encoded while the password is still cached, because it is
			// cleared just below.
			if (modified)
				getEncoded(); // to avoid data loss, encode anyway
			if (decryptedKey!=null)
				Array.Clear(decryptedKey, 0, decryptedKey.Length);
			if (pkcs8key!=null)
				Array.Clear(pkcs8key, 0, pkcs8key.Length);
			pkcs8key=null;
			cachedPsw=null;
			loggedIn=false;
		}

		public bool isLoggedIn() {
			return loggedIn;
		}

		/// <summary>
		/// When logged in, the old password must match the cached one. An empty slot takes the new
		/// password without any check. Otherwise login verifies the old password, and logout
		/// re-encrypts the key, which leaves the slot logged out.
		/// </summary>
		public bool changePassword(String oldPassword, String newPassword) {
			if (loggedIn) {
				if (!oldPassword.Equals(cachedPsw))
					return false;
				cachedPsw=newPassword;
				modified=!empty;
			} else if (empty) {
				cachedPsw=newPassword;
			} else {
				if (!login(oldPassword))
					return false;
				cachedPsw=newPassword;
				modified=true;
				logout();
			}
			return true;
		}

		public String getBagLabel(int bagIx) {
			// The label is always "##" plus the index, for example "##0", and keyByLabel and
			// keyIdByLabel match against it.
			string friendlyName=null; // no one can't calc nick yet
			if (friendlyName==null || friendlyName.Length==0)
				friendlyName="##"+Convert.ToString(bagIx);
			return friendlyName;
		}

		public byte[] pkcs8data(int bagIx) {
			// Built once per session and cleared by logout.
			if (bagIx!=0|| !loggedIn)
				return null;
			if (pkcs8key==null) {
				if (pkcs5format) {
					pkcs8key=(byte[])decryptedKey.Clone();
				} else {
					// prepare pkcs8 PrivateKeyInfo
					DerEncoder p8 = new DerEncoder();
					// The legacy structure after the 8-byte MAC supplies the algorithm identifier
					// and key bytes. These are rewrapped as version 0, the algorithm and an octet
					// string.
					byte[] alg = DerGetBytes(new Pointer(decryptedKey, 8), "Sis");
					byte[] key = DerGetBytes(new Pointer(decryptedKey, 8), "SisQI");
					p8.SeqBegin();
					p8.addInteger(0); // version 
					p8.addObject(alg); // got algid from decryptedKey
					p8.addOctetsReverse(key);
					p8.SeqEnd();
					pkcs8key = p8.getEncoded();
				}
			}
			return pkcs8key;
		}

		public int keyByKeyIdentifier(byte[] skid) {
			if (ArraysEquals(kid, skid))
				return 0;
			return -1;
		}

		public int keyByCertId(byte[] derCertIdentifier) {
			if (derCertIdentifier!=null && derCertIdentifier.Length>=3) {
				// Tag 0x04 is stripped by skipping two bytes, which assumes a short-form length.
				// For example, 04 14 followed by 20 bytes gives a 20-byte identifier.
				if(derCertIdentifier[0]==0x30) { // IssuerAndSerial, very limited support
					if (externalCert!=null) {
						if (externalCert.isMyIdentifier(derCertIdentifier))
							return 0;
					}
				} else if (derCertIdentifier[0]==0x04) { // SubjectKeyIdentifier
					byte[] skid=new byte[derCertIdentifier.Length-2];
					Array.Copy(derCertIdentifier, 2, skid, 0, skid.Length);
					return keyByKeyIdentifier(skid);
				}
			}
			return -1;
		}

		public int keyByPublic(byte[] pubKeyInfo) {
			byte[] tmklc;
			Ddec.DerGetElementBuf(pubKeyInfo, "SsG", out tmklc);
			// The public key is derived from the private key once while logged in and kept after
			// logout. Until then, a slot that is not logged in never matches.
			if (pubkey==null && loggedIn) {
				PrivateKey sgn=algs.getSignerAlg(pkcs8data(0), null, 0, null);
				if (sgn!=null) {
					Ddec.DerGetElementBuf(sgn.getPublicKeyInfo(), "SsG", out pubkey);
					sgn.cleanup();
				}
			}
			if (ArraysEquals(tmklc, pubkey))
				return 0;
			return -1;
		}

		public int keyByLabel(string label) {
			for(int i=0; i<bagsLength; i++) {
				if (label.Equals(getBagLabel(i)))
					return i;
			}
			return -1;
		}

		public byte[] keyIdByLabel(string label) {
			for(int i=0; i<bagsLength; i++) {
				if (label.Equals(getBagLabel(i)))
					return kid;
			}
			return null;
		}

		public int certByPublic(byte[] pubKeyInfo) {
			if (pubKeyInfo==null)
				return -1;
			byte[] klc;
			Ddec.DerGetElementBuf(pubKeyInfo, "SsG", out klc);
			if (externalCert!=null) {
				byte[] klc2=externalCert.getPublicKey();
				if (ArraysEquals(klc, klc2))
					return 0;
			}
			return -1;
		}

		public Certificate getCert(int bagIx) {
			if (bagIx!=0)
				return null;
			return externalCert;
		}

		public bool trySuitableCertificate(int bagIx, Certificate cert) {
			if (bagIx!=0)
				return false;
			// An attached certificate is replaced only if it is self-signed, and cert itself is
			// not checked against the key.
			if (externalCert != null && !externalCert.isSelfSigned())
				return false;
			externalCert = cert;
			return true;
		}

		public int findExternalCertificates(String pathList) {
			if (pathList!=null && pathList.Length>0) {
				String[] tokns=pathList.Split(';');
				foreach (String tok in tokns) {
					String path=tok;
					// The text after '*' is appended straight to the slot file's directory, so it
					// needs its own leading separator. A token is skipped when fileName is null.
					if (path.StartsWith("*")) { // path relative to slot directory
						if (fileName==null)
							path=null;
						else
							path=System.IO.Path.GetDirectoryName(fileName)+path.Substring(1);
					}
					// find in certstore directory
					if (path!=null && path.Length>0) {
						CertstoreDir csd=new CertstoreDir(path);
						byte[] certder=csd.findCertificate(1, kid);
						if (certder != null) {
							Certificate cert = new Certificate(certder);
							if (externalCert==null || externalCert.isSelfSigned())
								externalCert = cert;
						}
					}
				}
			}
			// Returns 1 when any certificate is attached, including one attached before this call,
			// and 0 otherwise.
			int result=0;
			if (externalCert != null) result++;
			return result;
		}

		public int findExternalCertificatesCMP(UriTransport transport, String urlList) {
			if (urlList!=null && urlList.Length>0) {
				String[] tokns=urlList.Split(';');
				foreach (String tok in tokns) {
					String url=tok;
					if (url!=null && url.Length>0) {
						// request CMP server
						CertificateFinder csd;
						try {
							// A failed request counts as no result, and the next URL is tried.
							csd = DatSlot.RequestCmpServer(transport, url, kid, null, 0);
						} catch {
							csd = null;
						}
						bool getAlreadyFound;
						getAlreadyFound=false;
						if (csd!= null) {
							byte[] certder=csd.findCertificate(1, kid);
							if (certder != null) {
								Certificate cert = new Certificate(certder);
								if (externalCert==null || externalCert.isSelfSigned())
									externalCert = cert;
								getAlreadyFound = true;
							}
						}
						bool haveCertForKey=externalCert!=null;
						// Stops at the first URL that produced a certificate for this key.
						if (getAlreadyFound && haveCertForKey)
							break;
					}
				}
			}
			int result=0;
			if (externalCert != null) result++;
			return result;
		}
	}
}
