/*
 * Extends CMS signing and verification with advanced-signature features. Before a signature is
 * computed, the beforeSigning hook adds a signing-certificate attribute and optionally a policy
 * identifier and a signing time; after signing, the afterSigning hook may have a timestamp server
 * stamp it. Verification adds checks of the timestamp token and of signer certificates at the
 * stamping time. convertToCAdES_C and convertToCAdES_X validate each signer and its timestamp
 * through a CollectReferencePolicy and store the collected references, and with X also the values,
 * as unsigned attributes. The time found by timestamp validation is cached per signer and read by
 * later calls.
 */
using System;
using BridaVia.Algorithms;
using BridaVia.Transport;
using BridaVia.Certificates;
using BridaVia.PrivateKeys;

namespace BridaVia
{
	public class CmsAdvanced : CmsSigned
	{
		/// <summary>
		/// Null disables automatic stamping in afterSigning and makes addSignatureTimeStamp throw.
		/// </summary>
		protected UriTransport timestampTransport;
		protected string timestampUri;
		protected bool wantTspCert;
		protected bool addESSsgCertDNSN;

		/// <summary>
		/// When true, conversion also rewrites the timestamp token so it carries its own
		/// references.
		/// </summary>
		protected bool convertingTsu;
		/// <summary>
		/// When true, CAdES-C validation checks the timestamp certificate against its stored
		/// references at the stamping time rather than at DateTime.MinValue.
		/// </summary>
		protected bool tsuValidationSelftimed;

		/// <summary>
		/// Passed to the path validator used during conversion.
		/// </summary>
		protected bool preferOcspCAdES;

		private CryptoAlgorithmFactory advAlgs;
		private byte[] encodedSgPolicy;
		private bool attachSigningTime;


		public CmsAdvanced (bool attached,
		  CryptoAlgorithmFactory algs) : base ( attached ) {
			// Defaults: no signing time, no timestamp server, ask the server for its certificate,
			// include issuer and serial in the signing-certificate attribute, convert timestamp
			// tokens, and leave the OCSP preference off.
			attachSigningTime = false;
			timestampTransport = null;
			wantTspCert = true;
			addESSsgCertDNSN = true;
			convertingTsu = true;
			tsuValidationSelftimed = false;
			preferOcspCAdES = false;
			advAlgs = algs;
		}

		public CmsAdvanced (byte[] derData,
		  CryptoAlgorithmFactory algs) : base ( derData ) {
			attachSigningTime = false;
			timestampTransport = null;
			wantTspCert = true;
			addESSsgCertDNSN = true;
			convertingTsu = true;
			tsuValidationSelftimed = false;
			preferOcspCAdES = false;
			advAlgs = algs;
		}

		public void verifyBegin (CertificateFinder certFinder)
		{
			verifyBegin (advAlgs, certFinder);
		}

		public SignerInfo addSigner (byte[] derCert,
		  PrivateKey clonedPrivKey)
		{
			// Unlike the base method, the signer's certificate is also added to the certificate
			// set here.
			SignerInfo si = base.addSigner ( derCert, clonedPrivKey );
			addCertificate ( derCert );
			return si;
		}
		public void setSignaturePolicy (byte[] derSignaturePolicyId)
		{
			encodedSgPolicy = derSignaturePolicyId;
		}

		public void setSignaturePolicyUri (string sigPolicyId, string uri)
		{
			SignaturePolicy sp = new SignaturePolicy ( sigPolicyId, uri );
			setSignaturePolicy ( sp.getEncoded ( ) );
		}

		public byte[] getSignaturePolicy (int signerIx)
		{
			SignerInfo si = getSigner ( signerIx );
			if ( si == null ) {
				throw new DsDataNotFoundException ( );
			}
			// Returns the raw DER of the signature-policy attribute, or null when the signer has
			// none.
			if ( si.isSignedAttributePresent ( "1.2.840.113549.1.9.16.2.15" ) ) {
				return si.getSignedAttribute ( "1.2.840.113549.1.9.16.2.15" );
			}
			else {
				return null;
			}
		}

		public void mustAttachSigningTime (bool wantAttach)
		{
			attachSigningTime = wantAttach;
		}

		public void setPreferOcspCAdES (bool preferOcsp)
		{
			preferOcspCAdES = preferOcsp;
		}

		public void setTimeStampModeAsSelftimed (
		  bool selfTimed)
		{
			tsuValidationSelftimed = selfTimed;
		}

		public void setSignatureTimeStampServer (
		  UriTransport transport, string uri)
		{
			timestampTransport = transport;
			// A null uri keeps the previously set one, so only the transport is replaced.
			if ( uri != null ) {
				timestampUri = uri;
			}
		}

		public void ensureTimeStamped ( )
		{
			DateTime tm;
			// Signs first if needed, then stamps only signers that lack a timestamp token, so
			// repeated calls do not stamp twice; it throws if no timestamp server is set.
			ensureSigned ( );
			for ( int i = 0 ; i < getSignerCount ( ) ; i++ ) {
				SignerInfo si = getSigner ( i );
				if ( !si.isUnsignedAttributePresent (
				  "1.2.840.113549.1.9.16.2.14" ) ) {
					addSignatureTimeStamp ( si, out tm );
				}
			}
		}

		public DateTime getStampingTime (int signerIx)
		{
			SignerInfo si = getSigner ( signerIx );
			if ( si == null ) {
				throw new DsDataNotFoundException ( );
			}
			// timestampTm stays DateTime.MinValue until validateTimeStamp or validateSignerCAdES_C
			// succeeds for this signer, so this throws for a timestamp that has not been
			// validated.
			DateTime tm = signers [ signerIx ].timestampTm;
			if ( tm == DateTime.MinValue ) {
				throw new DsInvalidOperationException ( );
			}
			return tm;
		}

		public bool validateTimeStamp (
		  int signerIx, CertificateValidatorCache certCache,
		  CertificateValidationPolicy validationPolicy,
		  out DateTime tsTime, out int status)
		{
			bool res;
			// The token itself is checked first; only then does its signer certificate go through
			// path validation for the timeStamping usage, with DateTime.MinValue passed as the
			// time.
			Certificate timestampCert = verifyTimeStamp (
				signerIx, certCache, out tsTime, out status );
			if ( timestampCert == null ) {
				return false;
			}
			CertificatePathValidator cpv =
				new CertificatePathValidator ( advAlgs, certCache );
			res = cpv.validate ( timestampCert,
				"1.3.6.1.5.5.7.3.8",
				DateTime.MinValue, validationPolicy,
				out status );
			if ( !res ) {
				return false;
			}
			// The time is cached only after both checks pass.
			signers [ signerIx ].timestampTm = tsTime;
			return true;
		}

		public bool validateSignerAtStampingTime (
		  int signerIx, bool mustTimeStamped,
		  string intendedUsage, CertificateValidatorCache certCache,
		  CertificateValidationPolicy validationPolicy,
		  out int status)
		{
			bool res;

			status = 5;
			SignerInfo si = getSigner ( signerIx );
			if ( si == null ) {
				throw new DsDataNotFoundException ( );
			}
			// Time choice: a cached stamping time is used directly; otherwise a present timestamp
			// token is validated; without a token the call throws when mustTimeStamped is set, and
			// otherwise validates at the current UTC time.
			DateTime tsTime = signers [ signerIx ].timestampTm;
			if ( tsTime == DateTime.MinValue ) {
				if ( si.isUnsignedAttributePresent (
				  "1.2.840.113549.1.9.16.2.14" ) ) {
					res = validateTimeStamp (
						signerIx, certCache, validationPolicy,
						out tsTime, out status );
					if ( !res ) {
						return false;
					}
				}
				else if ( mustTimeStamped ) {
					throw new DsDataNotFoundException ( );
				}
				else {
					tsTime = DateTime.UtcNow;
				}
			}
			CertificatePathValidator cpv =
				new CertificatePathValidator ( advAlgs, certCache );
			// Certificates carried in this CMS are offered to the validator as an extra store for
			// building the path.
			CertstoreCms certs = new CertstoreCms ( this );
			res = cpv.validate ( si.getCertificate ( ),
				intendedUsage, tsTime, validationPolicy,
				certs, out status );
			if ( !res ) {
				return false;
			}
			return true;
		}

		public bool validateAllAtStampingTime (
		  bool mustTimeStamped,
		  string intendedUsage, CertificateValidatorCache certCache,
		  CertificateValidationPolicy validationPolicy,
		  out int status)
		{
			bool res;
			// Zero signers is an error; otherwise the first failing signer stops the loop, and its
			// status is what the caller gets.
			if ( getSignerCount ( ) < 1 ) {
				throw new DsDataNotFoundException ( );
			}
			status = 0;
			for ( int i = 0; i < getSignerCount ( ); i++ ) {
				res = validateSignerAtStampingTime (	i,
					mustTimeStamped,
					intendedUsage, certCache,
					validationPolicy, out status );
				if ( !res ) {
					return false;
				}
			}
			return true;
		}

		public bool validateSignerCAdES_C (
		  int signerIx, string intendedUsage,
		  CertificateValidatorCache certCache,
		  CertificateValidationPolicy validationPolicy,
		  out int status)
		{
			status = 5;
			bool res;
			SignerInfo si = getSigner ( signerIx );
			if ( si == null ) {
				throw new DsDataNotFoundException ( );
			}
			if ( si.getCertificate ( ) == null ) {
				throw new DsInvalidOperationException ( );
			}
			// CAdES-C validation needs a timestamp token; a missing one throws instead of
			// returning false.
			if ( !si.isUnsignedAttributePresent (
			  "1.2.840.113549.1.9.16.2.14" ) ) {
				throw new DsDataNotFoundException ( );
			}
			DateTime tsTime;
			Certificate tsCert = verifyTimeStamp ( signerIx,
					certCache, out tsTime, out status );
			if ( tsCert == null ) {
				return false;
			}
			byte[] derTsu = si.getUnsignedAttribute (
						"1.2.840.113549.1.9.16.2.14" );
			CmsAdvanced tsu = new CmsAdvanced ( derTsu, advAlgs );
			SignerInfo tsSi = tsu.getSigner ( 0 );
			// A token that carries certificate references, as written by conversion with
			// convertingTsu, is checked against them; a plain token gets ordinary path validation.
			if ( tsSi.isUnsignedAttributePresent (
			  "1.2.840.113549.1.9.16.2.21" ) ) {
				DateTime signingTime = DateTime.MinValue;
				if ( tsuValidationSelftimed ) {
					signingTime = tsTime;
				}
				res = validateCertCAdEStp ( tsCert,
					certCache, tsSi,
					"1.3.6.1.5.5.7.3.8",
					signingTime,
					validationPolicy, out status );
			}
			else {
				CertificatePathValidator cpv;
				cpv = new CertificatePathValidator (
							advAlgs, certCache );
				CertificateValidationPolicy policy = validationPolicy;
				res = cpv.validate ( tsCert,
					"1.3.6.1.5.5.7.3.8",
					DateTime.MinValue, policy, out status );
			}
			if ( !res ) {
				return false;
			}
			// The stamping time is cached before the signer check, so it stays set even if the
			// signer's own validation below fails.
			signers [ signerIx ].timestampTm = tsTime;

			// The signer certificate is validated against its own stored references, at the time
			// the timestamp proves.
			res = validateCertCAdEStp ( si.getCertificate ( ),
					certCache, si,
					intendedUsage, tsTime,
					validationPolicy, out status );
			if ( !res ) {
				return false;
			}
			return true;
		}

		public bool validateAllCAdES_C (
		  string intendedUsage, CertificateValidatorCache certCache,
		  CertificateValidationPolicy validationPolicy,
		  out int status)
		{
			// Same loop shape and error rules as validateAllAtStampingTime.
			if ( getSignerCount ( ) < 1 ) {
				throw new DsDataNotFoundException ( );
			}
			status = 0;
			for ( int i = 0; i < getSignerCount ( ); i++ ) {
				bool res = validateSignerCAdES_C (
							i, intendedUsage,
							certCache, validationPolicy,
							out status );
				if ( !res ) {
					return false;
				}
			}
			return true;
		}

		public void convertToCAdES_C (
		  CertificateValidatorCache certCache,
		  CertificateValidationPolicy validationPolicy)
		{
			convertToCAdEStp ( certCache, validationPolicy, false );
		}

		public void convertToCAdES_X (
		  CertificateValidatorCache certCache,
		  CertificateValidationPolicy validationPolicy)
		{
			convertToCAdEStp ( certCache, validationPolicy, true );
		}

		protected override void beforeSigning (
		  CmsSigned.CmsSignerInfo csi)
		{
			// Runs before the signature is computed, so every attribute added here is covered by
			// it.
			SignerInfo si = csi.info;
			addSigningCertificateId ( si );
			if ( encodedSgPolicy != null ) {
				si.addSignedAttribute (
					"1.2.840.113549.1.9.16.2.15",
					encodedSgPolicy,
					encodedSgPolicy.Length );
			}
            if ( attachSigningTime ) {
                DerEncoder dec = new DerEncoder ( );
                // The signing time is the local clock in UTC, DER-encoded as a time value.
                dec.addTime ( DateTime.UtcNow );
                si.addSignedAttribute ( "1.2.840.113549.1.9.5",
                    dec.getEncoded ( ),
                    dec.getSize ( ) );
            }
		}

		protected override void afterSigning (
		  CmsSigned.CmsSignerInfo csi)
		{
			SignerInfo si = csi.info;
			// Stamping happens after signing because the token covers the signature value.
			if ( timestampTransport != null ) {
				DateTime tm;
				addSignatureTimeStamp ( si, out tm );
			}
		}

		protected override int afterVerificationSuccess (
		  CmsSigned.CmsSignerInfo csi)
		{
			// A verified signature that has neither the v2 nor the v1 signing-certificate
			// attribute is reported with status 6 instead of the base result.
			if ( !csi.info.isSignedAttributePresent (
			  "1.2.840.113549.1.9.16.2.47" )
			  && !csi.info.isSignedAttributePresent (
			  "1.2.840.113549.1.9.16.2.12" ) ) {
				return 6;
			}
			return base.afterVerificationSuccess ( csi );
		}

		protected void addSignatureTimeStamp (
		  SignerInfo si, out DateTime stampingTime)
		{
			if ( timestampTransport == null ) {
				throw new DsInvalidOperationException ( );
			}
			// The request's message imprint is a digest of the signature value, made with the
			// signer's digest algorithm.
			TimeStampRequest req = new TimeStampRequest (
				si.getDigestOid ( ), si.getDigestParams ( ),
				advAlgs );
			req.reqCertificate ( wantTspCert );
			byte[] signature = si.getSignature ( );
			req.update ( signature );
			byte[] derReq = req.getEncoded ( );
			byte[] derTspAnswer = timestampTransport.post ( timestampUri,
				derReq, "application/timestamp-query", null );
			TimeStampResponse resp = new TimeStampResponse ( derTspAnswer );
			// A non-zero PKI status becomes an exception carrying that status; a response that
			// does not match the request raises status 2.
			if ( resp.getStatus ( ) != 0 ) {
				throw new DsTspException (
				  ( uint ) resp.getStatus ( ) );
			}
			if ( !resp.compareWithRequest ( derReq ) ) {
				throw new DsTspException ( 2 );
			}
			stampingTime = resp.getGenerationTime ( );
			byte[] derCms = resp.getCms ( );
			si.addUnsignedAttribute ( "1.2.840.113549.1.9.16.2.14",
				derCms, derCms.Length );
		}

		protected Certificate verifyTimeStamp (
		  int signerIx, CertificateValidatorCache certCache,
		  out DateTime tsTime, out int status)
		{
			status = 5;
			tsTime = DateTime.MinValue;
			SignerInfo si = getSigner ( signerIx );
			if ( si == null ) {
				throw new DsDataNotFoundException ( );
			}
			if ( !si.isUnsignedAttributePresent (
			  "1.2.840.113549.1.9.16.2.14" ) ) {
				throw new DsDataNotFoundException ( );
			}
			byte[] derUat = si.getUnsignedAttribute (
							"1.2.840.113549.1.9.16.2.14" );
			TimeStampResponse tspResp =
						new TimeStampResponse ( derUat );
			// The token's imprint is recomputed over this signer's signature value and compared; a
			// mismatch gives status 5.
			tspResp.compareWithDocBegin ( null, advAlgs );
			tspResp.compareWithDocUpdate ( si.getSignature ( ) );
			bool docOk = tspResp.compareWithDocFinal ( );
			if ( !docOk ) {
				status = 5;
				return null;
			}
			CmsSigned tsCms = new CmsSigned ( tspResp.getCms ( ) );
			CertificateFinder cachedCertFinder =
						certCache.getCertificateFinder ( );
			// The token's CMS signature is then checked with certificates found through the cache;
			// on failure the status of its first signer is reported.
			tsCms.verifyBegin ( advAlgs, cachedCertFinder );
			docOk = tsCms.verifyAll ( );
			if ( !docOk ) {
				status = tsCms.getSigner ( 0 ).getVerificationStatus ( );
				return null;
			}
			Certificate cert = tsCms.getSigner ( 0 ).getCertificate ( );
			// The TSA certificate must carry the timeStamping extended key usage, else status -12.
			if ( !cert.isEkuPresent (
			  "1.3.6.1.5.5.7.3.8" ) ) {
				status = -12;
				return null;
			}
			tsTime = tspResp.getGenerationTime ( );
			Certificate signer = cert.clone ( );
			return signer;
		}

		private void addSigningCertificateId (SignerInfo si)
		{
			string digestOid = si.getDigestOid ( );
			// A SHA-1 signer digest selects the v1 attribute, which has no algorithm field; any
			// other digest selects v2, with the algorithm written out.
			bool certificateV2Form = digestOid != "1.3.14.3.2.26";
			byte[] derCert = si.getCertificate ( ).getEncoded ( );
			MessageDigestAlg ma = advAlgs.getDigestAlg ( digestOid,
								null, null );
			if ( ma == null ) {
				throw new DsAlgorithmException ( );
			}
			ma.update ( derCert );
			byte[] hashValue = ma.getDigest ( );
			DerEncoder dec = new DerEncoder ( );
			// Nesting: the outer attribute sequence, the list of certificate IDs, and the single
			// ID holding the hash plus, optionally, the issuer name in a 164 wrapper and the
			// serial.
			dec.SeqBegin ( );
			dec.SeqBegin ( );
			dec.SeqBegin ( );
			if ( certificateV2Form ) {
				dec.SeqBegin ( );
				dec.addOid ( si.privateKey.getDigestOid ( ) );
				if ( si.getDigestParams ( ) != null ) {
					dec.addDerParams ( si.privateKey
							.getDigestParams ( ) );
				}
				dec.SeqEnd ( );
			}
			dec.addOctets ( hashValue );
			if ( addESSsgCertDNSN ) {
				dec.SeqBegin ( );
				dec.SeqBegin ( );
				dec.SpecificBegin ( 164 );
				dec.addObject ( si.getCertificate ( ).getIssuerDN ( ) );
				dec.SpecificEnd ( );
				dec.SeqEnd ( );
				dec.addObject ( si.getCertificate ( ).getSerial ( ) );
				dec.SeqEnd ( );
			}
			dec.SeqEnd ( );
			dec.SeqEnd ( );
			dec.SeqEnd ( );
			string attrOid = "1.2.840.113549.1.9.16.2.12";
			if ( certificateV2Form ) {
				attrOid = "1.2.840.113549.1.9.16.2.47";
			}
			si.addSignedAttribute ( attrOid, dec.getEncoded ( ), dec.getSize ( ) );
		}

		private void convertToCAdEStp (
		  CertificateValidatorCache certCache,
		  CertificateValidationPolicy validationPolicy,
		  bool withValues)
		{
			// All signers are checked up front, so a missing certificate or timestamp throws
			// before any attribute is changed.
			ensureSigned ( );
			int i;
			SignerInfo si;
			for ( i = 0; i < getSignerCount ( ); i++ ) {
				si = getSigner ( i );
				if ( si.getCertificate ( ) == null ) {
					throw new DsInvalidOperationException ( );
				}
				if ( !si.isUnsignedAttributePresent (
				  "1.2.840.113549.1.9.16.2.14" ) ) {
					throw new DsInvalidOperationException ( );
				}
			}
			CertificatePathValidator cpv =
				new CertificatePathValidator (
					advAlgs, certCache, preferOcspCAdES );
			// One collecting policy serves every signer and every timestamp check; each validation
			// restarts it at depth 0, so references must be encoded right after the validation
			// that produced them.
			CollectReferencePolicy policy =
				new CollectReferencePolicy (
					validationPolicy, advAlgs );
			for ( int k = 0; k < getSignerCount ( ); k++ ) {
				int status;
				bool res;
				DateTime tsTime;
				si = getSigner ( k );

				// Validating the timestamp through the collecting policy fills it with the TSA's
				// path, CRLs and OCSP responses.
				res = validateTimeStamp ( k, certCache, policy,
					out tsTime, out status );
				if ( !res ) {
					throw new DsDataCorruptedException ( );
				}

				byte[] der;
				CmsSigned tspCms;
				SignerInfo tspSi;
				if ( convertingTsu ) {
					der = si.getUnsignedAttribute (
						"1.2.840.113549.1.9.16.2.14" );
					tspCms = new CmsSigned ( der );
					tspSi = tspCms.getSigner ( 0 );
					// The token's certificate set is reduced to the depth-0 certificate, while the
					// rest of its path goes into reference and value attributes; only unsigned
					// parts of the token change, so its signature still covers the same content.
					tspCms.removeCertificates ( );
					tspCms.addCertificate ( policy.certs
						[ 0 ].getEncoded ( ) );
					der = policy.getEncodedCertsC (
							tspSi.getDigestOid ( ) );
					tspSi.setUnsignedAttribute (
						"1.2.840.113549.1.9.16.2.21",
						der, der.Length );
					der = policy.getEncodedCrlsC (
							tspSi.getDigestOid ( ) );
					tspSi.setUnsignedAttribute (
						"1.2.840.113549.1.9.16.2.22",
						der, der.Length );
					if ( withValues ) {
						der = policy.getEncodedCertsX ( );
						tspSi.setUnsignedAttribute (
							"1.2.840.113549.1.9.16.2.23",
							der, der.Length );
						der = policy.getEncodedCrlsX ( );
						tspSi.setUnsignedAttribute (
							"1.2.840.113549.1.9.16.2.24",
							der, der.Length );
					}
					der = tspCms.getEncoded ( );
					si.setUnsignedAttribute (
						"1.2.840.113549.1.9.16.2.14",
						der, der.Length );
				}
				// This second validation resets the policy and collects the signer's own path at
				// the stamping time, with usage "any".
				CertstoreCms cms = new CertstoreCms ( this );
				res = cpv.validate ( si.getCertificate ( ),
					"any", tsTime,
					policy,
					cms,
					out status );
				if ( !res ) {
					throw new DsDataCorruptedException ( );
				}
				der = policy.getEncodedCertsC ( si.getDigestOid ( ) );
				si.setUnsignedAttribute ( "1.2.840.113549.1.9.16.2.21",
								der, der.Length );
				der = policy.getEncodedCrlsC ( si.getDigestOid ( ) );
				si.setUnsignedAttribute ( "1.2.840.113549.1.9.16.2.22",
								der, der.Length );
				if ( withValues ) {
					der = policy.getEncodedCertsX ( );
					si.setUnsignedAttribute ( "1.2.840.113549.1.9.16.2.23",
								der, der.Length );
					der = policy.getEncodedCrlsX ( );
					si.setUnsignedAttribute ( "1.2.840.113549.1.9.16.2.24",
								der, der.Length );
				}
			}
			// At the end the outer certificate set holds only the signer certificates.
			removeCertificates ( );
			for ( int m = 0; m < getSignerCount ( ); m++ ) {
				byte[] certDer = getSigner ( m ).getCertificate ( ).getEncoded ( );
				addCertificate ( certDer );
			}
		}

		private bool validateCertCAdEStp (
		  Certificate cert,
		  CertificateValidatorCache certCache, SignerInfo si,
		  string intendedEku, DateTime tm,
		  CertificateValidationPolicy policy, out int status)
		{
			byte[] derRefs = si.getUnsignedAttribute (
						"1.2.840.113549.1.9.16.2.21" );
			byte[] derRevs = si.getUnsignedAttribute (
						"1.2.840.113549.1.9.16.2.22" );
			byte[] derCerts = null, derCrls = null;
			byte[] derUcerts = null, derUcrls = null;
			// Values are passed only when the certificate-values attribute exists; the revocation
			// values are then read alongside it.
			if ( si.isUnsignedAttributePresent (
			  "1.2.840.113549.1.9.16.2.23" ) ) {
				derUcerts = si.getUnsignedAttribute (
						"1.2.840.113549.1.9.16.2.23" );
				derUcrls = si.getUnsignedAttribute (
						"1.2.840.113549.1.9.16.2.24" );
				derCerts = derUcerts;
				derCrls = derUcrls;
			}
			CertificatePathValidator cpv =
				new CertificatePathValidator ( advAlgs, certCache );
			bool res = cpv.validateLong ( cert, intendedEku,
				tm, policy, out status,
				derRefs, derRevs, derCerts, derCrls );
			return res;
		}

	}
}
