/*
 * Carries an encoded request as raw bytes together with its template name.
 */
using CAWebApi.Model.Enum;

namespace CAWebApi.Model
{
    public class RequestModel
    {
        public byte[] EncodedRequest { get; set; }
        public string TemplateName { get; set; }
    }
}
