/*
 * Wraps a Repo server's REST API for a host-application plugin. The constructor builds a
 * user-agent string and the HttpClient that sends every request. Connect or
 * GetSsoAuthenticationLink then stores the shared ConnectionParameters. Most request methods build
 * a URI from connParam.apiAddress and the teamspace, project and id fields of a Model, then send
 * it through EnsureLoggedIn, which checks the session before the request goes out. Newer endpoints
 * use /v5 paths, while issues, risks, comments and mitigations use the older /{teamspace}/{model}
 * paths. Results are never returned: each call hands its data, or null together with a
 * RepoWebClientException, to the caller's callback.
 */
using LitJson;
using Newtonsoft.Json;
using repoInterface.dataTypes.customTickets;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace repoInterface
{
    /// <summary>
    /// Controller to manage Repo client's connections and Rest API calls
    /// </summary>
    public class RepoController
    {
        //A seperate class for connection parameters; 
        private ConnectionParameters connParam;

        //An object to manage http calls
        private HttpClient client;  

        /// <summary>
        /// Host application. Its name goes into the user agent, and CheckVersionCompatibility looks
        /// up a supported-version entry for REVIT, NAVIS and CIVIL. TEST has no case there, so it
        /// is always reported up to date.
        /// </summary>
        public enum HostSoftware
        {
            TEST,
            REVIT,
            NAVIS,
            CIVIL
        }

        /// <summary>
        /// Plugin kind. Its name goes into the user agent. Only ISSUES and RISKS map to ticket
        /// paths; the ticket dispatch methods throw for the other values.
        /// </summary>
        public enum PluginType
        {
            ISSUES,
            RISKS,
            CUSTOMTICKETS,
            EXPORT,
            PUBLISH
        }

        /// <summary>
        /// Outcome passed to the CheckVersionCompatibility callback. UNSUPPORTED is also what the
        /// caller gets when the version request fails.
        /// </summary>
        public enum VersionCheckResult
        {
            UP_TO_DATE,
            SUPPORTED,
            UNSUPPORTED
        }

        /// <summary>
        /// connParam stays null until Connect or GetSsoAuthenticationLink runs, so any method that
        /// reads connParam.apiAddress needs one of those calls first. The version check does not,
        /// because it takes the server address as an argument.
        /// </summary>
        public RepoController(HostSoftware host, string hostVersion, PluginType pluginType, string pluginVersion)
        {
            var userAgent = GetUserAgentString(host, hostVersion, pluginType, pluginVersion);
            client = new HttpClient(userAgent);
        }

        /// <summary>
        /// Treats an odd second dot-separated component as a development build. "4.13.0" gives 13,
        /// which is odd, so the result is true; "4.12.0" gives 12, so it is false. A string with no
        /// dot makes the [1] index throw, and a non-numeric second part makes Convert.ToInt32
        /// throw.
        /// </summary>
        public bool IsDevVersion(string version)
        {
            return (Convert.ToInt32(version.Split('.')[1]) % 2) == 1;
        }

        /// <summary>
        /// Calls cb exactly once. Development builds are answered at once without a request; every
        /// other version is compared with the server's published current and supported lists for
        /// the given host.
        /// </summary>
        public void CheckVersionCompatibility(string server, string currentVersion, HostSoftware type, Action<VersionCheckResult, RepoWebClientException> cb)
        {
            // dev version always up to date
            if (IsDevVersion(currentVersion))
            {
                cb(VersionCheckResult.UP_TO_DATE, null);
                return;
            }
            // Built from the server argument rather than connParam, so this check can run before
            // any login.
            string versionCheckUri = server + "/api/version";
            client.HttpGetJson<Version>(versionCheckUri, (apiSupportedVersion, ex) =>
            {
                // Starts as UNSUPPORTED and stays that way when the request fails, so a failed
                // lookup reports UNSUPPORTED together with the exception.
                VersionCheckResult res = VersionCheckResult.UNSUPPORTED;
                if (ex == null) {
                    PluginVersion selected = null;
                    // TEST matches no case and leaves selected null, which the else branch below
                    // turns into UP_TO_DATE.
                    switch (type) {
                        case HostSoftware.REVIT:
                            selected = apiSupportedVersion.revit;
                            break;
                        case HostSoftware.NAVIS:
                            selected = apiSupportedVersion.navis;
                            break;
                        case HostSoftware.CIVIL:
                            selected = apiSupportedVersion.civil;
                            break;
                    }
                    if (selected != null)
                    {
                        // Plain string comparison. If current is "4.10.0", a plugin at "4.10.0" is
                        // UP_TO_DATE, "4.8.0" is SUPPORTED if the supported list contains it, and
                        // anything else stays UNSUPPORTED.
                        if (currentVersion == selected.current) res = VersionCheckResult.UP_TO_DATE;
                        else if (selected.supported.Contains(currentVersion)) res = VersionCheckResult.SUPPORTED;
                    }
                    else
                    {
                        // A host with no entry in the server's response is not blocked and counts
                        // as up to date.
                        res = VersionCheckResult.UP_TO_DATE;
                    }
                }
                cb(res, ex);
            });
        }

        /// <summary>
        /// Uploads a revision file to a container in Repo
        /// </summary>
        /// <param name="model"></param>
        /// <param name="filePath">The selected file for upload.</param>
        /// <param name="tag">The Tag Field</param>
        /// <param name="desc">The Description Field</param>
        public void UploadModelRevision(Model model, string filePath, string tag, string desc, Action<Object, RepoWebClientException> callback)
        {
            // connParam is read here, before EnsureLoggedIn, so Connect must already have run. The
            // model must carry teamspace and project, which GetModelList fills in.
            string uploadFileUri = connParam.apiAddress + "/v5/teamspaces/" + model.teamspace + "/projects/" +
                model.project + "/containers/" + model._id + "/revisions";

            // Sent as multipart form fields alongside the file at filePath.
            Dictionary<string, string> content = new Dictionary<string, string>
            {
                { "tag", tag },
                { "desc", desc }
            };
            EnsureLoggedIn(() => {
                client.SendMultipartFile(uploadFileUri, content, filePath, callback);
            });
        }

        /// <summary>
        /// Replaces the stored connection parameters, then logs in. The callback gets null on
        /// success, or the error from construction or login.
        /// </summary>
        public void Connect(string host, string username, string password, Action<RepoWebClientException> callback)
        {
            try
            {                
                // Any exception thrown while building the parameters is caught below and passed on
                // as a RepoWebClientException with the same message.
                connParam = new ConnectionParameters(host, username, password);

                // try to login
                Connect((RepoWebClientException ex) =>
                {
                    callback(ex);
                });
            }
            catch (Exception ex)
            {
                callback(new RepoWebClientException(ex.Message));
            }
        }

        /// <summary>
        /// Logs in with the current connParam. On success it waits for EnsureLoggedIn's
        /// verification before reporting, so by the time the callback runs the stored username has
        /// been refreshed from the server.
        /// </summary>
        private void Connect(Action<RepoWebClientException> callback)
        {
            try
            {
                // Only exceptions thrown synchronously by Login reach the catch below; failures
                // reported later arrive as ex in this lambda.
                client.Login(connParam, ex => {
                    if (ex != null)
                    {
                        callback(ex);
                        return;
                    }
                    else
                    {
                        // ex is null on this path, so the callback reports success only after
                        // EnsureLoggedIn has run its deferred action.
                        EnsureLoggedIn(() => { callback(ex);  });
                    }
                });
            }
            catch (Exception ex)
            {
                callback(new RepoWebClientException(ex.Message));
                return;
            }
        }

        /// <summary>
        /// Starts Azure AD single sign-on. It stores connection parameters with empty credentials,
        /// requests the authentication link, and returns it together with the server's session
        /// cookie.
        /// </summary>
        public void GetSsoAuthenticationLink(string host, string redirectUri, Action<SsoAuthData, RepoWebClientException> callback)
        {
            // This overwrites any earlier connParam, so an existing password login is discarded.
            // From here on the session cookie, not the credentials, carries the login.
            connParam = new ConnectionParameters(host, string.Empty, string.Empty);
            string ssoAuthRequestUri = string.Format("{0}/v5/sso/aad/authenticate?redirectUri={1}", connParam.apiAddress, redirectUri);
            client.HttpGetJson<SsoAuthData>(ssoAuthRequestUri, (data, ex) =>
            {
                if (ex == null)
                {
                    var uri = new Uri(host);
                    Cookie sessionCookie;
                    // The cookie is looked up by the host part of the host argument. If no
                    // "connect.sid" cookie is present, TryGetValue leaves sessionCookie null and
                    // data.sessionCookie is set to null.
                    client.GetCookiesList(uri.Host).TryGetValue("connect.sid", out sessionCookie);
                    data.sessionCookie = sessionCookie != null ? sessionCookie.ToString() : null;
                }
                // Called on both success and failure; the cookie is only attached when the request
                // succeeded.
                callback(data, ex);
            });
        }


        /// <summary>
        /// Gate that every authenticated request passes through. With no connection parameters it
        /// runs the request at once. When ShouldVerifyConnection returns true, it checks the
        /// session against /v5/login, logs in again if that check fails, and then runs the request.
        /// Otherwise it defers the request until OnLoginVerified is raised.
        /// </summary>
        private void EnsureLoggedIn(Action requestAction)
        {
            // No Connect or SSO call has happened yet, so there is nothing to verify and the
            // request goes out as is.
            if (connParam == null)
            {
                requestAction();
                return;
            }
            if (connParam.ShouldVerifyConnection()) // Not yet verified, verify
            {
                // Do a quick request, to see if the cookie is still valid. If not, try and login again
                string verifyUri = string.Format("{0}/v5/login", connParam.apiAddress);
                client.HttpGetRaw(verifyUri, (result, ex) =>
                {
                    // Verified
                    if (ex == null)
                    {
                        // Get username from result
                        if (!String.IsNullOrEmpty(result))
                        {
                            // Only the username is taken from the login response; it replaces
                            // connParam.user, which GetUsername later returns. An empty body
                            // leaves the stored name unchanged.
                            LoginResponse loginData = JsonMapper.ToObject<LoginResponse>(result);
                            connParam.user = loginData.username;
                        }
                        // The verification state is closed before the request runs, and both
                        // branches follow this same order.
                        connParam.VerificationFinished();
                        requestAction();
                    }
                    else // Not logged in, go through the login process again
                    {
                        // Re-login failure is not passed on: requestAction runs either way, and
                        // that request's own error reports the failure to its caller. It logs in
                        // directly, as Connect would wait on this verification, which is unfinished.
                        client.Login(connParam, (err) =>
                        {
                            // err is ignored here, so requestAction runs even when the re-login
                            // failed.
                            connParam.VerificationFinished();
                            requestAction();
                        });
                    }
                });
            }
            else // Already verified, wait for verification before running requestAction
            {
                // This method never removes the handler, so requestAction runs each time the event
                // is raised after this point.
                connParam.OnLoginVerified += delegate (object obj, EventArgs args)
                {
                    requestAction();
                };
            }
        }

        /// <summary>
        /// Gets list of all teamspaces the user has access to
        /// </summary>
        /// <param name="callback">returns a Tuple containing the list of teamspace names and an RepoWebClientException to indicate any errors</param>
        public void GetTeamspaceList(Action<List<Teamspace>, RepoWebClientException> callback)
        {
            // The account response carries the teamspace list. A null response yields a null list,
            // passed along with ex.
            string accountDetailsURI = string.Format(connParam.apiAddress + "/v5/teamspaces");

            EnsureLoggedIn(() => {
                client.HttpGetJson<Account>(accountDetailsURI, (accountData, ex) => {
                    // Callback
                    callback(accountData?.teamspaces, ex);
                });
            });
        }

        /// <summary>
        /// Gets a List of all the projects in a teamspace.
        /// </summary>
        /// <param name="teamspaceName">The name of the teamspace to query.</param>
        /// <param name="callback">Returns the list of projects in the teamspace.</param>
        public void GetProjectList(string teamspaceName, Action<List<Project>, RepoWebClientException> callback)
        {
            // teamspaceName is inserted into the path as given, without escaping.
            string projectListURI = string.Format(connParam.apiAddress + "/v5/teamspaces/{0}/projects", teamspaceName);

            EnsureLoggedIn(() => {
                client.HttpGetJson<Teamspace>(projectListURI, (teamspaceData, ex) => {
                    callback(teamspaceData?.projects, ex);
                });
            });
        }

        /// <summary>
        /// Gets details a List of all federations in a project
        /// </summary>
        /// <param name="teamspaceName">The teamspace which the project is in</param>
        /// <param name="projectId">The project id of the project</param>
        /// <param name="callback">Returns a list of type Model populated with the details of the federation in the
        /// project</param>
        public void GetFederationList(string teamspaceName, string projectId, Action<List<Model>, RepoWebClientException> callback)
        {
            GetModelList(teamspaceName, projectId, true, callback);
        }

        /// <summary>
        /// Gets details a List of all containers in a project
        /// </summary>
        /// <param name="teamspaceName">The teamspace which the project is in</param>
        /// <param name="projectId">The project id of the project</param>
        /// <param name="callback">Returns a list of type Model populated with the details of the containers in the 
        /// project</param>
        public void GetContainerList(string teamspaceName, string projectId, Action<List<Model>, RepoWebClientException> callback)
        {
            GetModelList(teamspaceName, projectId, false, callback);
        }

        /// <summary>
        /// Gets the federations or containers of a project and sets their isFederation, project and teamspace fields.
        /// </summary>
        /// <param name="teamspaceName">The teamspace which the project is in</param>
        /// <param name="projectId">The project id of the project</param>
        /// <param name="isForFederation">Whether to get federations or containers</param>
        /// <param name="callback">Returns the list of models.</param>
        private void GetModelList(string teamspaceName, string projectId, bool isForFederation, Action<List<Model>, RepoWebClientException> callback)
        {
            // Federations and containers share one endpoint shape and differ only in the path
            // segment, for example /v5/teamspaces/ts/projects/p1/containers.
            var category = isForFederation ? "federations" : "containers";
            string modelListURI = string.Format(connParam.apiAddress + "/v5/teamspaces/{0}/projects/{1}/{2}", teamspaceName, projectId, category);

            EnsureLoggedIn(() => {
                client.HttpGetJson<Project>(modelListURI, (projectData, ex) => {
                    // Callback
                    List<Model> models = null;
                    if (ex == null)
                    {
                        // Reads the list that matches the requested category; the other list in
                        // the Project response is ignored.
                        models = isForFederation ? projectData.federations : projectData.containers;
                        // Stamps the category flag, project id and teamspace name onto each model.
                        // GetModelStat, GetModelSettings, the ticket methods and
                        // UploadModelRevision build their URIs from these fields, so models that
                        // did not come from here must have them set by hand.
                        models.ForEach(model => {
                            model.isFederation = isForFederation;
                            model.project = projectId;
                            model.teamspace = teamspaceName;
                        });
                    }
                    callback(models, ex);
                });
            });
        }

        /// <summary>
        /// Gets the stat data (model info) for a particular container / federation
        /// </summary>
        /// <param name="model"></param>
        public void GetModelStat(Model model, Action<ModelStat, RepoWebClientException> callback)
        {
            // The path segment follows the model's isFederation flag, so the flag must match the
            // kind of model.
            var category = model.isFederation ? "federations" : "containers";
            string modelStatURI = string.Format(connParam.apiAddress + "/v5/teamspaces/{0}/projects/{1}/{2}/{3}/stats",
                model.teamspace, model.project, category, model._id);

            EnsureLoggedIn(() => {
                client.HttpGetJson<ModelStat>(modelStatURI, (modelStatData, ex) =>
                {
                    // Callback
                    callback(modelStatData, ex);
                });
            });
        }

        /// <summary>
        /// Gets model revisions for a model
        /// </summary>
        /// <param name="model"></param>
        /// <param name="callback"></param>
        public void GetModelRevisions(Model model, Action<ModelRevision[], RepoWebClientException> callback)
        {
            // Always uses the containers path, whatever the value of isFederation.
            string modelRevisionsURI = string.Format(connParam.apiAddress + "/v5/teamspaces/{0}/projects/{1}/containers/{2}/revisions",
                model.teamspace, model.project, model._id);

            EnsureLoggedIn(() => {
                // If modelData is null, the ?. stops the chain and the callback gets null instead
                // of an array.
                client.HttpGetJson<ModelRevisionList>(modelRevisionsURI, (modelData, ex) => {
                    // Callback
                    callback(modelData?.revisions.ToArray(), ex);
                });
            });
        }
        
        public void GetModelSettings(Model model, Action<ModelSettings, RepoWebClientException> callback)
        {
            var category = model.isFederation ? "federations" : "containers";
            string modelDataURI = string.Format(connParam.apiAddress + "/v5/teamspaces/{0}/projects/{1}/{2}/{3}",
                model.teamspace, model.project, category, model._id);

            EnsureLoggedIn(() => {
                client.HttpGetJson<ModelSettings>(modelDataURI, (modelData, ex) => {
                    // Callback
                    callback(modelData, ex);
                });
            });
        }

        public void GetTeamspaceSetting(string account, Action<TeamspaceSetting, RepoWebClientException> callback)
        {
            // Uses the older path form without /v5, with account as the first path segment.
            string tsSettingURI = string.Format(connParam.apiAddress + "/{0}/settings", account);

            EnsureLoggedIn(() =>
            {
                // The response type TeamspaceSetting is inferred from the callback's parameter
                // type.
                client.HttpGetJson(tsSettingURI, callback);
            });
        }

        public void LogOut(Action callback) {
            // Any logout error is dropped; the callback takes no arguments and cannot tell success
            // from failure.
            client.Logout(connParam, (ex) => callback());
        }

        public void SubmitComment(Model model, string ticketId, PluginType pluginType, String newCommentText, Viewpoint vp, Action<TicketComment, RepoWebClientException> callback)
        {
            // Older ticket path, {teamspace}/{model}/{issues|risks}/{ticketId}/comments.
            // GetTicketsPath throws synchronously for any plugin type other than issues or risks,
            // before any request is sent.
            var commentURI = connParam.apiAddress + "/" + model.teamspace + "/" + model._id + "/" + GetTicketsPath(pluginType) + "/" + ticketId + "/comments";
            EnsureLoggedIn(() => {
                client.HttpPost(commentURI, new NewComment { comment = newCommentText, viewpoint = vp }, 
                    (TicketComment comment, RepoWebClientException ex) => { callback(comment, ex); });
            });
        }

        /// <summary>
        /// Sends a PATCH with the caller's JSON and reports the new comment, if any, plus the
        /// ticket's assigned roles. Unsupported plugin types throw here instead of reaching the
        /// callback.
        /// </summary>
        public void ChangeTicketProperties (Model model, ITicketDetails ticketDetails, PluginType pluginType, string stringJson, Action<TicketComment, List<string>, RepoWebClientException> callback)
        {
            switch (pluginType)
            {
                case PluginType.ISSUES:
                    ChangeIssueProperty(model, ticketDetails, stringJson, callback);
                    break;
                case PluginType.RISKS:
                    ChangeRiskProperty(model, ticketDetails, stringJson, callback);
                    break;
                default:
                    throw new Exception(String.Format("Plugin type is not supported: {0}", pluginType));
            }
        }

        /// <summary>
        /// Gets list of issues using the api
        /// </summary>
        /// <param name="model"></param>
        /// <param name="callback"></param>
        public void GetIssuesList(Model model, Action<List<IssueDetails>, RepoWebClientException> callback)
        {
            string issueListURI = string.Format(connParam.apiAddress + "/{0}/{1}/issues", model.teamspace, model._id);

            EnsureLoggedIn(() => {
                // Get list of issues from server
                client.HttpGetRaw(issueListURI, ((rawData, ex) => {
                    // Callback
                    List<IssueDetails> issues = null;
                    if (ex == null )
                        issues = (JsonMapper.ToObject<IssuesList>("{\"issues\":" + rawData + "}")).issues;
                    callback(issues, ex);
                }));
            });
        }

        /// <summary>
        /// Gets list of risks using the api
        /// </summary>
        /// <param name="model"></param>
        /// <param name="callback"></param>
        public void GetRisksList(Model model, Action<List<RiskDetails>, RepoWebClientException> callback)
        {
            string riskListURI = string.Format(connParam.apiAddress + "/{0}/{1}/risks", model.teamspace, model._id);

            EnsureLoggedIn(() => {
                // Get list of risks from server
                client.HttpGetRaw(riskListURI, ((rawData, ex) => {
                    // Callback
                    List<RiskDetails> risks = null;
                    if (ex == null)
                    {
                        try
                        {
                            // Maps the bare array directly to RiskDetails[], then copies it into a
                            // List.
                            risks = JsonMapper.ToObject<RiskDetails[]>(rawData).ToList();
                        }
                        catch (Exception e)
                        {
                            // A mapping failure is reported through the callback like a request
                            // error, with the parser's message and null risks.
                            ex = new RepoWebClientException(e.Message);
                        }
                    }
                    callback(risks, ex);
                }));
            });
        }

        public void GetCustomTicket(Model model, string ticketId, Action<CustomTicket, RepoWebClientException> callback)
        {
            var customTicketUri = string.Format(connParam.apiAddress + "/v5/teamspaces/{0}/projects/{1}/{2}/{3}/tickets/{4}",
                model.teamspace, model.project, model.isFederation ? "federations" : "containers", model._id, ticketId);

            EnsureLoggedIn(() => {
                client.HttpGetRaw(customTicketUri, (rawData, ex) => {
                    CustomTicket customTicket = null;
                    if (ex == null)
                    {
                        // Custom tickets are read with Newtonsoft's JsonConvert, while issues,
                        // risks and users are read with LitJson's JsonMapper.
                        customTicket = JsonConvert.DeserializeObject<CustomTicket>(rawData);
                    }
                    callback(customTicket, ex);
                });
            });
        }

        public void GetCustomTicketTemplatesInModel(Model model, Action<List<CustomTicketTemplate>, RepoWebClientException> callback)
        {
            // getDetails=true asks for the template details along with the list.
            var templateListUri = string.Format(connParam.apiAddress + "/v5/teamspaces/{0}/projects/{1}/{2}/{3}/tickets/templates?getDetails=true",
                model.teamspace, model.project, model.isFederation ? "federations" : "containers", model._id);

            EnsureLoggedIn(() => {
                client.HttpGetRaw(templateListUri, (rawData, ex) => {
                    List<CustomTicketTemplate> templates = null;
                    if (ex == null)
                    {
                        templates = JsonConvert.DeserializeObject<CustomTicketTemplatesList>(rawData).templates;
                    }
                    callback(templates, ex);
                });
            });
        }

        public void GetCustomTicketsInModel(Model model, string[] filters, string sortBy, bool sortByDescending, Action<List<CustomTicket>, RepoWebClientException> callback)
        {
            // Null filters become an empty string, and several filters are joined with commas, so
            // {"a","b"} becomes "a,b". sortDesc comes from bool.ToString(), which gives "True" or
            // "False".
            var queryComponents = new Dictionary<string, string>
            {
                { "filters", String.Join(",", filters ?? new string[] { }) },
                { "sortBy", sortBy },
                { "sortDesc", sortByDescending.ToString() }
            };
            string query = QueryBuilder.BuildQueryString(queryComponents);

            // The built query is appended directly after "tickets" with no separator added here.
            var customTicketsListUri = string.Format(connParam.apiAddress + "/v5/teamspaces/{0}/projects/{1}/{2}/{3}/tickets{4}",
                model.teamspace, model.project, model.isFederation ? "federations" : "containers", model._id, query);

            EnsureLoggedIn(() => {
                client.HttpGetRaw(customTicketsListUri, (rawData, ex) => {
                    List<CustomTicket> customTickets = null;
                    if (ex == null)
                    {
                        customTickets = JsonConvert.DeserializeObject<CustomTicketsList>(rawData).tickets;
                    }
                    callback(customTickets, ex);
                });
            });
        }

        public void GetCustomTicketResource(Model model, string ticketId, string resourceId, Action<Stream, RepoWebClientException> callback)
        {
            // Builds a path relative to the API root; GetBinaryStream adds connParam.apiAddress in
            // front.
            var resourceUri = string.Format("/v5/teamspaces/{0}/projects/{1}/{2}/{3}/tickets/{4}/resources/{5}",
                model.teamspace, model.project, model.isFederation ? "federations" : "containers", model._id, ticketId, resourceId);

            GetBinaryStream(resourceUri, callback);
        }

        public void PostNewCustomTicket(Model model, CustomTicket newCustomTicket, Action<CustomTicket, RepoWebClientException> callback)
        {
            var createTicketUri = string.Format(connParam.apiAddress + "/v5/teamspaces/{0}/projects/{1}/{2}/{3}/tickets",
                model.teamspace, model.project, model.isFederation ? "federations" : "containers", model._id);

            EnsureLoggedIn(() => {
                client.HttpPost(createTicketUri, newCustomTicket, (CustomTicket customTicket, RepoWebClientException ex) => {
                    callback(customTicket, ex);
                }, returnRaw: true);
            });
        }

        public void ImportCustomTickets(Model model, List<CustomTicket> newCustomTickets, string template, Action<List<string>, RepoWebClientException> callback)
        {
            var createTicketsUri = string.Format(connParam.apiAddress + "/v5/teamspaces/{0}/projects/{1}/{2}/{3}/tickets/import?template={4}",
                model.teamspace, model.project, model.isFederation ? "federations" : "containers", model._id, template);
            // The import body is an object with a tickets array. The template id travels in the
            // query string, not in the body.
            var payload = new CustomTicketsList
            {
                tickets = newCustomTickets
            };

            EnsureLoggedIn(() => {
                client.HttpPost(createTicketsUri, payload, (List<string> customTickets, RepoWebClientException ex) => {
                    callback(customTickets, ex);
                }, returnRaw: true);
            });
        }

        public void UpdateCustomTicket(Model model, string customTicketId, string json, Action<CustomTicket, RepoWebClientException> callback)
        {
            var updateTicketUri = string.Format(connParam.apiAddress + "/v5/teamspaces/{0}/projects/{1}/{2}/{3}/tickets/{4}",
                model.teamspace, model.project, model.isFederation ? "federations" : "containers", model._id, customTicketId);

            EnsureLoggedIn(() => {
                // json is sent as the PATCH body exactly as the caller wrote it; the server's
                // updated ticket is passed back.
                client.HttpPatch<CustomTicket>(updateTicketUri, json, (ticket, ex) => {
                    callback(ticket, ex);
                });
            });
        }

        public void UpdateManyCustomTickets(Model model, List<Dictionary<string, object>> ticketUpdates, string template, Action<RepoWebClientException> callback)
        {
            // Wraps the per-ticket updates under a "tickets" key and serializes them without
            // formatting to make the PATCH body.
            var jsonData = new Dictionary<string, object> { { "tickets", ticketUpdates } };
            string jsonString = JSONHelper.SerializeJson(jsonData, formatJson: false);

            var updateTicketsUri = string.Format(connParam.apiAddress + "/v5/teamspaces/{0}/projects/{1}/{2}/{3}/tickets?template={4}",
                model.teamspace, model.project, model.isFederation ? "federations" : "containers", model._id, template);

            EnsureLoggedIn(() => {
                // The response body is discarded; the caller only learns whether an error
                // occurred.
                client.HttpPatch<CustomTicketsList>(updateTicketsUri, jsonString, (tickets, ex) => {
                    callback(ex);
                });
            });
        }

        /// <summary>
        /// Gets ticket details
        /// </summary>
        /// <param name="model"></param>
        /// <param name="ticketId"></param>
        /// <param name="pluginType"></param>
        /// <param name="callback"></param>
        public void GetTicketDetails(Model model, string ticketId, PluginType pluginType, Action<ITicketDetails, RepoWebClientException> callback)
        {
            // The callback typed for ITicketDetails can be passed where IssueDetails or
            // RiskDetails callbacks are expected, because Action's parameters are contravariant
            // and both types implement ITicketDetails, as the constraint on
            // ChangeTicketProperties<T> requires. Unsupported types throw synchronously.
            switch (pluginType) {
                case PluginType.ISSUES:
                    GetIssueDetails(model, ticketId, callback);
                    break;
                case PluginType.RISKS:
                    GetRiskDetails(model, ticketId, callback);
                    break;
                default:
                    throw new Exception(String.Format("Plugin type is not supported: {0}", pluginType));
            }
        }

        public string GetResourceURL(Model model, string id)
        {
            // Returns a path relative to the API root without reading connParam, in the form
            // teamspace/modelId/resources/id. That is the form GetBinaryStream expects.
            return String.Format("{0}/{1}/resources/{2}", model.teamspace, model._id, id);
        }

        public void PostNewIssue(Model model, IssueDetails newIssue, Action<IssueDetails, RepoWebClientException> callback)
        {
            // Uses the older path /{teamspace}/{model}/issues; the created issue returned by the
            // server is passed to the callback.
            var issueURI = string.Format(connParam.apiAddress + "/{0}/{1}/issues", model.teamspace , model._id);

            EnsureLoggedIn(() => {
                client.HttpPost(issueURI, newIssue, (IssueDetails issue, RepoWebClientException ex) => {
                    callback(issue, ex);
                });
            });
        }

        public void PostNewRisk(Model model, RiskDetails newRisk, Action<RiskDetails, RepoWebClientException> callback)
        {
            var riskURI = string.Format(connParam.apiAddress + "/{0}/{1}/risks", model.teamspace, model._id);

            EnsureLoggedIn(() => {
                client.HttpPost(riskURI, newRisk, (RiskDetails risk, RepoWebClientException ex) => {
                    callback(risk, ex);
                });
            });
        }

        public void GetJobs(String teamspace, Action<List<JobInfo>, RepoWebClientException> callback)
        {
            String jobsURI = String.Format(connParam.apiAddress + "/v5/teamspaces/{0}/jobs", teamspace);

            EnsureLoggedIn(() => {
                client.HttpGetJson<JobList>(jobsURI, (jobs, ex) => {
                    // A null response gives a null list, not an empty one.
                    callback(jobs?.jobs, ex);
                });
            });
        }

        public void GetUserJob(String teamspace, Action<String, RepoWebClientException> callback)
        {
            String jobURI = String.Format(connParam.apiAddress + "/{0}/myJob", teamspace);

            EnsureLoggedIn(() => {
                client.HttpGetJson<JobInfo>(jobURI, (job, ex) => {
                    // On error the job id is reported as an empty string rather than null.
                    callback(ex == null ? job._id : "", ex);
                });
            });
        }

        public void GetTeamspaceUsers(String teamspace, Action<List<TeamspaceUser>, RepoWebClientException> callback)
        {
            String usersURI = String.Format(connParam.apiAddress + "/v5/teamspaces/{0}/members", teamspace);

            EnsureLoggedIn(() => {
                client.HttpGetRaw(usersURI, (rawData, ex) => {
                    List<TeamspaceUser> users = null;
                    if (ex == null)
                    {
                        // The members array is read from the response wrapper object.
                        users = JsonMapper.ToObject<TeamspaceUserList>(rawData).members;
                    }
                    callback(users, ex);
                });
            });
        }

        public void GetRiskCategories(String teamspace, Action<List<String>, RepoWebClientException> callback)
        {
            String riskCategoriesURI = String.Format(connParam.apiAddress + "/v5/teamspaces/{0}/settings/tickets/riskCategories", teamspace);

            EnsureLoggedIn(() => {
                client.HttpGetRaw(riskCategoriesURI, (rawData, ex) => {
                    List<String> riskCategories = null;
                    if (ex == null)
                    {
                        // Categories are read from the riskCategories field of the teamspace
                        // ticket settings.
                        riskCategories = JsonMapper.ToObject<RiskCategoriesList>(rawData).riskCategories;
                    }
                    callback(riskCategories, ex);
                });
            });
        }

        public void GetBinaryStream(string uri, Action<Stream, RepoWebClientException> callback)
        {
            // Prefixes uri with apiAddress and a slash. For example, "ts/m1/resources/r1" from
            // GetResourceURL becomes apiAddress/ts/m1/resources/r1.
            string fullURL = string.Format(connParam.apiAddress + "/{0}", uri);
            EnsureLoggedIn(() => {
                client.HttpGetStream(fullURL, callback);
            });
        }

        public void GetTeamspaceImage(string user, Action<Stream, RepoWebClientException> callback) {
            // The user argument is placed in the teamspace segment of the path.
            string resourceUri = "/v5/teamspaces/" + user + "/avatar";
            GetBinaryStream(resourceUri, callback);
        }

        public void AttachResourceFile(Model model, string ticketId, PluginType pluginType, string name, string filePath, Action<Resource, RepoWebClientException> callback)
        {
            string ticketResourceURI = connParam.apiAddress + "/" + model.teamspace + "/" + model._id + "/" + GetTicketsPath(pluginType) + "/" + ticketId + "/resources";
            // The server reads the display name from the "names" form field.
            Dictionary<string, string> content = new Dictionary<string, string>
            {
                { "names", name }
            };

            EnsureLoggedIn(() => {
                client.SendMultipartFile(ticketResourceURI, content, filePath,
                    (Resource[] resource, RepoWebClientException exception) => {
                    // The server answers with an array of resources; only the first is passed on,
                    // or null if the array is null or empty.
                    callback(resource?.FirstOrDefault(), exception);
                });
            });
        }

        public void AttachResourceLink(Model model, string ticketId, PluginType pluginType, string name, string link, Action<Resource, RepoWebClientException> callback)
        {
            string ticketResourceURI = connParam.apiAddress + "/" + model.teamspace + "/" + model._id + "/" + GetTicketsPath(pluginType) + "/" + ticketId + "/resources";
            // names and urls are parallel arrays, so a single link is sent as one-element arrays
            // with matching positions.
            AttachResourceUrlsRequest request = new AttachResourceUrlsRequest { 
                names = new string[] { name },
                urls = new string[] { link }
            };

            EnsureLoggedIn(() => {
                client.HttpPost(ticketResourceURI, request,
                    (Resource[] responses, RepoWebClientException ex) => {
                        callback(responses?.FirstOrDefault(), ex);
                    }
                );
            });
        }

        public void DetachResource(Model model, string ticketId, string resourceId, PluginType pluginType, Action<Resource, RepoWebClientException> callback)
        {
            string ticketResourceURI = connParam.apiAddress + "/" + model.teamspace + "/" + model._id + "/" + GetTicketsPath(pluginType) + "/" + ticketId + "/resources";
            // The resource to remove is named in the DELETE request's body, not in the path.
            DetachResourceRequest request = new DetachResourceRequest { _id = resourceId };

            EnsureLoggedIn(() => {
                client.HttpDelete(ticketResourceURI, request, callback);
            });
        }

        public void GetSuggestedTreatments(SuggestionMitigationCriteria suggestionMitigationCriteria, string account, Action<SuggestedMitigation[], RepoWebClientException> callback)
        {
            // POSTs the criteria and passes the server's suggestions straight to the callback.
            string suggestedMitigationsURI = string.Format(connParam.apiAddress + "/{0}/mitigations", account);

            EnsureLoggedIn(() => {
                client.HttpPost(suggestedMitigationsURI, suggestionMitigationCriteria, callback);
            });
        }

        public void GetMitigationCriteria(string account, Action<MitigationsCriteria, RepoWebClientException> callback)
        {
            string criteriaURI = string.Format(connParam.apiAddress + "/{0}/mitigations/criteria", account);

            EnsureLoggedIn(() => {
                client.HttpGetJson<MitigationsCriteria>(criteriaURI, callback);
            });
        }

        /// <summary>
        /// Overwrites the stored username with the one the login endpoint reports; on an error it is kept.
        /// </summary>
        public void SetUsername(Action<RepoWebClientException> callback) {
            string loginUri = string.Format(connParam.apiAddress + "/v5/login");
            // Calls the client directly instead of going through EnsureLoggedIn, so it neither
            // waits for nor starts a session check.
            client.HttpGetJson<Account>(loginUri, (account, ex) => {
                if (ex == null) connParam.user = account.username;
                callback(ex);
            });
        }

        public string GetUsername()
        {
            // Reads connParam, so Connect or GetSsoAuthenticationLink must have run. The value may
            // come from the credentials, EnsureLoggedIn or SetUsername, whichever wrote last.
            return connParam.user;
        }

        private string GetUserAgentString(HostSoftware host, string hostVersion, PluginType pluginType, string pluginVersion)
        {
            // Enum values appear by name. A Windows machine with major version 10 running Revit
            // "24.1" with the issues plugin "1.2.3" gives "PLUGIN: Windows/10 REVIT/24.1
            // ISSUES/1.2.3".
            return String.Format("PLUGIN: {0}/{1} {2}/{3} {4}/{5}", GetOSName(), Environment.OSVersion.Version.Major, host, hostVersion, pluginType, pluginVersion);
        }

        private string GetOSName()
        {
            // Only Unix and MacOSX have their own names; every other platform value is reported as
            // Windows.
            switch (Environment.OSVersion.Platform)
            {
                case PlatformID.Unix:
                    return "Linux";
                case PlatformID.MacOSX:
                    return "Mac";
                default: // PlatformID.Win32NT, PlatformID.Win32Windows, PlatformID.Win32S, PlatformID.WinCE
                    return "Windows";
            }
        }

        private void GetIssueDetails(Model model, string issueID, Action<IssueDetails, RepoWebClientException> callback)
        {
            // Older path for a single issue, /{teamspace}/{model}/issues/{id}.
            var issueURI = connParam.apiAddress + "/" + model.teamspace + "/" + model._id + "/" + "issues" + "/" + issueID;

            EnsureLoggedIn(() => {
                client.HttpGetJson<IssueDetails>(issueURI, callback);
            });
        }

        private void GetRiskDetails(Model model, string riskId, Action<RiskDetails, RepoWebClientException> callback)
        {
            var riskUri = connParam.apiAddress + "/" + model.teamspace + "/" + model._id + "/" + "risks" + "/" + riskId;

            EnsureLoggedIn(() => {
                client.HttpGetJson<RiskDetails>(riskUri, callback);
            });
        }

        /// <summary>
        /// Sets the properties for a issue
        /// </summary>
        /// <param name="model"></param>
        /// <param name="issueDetails"></param>
        private void ChangeIssueProperty(Model model, ITicketDetails issueDetails, string stringJson, Action<TicketComment, List<string>, RepoWebClientException> callback)
        {
            // The ticket URI ends with a trailing slash after the issue id.
            string issuesURI = connParam.apiAddress + "/" + model.teamspace + "/" + model._id + "/issues/" + issueDetails._id + "/";
            ChangeTicketProperties<IssueDetails>(model, issueDetails, issuesURI, stringJson, callback);
        }

        /// <summary>
        /// Updates the properties for a risk
        /// </summary>
        /// <param name="model"></param>
        /// <param name="riskDetails"></param>
        private void ChangeRiskProperty(Model model, ITicketDetails riskDetails, string stringJson, Action<TicketComment, List<string>, RepoWebClientException> callback)
        {
            string risksURI = connParam.apiAddress + "/" + model.teamspace + "/" + model._id + "/risks/" + riskDetails._id + "/";
            ChangeTicketProperties<RiskDetails>(model, riskDetails, risksURI, stringJson, callback);
        }

        private void ChangeTicketProperties <T> (Model model, ITicketDetails ticketDetails, string ticketUri, string stringJson, Action<TicketComment, List<string>, RepoWebClientException> callback) where T : ITicketDetails
        {
            EnsureLoggedIn(() => {
                // details is the server's version of the ticket after the PATCH has been applied.
                client.HttpPatch<T>(ticketUri, stringJson, (details, ex) => {
                    TicketComment lastComment = null;
                    // Detects a comment created by the change by comparing counts. If the local
                    // ticket had 3 comments and the response has 4, the comment at index 3 is
                    // returned; with equal counts the result is null.
                    if (ex == null && details.comments.Count > ticketDetails.comments.Count)
                    {
                        lastComment = details.comments[details.comments.Count - 1];
                    }
                    // assigned_roles comes from the server response, and is null when details is
                    // null.
                    callback(lastComment, details?.assigned_roles, ex);
                });
            });
        }

        /// <summary>
        /// Maps the plugin type to the segment used in the older ticket paths. This is called
        /// before any request, so unsupported types throw synchronously to the caller.
        /// </summary>
        private string GetTicketsPath(PluginType type)
        {
            string path = null;
            switch (type)
            {
                case PluginType.ISSUES:
                    path = "issues";
                    break;
                case PluginType.RISKS:
                    path = "risks";
                    break;
                default:
                    throw new Exception(String.Format("Plugin type is not supported: {0}", type));
            }
            return path;
        }

        public void MoveToStarred(Model model, Action<object, RepoWebClientException> callback)
        {
            var category = model.isFederation ? "federations" : "containers";
            string moveToStarredUri = string.Format(connParam.apiAddress + "/v5/teamspaces/{0}/projects/{1}/{2}/favourites",
                model.teamspace, model.project, category);

            List<String> ids = new List<String> { model._id };
            // Builds the PATCH body from the category name and a one-element list holding the
            // model id.
            String data = JSONHelper.CreatePropertyJSON(category, ids);

            EnsureLoggedIn(() => {
                client.HttpPatch<object>(moveToStarredUri, data, callback);
            });
        }

        public void RemoveFromStarred(Model model, Action<object, RepoWebClientException> callback)
        {
            var category = model.isFederation ? "federations" : "containers";
            // The id to remove travels in the ids query parameter, and the DELETE body below is an
            // empty string.
            string removeFromStarredUri = string.Format(connParam.apiAddress + "/v5/teamspaces/{0}/projects/{1}/{2}/favourites?ids={3}",
                model.teamspace, model.project, category, model._id);

            EnsureLoggedIn(() => {
                client.HttpDelete(removeFromStarredUri, "", callback);
            });
        }

    }
}
