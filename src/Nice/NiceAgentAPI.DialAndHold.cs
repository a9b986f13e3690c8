/*
 * Exposes call-control actions for an agent session, each taking a dynamic input and returning a
 * JSON string built by Jsonreturn. The code is "0" on success and "-1" on missing parameters, a
 * failed operation or any exception. Each action reads the type, picks named string parameters out
 * of the input, builds a NiceFunctions for api_endpoint, fetches a fresh token from
 * token_endpoint, then makes one NiceFunctions call. Dialing, hold, retrieve and hangup act on the
 * instance's ActiveSessionId, and all but dialing also use its ContactId, so those members must be
 * set before these calls; signal takes its contact id from the input instead.
 */
using VelreRa.Nice;
using System;
using System.Xml.Serialization;
using System.Text.Json;
using Newtonsoft.Json.Linq;
using System.Text.Json.Serialization;

namespace VelreRa.Nice
{
    public partial class NiceAgentAPI
    {
        #region Outboud


        /// <summary>
        /// Dials out either to another agent or to an address through a skill. A non-empty
        /// targetAgentid selects the agent path, and toaddress and skillid are then ignored;
        /// otherwise both toaddress and skillid must be present. For example, toaddress "1000" and
        /// skillid "42" with no agent id calls Makecall with skill 42, address 1000 and an empty
        /// parentContactId.
        /// </summary>
        public string ctimakecall(dynamic input)
        {

            string type = "";
            string retorno = "";
            try
            {
                // The type is read before parsing so that the catch block can still report it. A
                // "type" entry in the input then overwrites it, and if that entry is not a string
                // it becomes null.
                type = input.type;
                string toaddress = "";
                string skillid = "";
                string parentContactId = "";
                string targetAgentId = "";
                // Keys are matched exactly and case-sensitively, so this method takes the agent id
                // only under the key targetAgentid, while the other methods look for
                // targetagentid. A value that is not a string reads as null, and an absent key
                // leaves its variable as an empty string.
                foreach (var entry in input)
                {
                    var name = entry.Key;
                    var value = entry.Value as String;

                    if (name == "type") { type = value; }
                    if (name == "toaddress") { toaddress = value; }
                    if (name == "skillid") { skillid = value; }
                    if (name == "parentcontactid") { parentContactId = value; }
                    if (name == "targetAgentid") { targetAgentId = value; }

                }

                NiceFunctions objNiceFunctions = new NiceFunctions(api_endpoint);
                // A new token is requested on every call; if GetToken throws, the catch block
                // returns its message with code "-1".
                string token = objNiceFunctions.GetToken(token_endpoint);
                if (!string.IsNullOrEmpty(targetAgentId))
                {
                    log(type + ">> SessionId [" + ActiveSessionId + "] targetAgentId [" + targetAgentId + " [" + parentContactId + "]", "Debug");
                    if (objNiceFunctions.MakecallAgent(token, ActiveSessionId, targetAgentId, parentContactId))
                    {
                        // The success message names the instance's AgentID, not the target agent
                        // being called.
                        retorno = Jsonreturn("0", type + " - AgentID:" + AgentID, type);
                    }
                    else
                    {
                        retorno = Jsonreturn("-1", type + " - AgentID:" + AgentID + "Error ", type);
                    }
                }
                else
                {
                    log(type + ">> SessionId [" + ActiveSessionId + "] Destination [" + toaddress + "]" + skillid + parentContactId + "]", "Debug");

                    // Null counts as missing here as well, since IsNullOrEmpty treats it like an
                    // empty string; the early return skips the service call.
                    if (String.IsNullOrEmpty(toaddress) || string.IsNullOrEmpty(skillid))
                    {

                        log(type + " Erro: falta parametros", "Debug");

                        return Jsonreturn("-1", type + " Erro: ", type);
                    }
                    else
                    {
                        if (objNiceFunctions.Makecall(token, ActiveSessionId, skillid, toaddress, parentContactId))
                        {
                            retorno = Jsonreturn("0", type + " - AgentID:" + AgentID, type);
                        }
                        else
                        {
                            retorno = Jsonreturn("-1", type + " - AgentID:" + AgentID + " Error ", type);
                        }
                    }
                }

                return retorno;
            }
            catch (Exception ex)
            {
                // type is still the empty string here if reading input.type itself threw.
                log(type + " Erro: " + ex.Message, "Debug");

                return Jsonreturn("-1", type + " Erro: " + ex.Message, type);
            }
        }

        /// <summary>
        /// Routes the session to a skill; only skillid is required and passed on. toaddress,
        /// parentContactId and targetAgentId are parsed and logged but not sent.
        /// </summary>
        public string ctimakecallskill(dynamic input) // toskill
        {

            string type = "";
            string retorno = "";
            try
            {
                type = input.type;
                string toaddress = "";
                string skillid = "";
                string parentContactId = "";
                string targetAgentId = "";
                foreach (var entry in input)
                {
                    var name = entry.Key;
                    var value = entry.Value as String;

                    if (name == "type") { type = value; }
                    if (name == "toaddress") { toaddress = value; }
                    if (name == "skillid") { skillid = value; }
                    if (name == "parentcontactid") { parentContactId = value; }
                    if (name == "targetagentid") { targetAgentId = value; }

                }

                NiceFunctions objNiceFunctions = new NiceFunctions(api_endpoint);
                string token = objNiceFunctions.GetToken(token_endpoint);

                log(type + ">> SessionId [" + ActiveSessionId + "] Destination [" + toaddress + "]" + skillid + parentContactId + "]", "Debug");
                // The token has already been fetched when this check runs, so a missing skillid
                // still costs one token request before returning "-1".
                if (string.IsNullOrEmpty(skillid))
                {
                    log(type + " Erro: falta parametros", "Debug");

                    return Jsonreturn("-1", type + " Erro: ", type);
                }
                else
                {
                    if (objNiceFunctions.MakecallSkill(token, ActiveSessionId, skillid))
                    {
                        retorno = Jsonreturn("0", type + " - AgentID:" + AgentID, type);
                    }
                    else
                    {
                        retorno = Jsonreturn("-1", type + " - AgentID:" + AgentID + " Error ", type);
                    }
                }

                return retorno;
            }
            catch (Exception ex)
            {
                log(type + " Erro: " + ex.Message, "Debug");

                return Jsonreturn("-1", type + " Erro: " + ex.Message, type);
            }
        }


        /// <summary>
        /// Performs the same agent call as the agent path of ctimakecall, but here the agent id is
        /// mandatory and is read from the lowercase key targetagentid. parentcontactid is optional
        /// and is passed through as an empty string when absent.
        /// </summary>
        public string ctimakecallagent(dynamic input)
        {

            string type = "";
            string retorno = "";
            try
            {
                type = input.type;
                string toaddress = "";
                string skillid = "";
                string parentContactId = "";
                string targetAgentId = "";
                foreach (var entry in input)
                {
                    var name = entry.Key;
                    var value = entry.Value as String;

                    if (name == "type") { type = value; }
                    if (name == "toaddress") { toaddress = value; }
                    if (name == "skillid") { skillid = value; }
                    if (name == "parentcontactid") { parentContactId = value; }
                    if (name == "targetagentid") { targetAgentId = value; }

                }

                NiceFunctions objNiceFunctions = new NiceFunctions(api_endpoint);
                string token = objNiceFunctions.GetToken(token_endpoint);
                // toaddress and skillid are parsed but play no part here; only the agent id
                // decides whether the call proceeds.
                if (string.IsNullOrEmpty(targetAgentId))
                {
                    log(type + " Erro: falta parametros", "Debug");
                    return Jsonreturn("-1", type + " Erro: ", type);
                }
                log(type + ">> SessionId [" + ActiveSessionId + "] targetAgentId [" + targetAgentId + " [" + parentContactId + "]", "Debug");

                if (objNiceFunctions.MakecallAgent(token, ActiveSessionId, targetAgentId, parentContactId))
                {
                    retorno = Jsonreturn("0", type + " - AgentID:" + AgentID, type);
                }
                else
                {
                    retorno = Jsonreturn("-1", type + " - AgentID:" + AgentID + " Error ", type);
                }

                return retorno;
            }
            catch (Exception ex)
            {
                log(type + " Erro: " + ex.Message, "Debug");

                return Jsonreturn("-1", type + " Erro: " + ex.Message, type);
            }
        }


        /// <summary>
        /// Calls Hangup for the instance's ActiveSessionId and ContactId; nothing but the type is
        /// read from the input. Both the success and catch paths assign retorno, which is returned
        /// once at the end.
        /// </summary>
        public string ctihangup(dynamic input)
        {
            string type = "";
            string retorno = "";
            try
            {
                type = input.type;

                NiceFunctions objNiceFunctions = new NiceFunctions(api_endpoint);
                string token = objNiceFunctions.GetToken(token_endpoint);
                if (objNiceFunctions.Hangup(token, ActiveSessionId, ContactId))
                {
                    retorno = Jsonreturn("0", type + " - AgentID:" + AgentID, type);
                }
                else
                {
                    retorno = Jsonreturn("-1", type + " - AgentID:" + AgentID + "Error ", type);
                }
            }
            catch (Exception ex)
            {
                log(type + " Erro: " + ex.Message, "Debug");

                retorno = Jsonreturn("-1", type + " Erro: " + ex.Message, type);
            }
            return retorno;
        }
        #endregion
        #region Inboud
        /// <summary>
        /// Sends up to nine values, p1 to p9, for the contact named by the contactid input. Values
        /// not supplied are sent as empty strings, so any subset of positions can be given.
        /// </summary>
        public string signal(dynamic input)
        {

            string type = "";
            string retorno = "";
            try
            {
                type = input.type;
                string contactid = "";
                string p1 = "";
                string p2 = "";
                string p3 = "";
                string p4 = "";
                string p5 = "";
                string p6 = "";
                string p7 = "";
                string p8 = "";
                string p9 = "";
                foreach (var entry in input)
                {
                    var name = entry.Key;
                    var value = entry.Value as String;
                    // Every incoming key and value is written to the Debug log before matching,
                    // including keys this method ignores.
                    log(type + ">> key [" + name + "] value [" + value + "] ", "Debug");

                    if (name == "type") { type = value; }
                    if (name == "contactid") { contactid = value; }
                    if (name == "p1") { p1 = value; }
                    if (name == "p2") { p2 = value; }
                    if (name == "p3") { p3 = value; }
                    if (name == "p4") { p4 = value; }
                    if (name == "p5") { p5 = value; }
                    if (name == "p6") { p6 = value; }
                    if (name == "p7") { p7 = value; }
                    if (name == "p8") { p8 = value; }
                    if (name == "p9") { p9 = value; }

                }

                log(type + ">> SessionId [" + ActiveSessionId + "] ContactId [" + contactid + "]", "Debug");

                // The contact comes from the input rather than the instance's ContactId, so it
                // must be supplied. This check runs before the token request, so a missing id
                // costs no service call.
                if (String.IsNullOrEmpty(contactid))
                {
                    log(type + " Erro: falta parâmetro", "Error");
                    return Jsonreturn("-1", type + " Erro: ", type);
                }




                NiceFunctions objNiceFunctions = new NiceFunctions(api_endpoint);
                string token = objNiceFunctions.GetToken(token_endpoint);
                // ActiveSessionId is only logged above; Signal receives the token, the contact id
                // and the nine values.
                if (objNiceFunctions.Signal(token, contactid, p1, p2, p3, p4, p5, p6, p7, p8, p9))
                {
                    retorno = Jsonreturn("0", type + " - AgentID:" + AgentID, type);
                }
                else
                {
                    retorno = Jsonreturn("-1", type + " - AgentID:" + AgentID + "Error ", type);
                }

            }
            catch (Exception ex)
            {
                log(type + " Erro: " + ex.Message, "Debug");

                retorno = Jsonreturn("-1", type + " Erro: " + ex.Message, type);
            }

            return retorno;
        }
        #endregion
        #region Global
        public string ctigetstateagent(dynamic input)
        {
            string type = "CTIGETSTATEAGENT";
            try
            {
                return Jsonreturn("-1", type, type);
            }
            catch (Exception ex)
            {
                log(type + " Erro: " + ex.Message, "Debug");

                return Jsonreturn("-1", type + " Erro: " + ex.Message, type);
            }
        }


        /// <summary>
        /// Calls resume for the instance's ActiveSessionId and ContactId and reads only the type
        /// from the input. As in the other actions, a false result from resume gives "-1", and an
        /// exception gives "-1" with its message.
        /// </summary>
        public string ctiretrieve(dynamic input)
        {
            string type = "";
            string retorno = "";

            try
            {
                type = input.type;

                NiceFunctions objNiceFunctions = new NiceFunctions(api_endpoint);
                string token = objNiceFunctions.GetToken(token_endpoint);
                if (objNiceFunctions.resume(token, ActiveSessionId, ContactId))
                {
                    retorno = Jsonreturn("0", type + " - AgentID:" + AgentID, type);
                }
                else
                {
                    retorno = Jsonreturn("-1", type + " - AgentID:" + AgentID + "Error ", type);
                }
                return retorno;

            }
            catch (Exception ex)
            {
                log(type + " Erro: " + ex.Message, "Debug");

                return Jsonreturn("-1", type + " Erro: " + ex.Message, type);
            }

        }

        /// <summary>
        /// Calls Hold with the same session and contact members as ctiretrieve and ctihangup, so
        /// all three act on whatever ContactId holds at the moment of the call.
        /// </summary>
        public string ctihold(dynamic input)
        {
            string type = "";
            string retorno = "";

            try
            {
                type = input.type;

                NiceFunctions objNiceFunctions = new NiceFunctions(api_endpoint);
                string token = objNiceFunctions.GetToken(token_endpoint);
                if (objNiceFunctions.Hold(token, ActiveSessionId, ContactId))
                {
                    retorno = Jsonreturn("0", type + " - AgentID:" + AgentID, type);
                }
                else
                {
                    retorno = Jsonreturn("-1", type + " - AgentID:" + AgentID + "Error ", type);
                }
                return retorno;

            }
            catch (Exception ex)
            {
                log(type + " Erro: " + ex.Message, "Debug");

                return Jsonreturn("-1", type + " Erro: " + ex.Message, type);
            }


        }

        #endregion

    }
}
