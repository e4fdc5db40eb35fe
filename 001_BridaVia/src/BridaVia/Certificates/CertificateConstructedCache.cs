/*
 * Checks certificate trust, finds issuers, downloads CRLs and sends OCSP requests for a validator.
 * The derived class adds a small least-recently-used CRL cache that can be copied to files. A
 * certificate is looked up by key identifier, and by name only when it has no identifier; the
 * trusted store is checked before the general store. A cached CRL is reused until setCrlStatus
 * gives it a status other than 0 or 1, and after that the next getCrl downloads it again.
 */
using System;
using System.Collections.Generic;
using BridaVia.Transport;

namespace BridaVia.Certificates {
	/** cache with caching CRLs and certs fetching by HTTP */
	public class CertificateConstructedCache : CertificateValidatorCache {
		protected CertificateFinder trustedStore;
		protected CertificateFinder generalStore;
		protected UriTransport transport;

		public CertificateConstructedCache(CertificateFinder trustedStore, CertificateFinder generalStore, UriTransport transport) {
			this.trustedStore = trustedStore;
			this.generalStore = generalStore;
			this.transport = transport;
		}

		/// <summary>
		/// Returns 2 only when the trusted store holds a certificate equal to cert, found by
		/// subject key identifier (lookup kind 1) or, if there is none, by subject name (kind 2).
		/// Otherwise it returns 0.
		/// </summary>
		public override int getCertStatus(Certificate cert) {
			int status=0;
			byte[] skid=cert.getSubjectKeyIdentifier();
			byte[] issuer=cert.getSubjectDN();
			byte[] anc;
			if (skid!=null) {
				anc = trustedStore.findCertificate(1, skid);
			} else {
				anc = trustedStore.findCertificate(2, issuer);
			}
			if (anc!=null && cert.isEqualTo(anc)) {
				status=2;
			}
			return status;
		}

		/// <summary>
		/// Looks up the issuer by authority key identifier, or by issuer name if there is no
		/// identifier. A hit in the trusted store sets cchs to 2, a hit in the optional general
		/// store leaves it 0, and no hit returns null.
		/// </summary>
		public override Certificate getSignerOf(Certificate cert, out int cchs) {
			cchs = 0;
			byte[] skid = cert.getAuthorityKeyIdentifier();
			byte[] issuer = cert.getIssuerDN();
			byte[] curCert = null;
			if (skid != null) {
				curCert = trustedStore.findCertificate(1, skid);
			} else {
				curCert = trustedStore.findCertificate(2, issuer);
			}
			if (curCert != null) {
				cchs = 2;
				return new Certificate(curCert);
			} else if (generalStore != null) {
				if (skid != null) {
					curCert = generalStore.findCertificate(1, skid);
				} else {
					curCert = generalStore.findCertificate(2, issuer);
				}
				if (curCert != null) {
					cchs = 0;
					return new Certificate(curCert);
				}
			}
			return null;
		}

		public override void setCertStatus(Certificate cert, int cchs, DateTime upto) {
		}

		public override CertRevocationList getCrl(string uri, out int cchs) {
			cchs = 0;
			String[] cchst=uri.Split('|');
			String hqry=cchst[0];
			// The match is case-sensitive and must start at position 0, so an https: or HTTP:
			// address is refused with cchs 7 and nothing is downloaded.
			if (hqry.IndexOf("http:") != 0) {
				cchs = 7;
				return null;
			}
			CertRevocationList crh=null;
			// Any transport or parse failure is swallowed, and the method returns null with cchs
			// still 0.
			try {
				byte[] qc=transport.get(hqry, null, null);
				crh = new CertRevocationList(qc);
			} catch { }
			return crh;
		}

		public override void setCrlStatus(string uri, int cchs, DateTime upto) {
		}

		public override CertificateFinder getCertificateFinder() {
			return generalStore;
		}

		public override bool isOcspSupport() {
			return true;
		}

		public override byte[] getOcsp(string uri, byte[] request) {
			try {
				byte[] r=transport.post(uri, request, "application/ocsp-request", null);
				return r;
			} catch { }
			return null;
		}
	}

	/** additional permanent storage of crl/ocsp */
	public class CertificateConstructedMemoryCache : CertificateConstructedCache {
		/** little cache for most recent used crl */
		private class CrlCacheRecord {
			public String uri;
			public CertRevocationList crl;
			public DateTime upTo;
			/// <summary>
			/// Copied from setCrlStatus; only 0 and 1 let getCrl reuse the entry.
			/// </summary>
			public int status;
			/// <summary>
			/// Value of nextLRU at the entry's last use; the smallest value is evicted first.
			/// </summary>
			public int lru;
		}
		
		String permanentStorage;
		List<CrlCacheRecord> crls=new List<CrlCacheRecord>();
		int maxSlots;
		int nextLRU;
		Object cacheMutex=new Object();

		public CertificateConstructedMemoryCache(CertificateFinder trustedStore, CertificateFinder generalStore, UriTransport transport,
							int maxSlots, String permanentStorage)
				: base(trustedStore, generalStore, transport)
		{
			// A value below two falls back to eight slots.
			if (maxSlots<2) maxSlots=8;
			this.maxSlots = maxSlots;
			nextLRU=0;
			if (permanentStorage!=null && permanentStorage.Length>0) {
				this.permanentStorage = permanentStorage;
				// Slots are read from 0 upward, and loading stops at the first slot that cannot be
				// read. A slot whose CRL fails to parse is skipped and loading continues. Loaded
				// entries start with lru 0, so they are the first to be evicted.
				for (int i=0; i<maxSlots; i++) {
					String uri;
					byte[] rawData;
					if (!loadPermanentStorage(i, out uri, out rawData)) break;
					try {
						CrlCacheRecord rec = new CrlCacheRecord();
						rec.uri = uri;
						rec.crl = new CertRevocationList(rawData);
						rec.status = 0;
						crls.Add(rec);
					} catch (CertificateException) {
					}
				}
			}
		}

		private int getIndex(String uri) {
			for (int i=0; i<crls.Count; i++) {
				if (crls[i].uri.Equals(uri))
					return i;
			}
			return -1;
		}

		public override CertRevocationList getCrl(string uri, out int cchs) {
			// Before the counter nears int.MaxValue, it restarts at 8 and every stored stamp is
			// shifted right by 28 bits. The old maximum 0x7FFFFFF0 becomes 7, so all old entries
			// rank below new uses.
			if (++nextLRU > 0x7FFFFFF0) {
				nextLRU=8;
				for (int i=0; i<crls.Count; i++)
					crls[i].lru>>=28;
			}
			lock(cacheMutex) {
				int i=getIndex(uri);
				// An entry with any other status falls through to a fresh download, which then
				// replaces it in place.
				if (i>=0 && (crls[i].status==1 || crls[i].status==0)) {
					crls[i].lru=nextLRU;
					cchs = crls[i].status;
					return crls[i].crl;
				}
				// On failure nothing is cached, and cchs keeps the value the base fetch set.
				CertRevocationList crl = base.getCrl(uri, out cchs);
				if (crl==null)
					return null;
				CrlCacheRecord rec = new CrlCacheRecord();
				rec.uri=uri; rec.crl=crl; rec.status=0; rec.upTo=DateTime.MinValue; rec.lru=nextLRU;
				if (i>=0) {
					crls[i] = rec;
				} else if (crls.Count<maxSlots) {
					i=crls.Count;
					crls.Add(rec);
				} else {
					// When every slot is full, the entry with the lowest stamp is overwritten.
					i=0;
					for (int j=1; j<crls.Count; j++)
						if (crls[j].lru<crls[i].lru)
							i=j;
					crls[i] = rec;
				}
				if (permanentStorage!=null) {
					savePermanentStorage(i, crls[i].uri, crls[i].crl.getEncoded());
				}
				return crl;
			}
		}

		public override void setCrlStatus(string uri, int cchs, DateTime upto) {
			base.setCrlStatus(uri, cchs, upto);
			// Only a URI that is already cached is updated; an unknown URI is ignored.
			lock(cacheMutex) {
				int i=getIndex(uri);
				if (i>=0) {
					crls[i].status=cchs;
					crls[i].upTo=upto;
				}
			}
		}

		/** should be overriden for persistency in different environments */
		protected virtual bool loadPermanentStorage(int slot, out string uri, out byte[] crl) {
			try {
				// Each slot is two files in the storage directory. A missing file surfaces as an
				// IOException, which ends the constructor's scan.
				string path=string.Format("CrlEntry{0}.uri", slot);
				uri = System.Text.Encoding.UTF8.GetString(System.IO.File.ReadAllBytes(System.IO.Path.Combine(permanentStorage, path)));
				path = string.Format("CrlEntry{0}.crl", slot);
				crl=System.IO.File.ReadAllBytes(System.IO.Path.Combine(permanentStorage, path));
				return true;
			} catch (System.IO.IOException) {
			}
			uri=null;
			crl=null;
			return false;
		}

		/** should be overriden for persistency in different environments */
		protected virtual void savePermanentStorage(int slot, string uri, byte[] crl) {
			// Write errors are ignored, and the in-memory entry stays in place.
			try {
				string path=string.Format("CrlEntry{0}.uri", slot);
				System.IO.File.WriteAllBytes(System.IO.Path.Combine(permanentStorage, path), System.Text.Encoding.UTF8.GetBytes(uri));
				path=string.Format("CrlEntry{0}.crl", slot);
				System.IO.File.WriteAllBytes(System.IO.Path.Combine(permanentStorage, path), crl);
			} catch (System.IO.IOException) {
			}
		}
	}
}
