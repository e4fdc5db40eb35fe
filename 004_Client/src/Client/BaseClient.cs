/*
 * Sends prepared RestSharp requests to one controller base address and returns the JSON reply as
 * the caller's type. Transport, status and parsing failures all surface as exceptions.
 */
using System;
using System.Net;
using Newtonsoft.Json;
using RestSharp;
using Formatting = Newtonsoft.Json.Formatting;

namespace CAWebApi.Client
{
    public abstract class BaseClient
    {
        protected readonly Uri ControllerUrl;

        public IWebProxy Proxy { get; set; }

        protected BaseClient(Uri serverUrl, string controllerUrl)
        {
            if (serverUrl == null) throw new ArgumentNullException("serverUrl");

            ControllerUrl = new Uri(serverUrl, controllerUrl);
        }

        protected T Execute<T>(IRestRequest request)
        {
            // A fresh RestClient is built per call, so a change to Proxy applies from the next
            // request on.
            var client = new RestClient { BaseUrl = ControllerUrl };
            if (Proxy != null) client.Proxy = Proxy;
            var twoResponse = client.Execute(request);
            if (twoResponse == null) throw new Exception("Error during execution REST call, response is null");
            if (twoResponse.ErrorException != null) throw twoResponse.ErrorException;

            // Only 200 passes; 201, 204 or any other code throws, even when the body is usable.
            if (twoResponse.StatusCode != HttpStatusCode.OK)
                throw new Exception(string.Format("Response status is {0}, expected status is OK", twoResponse.StatusCode));
            try
            {
                return JsonConvert.DeserializeObject<T>(twoResponse.Content);
            }
            catch (Exception e)
            {
                throw new Exception("Error while deserializing response", e);
            }
        }
    }
}
