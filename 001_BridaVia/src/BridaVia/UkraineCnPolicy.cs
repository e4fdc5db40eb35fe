/*
 * Defines two validation policies. The standard one accepts a comma-separated list of policy OIDs
 * and chooses the OCSP digest from the certificate's signature algorithm. The qualified one also
 * requires one policy and never allows bypassing the CRL check.
 */
using System;
using BridaVia.Certificates;

namespace BridaVia {
	// policies place here, cause they use platform specific algorithms
	public class UkraineStdPolicy : CertificateValidationPolicy {

		public override string getAcceptablePolicy() {
			return "1.2.804.2.1.1.1.2.1, 1.2.804.2.1.1.1.2.2, "
				+"0.4.0.1862.1.1, 0.4.0.1862.1.2, "
				+"0.4.0.1862.1.4, 0.4.0.1862.1.6, "
				+"0.4.0.2";
		}

		public override string getOcspDigsetOid(Certificate cert) {
			string algOid = cert.getSignatureAlgOid();
			// Prefix matching also covers longer OIDs under these arcs; any other algorithm uses
			// the base choice.
			if (algOid.StartsWith("1.2.804.2.1.1.1.1.3.1")) {
				return "1.2.804.2.1.1.1.1.2.1";
			} else if (algOid.StartsWith("1.2.804.2.1.1.1.1.3.6")) {
				return "1.2.804.2.1.1.1.1.2.2.1";
			} else {
				return base.getOcspDigsetOid(cert);
			}
		}
	}
	public class UkraineQcPolicy : UkraineStdPolicy {

		public override string getObligePolicy() {
			return "1.2.804.2.1.1.1.2.2";
		}

		public override bool allowBypassCrl(Certificate cert, int depth) {
			return false;
		}
	}
}
