/*
 * Describes one certificate template; Algorithm is free text here, unlike the AlgorithmType enum
 * that OrderModel uses.
 */
using System.Collections.Generic;

namespace CAWebApi.Model
{
    public class CertificateTemplateModel
    {
        public string Name { get; set; }
        public string VisibleName { get; set; }
        public string Algorithm { get; set; }
        public int KeyLength { get; set; }
        public bool VisibleForWeb { get; set; }
        /// <summary>
        /// Not initialized, so it stays null until assigned.
        /// </summary>
        public List<string> MandatoryFields { get; set; }
    }
}
