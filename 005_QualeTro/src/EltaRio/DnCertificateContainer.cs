/*
 * Holds one certificate together with its distinguished name, its key container name and whether
 * it sits on a token. Values are set once in the constructor, and CompDN compares two of these
 * records.
 */
using BridaVia;

namespace EltaRio
{
    public class DnCertificateContainer
    {
        public string Dn { get; private set; }
        public Certificate Cer { get; private set; }
        public string Container { get; private set; }
        public bool IsOnToken { get; private set; }

        public DnCertificateContainer(string dn, Certificate cer, string container, bool isOnToken)
        {
            this.Dn = dn;
            this.Cer = cer;
            this.Container = container;
            this.IsOnToken = isOnToken;
        }

        /// <summary>
        /// Two records match only if the name, the token flag, the container and the certificate
        /// all match. A difference in any one of them returns false.
        /// </summary>
        public bool CompDN(DnCertificateContainer cer2)
        {
            if (this.Dn != cer2.Dn) return false;
            if (this.IsOnToken != cer2.IsOnToken) return false;
            if (this.Container != cer2.Container) return false;
            if (!this.Cer.isEqualTo(cer2.Cer)) return false;
            return true;
        }
    }
}
