/*
 * Looks up a certificate among those carried by a CMS signed message, or among certificates added
 * to a new empty message when none is given. It returns the first match DER-encoded.
 */
namespace BridaVia.Certificates
{
	/// <summary>
	/// Поиск среди сертификатов сообщения CMS (или добавленных в пустое хранилище)
	/// </summary>
	public class CertstoreCms : CertificateFinder
	{
		private CmsSigned cms;

		public CertstoreCms(CmsSigned cms)
		{
			this.cms = cms ?? new CmsSigned(false);
		}

		public void addCertificate(byte[] derCert)
		{
			cms.addCertificate(derCert);
		}

		public override byte[] findCertificate(int fcmMode, byte[] data)
		{
			Certificate cert;
			// The scan ends at the first index with no certificate. Null data skips the loop and
			// yields null.
			for (int i = 0; data != null && (cert = cms.getAdditionalCertificate(i)) != null; i++)
			{
				byte[] id = fcmMode == 1 ? cert.getSubjectKeyIdentifier() : cert.getSubjectDN();
				if (fcmMode == 0 ? cert.isMyIdentifier(data) : compareToDN(data, 0, data.Length, id))
				{
					return cert.getEncoded();
				}
			}
			return null;
		}

		public static string makeCachingFilename(Certificate cert)
		{
			return cert.getSerialAsText() + ".cer";
		}
	}
}
