/*
 * Wraps the certificates controller. Each method builds one JSON request under api/certificates,
 * fills its path placeholder or body, and hands it to the shared Execute, which returns the
 * deserialized result or throws.
 */
using System;
using System.Collections.Generic;
using CAWebApi.Model;
using RestSharp;
using Method = RestSharp.Method;

namespace CAWebApi.Client
{
    public class CertificatesClient : BaseClient
    {
        private const string CertificatesControllerUri = "api/certificates";
        /// <summary>
        /// The {publickeyid} and {serialnumber} placeholders are filled from the UrlSegment
        /// parameters whose names match them exactly.
        /// </summary>
        private const string GetCertificatesByPublicKeyIdUri = "publickeyid/{publickeyid}";
        private const string GetCertificatesBySerialNumberUri = "serialnumber/{serialnumber}";
        private const string ChangeCertificateStatusUri = "ChangeStatus";

        public CertificatesClient(Uri serverUri) : base(serverUri, CertificatesControllerUri)
        {
        }

        public List<CertificateModel> GetCertificatesByPublicKeyId(string publicKeyId)
        {
            var request = new RestRequest(GetCertificatesByPublicKeyIdUri, Method.GET)
            {
                RequestFormat = DataFormat.Json
            };

            request.AddParameter("publickeyid", publicKeyId, ParameterType.UrlSegment);
            return Execute<List<CertificateModel>>(request);
        }

        public List<CertificateModel> GetCertificatesBySerialNumber(string serialNumber)
        {
            var request = new RestRequest(GetCertificatesBySerialNumberUri, Method.GET)
            {
                RequestFormat = DataFormat.Json
            };

            request.AddParameter("serialnumber", serialNumber, ParameterType.UrlSegment);
            return Execute<List<CertificateModel>>(request);
        }

        /// <summary>
        /// Returns the int the server sends back as the JSON body; a non-200 reply throws instead.
        /// </summary>
        public int ChangeCertificateStatus(ChangeCertificateStatusModel changeStatusModel)
        {
            var request = new RestRequest(ChangeCertificateStatusUri, Method.POST)
            {
                RequestFormat = DataFormat.Json
            };

            // RequestFormat is set in the initializer first because AddBody serializes the model
            // in the format in force when it is called, here JSON.
            request.AddBody(changeStatusModel);
            return Execute<int>(request);
        }
    }
}
