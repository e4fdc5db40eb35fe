/*
 * Wraps another certificate validation policy and records each certificate, CRL and OCSP response
 * per path depth while path validation calls its filter hooks, passing every decision unchanged to
 * the wrapped policy. A call at depth 0 clears all recorded data, so one instance holds only the
 * most recent path. After a validation run, the getEncoded methods turn the recorded items into
 * DER: the C variants build reference lists holding a digest per item, and the X variants embed
 * the full encoded values.
 */
using BridaVia.Algorithms;
using BridaVia.Certificates;

namespace BridaVia
{
	internal class CollectReferencePolicy : CertificateValidationPolicy
	{
		/// <summary>
		/// Items at depth 12 or more still go to the wrapped policy but are not recorded; each
		/// depth keeps at most four CRLs.
		/// </summary>
		private const byte MAX_PATH_DEPTH = 12;
		private const byte MAX_CRLS = 4;

		private CertificateValidationPolicy bp;
		private CryptoAlgorithmFactory algs;

		/// <summary>
		/// Indexed by path depth; a later certificate or OCSP response at the same depth overwrites
		/// the earlier one.
		/// </summary>
		public Certificate [ ] certs = new Certificate [ MAX_PATH_DEPTH ];
		public CertRevocationList [ ] [ ] crls =
			new CertRevocationList [ MAX_PATH_DEPTH ] [];
		public OcspResponse [ ] ocsps =
			new OcspResponse [ MAX_PATH_DEPTH ];

		public CollectReferencePolicy (
		  CertificateValidationPolicy basePolicy,
		  CryptoAlgorithmFactory
		  algs)
		{
			bp = basePolicy;
			this.algs = algs;
			// Every depth gets its own fixed row of CRL slots up front, so the encoders can read
			// crls[i][0] without checking the row for null.
			for ( int i = 0; i < crls.Length; i++ ) {
				crls [ i ] = new CertRevocationList [ MAX_CRLS ];
			}
		}

		public override string getAcceptablePolicy ( )
		{
			return bp.getAcceptablePolicy ( );
		}

		public override string getSupportedExtension ( )
		{
			return bp.getSupportedExtension ( );
		}
		public override string getOcspDigsetOid (Certificate cert)
		{
			return bp.getOcspDigsetOid ( cert );
		}

		public override int getOcspTimeTolerance ( )
		{
			return bp.getOcspTimeTolerance ( );
		}

		public override int filterCert (Certificate cert, int depth)
		{
			// Depth 0 starts a new path, so entries left from a previous validation are dropped
			// before anything is recorded.
			if (depth == 0){
				reset();
			}
			if (depth < MAX_PATH_DEPTH ) {
				certs [ depth ] = cert.clone ( );
			}
			return bp.filterCert ( cert, depth ); ;
		}

		public override int filterCrl (CertRevocationList crl, int depth)
		{
			if ( depth < MAX_PATH_DEPTH ) {
				// Takes the first empty slot; a fifth CRL at the same depth is not recorded.
				for ( int i = 0; i < MAX_CRLS; i++ ) {
					if ( crls [ depth ] [ i ] == null ) {
						crls [ depth ] [ i ] = crl.clone ( );
						break;
					}
				}
			}
			return bp.filterCrl ( crl, depth ); ;
		}

		public override int filterOcsp (OcspResponse ocsp, int depth)
		{
			if ( depth < MAX_PATH_DEPTH ) {
				ocsps [ depth ] = ocsp.clone ( );
			}
			return bp.filterOcsp ( ocsp, depth ); ;
		}

		public byte [ ] getEncodedCertsC (string digestOid)
		{
			MessageDigestAlg ma = algs.getDigestAlg ( digestOid,
								null, null );
			if ( ma == null ) {
				throw new DsAlgorithmException ( );
			}
			DerEncoder dec = new DerEncoder ( );
			dec.SeqBegin ( );
			// Starts at depth 1, leaving out the depth-0 certificate, which convertToCAdEStp puts
			// back into the timestamp token itself; the first empty depth ends the list.
			for ( int i = 1; i < MAX_PATH_DEPTH; i++ ) {
				if ( certs [ i ] == null ) {
					break;
				}
				byte[] der = certs [ i ].getEncoded ( );
				dec.SeqBegin ( );
				ma.update ( der );
				encodeOtherHash ( dec, ma );
				dec.SeqEnd ( );
			}
			dec.SeqEnd ( );
			return dec.getEncoded ( );
		}

		public byte [ ] getEncodedCrlsC (string digestOid)
		{
			MessageDigestAlg ma = algs.getDigestAlg ( digestOid,
								null, null );
			if ( ma == null ) {
				throw new DsAlgorithmException ( );
			}
			DerEncoder dec = new DerEncoder ( );
			dec.SeqBegin ( );
			// Each depth gets one entry: a 160 wrapper with digests of its CRLs, a 161 wrapper
			// with the OCSP identifier and the digest of the basic response, or both. The loop
			// ends after writing the entry of the first depth that has neither, so that last entry
			// stays empty.
			for ( int i = 0; i < MAX_PATH_DEPTH; i++ ) {
				dec.SeqBegin ( );
				if ( crls [ i ] [ 0 ] != null ) {
					dec.SpecificBegin ( 160 );
					dec.SeqBegin ( );
					dec.SeqBegin ( );
					for ( int j = 0; j < MAX_CRLS; j++ ) {
						if ( crls [ i ] [ j ] == null ) {
							break;
						}
						byte[] der = crls [ i ] [ j ].getEncoded ( );
						dec.SeqBegin ( );
						ma.update ( der );
						encodeOtherHash ( dec, ma );
						dec.SeqEnd ( );
					}
					dec.SeqEnd ( );
					dec.SeqEnd ( );
					dec.SpecificEnd ( );
				}
				if ( ocsps [ i ] != null ) {
					dec.SpecificBegin ( 161 );
					dec.SeqBegin ( );
					dec.SeqBegin ( );
					dec.SeqBegin ( );
					dec.addObject ( ocsps [ i ].getOcspIdentifier ( ) );
					byte[] der =
						ocsps [ i ].getBasicOCSPResponse ( );
					ma.update ( der );
					encodeOtherHash ( dec, ma );
					dec.SeqEnd ( );
					dec.SeqEnd ( );
					dec.SeqEnd ( );
					dec.SpecificEnd ( );
				}
				dec.SeqEnd ( );
				if ( crls [ i ] [ 0 ] == null && ocsps [ i ] == null ) {
					break;
				}
			}
			dec.SeqEnd ( );
			return dec.getEncoded ( );
		}

		public byte [ ] getEncodedCertsX ( )
		{
			DerEncoder dec = new DerEncoder ( );
			dec.SeqBegin ( );
			for ( int i = 1; i < MAX_PATH_DEPTH; i++ ) {
				if ( certs [ i ] == null ) {
					break;
				}
				dec.addObject ( certs [ i ].getEncoded ( ) );
			}
			dec.SeqEnd ( );
			return dec.getEncoded ( );
		}

		public byte [ ] getEncodedCrlsX ( )
		{
			DerEncoder dec = new DerEncoder ( );
			dec.SeqBegin ( );
			bool anyCrl = false, anyOcsp = false;
			// This first pass only decides which of the two optional wrappers to emit, so an empty
			// wrapper is never written.
			for ( int i = 0; i < MAX_PATH_DEPTH; i++ ) {
				if ( crls [ i ] [ 0 ] != null ) {
					anyCrl = true;
				}
				if ( ocsps [ i ] != null ) {
					anyOcsp = true;
				}
			}
			if ( anyCrl ) {
				dec.SpecificBegin ( 160 );
				dec.SeqBegin ( );
				// CRLs of all depths are flattened into one list; unlike the C variant, an empty
				// depth does not stop the scan.
				for ( int i = 0; i < MAX_PATH_DEPTH; i++ ) {
					for ( int j = 0; j < MAX_CRLS; j++ ) {
						if ( crls [ i ] [ j ] == null ) {
							break;
						}
						dec.addObject ( crls [ i ] [ j ].getEncoded ( ) );
					}
				}
				dec.SeqEnd ( );
				dec.SpecificEnd ( );
			}
			if ( anyOcsp ) {
				dec.SpecificBegin ( 161 );
				dec.SeqBegin ( );
				for ( int i = 0; i < MAX_PATH_DEPTH; i++ ) {
					if ( ocsps [ i ] != null ) {
						dec.addObject ( ocsps [ i ]
							.getBasicOCSPResponse ( ) );
					}
				}
				dec.SeqEnd ( );
				dec.SpecificEnd ( );
			}
			dec.SeqEnd ( );
			return dec.getEncoded ( );
		}

		private void reset ()
		{
			for ( int i = 0; i < MAX_PATH_DEPTH; i++ ) {
				certs [ i ] = null;
				ocsps [ i ] = null;
				for ( int j = 0; j < MAX_CRLS; j++ ) {
					crls [ i ] [ j ] = null;
				}
			}
		}

		private void encodeOtherHash (DerEncoder e,
					MessageDigestAlg alg)
		{
			byte[] digestValue = alg.getDigest ( );
			// For SHA-1 only the bare digest octets are written; any other algorithm writes a
			// sequence of the algorithm identifier and parameters, followed by the digest.
			if ( alg.getOid ( ) == "1.3.14.3.2.26" ) {
				e.addOctets ( digestValue );
				return;
			}
			e.SeqBegin ( );
			e.SeqBegin ( );
			e.addOid ( alg.getOid ( ) );
			e.addDerParams ( alg.getParams ( ) );
			e.SeqEnd ( );
			e.addOctets ( digestValue );
			e.SeqEnd ( );
		}

	}




}
