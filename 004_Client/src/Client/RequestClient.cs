/*
 * Drives certificate requests on the request controller. The three Create methods post a model and
 * return the int in the reply. The Get methods take a requestWebId and read its status, issued
 * certificate or pending template name. Each builds one JSON request and relies on the shared
 * Execute for the call, the status check and deserialization.
 */
using System;
using CAWebApi.Model;
using CAWebApi.Model.Enum;
using RestSharp;
using Method = RestSharp.Method;

namespace CAWebApi.Client
{
    public class RequestClient : BaseClient
    {
        private const string RequestControllerUri = "api/request";
        /// <summary>
        /// Each {requestWebId} placeholder is filled from the UrlSegment parameter of the same
        /// name, with the int sent as its decimal text.
        /// </summary>
        private const string GetRequestStatusUri = "{requestWebId}/RequestStatus";
        private const string GetCertificateForRequestUri = "{requestWebId}/certificate";
        private const string GetPendingRequestTemplateNameRequestUri = "pending/{requestWebId}/template";
        private const string CreatePendingRequestUri = "CreatePendingRequest";
        private const string CreateRegisteredRequestUri = "CreateRegisteredRequest";
        private const string CreateRevocationRequestUri = "CreateRevocationRequest";

        public RequestClient(Uri serverUrl) : base(serverUrl, RequestControllerUri)
        {
        }

        public RequestStatus GetRequestStatus(int requestWebId)
        {
            var request = new RestRequest(GetRequestStatusUri, Method.GET);
            request.RequestFormat = DataFormat.Json;

            request.AddParameter("requestWebId", requestWebId, ParameterType.UrlSegment);

            // Newtonsoft maps the reply to the enum from either its number or its member name.
            return Execute<RequestStatus>(request);
        }

        public CertificateModel GetCertificateForRequest(int requestWebId)
        {
            var request = new RestRequest(GetCertificateForRequestUri, Method.GET);
            request.RequestFormat = DataFormat.Json;

            request.AddParameter("requestWebId", requestWebId, ParameterType.UrlSegment);

            return Execute<CertificateModel>(request);
        }

        public string GetPendingRequestTemplateName(int requestWebId)
        {
            var request = new RestRequest(GetPendingRequestTemplateNameRequestUri, Method.GET);
            request.RequestFormat = DataFormat.Json;

            request.AddParameter("requestWebId", requestWebId, ParameterType.UrlSegment);

            // The body must be a quoted JSON string literal; bare unquoted text fails to
            // deserialize and throws.
            return Execute<string>(request);
        }

        public int CreatePendingRequest(PendingRequestModel pendingRequestModel)
        {
            var request = new RestRequest(CreatePendingRequestUri, Method.POST);
            // Set before AddBody, which serializes the model using the format in force at that
            // moment.
            request.RequestFormat = DataFormat.Json;
            request.AddBody(pendingRequestModel);

            return Execute<int>(request);
        }

        public int CreateRegisteredRequest(RequestModel requestModel)
        {
            var request = new RestRequest(CreateRegisteredRequestUri, Method.POST);
            request.RequestFormat = DataFormat.Json;
            request.AddBody(requestModel);

            return Execute<int>(request);
        }

        /// <summary>
        /// Posts the same model type as CreateRegisteredRequest; only the resource path differs.
        /// </summary>
        public int CreateRevocationRequest(RequestModel requestModel)
        {
            var request = new RestRequest(CreateRevocationRequestUri, Method.POST);
            request.RequestFormat = DataFormat.Json;
            request.AddBody(requestModel);

            return Execute<int>(request);
        }
    }
}
