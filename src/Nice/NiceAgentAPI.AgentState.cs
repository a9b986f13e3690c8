/*
 * Handles agent login, logout, ready and pause against a remote agent API reached through
 * NiceFunctions, with each call building a new client, fetching a fresh token and answering with a
 * Jsonreturn string whose code is "0" on success and "-1" on failure or exception. ctilogin must
 * run first, because it fills the shared fields AgentID, FullName, PauseReasons and
 * ActiveSessionId that the other methods read. Login also records the session in the database and
 * starts the event and keep-alive timers, while logout resets the state fields, pushes a toolbar
 * update and removes the session record.
 */
using VelreRa.DB;
using log4net;
using System;
using System.Diagnostics;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Timers;

namespace VelreRa.Nice
{
    public partial class NiceAgentAPI
    {
        /// <summary>
        /// Finds the agent whose user name matches input.username, loads the team's pause reasons,
        /// gets an active session id and, only if one comes back, starts monitoring.
        /// </summary>
        public string ctilogin(dynamic input)
        {
            var type = "";
            string json = "";

            try
            {
                type = input.type;
                UserName = input.username;
                // AgentID is cleared so that when no agent matches it stays empty and the check
                // after the loop rejects the login.
                AgentID = "";

                json = "";
                var nice = new NiceFunctions(api_endpoint);
                var token = nice.GetToken(token_endpoint);
                ListAgents listAgents = nice.GetAllAgents(token);

                // The loop never breaks, so if several agents match, the last one's id and name
                // are kept.
                foreach (Agent nAgent in listAgents.agents)
                {
                    if (!String.IsNullOrEmpty(nAgent.userName))
                    {
                        // The whole user name, or its part before "@", must equal UserName.
                        if (nAgent.userName == UserName || nAgent.userName.Split('@')[0] == UserName)
                        {
                            AgentID = nAgent.agentId.ToString();
                            FullName = nAgent.firstName + " " + nAgent.lastName;
                        }
                    }
                }

                if (String.IsNullOrEmpty(AgentID))
                {
                    json = Jsonreturn("-1", type + " - AgentID:" + UserName + " Erro Logando Agente", type);
                    return json;
                }

                // The pause reasons sent after login are the agent's team's.
                var teamPauseReasons = Newtonsoft.Json.Linq.JObject.Parse(getteampausereason(input))["PauseReasons"];
                // If the parsed object has no "PauseReasons" key, PauseReasons keeps whatever
                // value it held before.
                if (teamPauseReasons != null) PauseReasons = teamPauseReasons.ToString(Newtonsoft.Json.Formatting.None);

                // An empty session id is treated as a failed login and is logged as a license
                // error in the else branch.
                ActiveSessionId = nice.GetAgentSessionId(token, AgentID);

                log(type + ">> AgentID [" + AgentID + "] SessionId [" + ActiveSessionId + "]", "Debug");

                if (!String.IsNullOrEmpty(ActiveSessionId))
                {
                    isRunning = true;
                    // The database insert runs on a background task that is not awaited, so the
                    // success reply does not wait for it or report its failure.
                    Task.Factory.StartNew(() =>
                    {
                        objDB.SessionAdd(AgentID, SessionID, CTI, ActiveSessionId);
                    });
                    json = Jsonreturn("0", type + " - AgentID:" + AgentID, type);

                    // With AutoReset off, this one-second timer calls CXOneEvents a single time
                    // unless it is enabled again.
                    atimerevt = new System.Timers.Timer(1000);
                    atimerevt.Elapsed += new ElapsedEventHandler(CXOneEvents);
                    atimerevt.AutoReset = false;
                    atimerevt.Enabled = true;

                    isRunning = true;

                    if (Properties.Settings.Default.OnResetApplicationSession)
                    {
                        // The ten-second keep-alive timer repeats and is created only when the
                        // OnResetApplicationSession setting is on.
                        atimerkeep = new System.Timers.Timer(10000);
                        atimerkeep.Elapsed += new ElapsedEventHandler(HandleTimerevt);
                        atimerkeep.AutoReset = true;
                        atimerkeep.Enabled = true;
                        isRunning = true;
                    }
                }
                else
                {
                    // Without a session the session record is removed in the background and "-1"
                    // is returned.
                    isRunning = false;
                    log(type + " Erro Logando Agente [" + AgentID + "] - License", "Debug");
                    json = Jsonreturn("-1", type + " - AgentID:" + AgentID + " Erro Logando Agente", type);
                    Task.Factory.StartNew(() =>
                    {
                        objDB.SessionRemove(AgentID, SessionID, CTI);
                    });
                }
                return json;
            }
            catch (Exception ex)
            {
                log(type + " Erro de inicio de monitoracao " + ex.Message, "Debug");
                return Jsonreturn("-1", type + " Erro de inicio monitoracao " + ex.Message, type);
            }
        }

        public string ctilogout(dynamic input)
        {
            var type = "";

            try
            {
                type = input.type;

                log(type + ">> AgentID [" + AgentID + "] SessionId [" + ActiveSessionId + "]", "Debug");

                // The state fields are reset before ToolbarDisplay runs, so the toolbar it builds
                // shows the agent as logged off.
                loggedOnState = "false";
                agentState = "Undefined";
                workMode = "Undefined";
                talkState = "Undefined";

                var sendcanbuttons = ToolbarDisplay();
                // The toolbar message and the database removal both run on tasks that are not
                // awaited, so they can finish after the reply is returned.
                Task.Run(() =>
                {
                    log(sendcanbuttons, "Debug");
                    callback.Send(CreateMessage(sendcanbuttons));
                });

                Task.Run(() =>
                {
                    objDB.SessionRemove(AgentID, SessionID, CTI);
                });

                // Monitoring is marked stopped before the remote logout, so the local state stays
                // stopped even if that call fails.
                isRunning = false;

                var service = new NiceFunctions(api_endpoint);
                var token = service.GetToken(token_endpoint);

                var jContent = "";
                // The reply depends only on the remote logout result, because the local cleanup
                // has already been started.
                if (service.Logout(token, AgentID))
                {
                    jContent = Jsonreturn("0", type + " - AgentID:" + AgentID, type);
                }
                else
                {
                    jContent = Jsonreturn("-1", type + " - AgentID:" + AgentID + "Error ", type);
                }

                return jContent;
            }
            catch (Exception ex)
            {
                // The session record is also removed when an exception is thrown, so a failed
                // logout still clears it.
                Task.Factory.StartNew(() =>
                {
                    objDB.SessionRemove(AgentID, SessionID, CTI);
                });
                log(type + " Erro finalizando " + ex.Message, "Debug");
                return Jsonreturn("-1", type + " Erro finalizando monitoramento " + ex.Message, type);
            }
        }

        public string ctiready(dynamic input)
        {
            var type = "";
            string json = "";

            try
            {
                // The reason code is cleared because the Available state is sent with an empty
                // reason.
                reasonCode = "";

                type = input.type;

                log(type + ">> AgentID [" + AgentID + "] SessionId [" + ActiveSessionId + "]", "Debug");

                var service = new NiceFunctions(api_endpoint);
                var token = service.GetToken(token_endpoint);

                // The state change uses ActiveSessionId from ctilogin, so calling this before a
                // successful login sends an empty session id.
                if (service.ChangeState(token, ActiveSessionId, "Available", ""))
                {
                    json = Jsonreturn("0", type + " - AgentID:" + AgentID, type);
                }
                else
                {
                    json = Jsonreturn("-1", type + " - AgentID:" + AgentID + "Error ", type);
                }
            }
            catch (Exception ex)
            {
                log(type + " Erro: " + ex.Message, "Debug");
                json = Jsonreturn("-1", type + " Erro: " + ex.Message, type);
            }

            return json;
        }

        public string ctipause(dynamic input)
        {
            var type = "";
            string json = "";

            try
            {
                type = input.type;

                log(type + ">> AgentID [" + AgentID + "] Pause reason [" + input.reasonID + "]", "Debug");

                // reasonCode is stored before the remote call, so it keeps the new reason even
                // when the state change fails.
                reasonCode = input.reasonID;

                var service = new NiceFunctions(api_endpoint);
                var token = service.GetToken(token_endpoint);

                // The pause is sent as the Unavailable state, with input.reasonID passed as the
                // reason.
                if (service.ChangeState(token, ActiveSessionId, "Unavailable", input.reasonID))
                {
                    json = Jsonreturn("0", type + " - AgentID:" + AgentID + " Pause Reason: " + input.reasonID, type);
                }
                else
                {
                    json = Jsonreturn("-1", type + " - AgentID:" + AgentID + "Error ", type);
                    log(type + " - AgentID:" + AgentID + " Erro Not Ready Agente", "Debug");
                }
            }
            catch (Exception ex)
            {
                log(type + " Erro: " + ex.Message, "Debug");
                json = Jsonreturn("-1", type + " Erro: " + ex.Message, type);
            }

            return json;
        }
    }
}
