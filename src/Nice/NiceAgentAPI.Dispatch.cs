/*
 * Routes each incoming text frame, a JSON object carrying a "type" field, to the handler method of
 * this partial class that matches that type. The frame is parsed into a dynamic ExpandoObject, and
 * the chosen handler reads its own fields from it. A nonempty string returned by the handler is
 * logged and sent back through callback. Types with no handler call produce no reply. Any
 * exception from parsing or a handler is turned into an error JSON and sent through the same
 * callback rather than rethrown.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace VelreRa.Nice
{
    public partial class NiceAgentAPI
    {
        public void OnTextFrame(string message)
        {
            try
            {
                // Blank or whitespace-only frames are dropped here, so they never reach the parser
                // and never produce an error reply.
                if (string.IsNullOrWhiteSpace(message))
                    return;

                // ExpandoObjectConverter turns nested objects into ExpandoObject and arrays into
                // lists, so handlers can use plain member access on json. If the frame has no
                // "type" member, reading json.type throws a RuntimeBinderException, which ends up
                // in the catch below. Assigning a non-string "type" value to a string does the
                // same.
                dynamic json = JsonConvert.DeserializeObject<System.Dynamic.ExpandoObject>(message, new ExpandoObjectConverter());
                string type = json.type;
                // The empty default is what makes unmatched types silent: if no case assigns a
                // result, the check after the switch skips sending.
                string retorno = string.Empty;

                // Matching is exact and case-sensitive, so a frame with type "Login" matches no
                // case and gets no reply.
                switch (type)
                {
                    case "login":
                        retorno = ctilogin(json);
                        break;
                    case "logout":
                        retorno = ctilogout(json);
                        break;
                    case "ready":
                        retorno = ctiready(json);
                        break;
                    case "pause":
                        retorno = ctipause(json);
                        break;
                    case "answer":
                        retorno = ctianswer(json);
                        break;
                    case "hangup":
                        retorno = ctihangup(json);
                        break;
                    case "hold":
                        retorno = ctihold(json);
                        break;
                    case "retrieve":
                        retorno = ctiretrieve(json);
                        break;
                    case "makecall":
                        retorno = ctimakecall(json);
                        break;
                    case "makecallskill":
                        retorno = ctimakecallskill(json);
                        break;
                    case "makecallagent":
                        retorno = ctimakecallagent(json);
                        break;
                    case "transfercall":
                        retorno = ctitransfercall(json);
                        break;
                    case "consultationcall":
                        retorno = cticonsultationcall(json);
                        break;
                    case "endwrapup":
                        break;
                    case "callbackstart":
                        break;
                    case "callbackcancel":
                        break;
                    case "acrsendtag":
                        break;
                    case "acceptchat":
                        retorno = AcceptChat(json);
                        break;
                    case "sendchat":
                        retorno = SendChat(json);
                        break;
                    case "endchat":
                        retorno = EndChat(json);
                        break;
                    case "transferchatskill":
                        retorno = TransferChatSkill(json);
                        break;
                    case "disposition":
                        retorno = Disposition(json);
                        break;
                    case "mute":
                        retorno = mute(json);
                        break;
                    case "unmute":
                        retorno = unmute(json);
                        break;
                    case "historicalchat":
                        retorno = historicalchat(json);
                        break;
                    case "signal":
                        retorno = signal(json);
                        break;
                    case "ctiacceptconsult":
                        retorno = ctiacceptconsult(json);
                        break;
                    case "ctisenddtmf":
                        retorno = ctisenddtmf(json);
                        break;
                    case "conference":
                        retorno = cticonference(json);
                        break;
                    case "getskills":
                        retorno = getskills(json);
                        break;
                    case "getteampausereason":
                        retorno = getteampausereason(json);
                        break;
                    case "getaddressbook":
                        retorno = getaddressbook(json);
                        break;
                }

                // A handler returning null or whitespace sends nothing. Only a nonempty result is
                // logged at Debug level and wrapped by CreateMessage before it goes to the client.
                if (!string.IsNullOrWhiteSpace(retorno))
                {
                    log(retorno, "Debug");
                    callback.Send(CreateMessage(retorno));
                }
            }
            catch (Exception ex)
            {
                // The error reply uses the exception's HResult as its code string, the message
                // prefixed with "Erro OnTextFrame: ", and "OnTextFrame" as the source. For
                // example, a frame lacking "type" yields a reply carrying the
                // RuntimeBinderException's HResult and message.
                callback.Send(CreateMessage(Jsonreturn(ex.HResult.ToString(), "Erro OnTextFrame: " + ex.Message, "OnTextFrame")));
                log("Erro OnTextFrame: " + ex.Message, "Debug");
            }
        }
    }
}
