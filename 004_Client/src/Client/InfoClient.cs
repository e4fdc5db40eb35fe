/*
 * Reads server-wide data from the info controller: the server time, the CRL, CA certificates and
 * the template list. Each is fetched with one GET that is passed to the shared Execute.
 */
using System;
using System.Collections.Generic;
using CAWebApi.Model;
using CAWebApi.Model.Enum;
using RestSharp;
using Method = RestSharp.Method;

namespace CAWebApi.Client
{
    public class InfoClient : BaseClient
    {
        private const string InfoControllerUri = "/api/info";
        private const string ServerTimeUri = "servertime";
        private const string CrlUri = "crl/{algorithm}";
        private const string TemplatesUri = "templates";
        private const string CaCertificateUri = "cert/{certificateType}/{algorithm}";

        public InfoClient(Uri serverUrl) : base(serverUrl, InfoControllerUri)
        {
        }

        public DateTime GetServerTime()
        {
            var request = new RestRequest(ServerTimeUri, Method.GET);
            request.RequestFormat = DataFormat.Json;

            return Execute<DateTime>(request);
        }

        public byte[] GetCrl(AlgorithmType algorithm)
        {
            var request = new RestRequest(CrlUri, Method.GET);
            request.RequestFormat = DataFormat.Json;
            // Enum ToString gives the member name, so the path carries the name rather than its
            // number.
            request.AddParameter("algorithm", algorithm.ToString(), ParameterType.UrlSegment);

            // Newtonsoft reads a byte array from a base64 JSON string, so the reply body must be
            // one.
            return Execute<byte[]>(request);
        }

        public byte[] GetCaCertificate(CaCertificateType certificateType, AlgorithmType algorithm)
        {
            var request = new RestRequest(CaCertificateUri, Method.GET);
            request.RequestFormat = DataFormat.Json;
            request.AddParameter("certificateType", certificateType.ToString(), ParameterType.UrlSegment);
            request.AddParameter("algorithm", algorithm.ToString(), ParameterType.UrlSegment);

            return Execute<byte[]>(request);
        }

        public List<CertificateTemplateModel> GetTemplates()
        {
            var request = new RestRequest(TemplatesUri, Method.GET);
            request.RequestFormat = DataFormat.Json;

            return Execute<List<CertificateTemplateModel>>(request);
        }
    }
}
