/*
 * Base cache that the certificate path validator is given for certificate status, issuers, CRLs
 * and OCSP. Every method here is a neutral default that reports nothing cached or found, and
 * subclasses override what they store.
 */
using System;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;

namespace BridaVia.Certificates
{
	public class  CertificateValidatorCache
	{
		/// <summary>
		/// Status codes shared by the getters and setters; this base class only ever returns
		/// CCHS_UNKNOWN.
		/// </summary>
		public const int CCHS_UNKNOWN   =0;
		public const int CCHS_TMPVALID  =1;
		public const int CCHS_TRUSTED   =2;
		public const int CCHS_UNTRUSTED =3;
		public const int CCHS_CRL_IGNORE=7;
		public const int CCHS_INVALIDATE=8;

		public CertificateValidatorCache ()
		{
		}

		public virtual int getCertStatus(Certificate cert)
		{
			return CCHS_UNKNOWN;
		}

		public virtual Certificate getSignerOf (Certificate cert,
			out int cchs)
		{
			cchs = CCHS_UNKNOWN;
			return null;
	    }
		public virtual void setCertStatus (Certificate cert,
			int cchs, DateTime upto)
		{
		}

		public virtual CertRevocationList getCrl (string uri,
			out int cchs)
		{
			cchs = CCHS_UNKNOWN;
			return null;
		}
		public virtual void setCrlStatus (string uri, int cchs,
			DateTime upto)
		{
		}

		public virtual CertRevocationList getCrlByRef (byte[] pIssuerDnn,
			byte[] derCrlValidatedId)
		{
			return null;
		}

		public virtual OcspResponse getOcspByRef (
			byte[] pOcspResponsesID)
		{
			return null;
		}
		/// <summary>
		/// CmsAdvanced.verifyTimeStamp passes this finder on to CmsSigned.verifyBegin, so a null
		/// result is passed there unchanged.
		/// </summary>
		public virtual CertificateFinder getCertificateFinder ()
		{
			return null;
		}

		/// <summary>
		/// Base default: no OCSP support, and getOcsp returns no response.
		/// </summary>
		public virtual bool isOcspSupport ()
		{
			return false;
		}

		public virtual byte[] getOcsp (string uri, byte[] request)
		{
			return null;
		}
	}
}
