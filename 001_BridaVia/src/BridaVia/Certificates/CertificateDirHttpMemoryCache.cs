/*
 * Builds the memory CRL cache from two directory certificate stores (trusted and general) and an
 * HTTP transport that uses the given proxy settings.
 */
using System;
using BridaVia.Certificates;
using BridaVia.Transport;

namespace BridaVia.Certificates {
	/** cache with caching CRLs and certs fetching by HTTP */
	public class CertificateDirHttpMemoryCache : CertificateConstructedMemoryCache {

		/// <summary>
		/// A maxSlots value below two becomes eight in the base constructor.
		/// </summary>
		public CertificateDirHttpMemoryCache(String trustedPath, String certPath,
					String proxy, int proxyPort, String proxyUserName, String proxyUserPassword,
					int maxSlots, String permanentStorage)
				: base(new CertstoreDir(trustedPath), new CertstoreDir(certPath),
					new HttpTransport(proxy, proxyPort, proxyUserName, proxyUserPassword), maxSlots, permanentStorage) {
		}
	}
}
