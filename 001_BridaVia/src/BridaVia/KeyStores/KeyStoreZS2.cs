/*
 * Keeps a growing array of Zs2Slot objects, each built from one key blob, and exposes them by
 * index through the KeyStore interface. Slots come from an empty default, a memory blob, or every
 * file matching a path mask. Most methods validate the index with ensureSlot and then delegate to
 * the slot, while searches walk every slot in order and return the first hit. Key lookups try the
 * subject key identifier first and the public key info second. Slots built from files remember
 * their path so updateSlot can write changes back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BridaVia.Algorithms;
using BridaVia.KeyStores;
using BridaVia.PrivateKeys;
using BridaVia.Transport;

namespace BridaVia.KeyStores
{
	public class KeyStoreZS2: KeyStore
	{
		CryptoAlgorithmFactory			algs;
		/// <summary>
		/// Starts empty, so a mask matching no files leaves zero slots, and getSlotInfo(0) then
		/// throws DsInvalidParamException.
		/// </summary>
		Zs2Slot[]						slots = new Zs2Slot[0];

		public KeyStoreZS2(CryptoAlgorithmFactory algs)
		{
			this.algs = algs;
			addSlot(null, "default");
		}

		public KeyStoreZS2(byte[] zsBlob, CryptoAlgorithmFactory algs)
		{
			this.algs = algs;
			addSlot(zsBlob, "default");
		}

		/// <summary>
		/// A mask containing '*' or '?' expands to all matching files, searching "." when no
		/// directory is given; a plain name must exist or FileNotFoundException is thrown.
		/// </summary>
		public KeyStoreZS2(String fileMask, CryptoAlgorithmFactory algs)
		{
			this.algs = algs;

			string dir = Path.GetDirectoryName(fileMask);
			string file = Path.GetFileName(fileMask);

			string[] files = new string[] { fileMask };

			if (file.IndexOfAny(new char[] {'*', '?'}) >= 0) {
				files = Directory.GetFiles(string.IsNullOrEmpty(dir) ? "." : dir, file);
			} else if (!File.Exists(files[0])) {
				throw new FileNotFoundException("", files[0]);
			}

			foreach (string fn in files) {
				byte[] data = File.ReadAllBytes(fn);
				// Each file's slot is named after its file name without extension, which is the
				// description findSlot(string) later compares against.
				int slot = addSlot(data, Path.GetFileNameWithoutExtension(fn));
				slots[slot].fileName = fn;
			}
		}

		void ensureSlot(int slot) {
			if ((slot < 0) || (slot >= slots.Length)) {
				throw new DsInvalidParamException();
			}
		}

		/// <summary>
		/// Each call grows the array by exactly one and returns the new slot's index.
		/// </summary>
		public int addSlot(byte[] data, string slotDescription) {
			int res = slots.Length;
			Zs2Slot z2slot = new Zs2Slot(data, slotDescription, algs);
			Array.Resize(ref slots, res + 1);
			slots[res] = z2slot;
			return res;
		}

		public override byte[] getEncoded(int slot) {
			ensureSlot(slot);
			return slots[slot].getEncoded();
		}

		/// <summary>
		/// Only slots loaded from a file can be written back; slots built from memory throw
		/// DsInvalidOperationException.
		/// </summary>
		public override void updateSlot(int slot) {
			ensureSlot(slot);
			if (slots[slot].fileName == null) {
				throw new DsInvalidOperationException("memory slot");
			}
			File.WriteAllBytes(slots[slot].fileName, slots[slot].getEncoded());
		}

		/// <summary>
		/// A negative bag index means no matching key was found. A null key buffer from the slot is
		/// reported as login required rather than as missing.
		/// </summary>
		protected PrivateKey makeKey(int slot, int bagIx)
		{
			if (bagIx < 0) {
				throw new KeyStoreNotFoundException();
			}
			byte[] keyData = slots[slot].pkcs8data(bagIx);
			if (keyData == null) {
				throw new KeyStoreLoginRequiredException();
			}
	
			PrivateKey pk = algs.getSignerAlg(keyData, null, -1, null);
			if (pk == null) {
				throw new DsAlgorithmException();
			}

			return pk;
		}

		public override int[] enumSlots(bool rescan) {
			int[] res = new int[slots.Length];
			for (int i=0; i<res.Length; i++) {
				res[i] = i;
			}
			return res;
		}

		public override string[] enumLabels(int slot)
		{
			ensureSlot(slot);
			List<string> labels = new List<string>();
			for (int i=0; i<slots[slot].bagsLength; i++) {
				labels.Add(slots[slot].getBagLabel(i));
			}
			return labels.ToArray();
		}

		/// <summary>
		/// The flag values are fixed, and 16512u is OR-ed in only when the slot is not empty;
		/// password lengths are always reported as 6 to 64.
		/// </summary>
		public override SlotInfo getSlotInfo(int slot)
		{
			ensureSlot(slot);
			SlotInfo info = new SlotInfo();
			info.description = slots[slot].description;
			info.label = string.Empty;
			info.serial = string.Empty;
			info.flags = 73u;
			if (!slots[slot].empty) {
				info.flags |= 16512u;
			}
			info.minPasswordLength = 6;
			info.maxPasswordLength = 64;
			info.hardware = false;
			info.pinpad = false;
			return info;
		}

		public override int findSlot(string idString)
		{
			if ((idString == null) || (idString.Length == 0)) {
				if (slots.Length > 0) {
					return 0;
				}
				throw new KeyStoreNotFoundException();
			}
			for (int i=0; i<slots.Length; i++) {
				if (idString[0] == '@') {
					if (slots[i].description.StartsWith(idString.Substring(1), StringComparison.CurrentCultureIgnoreCase)) {
						return i;
					}
				} else {
					if (slots[i].description.Equals(idString, StringComparison.CurrentCultureIgnoreCase)) {
						return i;
					}
				}
			}
			throw new KeyStoreNotFoundException();
		}

		/// <summary>
		/// Searches every slot by subject key identifier first and only then by public key info.
		/// The certificate is passed to trySuitableCertificate for the bag that matched.
		/// </summary>
		public override int findSlot(Certificate cert)
		{
			byte[] pki, subjKeyId;

			subjKeyId = cert.getSubjectKeyIdentifier();
			if (subjKeyId != null) {
				for (int i=0; i<slots.Length; i++) {
					int bag = slots[i].keyByKeyIdentifier(subjKeyId);
					if (bag >= 0) {
						slots[i].trySuitableCertificate(bag, cert);
						return i;
					}
				}
			}
	
			pki = cert.getPublicKeyInfo();
			for (int i=0; i<slots.Length; i++) {
				int bag = slots[i].keyByPublic(pki);
				if (bag >= 0) {
					slots[i].trySuitableCertificate(bag, cert);
					return i;
				}
			}
			throw new KeyStoreNotFoundException();
		}

		/// <summary>
		/// An id whose first byte is a DER OCTET STRING tag is treated as a key identifier; any
		/// other id is compared as a certificate identifier.
		/// </summary>
		public override int findSlot(byte[] derCertIdentifier)
		{
			if (derCertIdentifier[0] == Ddec.DER_OCTSTR) {
				byte[] keyid;
				Ddec.DerGetElementBuf(derCertIdentifier, "Q", out keyid);
				if (keyid != null) {
					for (int i=0; i<slots.Length; i++) {
						int bag = slots[i].keyByKeyIdentifier(keyid);
						if (bag >= 0) {
							return i;
						}
					}
				}
			} else {
				for (int i=0; i<slots.Length; i++) {
					int bag = slots[i].keyByCertId(derCertIdentifier);
					if (bag >= 0) {
						return i;
					}
				}
			}
			throw new KeyStoreNotFoundException();
		}

		public override void login(int slot, string password)
		{
			ensureSlot(slot);
			if (!slots[slot].login(password)) {
				throw new KeyStoreInvalidPasswordException();
			}
		}

		public override bool isLoggedIn(int slot) {
			ensureSlot(slot);
			return slots[slot].isLoggedIn();
		}

		public override void logout(int slot)
		{
			ensureSlot(slot);
			slots[slot].logout();
		}

		public override void changePassword(int slot, string oldPassword, string newPassword)
		{
			ensureSlot(slot);
			if (!slots[slot].changePassword(oldPassword, newPassword)) {
				throw new KeyStoreInvalidPasswordException();
			}
		}

		/// <summary>
		/// Searches this one slot, first by subject key identifier and then by public key; if both
		/// fail, bag stays -1 and makeKey throws KeyStoreNotFoundException.
		/// </summary>
		public override PrivateKey getPrivateKey(int slot, Certificate cert)
		{
			int bag = -1;
			ensureSlot(slot);
			byte[] subjKeyId = cert.getSubjectKeyIdentifier();
			if (subjKeyId != null) {
				bag = slots[slot].keyByKeyIdentifier(subjKeyId);
				if (bag >= 0) {
					slots[slot].trySuitableCertificate(bag, cert);
				}
			}
			if (bag < 0) {
				byte[] pki = cert.getPublicKeyInfo();
				bag = slots[slot].keyByPublic(pki);
				if (bag >= 0) {
					slots[slot].trySuitableCertificate(bag, cert);
				}
			}

			return makeKey(slot, bag);
		}

		public override PrivateKey getPrivateKey(int slot, byte[] derCertIdentifier)
		{
			int bag = -1;
			ensureSlot(slot);
			if (derCertIdentifier[0] == Ddec.DER_OCTSTR) {
				byte[] keyid;
				Ddec.DerGetElementBuf(derCertIdentifier, "Q", out keyid);
				if (keyid != null) {
					bag = slots[slot].keyByKeyIdentifier(keyid);
				}
			} else {
				bag = slots[slot].keyByCertId(derCertIdentifier);
			}

			return makeKey(slot, bag);
		}

		public override PrivateKey getPrivateKey(int slot, string label)
		{
			ensureSlot(slot);
			int bag = slots[slot].keyByLabel(label);
			return makeKey(slot, bag);
		}

		/// <summary>
		/// A negative nslot searches every slot; otherwise only that slot is searched. Returns the
		/// first certificate whose public key matches the key, or null when none does.
		/// </summary>
		public override Certificate getCertificate(int nslot, PrivateKey privKey)
		{
			if (nslot >= slots.Length) {
				throw new DsInvalidParamException();
			}

			Certificate cert = null;
			byte[] pki = privKey.getPublicKeyInfo();
			for (int i=0; i<slots.Length; i++) {
				if ((nslot < 0) || (nslot == i))
				{
					int bag = slots[i].certByPublic(pki);
					if (bag >= 0) {
						cert = slots[i].getCert(bag);
						break;
					}
				}
			}

			return cert;
		}

		/// <summary>
		/// Every requested usage bit must pass its own key-usage mask test, so usageFlags 5 keeps
		/// only certificates having a bit in mask 6 and a bit in mask 192. The algorithm filter is
		/// a plain prefix match on the public key OID.
		/// </summary>
		public override Certificate[] getCertificates(int nslot, bool withKeyOnly, uint usageFlags, string algOidPrefix)
		{
			if (nslot >= slots.Length) {
				throw new DsInvalidParamException();
			}

			List<Certificate> list = new List<Certificate>();
			for (int i=0; i<slots.Length; i++) {
				if ((nslot < 0) || (nslot == i))
				{
					for (int k=0; k<slots[i].bagsLength; k++) {
						Certificate cert = slots[i].getCert(k);
						if (cert == null) {
							continue;
						}
						byte ku = cert.getKu();
						if ((usageFlags & 4u) != 0) {
							if ((ku & 6) == 0) {
								continue;
							}
						}
						if ((usageFlags & 1u) != 0) {
							if ((ku & 192) == 0) {
								continue;
							}
						}
						if ((usageFlags & 2u) != 0) {
							if ((ku & 56) == 0) {
								continue;
							}
						}
						if (algOidPrefix != null) {
							string alg = cert.getPublicKeyAlgOid();
							if (!alg.StartsWith(algOidPrefix)) {
								continue;
							}
						}
						// With withKeyOnly, a certificate is kept only if the same slot holds its
						// private key, found by key identifier or else by public key.
						if (withKeyOnly) {
							int bag = -1;
							byte[] subjKeyId = cert.getSubjectKeyIdentifier();
							if (subjKeyId != null) {
								bag = slots[i].keyByKeyIdentifier(subjKeyId);
							}
							if (bag < 0) {
								bag = slots[i].keyByPublic(cert.getPublicKeyInfo());
							}
							if (bag < 0) {		//key not found
								continue;
							}
						}
						list.Add(cert);
					}
				}
			}

			return list.ToArray();
		}

		/// <summary>
		/// Returns the issuers above cert, excluding cert itself, so a self-signed certificate
		/// gives an empty array. For leaf, intermediate and root certificates held in the slots,
		/// the result is [intermediate, root].
		/// </summary>
		public override Certificate[] getCertificateChain(Certificate cert)
		{
			if (cert.isSelfSigned()) {
				return new Certificate[0];
			}
			Certificate[] list = new Certificate[16];
			int i = 0;
			bool found;
			// Each pass takes the first signer found across all slots. The walk stops when no
			// signer is found, a self-signed certificate is reached, or 16 entries are filled.
			do {
				found = false;
				for (int n=0; n<slots.Length; n++) {
					for (int k=0; k<slots[n].bagsLength; k++) {
						Certificate c = slots[n].getCert(k);
						if ((c != null) && c.isSignerOf(cert)) {
							cert = c;
							list[i++] = cert;
							found = true;
							break;
						}
					}
					if (found) break;
				}
			} while (found && !cert.isSelfSigned() && (i < 16));

			Array.Resize(ref list, i);
			return list;
		}

		/// <summary>
		/// The identifier is cloned so callers cannot alter the slot's copy; a null result is
		/// returned unchanged.
		/// </summary>
		public override byte[] getKeyIdentifier(int slot, string label)
		{
			ensureSlot(slot);
			byte[] kid = slots[slot].keyIdByLabel(label);
			if (kid != null) {
				kid = (byte[])kid.Clone();
			}
			return kid;
		}

		/// <summary>
		/// Returns the total number of certificates added across the selected slots, with a
		/// negative nslot selecting all of them.
		/// </summary>
		public override int findAssociatedCertificates(int nslot, string pathList)
		{
			if (nslot >= slots.Length) {
				throw new DsInvalidParamException();
			}

			int added = 0;
			for (int i=0; i<slots.Length; i++) {
				if ((nslot < 0) || (nslot == i))
				{
					added += slots[i].findExternalCertificates(pathList);
				}
			}
			return added;
		}

		public override int findAssociatedCertificatesByCMP(int nslot, UriTransport transport, string urlList)
		{
			if (nslot >= slots.Length) {
				throw new DsInvalidParamException();
			}

			int added = 0;
			for (int i=0; i<slots.Length; i++) {
				if ((nslot < 0) || (nslot == i))
				{
					added += slots[i].findExternalCertificatesCMP(transport, urlList);
				}
			}
			return added;
		}

		/// <summary>
		/// Writes every stored certificate into folderPath under the name from makeCachingFilename;
		/// File.WriteAllBytes replaces any file already there.
		/// </summary>
		public override void storeAssociatedCertificates(int nslot, string folderPath)
		{
			if (nslot >= slots.Length) {
				throw new DsInvalidParamException();
			}

			for (int i=0; i<slots.Length; i++) {
				if ((nslot < 0) || (nslot == i))
				{
					for (int k=0; k<slots[i].bagsLength; k++) {
						Certificate cert = slots[i].getCert(k);
						if (cert != null) {
							string fn = Path.Combine(folderPath, Certificates.CertstoreCms.makeCachingFilename(cert));
							File.WriteAllBytes(fn, cert.getEncoded());
						}
					}
				}
			}
		}

		/// <summary>
		/// Request type 1 asks for the normal set and 2 for the extended set; the call is delegated
		/// to DatSlot.RequestCmpServer with a null fourth argument.
		/// </summary>
		public static Certificates.CertstoreCms getCertificateChainCMP(UriTransport transport, string url, byte[] keyIdentifier, bool extendedSet)
		{
			int reqType = 1;
			if (extendedSet) {
				reqType++;
			}
			return DatSlot.RequestCmpServer(transport, url, keyIdentifier, null, reqType);
		}
	}
}
