/*
 * Verifies RSA PKCS#1 v1.5 signatures as a stream: callers push the signed data through update,
 * which feeds a caller-supplied digest, and verify then checks the finished digest against the
 * signature with the certificate's RSA public key. The constructor maps the digest OID to a hash
 * name and extracts the key from the certificate. If either step fails, the verifier stays
 * uninitialized and verify answers false instead of throwing.
 */
using System;
using System.Security.Cryptography;
using BridaVia.Certificates;
using System.Resources;
using BridaVia.PrivateKeys;

namespace BridaVia.Algorithms
{
	/// <summary>
	/// Signed data is pushed through either update overload before verify checks a signature over
	/// it.
	/// </summary>
	public abstract class MessageVerifierAlg
	{
		protected MessageVerifierAlg ()
		{
		}

		public abstract void update (byte[] data);
		public abstract void update (byte[] data, int ofs, int len);
		public abstract bool verify (byte[] signature);
	}

	internal class MessageVerifierRsa15 : MessageVerifierAlg
	{
		private MessageDigestAlg digestAlg;
		private RSAParameters pkp;
		private bool initialized;
		private string rsaHashID;

		public MessageVerifierRsa15 (string sigOid, byte[] sigParams,
			Certificate cert, MessageDigestAlg digestAlg)
		{
			this.digestAlg = digestAlg;
			initialized = false;
			// Each supported digest OID maps to the hash name the .NET deformatter expects; any
			// other OID leaves rsaHashID null and the constructor stops early.
			string oid = digestAlg.getOid ( );
			if ( oid.Equals ( "1.3.14.3.2.26" ) ) {
				rsaHashID = "SHA1";
			}
			if ( oid.Equals ( "2.16.840.1.101.3.4.2.1" ) ) {
				rsaHashID = "SHA256";
			}
			if ( oid.Equals ( "2.16.840.1.101.3.4.2.2" ) ) {
				rsaHashID = "SHA384";
			}
			if ( oid.Equals ( "2.16.840.1.101.3.4.2.3" ) ) {
				rsaHashID = "SHA512";
			}
			if ( oid.Equals ( "2.16.840.1.101.3.4.2.4" ) ) {
				rsaHashID = "SHA224";
			}
			if ( oid.Equals ( "1.2.840.113549.2.5" ) ) {
				rsaHashID = "MD5";
			}
			if ( rsaHashID == null ) {
				return;
			}
			if ( !initRsaByCert ( cert, out pkp ) ) {
				return;
			}
			initialized = true;
		}

		internal static bool initRsaByCert (Certificate cert,
			out RSAParameters rp)
		{
			rp = new RSAParameters ( );
			// Only rsaEncryption public keys are accepted, and rp is left empty or partly filled
			// on every false path.
			if ( !cert.getPublicKeyAlgOid ( ).Equals ( "1.2.840.113549.1.1.1" ) ) {
				return false;
			}
			byte[] puKeyRsa = cert.getPublicKey ( );
			if ( Ddec.DerGetElementBuf ( puKeyRsa, "SI", out rp.Modulus ) != 0 ) {
				return false;
			}
			if ( Ddec.DerGetElementBuf ( puKeyRsa, "SiI", out rp.Exponent ) != 0 ) {
				return false;
			}
			// A DER INTEGER gets a leading zero byte when its top bit is set, so a 2048-bit
			// modulus arrives as 257 bytes; the odd length together with a zero first byte detects
			// that pad and trims it back to 256.
			if ( ( rp.Modulus.Length & 1 ) != 0 && rp.Modulus [ 0 ] == 0 ) {
				byte[] mv = new byte[rp.Modulus.Length - 1];
				System.Array.Copy ( rp.Modulus, 1, mv, 0,
					rp.Modulus.Length - 1 );
				rp.Modulus = mv;
			}
			return true;
		}

		public override void update (byte[] data)
		{
			digestAlg.update ( data );
			return;
		}

		public override void update (byte[] data, int ofs, int len)
		{
			digestAlg.update ( data, ofs, len );
			return;
		}

		public override bool verify (byte[] signature)
		{
			if ( !initialized ) {
				return false;
			}
			byte[] hashValue = digestAlg.getDigest ( );
			RSA myRSA = RSA.Create ( );
			myRSA.ImportParameters ( pkp );
			try {
				RSAPKCS1SignatureDeformatter RSAdf =
							new RSAPKCS1SignatureDeformatter (
								myRSA );
				RSAdf.SetHashAlgorithm ( rsaHashID );
				return RSAdf.VerifySignature ( hashValue,
						signature );
			}
			finally {
				// Clear runs even when verification throws, releasing the imported key.
				myRSA.Clear ( );
			}
		}
	}
}
