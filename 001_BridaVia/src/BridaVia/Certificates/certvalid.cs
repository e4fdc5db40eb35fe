/*
 * Validates a certificate by walking up its issuer chain and returns an integer code, where 0
 * means valid. Each public entry point checks key usage on the target, reads its cached status and
 * starts a recursion at depth 0. Each level checks time, critical extensions and policies, finds
 * the signer, and validates the signer first. It then checks the signer's CA flag, key usage and
 * path length, verifies the signature, and checks revocation by OCSP or CRL. The long variant uses
 * caller-supplied reference and value blobs instead of online sources. The shared cache supplies
 * signers, CRLs and OCSP responses, and some successful checks write status 1 back into it.
 */
using System;
using System.Text;
using BridaVia.Algorithms;

namespace BridaVia.Certificates
{
	/// <summary>
	/// Holds only the algorithm factory, the shared cache and the OCSP preference, so one instance
	/// can validate many certificates; status learned during validation lives in the cache, not
	/// here.
	/// </summary>
	public class CertificatePathValidator
	{
		public CertificatePathValidator(CryptoAlgorithmFactory algs, CertificateValidatorCache cache)
		{
			this.algs = algs;
			this.cache = cache;
			// With this constructor revocation is always checked through CRL distribution points.
			this.preferOCSP = false;
		}

		public CertificatePathValidator(CryptoAlgorithmFactory algs,
										CertificateValidatorCache cache,
										bool preferOCSP)
		{
			this.algs = algs;
			this.cache = cache;
			// OCSP is preferred only when the caller asks for it and the cache reports OCSP
			// support. Otherwise every revocation check falls back to CRLs.
			this.preferOCSP = preferOCSP && cache.isOcspSupport();
		}

		// Result codes
		// 0: valid
		// -1: revoked
		// -2: expired
		// -3: CRL expired
		// -6: requirement not fulfilled
		// -7: CRL does not cover cert (e.g. issuer mismatch, revocation reason mismatch)
		// -8: No issuer, possibly the cert must be the root CA
		// -10: Inconsistent certificate references
		// -12: keyUsage/EKU mismatch

		public bool validate(Certificate cert, DateTime tm, CertificateValidationPolicy policy,
							 out int errorCode)
		{
			// A null EKU is not the same as "any": validateUsage still runs the key usage and
			// isEkuAllowed checks for it.
			return validate(cert, null, tm, policy, null, out errorCode);
		}

		public bool validate(Certificate cert, string intendedEku,
							 DateTime tm, CertificateValidationPolicy policy,
							 out int errorCode)
		{
			return validate(cert, intendedEku, tm, policy, null, out errorCode);
		}


		public bool validate(Certificate cert, string intendedEku,
							 DateTime tm, CertificateValidationPolicy policy,
							 CertificateFinder additionalCertstore,
							 out int errorCode)
		{
			int errCode;
			// DateTime.MinValue is the "no time given" marker and is replaced by the current UTC
			// time before any check runs.
			if(tm == DateTime.MinValue)
			{
				tm = DateTime.UtcNow;
			}
			// Usage is checked only for the target certificate; the recursion into issuers never
			// repeats this check.
			errCode = validateUsage(cert, intendedEku);
			if(errCode != 0)
			{
				errorCode = errCode;
				return false;
			}

			// The cached status becomes vcStatus at depth 0. Status 2 ends the walk as valid and 3
			// as revoked, but only after the time, extension and policy checks have passed.
			int status = cache.getCertStatus(cert);

			if(policy != null)
			{
				errCode = validateCrt(cert, status, tm, 0, policy, additionalCertstore);
			}
			else
			{
				// A null policy is replaced by a default-constructed one, so validateCrt can
				// always call into the policy.
				CertificateValidationPolicy defPolicy = new CertificateValidationPolicy();
				errCode = validateCrt(cert, status, tm, 0, defPolicy, additionalCertstore);
			}
			errorCode = errCode;
			// errorCode is assigned on every path, and the boolean simply mirrors errCode == 0.
			return errCode == 0 ? true : false;
		}

		public bool validateLong(Certificate cert, string intendedEku,
								 DateTime tm, CertificateValidationPolicy policy,
								 out int errorCode,
								 byte []certRefs, byte []crlRefs,
								 byte []certVals, byte []revocationVals)
		{
			// The four blobs travel together through every recursion level instead of being passed
			// as separate arguments.
			LongContext context = new LongContext();
			context.certRefs = certRefs;
			context.crlRefs = crlRefs;
			context.certVals = certVals;
			context.crlVals = revocationVals;

			// Same MinValue-means-now rule as in validate.
			if(tm == DateTime.MinValue)
			{
				tm = DateTime.UtcNow;
			}

			int errCode;
			errCode = validateUsage(cert, intendedEku);
			if(errCode != 0)
			{
				errorCode = errCode;
				return false;
			}

			int status = cache.getCertStatus(cert);
			if(policy != null)
			{
				// Same flow as validate, but signers and revocation data come from the blobs in
				// context when they are present.
				errCode = validateCrtLong(cert, status, tm, 0, policy, context);
			}
			else
			{
				CertificateValidationPolicy defPolicy = new CertificateValidationPolicy();
				errCode = validateCrtLong(cert, status, tm, 0, defPolicy, context);				
			}
			errorCode = errCode;
			return errCode == 0 ? true : false;
		}

		private int verifyCertSignature(Certificate cert, Certificate caCert)
		{
			Pointer signedData;
			int signedDataLen;
			
			// The verifier is chosen from the certificate's own signature algorithm OID and
			// parameters, and keyed by the CA certificate. It returns -18 if the factory has none
			// and -4 if the signature does not match.
			MessageVerifierAlg messageVerifier = algs.
									getVerifierAlg(null, null, 
												   cert.getSignatureAlgOid(),
												   cert.getSignatureAlgParams(),
												   caCert);
			if(messageVerifier == null)
			{
				return -18;
			}
			cert.getSignedDataPtr(out signedData, out signedDataLen);
			// The whole signed portion is fed in a single update before the signature is checked.
			messageVerifier.update(signedData.Copy(signedDataLen));
			Pointer signature;
			int signatureLen;
			cert.getSignaturePtr(out signature, out signatureLen);
			bool verifyOk = messageVerifier.verify(signature.Copy(signatureLen));
			if(!verifyOk)
			{
				return -4;
			}
			return 0;
		}

		private int verifyCrlSignature(CertRevocationList crl, Certificate caCert)
		{
			Pointer signedData;
			int signedDataLen;
			// Same scheme as verifyCertSignature, applied to a CRL, with the same -18 and -4
			// codes.
			MessageVerifierAlg messageVerifier = algs.
									getVerifierAlg(null, null,
												   crl.getSignatureAlgOid(),
												   crl.getSignatureAlgParams(),
												   caCert);
			if(messageVerifier == null)
			{
				return -18;
			}
			crl.getSignedDataPtr(out signedData, out signedDataLen);
			messageVerifier.update(signedData.Copy(signedDataLen));
			Pointer signature;
			int signatureLen;
			crl.getSignaturePtr(out signature, out signatureLen);
			bool verifyOk = messageVerifier.verify(signature.Copy(signatureLen));
			if(!verifyOk)
			{
				return -4;
			}
			return 0;
		}

		private int acceptPolicy(Certificate cert, CertificateValidationPolicy policy)
		{
			Ddec.DerSearchRec srec;
			int retCode;
			string obligePolicy = policy.getObligePolicy();
			// Without an oblige policy the requirement is already met. With one, at least one
			// policy OID found in the two extensions must appear in its CSV list.
			bool obligePolicyValid = (obligePolicy == null ? true : false);
			string[] extOIDs = {"2.5.29.32", "1.3.6.1.5.5.7.1.3"};

			for (int i = 0; i < 2; i++)
			{
				bool isCritical;
				// A missing extension is skipped, so a certificate carrying neither extension
				// passes only when no oblige policy is set.
				byte[] extVal = cert.getExtension(extOIDs[i], out isCritical);
				if (extVal == null)
					continue;

				// Each element of the extension's outer sequence is one entry, and its OID is read
				// with the "Sd" template. Any entry that cannot be read rejects the certificate
				// with -6.
				retCode = Ddec.DerFindFirstElement(extVal, "S", out srec);
				while (retCode == 0)
				{
					byte[] policyOid;
					retCode = Ddec.DerGetElementBuf(srec.der, "Sd", out policyOid);
					if (retCode != 0)
					{
						return -6;
					}
					if (obligePolicy != null)
					{
						if (Ddec.DerIsOidInCsvList(policyOid, obligePolicy))
						{
							obligePolicyValid = true;
						}
					}
					// Only a critical extension restricts its OIDs to the acceptable list; entries
					// in a non-critical extension are never rejected here.
					if (isCritical && !Ddec.DerIsOidInCsvList(policyOid, 
												policy.getAcceptablePolicy()))
					{
						return -6;
					}
					retCode = Ddec.DerFindNextElement(ref srec);
				} // end of while over policy
			}
			// For example, with an oblige policy set and no matching OID in either extension, the
			// result is -6 even if every entry was acceptable.
			if (!obligePolicyValid)
			{
				return -6;
			}
			return 0;
		}

		// Recursive function to determine certificate validity
		// Parameters:
		//	cert: Target of validation.
		//	vcStatus: Validation status from validation caches or 0 if unknown.
		//	depth: 0 if the cert is the validation target, otherwise recursive depth.
		// Return values:
		//	0: Certificate is valid
		//	Non-zero: Certificate is not valid
		private const int MAX_RECURSIVE_DEPTH = 10;
		/// <summary>
		/// Checks run in a fixed order: depth limit, policy filter, validity time, critical
		/// extensions, policies, cache status, self-signed test, signer lookup, signer recursion,
		/// CA requirements, signature, then revocation. Cheap local checks come first, and a signer
		/// is always fully validated before its signature on this certificate is trusted.
		/// </summary>
		private int validateCrt(Certificate cert, int vcStatus, DateTime tm, int depth,
			CertificateValidationPolicy policy, CertificateFinder extraStore)
		{
			int retCode;
			// Depth is 0 for the target and grows by one per issuer. Levels 0 to 10 can be
			// checked, so an eleventh issuer up returns -4.
			if(depth > MAX_RECURSIVE_DEPTH)
			{
				return -4;
			}

			// The policy filter sees the depth and runs first; any nonzero code it returns is
			// passed back unchanged.
			retCode = policy.filterCert(cert, depth);
			if(retCode != 0)
			{
				return retCode;
			}
			
			// 1. Verify certificate non-expiration
			if(!cert.isValidAtTime(tm))
			{
				return -2;
			}
            // 2. Verify critical extensions
            if(cert.hasCriticalExtensionExcept(policy.getSupportedExtension()))
            {
                return -6;
            }
			// 2.5 Verify certificate policies
			retCode = acceptPolicy(cert, policy);
			if(retCode != 0)
			{
				return retCode;
			}

			// 3. If the cert is in the validated cert cache, return valid.
			if (vcStatus == 2)
			{
				// This is the only way the recursion ends successfully. A chain succeeds only if
				// some certificate on it is cached with status 2, and that exit skips its signer,
				// signature and revocation checks.
				return 0;
			}
			// 4. If the cert is in the validated revoked cert cache, return revoked.
			else if (vcStatus == 3)
			{
				return -1;
			}

			// 5. If the cert is self-signed, there is no issuer to validate against
			if(cert.isSelfSigned())
			{
				// A self-signed certificate that is not cached as valid or revoked stops the chain
				// with -8, the same code as a missing issuer.
				return -8;
			}

			// 6. Find signer (CA cert)
			int signerStatus = 0;
			// The cache is asked first. The extra store is consulted only when the cache finds
			// nothing, and its result gets status 0, so it is validated from scratch.
			Certificate signer = cache.getSignerOf(cert, out signerStatus);
			if(signer == null && extraStore != null)
			{
				signerStatus = 0;
				signer = findSignerOf(cert, extraStore);
			}
			if(signer == null)
			{
				return -8;// Issuer not found. The cert must be root CA
			}

			// 7. Validate signer CA cert (recursive call)
			try
			{
				// A failure anywhere higher in the chain propagates its exact code, so the caller
				// sees the innermost reason.
				retCode = validateCrt(signer, signerStatus, tm, depth+1, policy, extraStore);
				if(retCode != 0)
				{
					return retCode; // CA is invalid, so we return false.
				}
			}
			catch
			{
				// An exception thrown during the signer's validation is turned into -4 instead of
				// escaping to the caller.
				return -4;
			}

			// 8. Check CA's requirement
			if(!signer.isCA())
			{
				return -6;
			}
			// The signer must have the kuCERTSIGN bit (0x04) in its key usage.
			if((signer.getKu() & 0x04) == 0)
			{
				return -6;
			}
			// 8.4 Check path length
			if((depth) > signer.getMaxPathLength())
			{
				// Depth counts the certificates below the signer minus one. For example, a target
				// at depth 0 passes with a signer max path length of 0, while a certificate at
				// depth 1 needs its signer to allow at least 1.
				return -6;
			}

			// 9. Validate frontally validated cert. (ISO/IEC 9594-8:1997)
			if(vcStatus != 1)
			{
				// Status 1, which this class writes after a successful check, skips verifying the
				// signature again. Other statuses always verify it.
				retCode = verifyCertSignature(cert, signer);
				if(retCode != 0)
				{
					return retCode;
				}
			}

			if (preferOCSP)
			{
				// Only the first OCSP responder (index 0) is examined. If it is null or empty, the
				// CRL path is used even when OCSP is preferred.
				string responder = cert.getOCSPResponder(0);
				if(responder != null && responder != string.Empty)
				{
					// 10. Try validating by OCSP (preferred method)
					return validateStatusByOcsp(cert, signer, tm, depth, policy);
				}
			}

			// 10. Try validating by CRL (fallback method)
			return validateStatusByCrl(cert, signer, tm, depth, policy);
		}

		private int validateUsage(Certificate cert, string intendedEku)
		{
			int retCode = 0;
			byte ku = cert.getKu();

			// The literal "any" skips every usage check, and the result stays 0.
			if (intendedEku == null || intendedEku != "any")
			{
				// An EKU string starting with 'e' is judged by key usage alone: it fails unless at
				// least one bit of mask 0x38 is set.
				if (intendedEku != null && intendedEku.IndexOf('e') == 0)
				{
					if ((ku & 0x38) == 0)
						retCode = -12;
				}
				else
				{
					// Otherwise, a certificate with some key usage but no bit of mask 0xC0 fails
					// when an EKU is given; a key usage of 0 passes this test.
					if ((ku & 0xC0) == 0 && ku != 0 && intendedEku != null)
						retCode = -12;
					// isEkuAllowed can also reject the certificate. Both failures set the same
					// -12, so a later pass never clears an earlier failure.
					if (!cert.isEkuAllowed(intendedEku))
						retCode = -12;
				}
			}

			return retCode;
		}

		private int validateStatusByCrl(Certificate cert, Certificate caCert, DateTime tm,
										int depth, CertificateValidationPolicy policy)
		{
			// Despite its name, the flag ends false when the most recent CRL processed lists the
			// certificate. A later CRL that does not list it but reports a reason mismatch sets it
			// back to true, and a CRL with neither leaves it unchanged.
			bool allDeltaOutDated = true;
			bool hasBaseCrl = false;
			DateTime nextUpdate = DateTime.MinValue;
			UInt64 lastCrlNumber = 0;
			UInt64 baseCrlNumber = 0;
			bool isUsingDelta = false;
			
			// The counter first walks the CRL distribution points. It then restarts at 0 for the
			// freshest (delta) distribution points, and isUsingDelta marks the second phase.
			int counter = 0;
			string crlUri = cert.getCRLDistributionPointUri(counter);
			while(crlUri !=null && crlUri != string.Empty)
			{
				int vcStatus = 0;
				CertRevocationList crl = cache.getCrl(crlUri, out vcStatus);

				// A CRL that the cache reports with status 7 is skipped entirely, but the URI
				// counter still advances.
				if(vcStatus != 7)
				{
					if (crl == null)
					{
						return -9;
					}
					if(!crl.isValidAtTime(tm))
					{
						// An out-of-date CRL marks its URI with status 8 and is fetched again; the
						// second copy must be current or within the skew allowance.
						cache.setCrlStatus(crlUri, 8, DateTime.MinValue);
						crl = cache.getCrl(crlUri, out vcStatus);
						if (crl == null)
						{
							return -9;
						}
						if(!crl.isValidAtTime(tm))
						{
							// Example: tm 12:00:00 and thisUpdate 12:05:00 gives tm+420s =
							// 12:07:00 >= thisUpdate, so the CRL is accepted. With thisUpdate
							// 12:08:00 the result is -3. A CRL whose nextUpdate has passed is
							// never saved by this rule.
							if(tm < crl.thisUpdate() && tm.AddSeconds(420) >= crl.thisUpdate())
							{
								// assume clock skew between two computers is < 420 sec (7 min)
							}
							else
							{
								return -3;
							} 
						} 
					}

					int res = policy.filterCrl(crl, depth);
					if(res != 0)
					{
						return res;
					}
					
					UInt64 newCrlNumber = crl.getCrlNumber();
					// CRL numbers may not drop unless the CRL is a delta whose base number equals
					// the recorded base. For example, last 10, base 10, then a delta numbered 5
					// with base 10 passes; a base CRL numbered 5 fails with -7.
					if (newCrlNumber < lastCrlNumber)
					{
						if(!crl.isDelta() || baseCrlNumber != crl.getBaseCrlNumber())
						{
							return -7;
						}
					}
					lastCrlNumber = newCrlNumber;
					// In the base phase a delta CRL is rejected. With several base distribution
					// points, the last CRL processed supplies baseCrlNumber and nextUpdate.
					if(!isUsingDelta)
					{
						if(crl.isDelta())
						{
							return -7;
						}
						baseCrlNumber = lastCrlNumber;
						nextUpdate = crl.nextUpdate();
					}
					else
					{
						if(!crl.isDelta() )
						{
							return -7;
						}
						// In the delta phase only deltas are allowed, their base number may not
						// exceed the recorded base, and nextUpdate shrinks to the earliest value
						// seen.
						if(baseCrlNumber < crl.getBaseCrlNumber())
						{
							return -7;
						}
						DateTime tmp = crl.nextUpdate();
						if(tmp < nextUpdate)
						{
							nextUpdate = tmp;
						}
					}

					// The issuer match is checked before key usage and before the signature is
					// verified cryptographically.
					if (!crl.isSignedBy(caCert))
					{
						return -7;
					}

					// CRLs cached with status 1 or 2 skip verification. Otherwise the CA needs the
					// kuCRLSIGN bit (0x02), and a verified CRL is cached with status 1 until its
					// nextUpdate.
					if(vcStatus != 2 && vcStatus != 1)
					{
						if ((caCert.getKu() & 0x02) == 0)
						{
							return -6;
						}
						int verifyResult = verifyCrlSignature(crl, caCert);
						if (verifyResult != 0)
						{
							return verifyResult;
						}
						cache.setCrlStatus(crlUri, 1, crl.nextUpdate());
					}
					
					int reasonMissmatch;
					// isCertificateValidAt returns false when the CRL lists the certificate, so
					// coverCert means "listed as revoked".
					bool coverCert = !crl.isCertificateValidAt(cert, tm, out reasonMissmatch);
					if(coverCert)
					{
						allDeltaOutDated = false;
					}
					if(!coverCert && reasonMissmatch > 0)
					{
						allDeltaOutDated = true;
					}
					
					// Any processed CRL, delta included, counts as a base for the bypass check
					// below.
					hasBaseCrl = true;
				}
                counter++;
				// When the base distribution points run out, the same loop continues over the
				// freshest distribution points.
				if (!isUsingDelta)
				{
					crlUri = cert.getCRLDistributionPointUri(counter);
					if(crlUri == null || crlUri == string.Empty)
					{
						counter = 0;
						isUsingDelta = true;
						crlUri = cert.getFreshestCRLDistributionPointUri(counter);
					}
				}
				else
				{
					crlUri = cert.getFreshestCRLDistributionPointUri(counter);
				}

			} // while(crlUri !=null)

			if(!allDeltaOutDated)
			{
				return -1; // revoked
			}

			// This is reached when no CRL was processed, either because there were no distribution
			// points or all were skipped with status 7; the policy may then waive the CRL
			// requirement.
			if(!hasBaseCrl && !policy.allowBypassCrl(cert, depth))
			{
				return -7; // No valid base CRL
			}

			// The certificate is cached with status 1 until the earliest nextUpdate. That value
			// stays MinValue if no base CRL was processed.
			cache.setCertStatus(cert, 1, nextUpdate);
			return 0; // valid
		}

		private int validateStatusByOcsp(Certificate cert, Certificate caCert, DateTime tm,
										int depth, CertificateValidationPolicy policy)
		{
			string responder = cert.getOCSPResponder(0);
                    
			// The request's DER encoding is sent to responder 0 through the cache, and the same
			// request object is later used to pick the matching status entry.
			OcspRequest ocspRequest =  new OcspRequest (policy.getOcspDigsetOid(cert), 
														algs, cert, caCert);

			// Retrieve OCSP Response by supplied URL
			byte[] response = cache.getOcsp (responder, ocspRequest.getEncoded ());
			// A missing response and a response with a nonzero status both give -14.
			if (response == null)
			{
				return -14;
			}

			// Try to parse OCSP response
			OcspResponse ocspResponse = new OcspResponse (response);
			if (ocspResponse.getResponseStatus () != 0)
			{
				return -14;
			}
			// Freshness is measured against the current clock, not against tm, and in both
			// directions. Example: a response 300 s ahead of now with a tolerance of 120 gives
			// -17.
			DateTime ntm = DateTime.UtcNow;

			int res = policy.filterOcsp(ocspResponse, depth);
			if(res != 0)
			{
				return res;
			}

			// The signer is resolved with the cache's certificate finder. A null result gives -15
			// when the verification status is 2, otherwise -16.
			Certificate certSigner = ocspResponse.verifySignature(algs, cache.getCertificateFinder(), null);
            // Verify signature
			if (certSigner == null) // General error
			{
				if (ocspResponse.getVerificationStatus() == 2)
					return -15;
				else 
					return -16;
			}
            
            // Verify response time
            DateTime responseTime = ocspResponse.getResponseTime();
            int timeDifference;
            if(responseTime > ntm)
            {
                timeDifference = (int)new TimeSpan(responseTime.Ticks-ntm.Ticks).TotalSeconds;
            }
            else
            {
                timeDifference = (int)new TimeSpan(ntm.Ticks-responseTime.Ticks).TotalSeconds;
            }
            if(timeDifference > policy.getOcspTimeTolerance())
            {
                return -17;
            }

            // Check signer cert
			int r = verifyOcspCertificate(certSigner, caCert, tm, policy);
			if(r != 0)
			{
				return r;
			}

			int certStatus;
			DateTime revocationTime;
			int statusResult = ocspResponse.getCerificateStatus(ocspRequest, 
															 out certStatus, out revocationTime);
			// 0 means good and 1 means revoked (-1); any other result becomes -16.
			if (statusResult == 0)
			{
				return 0;
			}
			else if (statusResult == 1)
			{
				return -1; // revoked
			}
			else
			{
                return -16;
			}
		}

		// Internal use only
		private int verifyOcspCertificate(Certificate ocspCert,
										   Certificate targetIssuerCert, DateTime tm,
										   CertificateValidationPolicy policy)
		{
			// The responder certificate must carry this EKU OID, be valid at tm, have no
			// unsupported critical extension and pass the policy check; each failure gives -15.
			if(!ocspCert.isEkuPresent("1.3.6.1.5.5.7.3.9"))
            {
				return -15;// not a ocsp
            }

			if(!ocspCert.isValidAtTime(tm))
			{
				return -15;// expired -> not ocsp signer
			}

            if(ocspCert.hasCriticalExtensionExcept(policy.getSupportedExtension()))
            {
				return -15; // unexpected critical extensions
            }

			if(acceptPolicy(ocspCert, policy) != 0)
			{
				return -15;
			}

			int vcStatus = cache.getCertStatus(ocspCert);
		
			// Status 3 rejects the responder, while status 2 skips every issuer check below.
			if(vcStatus == 3)
			{
				return -15;
			}
			if(vcStatus != 2)
			{
				// Verify that the OCSP cert is not revoked
				if (targetIssuerCert.isSignerOf(ocspCert))
				{
					// Cert signed by supplied CA cert
					if (vcStatus != 1)
					{
						// When the target's issuer signed the responder directly, its signature is
						// verified unless the status is 1, and then cached as 1 with no expiry
						// time.
						int ret = verifyCertSignature(ocspCert, targetIssuerCert);
						if (ret != 0)
						{
							return -15;
						}
						cache.setCertStatus(ocspCert, 1, DateTime.MinValue);
					}
				}
				else
				{
					// Check that ocsp cert is issued by given issuer
					bool matched = false;
					// A delegated responder must name the target's issuer as its issuer, compared
					// byte for byte; otherwise the result is -6.
					byte[] targetSubjectDN = targetIssuerCert.getSubjectDN();
					byte[] ocspIssuerDN = ocspCert.getIssuerDN();
					if(targetSubjectDN != null && ocspIssuerDN != null &&
						new Pointer(targetSubjectDN).CompareTo(ocspIssuerDN))
					{
						matched = true;
					}
					if(!matched)
					{
						return -6;
					}

					// verify that ocsp sign cert is signed by given issuer
					int signerVcStatus = 0;
					// The responder's actual signer comes from the cache and must be a CA that is
					// not cached as revoked; failures here give -19.
					Certificate ocspSigner = cache.getSignerOf(ocspCert, out signerVcStatus);
					if(ocspSigner == null)
					{
						return -19;
					}
					if(!ocspSigner.isCA())
					{
						return -19;
					}
					if(signerVcStatus == 3)
					{
						return -19;
					}
					if(signerVcStatus != 2)
					{
						int issuerVcStatus = 0;
						// An uncached signer is accepted only if its own issuer is cached with
						// status 2. This looks one level up, without recursion.
						Certificate issuerCert = cache.getSignerOf(ocspSigner, out issuerVcStatus);
						if(issuerVcStatus != 2)
						{
							return -19;
						}

						if(signerVcStatus != 1)
						{
							int ret = verifyCertSignature(ocspSigner, issuerCert);
							if (ret != 0)
							{
								return -19;
							}
							cache.setCertStatus(ocspSigner, 1, DateTime.MinValue);
						}
					}

					// Verify OCSP signer cert using ocsp issuer cert
					if(vcStatus != 1)
					{
						// The responder certificate is verified against the signer found above and
						// cached as status 1.
						int ret = verifyCertSignature(ocspCert, ocspSigner);
						if (ret != 0)
						{
							return -15;
						}
						cache.setCertStatus(ocspCert, 1, DateTime.MinValue);
					}
				}
			}
            return 0;
		}

		private Certificate findSignerOf(Certificate cert, CertificateFinder extraStore)
		{
			byte[] cert_der;
			// The authority key identifier is preferred, with lookup kind 1. Without it the issuer
			// DN is used with kind 2, and a null lookup result becomes a null signer.
			byte[] proofee = cert.getAuthorityKeyIdentifier();
			if(proofee != null)
			{
				cert_der = extraStore.findCertificate(1, proofee);
			}
			else
			{
				proofee = cert.getIssuerDN();
				cert_der = extraStore.findCertificate(2, proofee);
			}
			if(cert_der == null)
			{
				return null;
			}
			Certificate issuer = new Certificate(cert_der);
			return issuer;
		}

		private Certificate findSignerOf(Certificate cert, byte []certValues)
		{
			byte[] proofee = cert.getAuthorityKeyIdentifier();
			byte[] issuerDN = cert.getIssuerDN();
			Certificate issuer;
			Ddec.DerSearchRec srec;
			// The candidates are scanned in order and the first match is cloned. A certificate
			// that has an authority key identifier is matched only by key identifier, never by DN.
			int retCode = Ddec.DerFindFirstElement(certValues, "S", out srec);
			while(retCode == 0)
			{
				issuer = new Certificate(srec.der.Copy(srec.size));
				if(proofee != null)
				{
					if(new Pointer(proofee).CompareTo(issuer.getSubjectKeyIdentifier()))
					{
						return issuer.clone();
					}
				}
				else
				{
					if(new Pointer(issuerDN).CompareTo(issuer.getSubjectDN()))
					{
						return issuer.clone();
					}
				}

				retCode = Ddec.DerFindNextElement(ref srec);
			}
			return null;
		}

		private int findCertRefIndex(Certificate cert, byte []certRefs)
		{
			// we calculate other hash on the fly. so we are very ineffective
			byte[] thisHash = null;
			// This holds the OID of the last hash computed, so the certificate is hashed again
			// only when a reference uses a different digest algorithm.
			byte[] stolen_oidDigest64 = System.Text.Encoding.ASCII.GetBytes(string.Empty);
			int counter = 0;
			Ddec.DerSearchRec srec;
			int retCode = Ddec.DerFindFirstElement(certRefs, "S", out srec);
			while(retCode == 0)
			{
				string oidDigest64;
				byte[] hashValue;
                decodeOtherHash (srec.der, "Sx", out oidDigest64, out hashValue);
				if(oidDigest64 != System.Text.Encoding.ASCII.GetString(stolen_oidDigest64))
				{
					// An unknown digest OID throws instead of skipping the reference.
					MessageDigestAlg digest = algs.getDigestAlg(oidDigest64, null, null);
					if(digest == null)
					{
						throw new DsAlgorithmException();
					}

					byte[] myCert = cert.getEncoded();
					digest.update(myCert);
					thisHash = digest.getDigest();
					stolen_oidDigest64 = System.Text.Encoding.ASCII.GetBytes(oidDigest64);
				}
				// The result is the zero-based position of the first reference whose hash equals
				// the certificate's hash, or -1 if none does.
				if(new Pointer(thisHash).CompareTo(hashValue))
				{
					return counter;
				}
				counter++;
				retCode = Ddec.DerFindNextElement(ref srec);
			}
			return -1;
		}

        private CertRevocationList findCrlByRef(byte[] iDn, Pointer derCrlValidatedId,
                                                byte[] crlValues)
		{
            string digestAlg;
            byte[] hashValue;
            // The reference's algorithm and hash are decoded once, then each CRL whose issuer DN
            // equals iDn is hashed over its full encoding; the first match is cloned.
            decodeOtherHash (derCrlValidatedId, "Sx", out digestAlg, out hashValue);

            // We can't use contex sensitive parsing because there can be OtherRevVals
            // of different kind (see pkcs#15 2.0 specifications).
            Ddec.DerSearchRec srec;
            int retCode = Ddec.DerFindFirstElement(crlValues, "SE0S", out srec);
            
			while(retCode == 0)
			{
				CertRevocationList crl 
					= new CertRevocationList(srec.der.Copy(srec.size));
                if (new Pointer(iDn).CompareTo(crl.getIssuerDN())) {
                   MessageDigestAlg digest = algs.getDigestAlg (digestAlg, null, null);
                   if (digest == null) {
                      throw new DsAlgorithmException();
                   }
                   byte[] crlEncoded = crl.getEncoded();
                   digest.update (crlEncoded);
                   byte[] crlHash = digest.getDigest();
                   if (new Pointer(crlHash).CompareTo(hashValue)) {
                      return crl.clone();
                   }
                }
                retCode = Ddec.DerFindNextElement(ref srec);
			}// while(retCode == 0)
			return null;
		}

        private OcspResponse findOcspByRef(byte[] pOcspResponsesID, byte[] crlValues) 
		{
            string digestAlg = null;
            byte[] hashValue;
            bool doVerifyDigest = false;
            // If the ID carries a hash, the response's basic-response hash must match it too;
            // otherwise a matching responder ID is enough.
            if (Ddec.DerGetElementBuf (pOcspResponsesID, "Ssx", out hashValue) == 0)
            {
                decodeOtherHash (new Pointer(pOcspResponsesID), "Ssx",
                                  out digestAlg, out hashValue);
                doVerifyDigest = true;
            }

			Ddec.DerSearchRec srec;
			int retCode = Ddec.DerFindFirstElement(crlValues, "Soe0E1S", out srec);

			while(retCode == 0)
			{
                OcspResponse resp = new OcspResponse (srec.der.Copy(srec.size), true);
                Pointer ocspRespId;
                int ocspRespIdLen;
                // The responder ID is read from the reference on every iteration, and a reference
                // it cannot parse throws DsDataCorruptedException.
                if (Ddec.DerGetElementPtr (pOcspResponsesID, "Ss", out ocspRespId, 
                                           out ocspRespIdLen) != 0)
                {
                    throw new DsDataCorruptedException();
                }

                if (ocspRespId.CompareTo(resp.getOcspIdentifier()))
                {
                    if (!doVerifyDigest)
                    {
                        return resp.clone();
                    }
                    MessageDigestAlg digest = algs.getDigestAlg (digestAlg, null, null);
                    if (digest == null)
                    {
                        throw new DsAlgorithmException();
                    }
                    byte[] basicOcspResp = resp.getBasicOCSPResponse();
                    digest.update (basicOcspResp);
                    byte[] respHash = digest.getDigest();
                    if (new Pointer(respHash).CompareTo(hashValue))
                    {
                       return resp.clone();
                    }
                }
                retCode = Ddec.DerFindNextElement(ref srec);
			} // end of while

			return null;
		}


		/// <summary>
		/// Unlike the online path, every CRL comes from the reference list, base and delta CRLs may
		/// appear in any order after the first base, and every CRL signature is verified without
		/// consulting cached status. Without crlValues, each reference is resolved through the
		/// cache.
		/// </summary>
		private int validateStatusLongByCrl(byte[] pCrlListIDs, Certificate cert, 
			Certificate caCert, DateTime tm, int depth, CertificateValidationPolicy policy,
			byte[] crlValues)
		{
			bool allDeltaOutDated = true;
			bool hasBaseCrl = false;
			DateTime nextUpdate = DateTime.MinValue;

			UInt64 lastCrlNumber = 0;
			UInt64 baseCrlNumber = 0;
			bool reallyUsesDelta = false;

			Ddec.DerSearchRec srec;
			int idnCnt = 0;
			int retCode = Ddec.DerFindFirstElement(pCrlListIDs, "S", out srec);
			while(retCode == 0)
			{
				CertRevocationList crl = null;
				byte[] certIDn = cert.getIssuerDN();
				if(crlValues != null)
				{
					crl = findCrlByRef(certIDn, srec.der, crlValues);
				}
				else
				{
					byte[] crlDER = srec.der.Copy(srec.size);
					crl = cache.getCrlByRef(certIDn, crlDER);
                }
                if (crl == null)
				{
					return -9;
				}
				
				// There is no refetch here; only the same 420-second skew allowance applies.
				if(!crl.isValidAtTime(tm))
				{
					if(tm < crl.thisUpdate() && tm.AddSeconds(420) >= crl.thisUpdate())
					{
						// assume clock skew between two computers is < 420 sec (7 min)
					}
					else
					{
						return -3;
					} 
				}

				int res = policy.filterCrl(crl, depth);
				if(res != 0)
				{
					return res;
				}

				UInt64 newCrlNumber = crl.getCrlNumber();
				if (newCrlNumber < lastCrlNumber)
				{
					if(!crl.isDelta() || baseCrlNumber != crl.getBaseCrlNumber())
					{
						return -7;
					}
				}
				lastCrlNumber = newCrlNumber;
				if(!crl.isDelta())
				{
					baseCrlNumber = newCrlNumber;
					hasBaseCrl = true;
					nextUpdate = crl.nextUpdate();
				}
				else
				{
					// A delta that comes before any base CRL is rejected with -7.
					if(!hasBaseCrl)
					{
						return -7;
					}
					if(baseCrlNumber < crl.getBaseCrlNumber())
					{
						return -7;
					}
					reallyUsesDelta = true;
					DateTime tmp = crl.nextUpdate();
					if(tmp < nextUpdate)
					{
						nextUpdate = tmp;
					}
				}

				if (!crl.isSignedBy(caCert))
				{
					return -7;
				}
				if ((caCert.getKu() & 0x02) == 0)
				{
					return -6;
				}
				int verifyResult = verifyCrlSignature(crl, caCert);
				if (verifyResult != 0)
				{
					return verifyResult;
				}

				int reasonMissmatch;
				bool coverCert = !crl.isCertificateValidAt(cert, tm, out reasonMissmatch);
				if(coverCert)
				{
					allDeltaOutDated = false;
				}
				if(!coverCert && reasonMissmatch > 0)
				{
					allDeltaOutDated = true;
				}

                idnCnt++;
				retCode = Ddec.DerFindNextElement(ref srec);
			} // while(retCode == 0)

			if(!allDeltaOutDated)
			{
				return -1; // revoked
			}

			// A base CRL is required here regardless of policy.
			if(!hasBaseCrl)
			{
				return -7; // No valid base CRL
			}

			// Without a delta and without a policy waiver, a certificate that names a freshest
			// distribution point fails, because its delta CRL was expected.
			if(!reallyUsesDelta && !policy.allowBypassCrl(cert, depth))
			{
				string uriFCRL = cert.getFreshestCRLDistributionPointUri(0);
				if(uriFCRL != null && uriFCRL != string.Empty)
				{
					return -7; // Must use delta but no valid delta present
				}
			}
			cache.setCertStatus(cert, 1, nextUpdate);
			return 0; // valid
		}

		private int validateStatusLongByOcsp(byte[] pOcspListIDs, Certificate cert,
			Certificate caCert, DateTime tm, int depth, CertificateValidationPolicy policy,
			byte[] crlValues)
		{
            byte[] oneOcspListId;

            // One OCSP reference is extracted from the list, and a list that cannot be parsed
            // throws.
            if(Ddec.DerGetElementBuf(pOcspListIDs, "Ss", out oneOcspListId) != 0)
            {
				throw new DsDataCorruptedException();
            }
            byte []responseHash = null;
            // A reference without a hash is rejected with -6 unless the policy allows unhashed
            // OCSP references.
            if (0 != Ddec.DerGetElementBuf (oneOcspListId, "Ssx", out responseHash) &&
                !policy.allowUnhashedOcsp())
            {
                return -6;
            }

            OcspResponse ocspResponse = null;
			if(crlValues != null)
			{
                ocspResponse = findOcspByRef (oneOcspListId, crlValues);
            }
			else
			{
                ocspResponse = cache.getOcspByRef(oneOcspListId);
			}
            if (ocspResponse == null)
			{
				return -14; // no matching OCSP response
			}

            // The basic response is parsed again, and that copy is used for the filter, the
            // signature, the time check and the status lookup.
            byte[] derBasicResponse = ocspResponse.getBasicOCSPResponse();
            OcspResponse ocspResponseBasic 
                      = new OcspResponse (derBasicResponse, true);

            int res = policy.filterOcsp(ocspResponseBasic, depth);
            if(res != 0)
            {
                return res;
            }
            
            // Verify OCSP signer
            Certificate certSigner = 
                        ocspResponseBasic.verifySignature(algs, cache.getCertificateFinder(),
                                                          null);
            if (certSigner == null) //General error
            {
                if (ocspResponseBasic.getVerificationStatus() == 2)
                    return -15;
                else
                    return -16;
            }
            DateTime respTime = ocspResponseBasic.getResponseTime();

            // Only responses older than tm are checked against the tolerance. Example: tm
            // 10:00:00, response 09:58:00 and tolerance 60 give 120 > 60, so the result is -17. A
            // response later than tm always passes.
            if (respTime < tm)
            {
                int timeDifference = (int) (new System.TimeSpan(tm.Ticks - respTime.Ticks)).TotalSeconds;
                if (timeDifference > policy.getOcspTimeTolerance())
                {
                    return -17;
                }
            }

            int r = verifyOcspCertificate(certSigner, caCert, tm, policy);
            if(r != 0)
            {
                return r;
            }

            int status;
            DateTime revTime;
            // The status is looked up by certificate directly, not through a request object.
            int statusResult = 
                ocspResponseBasic.getCerificateStatus (cert, null, algs,
                                                        out status, out revTime);
            if (statusResult == 0)
                return 0;
            else if (statusResult == 1)
                return -1; // revoked
            else
                return -16;
		}

		private int validateCrtLong(Certificate cert, int vcStatus,
			DateTime tm, int depth, CertificateValidationPolicy policy,
			LongContext context)
		{
			int retCode;
			if(depth > MAX_RECURSIVE_DEPTH)
			{
				return -4;
			}

			int res = policy.filterCert(cert, depth);
			if(res != 0)
			{
				return res;
			}

			// 1. Verify certificate non-expiration
			if(!cert.isValidAtTime(tm))
			{
				return -2;
			}
            // 2. Verify critical extensions
            if(cert.hasCriticalExtensionExcept(policy.getSupportedExtension()))
            {
                return -6;
            }
			// 2.5 Verify certificate policies
			retCode = acceptPolicy(cert, policy);
			if(retCode != 0)
			{
				return retCode;
			}

			// This index selects which crlRefs entry covers this certificate. The target at depth
			// 0 uses entry 0, and a CA whose cert reference is at position k uses entry k+1. For
			// example, with references [intermediate, root], the intermediate uses entry 1.
			int pLastUsedCertRef = 0;
			int idx;
			// Without certRefs the consistency check is skipped, and every level would read entry
			// 0.
			if(context.certRefs != null && depth > 0)
			{
				idx = findCertRefIndex(cert, context.certRefs);
				if(idx < 0)
				{
					return -10;
				}
				pLastUsedCertRef = idx+1;
			}

			// 3. If the cert is in the validated cert cache, return valid.
			if (vcStatus == 2)
			{
				return 0;
			}
			// 4. If the cert is in the validated revoked cert cache, return revoked.
			else if (vcStatus == 3)
			{
				return -1;
			}
			// 5. If the cert is self-signed, there is no issuer to validate against
			if(cert.isSelfSigned())
			{
				return -8;
			}

			int signerStatus = 0;
			Certificate signer = null;
			// When certVals is supplied, the signer is searched only there and its status is read
			// from the cache; the cache's own signer lookup is not used.
			if(context.certVals != null)
			{
				signer = findSignerOf(cert, context.certVals);
				if(signer != null )
				{
					signerStatus = cache.getCertStatus(signer);
				}
			}
			else
			{
				signer = cache.getSignerOf(cert, out signerStatus);
			}
			if(signer == null)
			{
				return -8;// Issuer not found. The cert must be root CA
			}

			try
			{
				retCode = validateCrtLong(signer, signerStatus, tm, depth+1,
										  policy, context);
				if(retCode != 0)
				{
					return retCode; // CA is invalid, so we return false.
				}
			}
			catch
			{
				return -4;
			}

			if(!signer.isCA())
			{
				return -6;
			}
			if((signer.getKu() & 0x04) == 0)
			{
				return -6;
			}
			if(depth > signer.getMaxPathLength()) // check path length
			{
				return -6;
			}
			// This check exists only on the long path and requires the signer itself to have no
			// unsupported critical extension.
			if(signer.hasCriticalExtensionExcept(policy.getSupportedExtension()))
			{
                return -6;
			}
			

			if(vcStatus != 1)
			{
				// Signature of current cert must be valid,
				// so verify it before exploring CRLs validity.
				retCode = verifyCertSignature(cert, signer);
				if(retCode != 0)
				{
					return retCode;
				}
            }

            idx = 0;
            Ddec.DerSearchRec srec;
            retCode = Ddec.DerFindFirstElement(context.crlRefs, "S", out srec);
            // This advances to the selected crlRefs entry. If the list is too short,
            // DsDataCorruptedException is thrown.
            while (retCode == 0 && idx != pLastUsedCertRef) {
                idx++;
                retCode = Ddec.DerFindNextElement(ref srec);
            }
            if(retCode != 0)
            {
                throw new DsDataCorruptedException();
            }

            // When this probe succeeds, the entry is handled as an OCSP reference. Otherwise it
            // must hold a CRL ID list, or DsDataNotFoundException is thrown.
            retCode = Ddec.DerGetElementNull(srec.der, "Soe0E1SSs");
            if(retCode == 0)
            {
                byte[] oneOcspListID;
                Ddec.DerGetElementBuf(srec.der, "Soe0E1Ss", out oneOcspListID);
                return validateStatusLongByOcsp(oneOcspListID, cert, signer, tm, 
                                                depth, policy, context.crlVals);
            }

            byte[] crlUriListID;
            retCode = Ddec.DerGetElementBuf(srec.der, "SE0Ss", out crlUriListID);
            if(retCode != 0)
            {
                throw new DsDataNotFoundException();
            }
            return validateStatusLongByCrl(crlUriListID, cert, signer, tm, depth, 
                                           policy, context.crlVals);
        }

		private static void decodeOtherHash(Pointer der, 
            string tplx, 
            out string oidDigest64, out byte[] pDigest)
	    {
            byte[] pOtherHashChoice; //OTHER-HASH
			// Accepts two encodings: a bare digest, whose algorithm is fixed to the OID below, or
			// a sequence holding an algorithm OID and a digest. Anything else throws
			// DsDataCorruptedException.
			int retCode = Ddec.DerGetElementBuf(der, tplx, out pOtherHashChoice);
			if(retCode != 0)
			{
				throw new DsDataCorruptedException();
			}
            //Handle OTHER-HASH {x}
            retCode = Ddec.DerGetElementBuf(pOtherHashChoice, "Q", out pDigest);
            if (retCode == 0)
            {
                oidDigest64 = "1.3.14.3.2.26";
                return;
            }
            //Handle OtherHash = hash {DigestInfo-with-type}:
            // SEQUENCE(2) {digestAlg, digest}
            retCode = Ddec.DerGetElementOid(pOtherHashChoice, "SSD", out oidDigest64);
		    if(retCode != 0)
		    {
			    throw new DsDataCorruptedException();
            }
            retCode = Ddec.DerGetElementBuf(pOtherHashChoice, "SsQ", out pDigest);
		    if(retCode != 0)
		    {
			    throw new DsDataCorruptedException();
		    }
		}

        /// <summary>
        /// Carries the caller's blobs through validateCrtLong: certRefs and crlRefs select
        /// per-level references, while certVals and crlVals hold the actual certificates and
        /// revocation data.
        /// </summary>
        private class LongContext
        {
            public byte []certRefs;
            public byte []crlRefs;
            public byte []certVals;
            public byte []crlVals;
        }
        /// <summary>
        /// Shared with other validators; this class both reads from it and writes status 1 entries
        /// into it.
        /// </summary>
        private CertificateValidatorCache cache;
        private CryptoAlgorithmFactory algs;
        /// <summary>
        /// Key usage bit for certificate signing, the same 0x04 mask tested on signers.
        /// </summary>
        private const byte kuCERTSIGN = 0x04;
        private const byte kuCRLSIGN = 0x02;
        /// <summary>
        /// Set only in the constructors; when true, OCSP is tried only if the certificate names a
        /// responder.
        /// </summary>
        private bool preferOCSP;
    }
}
