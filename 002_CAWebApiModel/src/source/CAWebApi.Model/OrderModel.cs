/*
 * Data class for one order: its template's name, display name, web visibility, algorithm and key
 * length, and flags showing whether a request and a certificate already exist.
 */
using CAWebApi.Model.Enum;

namespace CAWebApi.Model
{
    public class OrderModel
    {
        public int OrderId { get; set; }
        public string TemplateName { get; set; }
        public string TemplateVisibleName { get; set; }
        public AlgorithmType Algorithm { get; set; }
        public int KeyLength { get; set; }
        public bool TemplateVisibleForWeb { get; set; }
        public bool RequestExists { get; set; }
        public bool CertificateExists { get; set; }
    }
}
