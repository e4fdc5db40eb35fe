namespace BridaVia.Certificates
{
	/// <summary>
	/// Поиск сертификата: fcmMode 0 - IssuerAndSerialNumber, 1 - идентификатор ключа субъекта,
	/// 2 - имя субъекта (DER); возвращает DER сертификата или null
	/// </summary>
	public abstract class CertificateFinder
	{
		public abstract byte[] findCertificate(int fcmMode, byte[] data);

		/// <summary>
		/// False unless both arrays are non-null and len equals dn.Length; pos is where the
		/// compared bytes start in buf.
		/// </summary>
		public static bool compareToDN(byte[] buf, int pos, int len, byte[] dn)
		{
			return buf != null && dn != null && len == dn.Length && new Pointer(buf, pos).CompareTo(dn);
		}
	}
}
