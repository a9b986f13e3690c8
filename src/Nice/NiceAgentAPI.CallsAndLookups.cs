/*
 * Handles agent call-control and lookup requests for the Nice platform as one part of
 * NiceAgentAPI. Each public method reads its fields from a dynamic input, creates a new
 * NiceFunctions for api_endpoint and gets a token from token_endpoint. It then runs one or more
 * NiceFunctions operations against the shared ActiveSessionId, ContactId and AgentID, which must
 * already hold the agent's current values. Call-control methods wrap a boolean outcome with
 * Jsonreturn, "0" for success and "-1" for failure. Lookup methods build their own JSON with a
 * fixed reply type such as OnGetSkills. Exceptions raised inside each try block are logged at
 * "Debug" and turned into a "-1" Jsonreturn that carries the message.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using static VelreRa.VelreRaLog.BeldevelCTIServiceLog.LogWS;
using System.Dynamic;
using Newtonsoft.Json;

namespace VelreRa.Nice
{
    public partial class NiceAgentAPI
    {
        #region Nice

        // Realiza a resposta da chamada em dialogo nomeadamente confirmação ou rejeição
        public string ctianswer( dynamic input)
        {
            // Starts empty so the catch block can still build its log line and reply if reading
            // input.type throws before type is set.
            string type = "";
            string response = "";

            try
            {
                type = input.type;

                // A fresh NiceFunctions and token are created on every request. Nothing here keeps
                // the token between calls.
                NiceFunctions objNiceFunctions = new NiceFunctions(api_endpoint);
                string token_nice = objNiceFunctions.GetToken(token_endpoint);
                // Answers using the shared ActiveSessionId and ContactId, not values from the
                // input. Both must be set before this request arrives.
                if (objNiceFunctions.Answer(token_nice, ActiveSessionId, ContactId))
                {
                    response = Jsonreturn("0", type + " - AgentID:" + AgentID, type);
                }
                else
                {
                    // The failure text puts "Error " straight after the agent id with no
                    // separator, so the reply reads like "answer - AgentID:123Error ".
                    response = Jsonreturn("-1", type + " - AgentID:" + AgentID + "Error ", type);
                }
                return response;
            }
            catch (Exception Exc)
            {
                log(type + " Erro: " + Exc.Message, "Debug");
                return Jsonreturn("-1", type + " Erro: " + Exc.Message, type);
            }
        }

        // Recebe o pedido de chamada de consulta com o numero de destino passado por parametro
        public string cticonsultationcall(dynamic input)
        {
            string type = "";
            string destination = "";
            string response;
            try
            {
                string UUI = "";
                // Walks the input as key/value pairs. The "as string" cast turns any value that is
                // not a string into null. Until the "type" key has been read, the per-entry log
                // line starts with an empty type.
                foreach (KeyValuePair<string, object> entry in input)
                {
                    // get the current entry value as a string
                    string entryValue = entry.Value as string;
                    // printing the key of the entry
                    log(type + ">> key [" + entry.Key + "] value [" + entryValue + "] ", "Debug");
                    if (entry.Key == "type")
                        type = entryValue;
                    if (entry.Key == "toaddress")
                        destination = entryValue;
                    if (entry.Key == "UUI")
                        UUI = entryValue;
                }
                // Only logs the values it parsed and returns a "-1" result that carries the
                // destination. No NiceFunctions call is made on this path.
                log("Error " + type + " - Destination " + destination, "Debug");
                response = Jsonreturn("-1", type + " - Destination " + destination, type);
                return response;
            }
            catch (Exception Exc)
            {
                log(type + " Erro: " + Exc.Message, "Debug");
                return Jsonreturn("-1", type + " Erro: " + Exc.Message, type);
            }
        }

        // Realiza a transferendia de chamada para o numero que é passado por parametro no json
        public string ctitransfercall(dynamic input)
        {
            string type = "";
            string response = "";

            try
            {
                type = input.type;
                string toaddress = input.toaddress;

                // The transfer runs in three steps: hold the current contact, dial toaddress from
                // the same session, then transfer. Changing the order would try to transfer before
                // a second leg exists.
                NiceFunctions objNiceFunctions = new NiceFunctions(api_endpoint);
                string token_nice = objNiceFunctions.GetToken(token_endpoint);
                objNiceFunctions.Hold(token_nice, ActiveSessionId, ContactId);
                objNiceFunctions.MakecallSkill(token_nice, ActiveSessionId, toaddress);
                // Only TransferCall's return value decides the reply. The results of Hold and
                // MakecallSkill do not affect it.
                if (objNiceFunctions.TransferCall(token_nice, ActiveSessionId))
                {
                    response = Jsonreturn("0", type + " - AgentID:" + AgentID, type);
                }
                else
                {
                    response = Jsonreturn("-1", type + " - AgentID:" + AgentID + "Error ", type);
                }

                return response;
            }
            catch (Exception Exc)
            {
                log(type + " Erro: " + Exc.Message, "Debug");
                return Jsonreturn("-1", type + " Erro: " + Exc.Message, type);
            }
        }
        // Aceita a chamada em consulta que chega ao agente passando por parametro o contactid recebido
        public string ctiacceptconsult(dynamic input)
        {
            string type = "";
            string contactid = "";
            string response = "";
            try
            {
                // Collects contactid from the input. If the key is absent, contactid stays empty
                // and that empty value is passed to AcceptConsult.
                foreach (KeyValuePair<string, object> entry in input)
                {
                    // get the current entry value as a string
                    string entryValue = entry.Value as string;
                    // printing the key of the entry
                    log(type + ">> key [" + entry.Key + "] value [" + entryValue + "] ", "Debug");
                    if (entry.Key == "type")
                        type = entryValue;
                    if (entry.Key == "contactid")
                        contactid = entryValue;
                }

                // Replaces whatever type the loop found with the value read directly from the
                // dynamic input.
                type = input.type;

                log(type + ">> SessionId [" + ActiveSessionId + "]", "Debug");

                NiceFunctions objNiceFunctions = new NiceFunctions(api_endpoint);
                string token_nice = objNiceFunctions.GetToken(token_endpoint);
                // Uses the contactid from the request, not the shared ContactId, because the
                // consult contact is a different contact from the one already held in the session.
                if (objNiceFunctions.AcceptConsult(token_nice, ActiveSessionId, contactid))
                {
                    response = Jsonreturn("0", type + " - AgentID:" + AgentID, type);
                }
                else
                {
                    response = Jsonreturn("-1", type + " - AgentID:" + AgentID + "Error ", type);
                }

                return response;
            }
            catch (Exception Exc)
            {
                log(type + ">> SessionId [" + ActiveSessionId + "] Erro: " + Exc.Message, "Debug");
                return Jsonreturn("-1", type + " Erro: " + Exc.Message, type);
            }
        }
        // Envia DTMF para a sessão ativa do agente
        public string ctisenddtmf(dynamic input)
        {
            string type = "";
            string response = "";
            try
            {
                string dtmfSequence = "";
                // Picks out "dtmfsequence". If it is missing, an empty sequence is sent.
                foreach (KeyValuePair<string, object> entry in input)
                {
                    // get the current entry value as a string
                    string entryValue = entry.Value as string;
                    // printing the key of the entry
                    log(type + ">> key [" + entry.Key + "] value [" + entryValue + "] ", "Debug");
                    if (entry.Key == "type")
                        type = entryValue;
                    if (entry.Key == "dtmfsequence")
                        dtmfSequence = entryValue;
                }
                type = input.type;

                log(type + ">> SessionId [" + ActiveSessionId + "]", "Debug");
                NiceFunctions objNiceFunctions = new NiceFunctions(api_endpoint);
                string token_nice = objNiceFunctions.GetToken(token_endpoint);
                if (objNiceFunctions.SendDtmf(token_nice, ActiveSessionId, dtmfSequence))
                {
                    response = Jsonreturn("0", type + " - AgentID:" + AgentID, type);
                }
                else
                {
                    response = Jsonreturn("-1", type + " - AgentID:" + AgentID + "Error ", type);
                }

                return response;
            }
            catch (Exception Exc)
            {
                log(type + ">> SessionId [" + ActiveSessionId + "] Erro: " + Exc.Message, "Debug");
                return Jsonreturn("-1", type + " Erro: " + Exc.Message, type);
            }
        }
        // Realiza a conferência a três na sessão ativa do agente
        public string cticonference(dynamic input)
        {
            string type = "";
            try
            {
                type = input.type;

                log(type + ">> SessionId [" + ActiveSessionId + "]", "Debug");
                NiceFunctions objNiceFunctions = new NiceFunctions(api_endpoint);
                string token_nice = objNiceFunctions.GetToken(token_endpoint);
                string response = "";
                // Conferencing needs only the session id. The contacts to join are taken to be the
                // ones already present in ActiveSessionId.
                if (objNiceFunctions.Conferencecall(token_nice, ActiveSessionId))
                {
                    response = Jsonreturn("0", type + " - AgentID:" + AgentID, type);
                }
                else
                {
                    response = Jsonreturn("-1", type + " - AgentID:" + AgentID + "Error ", type);
                }

                return response;
            }
            catch (Exception Exc)
            {
                log(type + ">> SessionId [" + ActiveSessionId + "] Erro: " + Exc.Message, "Debug");
                return Jsonreturn("-1", type + " Erro: " + Exc.Message, type);
            }
        }
        // Recupera a listagem de Skills do Agente na plataforma
        public string getskills(dynamic input)
        {
            string type = "";

            try
            {
                string byagent="";

                foreach (KeyValuePair<string, object> entry in input)
                {
                    // get the current entry value as a string
                    string entryValue = entry.Value as string;
                    // printing the key of the entry
                    LogMessageToFile(type + ">> key [" + entry.Key + "] value [" + entryValue + "] ", "Debug");
                    if (entry.Key == "type")
                        type = entryValue;
                    if (entry.Key == "byagent")
                        byagent = entryValue;
                }

                NiceFunctions objNiceFunctions = new NiceFunctions(api_endpoint);
                string token_nice = objNiceFunctions.GetToken(token_endpoint);


                string campaignSkillList = "";

                // result counts each added skill in totalRecords. Only result.skills is written to
                // the reply.
                campaignSkills result = new campaignSkills();
                result.skills = new List<Skill>();
                // A non-empty byagent returns only the skills assigned to this agent. Otherwise
                // the skill set is derived from the campaigns the agent's security profile allows.
                if (!string.IsNullOrEmpty(byagent))
                {
                    // The shape of the reply is set by its agentSkillAssignments collection, which
                    // the loop below reads.
                    var agentSkillAssignments = objNiceFunctions.GetSkills(token_nice, AgentID,"4");
                    foreach (Skill skill in agentSkillAssignments.agentSkillAssignments)
                    {
                        result.totalRecords++;
                        result.skills.Add(skill);
                    }
                }
                else { 
                   // The agent record supplies profileId. The security profile's data restrictions
                   // then decide which campaigns, and so which skills, are visible.
                   Agent agent = objNiceFunctions.GetAgent(token_nice, AgentID);
                   securityProfile profile = objNiceFunctions.GetSecurityProfile(token_nice, agent.profileId.ToString());
                   foreach (DataRestriction dataRestriction in profile.dataRestrictions)
                   {
                        // Only restrictions whose entity type name contains "Campaigns" are used.
                        // IndexOf here is case-sensitive.
                        if (dataRestriction.dataRoleEntityTypeName.IndexOf("Campaigns") >= 0)
                        {
                            // An accessibility type containing "all" adds every skill from an
                            // unfiltered GetSkills call. If several such restrictions exist, the
                            // full list is added once for each of them.
                            if (dataRestriction.accessibilityType.IndexOf("all") >= 0)
                            {
                                Skills AllSkills = objNiceFunctions.GetSkills(token_nice, "");
                                foreach (Skill skill in AllSkills.skills)
                                {
                                    result.totalRecords++;
                                    result.skills.Add(skill);
                                }
                            }
                            else
                            {
                                // For each permitted campaign id, the campaign's skills are listed
                                // and each one is fetched again in full with GetSkill. For
                                // example, two campaigns with 3 and 2 skills cost 5 GetSkill calls
                                // and add 5 entries. A skill shared by both campaigns appears
                                // twice, because nothing removes duplicates.
                                foreach (int entityid in dataRestriction.entityIds)
                                {
                                    campaignSkills skills = objNiceFunctions.GetCampaignSkills(token_nice, entityid.ToString());
                                    foreach (Skill skill in skills.skills)
                                    {
                                        Skill skillDetail = objNiceFunctions.GetSkill(token_nice, skill.skillId.ToString());
                                        result.totalRecords++;
                                        result.skills.Add(skillDetail);
                                    }
                                }
                            }
                        }
                   }
                }
                // Transform skill list.

                var skill_list = Newtonsoft.Json.JsonConvert.SerializeObject(result.skills);
                // Builds the reply by hand as
                // {"type":"OnGetSkills","byagent":"...","Skills":[...]}. Only the skill list goes
                // through the JSON serializer; byagent is inserted as the raw string.
                campaignSkillList = "{\"type\":\"OnGetSkills\",\"byagent\":\"" + byagent + "\",\"Skills\":" + skill_list + "}";
                return campaignSkillList;
            }
            catch (Exception Exc)
            {
                log(type + ">> SessionId [" + ActiveSessionId + "] Erro: " + Exc.Message, "Debug");
                return Jsonreturn("-1", type + " Erro: " + Exc.Message, type);
            }

        }
        // Recupera a listagem de razões de pausa configuradas na equipa do agente na plataforma Nice
        public string getteampausereason(dynamic input)
        {
            string type = "";
            try
            {
                type = input.type;

                log(type + ">> SessionId [" + ActiveSessionId + "]", "Debug");

                NiceFunctions objNiceFunctions = new NiceFunctions(api_endpoint);
                string token_nice = objNiceFunctions.GetToken(token_endpoint);
                Agent agent = objNiceFunctions.GetAgent(token_nice, AgentID);
                // Pause reasons are set per team, so the agent is looked up first to find its
                // teamId.
                string teamid = agent.teamId.ToString();
                lstunavailableCodes codes = objNiceFunctions.GetUnavailableCodes(token_nice, teamid);
                string pauseReasons = "";
                foreach (UnavailableCode code in codes.unavailableCodes)
                {
                    // Leaves out the code whose name, in upper case, equals "DISPONIVEL", so the
                    // comparison ignores case. Every other unavailable code is treated as a pause
                    // reason.
                    if (code.outStateName.ToUpper() != "DISPONIVEL")
                    {
                        // Each entry is appended with a trailing comma. The reason id is written
                        // as a JSON string, not a number.
                        pauseReasons = pauseReasons + "{\"reason\":\"" + code.outStateName + "\",\"id\":\"" + code.outStateId.ToString() + "\"},";
                    }
                }
                // Removes the final comma. When no codes pass the filter the string stays empty
                // and the result becomes "[]". For example, codes "Almoco" (5) and "Disponivel"
                // (1) give [{"reason":"Almoco","id":"5"}].
                if (pauseReasons.Length > 0)
                {
                    pauseReasons = pauseReasons.Substring(0, pauseReasons.Length - 1);
                }
                pauseReasons = "[" + pauseReasons + "]";
                string teamPauseReasons = "{\"type\":\"OnGetTeamPauseReason\",\"PauseReasons\":" + pauseReasons + "}";
                return teamPauseReasons;
            }
            catch (Exception Exc)
            {
                log(type + ">> SessionId [" + ActiveSessionId + "] Erro: " + Exc.Message, "Debug");
                return Jsonreturn("-1", type + " Erro: " + Exc.Message, type);
            }
        }
        
        // Recupera a listagem de contatos da Solução
        public string getaddressbook(dynamic input)
        {
            string type = "";
            try
            {
                type = input.type;

                log(type + ">> SessionId [" + ActiveSessionId + "]", "Debug");

                NiceFunctions objNiceFunctions = new NiceFunctions(api_endpoint);
                string token_nice = objNiceFunctions.GetToken(token_endpoint);

                // The address books are requested for the current AgentID. Only the addressBooks
                // collection is serialized into the reply, under the type OnGetAddressbook.
                AddressBooks result = objNiceFunctions.GetAddressBooks(token_nice, AgentID);
                string addressbooks = Newtonsoft.Json.JsonConvert.SerializeObject(result.addressBooks);
                string getaddressbooks = "{\"type\":\"OnGetAddressbook\",\"addressBooks\":" + addressbooks + "}";
                return getaddressbooks;
            }
            catch (Exception Exc)
            {
                log(type + ">> SessionId [" + ActiveSessionId + "] Erro: " + Exc.Message, "Debug");
                return Jsonreturn("-1", type + " Erro: " + Exc.Message, type);
            }
        }
        #endregion

    }
}
