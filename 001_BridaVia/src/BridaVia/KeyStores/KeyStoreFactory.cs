/*
 * Opens a key store from a file name, a query-style descriptor, or an in-memory blob. For files
 * and blobs it tries the PKCS12, ZS2 and DAT store types in turn and returns the first that
 * accepts the data. A name beginning with '?' is parsed as '&'-separated key=value pairs that
 * choose a PKCS11 store or a plain file.
 */
using System;
using System.IO;
using BridaVia;
using BridaVia.Algorithms;
using BridaVia.KeyStores;

namespace BridaVia.KeyStores
{
	public class KeyStoreFactory
	{
		CryptoAlgorithmFactory algs;
		public KeyStoreFactory(CryptoAlgorithmFactory algs)
		{
			this.algs = algs;
		}

		/// <summary>
		/// Returns the value after "pm=" in a query string, or "" when the key is absent; key names
		/// are compared case-insensitively by OR-ing each character with 32. For
		/// "?KS=FILE&amp;name=a.p12" with pm "name", the scan skips "KS=FILE" to the '&amp;',
		/// matches at index 9, and returns "a.p12".
		/// </summary>
		string extractParam(string qstr, string pm)
		{
			int max = qstr.Length;
			int pml = pm.Length;
			int val_b = 0;
			// Scanning starts at 1 to skip the leading '?'; the inner while moves i to the next
			// '&', and the loop's i++ then steps past it to the next key.
			for (int i=1; i<max; i++) {
				if ((i+pml < max) && (qstr[i+pml] == '=')) {
					int kf = 0;
					for (int k=0; k<pml; k++) {
						kf |= (qstr[i+k] | 32) ^ (pm[k] | 32);
					}
					if (kf == 0) {
						val_b = i+pml+1;
						break;
					}
				}
				while ((i<max) && (qstr[i] != '&')) {
					i++;
				}
			}
			// An index of 0 can never be a real value start, so it marks "not found".
			if (val_b == 0) {
				return "";
			}
			int val_e = val_b;
			for (; (val_e<qstr.Length) && (qstr[val_e] != '&'); val_e++) {
			}
			return qstr.Substring(val_b, val_e-val_b);
		}

		public virtual KeyStore openKeyFile(String fileName)
		{
			if (string.IsNullOrEmpty(fileName)) {
				throw new KeyStoreNotFoundException();
			}
			// KS=PKCS11 opens a token library named by "libs", and KS=FILE takes the path from
			// "name"; any other KS value, including an absent one, is rejected.
			if (fileName[0] == '?') {
				string store = extractParam(fileName, "KS");
				if (store.Equals("PKCS11")) {
					string libs = extractParam(fileName, "libs");
					// A not-found error is passed on unchanged, while any other key store error is
					// wrapped as not-found, so callers only see one exception type here.
					try {
						return new KeyStorePKCS11(libs, algs);
					} catch (KeyStoreNotFoundException e) {
						throw e;
					} catch (KeyStoreException e) {
						throw new KeyStoreNotFoundException("", e);
					}
				}
				if (!store.Equals("FILE")) {
					throw new KeyStoreNotFoundException(store, new DsInvalidParamException());
				}
				fileName = extractParam(fileName, "name");
			}
			if (!File.Exists(fileName)) {
				throw new KeyStoreNotFoundException();
			}

			// Files larger than 5,120,000 bytes are rejected before any parser reads them.
			if (new FileInfo(fileName).Length > 5120 * 1000) {
				throw new KeyStoreNotFoundException("oversize", new DsDataCorruptedException());
			}

			KeyStore ks;
			// Each candidate must both construct and answer getSlotInfo(0); any exception moves on
			// to the next type, so the order PKCS12, ZS2, DAT decides which format wins.
			try {
				ks = new KeyStorePKCS12(fileName, algs);
				ks.getSlotInfo(0);			// check is correct the password not needed
				return ks;
			} catch (Exception) {
			}
			try {
				ks = new KeyStoreZS2(fileName, algs);
				ks.getSlotInfo(0);			// check is correct the password not needed
				return ks;
			} catch (Exception) {
			}
			try {
				ks = new KeyStoreDAT(fileName, algs);
				ks.getSlotInfo(0);			// check is correct the password not needed
				return ks;
			} catch (Exception) {
			}
			throw new KeyStoreNotFoundException("unrecognized", new DsDataCorruptedException());
		}

		/// <summary>
		/// Unlike openKeyFile, only DsDataCorruptedException moves on to the next format; any other
		/// exception from a constructor propagates to the caller.
		/// </summary>
		public virtual KeyStore openKeyData(byte[] keyBlob)
		{
			try {
				return new KeyStorePKCS12(keyBlob, algs);
			} catch (DsDataCorruptedException) {
			}
			try {
				return new KeyStoreZS2(keyBlob, algs);
			} catch (DsDataCorruptedException) {
			}
			try {
				byte[] blob = null;
				// When a blob over 64 bytes holds more than its first DER element, the trailing
				// bytes are split off as a second buffer. For a 300-byte blob whose first element
				// totals 200 bytes, KeyStoreDAT gets 200 bytes plus a 100-byte remainder.
				if (keyBlob.Length > 64 && Ddec.DerGetTotalSize(keyBlob) < keyBlob.Length) {
					int trusted = Ddec.DerGetTotalSize(keyBlob);
					blob = new byte[keyBlob.Length - trusted];
					Array.Copy(keyBlob, trusted, blob, 0, keyBlob.Length - trusted);
					Array.Resize(ref keyBlob, trusted);
				}
				return new KeyStoreDAT(keyBlob, blob, algs);
			} catch (DsDataCorruptedException) {
			}
			throw new KeyStoreNotFoundException("unrecognized", new DsDataCorruptedException());
		}
	}
}
