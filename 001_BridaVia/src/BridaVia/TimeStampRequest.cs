/*
 * Builds a DER-encoded time-stamp request shaped like an RFC 3161 TimeStampReq: version, message
 * imprint, optional policy, nonce and certificate flag. The hash is either given by the caller or
 * computed from data passed to update, using a digest obtained from a CryptoAlgorithmFactory. The
 * setters may be called in any order before getEncoded.
 */
using System;

using BridaVia.Algorithms;

namespace BridaVia
{
	public class TimeStampRequest {
		private string hashOid;
		private byte[] hashParams;
		private string policyOid;
		private byte[] hash;
		private byte[] nonce;
		private MessageDigestAlg digestAlg;
		private bool reqCert;
		public TimeStampRequest(byte[] derData) {
			throw new DsInvalidOperationException();
		}
		public TimeStampRequest(string hashOid, byte[] hashParams, byte[] hashValue)
		{
			this.hashOid = hashOid;
			if (hashParams != null)
			{
				this.hashParams = hashParams;
			}
			this.hash = hashValue;
			reqCert = false;
			digestAlg = null;
		}
		public TimeStampRequest(string hashOid, byte[] hashParams,
			CryptoAlgorithmFactory algs)
		{
			this.hashOid = hashOid;
			if (hashParams != null)
			{
				this.hashParams = hashParams;
			}
			reqCert = false;
			digestAlg = algs.getDigestAlg(hashOid, hashParams, null);
			if (digestAlg == null) throw new DsAlgorithmException();
		}
		public void setPolicy(string policyOid)
		{
			this.policyOid = policyOid;
		}
		public void setNonce(byte[] nonce)
		{
			this.nonce = nonce;
		}
		public void reqCertificate(bool wantCert)
		{
			reqCert = wantCert;
		}
		public void update(byte[] data)
		{
			if (digestAlg == null) throw new DsInvalidOperationException();
			digestAlg.update(data);
		}
		public byte[] getEncoded()
		{
			// The first getEncoded call finalizes the running digest and drops it. After that,
			// update throws and later encodings reuse the stored hash.
			if (digestAlg != null)
			{
				hash = digestAlg.getDigest();
				digestAlg = null;
			}
			DerEncoder encoder = new DerEncoder();
			encoder.SeqBegin();			// begin outer sequence
			encoder.addInteger(1);		// version = 1
			encoder.SeqBegin();			// begin MessageImprint
			encoder.SeqBegin();			// begin AlgorithmIdentifier
			encoder.addOid(hashOid);	// digestAlgorithm
			// Without hashParams the AlgorithmIdentifier carries only the OID.
			if (hashParams != null)
			{
				encoder.addObject(hashParams);
			}
			encoder.SeqEnd();			// end AlgorithmIdentifier
			encoder.addOctets(hash);	// messageDigest
			encoder.SeqEnd();			// end MessageImprint
			if (policyOid != null && policyOid != String.Empty)
			{
				encoder.addOid(policyOid);	// policy
			}
			if (nonce != null) encoder.addBigintMSB(nonce);	// nonce
			// certReq is DEFAULT FALSE, and DER leaves out default values, so the flag is written
			// only when it is true.
			if (reqCert) encoder.addBool(reqCert);
			encoder.SeqEnd();			// end outer sequence
			return encoder.getEncoded();
		}
	}
}
