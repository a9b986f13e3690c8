/*
 * Bridges a WebSocket client and a DMCCInterface telephony client in both directions. JSON frames
 * from the client enter OnTextFrame, which picks a cti* method by the frame's "type"; that method
 * calls the matching DMCCClient operation and returns a Jsonreturn reply, which is sent back
 * through callback. Events from DMCCClient arrive through the DMCCTextFrame event in
 * DMCCClient_OnDMCCTextFrame, which records CallID, forwards most events (some enriched with HTTP
 * context), tracks after-call-work and asks for fresh agent state after each change. AgentID,
 * Password and Extension are set only by ctilogin, so every later command uses what it stored. Two
 * timers take turns in atimerevt: a 10-second keep-alive and a half-second after-call-work poll.
 */
using System;
using System.Collections.Generic;
using System.Runtime;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.IO;
using System.ServiceModel.Channels;
using System.ServiceModel;
using System.Collections.Specialized;
using System.Threading;
using System.Web;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using Newtonsoft.Json.Converters;
using System.Net.Sockets;
using static VelreRa.VelreRaLog;
using VelreRa.DB;
using VelreRa.Avaya;
using System.Threading.Tasks;
using System.Dynamic;

namespace VelreRa.Avaya
{
    public class VelreRaAvaya
    {
        /// <summary>
        /// Tag passed with every session database call made here, so these sessions are stored
        /// under this CTI kind.
        /// </summary>
        const string CTI = "AVAYA";

        #region Property
        /// <summary>
        /// Set by the owner before any message is handled; log reads the text after "id=" from it,
        /// and the session database calls use it whole.
        /// </summary>
        public string SessionID { get; set; }
        public string ClientIP { get; set; }
        /// <summary>
        /// Set only in ctilogin, after spaces are removed; every command and event handler reuses
        /// it.
        /// </summary>
        public string AgentID { get; private set; }
        /// <summary>
        /// Set only in ctilogin and passed on to the DMCC logout, ready and pause calls.
        /// </summary>
        public string Password { get; private set; }
        public string Extension { get; private set; }
        /// <summary>
        /// Delegates to the flag on DMCCClient, so clearing it here also clears it there;
        /// HandleTimerevt stops the keep-alive timer on its next tick once it reads false.
        /// </summary>
        public bool isRunning { get { return DMCCClient.isRunning; } set { DMCCClient.isRunning = value; } }
        /// <summary>
        /// True while the after-call-work poll is active; it keeps repeated AfterCallWork states
        /// from starting a second poll timer.
        /// </summary>
        public bool isKeepAlive { get; set; }
        #endregion

        private DMCCInterface DMCCClient;
        /// <summary>
        /// Last "CallID" value seen in any DMCC event; answer, hold, retrieve, hangup, transfer and
        /// consultation all act on it. An event whose CallID value is not a string sets it to null.
        /// </summary>
        private string CallID;
        /// <summary>
        /// Holds whichever timer was created last: the keep-alive timer from ctilogin or the
        /// after-call-work poll from the event handler. HandleTimerRefresh and the event handler
        /// stop the poll through this field.
        /// </summary>
        private System.Timers.Timer atimerevt = null;
        /// <summary>
        /// Counts poll ticks since after-call-work began; HandleTimerRefresh compares it with the
        /// AfterCallWork setting.
        /// </summary>
        public int tryKeepAlive { get; set; } = 0;

        /// <summary>
        /// Writes a debug line prefixed with "[AgentID-tag]", where the tag is taken from
        /// SessionID.
        /// </summary>
        public void log(String logMessage)
        {
            String sessionTag = "";
            // The tag is everything after the first "id=", found only past index 0; for SessionID
            // "ws;id=42" the index is 3 and the tag is "42". Without "id=" the tag stays empty.
            if (SessionID.IndexOf("id=") > 0) sessionTag = SessionID.Substring(SessionID.IndexOf("id=") + 3, SessionID.Length - (SessionID.IndexOf("id=") + 3));
            BeldevelCTIServiceLog.LogWS.LogMessageToFile("[" + AgentID + "-" + sessionTag + "]" + logMessage, "Debug");
        }
        /// <summary>
        /// Channel back to the WebSocket client; it must be set before any frame or DMCC event
        /// arrives, because every reply, keep-alive and forwarded event goes through it.
        /// </summary>
        public IWebSocketServiceCallback callback = null;    

        /// <summary>
        /// Last OnGetAgentState frame sent to the client; an identical new frame is not sent again.
        /// </summary>
        private string strStatusOnGetAgentState { get; set; } = "";
        /// <summary>
        /// State frame captured when after-call-work polling started; polling ends as soon as the
        /// latest state frame differs from it.
        /// </summary>
        private string strStatusOnGetAgentStateAfter { get; set; } = "";
        /// <summary>
        /// One database object shared with DMCCClient, which receives it in the constructor.
        /// </summary>
        private BeldevelDB objDB = new BeldevelDB();  

        /*  CTI Functions Public */
        #region CTI
        public VelreRaAvaya()
        {            
            // The event handler is attached here, so DMCC events reach DMCCClient_OnDMCCTextFrame
            // from construction on, even before login.
            DMCCClient = new DMCCInterface();
            DMCCClient.DMCCTextFrame += new EventHandler<TextFrameEventArgs>(DMCCClient_OnDMCCTextFrame);
            DMCCClient.objDB = objDB;
        }
        #endregion

        /// <summary>
        /// Tear-down order: clearing isRunning first lets the keep-alive timer stop itself on its
        /// next tick, then the client is unregistered, detached and disposed. Removing a freshly
        /// created delegate works because delegates compare equal by target and method.
        /// </summary>
        public void VelreRaUnAvaya()
        {
            isRunning = false;
            DMCCClient.DMCCUnRegister();
            DMCCClient.DMCCTextFrame -= new EventHandler<TextFrameEventArgs>(DMCCClient_OnDMCCTextFrame);
            DMCCClient.Dispose();
        }

        /// <summary>
        /// Runs on a one-shot half-second timer (AutoReset false), so each tick either ends polling
        /// or re-arms the timer itself with Start. It ends when the state has changed since
        /// after-call-work began or the tick count passes the AfterCallWork setting. With
        /// AfterCallWork = 3, ticks 1 to 3 request state again and tick 4 (tryKeepAlive 4 &gt; 3)
        /// cancels.
        /// </summary>
        private void HandleTimerRefresh(object source, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                // The pre-increment of tryKeepAlive sits inside this log call, so this line is
                // also the tick counter.
                log("DMCCClient_OnDMCCTextFrame - OnGetAgentState - isKeepAlive >> [" + ++tryKeepAlive + "/" + Properties.Settings.Default.AfterCallWork + "]");
                if (strStatusOnGetAgentState != strStatusOnGetAgentStateAfter || tryKeepAlive > Properties.Settings.Default.AfterCallWork)
                {
                    log("DMCCClient_OnDMCCTextFrame - OnGetAgentState - AfterCallWork (stop)");                    
                    atimerevt.Stop();
                    atimerevt.EndInit();
                    isKeepAlive = false;

                    // An empty reason makes cticallbackcancel fall back to "MaxTries" as the
                    // cancel reason.
                    var converter = new ExpandoObjectConverter();
                    string strCallbackCancel = "{\"type\":\"callbackcancel\",\"reason\":\"\"}";
                    dynamic input = JsonConvert.DeserializeObject<ExpandoObject>(strCallbackCancel, converter);
                    cticallbackcancel(input);
                    // Requests fresh state so the client receives the status that follows the
                    // cancel.
                    ctigetstateagent("CTIGETSTATEAGENT");
                }
                else
                {
                    log("DMCCClient_OnDMCCTextFrame - OnGetAgentState - isKeepAlive");
                    ctigetstateagent("CTIGETSTATEAGENT");
                    // Re-arms the one-shot timer for the next half-second check.
                    atimerevt.Start();
                }
            }
            catch (Exception ex)
            {
                log("_HandleTimerRefreshErr " + ex.Message);
                // Any failure ends polling, so a broken poll cannot keep re-arming.
                isKeepAlive = false;
                atimerevt.Stop();
            }
        }

        /// <summary>
        /// Keep-alive tick every 10 seconds while isRunning holds, sending
        /// {"type":"OnKeepAlive","AgentID":"..."} to the client. It stops its own timer through
        /// source, so it does not depend on what atimerevt holds now.
        /// </summary>
        private void HandleTimerevt(object source, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                if (!isRunning)
                {
                    ((System.Timers.Timer)source).Stop();
                    ((System.Timers.Timer)source).Dispose();
                    return;
                }
                else callback.Send(CreateMessage(Jsonsend("OnKeepAlive", new NameValueCollection { { "AgentID", AgentID.ToString() } })));
            }
            catch (Exception ex)
            {
                // A failed send is treated as a lost client: the agent is logged out and the
                // session row removed.
                log("_OnKeepAliveErr " + ex.Message);
                isRunning = false;
                // A synthetic {"type":"logout"} input makes ctilogout go through its usual path,
                // including DMCC unregistration.
                ctilogout(JsonConvert.DeserializeObject<ExpandoObject>("{\"type\":\"logout\"}", new ExpandoObjectConverter()));
                objDB.SessionRemove(AgentID, SessionID, CTI);
            }
        }

        /// <summary>
        /// Entry point for client frames. Each command returns a JSON reply string that is logged
        /// and sent; any exception, including a frame that is not a JSON object or lacks "type", is
        /// answered with its HResult as the return code.
        /// </summary>
        public void OnTextFrame(string message)
        {
            try
            {
                // Empty or whitespace frames are ignored without a reply.
                if (string.IsNullOrWhiteSpace(message)) return;

                var converter = new ExpandoObjectConverter();
                dynamic json = JsonConvert.DeserializeObject<ExpandoObject>(message, converter);

                // The "type" field selects the command. An unknown type leaves retorno empty, so
                // nothing is sent back.
                var ctifunctions = (string)json.type;
                var retorno = string.Empty;
                switch (ctifunctions)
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

                    case "transfercall":
                        retorno = ctitransfercall(json);
                        break;

                    case "consultationcall":
                        retorno = cticonsultationcall(json);
                        break;

                    case "conference":
                        retorno = cticonference(json);
                        break;

                    case "endwrapup":
                        retorno = ctiendwrapup(json);
                        break;

                    case "callbackstart":
                        retorno = cticallbackstart(json);
                        break;

                    case "callbackcancel":
                        retorno = cticallbackcancel(json);
                        break;

                    case "acrsendtag":
                        retorno = ctisendtag(json);
                        break;
                }

                if (!string.IsNullOrWhiteSpace(retorno))
                {
                    log(retorno);
                    callback.Send(CreateMessage(retorno));
                }
            }
            catch (Exception e)
            {
                callback.Send(CreateMessage(Jsonreturn(e.HResult.ToString(), "Erro OnTextFrame: " + e.Message, "OnTextFrame")));
                log("Erro OnTextFrame: " + e.Message);
            }
        }

        /// <summary>
        /// Order matters: register with "ClientIP|extension", pause, store the credentials, add the
        /// session row, then log in. A 0 result means success: it starts the keep-alive timer when
        /// OnResetApplicationSession is set and pushes the callback settings. Any other result is
        /// reported to the client as a license error and the session row is removed.
        /// </summary>
        public String ctilogin(dynamic input)
        {

            String functiontype = "";

            try
            {
                // Uses input.extension directly, because Extension is not stored until after
                // registration.
                DMCCClient.DMCCRegister(ClientIP + "|" + input.extension);

                // Blocks the calling thread for one second between registration and login.
                Thread.Sleep(1000);

                functiontype = input.type;
                AgentID = input.agentID;
                // Spaces are removed from the ID, so " 70 01 " becomes "7001" in every later call
                // and log line.
                AgentID = AgentID.Replace(" ", "");
                Password = input.agentPWD;
                Extension = input.extension;

                log(functiontype + ">> AgentID [" + AgentID + "] Extension [" + Extension + "]");

                // Runs in the background, so login does not wait for the database and a failure
                // there is not seen here.
                Task.Factory.StartNew(() =>
                {
                    objDB.SessionAdd(AgentID, SessionID, CTI, Extension);
                });

                int resultado = DMCCClient.DMCCLogin(SessionID, AgentID, Password, Extension, Extension);
                if (resultado == 0)
                {

                    string retorno = Jsonreturn("0", functiontype + " - AgentID:" + AgentID, functiontype);                    
                    if (VelreRa.Properties.Settings.Default.OnResetApplicationSession)
                    {
                        // 10 000 ms repeating timer driving HandleTimerevt.
                        atimerevt = new System.Timers.Timer(1000 * 10);
                        atimerevt.Elapsed += new System.Timers.ElapsedEventHandler(HandleTimerevt);
                        atimerevt.AutoReset = true;
                        atimerevt.Enabled = true;
                        isRunning = true;
                    }                        

                    // Callback settings come from application settings; the third value passed on
                    // is always an empty string.
                    bool cbon = false;
                    int cbto = 0;
                    string cbcl = "";

                    cbon = Properties.Settings.Default.CallbackActive;               
                    cbto = Properties.Settings.Default.CallbackShortcall; 
                    DMCCClient.DMCCCallbackconfig(cbon, cbto, cbcl);

                    return retorno;
                }
                else
                {
                    isRunning = false;
                    log(functiontype + " Erro Logando Agente [" + AgentID + "] - License");
                    var retorno = Jsonreturn("-1", functiontype + " - AgentID:" + AgentID + " Erro Logando Agente (License)", functiontype);
                    Task.Factory.StartNew(() =>
                    {
                        objDB.SessionRemove(AgentID, SessionID, CTI);
                    });
                    return retorno;
                }
            }
            catch (Exception e)
            {
                log(functiontype + " Erro de inicio de monitoracao " + e.Message);
                return Jsonreturn("-1", functiontype + " Erro de inicio monitoracao " + e.Message, functiontype);
            }
        }

        /// <summary>
        /// Whatever the DMCC logout result, the agent is unregistered, isRunning is cleared and the
        /// session row removed. Only the reply code differs, 0 or -1.
        /// </summary>
        public String ctilogout(dynamic input)
        {

            String functiontype = "";

            try
            {                
                functiontype = input.type;
                log(functiontype + ">> AgentID [" + AgentID + "] Extension [" + Extension + "]");

                int resultado = DMCCClient.DMCCLogout(AgentID, Password, Extension, true);

                string retorno = "";

                if (resultado == 0)
                {
                    retorno = Jsonreturn("0", functiontype + " - AgentID:" + AgentID, functiontype);
                    log(retorno);
                }
                else
                {
                    log(functiontype + " - AgentID:" + AgentID + " Erro Deslogando Agente");
                    retorno = Jsonreturn("-1", functiontype + " - AgentID:" + AgentID + " Erro deslogando Agente", functiontype);
                }
                isRunning = false;
                DMCCClient.DMCCUnRegister();
                Task.Factory.StartNew(() =>
                {
                    objDB.SessionRemove(AgentID, SessionID, CTI);
                });
                return retorno;
            }
            catch (Exception e)
            {
                // On an exception the session row is still removed, but DMCCClient is not
                // unregistered here.
                Task.Factory.StartNew(() =>
                {
                    objDB.SessionRemove(AgentID, SessionID, CTI);
                });
                log(functiontype + " Erro finalizando " + e.Message);
                return Jsonreturn("-1", functiontype + " Erro finalizando monitoramento " + e.Message, functiontype);
            }
        }

        /// <summary>
        /// Sets the agent ready with the stored credentials; any nonzero DMCC result becomes a -1
        /// reply.
        /// </summary>
        public String ctiready(dynamic input)
        {

            String functiontype = "";

            try
            {
                functiontype = input.type;
                log(functiontype + ">> AgentID [" + AgentID + "] Extension [" + Extension + "]");

                int resultado = DMCCClient.DMCCReady(AgentID, Password, Extension);

                if (resultado == 0)
                {
                    string retorno = Jsonreturn("0", functiontype + " - AgentID:" + AgentID, functiontype);
                    return retorno;
                }
                else
                {
                    log(functiontype + " - AgentID:" + AgentID + " Erro Deslogando Agente DMCC");
                    string retorno = Jsonreturn("-1", functiontype + " - AgentID:" + AgentID + " Erro deslogando Agente DMCC", functiontype);
                    return retorno;
                }
            }
            catch (Exception e)
            {
                log(functiontype + " Erro: " + e.Message);
                return Jsonreturn("-1", functiontype + " Erro: " + e.Message, functiontype);
            }
        }

        /// <summary>
        /// Puts the agent in a not-ready state with a numeric reason code taken from "reasonID".
        /// </summary>
        public String ctipause(dynamic input)
        {
            String functiontype = "";

            try
            {
                functiontype = input.type;
                // reasonID must be a JSON string holding a whole number from -32768 to 32767; text
                // outside that range or not numeric throws, and the catch returns a -1 reply.
                Int16 reason = Int16.Parse(input.reasonID);
                log(functiontype + ">> AgentID [" + AgentID + "] Pause reason [" + input.reasonID + "]");

                int resultado = DMCCClient.DMCCPause(AgentID, Password, Extension, reason);

                if (resultado == 0)
                {
                    string retorno = Jsonreturn("0", functiontype + " - AgentID:" + AgentID + " Pause Reason: " + input.reasonID, functiontype);
                    return retorno;
                }
                else
                {
                    log(functiontype + " - AgentID:" + AgentID + " Erro Not Ready Agente");
                    string retorno = Jsonreturn("-1", functiontype + " - AgentID:" + AgentID + " Erro Not Ready Agente", functiontype);
                    return retorno;
                }
            }
            catch (Exception e)
            {
                log(functiontype + " Erro: " + e.Message);
                return Jsonreturn("-1", functiontype + " Erro: " + e.Message, functiontype);
            }
        }

        /// <summary>
        /// Answers the call in CallID, which comes from the latest DMCC event, not from the client
        /// frame.
        /// </summary>
        public String ctianswer(dynamic input)
        {
            String functiontype = "";

            try
            {
                functiontype = input.type;
                log(functiontype + ">> AgentID [" + AgentID + "] CallId [" + CallID + "]");

                int resultado = DMCCClient.DMCCAnswer(CallID, AgentID, Extension);

                if (resultado == 0)
                {
                    string retorno = Jsonreturn("0", functiontype + " - CallID: " + CallID + "AgentID:" + AgentID, functiontype);
                    return retorno;
                }
                else
                {
                    log("Error " + functiontype + " - CallID:" + CallID);
                    string retorno = Jsonreturn("-1", functiontype + " - CallID:" + CallID, functiontype);
                    return retorno;
                }
            }
            catch (Exception e)
            {
                log(functiontype + " Erro: " + e.Message);
                return Jsonreturn("-1", functiontype + " Erro: " + e.Message, functiontype);
            }
        }

        /// <summary>
        /// Walks every key of the input, so key order does not matter; keys are case-sensitive
        /// ("toaddress", "UUI"). Missing keys leave the values empty instead of throwing.
        /// </summary>
        public String cticonsultationcall(dynamic input)
        {
            String functiontype = "";

            try
            {
                string destination = "";
                string uui = "";

                foreach (KeyValuePair<string, object> x in input)
                {
                    string key = x.Key;
                    string value = x.Value as string;

                    // Keys read before "type" are logged with an empty function name, and values
                    // that are not strings show as empty.
                    log(functiontype + ">> CallID [" + CallID + "] key [" + key + "] value [" + value + "] ");

                    if (key == "type") functiontype = value;
                    if (key == "toaddress") destination = value;
                    if (key == "UUI") uui = value;
                }

                log(functiontype + ">> CallID [" + CallID + "] Extension [" + Extension + "] Destination [" + destination + "] UUI [" + uui + "]");

                int resultado = DMCCClient.DMCCConsultationCall(CallID, Extension, destination, uui);
                if (resultado == 0)
                {
                    string retorno = Jsonreturn("0", functiontype + " - Destination " + destination, functiontype);
                    return retorno;
                }
                else
                {
                    log("Error " + functiontype + " - Destination " + destination);
                    string retorno = Jsonreturn("-1", functiontype + " - Destination " + destination, functiontype);
                    return retorno;
                }
            }
            catch (Exception e)
            {
                log(functiontype + " Erro: " + e.Message);
                return Jsonreturn("-1", functiontype + " Erro: " + e.Message, functiontype);
            }
        }

        /// <summary>
        /// Two modes. A non-blank toaddress makes a single-step transfer of CallID to that
        /// destination. A blank or whitespace toaddress calls DMCCTransfer with no arguments, using
        /// whatever call state DMCCClient holds.
        /// </summary>
        public String ctitransfercall(dynamic input)
        {
            String functiontype = "";

            try
            {
                functiontype = input.type;
                // Reading a key that is absent from the parsed object throws, so a frame without
                // "toaddress" gets the error reply instead of the second mode.
                var destination = (string)input.toaddress;
                string retorno = "";
                if (!string.IsNullOrWhiteSpace(destination))
                {
                    log(functiontype + ">> CallID (1) [" + CallID + "] Extension [" + Extension + "] Destination [" + destination + "]");

                    int resultado = DMCCClient.DMCCTransferCallSingle(CallID, Extension, destination);
                    if (resultado == 0)
                    {
                        retorno = Jsonreturn("0", functiontype + " - Destination " + destination, functiontype);
                        return retorno;
                    }
                    else
                    {
                        log("Error " + functiontype + " - Destination " + destination);
                        retorno = Jsonreturn("-1", functiontype + " - Destination " + destination, functiontype);
                    }
                }
                else
                {
                    log(functiontype + ">> CallID (2) [" + CallID + "] Extension [" + Extension + "] Destination [" + destination + "]");
                    int resultado = DMCCClient.DMCCTransfer();
                    if (resultado == 0)
                    {
                        retorno = Jsonreturn("0", functiontype + " - Destination " + destination, functiontype);
                        return retorno;
                    }
                    else
                    {
                        log("Error " + functiontype + " - Destination " + destination);
                        retorno = Jsonreturn("-1", functiontype + " - Destination " + destination, functiontype);
                    }
                }

                return retorno;
            }
            catch (Exception e)
            {
                log(functiontype + " Erro: " + e.Message);
                return Jsonreturn("-1", functiontype + " Erro: " + e.Message, functiontype);
            }
        }

        /// <summary>
        /// Calls DMCCConference with no arguments; the calls to join come from state inside
        /// DMCCClient.
        /// </summary>
        public String cticonference(dynamic input)
        {
            String functiontype = "";

            try
            {
                functiontype = input.type;

                log(functiontype + ">> Extension [" + Extension + "]");

                int resultado = DMCCClient.DMCCConference();
                if (resultado == 0)
                {
                    string retorno = Jsonreturn("0", functiontype + ">> Extension [" + Extension + "]", functiontype);
                    return retorno;
                }
                else
                {
                    log("Error " + functiontype);
                    string retorno = Jsonreturn("-1", functiontype + ">> Extension [" + Extension + "]", functiontype);
                    return retorno;
                }
            }
            catch (Exception e)
            {
                log(functiontype + ">> Extension [" + Extension + "] Erro: " + e.Message);
                return Jsonreturn("-1", functiontype + " Erro: " + e.Message, functiontype);
            }
        }

        /// <summary>
        /// Dials toaddress from the stored Extension; a frame without "toaddress" throws and gets
        /// an error reply.
        /// </summary>
        public String ctimakecall(dynamic input)
        {
            String functiontype = "";

            try
            {
                functiontype = input.type;

                var destination = (string)input.toaddress;

                log(functiontype + ">> Extension [" + Extension + "] Destination [" + destination + "]");

                int resultado = DMCCClient.DMCCMakeCall(Extension, destination);
                if (resultado == 0)
                {
                    string retorno = Jsonreturn("0", functiontype + " - Destination " + destination, functiontype);
                    return retorno;
                }
                else
                {
                    log("Error " + functiontype + " - Destination " + destination);
                    string retorno = Jsonreturn("-1", functiontype + " - Destination " + destination, functiontype);
                    return retorno;
                }
            }
            catch (Exception e)
            {
                log(functiontype + " Erro: " + e.Message);
                return Jsonreturn("-1", functiontype + " Erro: " + e.Message, functiontype);
            }
        }

        /// <summary>
        /// Starts a callback from the stored Extension to toaddress, following the same reply
        /// pattern as makecall.
        /// </summary>
        public String cticallbackstart(dynamic input)
        {
            String functiontype = "";

            try
            {
                functiontype = input.type;

                var destination = (string)input.toaddress;

                log(functiontype + ">> Extension [" + Extension + "] Destination [" + destination + "]");

                int resultado = DMCCClient.DMCCCallbackStart(Extension, destination);
                if (resultado == 0)
                {
                    string retorno = Jsonreturn("0", functiontype + " - Destination " + destination, functiontype);
                    return retorno;
                }
                else
                {
                    log("Error " + functiontype + " - Destination " + destination);
                    string retorno = Jsonreturn("-1", functiontype + " - Destination " + destination, functiontype);
                    return retorno;
                }
            }
            catch (Exception e)
            {
                log(functiontype + " Erro: " + e.Message);
                return Jsonreturn("-1", functiontype + " Erro: " + e.Message, functiontype);
            }
        }

        /// <summary>
        /// Sends a tag over raw TCP to the ACR server named in settings. With Extension "4001",
        /// ACRField "F" and tag "x", the line is "1 SENDTAG STN:4001: INUM:000000000000000:
        /// &lt;TAG&gt;&lt;F&gt;x&lt;/F&gt;&lt;/TAG&gt;". Success means only that the bytes were
        /// written; no answer is read.
        /// </summary>
        public String ctisendtag(dynamic input)
        {
            String functiontype = "";

            try
            {
                functiontype = input.type;
                log(functiontype + ">> Extension [" + Extension + "] SendTAG [" + input.tag + "]");

                //Envio de tag para ACR de gravacoes
                if (Connect(VelreRa.Properties.Settings.Default.ACRServer, VelreRa.Properties.Settings.Default.ACRPort, "1 SENDTAG STN:" + Extension + ": INUM:000000000000000: <TAG><" + VelreRa.Properties.Settings.Default.ACRField + ">" + input.tag + "</" + VelreRa.Properties.Settings.Default.ACRField + "></TAG>"))
                {
                    string retorno = Jsonreturn("0", functiontype + " - SendTAG " + input.tag, functiontype);
                    return retorno;
                }
                else
                {
                    string retorno = Jsonreturn("-1", functiontype + " - SendTAG " + input.tag, functiontype);
                    return retorno;
                }
            }
            catch (Exception e)
            {
                log(functiontype + " Erro: " + e.Message);
                return Jsonreturn("-1", functiontype + " Erro: " + e.Message, functiontype);
            }
        }

        /// <summary>
        /// Opens a connection, writes the message once as ASCII and closes it. Characters outside
        /// ASCII are sent as '?'. It returns false after logging any connection or write failure.
        /// </summary>
        private bool Connect(String server, Int32 port, String sendmessage)
        {
            try
            {
                using (TcpClient client = new TcpClient(server, port))
                {
                // Get a client stream for reading and writing.
                NetworkStream stream = client.GetStream();

                // Translate the passed message into ASCII and store it as a Byte array.
                Byte[] data = System.Text.Encoding.ASCII.GetBytes(sendmessage);

                // Send the message to the connected TcpServer.
                stream.Write(data, 0, data.Length);

                client.Close();

                return true;
                }

            }
            catch (Exception e)
            {
                log("TCP Client (TAG) Erro: " + e.Message);
            }

            return false;
        }

        /// <summary>
        /// Cancels a pending callback with the client's reason, or "MaxTries" when the reason is
        /// empty. A missing or null "reason" throws and produces a -1 reply.
        /// </summary>
        public String cticallbackcancel(dynamic input)
        {
            String functiontype = "";

            try
            {
                functiontype = input.type;
                var destination = (string)input.reason;
                log(functiontype + ">> Extension [" + Extension + "] CancelReason [" + destination + "]");

                if (destination.Length == 0)
                {
                    destination = "MaxTries";
                }

                int resultado = DMCCClient.DMCCCallbackCancel(destination);
                if (resultado == 0)
                {
                    string retorno = Jsonreturn("0", functiontype + " - CancelReason " + destination, functiontype);
                    return retorno;
                }
                else
                {
                    log("Error " + functiontype + " - CancelReason " + destination);
                    string retorno = Jsonreturn("-1", functiontype + " - CancelReason " + destination, functiontype);
                    return retorno;
                }
            }
            catch (Exception e)
            {
                log(functiontype + " Erro: " + e.Message);
                return Jsonreturn("-1", functiontype + " Erro: " + e.Message, functiontype);
            }
        }
        /// <summary>
        /// Takes the held CallID off hold; CallID comes from the latest DMCC event.
        /// </summary>
        public String ctiretrieve(dynamic input)
        {
            String functiontype = "";
            try
            {
                functiontype = input.type;
                log(functiontype + ">> CallID [" + CallID + "] Extension [" + Extension + "]");

                int resultado = DMCCClient.DMCCRetrieve(CallID, AgentID, Extension);

                if (resultado == 0)
                {
                    string retorno = Jsonreturn("0", functiontype + " - CallID: " + CallID + "AgentID:" + AgentID, functiontype);
                    return retorno;
                }
                else
                {
                    log("Error " + functiontype + " - CallID:" + CallID);
                    string retorno = Jsonreturn("-1", functiontype + " - CallID:" + CallID, functiontype);
                    return retorno;
                }
            }
            catch (Exception e)
            {
                log(functiontype + " Erro: " + e.Message);
                return Jsonreturn("-1", functiontype + " Erro: " + e.Message, functiontype);
            }
        }

        /// <summary>
        /// Puts CallID on hold for the stored agent and extension.
        /// </summary>
        public String ctihold(dynamic input)
        {
            String functiontype = "";
            try
            {
                functiontype = input.type;
                log(functiontype + ">> AgentID [" + AgentID + "] CallID [ " + CallID + "] Extension [" + Extension + "]");

                int resultado = DMCCClient.DMCCHold(CallID, AgentID, Extension);

                if (resultado == 0)
                {
                    string retorno = Jsonreturn("0", functiontype + " - CallID: " + CallID + "AgentID:" + AgentID, functiontype);
                    return retorno;
                }
                else
                {
                    log("Error " + functiontype + " - CallID:" + CallID);
                    string retorno = Jsonreturn("-1", functiontype + " - CallID:" + CallID, functiontype);
                    return retorno;
                }
            }
            catch (Exception e)
            {
                log(functiontype + " Erro: " + e.Message);
                return Jsonreturn("-1", functiontype + " Erro: " + e.Message, functiontype);
            }
        }

        /// <summary>
        /// Hangs up CallID; the call's end arrives later as a DMCC event and is forwarded through
        /// the event handler.
        /// </summary>
        public String ctihangup(dynamic input)
        {
            String functiontype = "";
            try
            {
                functiontype = input.type;
                log(functiontype + ">> AgentID [" + AgentID + "] CallID [ " + CallID + "] Extension [" + Extension + "]");

                int resultado = DMCCClient.DMCCHangup(CallID, AgentID, Extension);

                if (resultado == 0)
                {
                    string retorno = Jsonreturn("0", functiontype + " - CallID: " + CallID + " AgentID:" + AgentID, functiontype);
                    return retorno;
                }
                else
                {
                    log("Error " + functiontype + " - CallID:" + CallID);
                    string retorno = Jsonreturn("-1", functiontype + " - CallID:" + CallID, functiontype);
                    return retorno;
                }
            }
            catch (Exception e)
            {
                log(functiontype + " Erro: " + e.Message);
                return Jsonreturn("-1", functiontype + " Erro: " + e.Message, functiontype);
            }
        }

        /// <summary>
        /// Asks DMCCClient for the agent's state; the argument is ignored. The state itself arrives
        /// later as an OnGetAgentState event, and every caller shown discards the returned reply.
        /// </summary>
        public String ctigetstateagent(dynamic input)
        {
            String functiontype = "CTIGETSTATEAGENT";

            try
            {
                int resultado = DMCCClient.DMCCGetStateAgent(AgentID, Extension);

                if (resultado == 0)
                {
                    string retorno = Jsonreturn("0", functiontype + "AgentID:" + AgentID, functiontype);
                    return retorno;
                }
                else
                {
                    log("Error " + functiontype);
                    string retorno = Jsonreturn("-1", functiontype, functiontype);
                    return retorno;
                }
            }
            catch (Exception e)
            {
                log(functiontype + " Erro: " + e.Message);
                return Jsonreturn("-1", functiontype + " Erro: " + e.Message, functiontype);
            }
        }
        /// <summary>
        /// Builds every reply. Only the description is escaped and quoted by JsonConvert.ToString;
        /// type and code are inserted as they are. Jsonreturn("0", "ready - AgentID:7", "ready")
        /// gives {"type":"ready","retuncode":"0","descricao":"ready - AgentID:7"}. Changing the key
        /// spelling changes the format clients receive.
        /// </summary>
        public String Jsonreturn(String returncode, String description, String functionname)
        {
            return "{\"type\":\"" + functionname + "\",\"retuncode\":\"" + returncode + "\",\"descricao\":" + JsonConvert.ToString(description ?? "") + "}";
        }

        /// <summary>
        /// Handles each DMCC event: records call fields, forwards the frame to the client (filtered
        /// and sometimes enriched), auto-answers, stores established calls, runs the
        /// after-call-work poll and requests fresh state.
        /// </summary>
        private void DMCCClient_OnDMCCTextFrame(object sender, TextFrameEventArgs e)
        {
            try
            {                
                String jsonout = e.Text;
                log(jsonout);

                if (string.IsNullOrWhiteSpace(jsonout)) return;

                var converter = new ExpandoObjectConverter();
                dynamic json = JsonConvert.DeserializeObject<ExpandoObject>(jsonout, converter);

                string DeviceID = "";
                string ANI = "";

                // A CallID key updates the shared field that later commands act on.
                foreach (KeyValuePair<string, object> entry in json)
                {

                    string key = entry.Key;
                    string value = entry.Value as string;

                    if (key == "CallID") CallID = value;
                    if (key == "CalledDeviceId") DeviceID = value;
                    if (key == "ANI") ANI = value;
                }

                // Context lookup key: ANI "5511" and CalledDeviceId "4001" give "5511_4001";
                // either part may be empty.
                string UniqueID = ANI + '_' + DeviceID;
                var type = (string)json.type;

                // OnSetAgentState is never forwarded. OnGetAgentState is forwarded only when it is
                // not contained in the previous state frame, and OnResetApplicationSession is
                // never forwarded.
                if (type != "OnSetAgentState")
                {
                    if (type == "OnGetAgentState")
                    {
                        if (strStatusOnGetAgentState.IndexOf(jsonout) < 0)
                        {
                            strStatusOnGetAgentState = jsonout;
                            callback.Send(CreateMessage(jsonout));
                        }
                    }
                    else if (type != "OnResetApplicationSession")
                    {
                        // Delivered and established calls get context from ContextServer, at
                        // ContextServerPath followed by the unique key, when that server is
                        // configured.
                        if (type.IndexOf("OnDelivered") >= 0 || type.IndexOf("OnEstablished") >= 0)
                        {
                            String serverContext = Properties.Settings.Default.ContextServer;
                            String pathContext = Properties.Settings.Default.ContextServerPath;

                            if (!String.IsNullOrEmpty(serverContext))
                            {
                                String jsonContext = BeldevelDB.MakeRequest(serverContext, "GET", pathContext + UniqueID, null, null);
                                if (!String.IsNullOrEmpty(jsonContext))
                                {
                                    // Drops the frame's last character, the closing brace when the
                                    // frame is a JSON object, and appends a "Context" member
                                    // holding the raw response. This holds only when the response
                                    // is itself valid JSON.
                                    jsonout = jsonout.Substring(0, jsonout.Length - 1) + ",\"Context\":" + jsonContext + "}";
                                }
                            }
                        }

                        callback.Send(CreateMessage(jsonout));
                    }
                }

                // Auto-answer runs in the background and reads CallID when the task runs, not when
                // the event arrived.
                if (jsonout.IndexOf("OnDelivered") > 0 && VelreRa.Properties.Settings.Default.AutoAnswer)
                {
                    Task.Factory.StartNew(() =>
                    {
                        DMCCClient.DMCCAnswer(CallID, AgentID, Extension);
                    });
                }

                if (jsonout.IndexOf("OnEstablished") > 0)
                {
                    // Established calls are stored as {"proesa":frame} on a separate thread, so
                    // the event handler does not wait for the database.
                    new Thread(UpdateSessionDB).Start(new UpdateSessionParameters { AgentID = AgentID, CTI = CTI, SessionID = SessionID, CallID = CallID, message = "{\"proesa\":" + jsonout + "}" });
                }

                // An AfterCallWork state starts the half-second one-shot poll unless one is
                // already running; any other state stops it. The keep-alive timer formerly in
                // atimerevt keeps running, since it stops itself through its own source.
                if (type == "OnGetAgentState")
                {
                    int in_status = jsonout.IndexOf("AfterCallWork");
                    if (in_status > 0)
                    {
                        if (isKeepAlive == false)
                        {
                            strStatusOnGetAgentStateAfter = jsonout;
                            isKeepAlive = true;
                            tryKeepAlive = 0;
                            atimerevt = new System.Timers.Timer(1000 * 0.5);
                            atimerevt.Elapsed += new System.Timers.ElapsedEventHandler(HandleTimerRefresh);
                            atimerevt.AutoReset = false;
                            atimerevt.Enabled = true;
                            atimerevt.Start();
                        }
                    }
                    else
                    {
                        if (isKeepAlive == true)
                        {
                            log("DMCCClient_OnDMCCTextFrame - OnGetAgentState - isKeepAlive (stop_)");
                            atimerevt.Stop();
                            atimerevt.EndInit();
                            isKeepAlive = false;
                        }
                    }
                }
                
                // Every event except state, call information and CSTA errors triggers a state
                // request. Excluding OnGetAgentState keeps the state reply from triggering another
                // request.
                if (jsonout.IndexOf("OnGetAgentState") <= 0 && jsonout.IndexOf("OnGetCallInformation") <= 0 && jsonout.IndexOf("CSTAErrorCode") <= 0)
                {
                    log("DMCCClient_OnDMCCTextFrame - OnGetAgentState");
                    ctigetstateagent("CTIGETSTATEAGENT"); //Pedindo um getstateagent após cada evento recebido pela dmcc informando que algo mudou
                }
            }
            catch (Exception dmccex)
            {                
                string strError = dmccex.Message;
                log("DMCCClient_ErrDMCCTextFrame " + dmccex.Message);
                // Messages about an aborted or failed client channel clear isRunning, so the
                // keep-alive timer stops on its next tick.
                if (strError.Contains("cannot be used for communication because it has been Aborted") || strError.Contains("System.ServiceModel.Channels.ServiceChannel"))
                {
                    isRunning = false;
                }
                log("DMCCClient_OnDMCCTextFrameErr (i) " + e.Text.ToString());
            }
        }

        /// <summary>
        /// Ends wrap-up with two empty arguments and reports 0 whenever DMCCEndWrapup returns
        /// without throwing.
        /// </summary>
        public String ctiendwrapup(dynamic input)
        {
            String functiontype = "";
            try
            {
                functiontype = input.type;

                DMCCClient.DMCCEndWrapup("", "");

                log(functiontype);
                return Jsonreturn("0", functiontype, functiontype);
            }
            catch (Exception e)
            {
                log(functiontype + " Erro: " + e.Message);
                return Jsonreturn("-1", functiontype + " Erro: " + e.Message, functiontype);
            }
        }
        private void UpdateMailings(object obj)
        {
            UpdateMailingParameters input = (UpdateMailingParameters)obj;
        }

        /// <summary>
        /// Thread entry point, which takes an object because Thread.Start passes one; it unpacks
        /// the parameters and writes the call event to the session row.
        /// </summary>
        private void UpdateSessionDB(object obj)
        {
            UpdateSessionParameters input = (UpdateSessionParameters)obj;

            objDB.UpdateSessionDB(input.AgentID, input.SessionID, input.CTI, input.CallID, input.message);

        }

        /// <summary>
        /// Builds a flat JSON object with "type" first, then one string member for each key.
        /// ("OnKeepAlive", {AgentID: "7"}) gives {"type":"OnKeepAlive","AgentID":"7"}. Values are
        /// inserted without escaping.
        /// </summary>
        public String Jsonsend(String functionname, NameValueCollection parameters)
        {
            String jsonsend = "";
            jsonsend = "{" + "\"type\":\"" + functionname + "\"";

            foreach (String key in parameters.AllKeys)
            {
                jsonsend = jsonsend + ",\"" + key + "\":\"" + parameters[key] + "\"";
            }
            jsonsend = jsonsend + "}";

            return jsonsend;
        }
        /// <summary>
        /// Wraps the UTF-8 bytes in a byte-stream message marked as a text WebSocket frame. On
        /// failure it logs and returns null, which callers pass on to callback.Send unchanged.
        /// </summary>
        private Message CreateMessage(string content)
        {
            try
            {
                Message wsMessage = ByteStreamMessage.CreateMessage(new ArraySegment<byte>(System.Text.Encoding.UTF8.GetBytes(content)));
                wsMessage.Properties["WebSocketMessageProperty"] = new WebSocketMessageProperty()
                {
                    MessageType = System.Net.WebSockets.WebSocketMessageType.Text
                };

                return wsMessage;
            }
            catch (Exception exp)
            {
                log("CreateMessageErr " + exp.Message);
                return null;
            }
        }

        private String readMatriz()
        {
            String configvalue = "";

            try
            {

                string baseDirectory = System.IO.Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory);
                string configFile = baseDirectory + @"\config.json";
                using (StreamReader reader = new StreamReader(configFile))
                {
                    string json = reader.ReadToEnd();
                    var converter = new ExpandoObjectConverter();
                    dynamic tsd = JsonConvert.DeserializeObject<ExpandoObject>(json, converter);
                    foreach (KeyValuePair<string, object> x in tsd)
                    {
                        string key = x.Key;
                        string value = x.Value as string;
                    }
                }

                return configvalue;

            }
            catch (Exception e)
            {
                log("readMatrizErr " + e.Message);
            }

            return configvalue;
        }

    }
}
