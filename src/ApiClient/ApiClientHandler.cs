/*
 * Wraps a REST management API behind one method per endpoint, all sharing one RestClient bound to
 * the base URL given at construction. Each call builds a RestRequest for a fixed resource path. It
 * usually puts the server id in a serverId header and the input, serialized with Json.NET, in the
 * body, then executes it synchronously. A 200 response is read through the DefaultResponse
 * envelope, returning either its Success flag or the first element of its Data array. Most other
 * statuses go to ProcessarErroApiResponse, which always throws, and a few lookups turn 404 into
 * null or an empty string.
 */
using PelsaRel.ApiClient.Commands;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Net;

namespace PelsaRel.ApiClient
{
    /// <summary>
    /// Holds no per-call state besides the shared client, so each method builds and discards its
    /// own request.
    /// </summary>
    public class ApiClientHandler
    {
        /// <summary>
        /// Resource paths are relative to the base URL passed to the constructor; RestSharp joins
        /// them to it on each request.
        /// </summary>
        private const string ProjectListResource = "/api/v1/projects/projectlist";
        private const string RecoverServerIdResource = "/api/v1/servers/recoverserverid";
        private const string GetCurrentServerResource = "/api/v1/servers/getcurrentserver";
        private const string NewServerResource = "/api/v1/servers/newserver";
        private const string RemoveDatabaseResource = "/api/v1/servers/removedatabase";
        private const string UpdateLastCheckResource = "/api/v1/servers/updateLastCheck";
        private const string UpdateServicesStatusResource = "/api/v1/servers/updateservicesstatus";
        private const string UpdateServerNickName = "api/v1/servers/updateservernickname";
        private const string AddDataBaseResource = "/api/v1/servers/adddatabase";
        private const string AddProjectResource = "/api/v1/servers/addproject";
        /// <summary>
        /// Filled with string.Format in UpdateProject: {0} takes the server id and {1} the client
        /// project id.
        /// </summary>
        private const string UpdateProjectResource = "api/v1/servers/{0}/updateproject/{1}";
        private const string RemoveProjectResource = "/api/v1/servers/removeproject";
        private const string UpdateVersionProjectResource = "/api/v1/servers/updateversionproject";
        private const string UpdateDatabaseProjectResource = "/api/v1/servers/updatedatabaseproject";
        private const string UpdateDllVersionResource = "/api/v1/servers/updatedllversion";
        private const string UpdateFormVersionResource = "/api/v1/servers/updateformversion";

        private const string HealthCheckResource = "/api/v1/healthcheck/checkhealth";

        private const string AddBackupConfigResource = "/api/v1/servers/savebackupconfig";
        private const string NewBackupResource = "/api/v1/backup/newbackup";
        /// <summary>
        /// Its {0} and {1} are not passed to string.Format; UpdateDatabase fills them as RestSharp
        /// URL segments named "0" and "1".
        /// </summary>
        private const string UpdateDatabaseResource = "/api/v1/servers/{0}/updatedatabase/{1}";
        /// <summary>
        /// Filled the same way, by a URL segment named "0" in UpdateServerIp.
        /// </summary>
        private const string UpdateServerIpResource = "/api/v1/servers/{0}/update-ip";

        /// <summary>
        /// Single client shared by every request method; it is created only by the public
        /// constructor.
        /// </summary>
        private readonly RestClient restClient;

        /// <summary>
        /// Parameterless and protected, so only derived types can use it, and it leaves restClient
        /// unset.
        /// </summary>
        protected ApiClientHandler() { }
        public ApiClientHandler(string urlApi)
        {
            this.restClient = new RestClient(urlApi);
        }

        /// <summary>
        /// Probes the health-check endpoint and reports true only for HTTP 200. Any other status,
        /// including the 0 RestSharp reports when no response arrives, yields false rather than an
        /// exception.
        /// </summary>
        public bool ApiEstaOnline()
        {
            var request = new RestRequest(HealthCheckResource, Method.GET);

            var response = restClient.Execute(request);

            return response.StatusCode == HttpStatusCode.OK;
        }

        /// <summary>
        /// Turns a failed response into an exception and never returns normally: every branch
        /// inside the try throws. The outer catch rethrows a new Exception carrying only the
        /// message, so callers see a plain Exception without the original type or inner exception.
        /// Callers can therefore treat the call as the end of the method on a non-200 status.
        /// </summary>
        private void ProcessarErroApiResponse(IRestResponse response)
        {
            try {
                // StatusCode 0 means no HTTP response was received, so the message comes from the
                // transport exception and its inner exception, joined by a newline.
                if(response.StatusCode == 0)
                {
                    throw new Exception(response.ErrorException.Message + "\n" + response.ErrorException?.InnerException?.Message);
                }

                DefaultResponse defaultResponse;

                // A body that Json.NET cannot read as the envelope makes deserialization throw,
                // and the raw body text, or an empty string, becomes the message.
                try
                {
                    defaultResponse = JsonConvert.DeserializeObject<DefaultResponse>(response.Content);
                }
                catch(Exception)
                {
                    throw new Exception(response.Content ?? "");
                }

                string errorMessage;
                // Json.NET returns null for an empty body, so the HTTP status description is used
                // then. Otherwise the envelope's errors are joined one per line, so errors "a" and
                // "b" become "a", a newline, then "b".
                if (defaultResponse != null)
                    errorMessage = string.Join("\n", defaultResponse.Errors) ?? "";
                else
                    errorMessage = response.StatusDescription;

                throw new Exception(errorMessage);
            }
            catch(Exception error)
            {
                throw new Exception(error.Message);
            }
        }

        /// <summary>
        /// Each id becomes a repeated projectIds query parameter, so {"1","2"} gives
        /// ?projectIds=1&amp;projectIds=2, and an empty array sends none. Data is an array of
        /// collections, and only its first element is returned.
        /// </summary>
        public IEnumerable<ProjectOutput> Projects(string[] projects)
        {
            var request = new RestRequest(ProjectListResource, Method.GET);
            foreach (var p in projects)
                request.AddQueryParameter("projectIds", p);
            var response = restClient.Execute(request);

            if (response.StatusCode != HttpStatusCode.OK)
                ProcessarErroApiResponse(response);

            var jsonResponse = response.Content;
            var project = JsonConvert.DeserializeObject<DefaultResponse<IEnumerable<ProjectOutput>>>(jsonResponse);
            return project.Data[0];
        }

        /// <summary>
        /// Sends the id in a serverId header rather than the query. A 404 means the server is
        /// unknown and returns null; any other non-200 throws.
        /// </summary>
        public ServerOutput GetCurrentServer(string serverId)
        {
            var request = new RestRequest(GetCurrentServerResource, Method.GET);
            request.AddHeader("serverId", serverId);
            var response = restClient.Execute(request);

            if (response.StatusCode == HttpStatusCode.NotFound)
                return null;

            if (response.StatusCode != HttpStatusCode.OK)
                ProcessarErroApiResponse(response);

            var jsonResponse = response.Content;
            var serverResponse = JsonConvert.DeserializeObject<DefaultResponse<ServerOutput>>(jsonResponse);
            return serverResponse.Data[0];
        }

        /// <summary>
        /// Looks the server id up from unit numbers, each sent as a repeated Units query parameter.
        /// A 404 returns string.Empty, keeping "not found" apart from a failure, which throws.
        /// </summary>
        public string RecoverServerId(IEnumerable<int> unidades)
        {
            var request = new RestRequest(RecoverServerIdResource, Method.GET);
            foreach (var unidade in unidades)
                request.AddQueryParameter("Units", unidade.ToString());

            var response = restClient.Execute(request);
            if (response.StatusCode == HttpStatusCode.NotFound)
                return string.Empty;

            if (response.StatusCode != HttpStatusCode.OK)
                ProcessarErroApiResponse(response);

            var serverResponse = JsonConvert.DeserializeObject<DefaultResponse<ServerIdOutput>>(response.Content);

            return serverResponse.Data[0].Id;
        }

        /// <summary>
        /// Same endpoint as the unit-based overload but keyed by a single User query parameter,
        /// with the same 404 and error handling.
        /// </summary>
        public string RecoverServerId(string userName)
        {
            var request = new RestRequest(RecoverServerIdResource, Method.GET);

            request.AddQueryParameter("User", userName);

            var response = restClient.Execute(request);

            if (response.StatusCode == HttpStatusCode.NotFound)
                return string.Empty;

            if (response.StatusCode != HttpStatusCode.OK)
                ProcessarErroApiResponse(response);

            var serverResponse = JsonConvert.DeserializeObject<DefaultResponse<ServerIdOutput>>(response.Content);

            return serverResponse.Data[0].Id;
        }

        /// <summary>
        /// Registers a server with a POST and returns the id taken from the first Data item of the
        /// response envelope.
        /// </summary>
        public string NewServer(NewServerInput server)
        {
            var request = new RestRequest(NewServerResource, Method.POST);
            request.AddJsonBody(JsonConvert.SerializeObject(server));

            var response = restClient.Execute(request);

            if (response.StatusCode != HttpStatusCode.OK)
                ProcessarErroApiResponse(response);

            var serverResponse = JsonConvert.DeserializeObject<DefaultResponse<ServerIdOutput>>(response.Content);
            return serverResponse.Data[0].Id;
        }

        /// <summary>
        /// This is the pattern the PUT and DELETE methods below share. The server id goes in the
        /// serverId header and the whole input in the JSON body; ServerInput marks ServerId
        /// JsonIgnore, so it travels only in the header. A non-200 status throws, and the result is
        /// the envelope's Success flag, which can be false even on a 200.
        /// </summary>
        public bool UpdateLastCheck(UpdateLastCheckInput input)
        {
            var request = new RestRequest(UpdateLastCheckResource, Method.PUT);
            request.AddHeader("serverId", input.ServerId);
            request.AddJsonBody(JsonConvert.SerializeObject(input));

            var response = restClient.Execute(request);

            if (response.StatusCode != HttpStatusCode.OK)
                ProcessarErroApiResponse(response);

            return JsonConvert.DeserializeObject<DefaultResponse>(response.Content).Success;
        }

        public bool UpdateServerNick(ServerNicknameInput input)
        {
            var request = new RestRequest(UpdateServerNickName, Method.PUT);
            request.AddHeader("serverId", input.ServerId);
            request.AddJsonBody(JsonConvert.SerializeObject(input));

            var response = restClient.Execute(request);

            if (response.StatusCode != HttpStatusCode.OK)
                ProcessarErroApiResponse(response);

            return JsonConvert.DeserializeObject<DefaultResponse>(response.Content).Success;
        }

        public bool UpdateServicesStatus(UpdateServicesStatusInput input)
        {
            var request = new RestRequest(UpdateServicesStatusResource, Method.PUT);
            request.AddHeader("serverId", input.ServerId);
            request.AddJsonBody(JsonConvert.SerializeObject(input));

            var response = restClient.Execute(request);

            if (response.StatusCode != HttpStatusCode.OK)
                ProcessarErroApiResponse(response);

            return JsonConvert.DeserializeObject<DefaultResponse>(response.Content).Success;
        }

        public bool AddDataBase(AddDatabaseInput input)
        {
            var request = new RestRequest(AddDataBaseResource, Method.PUT);
            request.AddHeader("serverId", input.ServerId);
            request.AddJsonBody(JsonConvert.SerializeObject(input));

            var response = restClient.Execute(request);

            if (response.StatusCode != HttpStatusCode.OK)
                ProcessarErroApiResponse(response);

            return JsonConvert.DeserializeObject<DefaultResponse>(response.Content).Success;
        }

        /// <summary>
        /// Uses DELETE but still carries a JSON body, as RemoveProject does.
        /// </summary>
        public bool RemoveDatabase(InputDeleteDatabase input)
        {
            var request = new RestRequest(RemoveDatabaseResource, Method.DELETE);
            request.AddHeader("serverId", input.ServerId);
            request.AddJsonBody(JsonConvert.SerializeObject(input));

            var response = restClient.Execute(request);

            if (response.StatusCode != HttpStatusCode.OK)
                ProcessarErroApiResponse(response);

            return JsonConvert.DeserializeObject<DefaultResponse>(response.Content).Success;
        }

        public bool AddProject(AddProjectInput input)
        {
            var request = new RestRequest(AddProjectResource, Method.PUT);
            request.AddHeader("serverId", input.ServerId);
            request.AddJsonBody(JsonConvert.SerializeObject(input));

            var response = restClient.Execute(request);

            if (response.StatusCode != HttpStatusCode.OK)
                ProcessarErroApiResponse(response);

            return JsonConvert.DeserializeObject<DefaultResponse>(response.Content).Success;
        }

        /// <summary>
        /// Puts both ids in the path instead of a header, so ServerId "s1" and ClientProjectId "p9"
        /// give api/v1/servers/s1/updateproject/p9. No serverId header is sent.
        /// </summary>
        public bool UpdateProject(UpdateProjectInput input)
        {
            var resource = string.Format(UpdateProjectResource, input.ServerId, input.ClientProjectId);
            var request = new RestRequest(resource, Method.PUT);
            request.AddJsonBody(JsonConvert.SerializeObject(input));

            var response = restClient.Execute(request);

            if (response.StatusCode != HttpStatusCode.OK)
                ProcessarErroApiResponse(response);

            return JsonConvert.DeserializeObject<DefaultResponse>(response.Content).Success;
        }

        public bool RemoveProject(RemoveProjectInput input)
        {
            var request = new RestRequest(RemoveProjectResource, Method.DELETE);
            request.AddHeader("serverId", input.ServerId);
            request.AddJsonBody(JsonConvert.SerializeObject(input));

            var response = restClient.Execute(request);

            if (response.StatusCode != HttpStatusCode.OK)
                ProcessarErroApiResponse(response);

            return JsonConvert.DeserializeObject<DefaultResponse>(response.Content).Success;
        }

        public bool UpdateVersionProject(UpdateVersionProjectInput input)
        {
            var request = new RestRequest(UpdateVersionProjectResource, Method.PUT);
            request.AddHeader("serverId", input.ServerId);
            request.AddJsonBody(JsonConvert.SerializeObject(input));

            var response = restClient.Execute(request);

            if (response.StatusCode != HttpStatusCode.OK)
                ProcessarErroApiResponse(response);

            return JsonConvert.DeserializeObject<DefaultResponse>(response.Content).Success;
        }

        /// <summary>
        /// Built from MontarRequisicao and ExecutarRequisicao, which split out the header, body,
        /// error and Success steps the hand-written methods repeat.
        /// </summary>
        public bool UpdateDllVersion(UpdateDllVersionInput input)
        {
            return ExecutarRequisicao(MontarRequisicao(UpdateDllVersionResource, "serverId", input)).Success;
        }

        public bool UpdateFormVersion(UpdateFormVersionInput input)
        {
            return ExecutarRequisicao(MontarRequisicao(UpdateFormVersionResource, "serverId", input)).Success;
        }

        /// <summary>
        /// Always builds a PUT; the caller chooses the header name, but its value is always the
        /// input's ServerId.
        /// </summary>
        public RestRequest MontarRequisicao(string resource, string headerName, ServerInput input)
        {
            var request = new RestRequest(resource, Method.PUT);
            request.AddHeader(headerName, input.ServerId);
            request.AddJsonBody(JsonConvert.SerializeObject(input));
            return request;
        }

        /// <summary>
        /// Returns the whole envelope rather than just Success, so callers can read Message or
        /// Data. A non-200 status throws before deserialization.
        /// </summary>
        public DefaultResponse ExecutarRequisicao(RestRequest request)
        {
            var response = restClient.Execute(request);

            if (response.StatusCode != HttpStatusCode.OK)
                ProcessarErroApiResponse(response);

            return JsonConvert.DeserializeObject<DefaultResponse>(response.Content);
        }

        public bool UpdateDatabaseProject(UpdateDatabaseProjectInput input)
        {
            var request = new RestRequest(UpdateDatabaseProjectResource, Method.PUT);
            request.AddHeader("serverId", input.ServerId);
            request.AddJsonBody(JsonConvert.SerializeObject(input));

            var response = restClient.Execute(request);

            if (response.StatusCode != HttpStatusCode.OK)
                ProcessarErroApiResponse(response);

            return JsonConvert.DeserializeObject<DefaultResponse>(response.Content).Success;
        }

        /// <summary>
        /// Sends two headers, serverId and databaseId. The input's DataBaseId has no JsonIgnore, so
        /// it is also written into the body.
        /// </summary>
        public bool AddBackupConfig(AddBackupConfigInput input)
        {
            var request = new RestRequest(AddBackupConfigResource, Method.PUT)
                .AddHeader("serverId", input.ServerId)
                .AddHeader("databaseId", input.DataBaseId)
                .AddJsonBody(JsonConvert.SerializeObject(input));

            var response = restClient.Execute(request);

            if (response.StatusCode != HttpStatusCode.OK)
                ProcessarErroApiResponse(response);

            return JsonConvert.DeserializeObject<DefaultResponse>(response.Content).Success;
        }

        /// <summary>
        /// Posts the backup record without reading the response body. Since a non-200 status
        /// throws, the method returns true whenever it returns at all.
        /// </summary>
        public bool NewBackup(NewBackupInput input)
        {
            var request = new RestRequest(NewBackupResource, Method.POST)
                .AddHeader("serverId", input.ServerId)
                .AddJsonBody(JsonConvert.SerializeObject(input));

            var response = restClient.Execute(request);

            if (response.StatusCode != HttpStatusCode.OK)
                ProcessarErroApiResponse(response);

            return response.StatusCode == HttpStatusCode.OK;
        }

        /// <summary>
        /// The server id goes in the header and in URL segment 0, and the database id in segment 1,
        /// replacing {0} and {1} in the resource path.
        /// </summary>
        public bool UpdateDatabase(UpdateDatabaseInput input)
        {
            var request = new RestRequest(UpdateDatabaseResource, Method.PUT)
                .AddHeader("serverId", input.ServerId)
                .AddJsonBody(JsonConvert.SerializeObject(input))
                .AddUrlSegment("0", input.ServerId)
                .AddUrlSegment("1", input.DatabaseId);

            var response = restClient.Execute(request);

            if (response.StatusCode != HttpStatusCode.OK)
                ProcessarErroApiResponse(response);

            return response.StatusCode == HttpStatusCode.OK;
        }

        /// <summary>
        /// Unlike the other writers, it does not call ProcessarErroApiResponse: any non-200 status,
        /// including a transport failure, returns false instead of throwing.
        /// </summary>
        public bool UpdateServerIp(UpdateServerIpInput input)
        {
            var request = new RestRequest(UpdateServerIpResource, Method.PUT)
                .AddJsonBody(JsonConvert.SerializeObject(input))
                .AddUrlSegment("0", input.ServerId);

            var response = restClient.Execute(request);

            return response.StatusCode == HttpStatusCode.OK;
        }
    }
}
