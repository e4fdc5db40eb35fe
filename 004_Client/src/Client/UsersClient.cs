/*
 * Queries and authenticates users on the users controller. Searches and counts share
 * AddParameters, which turns a filled-in UserModel into query-string filters. The same filter
 * object can therefore fetch a list from the controller root and its size from totalnumber. The
 * other reads address one user by id in the path, and authentication posts a login model; all go
 * through the shared Execute, which throws on any failure.
 */
using System;
using System.Collections.Generic;
using CAWebApi.Model;
using RestSharp;
using Method = RestSharp.Method;

namespace CAWebApi.Client
{
    public class UsersClient : BaseClient
    {
        private const string UsersControllerUri = "api/users";
        private const string GetUserByIdUri = "{userId}";
        private const string GetUserCertificatesUri = "{userId}/certificates";
        private const string GetUserOrdersUri = "{userId}/orders";
        /// <summary>
        /// With filters the count URL takes the form ".../api/users/totalnumber?country=UA".
        /// </summary>
        private const string GetUsersTotalNumberUri = "totalnumber";
        private const string AuthenticateUserUrl = "authenticate";

        public UsersClient(Uri serverUrl) : base(serverUrl, UsersControllerUri)
        {
        }

        public List<UserModel> GetUsers(UserModel userModel)
        {
            // No resource path, so this GET targets the controller base address itself, e.g.
            // ".../api/users?surname=X".
            var request = new RestRequest(Method.GET);
            request.RequestFormat = DataFormat.Json;

            // userModel must not be null, since AddParameters reads its properties without a
            // check.
            AddParameters(request, userModel);

            return Execute<List<UserModel>>(request);
        }

        public UserModel GetUserById(int userId)
        {
            var request = new RestRequest(GetUserByIdUri, Method.GET);
            request.RequestFormat = DataFormat.Json;

            // The {userId} placeholder is replaced by the id's decimal text, e.g. 42 gives
            // ".../api/users/42".
            request.AddParameter("userId", userId, ParameterType.UrlSegment);

            return Execute<UserModel>(request);
        }

        /// <summary>
        /// Posts the login model as JSON and reads the reply as a UserModel; any non-200 status
        /// throws.
        /// </summary>
        public UserModel AuthenticateUser(UserLoginModel loginModel)
        {
            var request = new RestRequest(AuthenticateUserUrl, Method.POST);
            request.RequestFormat = DataFormat.Json;
            request.AddBody(loginModel);

            return Execute<UserModel>(request);
        }

        public List<CertificateModel> GetUserCertificates(int userId)
        {
            // An empty JSON array yields an empty list, while a JSON null body yields null.
            var request = new RestRequest(GetUserCertificatesUri, Method.GET);
            request.RequestFormat = DataFormat.Json;

            request.AddParameter("userId", userId, ParameterType.UrlSegment);

            return Execute<List<CertificateModel>>(request);
        }

        public List<OrderModel> GetUserOrders(int userId)
        {
            var request = new RestRequest(GetUserOrdersUri, Method.GET);
            request.RequestFormat = DataFormat.Json;

            request.AddParameter("userId", userId, ParameterType.UrlSegment);

            return Execute<List<OrderModel>>(request);
        }

        /// <summary>
        /// Sends the same filters as GetUsers from the same UserModel, but to totalnumber, and
        /// reads the reply as an int.
        /// </summary>
        public int GetUserTotalNumber(UserModel userModel)
        {
            var request = new RestRequest(GetUsersTotalNumberUri, Method.GET);
            request.RequestFormat = DataFormat.Json;

            AddParameters(request, userModel);

            return Execute<int>(request);
        }

        /// <summary>
        /// Adds one lowercase query-string parameter per set field and skips the rest, so an empty
        /// model leaves the request with no filters. Each string counts as set when it is neither
        /// null nor empty, so whitespace-only values are still sent.
        /// </summary>
        private void AddParameters(RestRequest request, UserModel userModel)
        {
            // UserId counts as set only above zero. For example, UserId 0, Surname "X" and Email
            // null give just "surname=X".
            if (userModel.UserId > 0)
                request.AddParameter("userid", userModel.UserId, ParameterType.QueryString);
            if (!string.IsNullOrEmpty(userModel.CommonName))
                request.AddParameter("commonname", userModel.CommonName, ParameterType.QueryString);
            if (!string.IsNullOrEmpty(userModel.Surname))
                request.AddParameter("surname", userModel.Surname, ParameterType.QueryString);
            if (!string.IsNullOrEmpty(userModel.SerialNumber))
                request.AddParameter("serialnumber", userModel.SerialNumber, ParameterType.QueryString);
            if (!string.IsNullOrEmpty(userModel.Country))
                request.AddParameter("country", userModel.Country, ParameterType.QueryString);
            if (!string.IsNullOrEmpty(userModel.Locality))
                request.AddParameter("locality", userModel.Locality, ParameterType.QueryString);
            if (!string.IsNullOrEmpty(userModel.State))
                request.AddParameter("state", userModel.State, ParameterType.QueryString);
            if (!string.IsNullOrEmpty(userModel.Organization))
                request.AddParameter("organization", userModel.Organization, ParameterType.QueryString);
            if (!string.IsNullOrEmpty(userModel.OrganizationUnit))
                request.AddParameter("organizationunit", userModel.OrganizationUnit, ParameterType.QueryString);
            if (!string.IsNullOrEmpty(userModel.Title))
                request.AddParameter("title", userModel.Title, ParameterType.QueryString);
            if (!string.IsNullOrEmpty(userModel.Description))
                request.AddParameter("description", userModel.Description, ParameterType.QueryString);
            if (!string.IsNullOrEmpty(userModel.GivenName))
                request.AddParameter("givenname", userModel.GivenName, ParameterType.QueryString);
            if (!string.IsNullOrEmpty(userModel.Initials))
                request.AddParameter("initials", userModel.Initials, ParameterType.QueryString);
            if (!string.IsNullOrEmpty(userModel.Email))
                request.AddParameter("email", userModel.Email, ParameterType.QueryString);
            if (!string.IsNullOrEmpty(userModel.UID))
                request.AddParameter("uid", userModel.UID, ParameterType.QueryString);
            if (!string.IsNullOrEmpty(userModel.DnQualifier))
                request.AddParameter("dnqualifier", userModel.DnQualifier, ParameterType.QueryString);
            if (!string.IsNullOrEmpty(userModel.Edrpou))
                request.AddParameter("edrpou", userModel.Edrpou, ParameterType.QueryString);
            if (!string.IsNullOrEmpty(userModel.Drfo))
                request.AddParameter("drfo", userModel.Drfo, ParameterType.QueryString);
        }
    }
}
