/*
 * Builds a certificate cache from two directory-backed stores, one on the trusted path and one on
 * the certificate path, plus an HTTP transport using the given proxy settings.
 */
using System;
using BridaVia.Certificates;
using BridaVia.Transport;

namespace BridaVia.Certificates
{
	public class CertificateDirHttpCache: CertificateConstructedCache
	{
		public CertificateDirHttpCache(String trustedPath,
									   String certPath,
									   String proxy,
									   int proxyPort,
									   String proxyUserName,
									   String proxyUserPassword):
			base(new CertstoreDir(trustedPath),
				 new CertstoreDir(certPath),
				 new HttpTransport(proxy, proxyPort, proxyUserName, proxyUserPassword))
		{
		}
	}
}
