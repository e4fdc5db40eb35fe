// unit BridaVia::PrivateKeyRsaAbstract;
namespace BridaVia.PrivateKeys
{
	/// <summary>
	/// Tracks the digest chosen for RSA keys together with the matching signature OID and its
	/// parameters. It starts from the sha-1 pair with DER NULL parameters.
	/// </summary>
	public class PrivateKeyRsaAbstract : PrivateKey
	{
		public override string getDigestOid()
		{
			return digestOid;
		}

		/// <summary>
		/// Fixed key OID, independent of the digest. PrivateKeyRsaPkcs8 also uses it as its default
		/// key OID and in getPublicKeyInfo.
		/// </summary>
		public override string getSignatureOid()
		{
			return "1.2.840.113549.1.1.1";
		}

		public override string getHashWithSignOid()
		{
			return digestWithSignOid;
		}

		public override byte[] getHashWithSignParams()
		{
			return digestWithSignParams;
		}

		/// <summary>
		/// Unknown OIDs throw with no field changed. algParams is ignored, and the parameters are
		/// always reset to a fresh array.
		/// </summary>
		public override void setDigestAlg(string algOid, byte[] algParams)
		{
			string signAlgOid = null;
			switch (algOid)
			{
				case "1.3.14.3.2.26": signAlgOid = "1.2.840.113549.1.1.5"; break; // sha-1
				case "2.16.840.1.101.3.4.2.1": signAlgOid = "1.2.840.113549.1.1.11"; break; // sha-256
				case "2.16.840.1.101.3.4.2.2": signAlgOid = "1.2.840.113549.1.1.12"; break; // sha-384
				case "2.16.840.1.101.3.4.2.3": signAlgOid = "1.2.840.113549.1.1.13"; break; // sha-512
				case "2.16.840.1.101.3.4.2.4": signAlgOid = "1.2.840.113549.1.1.14"; break; // sha-224
				case "2.16.840.1.101.3.4.2.7": signAlgOid = "2.16.840.1.101.3.4.3.13"; break; // sha3-224
				case "2.16.840.1.101.3.4.2.8":
					signAlgOid = "2.16.840.1.101.3.4.3.14"; break; // sha3-256
				case "2.16.840.1.101.3.4.2.9":
					signAlgOid = "2.16.840.1.101.3.4.3.15"; break; // sha3-384
				case "2.16.840.1.101.3.4.2.10":
					signAlgOid = "2.16.840.1.101.3.4.3.16"; break; // sha3-512
				default: throw new DsAlgorithmException();
			}
			digestOid = algOid;
			digestWithSignOid = signAlgOid;
			digestWithSignParams = new byte[] {5, 0}; // NULL
		}

		/// <summary>
		/// Defaults that hold until setDigestAlg runs.
		/// </summary>
		protected string digestOid = "1.3.14.3.2.26";
		protected string digestWithSignOid = "1.2.840.113549.1.1.5";
		protected byte[] digestWithSignParams = {0x05, 0x00};

	}
}
