/*
 * One decoded SafeBag: its kind as one of the constants below, content, attributes, an encryption
 * flag and public key bytes.
 */
namespace BridaVia.KeyStores {
	/// <summary>
	/// Один SafeBag контейнера PKCS#12
	/// </summary>
	internal class PfxBag {
		public const int PRIVATE_KEY = 1;
		public const int ENCRYPTED_PRIVATE_KEY = 2;
		public const int CERTIFICATE = 3;
		public const int CRL = 4;
		public const int SECRET = 5;

		public int type;
		public byte[] data;
		public byte[] attribs;
		public bool encrypted;
		public byte[] pubkey;
	}
}
