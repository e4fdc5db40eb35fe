/*
 * Builds the DER body of an OCSP request for one certificate and keeps it for getEncoded. Both
 * constructors resolve the hash algorithm from its OID, throwing DsAlgorithmException if it is
 * unknown, and then call encode. The issuer key hash is either computed from the issuer
 * certificate's public key, taken from the certificate's authority key identifier, or supplied
 * directly.
 */
using System;
using BridaVia;
using BridaVia.Algorithms;

namespace BridaVia
{
	public class OcspRequest
	{
		byte[] req;

		public OcspRequest(String hashOid, CryptoAlgorithmFactory algs, Certificate cert, Certificate certIssuer)
		{
			MessageDigestAlg digestAlg = algs.getDigestAlg(hashOid, null, null);
			if (digestAlg == null) {
				throw new DsAlgorithmException();
			}
			byte[] hashIssuerKey;
			// Without an issuer certificate, the authority key identifier stands in for a hash of
			// the issuer's public key.
			if (certIssuer == null) {
				hashIssuerKey = cert.getAuthorityKeyIdentifier();
			} else {
				byte[] issuerPubKey = certIssuer.getPublicKey();
				digestAlg.update(issuerPubKey);
				hashIssuerKey = digestAlg.getDigest();
			}

			encode(digestAlg, cert, hashIssuerKey);
		}

		public OcspRequest(String hashOid, CryptoAlgorithmFactory algs, Certificate cert, byte[] hashIssuerKey)
		{
			MessageDigestAlg digestAlg = algs.getDigestAlg(hashOid, null, null);
			if (digestAlg == null) {
				throw new DsAlgorithmException();
			}

			encode(digestAlg, cert, hashIssuerKey);
		}

		public byte[] getEncoded()
		{
			return req;
		}

		void encode(MessageDigestAlg digestAlg, Certificate cert, byte[] hashIssuerKey)
		{
			// The nested sequences form OCSPRequest, TBSRequest, the request list, one Request,
			// and its CertID of hash algorithm, issuer name hash, issuer key hash and serial
			// number.
			DerEncoder def = new DerEncoder();
			def.SeqBegin();
			  def.SeqBegin();
				def.SeqBegin();
				  def.SeqBegin();
					def.SeqBegin();
					  def.SeqBegin();
					  	def.addOid(digestAlg.getOid());
					  	def.addDerParams(digestAlg.getParams());
					  def.SeqEnd();
					  // The issuer name hash is the digest of the certificate's encoded issuer DN,
					  // made with the same digest object used for the algorithm identifier.
					  byte[] issuerDN = cert.getIssuerDN();
					  digestAlg.update(issuerDN);
					  byte[] issuerNameHash = digestAlg.getDigest();
					  def.addOctets(issuerNameHash);
					  byte[] issuerKeyHash;
					  if (hashIssuerKey != null) {
					  	issuerKeyHash = hashIssuerKey;
					  } else {
					  	issuerKeyHash = issuerNameHash;
					  	Array.Clear(issuerKeyHash, 0, issuerKeyHash.Length);
					  }
					  def.addOctets(issuerKeyHash);
					  byte[] serial = cert.getSerial();
					  def.addObject(serial);
					def.SeqEnd();
				  def.SeqEnd();
				def.SeqEnd();
			  def.SeqEnd();
			def.SeqEnd();
			req = def.getEncoded();
		}
	}
}
