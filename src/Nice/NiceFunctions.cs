/*
 * Calls a remote REST API for agents, agent sessions, calls, chats, skills, dispositions, address
 * books and workflows, turning each operation into one or more blocking HTTP requests. GetToken
 * first gets an access token through MakeRequestToken, which sends a form-encoded password grant.
 * Every method that takes a token hands it to MakeRequest, which sends it as a Bearer
 * Authorization header. Most routes are appended to the api_endpoint given to the constructor; a
 * few use hosts built from application settings. MakeRequest returns the response body as text, or
 * an empty string on failure, and the request methods deserialize it with Newtonsoft.Json, catch
 * and log their own exceptions, and return a default value instead of throwing. Two helpers at the
 * end turn time strings into whole seconds.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace VelreRa.Nice
{
    /// <summary>
    /// Holds no connection or token state of its own: the only field is api_endpoint, and every
    /// call builds, sends and disposes its own HttpClient. Callers therefore keep the token and the
    /// session id themselves and pass them in on each call. Because api_endpoint is read fresh
    /// inside each method, changing it through its public setter redirects later calls without
    /// building a new instance.
    /// </summary>
    public class NiceFunctions
    {


        public NiceFunctions(string strapiendpoint)
        {
            api_endpoint = strapiendpoint;
        }


        //Properties
        public String api_endpoint { get; set; }

        /// <summary>
        /// Gets the result by posting to url through MakeRequestToken and reading access_token from
        /// the JSON reply. Any failure along the way, whether a non-success status, an unreachable
        /// host or an unparsable body, ends in the catch or in an empty body, so the caller
        /// receives an empty string rather than an exception and must check for it before using the
        /// token in the other methods.
        /// </summary>
        public string GetToken(string url = "")
        {
            var converter = new ExpandoObjectConverter();
            string strId = "";
            string strResult = "";
            try
            {
                //   *** HTTP REQUEST GET A TOKEN ***

                string strTokenJson = MakeRequestToken(url, "POST", "", strId,Properties.Settings.Default.Authorization, "Basic");

                // MakeRequestToken's positional arguments map as: url is the full address, "" is
                // the route (used only in its log text), and the Authorization setting is the
                // value placed after "Basic ". When the request fails the body is empty,
                // Newtonsoft returns null for it, reading access_token then throws, and the catch
                // below logs it, leaving strResult as "".
                Token tokenResponse = JsonConvert.DeserializeObject<Token>(strTokenJson, converter);
                strResult = tokenResponse.access_token;
            }
            catch (Exception ex)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("GetToken " + ex.Message, "Error");
            }
            return strResult;
        }

        /// <summary>
        /// Unlike most methods here, the base address comes from two settings joined together
        /// rather than from api_endpoint. On an empty body or any exception the caller gets the
        /// freshly constructed GetBusinessUnits, so a blank object and a failed call look the same
        /// to the caller.
        /// </summary>
        public GetBusinessUnits GetbusinessUnit(string token)
        {
            GetBusinessUnits data = new GetBusinessUnits();
            
            try
            {
                string strQueryBusiness = "business-unit";


                // The two settings are concatenated as they are, so URLConfig must end where
                // URLNiceAPI begins; MakeRequest then adds "/business-unit".
                var strURLResult = MakeRequest(Properties.Settings.Default.URLConfig + Properties.Settings.Default.URLNiceAPI, "GET", strQueryBusiness, null, token);

                if (!string.IsNullOrEmpty(strURLResult))
                {
                    var converter = new ExpandoObjectConverter();
                    data = JsonConvert.DeserializeObject<GetBusinessUnits>(strURLResult, converter);
                }
            }
            catch (Exception ex)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("GetBusiness_Unit " + ex.Message, "Error");
            }
            return data;
        }
        /// <summary>
        /// Reads a configuration document from the URLConfig host for the given tenant. It is sent
        /// without a token, so it can be called before GetToken. tenantid is appended to the query
        /// without URL encoding, so it must already be safe for a query string.
        /// </summary>
        public CXOneConfiguration GetCXOneConfiguration(string tenantid)
        {
            CXOneConfiguration data = new CXOneConfiguration();
            
            try
            {
                string strQueryCXOneConfiguration = ".well-known/cxone-configuration?tenantId=" + tenantid;


                // Passing "" as the token makes MakeRequest skip the Authorization header, because
                // it only adds one for a non-empty token.
                var strURLResult = MakeRequest(Properties.Settings.Default.URLConfig, "GET", strQueryCXOneConfiguration, null, "");

                if (!string.IsNullOrEmpty(strURLResult))
                {
                    var converter = new ExpandoObjectConverter();
                    data = JsonConvert.DeserializeObject<CXOneConfiguration>(strURLResult, converter);
                }
            }
            catch (Exception ex)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("CXOneConfiguration " + ex.Message, "Error");
            }
            return data;
        }
        /// <summary>
        /// Central sender for every call except the token request. It returns the body text for
        /// status 200, 202 or 304, an empty string for 204, for any other status and for any
        /// exception, and the reason phrase itself when a failing status carries the text "Invalid
        /// state". Callers cannot tell a 204 from a failure by the return value alone; only the log
        /// shows the difference. The call blocks the caller's thread until the server answers.
        /// </summary>
        private string MakeRequest(string _apiBaseUri, string httpMethod, string route, string postParams = null, string token = null, string tipo = "Bearer")
        {
            // ServicePointManager.SecurityProtocol is a process-wide static, so this assignment
            // forces TLS 1.2 for every connection the process opens afterwards, not only for this
            // request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            string strContent = "";
            // A placeholder response is created up front so the catch and finally blocks can read
            // and dispose it even when SendAsync never returns one. Its defaults, status OK and no
            // content, are what the error log shows in that case, not a real server reply.
            HttpResponseMessage response = new HttpResponseMessage();
            System.Net.Http.HttpClient client = null;
            try
            {
                client = new System.Net.Http.HttpClient();

                var handler = new HttpClientHandler();
                client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
                if (!string.IsNullOrEmpty(Properties.Settings.Default.ProxyIP))
                {
                   
                    handler = new HttpClientHandler
                    {
                        Proxy = new WebProxy(string.Format("{0}:{1}", Properties.Settings.Default.ProxyIP, Properties.Settings.Default.ProxyPort), false), 
                        PreAuthenticate = true,
                        UseDefaultCredentials = false
                    };

                    // With ProxyIP set, the request goes through a new client built on a handler
                    // whose proxy address is "ProxyIP:ProxyPort", with PreAuthenticate on and
                    // default credentials off. Only this replacement client is disposed in the
                    // finally block.
                    client = new System.Net.Http.HttpClient(handler);
                    
                }
                client.DefaultRequestHeaders.Accept.Clear();

                var httpRequestMessage = new HttpRequestMessage(
                                      new HttpMethod(httpMethod),
                                      _apiBaseUri + "/" + route);

                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                // A body is attached only for non-empty postParams, as UTF-8 JSON; callers that
                // pass null send a request with no content.
                if (!string.IsNullOrEmpty(postParams))
                    httpRequestMessage.Content = new System.Net.Http.StringContent(postParams, Encoding.UTF8, "application/json");

                // The header value is tipo, a space, then the token. Every call in this class
                // leaves tipo at its default, so the header is always of the form "Bearer
                // <token>".
                if (!string.IsNullOrEmpty(token))
                {
                    httpRequestMessage.Headers.Add("Authorization", tipo + " " + token);
                }


                // Waiting on .Result blocks until the reply arrives and wraps any failure in an
                // AggregateException; the underlying cause, such as an HttpRequestException and
                // the socket or web error beneath it, sits one or two levels down, which is why
                // the catch logs two levels of InnerException.
                response = client.SendAsync(httpRequestMessage).Result;




                // Only 200, 202, 204 and 304 count as success; anything else, including other 2xx
                // codes such as 201, is logged here and leaves strContent empty unless the check
                // below applies.
                if (response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.Accepted && response.StatusCode != HttpStatusCode.NoContent && response.StatusCode != HttpStatusCode.NotModified)
                {
                    VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("MakeRequest route [" + route + "] StatusCode [" + response.StatusCode.ToString()+"] [" + response.ReasonPhrase + "]", "Error");
                    // This is the only way a failure reaches the caller as text: MakecallAgent
                    // looks for the same "Invalid state" substring in the returned string. If the
                    // reason phrase were null, IndexOf would throw, the catch would log it, and
                    // the result would stay empty.
                    if (response.ReasonPhrase.IndexOf("Invalid state") >= 0)
                    {
                        strContent = response.ReasonPhrase;
                    }
                }
                else
                {
                  
                    if (response.StatusCode != HttpStatusCode.NoContent)
                    {
                        // A 204 has no body to read, so it is skipped and the method returns ""
                        // for it, the same value it returns for failures.
                        strContent = response.Content.ReadAsStringAsync().Result;
                    }

                }
            }
            catch (Exception ex)
            {
                // The request route is logged, but the token and the base address are not.
                // response may still be the placeholder here, so its status and headers describe
                // the empty initial message whenever the exception came from SendAsync itself.
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("MakeRequest route [" + route + "] Message [" + ex.Message + "] InnerException [" + ex.InnerException?.Message + "] InnerException [" + ex.InnerException?.InnerException?.Message + 
                    "] StatusCode [" + response.StatusCode.ToString() + "] ReasonPhrase [" + response.ReasonPhrase + "] Headers [" + response.Headers?.ToString() + "] Content [" + response.Content?.ToString() +"]", "Error");

            }
            finally
            {
                // Disposing here releases the response stream and the client's connections after
                // each call, because no client is reused between calls.
                response.Dispose();
                client?.Dispose();
            }
            return strContent;
        }
        /// <summary>
        /// Requests an access token with a form-encoded password grant and returns the raw JSON
        /// reply for GetToken to parse. It shares MakeRequest's success rules and empty-string
        /// failure result, but its httpMethod and token are the only arguments that change the
        /// request; route appears only in the log text. The value passed as token is sent after a
        /// hard-coded "Basic " prefix.
        /// </summary>
        private string MakeRequestToken(string _apiBaseUri, string httpMethod, string route, string postParams = null, string token = null, string tipo = "Bearer")
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            string strContent = "";
            HttpResponseMessage response = new HttpResponseMessage();
            System.Net.Http.HttpClient client = null;
            try
            {
                client = new System.Net.Http.HttpClient();

                var handler = new HttpClientHandler();
                client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
                if (!string.IsNullOrEmpty(Properties.Settings.Default.ProxyIP))
                {
                  
                    handler = new HttpClientHandler
                    {
                        Proxy = new WebProxy(string.Format("{0}:{1}", Properties.Settings.Default.ProxyIP, Properties.Settings.Default.ProxyPort), false), 
                        PreAuthenticate = true,
                        UseDefaultCredentials = false
                    };

                    client = new System.Net.Http.HttpClient(handler);
                }
                client.DefaultRequestHeaders.Accept.Clear();

                // The request goes to _apiBaseUri exactly as given, with nothing appended, so the
                // caller must pass the complete token URL.
                var httpRequestMessage = new HttpRequestMessage(
                                        new HttpMethod(httpMethod),
                                        _apiBaseUri);

                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/x-www-form-urlencoded"));

                // Whatever the caller passes as token is placed after "Basic " unchanged, so it
                // must already be the encoded credential string expected by that scheme.
                httpRequestMessage.Headers.Add("Authorization", "Basic " + token);
                httpRequestMessage.Headers.Add("Accept", "application/x-www-form-urlencoded");
              
                // FormUrlEncodedContent encodes each pair and sets the form content type; the
                // username and password come from the accessKeyId and accessKeySecret settings on
                // every call, not from the caller.
                httpRequestMessage.Content = new FormUrlEncodedContent(new Dictionary<string, string> {
                                                                        {"grant_type", "password"},
                                                                        {"username", Properties.Settings.Default.accessKeyId},
                                                                        {"password", Properties.Settings.Default.accessKeySecret}});


                response = client.SendAsync(httpRequestMessage).Result;




                // Same accepted set as MakeRequest; on any other status the reply body is not
                // read, and the method returns "", which makes GetToken return "" as well.
                if (response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.Accepted && response.StatusCode != HttpStatusCode.NoContent && response.StatusCode != HttpStatusCode.NotModified)
                {
                    VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("MakeRequestToken route [" + route + "] StatusCode [" + response.StatusCode.ToString() + "] [" + response.ReasonPhrase + "]", "Error");
                }
                else
                {

                    if (response.StatusCode != HttpStatusCode.NoContent)
                    {
                        strContent = response.Content.ReadAsStringAsync().Result;
                    }

                }
            }
            catch (Exception ex)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("MakeRequestToken route [" + route + "] Message [" + ex.Message + "] InnerException [" + ex.InnerException?.Message + "] InnerException [" + ex.InnerException?.InnerException?.Message +
                    "] StatusCode [" + response.StatusCode.ToString() + "] ReasonPhrase [" + response.ReasonPhrase + "] Headers [" + response.Headers?.ToString() + "] Content [" + response.Content?.ToString() + "]", "Error");

            }
            finally
            {
                response.Dispose();
                client?.Dispose();
            }
            return strContent;
        }
        /// <summary>
        /// Lists agents from the "agents" route under api_endpoint. An empty or failed reply yields
        /// the blank ListAgents created first, so callers should not assume the returned list has
        /// been filled.
        /// </summary>
        public ListAgents GetAllAgents(string token)
        {
            ListAgents data = new ListAgents();
            
            try
            {
                string strQueryAgents = "agents";
                
                //*** GET ALL AGENTS ***
                var strURLResult = MakeRequest(api_endpoint, "GET", strQueryAgents, null, token);

                if (!string.IsNullOrEmpty(strURLResult))
                {
                    var converter = new ExpandoObjectConverter();
                    data = JsonConvert.DeserializeObject<ListAgents>(strURLResult, converter);
                }
            }
            catch (Exception ex)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("GetAllAgents " + ex.Message, "Error");
            }
            return data;
        }
        /// <summary>
        /// The single-agent route returns the same list-shaped JSON as GetAllAgents, so it is read
        /// as ListAgents and the first entry is taken. If the list is missing or empty, the
        /// indexing throws, the catch logs it with the agent id, and the caller gets the blank
        /// Agent built at the start.
        /// </summary>
        public Agent GetAgent(string token, string agentid)
        {
            Agent data = new Agent();
            try
            {
                string strQueryAgents = "agents/" + agentid;

                var strURLResult = MakeRequest(api_endpoint, "GET", strQueryAgents, null, token);

                if (!string.IsNullOrEmpty(strURLResult))
                {
                    var converter = new ExpandoObjectConverter();
                    ListAgents dato = JsonConvert.DeserializeObject<ListAgents>(strURLResult, converter);

                    // Only the first element is used; any further entries in the reply are
                    // dropped.
                    data = dato.agents[0];
                }
            }
            catch (Exception ex)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("GetAgent [" + agentid + "] " + ex.Message, "Error");
            }
            return data;
        }

        /// <summary>
        /// Builds the same host as GetCampaignSkills and asks for one security profile by id. A
        /// blank securityProfile comes back on an empty reply or an exception, and the id is
        /// included in the error log to tell calls apart.
        /// </summary>
        public securityProfile GetSecurityProfile(string token, string securityProfileId)
        {
            securityProfile data = new securityProfile();

            try
            {
                // The host comes from the URLNiceAPIHost setting rather than from api_endpoint.
                string strNiceURLAPI = Properties.Settings.Default.URLNiceAPIHost + Properties.Settings.Default.URLNiceAPInew;
                string strQuerySecurityProfile = "security-profiles/" + securityProfileId;

                var strURLResult = MakeRequest(strNiceURLAPI, "GET", strQuerySecurityProfile, null, token);

                if (!string.IsNullOrEmpty(strURLResult))
                {
                    var converter = new ExpandoObjectConverter();
                    data = JsonConvert.DeserializeObject<securityProfile>(strURLResult, converter);
                }
            }
            catch (Exception ex)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("GetSecurityProfile [" + securityProfileId + "] " + ex.Message, "Error");
            }
            return data;
        }
        /// <summary>
        /// Uses the URLNiceAPIHost plus URLNiceAPInew base, like GetSecurityProfile; for campaignId
        /// "7" the route is "campaigns/7/skills". A failed call returns the blank campaignSkills
        /// object.
        /// </summary>
        public campaignSkills GetCampaignSkills(string token, string campaignId)
        {
            campaignSkills data = new campaignSkills();

            try
            {
                string strNiceURLAPI = Properties.Settings.Default.URLNiceAPIHost + Properties.Settings.Default.URLNiceAPInew;
                string strQueryCampaignSkills = "campaigns/" + campaignId + "/skills";

                var strURLResult = MakeRequest(strNiceURLAPI, "GET", strQueryCampaignSkills, null, token);

                if (!string.IsNullOrEmpty(strURLResult))
                {
                    var converter = new ExpandoObjectConverter();
                    data = JsonConvert.DeserializeObject<campaignSkills>(strURLResult, converter);
                }
            }
            catch (Exception ex)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("GetCampaignSkills [" + campaignId + "] " + ex.Message, "Error");
            }
            return data;
        }
        /// <summary>
        /// Opens or joins an agent session with a POST and returns its id, which the session
        /// methods below put into their "agent-sessions/{id}/..." routes. The id defaults to "" so
        /// that an empty reply or any exception returns an empty string; the Debug log line is
        /// written even when it is empty.
        /// </summary>
        public string GetAgentSessionId(string token, string asAgentId)
        {
            SessionID data = new SessionID();
            // Set before the request so the Debug log and the return value have "" to fall back on
            // when the body is empty.
            data.sessionid = "";
            try
            {
                string strQuerySessionId = "agent-sessions/join?asAgentId=" + asAgentId;
                //*** HTTP REQUEST GET A SESSION ID ***
                var strURLResult = MakeRequest(api_endpoint, "POST", strQuerySessionId, null, token);

                if (!string.IsNullOrEmpty(strURLResult))
                {
                    var converter = new ExpandoObjectConverter();
                    data = JsonConvert.DeserializeObject<SessionID>(strURLResult, converter);

                }
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("GetAgentSessionId [" + data.sessionid + "]", "Debug");
            }
            catch (Exception ex)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("GetAgentSessionId " + ex.Message, "Error");
            }
            return data.sessionid;
        }
        /// <summary>
        /// Long-polls the session for its next event with a 60-second server-side timeout, then
        /// deserializes the reply into NextEvent. SessionId goes into the route; stragentid and
        /// strsessionid are used only to tag the log lines. sessionId starts as "" so a failed poll
        /// returns an object whose sessionId is empty rather than null.
        /// </summary>
        public NextEvent GetNextEvent(string token, string SessionId,string stragentid, string strsessionid)
        {
            NextEvent data = new NextEvent();
            data.sessionId = "";
            try
            {
                //  agent-sessions/{sessionId}/get-next-event
                string strURLNext = "agent-sessions/" + SessionId + "/get-next-event?timeout=60";

                // MakeRequest blocks here for up to the 60 seconds the route asks the server to
                // wait, so this method should not run on a thread that has to stay responsive.
                var strURLResult = MakeRequest(api_endpoint, "GET", strURLNext, null, token);

                string strSessionShort = "";
                // Both log lines are written on thread-pool tasks so logging does not delay the
                // return; this one, though labelled as the outgoing request, is queued only after
                // the reply has arrived. Exceptions inside either task do not reach this method's
                // catch, and the two tasks may write their lines in either order.
                System.Threading.Tasks.Task.Run(() => {
                    // The log tag keeps only the text after the first "id=". For "abc?id=42",
                    // IndexOf gives 4, so Substring(7, 9 - 7) yields "42". A string that starts
                    // with "id=" or lacks it leaves the tag empty, because the check is greater
                    // than zero.
                    if (strsessionid.IndexOf("id=") > 0)
                        strSessionShort = strsessionid.Substring(strsessionid.IndexOf("id=") + 3, strsessionid.Length - (strsessionid.IndexOf("id=") + 3));
                    VelreRaLog.LogAESMsg.LogMessageToFile("[" + stragentid + "-" + strSessionShort + "] GetNextEvent >> [" + api_endpoint + strURLNext + "]", "Debug");
                });

                if (!string.IsNullOrEmpty(strURLResult))
                {
                    var converter = new ExpandoObjectConverter();
                    data = JsonConvert.DeserializeObject<NextEvent>(strURLResult, converter);
                }
                // The second task assigns the same captured strSessionShort again, computing it
                // from the same input, so both tasks end up with the same tag value.
                System.Threading.Tasks.Task.Run(() => {
                    if (strsessionid.IndexOf("id=") > 0)
                        strSessionShort = strsessionid.Substring(strsessionid.IndexOf("id=") + 3, strsessionid.Length - (strsessionid.IndexOf("id=") + 3));

                    VelreRaLog.LogAESMsg.LogMessageToFile("[" + stragentid + "-" + strSessionShort + "] GetNextEvent << Request SessionId [" + SessionId + "] Response [" + strURLResult + "]", "Debug");
                
                });
            }
            catch (Exception ex)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("GetNextEvent " + ex.Message, "Error");
            }
            return data;
        }

        /// <summary>
        /// Asks only for active codes. With no team id the route is
        /// "unavailable-codes?activeOnly=true"; with one it is put under that team. A blank
        /// lstunavailableCodes is returned on an empty reply or an exception.
        /// </summary>
        public lstunavailableCodes GetUnavailableCodes(string token, string strteamid = "")
        {
            lstunavailableCodes data = new lstunavailableCodes();

            try
            {
                string strURLGetUnavailableCodes = "unavailable-codes?activeOnly=true";
                if (!string.IsNullOrEmpty(strteamid))
                {
                    // Prefixing keeps the existing query string at the end; for strteamid "5" the
                    // route becomes "teams/5/unavailable-codes?activeOnly=true".
                    strURLGetUnavailableCodes = "teams/" + strteamid + "/" + strURLGetUnavailableCodes;
                }
                var strURLResult = MakeRequest(api_endpoint, "GET", strURLGetUnavailableCodes, null, token);

                if (!string.IsNullOrEmpty(strURLResult))
                {
                    var converter = new ExpandoObjectConverter();
                    data = JsonConvert.DeserializeObject<lstunavailableCodes>(strURLResult, converter);
                }
            }
            catch (Exception ex)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("GetUnavailableCodes " + ex.Message, "Error");
            }
            return data;
        }
        /// <summary>
        /// Reads the dispositions for one skill from "skills/{skillid}/dispositions"; those ids are
        /// what Disposition below sends as primaryDispositionId. An empty or failed reply yields
        /// the blank Dispositions.
        /// </summary>
        public Dispositions GetDispositions(string token, string skillid)
        {
            Dispositions data = new Dispositions();
            
            try
            {
                string strQueryDispositions = "skills/" + skillid + "/dispositions";
                                                                    //*** GET REASONS ***
                var strURLResult = MakeRequest(api_endpoint, "GET", strQueryDispositions, null, token);


              

                if (!string.IsNullOrEmpty(strURLResult))
                {
                    var converter = new ExpandoObjectConverter();
                    data = JsonConvert.DeserializeObject<Dispositions>(strURLResult, converter);
                }
            }
            catch (Exception ex)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("GetDispositions " + ex.Message, "Error");
            }
            return data;
        }
        /// <summary>
        /// Requests a state change for the session through the query string. result becomes true
        /// whenever no exception escapes, and because MakeRequest catches its own errors and
        /// returns "", a rejected or failed request still returns true here; only the log shows the
        /// failure.
        /// </summary>
        public bool ChangeState(string token, string SessionId, string state, string reason)
        {
            bool result = false;
            
            try
            {
                // state and reason go into the URL without encoding, and reason is added only when
                // non-empty; with state "A" and reason "B" the route is
                // "agent-sessions/S/state?state=A&reason=B".
                string strQueryState = "agent-sessions/" + SessionId + "/state?state=" + state;
                if (!string.IsNullOrEmpty(reason))
                {
                    strQueryState = strQueryState + "&reason=" + reason;
                }
                var strURLResult = MakeRequest(api_endpoint, "POST", strQueryState, null, token);

                if (!string.IsNullOrEmpty(strURLResult))
                {
                }
                result = true;
            }
            catch (Exception ex)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("ChangeState " + ex.Message, "Error");
            }
            return result;
        }
        /// <summary>
        /// Posts to the session's dial-skill route with the skill id as a query parameter. As with
        /// ChangeState, true means only that no exception escaped, since MakeRequest reports
        /// failures as an empty string rather than by throwing.
        /// </summary>
        public bool MakecallSkill(string token, string SessionId, string SkillId)
        {
            //*** HTTP REQUEST MAKECALLSKILL ***
            bool result = false;
            try
            {
                //dial-skill
                string strURLMakecallSkill = "agent-sessions/" + SessionId + "/dial-skill?skillid=" + SkillId;

                var strURLResult = MakeRequest(api_endpoint, "POST", strURLMakecallSkill, null, token);
                if (!string.IsNullOrEmpty(strURLResult))
                {
                }
                result = true;
            }
            catch (Exception ex)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("MakecallSkill " + ex.Message, "Error");
            }
            return result;
        }
        /// <summary>
        /// Unlike the other call methods, this one returns a result that depends on the reply. true
        /// needs a non-empty body without "Invalid state", while an empty reply gives false. An
        /// empty reply comes from a 204, any other failing status or an exception in MakeRequest. A
        /// failing status whose reason phrase contains "Invalid state" comes back as that phrase,
        /// which the check below turns into false. Note that the error log uses the "MakecallSkill"
        /// prefix.
        /// </summary>
        public bool MakecallAgent(string token, string SessionId, string agentId, string parentContactId)
        {
            bool result = false;
            try
            {
                //dial-agent
                string strpostdata = "{\r\n  \"targetAgentId\": \"" + agentId + "\",\r\n  \"parentContactId\": \"" + parentContactId + "\"\r\n}";

                // The JSON body above is built by string concatenation, so agentId and
                // parentContactId are inserted as raw text and must not contain quotes or
                // backslashes.
                string strURLMakecallAgent = "agent-sessions/" + SessionId + "/dial-agent";


                var strURLResult = MakeRequest(api_endpoint, "POST", strURLMakecallAgent, strpostdata, token);
                if (!string.IsNullOrEmpty(strURLResult))
                {
                    // MakeRequest returns the reason phrase for a failing status that mentions
                    // "Invalid state"; detecting that text here is how this method tells the
                    // caller the dial was refused.
                    if (strURLResult.IndexOf("Invalid state") >= 0)
                    {
                        result = false;
                    }
                    else
                    {
                        result = true;
                    }

                }
            }
            catch (Exception ex)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("MakecallSkill " + ex.Message, "Error");
            }
            return result;
        }

        /// <summary>
        /// Dials a phone number from the session with a JSON body posted to dial-phone. result is
        /// true whenever no exception escapes, whatever the server answered.
        /// </summary>
        public bool Makecall(string token, string SessionId,string skillId, string toAddress, string parentContactId="")
        {
            //*** HTTP REQUEST MAKECALL ***
            bool result = false;
            try
            {
                string strURLMakecall = "agent-sessions/" + SessionId + "/dial-phone";


                // phoneNumber is quoted but skillId is written bare, so skillId must be numeric
                // text; for skillId "123" and toAddress "5550100" the body is {"phoneNumber":
                // "5550100","skillId":123}.
                string strPostData = "{\"phoneNumber\": \""+ toAddress + "\",\"skillId\":"+ skillId + "}";

                var strURLResult = MakeRequest(api_endpoint, "POST", strURLMakecall, strPostData, token);
                if (!string.IsNullOrEmpty(strURLResult))
                {
               
                }
                result = true;
            }
            catch (Exception ex)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("Makecall " + ex.Message, "Error");
            }
            return result;
        }
        /// <summary>
        /// Sends up to nine parameters to an interaction's signal route. Every parameter is
        /// URL-encoded and always present, so unused ones go out empty, as in
        /// "p1=x&amp;p2=&amp;p3=...". ContactId is placed in the path without encoding. Returns
        /// true whenever no exception escapes.
        /// </summary>
        public bool Signal(string token, string ContactId = "", string strp1="", string strp2 = "", string strp3 = "", string strp4 = "", string strp5 = "", string strp6 = "", string strp7 = "", string strp8 = "", string strp9 = "")
        {
            bool result = false;
            try
            {
                // WebUtility.UrlEncode turns spaces into "+" and escapes reserved characters; for
                // strp1 "a b&c" the query carries "p1=a+b%26c".
                string strURLSignal = "interactions/" + ContactId + "/signal?p1=" + WebUtility.UrlEncode(strp1) + "&p2=" + WebUtility.UrlEncode(strp2) + "&p3=" + WebUtility.UrlEncode(strp3) + "&p4=" + WebUtility.UrlEncode(strp4) + "&p5=" + WebUtility.UrlEncode(strp5) + "&p6=" + WebUtility.UrlEncode(strp6) + "&p7=" + WebUtility.UrlEncode(strp7) + "&p8=" + WebUtility.UrlEncode(strp8) + "&p9=" + WebUtility.UrlEncode(strp9);

                var strURLResult = MakeRequest(api_endpoint, "POST", strURLSignal, null, token);
                if (!string.IsNullOrEmpty(strURLResult))
                {
                  
                }
                result = true;
            }
            catch (Exception ex)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("Signal " + ex.Message, "Error");
            }
            return result;
        }
        /// <summary>
        /// Posts with no body to the session's conference-calls route; the route names no contact,
        /// so the server decides which calls are joined. Returns true whenever no exception
        /// escapes.
        /// </summary>
        public bool Conferencecall(string token, string SessionId)
        {
            bool result = false;
            try
            {
                string strRoute = "agent-sessions/" + SessionId + "/interactions/conference-calls";

                var strURLResult = MakeRequest(api_endpoint, "POST", strRoute, null, token);
                if (!string.IsNullOrEmpty(strURLResult))
                {

                }
                result = true;
            }
            catch (Exception ex)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("Conferencecall " + ex.Message, "Error");
            }
            return result;
        }

        /// <summary>
        /// Accepts a consult for one interaction in the session. The route carries both ids, and
        /// the result is true whenever no exception escapes.
        /// </summary>
        public bool AcceptConsult(string token, string SessionId, string ContactId)
        {
            bool result = false;
            try
            {
                string strRoute = "agent-sessions/" + SessionId + "/interactions/" + ContactId + "/accept-consult";

                var strURLResult = MakeRequest(api_endpoint, "POST", strRoute, null, token);
                if (!string.IsNullOrEmpty(strURLResult))
                {
                }
                result = true;
            }
            catch (Exception ex)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("AcceptConsult " + ex.Message, "Error");
            }
            return result;
        }
        /// <summary>
        /// Sends DTMF tones for the session, taking tone duration and spacing from the
        /// toneDurationMS and toneSpacingMS settings rather than from the caller. Returns true
        /// whenever no exception escapes.
        /// </summary>
        public bool SendDtmf(string token, string SessionId, string dtmfSequence)
        {
            bool result = false;
            try
            {
                // dtmfSequence is appended without URL encoding, while the two settings are
                // formatted with their default ToString; with sequence "123", 100 and 50 the query
                // reads "dtmfSequence=123&toneDurationMS=100&toneSpacingMS=50".
                string strRoute = "agent-sessions/" + SessionId + "/send-dtmf?dtmfSequence=" + dtmfSequence + "&toneDurationMS=" + Properties.Settings.Default.toneDurationMS + "&toneSpacingMS=" + Properties.Settings.Default.toneSpacingMS;

                var strURLResult = MakeRequest(api_endpoint, "POST", strRoute, null, token);
                if (!string.IsNullOrEmpty(strURLResult))
                {
                }
                result = true;
            }
            catch (Exception ex)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("AcceptConsult " + ex.Message, "Error");
            }
            return result;
        }
        /// <summary>
        /// Posts with no body to the session's transfer-calls route, naming no contact, so the
        /// server picks the calls to transfer. Returns true whenever no exception escapes.
        /// </summary>
        public bool TransferCall(string token, string SessionId)
        {
            bool result = false;
            try
            {
                string strRoute = "agent-sessions/" + SessionId + "/interactions/transfer-calls";

                var strURLResult = MakeRequest(api_endpoint, "POST", strRoute, null, token);
                if (!string.IsNullOrEmpty(strURLResult))
                { }
                result = true;
            }
            catch (Exception ex)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("TransferCall " + ex.Message, "Error");
            }
            return result;
        }
        /// <summary>
        /// Ends one interaction by posting to its "end" route; EndChat uses the same route as its
        /// last step. Returns true whenever no exception escapes, whatever the server answered.
        /// </summary>
        public bool Hangup(string token, string SessionId, string ContactId)
        {
            bool result = false;
            try
            {
                string strRoute = "agent-sessions/" + SessionId + "/interactions/" + ContactId + "/end";

                var strURLResult = MakeRequest(api_endpoint, "POST", strRoute, null, token);
                if (!string.IsNullOrEmpty(strURLResult))
                {
                }
                result = true;
            }
            catch (Exception ex)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("Hangup " + ex.Message, "Error");
            }
            return result;
        }
        /// <summary>
        /// Accepts an interaction by posting to its "accept" route, the same route AcceptChat uses.
        /// The result is true whenever no exception escapes.
        /// </summary>
        public bool Answer(string token, string SessionId, string ContactId)
        {
            bool result = false;
            try
            {
                string strRoute = "agent-sessions/" + SessionId + "/interactions/" + ContactId + "/accept";

                var strURLResult = MakeRequest(api_endpoint, "POST", strRoute, null, token);
                if (!string.IsNullOrEmpty(strURLResult))
                {
                }
                result = true;
            }
            catch (Exception ex)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("Hangup " + ex.Message, "Error");
            }
            return result;
        }
        /// <summary>
        /// Puts one interaction on hold; resume below posts to the matching "resume" route for the
        /// same ids. Returns true whenever no exception escapes.
        /// </summary>
        public bool Hold(string token, string SessionId, string ContactId)
        {
            bool result = false;
            try
            {
                string strRoute = "agent-sessions/" + SessionId + "/interactions/" + ContactId + "/hold";

                var strURLResult = MakeRequest(api_endpoint, "POST", strRoute, null, token);
                if (!string.IsNullOrEmpty(strURLResult))
                {
                }
                result = true;
            }
            catch (Exception ex)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("Hangup " + ex.Message, "Error");
            }
            return result;
        }
        /// <summary>
        /// Takes one interaction off hold through its "resume" route. The result is true whenever
        /// no exception escapes.
        /// </summary>
        public bool resume(string token, string SessionId, string ContactId)
        {
            bool result = false;
            try
            {
                string strRoute = "agent-sessions/" + SessionId + "/interactions/" + ContactId + "/resume";

                var strURLResult = MakeRequest(api_endpoint, "POST", strRoute, null, token);
                if (!string.IsNullOrEmpty(strURLResult))
                {
                }
                result = true;
            }
            catch (Exception ex)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("Hangup " + ex.Message, "Error");
            }
            return result;
        }
        /// <summary>
        /// Logs an agent out by agent id rather than session id, using the "agents/{id}/logout"
        /// route under api_endpoint. Returns true whenever no exception escapes.
        /// </summary>
        public bool Logout(string token, string agentid)
        {
            bool result = false;
            try
            {
                string strRoute = "agents/" + agentid + "/logout";

                var strURLResult = MakeRequest(api_endpoint, "POST", strRoute, null, token);
                if (!string.IsNullOrEmpty(strURLResult))
                {
                }
                result = true;
            }
            catch (Exception ex)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("Logout " + ex.Message, "Error");
            }
            return result;
        }
        /// <summary>
        /// Reads the historical transcript of a contact into HistoricalChatTranscript. A Debug line
        /// with the contact id is written after the call, whether or not the reply had content. An
        /// empty or failed reply gives the blank object.
        /// </summary>
        public HistoricalChatTranscript GetHistoricalChatTranscript(string token, string ContactId)
        {
            HistoricalChatTranscript data = new HistoricalChatTranscript();
            
            try
            {
                string strQueryTranscript = "contacts/" + ContactId + "/historical-chat-transcript";
                var strURLResult = MakeRequest(api_endpoint, "GET", strQueryTranscript, null, token);

                if (!string.IsNullOrEmpty(strURLResult))
                {
                    var converter = new ExpandoObjectConverter();
                    data = JsonConvert.DeserializeObject<HistoricalChatTranscript>(strURLResult, converter);
                }
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("GetHistoricalChatTranscript ContactId [" + ContactId + "]", "Debug");
            }
            catch (Exception ex)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("GetHistoricalChatTranscript " + ex.Message, "Error");
            }
            return data;
        }
        /// <summary>
        /// Differs from GetHistoricalChatTranscript only in the "chat-transcript" route and its log
        /// text; both replies are read into the same HistoricalChatTranscript type, so that type
        /// must fit either shape.
        /// </summary>
        public HistoricalChatTranscript GetChatTranscript(string token, string ContactId)
        {
            HistoricalChatTranscript data = new HistoricalChatTranscript();
            
            try
            {
                string strQueryTranscript = "contacts/" + ContactId + "/chat-transcript";
                var strURLResult = MakeRequest(api_endpoint, "GET", strQueryTranscript, null, token);

                if (!string.IsNullOrEmpty(strURLResult))
                {
                    var converter = new ExpandoObjectConverter();
                    data = JsonConvert.DeserializeObject<HistoricalChatTranscript>(strURLResult, converter);
                }
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("GetChatTranscript << [" + ContactId + "]", "Debug");
            }
            catch (Exception ex)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("GetChatTranscript " + ex.Message, "Error");
            }
            return data;
        }
        /// <summary>
        /// Posts to the same "accept" route as Answer; the reply is not inspected, so true means
        /// only that no exception escaped.
        /// </summary>
        public bool AcceptChat(string token, string SessionId, string ContactId)
        {
            //*** HTTP REQUEST AcceptChat ***
            bool result = false;
            try
            {
                string strRoute = "agent-sessions/" + SessionId + "/interactions/" + ContactId + "/accept";

                var strURLResult = MakeRequest(api_endpoint, "POST", strRoute, null, token);
                result = true;
            }
            catch (Exception ex)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("AcceptChat " + ex.Message, "Error");
            }
            return result;
        }
        /// <summary>
        /// Sends chat text in two ordered requests. The interaction is activated first, then the
        /// text is posted. Because MakeRequest does not throw on failure, the second request is
        /// sent even if activation failed, and the method still returns true.
        /// </summary>
        public bool SendChat(string token, string SessionId, string ContactId, string strText)
        {
            bool result = false;
            try
            {
                string strRoute = "agent-sessions/" + SessionId + "/interactions/" + ContactId + "/activate";

                //*** HTTP REQUEST ACTIVATE CONTACT ***
                var strURLResult = MakeRequest(api_endpoint, "POST", strRoute, null, token);

                // strText goes into the query string without encoding, so characters such as "&",
                // "#" or spaces in the message change how the server reads the URL.
                strRoute = "agent-sessions/" + SessionId + "/interactions/" + ContactId + "/send-chat-text?chatText=" + strText;

                //*** HTTP REQUEST POST CHATMESSAGE ***
                 strURLResult = MakeRequest(api_endpoint, "POST", strRoute, null, token);
                result = true;
            }
            catch (Exception ex)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("SendChat " + ex.Message, "Error");
            }
            return result;
        }
        /// <summary>
        /// Ends a chat in up to three ordered requests: activate the interaction, optionally attach
        /// the reason as custom data, then end it. None of the replies changes the outcome, so true
        /// means only that no exception escaped. The error log uses the "SendChat" prefix.
        /// </summary>
        public bool EndChat(string token, string SessionId, string ContactId, string reason = "")
        {
            bool result = false;
            try
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("\tEndChat ContactId [" + ContactId + "] reason [" + reason + "]", "Debug");

                string strRoute = "agent-sessions/" + SessionId + "/interactions/" + ContactId + "/activate";

                //*** HTTP REQUEST ACTIVATE CONTACT ***
                var strURLResult = MakeRequest(api_endpoint, "POST", strRoute, null, token);
                    if (!string.IsNullOrEmpty(reason))
                    {
                        // The reason is posted before the end request so it reaches the
                        // interaction while it is still open; with reason "X" the query reads
                        // "data=p5=X", unencoded.
                        strRoute = "agent-sessions/" + SessionId + "/interactions/" + ContactId + "/custom-data?data=p5=" + reason;

                        var strURLResult2 = MakeRequest(api_endpoint, "POST", strRoute, null, token);
                        VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("\tTimeout API custom-data Result " + strURLResult2, "Debug");
                    }


                    // This is the same "end" route Hangup uses; it runs last so the activation and
                    // custom-data requests above reach the interaction first.
                    strRoute = "agent-sessions/" + SessionId + "/interactions/" + ContactId + "/end";

                    strURLResult = MakeRequest(api_endpoint, "POST", strRoute, null, token);
                result = true;
            }
            catch (Exception ex)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("SendChat " + ex.Message, "Error");
            }
            return result;
        }

        /// <summary>
        /// Activates the chat interaction, then asks for it to be transferred to targetSkillId, in
        /// that order. The second request is sent whatever the first returned, and the method
        /// returns true whenever no exception escapes.
        /// </summary>
        public bool TransferChatSkill(string token, string SessionId, string ContactId, string targetSkillId)
        {
            bool result = false;
            try
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("\tTransferChatSkill ContactId [" + ContactId + "] targetSkillId [" + targetSkillId + "]", "Debug");
                string strRoute = "agent-sessions/" + SessionId + "/interactions/" + ContactId + "/activate";

                //*** HTTP REQUEST ACTIVATE CONTACT ***
                var strURLResult = MakeRequest(api_endpoint, "POST", strRoute, null, token);
                    strRoute = "agent-sessions/" + SessionId + "/interactions/" + ContactId + "/transfer-chat-to-skill?targetSkillId=" + targetSkillId;

                     strURLResult = MakeRequest(api_endpoint, "POST", strRoute, null, token);
                result = true;
            }
            catch (Exception ex)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("TransferChatSkill " + ex.Message, "Error");
            }
            return result;
        }
        /// <summary>
        /// Posts the chosen disposition for an interaction as a JSON body; the ids come from
        /// GetDispositions. The reply is not inspected, so true means only that no exception
        /// escaped.
        /// </summary>
        public bool Disposition(string token, string SessionId, string ContactId, string DispositionId)
        {
            bool result = false;
            try
            {
                // DispositionId is written into the JSON unquoted, so it must be numeric text; for
                // "42" the body is {"primaryDispositionId": 42}.
                string strpostdata = "{\"primaryDispositionId\": " + DispositionId + "}";

                string strRoute = "agent-sessions/" + SessionId + "/interactions/" + ContactId + "/disposition";

                var strURLResult = MakeRequest(api_endpoint, "POST", strRoute, strpostdata, token);

                result = true;
            }
            catch (Exception ex)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("Disposition " + ex.Message, "Error");
            }
            return result;
        }

        /// <summary>
        /// Unmutes the session's agent phone, the counterpart of Mute below. No contact id is
        /// involved, and true is returned whenever no exception escapes.
        /// </summary>
        public bool UnMute(string token, string SessionId)
        {
            bool result = false;
            try
            {
                string strRoute = "agent-sessions/" + SessionId + "/agent-phone/unmute";

                var strURLResult = MakeRequest(api_endpoint, "POST", strRoute, null, token);
                if (!string.IsNullOrEmpty(strURLResult))
                {
                    
                }
                result = true;
            }
            catch (Exception ex)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("UnMute " + ex.Message, "Error");
            }
            return result;
        }

        /// <summary>
        /// Mutes the session's agent phone through "agent-phone/mute"; like UnMute it acts on the
        /// session rather than a single interaction and returns true whenever no exception escapes.
        /// </summary>
        public bool Mute(string token, string SessionId)
        { 
            bool result = false;
            try
            {
                string strRoute = "agent-sessions/" + SessionId + "/agent-phone/mute";

                var strURLResult = MakeRequest(api_endpoint, "POST", strRoute, null, token);
                if (!string.IsNullOrEmpty(strURLResult))
                {
                    
                }
                result = true;
            }
            catch (Exception ex)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("Mute " + ex.Message, "Error");
            }
            return result;
        }
        /// <summary>
        /// Lists all skills, asking the server for a fixed set of fields. Under C# overload rules a
        /// call with a token and one string binds here rather than to the agent overload below,
        /// because that one would need its media default filled in.
        /// </summary>
        public Skills GetSkills(string token, string Skill = "")
        {
            Skills data = new Skills();
            
            try
            {
                string strQuerySkills = "skills?fields=skillId,skillName,mediatypeid,mediaTypeName,isOutbound";
                //*** GET SKILLS ***
                var strURLResult = MakeRequest(api_endpoint, "GET", strQuerySkills, null, token);

                if (!string.IsNullOrEmpty(strURLResult))
                {
                    var converter = new ExpandoObjectConverter();
                    data = JsonConvert.DeserializeObject<Skills>(strURLResult, converter);
                }
            }
            catch (Exception ex)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("GetSkills " + ex.Message, "Error");
            }
            return data;
        }
        /// <summary>
        /// Reads one skill by id, with the id placed in the path and a fixed field list in the
        /// query string. An empty or failed reply returns the blank Skill.
        /// </summary>
        public Skill GetSkill(string token, string Skill = "")
        {
            Skill data = new Skill();
            
            try
            {
                string strQuerySkills = "skills/" + Skill + "?fields=skillId,skillName,mediaTypeId, mediaTypeName,isOutbound";
                //*** GET SKILLS ***
                var strURLResult = MakeRequest(api_endpoint, "GET", strQuerySkills, null, token);

                if (!string.IsNullOrEmpty(strURLResult))
                {
                    var converter = new ExpandoObjectConverter();
                    data = JsonConvert.DeserializeObject<Skill>(strURLResult, converter);
                }
            }
            catch (Exception ex)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("GetSkill " + ex.Message, "Error");
            }
            return data;
        }
        /// <summary>
        /// Lists the skills assigned to one agent. Reaching this overload takes all three
        /// arguments, since a two-argument call resolves to the Skills overload above. The route
        /// starts with "/", so the URL built by MakeRequest contains "//" between the base and
        /// "agents".
        /// </summary>
        public AgentSkillAssignment GetSkills(string token, string agentid, string media = "4")
        {
            AgentSkillAssignment data = new AgentSkillAssignment();

            try
            {
                string strQuerySkills = "/agents/" + agentid + "/skills?fields=skillId,skillName,mediatypeid,mediaTypeName,isOutbound";
                //*** GET SKILLS ***
                var strURLResult = MakeRequest(api_endpoint, "GET", strQuerySkills, null, token);

                if (!string.IsNullOrEmpty(strURLResult))
                {
                    var converter = new ExpandoObjectConverter();
                    data = JsonConvert.DeserializeObject<AgentSkillAssignment>(strURLResult, converter);
                }
            }
            catch (Exception ex)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("GetSkills Agent" + ex.Message, "Error");
            }
            return data;
        }
        /// <summary>
        /// Lists all address books. A call with only a token binds to this overload rather than to
        /// the agent one below, because that one would need its default argument filled in.
        /// </summary>
        public AddressBooks GetAddressBooks(string token)
        {
            AddressBooks data = new AddressBooks();

            try
            {
                string strQueryAddressBooks = "address-books";
                var strURLResult = MakeRequest(api_endpoint, "GET", strQueryAddressBooks, null, token);

                if (!string.IsNullOrEmpty(strURLResult))
                {
                    var converter = new ExpandoObjectConverter();
                    data = JsonConvert.DeserializeObject<AddressBooks>(strURLResult, converter);
                }
            }
            catch (Exception ex)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("AddressBooks " + ex.Message, "Error");
            }
            return data;
        }
        /// <summary>
        /// Reads the entries of one address book into AddressBookDetail; an empty or failed reply
        /// returns the blank object.
        /// </summary>
        public AddressBookDetail GetAddressBookDetail(string token, string AddressBookID)
        {
            AddressBookDetail data = new AddressBookDetail();

            try
            {
                string strQueryAddressBooks = "address-books/" + AddressBookID + "/entries";
                var strURLResult = MakeRequest(api_endpoint, "GET", strQueryAddressBooks, null, token);

                if (!string.IsNullOrEmpty(strURLResult))
                {
                    var converter = new ExpandoObjectConverter();
                    data = JsonConvert.DeserializeObject<AddressBookDetail>(strURLResult, converter);
                }
            }
            catch (Exception ex)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("GetAddressBookDetail " + ex.Message, "Error");
            }
            return data;
        }

        /// <summary>
        /// Reads the address books visible to one agent with their entries included, so no separate
        /// GetAddressBookDetail call is needed per book. Passing an empty agent id still sends
        /// "agents//address-books...".
        /// </summary>
        public AddressBooks GetAddressBooks(string token, string stragentId = "")
        {
            AddressBooks data = new AddressBooks();

            try
            {
                string strQueryAddressBooks = "agents/" + stragentId + "/address-books?includeEntries=true";
                var strURLResult = MakeRequest(api_endpoint, "GET", strQueryAddressBooks, null, token);

                if (!string.IsNullOrEmpty(strURLResult))
                {
                    var converter = new ExpandoObjectConverter();
                    data = JsonConvert.DeserializeObject<AddressBooks>(strURLResult, converter);
                }
            }
            catch (Exception ex)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("AddressBooks " + ex.Message, "Error");
            }
            return data;
        }
        /// <summary>
        /// Polls the same get-next-event route as GetNextEvent but reads the reply into
        /// chatMessages. chatSession starts as "" so a failed poll returns an empty value instead
        /// of null. Only one log task is queued, after the reply has been parsed, and it tags the
        /// line from strsessionid the same way GetNextEvent does.
        /// </summary>
        public chatMessages GetNextMessages(string token, string SessionId, string stragentid, string strsessionid)
        {
            chatMessages data = new chatMessages();
            data.chatSession = "";
            try
            {
                string strURLNext = "agent-sessions/" + SessionId + "/get-next-event?timeout=60";

                var strURLResult = MakeRequest(api_endpoint, "GET", strURLNext, null, token);

                if (!string.IsNullOrEmpty(strURLResult))
                {
                    var converter = new ExpandoObjectConverter();
                    data = JsonConvert.DeserializeObject<chatMessages>(strURLResult, converter);
                    
                }
                string strSessionShort = "";
                System.Threading.Tasks.Task.Run(() => {
                    if (strsessionid.IndexOf("id=") > 0)
                        strSessionShort = strsessionid.Substring(strsessionid.IndexOf("id=") + 3, strsessionid.Length - (strsessionid.IndexOf("id=") + 3));
                    VelreRaLog.LogAESMsg.LogMessageToFile("[" + stragentid + "-" + strSessionShort + "] GetNextMessages [" + strURLResult + "]", "Debug");
                
                });
            }
            catch (Exception ex)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("GetNextMessages " + ex.Message, "Error");
            }
            return data;
        }
        /// <summary>
        /// Reads the workflow list from the fixed route "workflow-data/list/1" into Workflow; an
        /// empty or failed reply returns the blank object.
        /// </summary>
        public Workflow GetWorkflows(string token)
        {
            Workflow data = new Workflow();

            try
            {
                string strQueryWorkflows = "workflow-data/list/1";
                var strURLResult = MakeRequest(api_endpoint, "GET", strQueryWorkflows, null, token);

                if (!string.IsNullOrEmpty(strURLResult))
                {
                    var converter = new ExpandoObjectConverter();
                    data = JsonConvert.DeserializeObject<Workflow>(strURLResult, converter);
                }
            }
            catch (Exception ex)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("GetWorkflows " + ex.Message, "Error");
            }
            return data;
        }
        /// <summary>
        /// Reads the standard OpenID Connect discovery document under the URLConfig host and
        /// returns its token_endpoint, the URL a password-grant POST like MakeRequestToken's is
        /// sent to. No token is sent, and any failure returns an empty string.
        /// </summary>
        public string GetTokenEndPoint()
        {
            string strtoken_endpoint = "";
            try
            {
                string strURLConfig = ".well-known/openid-configuration";
                var strURLResult = MakeRequest(Properties.Settings.Default.URLConfig, "GET", strURLConfig);
                if (!string.IsNullOrEmpty(strURLResult))
                {
                    var converter = new ExpandoObjectConverter();
                    NiceConfiguration data = JsonConvert.DeserializeObject<NiceConfiguration>(strURLResult, converter);
                    strtoken_endpoint = data.token_endpoint;
                }
            }
            catch (Exception ex)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("GetTokenEndPoint " + ex.Message, "Error");
            }
            return strtoken_endpoint;
        }
        /// <summary>
        /// Turns an "hh:mm:ss" string into seconds and returns 0 for null or empty input. If a part
        /// is missing or not a number, the catch logs the input and 0 is returned, because res is
        /// assigned only after all three parts parse.
        /// </summary>
        public int fnConvertHorarioSegundos(string strTimein)
        {
            int res = 0;
            if (string.IsNullOrEmpty(strTimein))
            {
                return res;
            }
            else
            {
                try
                {
                    string strTime = strTimein;

                    // Only the first three parts are read; "01:02:03:99" still gives 3723, while
                    // "01:02" throws on the missing third part and ends in the catch.
                    string[] iniciosegundos = strTime.Split(':');


                    int hh = Convert.ToInt32(iniciosegundos[0]);
                    int mm = Convert.ToInt32(iniciosegundos[1]);
                    int ss = Convert.ToInt32(iniciosegundos[2]);

                    // For "01:02:03", 1*3600 + 2*60 + 3 = 3723.
                    res = (((hh * 3600) + (mm * 60)) + ss);
                }
                catch (Exception ex)
                {

                    VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("fnConvertSegundos [" + strTimein + "] " + ex.Message, "Error");
                }
            }
            return res;
        }
        /// <summary>
        /// Turns an ISO 8601 style duration such as "P1DT2H3M4.6S" into whole seconds, rounding on
        /// the first fractional digit. Days, hours and minutes are each cut off the front of the
        /// string in turn, then whole seconds are taken from what is left. Null or empty input
        /// gives 0; any parse failure is logged and also gives 0. For that example the result is
        /// 86400 + 7200 + 180 + 5 = 93785.
        /// </summary>
        public int fnConvertSegundos(string strTimein)
        {
            int res = 0;
            if (string.IsNullOrEmpty(strTimein))
            {
                return res;
            }
            else
            {
                try
                {
                    string strTime = strTimein;

                    // Every "P" and "T" is removed, so "P1DT2H3M4.6S" becomes "1D2H3M4.6S" and the
                    // unit letters alone mark the parts.
                    strTime = strTime.Replace("P", "");
                    strTime = strTime.Replace("T", "");
                    string strmilisegundos = "0";
                    // Only the first digit after the dot decides rounding: "4.6S" carries 1 and
                    // "4.4S" carries 0. A dot at the very end makes Substring throw, which the
                    // catch turns into a result of 0.
                    if (strTimein.IndexOf(".") >= 0)
                    {
                        strmilisegundos = strTimein.Substring(strTimein.IndexOf(".") + 1, 1);
                        if (Convert.ToInt32(strmilisegundos) > 4)
                            strmilisegundos = "1";
                        else
                            strmilisegundos = "0";
                    }
                    

                    string[] iniciosegundos, hourParts, minuteParts;

                    int dd = 0;
                    int hh = 0;
                    int m = 0;
                    // At this point seconds holds only the rounding carry, 0 or 1. The whole
                    // seconds parsed below are added to it, so by the time the total is computed
                    // it holds the full seconds count.
                    int seconds = Convert.ToInt32(strmilisegundos);


                    // The check requires at least one character before the letter. For
                    // "1D2H3M4.6S", dd is 1 and the string becomes "2H3M4.6S".
                    if (strTime.IndexOf("D") > 0)
                    {
                        iniciosegundos = strTime.Split('D');
                        // Replace removes every occurrence of the prefix plus "D", not only the
                        // first one.
                        strTime = strTime.Replace(iniciosegundos[0] + "D", "");
                        if(!string.IsNullOrEmpty(iniciosegundos[0]))
                            dd = Convert.ToInt32(iniciosegundos[0]);
                    }
                        

                    // Same cut as for days; "2H3M4.6S" gives hh 2 and leaves "3M4.6S".
                    if (strTime.IndexOf("H") > 0)
                    {
                        hourParts = strTime.Split('H');
                        strTime = strTime.Replace(hourParts[0] + "H", "");
                        if (!string.IsNullOrEmpty(hourParts[0])) hh = Convert.ToInt32(hourParts[0]);
                    }
                        

                    // When minutes are present, seconds are read from the text after "M": "3M4.6S"
                    // gives m 3, then "4.6" is trimmed to "4" and added to the carry, so seconds
                    // is 5. "3M" alone leaves an empty tail and adds nothing.
                    if (strTime.IndexOf("M") > 0)
                    {
                        minuteParts = strTime.Split('M');
                        if (!string.IsNullOrEmpty(minuteParts[0])) m = Convert.ToInt32(minuteParts[0]);

                        // The "S" is stripped and the fraction cut off so Convert.ToInt32 sees
                        // only whole seconds; the rounding carry was already taken from the
                        // original string.
                        minuteParts[1] = minuteParts[1].Replace("S", "");
                        if (minuteParts[1].IndexOf(".") >= 0)
                        {
                            minuteParts[1] = minuteParts[1].Substring(0, minuteParts[1].IndexOf("."));
                        }
                        if (!string.IsNullOrEmpty(minuteParts[1])) seconds = seconds + Convert.ToInt32(minuteParts[1]);

                    }
                    else if (strTime.IndexOf("S") > 0)
                    {
                        // Reached only when no "M" remains. For "PT4.5S" the text is "4.5S", which
                        // gives "4" plus a carry of 1, so the result is 5.
                        iniciosegundos = strTime.Split('S');
                        if (iniciosegundos[0].IndexOf(".") >= 0)
                        {
                            iniciosegundos[0] = iniciosegundos[0].Substring(0, iniciosegundos[0].IndexOf("."));
                        }
                        if (!string.IsNullOrEmpty(iniciosegundos[0])) seconds = seconds + Convert.ToInt32(iniciosegundos[0]);
                    }

                    // Days count 86400 seconds and hours 3600. There is no month or year part, so
                    // a "Y" in the input or an "M" before the "T" is not handled.
                    res = ((dd * 86400)  + (hh * 3600) + (m * 60) + seconds);
                }
                catch (Exception ex)
                {

                    VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("fnConvertSegundos [" + strTimein +"] "+ ex.Message, "Error");
                }
            }
            return res;
        }

    }


}
