/*
 * Handles agent requests that arrive as dynamic objects with a "type" field: mute, unmute and
 * chat-transcript retrieval through NiceFunctions, each fetching a fresh token first. Each request
 * answers with a JSON string from Jsonreturn, while pushed events (the transcript and keep-alives)
 * go to the client through callback.Send, wrapped by CreateMessage. The timer handler sends
 * OnKeepAlive while isRunning is true and stops and disposes the timer once it is false. The
 * handlers share api_endpoint, token_endpoint, ActiveSessionId, callback and AgentID.
 */
using VelreRa.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using System;
using System.Collections.Specialized;
using System.Net.WebSockets;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Runtime.CompilerServices;

using System.Timers;
namespace VelreRa.Nice
{
    public partial class NiceAgentAPI
    {
        /// <summary>
        /// Returns code "0" when the Mute call reports true, and "-1" when it reports false or
        /// anything throws; type starts as "" so an error reply can still be built if reading
        /// input.type fails.
        /// </summary>
        public string mute(dynamic input)
        {
            string type = "";
            string returntext = "";
            try
            {
                type = input.type;

                // A new client and token are created on every call; nothing is cached between
                // requests.
                NiceFunctions nice_api = new NiceFunctions(api_endpoint);
                var token = nice_api.GetToken(token_endpoint);
                if (nice_api.Mute(token, ActiveSessionId)) { returntext = Jsonreturn("0", type + " Mute ", type); }
                else { returntext = Jsonreturn("-1", type + " Mute Error ", type); }            
            }
            catch (Exception exp) {
                log(type + " Erro: " + exp.Message, "Debug");
                returntext = Jsonreturn("-1", type + " Erro: " + exp.Message, type);
            }
            return returntext;
        }

        /// <summary>
        /// Works the same way as mute, but calls UnMute on the active session.
        /// </summary>
        public string unmute(dynamic input)
        {
            string type = "";
            string returntext = "";
            try
            {
                type = input.type;

                NiceFunctions nice_api = new NiceFunctions(api_endpoint);
                var token = nice_api.GetToken(token_endpoint);
                if (nice_api.UnMute(token, ActiveSessionId)) { returntext = Jsonreturn("0", type + " UnMute ", type); }
                else { returntext = Jsonreturn("-1", type + " UnMute Error ", type); }              
            }
            catch (Exception exp) {
                log(type + " Erro: " + exp.Message, "Debug");
                returntext = Jsonreturn("-1", type + " Erro: " + exp.Message, type);
            }
            return returntext;
        }


        /// <summary>
        /// The return value only acknowledges the request; the transcript itself is pushed to the
        /// client as an OnHistoricalChatTranscript event.
        /// </summary>
        public string historicalchat(dynamic input)
        {
            string type = "";
            string returntext = "";
            string resposta_listtranscript = "";
            try
            {
                type = input.type;
                string contactid = input.contactid;
                string roomid = input.roomid;

                NiceFunctions nice_api = new NiceFunctions(api_endpoint);
                var token = nice_api.GetToken(token_endpoint);
                var nice_history = nice_api.GetChatTranscript(token, contactid);
                JArray transcriptlist = new JArray();
                foreach (var msg in nice_history.transcript.transcript)
                {
                    // Blank messages are dropped, and CR/LF become spaces so each field stays on
                    // one line. TimeStamp is shifted back by TimeZoneAjust hours: with a setting
                    // of 3, 15:00 becomes 12:00.
                    if (!string.IsNullOrWhiteSpace(msg.text))
                    {
                        transcriptlist.Add(new JObject
                        {
                            { "Message", msg.text.Replace("\r", " ").Replace("\n", " ") },
                            { "TimeStamp", ("" + msg.timestamp.AddHours(-Settings.Default.TimeZoneAjust)).Replace("\r", " ").Replace("\n", " ") },
                            { "PartyType", ("" + msg.partyType).Replace("\r", " ").Replace("\n", " ") }
                        });
                    }
                }
                // This serialized copy is kept only so the error log can include it; if the
                // failure comes before this line, the log shows "".
                resposta_listtranscript = transcriptlist.ToString(Formatting.None);

                // Null contact or room ids are sent as "" so the event always carries both keys.
                JObject messagechat = new JObject
                {
                    { "type", "OnHistoricalChatTranscript" },
                    { "ContactID", contactid ?? "" },
                    { "RoomId", roomid ?? "" },
                    { "historicalchattranscript", transcriptlist }
                };
                var message_chat = messagechat.ToString(Formatting.None);

                log(message_chat, "Debug");
                callback.Send(CreateMessage(message_chat));
                returntext = Jsonreturn("0", type, type);
            }
            catch (Exception e)
            {
                log(type + " Erro: " + e.Message + " " + resposta_listtranscript, "Debug");
                returntext = Jsonreturn("-1", type + " Erro: " + e.Message, type);
            }
            return returntext;
        }

        private void HandleTimerevt(object source, ElapsedEventArgs e)
        {
            try
            {
                // Once isRunning is false, the next tick shuts the timer down instead of sending.
                if (!isRunning)
                {
                    atimerkeep.Stop();
                    atimerkeep.Dispose();
                }
                else
                {
                    var onkeepalivereturn = Jsonsend("OnKeepAlive", new NameValueCollection { { "AgentID", AgentID.ToString() } });
                    callback.Send(CreateMessage(onkeepalivereturn));
                }
            }
            catch (Exception e1)
            {
                log("_OnKeepAliveErr " + e1.Message, "Debug");
                // Clearing the flag makes the following tick stop and dispose the timer, so a
                // failing send ends the keep-alives.
                this.isRunning = false;
            }
        }

        /// <summary>
        /// Only description is escaped through JsonConvert.ToString; returncode and functionname
        /// are inserted raw. For example, Jsonreturn("0", "mute Mute ", "mute") gives
        /// {"type":"mute","retuncode":"0","descricao":"mute Mute "}.
        /// </summary>
        public string Jsonreturn(string returncode, string description, string functionname)
        {
            var salida = "{\"type\":\"" + functionname + "\"" + ",\"retuncode\":\"" + returncode + "\"" + ",\"descricao\":" + JsonConvert.ToString(description ?? "") + "}";
            return salida;
        }

        /// <summary>
        /// Builds {"type":functionname, key:value, ...} in the order of parameters.AllKeys, with
        /// each value JSON-escaped and null values sent as "".
        /// </summary>
        public string Jsonsend(string functionname, NameValueCollection parameters)
        {
            string salida = "";
            try
            {

                salida = "{\"type\":\"" + functionname + "\"";
                foreach (string key in parameters.AllKeys)
                {
                    string valor = parameters[key];
                    // For the "message" key, a fixed XML ErrorCode wrapper is stripped so that
                    // only its inner text is sent.
                    if (key == "message") { valor = valor.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?><ErrorCode xmlns=\"http://www.ecma-international.org/standards/ecma-323/csta/ed3\">",""); valor= valor.Replace("</ErrorCode>", ""); }
                    // A pre-built array ("[{...") goes in as it is; callers unquote it afterwards.
                    salida += ",\"" + key + "\":" + (valor != null && valor.StartsWith("[{") ? "\"" + valor + "\"" : JsonConvert.ToString(valor ?? ""));
                }
                salida += "}";
                return salida;
            }
            catch
            {
                // On an exception, returns whatever text had been built so far.
                return salida;
            }
        }
        /// <summary>
        /// Encodes content as UTF-8 into a byte-stream message. The WebSocketMessageProperty marks
        /// it as Text so the WCF WebSocket transport sends a text frame rather than a binary one.
        /// Logs the error and returns null if creation fails.
        /// </summary>
        private Message CreateMessage(string content)
        {
            try
            {
                Message message = ByteStreamMessage.CreateMessage(new ArraySegment<byte>(System.Text.Encoding.UTF8.GetBytes(content)));

                message.Properties["WebSocketMessageProperty"] =
                    new WebSocketMessageProperty { MessageType = WebSocketMessageType.Text };

                return message;
            }
            catch (Exception e)
            {
                log("CreateMessageErr " + e.Message, "Debug");
                return null;
            }
        }
    }
}
