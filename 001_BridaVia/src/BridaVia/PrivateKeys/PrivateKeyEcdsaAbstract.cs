//# encoding cp1251
// unit BridaVia::PrivateKeyEcdsaAbstract;


namespace BridaVia.PrivateKeys
{
	/// <summary>
	/// Maps a chosen digest OID to its matching signature OID and supplies DER-encoded curve OIDs,
	/// chosen by key length, for generated keys. Until setDigestAlg runs, the sha-256 pair applies,
	/// and no signature parameters are ever returned.
	/// </summary>
	public class PrivateKeyEcdsaAbstract : PrivateKey
	{
		public override string getDigestOid()
		{
			return digestOid;
		}

		public override string getSignatureOid()
		{
			return digestWithSignOid;
		}

		public override byte[] getSignatureParams()
		{
			return null;
		}

		public override string getHashWithSignOid()
		{
			return digestWithSignOid;
		}

		public override byte[] getHashWithSignParams()
		{
			return null;
		}

		/// <summary>
		/// Unknown OIDs throw before either field changes. algParams is ignored.
		/// </summary>
		public override void setDigestAlg(string algOid, byte[] algParams)
		{
			string signAlgOid = null;
			switch (algOid)
			{
				case "1.3.14.3.2.26": signAlgOid = "1.2.840.10045.4.1"; break; // sha-1
				case "2.16.840.1.101.3.4.2.1": signAlgOid = "1.2.840.10045.4.3.2"; break; // sha-256
				case "2.16.840.1.101.3.4.2.2": signAlgOid = "1.2.840.10045.4.3.3"; break; // sha-384
				case "2.16.840.1.101.3.4.2.3": signAlgOid = "1.2.840.10045.4.3.4"; break; // sha-512
				case "2.16.840.1.101.3.4.2.4": signAlgOid = "1.2.840.10045.4.3.1"; break; // sha-224
				case "2.16.840.1.101.3.4.2.7": signAlgOid = "2.16.840.1.101.3.4.3.9"; break; // sha3-224
				case "2.16.840.1.101.3.4.2.8": signAlgOid = "2.16.840.1.101.3.4.3.10"; break; // sha3-256
				case "2.16.840.1.101.3.4.2.9": signAlgOid = "2.16.840.1.101.3.4.3.11"; break; // sha3-384
				case "2.16.840.1.101.3.4.2.10": signAlgOid = "2.16.840.1.101.3.4.3.12"; break; // sha3-512
				default: throw new DsAlgorithmException();
			}
			digestOid = algOid;
			digestWithSignOid = signAlgOid;
		}

		/// <summary>
		/// Each call returns a new array: tag 6, a length byte, then the OID content bytes. A key
		/// length of 0 means 256, and any length not listed throws.
		/// </summary>
		protected byte[] getParamsByKeylen(int keyLength)
		{
			if (keyLength == 0)
				keyLength = 256;

			switch (keyLength)
			{
				case 192:
				case 256:
				{
					byte[] nistparams = new byte[10] {6, 8, 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x03, 0x01, 0x07};
					// 192 and 256 share one array and differ only in the last byte.
					if (keyLength == 192)
						nistparams[9] = 0x01;
					return nistparams;
				}
				case 224:
				case 384:
				case 521:
				{
					byte[] secparams = new byte[7] {6, 5, 0x2B, 0x81, 0x04, 0x00, 33};
					// The last byte is 33 plus keyLength/256: 224 gives 33, 384 gives 34 and 521
					// gives 35.
					secparams[6] = (byte)(33 + keyLength/256); // key 384 bit - secp384, 521 bit - secp521
					return secparams;
				}
				case 512:
				{
					byte[] bparams = new byte[11] {6, 9, 0x2B, 0x24, 0x03, 0x03, 0x02, 0x08, 0x01, 0x01, 0x0D}; // brainpool 512
					return bparams;
				}
				default: throw new DsInvalidParamException();
			}
		}

		protected string digestOid = "2.16.840.1.101.3.4.2.1";
		protected string digestWithSignOid = "1.2.840.10045.4.3.2";
	}
}
