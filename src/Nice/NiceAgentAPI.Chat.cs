/*
 * Provides the chat actions an agent client invokes on a NICE session: accepting a contact,
 * sending text, setting a disposition, ending a chat and transferring it to a skill. Each public
 * method reads its fields from a dynamic input, builds a NiceFunctions client on api_endpoint,
 * fetches a fresh token and calls the matching operation with the shared ActiveSessionId. Each one
 * returns a Jsonreturn reply with code "0" when the operation returns true and "-1" when it
 * returns false or throws. AcceptChat also pushes the contact's chat history to the client through
 * callback, and sets the shared chatState and chatStateLocal fields.
 */
using System;
using log4net;
using System.Net.Http;
using VelreRa.Properties;
using System.Threading.Tasks;
using System.Collections.Specialized;
using Newtonsoft.Json;

namespace VelreRa.Nice
{
    public partial class NiceAgentAPI
    {
        /// <summary>
        /// Returns the accept result straight away. On success it starts a background task that
        /// builds the transcript array and sends an OnHistoricalChatTranscript event.
        /// </summary>
        public string AcceptChat(dynamic input)
        {
            string type = "";
            string strReturn = "";

            try
            {
                type = input.type;

                string strcontactid = input.contactid;

                NiceFunctions objNiceFunctions = new NiceFunctions(api_endpoint);

                string strToken = objNiceFunctions.GetToken(token_endpoint);

                if (objNiceFunctions.AcceptChat(strToken, ActiveSessionId, strcontactid))
                {
                    strReturn = Jsonreturn("0", type + " ContactID " + strcontactid, type);
                    // The transcript is fetched and pushed in the background, so the caller gets
                    // this success reply before the transcript reaches the agent. A transcript that
                    // cannot be read is pushed as an empty one.
                    Task.Run(() =>
                    {
                        string chattranscript = "";
                        // This runs inside Task.Run, so the outer try/catch does not cover it. An
                        // exception here ends the task without any reply being logged or sent.
                        HistoricalChatTranscript objHistoricalChatTranscript = objNiceFunctions.GetChatTranscript(strToken, strcontactid);
                        // A missing inner transcript list is treated as empty, so the pushed
                        // history is then "[]".
                        foreach(Transcript transcript in objHistoricalChatTranscript.transcript?.transcript ?? new System.Collections.Generic.List<Transcript>())
                        {
                            if(!string.IsNullOrEmpty(transcript.text))
                            {
                                string messageText = transcript.text.Replace("\r", " ").Replace("\n", " ");
                                // Builds one JSON object per non-empty message by hand, with a
                                // trailing comma. The timestamp is moved back by TimeZoneAjust
                                // hours and formatted with the current culture's ToString.
                                chattranscript = chattranscript + "{\"Message\":" + TranscriptJsonString(messageText) + ",\"TimeStamp\":" + TranscriptJsonString(transcript.timestamp.AddHours(-VelreRa.Properties.Settings.Default.TimeZoneAjust).ToString()) + ",\"PartyType\":" + TranscriptJsonString(Convert.ToString(transcript.partyType)) + "},";
                            }
                        }
                        if(chattranscript.Length > 0)
                        {
                            // Drops the comma left by the last object, so "{..},{..}," becomes
                            // "{..},{..}".
                            chattranscript = chattranscript.Substring(0, chattranscript.Length - 1);
                            chattranscript = chattranscript.Replace("\r", " ");
                            chattranscript = chattranscript.Replace("\n", " ");
                        }
                        NameValueCollection parametros = new NameValueCollection();

                        parametros["ContactID"] = strcontactid;
                        // Wrapping happens after the empty check, so a chat with no usable
                        // messages still yields a valid empty array.
                        chattranscript = "[" + chattranscript + "]";
                        parametros["historicalchattranscript"] = chattranscript ;
                        // These state fields are set from the background task, after AcceptChat
                        // may already have returned.
                        chatState = "OnChat";
                        chatStateLocal = "Message";
                        string strResult = Jsonsend("OnHistoricalChatTranscript", parametros);
                        // Removes a quote directly before "[" or after "]". This turns a
                        // transcript that Jsonsend emitted as a quoted string back into a bare
                        // array. It relies on TranscriptJsonString keeping message brackets out of
                        // this pattern.
                        strResult = strResult.Replace("\"[", "[");
                        strResult = strResult.Replace("]\"", "]");
                        log(strResult, "Debug");
                        // Sends the event to the client over callback; this is how the agent
                        // receives the history.
                        callback.Send(CreateMessage(strResult));
                    });

                }
                else
                {
                    strReturn = Jsonreturn("-1", type + " ContactID " + strcontactid + "Error ", type);
                }

            }
            catch (Exception e)
            {
                log(type + " Erro: " + e.Message, "Debug");
                strReturn = Jsonreturn("-1", type + " Erro: " + e.Message, type);
            }

            return strReturn;
        }

        /// <summary>
        /// Produces a quoted JSON string literal, with null treated as an empty string.
        /// </summary>
        private static string TranscriptJsonString(string value, StringEscapeHandling escapeHandling = StringEscapeHandling.Default)
        {
            return JsonConvert.ToString(value ?? "", '"', escapeHandling).Replace("[", "\\u005b").Replace("]", "\\u005d");
        }

        /// <summary>
        /// Sanitizes the text, then sends it on the contact. The reply reports only success or
        /// failure, not the text that was sent.
        /// </summary>
        public string SendChat(dynamic input)
        {
            string type = "";
            string strReturn = "";

            try
            {
                type = input.type;
                string strContactId = input.contactid;
                string message = input.text;

                // Line breaks become spaces. Semicolons and double quotes are removed, and %, +, #
                // and & are percent-encoded, before the text is passed on. Any change here alters
                // exactly what the customer sees.
                message = message.Replace("\n", " ");
                message = message.Replace("\r", " ");
                message = message.Replace(";", "");
                // "%" must be encoded first. For "a+b%" this order gives "a%2Bb%25"; encoding "%"
                // last would turn "%2B" into "%252B".
                message = message.Replace("%", "%25").Replace("+", "%2B").Replace("#", "%23");
                message = message.Replace("&", "%26");
                message = message.Replace("\"", "");

                NiceFunctions objNiceFunctions = new NiceFunctions(api_endpoint);

                string strToken = objNiceFunctions.GetToken(token_endpoint);

                // Logs the sanitized text, not the text as received.
                log(" " + type + " ContactId [" + strContactId + "] Message [" + message + "]", "Debug");

                if (objNiceFunctions.SendChat(strToken, ActiveSessionId, strContactId, message ))
                {
                    strReturn = Jsonreturn("0", type + " ContactID " + strContactId, type);
                }
                else
                {
                    strReturn = Jsonreturn("-1", type + " ContactID " + strContactId + "Error ", type);
                }

            }
            catch (Exception e)
            {
                log(type + " Erro: " + e.Message, "Debug");
                strReturn = Jsonreturn("-1", type + " Erro: " + e.Message, type);
            }

            return strReturn;
        }

        /// <summary>
        /// The disposition id is passed through as a string without checks, and echoed in the
        /// success reply.
        /// </summary>
        public string Disposition(dynamic input)
        {
            string type = "";
            string strReturn = "";

            try
            {
                type = input.type;

                string strContactId = input.contactid;

                string strDisposition = input.dispositionid;
              
                NiceFunctions objNiceFunctions = new NiceFunctions(api_endpoint);

                string strToken = objNiceFunctions.GetToken(token_endpoint);

 
                // Every call fetches a new token; none is cached between calls.
                if (objNiceFunctions.Disposition(strToken, ActiveSessionId, strContactId, strDisposition))
                {
                    strReturn = Jsonreturn("0", type + " ContactID " + strContactId + " Disposition " + strDisposition, type);
                }
                else
                {
                    strReturn = Jsonreturn("-1", type + " ContactID " + strContactId + "Error ", type);
                }

            }
            catch (Exception e)
            {
                log(type + " Erro: " + e.Message, "Debug");
                strReturn = Jsonreturn("-1", type + " Erro: " + e.Message, type);
            }

            return strReturn;
        }

        /// <summary>
        /// Ends the contact with an optional reason.
        /// </summary>
        public string EndChat(dynamic input)
        {
            string type = "";
            string strReturn = "";

            try
            {
                type = input.type;
                string strContactId = input.contactid;
                string reason = "";
                // If reading reason throws, for example because the input has no such member, it
                // stays "". A read that returns null passes null on.
                try
                {
                    reason = input.reason;
                }
                catch (Exception)
                {
                }

                NiceFunctions objNiceFunctions = new NiceFunctions(api_endpoint);

                string strToken = objNiceFunctions.GetToken(token_endpoint);

                if (objNiceFunctions.EndChat(strToken, ActiveSessionId, strContactId, reason))
                {
                    strReturn = Jsonreturn("0", type + " ContactID " + strContactId, type);
                }
                else
                {
                    strReturn = Jsonreturn("-1", type + " ContactID " + strContactId + "Error ", type);
                }

            }
            catch (Exception e)
            {
                log(type + " Erro: " + e.Message, "Debug");
                strReturn = Jsonreturn("-1", type + " Erro: " + e.Message, type);
            }

            return strReturn;
        }

        /// <summary>
        /// Transfers the contact to the skill given by targetskillid.
        /// </summary>
        public string TransferChatSkill(dynamic input)
        {
            string type = "";
            string strReturn = "";

            try
            {
                type = input.type;
                string strContactId = input.contactid;
                string targetskillid = "";
                // As with reason in EndChat, a target skill that cannot be read stays "". The
                // transfer is still attempted, and the NiceFunctions result decides the reply.
                try
                {
                    targetskillid = input.targetskillid;
                }
                catch (Exception)
                {
                }

                NiceFunctions objNiceFunctions = new NiceFunctions(api_endpoint);

                string strToken = objNiceFunctions.GetToken(token_endpoint);

                if (objNiceFunctions.TransferChatSkill(strToken, ActiveSessionId, strContactId, targetskillid))
                {
                    strReturn = Jsonreturn("0", type + " ContactID " + strContactId, type);
                }
                else
                {
                    strReturn = Jsonreturn("-1", type + " ContactID " + strContactId + "Error ", type);
                }

            }
            catch (Exception e)
            {
                log(type + " Erro: " + e.Message, "Debug");
                strReturn = Jsonreturn("-1", type + " Erro: " + e.Message, type);
            }

            return strReturn;
        }
    }
}
