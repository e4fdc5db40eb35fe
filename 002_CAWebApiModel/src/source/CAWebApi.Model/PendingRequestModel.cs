/*
 * Adds a flag to RequestModel marking whether the request is registered.
 */
using CAWebApi.Model.Enum;

namespace CAWebApi.Model
{
    public class PendingRequestModel : RequestModel
    {
        public bool IsRegisteredRequest { get; set; }
    }
}
