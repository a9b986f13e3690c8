using Avaya.ApplicationEnablement.DMCC;
using VelreRa.AESHelper;
using VelreRa.DB;
using VelreRa.Properties;
using static VelreRa.VelreRaLog;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Hosting;

namespace VelreRa.Avaya
{
    /// <summary>
    /// One instance serves one agent and one extension: identity, call ids, agent state and
    /// callback counters are instance fields changed both by library callbacks and by the tasks
    /// this class starts, so an instance should not be shared between agents.
    /// </summary>
    public class DMCCInterface : IDisposable
    {
        /// <summary>
        /// Does no setup; DMCCRegister must run first to create the service provider and load the
        /// server and switch settings, and DMCCLogin then supplies the agent, extension, password
        /// and session values that every later request uses.
        /// </summary>
        public DMCCInterface()
        {
        }

        #region Declarations for DMCC/AES/CM
        /// <summary>
        /// Reason text handed to ShutDownSession when a terminal register or unregister response
        /// reports an error or a code other than "1".
        /// </summary>
        private const string APPLICATION_ERROR = "Application Setup Error";
        /// <summary>
        /// Most recent snapshot response that reached the end of the snapshot handler without an
        /// error. It stays null until then; the conference-error handler replays it to resend held
        /// and connected calls, and the display handler reads its device id.
        /// </summary>
        global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.SnapshotDeviceResponseArgs lastSnapshotDeviceResponseArgsReceived = null;
        /// <summary>
        /// The one DMCC service provider for this agent. DMCCRegister creates it when none exists
        /// or when the existing one has no session id; FinalizeCallbacks, a server-connection-down
        /// event and a failed registration set it back to null, which lets the next DMCCRegister
        /// build a fresh one.
        /// </summary>
        private global::Avaya.ApplicationEnablement.DMCC.ServiceProvider serviceProvider;
        /// <summary>
        /// Device object for the agent's extension, created by DMCCLogin. Its device id string is
        /// what connection-cleared events are compared with and what call-information requests use,
        /// and it is released when the application session stops.
        /// </summary>
        private global::Avaya.ApplicationEnablement.DMCC.Device ownerDevice = null;
        private global::Avaya.ApplicationEnablement.DMCC.Device recordingDevice = null;
        private GetCallInformation GetInformationLocal;
        private System.DateTime tmrStartConnect;
        private System.DateTime tmrEndConnected;
        private TelephonyCallState DMCC_currentCallState;
        /// <summary>
        /// Bare extension number set by DMCCLogin. Requests turn it into the full device id
        /// extension:cmName:cmIpAddr:0, and event handlers compare it with the part of an event's
        /// device id before the first colon to tell the agent's own leg from the other party.
        /// </summary>
        public string Extension { get; set; }
        /// <summary>
        /// Agent password kept from DMCCLogin so that DMCCCallbackPause and DMCCCallbackCancel,
        /// which take no credentials, can still send SetAgentState requests.
        /// </summary>
        public string Password { get; set; }
        /// <summary>
        /// Caller's session text, set by DMCCLogin. log() copies whatever follows "id=" into every
        /// log prefix, and the text is passed as it is to SessionRemove when a login or session
        /// fails.
        /// </summary>
        public string SessionID { get; set; }
        /// <summary>
        /// Set by DMCCCallbackconfig and copied into the callback history record when a callback is
        /// answered, cancelled or wrapped up.
        /// </summary>
        public string OperatorID { get; set; }
        /// <summary>
        /// Starts empty so log() can build a prefix before DMCCLogin has run.
        /// </summary>
        public string AgentID { get; set; } = "";
        /// <summary>
        /// Return value of GetDeviceId in DMCCLogin; it is only written to the log.
        /// </summary>
        public int intDeviceID { get; set; } = 0;
        /// <summary>
        /// Filled from the call-information response. While it is at most one character long, each
        /// agent-state response asks for call information again; once known it is sent in every
        /// toolbar update.
        /// </summary>
        private string agentName { get; set; } = "";
        private bool currentlyRecording = false;
        private string currentDisplay = "";
        private bool recorderOnHook = true;
        /// <summary>
        /// Tracks lamp 263 on the agent's phone: false while that lamp flashes and true once it
        /// goes off.
        /// </summary>
        private bool originatorIdle = true;
        private string localIpAddress = null;
        /// <summary>
        /// Session id reported by a successful start-session response.
        /// </summary>
        private string applicationSessionId = null;
        /// <summary>
        /// Full device id of the agent leg most recently acted on. Answer, hold, retrieve, hangup,
        /// make-call, callback and single-step transfer requests overwrite it from their extension
        /// argument; the delivered event sets it to the called device id, and the consultation
        /// response sets it to the new call's device.
        /// </summary>
        private string ActiveCallDeviceId { get; set; }
        /// <summary>
        /// Agent device id set only by DMCCConsultationCall. DMCCTransfer and DMCCConference build
        /// both of their call identifiers on it, so a consultation call must be made before either
        /// is used.
        /// </summary>
        private string HeldCallDeviceId { get; set; }
        /// <summary>
        /// Call id of the call on hold, from the held event or a snapshot. It starts empty so the
        /// Length tests in DMCCRetrieve and ToolbarDisplay work before any hold; a retrieve does
        /// not clear it.
        /// </summary>
        private string HeldCallCallId { get; set; } = "";
        /// <summary>
        /// Call id of the call in progress. The consultation response sets it to the new consulted
        /// call, which DMCCTransfer, DMCCConference and DMCCRetrieve then pair with HeldCallCallId.
        /// </summary>
        private string ActiveCallCallId { get; set; }
        /// <summary>
        /// Called party of the last established call, cut at its first colon. DMCCRetrieve uses it
        /// to drop the consulted party before taking back the held call; both clear responses and
        /// DMCCRetrieve reset it to empty.
        /// </summary>
        private string CalledDeviceId { get; set; } = "";
        /// <summary>
        /// Text copies of the agent info from the last agent-state response, or logged-out values
        /// set locally. ToolbarDisplay works only from these strings and treats the agent as logged
        /// in only when loggedOnState is exactly "True"; any other value, such as the local
        /// "false", counts as logged out.
        /// </summary>
        private string loggedOnState { get; set; }
        private string agentState { get; set; }
        private string workMode { get; set; }
        private string talkState { get; set; }
        private string reasonCode { get; set; }
        /// <summary>
        /// Local connection state text of the agent's current call, such as "alerting", "hold" or
        /// "connected", from call events and snapshots. ToolbarDisplay picks the call buttons from
        /// it while talkState is "OnCall", and clears it when the agent is logged out or idle.
        /// </summary>
        private string CallStateLocal { get; set; }
        /// <summary>
        /// The Can flags are outputs of ToolbarDisplay. They persist between calls, and each switch
        /// case there sets only some of them, so a flag the current state does not set keeps its
        /// value from an earlier update.
        /// </summary>
        private bool CanLogin { get; set; }
        private bool CanLogout { get; set; }
        private bool CanReady { get; set; }
        private bool CanPause { get; set; }
        private bool CanAnswer { get; set; }
        private bool CanHangup { get; set; }
        private bool CanTransfer { get; set; }
        private bool CanConference { get; set; }
        private bool CanHold { get; set; }
        private bool CanRetrieve { get; set; }
        private bool CanDial { get; set; }
        private bool CanCompleteInteraction { get; set; }
        /// <summary>
        /// True after DMCCConference until a clear response or a conference hangup. While set,
        /// DMCCHangup drops only the agent's own connection instead of clearing the whole call or
        /// starting a callback transfer.
        /// </summary>
        private bool blnConferenceStart = false;
        /// <summary>
        /// Enables automatic callback; set by DMCCCallbackconfig. When false, a connection clear
        /// never starts the callback flow, though retries already under way still follow
        /// blnCallbackStart and blnCallbackDial.
        /// </summary>
        private bool blnCallbackActive { get; set; } = false;
        /// <summary>
        /// True from the first OnCallback until DMCCCallbackCancel. While set, agent-state
        /// responses report the agent as "agentBusy", and DMCCHangup transfers the call to
        /// strVDNPISC instead of clearing it.
        /// </summary>
        private bool blnCallbackStart { get; set; } = false;
        /// <summary>
        /// True between DMCCCallbackStart issuing its MakeCall and the next connection clear that
        /// emits OnCallback. While set, make-call, delivered and established messages show the
        /// callback number and fill the callback history.
        /// </summary>
        private bool blnCallbackDial { get; set; } = false;
        /// <summary>
        /// Number of the party whose drop started the callback; reused for every retry and cleared
        /// by DMCCCallbackCancel.
        /// </summary>
        private string ANICallback { get; set; } = "";
        /// <summary>
        /// Working callback history record. Call events stamp nat_timestamp so a connection clear
        /// can measure the call length from it; a retry replaces it with a new record.
        /// </summary>
        private CallbackHistoryParameters pCallbackHistory = new CallbackHistoryParameters();
        private CallbackHistoryParameters pCallbackHistoryclear = new CallbackHistoryParameters();
        /// <summary>
        /// Count of OnCallback messages sent since the last cancel. It is sent as "Tries" before
        /// being incremented, so the first callback reports 0, and DMCCCallbackCancel resets it.
        /// </summary>
        private int intTryCallback { get; set; } = 0;
        private int intMaxCallback { get; set; } = 3;
        /// <summary>
        /// Call length in seconds that a dropped call must exceed to be offered a callback; 10
        /// until DMCCCallbackconfig replaces it. With 10, a call cleared after 10 seconds does not
        /// qualify and one cleared after 11 does.
        /// </summary>
        private int intShortcall { get; set; } = 10;
        /// <summary>
        /// Monitor id from the StartMonitor response. A delivered event whose monitor id differs
        /// from it is sent to the client as OnEstablished instead of OnDelivered.
        /// </summary>
        public string monitorCrossRefID { get; set; }
        public bool blnOnDelivered { get; set; } = false;
        /// <summary>
        /// Set after each established event and cleared by a clear-call response.
        /// </summary>
        private bool blnOnEstablished { get; set; } = false;
        public enum ATTWorkMode
        {
            wmNone = -1,
            wmAuxWork = 1,
            wmAftcalWk = 2,
            wmAutoIn = 3,
            wmManualIn = 4
        }
        /// <summary>
        /// Reason code of the last DMCCPause, or -1 when the agent was last made ready.
        /// DMCCCallbackCancel reads it to put the agent back where it was: not ready with this code
        /// when it is zero or more, auto-in ready otherwise.
        /// </summary>
        private short _intPauseReason = -1;

        public enum TelephonyCallState
        {
            NoCall,
            Originated,
            Alerting,
            Connected,
            Held,
            Conferenced,
            Failed
        }

        /// <summary>
        /// Starts true and is cleared when a StartMonitor request fails. A reset-session response
        /// that finds it false stops the application session.
        /// </summary>
        public bool isRunning { get; set; } = true;
        /// <summary>
        /// Destination read from settings. DMCCHangup single-step transfers the call there while a
        /// callback is in progress, and DMCCConsultationCall appends "D" plus AgentID to the UUI
        /// when the destination contains it.
        /// </summary>
        private string strVDNPISC = Settings.Default.VDN_PISC;

        /// <summary>
        /// Database helper; its SessionRemove is called with AgentID, SessionID and "AVAYA"
        /// whenever login fails or the session is lost.
        /// </summary>
        public BeldevelDB objDB = new BeldevelDB();
        /// <summary>
        /// Marks that the pause-reason and transfer lists were already sent. ToolbarDisplay
        /// attaches them only to the first update that shows the agent logged in; the logout paths
        /// set it back to false so the next login sends them again.
        /// </summary>
        public bool isSendMatriz { get; set; } = false;

        /// <summary>
        /// Connection and switch settings. DMCCRegister overwrites these defaults from the
        /// configuration file before any connection is attempted, and every device id is built from
        /// cmName and cmIpAddr.
        /// </summary>
        private int AESPort = 4721;
        private string AESServer = "127.0.0.1";
        private string AESLogin = "";
        private string AESPassword = "";
        private string cmIpAddr = "";
        private string cmName = "";
        /// <summary>
        /// PauseReasons and MatrizTransf hold JSON array text built in DMCCRegister; ToolbarDisplay
        /// inserts them unquoted into the toolbar message.
        /// </summary>
        private string PauseReasons = "";
        private string MatrizTransf = "";
        private string Produckey = "";
        /// <summary>
        /// Raw UUI digits from the last incoming call. Delivered events set it only when the UUI is
        /// non-empty, established events always; outgoing-call messages and consultations without
        /// their own UUI reuse its decoded form.
        /// </summary>
        private string strTransferUUI = "";

        #endregion

        #region Dispose
        /// <summary>
        /// Runs Dispose(true) and drops any exception. The finalizer still runs later, but its
        /// Dispose(false) returns at once because the disposed flag is already set.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Dispose(true);
            }
            catch (Exception Err)
            {

            }
        }


        // Virtual method to allow derived classes to 
        // override the Dispose logic if they want to.
        protected virtual void Dispose(bool disposing)
        {
            try
            {
                // Makes repeat calls no-ops; the only state this method changes is the disposed
                // flag.
                if (disposed)
                    return;

                // Need to dispose managed resources if being called manually
                if (disposing)
                {

                }

                // Dispose unmanaged resources
                disposed = true;
            }
            catch (Exception Err)
            {
                log("DisposeErr " + Err.Message, "Error");
            }
        }

        /// <summary>
        /// Set by the first Dispose call, from either the public method or the finalizer.
        /// </summary>
        bool disposed = false;

        // Destructor
        ~DMCCInterface()
        {
            // Exceptions are logged rather than thrown, since an exception escaping a finalizer
            // ends the process.
            try
            {
                Dispose(false);
            }
            catch (Exception er)
            {
                log("DMCCInterfaceErr " + er.Message, "Error");
            }
        }
        #endregion

        /// <summary>
        /// Raised with every outgoing message: JSON text from Jsonsend, the XML from Jsonreturn,
        /// the plain "OnWrapup" text and raw error strings. Most raises happen on separate tasks,
        /// so handlers can run concurrently and messages can arrive in a different order than the
        /// events that produced them.
        /// </summary>
        public event EventHandler<TextFrameEventArgs> DMCCTextFrame;


        /// <summary>
        /// Prefixes each line with the agent id and the part of SessionID after "id=", then writes
        /// through the shared service log. For AgentID "7001" and SessionID "x?id=42", "Login" is
        /// written as "[7001-42]Login". An "id=" at position 0 fails the &gt; 0 test, leaving the
        /// number empty; any exception, including a null SessionID before DMCCLogin, drops the line
        /// silently.
        /// </summary>
        public void log(string logMessage, string logtipo)
        {
            try
            {

                string logNumber = "";


                if (SessionID.IndexOf("id=") > 0)
                    logNumber = SessionID.Substring(SessionID.IndexOf("id=") + 3, SessionID.Length - (SessionID.IndexOf("id=") + 3));

                //MASTER LOG
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("[" + AgentID + "-" + logNumber + "]" + logMessage, logtipo);
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Raises DMCCTextFrame if anyone subscribed; an exception from a handler is logged at
        /// Debug level and not passed back to the callback that called this.
        /// </summary>
        protected virtual void OnDMCCTextFrame(string text)
        {
            try
            {
                DMCCTextFrame?.Invoke(this, new TextFrameEventArgs(text));
            }
            catch (Exception er)
            {
                log("OnDMCCTextFrameErr " + er.Message, "Debug");

            }
        }
        /// <summary>
        /// Marks the current agent-state request: "DMCCLogin" during login, "DMCCLogout" for a
        /// forced logout and empty otherwise. The set-agent-state response sends an extra OnLogout
        /// when it reads "DMCCLogout" and echoes the value in OnSetAgentState.
        /// </summary>
        public string SetUserMode
        {
            get
            {
                return _setusermode;
            }

            set
            {
                // Can add extra functionality here before setting, or after setting
                _setusermode = value;
            }
        }
        private string _setusermode = "";

        /// <summary>
        /// Sent to the client under the key "CanDial".
        /// </summary>
        private bool CanMakeCall { get; set; }
        private bool CanTransferCall { get; set; }

        /// <summary>
        /// Builds a flat JSON object of the form {"type":functionname,"key":"value",...} by plain
        /// string concatenation. Values are escaped as JSON string text, except a pre-built array
        /// ("[{...") that callers unquote afterwards. A null value is written as an empty string.
        /// </summary>
        public string Jsonsend(string functionname, NameValueCollection parameters)
        {
            string sreturn = "";
            try
            {
                // The function name is inserted without escaping, unlike the values, so it must
                // not contain quotes or backslashes.
                sreturn = "{\"type\":\"" + functionname + "\"";

                foreach (String key in parameters.AllKeys)
                {
                    string value;
                    value = parameters[key];

                    // Error texts from the library can arrive wrapped in a CSTA error-code XML
                    // element; the declaration with the opening tag is removed and then the
                    // closing tag, leaving the inner element text.
                    if (key == "message")
                    {
                        value = value.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?><CSTAErrorCode xmlns=\"http://www.ecma-international.org/standards/ecma-323/csta/ed3\">", "");
                        value = value.Replace("</CSTAErrorCode>", "");


                    }
                    // Each pair is appended as ,"key":value. A value such as 12 becomes "12"
                    // through JsonConvert.ToString, with quotes and backslashes escaped, and null
                    // becomes "". A value starting with "[{" is wrapped in quotes unescaped so
                    // that ToolbarDisplay can strip those quotes and embed the array.
                    sreturn += ",\"" + key + "\":" + (value != null && value.StartsWith("[{") ? "\"" + value + "\"" : JsonConvert.ToString(value ?? ""));

                }
                sreturn += "}";
                return sreturn;
            }
            catch
            {
                // On any exception the text built so far is returned as it is, without the closing
                // brace.
                return sreturn;
            }
        }

        #region Dmcc Callbacks

        /// <summary>
        /// Subscribes this instance to the provider's session, call-control, call-information and
        /// XML events and then keeps the provider. DMCCRegister calls it before
        /// StartApplicationSession so no response is missed; device-level handlers are added
        /// separately in DMCCLogin because the device does not exist yet.
        /// </summary>
        private void InitializeCallbacks(
         global::Avaya.ApplicationEnablement.DMCC.ServiceProvider ServiceProvider)
        {
            try
            {
                ServiceProvider.OnSystemRegisterResponse += new global::Avaya.ApplicationEnablement.DMCC.SystemRegisterResponseHandler
                   (ServiceProvider_OnSystemRegisterResponse);
                ServiceProvider.OnSystemRegisterAbortEvent += new global::Avaya.ApplicationEnablement.DMCC.SystemRegisterAbortEventHandler(ServiceProvider_OnSystemRegisterAbortEvent);
                ServiceProvider.OnSystemRegisterCancelResponse += new global::Avaya.ApplicationEnablement.DMCC.SystemRegisterCancelResponseHandler(ServiceProvider_OnSystemRegisterCancelResponse);
                ServiceProvider.OnStartApplicationSessionResponse
                += new global::Avaya.ApplicationEnablement.DMCC.StartApplicationSessionResponseHandler
                (ServiceProvider_OnStartApplicationSessionResponse);
                ServiceProvider.OnStopApplicationSessionResponse
                += new global::Avaya.ApplicationEnablement.DMCC.StopApplicationSessionResponseHandler
                (ServiceProvider_OnStopApplicationSessionResponse);
                ServiceProvider.GetCallInformationLink.OnGetCallInformationResponse += new global::Avaya.ApplicationEnablement.DMCC.GetCallInformationResponseHandler(ServiceProvider_OnGetCallInformationResponse);
                ServiceProvider.OnResetApplicationSessionResponse += new global::Avaya.ApplicationEnablement.DMCC.ResetApplicationSessionResponseHandler(ServiceProvider_OnResetApplicationSessionResponse);
                // OnStartMonitorResponse is subscribed here for the common-response overload (the
                // snapshot step) and again near the end of this method for the monitor id.
                ServiceProvider.getThirdPartyCallController.OnStartMonitorResponse +=
                    new global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallControlStartMonitorResponseHandler((s, a) => getThirdPartyCallController_OnStartMonitorResponse(s, (global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.ThirdPartyCallControlCommonResponseArgs)a));
                ServiceProvider.getThirdPartyCallController.OnAgentWorkingAfterCallEvent += new global::Avaya.ApplicationEnablement.DMCC.AgentWorkingAfterCallEventHandler(getThirdPartyCallController_OnAgentWorkingAfterCallEvent);
                ServiceProvider.getThirdPartyCallController.OnStopMonitorResponse +=
                    new global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallControlStopMonitorResponseHandler(getThirdPartyCallController_OnStopMonitorResponse);
                ServiceProvider.getThirdPartyCallController.OnSingleStepConferenceCallResponse += new global::Avaya.ApplicationEnablement.DMCC.SingleStepConferenceCallResponseHandler(getThirdPartyCallController_OnSingleStepConferenceCallResponse);
                ServiceProvider.getThirdPartyCallController.OnSnapshotDeviceResponse +=
                    new global::Avaya.ApplicationEnablement.DMCC.SnapshotDeviceResponseHandler(getThirdPartyCallController_OnSnapshotDeviceResponse);
                ServiceProvider.getThirdPartyCallController.OnAgentLoggedOnEvent += new global::Avaya.ApplicationEnablement.DMCC.AgentLoggedOnEventHandler(getThirdPartyCallController_OnAgentLoggedOnEvent);
                ServiceProvider.getThirdPartyCallController.OnAgentReadyEvent += new global::Avaya.ApplicationEnablement.DMCC.AgentReadyEventHandler(getThirdPartyCallController_OnAgentReadyEvent);
                ServiceProvider.getThirdPartyCallController.OnAgentNotReadyEvent += new global::Avaya.ApplicationEnablement.DMCC.AgentNotReadyEventHandler(getThirdPartyCallController_OnAgentNotReadyEvent);
                ServiceProvider.getThirdPartyCallController.OnSetAgentStateResponse += new global::Avaya.ApplicationEnablement.DMCC.SetAgentStateResponseHandler(getThirdPartyCallController_OnSetAgentStateResponse);
                ServiceProvider.getThirdPartyCallController.OnGetAgentStateResponse += new global::Avaya.ApplicationEnablement.DMCC.GetAgentStateResponseHandler(getThirdPartyCallController_OnGetAgentStateResponse);


                ServiceProvider.getThirdPartyCallController.OnDeliveredEvent += new global::Avaya.ApplicationEnablement.DMCC.DeliveredEventHandler(getThirdPartyCallController_OnDeliveredEvent);
                ServiceProvider.getThirdPartyCallController.OnHeldEvent += new global::Avaya.ApplicationEnablement.DMCC.HeldEventHandler(getThirdPartyCallController_OnHeldEvent);
                ServiceProvider.getThirdPartyCallController.OnConnectionClearedEvent += new global::Avaya.ApplicationEnablement.DMCC.ConnectionClearedEventHandler(getThirdPartyCallController_OnConnectionClearedEvent);
                ServiceProvider.getThirdPartyCallController.OnRetrievedEvent += new global::Avaya.ApplicationEnablement.DMCC.RetrievedEventHandler(getThirdPartyCallController_OnRetrievedEvent);
                ServiceProvider.getThirdPartyCallController.OnTransferredEvent += new global::Avaya.ApplicationEnablement.DMCC.TransferredEventHandler(getThirdPartyCallController_OnTransferredEvent);
                ServiceProvider.getThirdPartyCallController.OnHoldCallResponse += new global::Avaya.ApplicationEnablement.DMCC.HoldCallResponseHandler(getThirdPartyCallController_OnHoldCallResponse);
                ServiceProvider.getThirdPartyCallController.OnClearCallResponse += new global::Avaya.ApplicationEnablement.DMCC.ClearCallResponseHandler(getThirdPartyCallController_OnClearCallResponse);
                ServiceProvider.getThirdPartyCallController.OnClearConnectionResponse += new global::Avaya.ApplicationEnablement.DMCC.ClearConnectionResponseHandler(getThirdPartyCallController_OnClearConnectionResponse);
                ServiceProvider.getThirdPartyCallController.OnAnswerCallResponse += new global::Avaya.ApplicationEnablement.DMCC.AnswerCallResponseHandler(getThirdPartyCallController_OnAnswerCallResponse);
                ServiceProvider.getThirdPartyCallController.OnEstablishedEvent += new global::Avaya.ApplicationEnablement.DMCC.EstablishedEventHandler(getThirdPartyCallController_OnEstablishedEvent);
                ServiceProvider.getThirdPartyCallController.OnMakeCallResponse += new global::Avaya.ApplicationEnablement.DMCC.MakeCallResponseHandler(getThirdPartyCallController_OnMakeCallResponse);
                ServiceProvider.getThirdPartyCallController.OnConsultationCallResponse += new global::Avaya.ApplicationEnablement.DMCC.ConsultationCallResponseHandler(getThirdPartyCallController_OnConsultationCallResponse);
                ServiceProvider.getThirdPartyCallController.OnSingleStepTransferCallResponse += new global::Avaya.ApplicationEnablement.DMCC.SingleStepTransferCallResponseHandler(getThirdPartyCallController_OnSingleStepTransferCallResponse);
                ServiceProvider.getThirdPartyCallController.OnFailedEvent += new global::Avaya.ApplicationEnablement.DMCC.FailedEventHandler(getThirdPartyCallController_OnFailedEvent);
                ServiceProvider.getThirdPartyCallController.OnQueuedEvent += new global::Avaya.ApplicationEnablement.DMCC.QueuedEventHandler(getThirdPartyCallController_OnQueuedEvent);
                ServiceProvider.getThirdPartyCallController.OnCallClearedEvent += new global::Avaya.ApplicationEnablement.DMCC.CallClearedEventHandeler(getThirdPartyCallController_OnCallClearedEvent);
                ServiceProvider.getThirdPartyCallController.OnOriginatedEvent += new global::Avaya.ApplicationEnablement.DMCC.OriginatedEventHandler(getThirdPartyCallController_OnOriginatedEvent);
                // A lost server connection is handled as a logout by
                // ServiceProvider_OnServerConnectionDownEvent.
                ServiceProvider.OnServerConnectionDownEvent += new global::Avaya.ApplicationEnablement.DMCC.ServerConnectionDownEventHandler(ServiceProvider_OnServerConnectionDownEvent);
                ServiceProvider.getThirdPartyCallController.OnStartMonitorResponse += new global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallControlStartMonitorResponseHandler(getThirdPartyCallController_OnStartMonitorResponse);


                // Raw XML traffic, logged only when the AESXML setting is on.
                ServiceProvider.getXmlProcessor.OnXmlMessageReceivedEvent += new global::Avaya.ApplicationEnablement.DMCC.XmlMessageReceivedEventHandler(OnXmlMessageReceivedEventMethod);


                // Stored last, so if a subscription throws, the field keeps the provider
                // DMCCRegister assigned before calling this.
                this.serviceProvider = ServiceProvider;
            }
            catch (Exception er)
            {
                log("InitializeCallbacksErr " + er.Message, "Error");
            }
        }

        /// <summary>
        /// Detaches the handlers that InitializeCallbacks and DMCCLogin attached, then drops the
        /// device and provider references so that DMCCRegister creates a new provider next time.
        /// The stop-session response runs it on a separate task after asking for the device
        /// release.
        /// </summary>
        public void FinalizeCallbacks()
        {
            string Err = "";
            try
            {
                // Only the provider is tested. If ownerDevice is null, the first removal throws
                // and the catch still clears both fields, leaving the provider's handlers attached
                // to that provider.
                if (serviceProvider != null)
                {

                    Err += "OnGetDeviceIdResponse,";
                    // Removal works with a new delegate because delegates built on the same method
                    // of the same instance compare equal.
                    ownerDevice.OnGetDeviceIdResponse -= new global::Avaya.ApplicationEnablement.DMCC.GetDeviceIdResponseHandler(ownerDevice_OnGetDeviceIdResponse);

                    Err += "OnReleaseDeviceIdResponse,";
                    ownerDevice.OnReleaseDeviceIdResponse -= new global::Avaya.ApplicationEnablement.DMCC.ReleaseDeviceIdResponseHandler(ownerDevice_OnReleaseDeviceIdResponse);

                    Err += "OnRegisterTerminalResponse,";
                    ownerDevice.getPhone.OnRegisterTerminalResponse -= new global::Avaya.ApplicationEnablement.DMCC.RegisterTerminalResponseHandler(ownerDevice_getPhone_OnRegisterTerminalResponse);

                    Err += "OnUnregisterTerminalResponse,";
                    ownerDevice.getPhone.OnUnregisterTerminalResponse -= new global::Avaya.ApplicationEnablement.DMCC.UnregisterTerminalResponseHandler(ownerDevice_getPhone_OnUnregisterTerminalResponse);

                    Err += "OnLampUpdatedEvent,";
                    ownerDevice.getPhone.OnLampUpdatedEvent -= new global::Avaya.ApplicationEnablement.DMCC.LampUpdatedEventHandler(ownerDevice_getPhone_OnLampUpdatedEvent);

                    Err += "OnGetDisplayResponse,";
                    ownerDevice.getPhone.OnGetDisplayResponse -= new global::Avaya.ApplicationEnablement.DMCC.GetDisplayResponseHandler(getPhone_OnGetDisplayResponse);

                    Err += "OnResetApplicationSessionResponse,";
                    this.serviceProvider.OnResetApplicationSessionResponse -= new global::Avaya.ApplicationEnablement.DMCC.ResetApplicationSessionResponseHandler(ServiceProvider_OnResetApplicationSessionResponse);

                    Err += "OnEstablishedEvent,";
                    this.serviceProvider.getThirdPartyCallController.OnEstablishedEvent -= new global::Avaya.ApplicationEnablement.DMCC.EstablishedEventHandler(getThirdPartyCallController_OnEstablishedEvent);

                    Err += "OnDeliveredEvent,";
                    this.serviceProvider.getThirdPartyCallController.OnDeliveredEvent -= new global::Avaya.ApplicationEnablement.DMCC.DeliveredEventHandler(getThirdPartyCallController_OnDeliveredEvent);

                    Err += "OnAgentWorkingAfterCallEvent,";
                    this.serviceProvider.getThirdPartyCallController.OnAgentWorkingAfterCallEvent -= new global::Avaya.ApplicationEnablement.DMCC.AgentWorkingAfterCallEventHandler(getThirdPartyCallController_OnAgentWorkingAfterCallEvent);

                    Err += "OnStopMonitorResponse,";
                    this.serviceProvider.getThirdPartyCallController.OnStopMonitorResponse -= new global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallControlStopMonitorResponseHandler(getThirdPartyCallController_OnStopMonitorResponse);

                    Err += "OnSingleStepConferenceCallResponse,";
                    this.serviceProvider.getThirdPartyCallController.OnSingleStepConferenceCallResponse -= new global::Avaya.ApplicationEnablement.DMCC.SingleStepConferenceCallResponseHandler(getThirdPartyCallController_OnSingleStepConferenceCallResponse);

                    Err += "OnSnapshotDeviceResponse,";
                    this.serviceProvider.getThirdPartyCallController.OnSnapshotDeviceResponse -= new global::Avaya.ApplicationEnablement.DMCC.SnapshotDeviceResponseHandler(getThirdPartyCallController_OnSnapshotDeviceResponse);

                    Err += "OnAgentLoggedOnEvent,";
                    this.serviceProvider.getThirdPartyCallController.OnAgentLoggedOnEvent -= new global::Avaya.ApplicationEnablement.DMCC.AgentLoggedOnEventHandler(getThirdPartyCallController_OnAgentLoggedOnEvent);

                    Err += "OnAgentReadyEvent,";
                    this.serviceProvider.getThirdPartyCallController.OnAgentReadyEvent -= new global::Avaya.ApplicationEnablement.DMCC.AgentReadyEventHandler(getThirdPartyCallController_OnAgentReadyEvent);

                    Err += "OnAgentNotReadyEvent,";
                    this.serviceProvider.getThirdPartyCallController.OnAgentNotReadyEvent -= new global::Avaya.ApplicationEnablement.DMCC.AgentNotReadyEventHandler(getThirdPartyCallController_OnAgentNotReadyEvent);

                    Err += "OnSetAgentStateResponse,";
                    this.serviceProvider.getThirdPartyCallController.OnSetAgentStateResponse -= new global::Avaya.ApplicationEnablement.DMCC.SetAgentStateResponseHandler(getThirdPartyCallController_OnSetAgentStateResponse);

                    Err += "OnGetAgentStateResponse,";
                    this.serviceProvider.getThirdPartyCallController.OnGetAgentStateResponse -= new global::Avaya.ApplicationEnablement.DMCC.GetAgentStateResponseHandler(getThirdPartyCallController_OnGetAgentStateResponse);

                    Err += "OnHeldEvent,";
                    this.serviceProvider.getThirdPartyCallController.OnHeldEvent -= new global::Avaya.ApplicationEnablement.DMCC.HeldEventHandler(getThirdPartyCallController_OnHeldEvent);

                    Err += "OnConnectionClearedEvent,";
                    this.serviceProvider.getThirdPartyCallController.OnConnectionClearedEvent -= new global::Avaya.ApplicationEnablement.DMCC.ConnectionClearedEventHandler(getThirdPartyCallController_OnConnectionClearedEvent);

                    Err += "OnRetrievedEvent,";
                    this.serviceProvider.getThirdPartyCallController.OnRetrievedEvent -= new global::Avaya.ApplicationEnablement.DMCC.RetrievedEventHandler(getThirdPartyCallController_OnRetrievedEvent);

                    Err += "OnTransferredEvent,";
                    this.serviceProvider.getThirdPartyCallController.OnTransferredEvent -= new global::Avaya.ApplicationEnablement.DMCC.TransferredEventHandler(getThirdPartyCallController_OnTransferredEvent);

                    Err += "OnHoldCallResponse,";
                    this.serviceProvider.getThirdPartyCallController.OnHoldCallResponse -= new global::Avaya.ApplicationEnablement.DMCC.HoldCallResponseHandler(getThirdPartyCallController_OnHoldCallResponse);
                    Err += "OnClearCallResponse,";
                    this.serviceProvider.getThirdPartyCallController.OnClearCallResponse -= new global::Avaya.ApplicationEnablement.DMCC.ClearCallResponseHandler(getThirdPartyCallController_OnClearCallResponse);

                    Err += "OnClearConnectionResponse,";
                    this.serviceProvider.getThirdPartyCallController.OnClearConnectionResponse -= new global::Avaya.ApplicationEnablement.DMCC.ClearConnectionResponseHandler(getThirdPartyCallController_OnClearConnectionResponse);

                    Err += "OnAnswerCallResponse,";
                    this.serviceProvider.getThirdPartyCallController.OnAnswerCallResponse -= new global::Avaya.ApplicationEnablement.DMCC.AnswerCallResponseHandler(getThirdPartyCallController_OnAnswerCallResponse);

                    Err += "OnMakeCallResponse,";
                    this.serviceProvider.getThirdPartyCallController.OnMakeCallResponse -= new global::Avaya.ApplicationEnablement.DMCC.MakeCallResponseHandler(getThirdPartyCallController_OnMakeCallResponse);

                    Err += "OnConsultationCallResponse,";
                    this.serviceProvider.getThirdPartyCallController.OnConsultationCallResponse -= new global::Avaya.ApplicationEnablement.DMCC.ConsultationCallResponseHandler(getThirdPartyCallController_OnConsultationCallResponse);

                    Err += "OnSingleStepTransferCallResponse,";
                    this.serviceProvider.getThirdPartyCallController.OnSingleStepTransferCallResponse -= new global::Avaya.ApplicationEnablement.DMCC.SingleStepTransferCallResponseHandler(getThirdPartyCallController_OnSingleStepTransferCallResponse);

                    Err += "OnFailedEvent,";
                    this.serviceProvider.getThirdPartyCallController.OnFailedEvent -= new global::Avaya.ApplicationEnablement.DMCC.FailedEventHandler(getThirdPartyCallController_OnFailedEvent);


                    Err += "OnOriginatedEvent,";
                    this.serviceProvider.getThirdPartyCallController.OnOriginatedEvent -= new global::Avaya.ApplicationEnablement.DMCC.OriginatedEventHandler(getThirdPartyCallController_OnOriginatedEvent);

                    Err += "OnServerConnectionDownEvent,";
                    this.serviceProvider.OnServerConnectionDownEvent -= new global::Avaya.ApplicationEnablement.DMCC.ServerConnectionDownEventHandler(ServiceProvider_OnServerConnectionDownEvent);

                    Err += "OnStartMonitorResponse,";
                    this.serviceProvider.getThirdPartyCallController.OnStartMonitorResponse -= new global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallControlStartMonitorResponseHandler(getThirdPartyCallController_OnStartMonitorResponse);

                    Err += "OnXmlMessageReceivedEvent,";
                    this.serviceProvider.getXmlProcessor.OnXmlMessageReceivedEvent -= new global::Avaya.ApplicationEnablement.DMCC.XmlMessageReceivedEventHandler(OnXmlMessageReceivedEventMethod);

                    Err += "OnStartApplicationSessionResponse,";
                    this.serviceProvider.OnStartApplicationSessionResponse -= new global::Avaya.ApplicationEnablement.DMCC.StartApplicationSessionResponseHandler(ServiceProvider_OnStartApplicationSessionResponse);

                    Err += "OnStopApplicationSessionResponse,";
                    this.serviceProvider.OnStopApplicationSessionResponse -= new global::Avaya.ApplicationEnablement.DMCC.StopApplicationSessionResponseHandler(ServiceProvider_OnStopApplicationSessionResponse);

                    Err += "OnGetCallInformationResponse,";
                    this.serviceProvider.GetCallInformationLink.OnGetCallInformationResponse -= new global::Avaya.ApplicationEnablement.DMCC.GetCallInformationResponseHandler(ServiceProvider_OnGetCallInformationResponse);



                    ownerDevice = null;
                    serviceProvider = null;
                }
            }
            catch (Exception)
            {
                ownerDevice = null;
                serviceProvider = null;
            }

        }


        #endregion

        #region XML Messages
        /// <summary>
        /// Writes each raw XML message to the AES message log when the AESXML setting is on. The
        /// write runs on its own task so the library's callback thread does not wait on the file.
        /// </summary>
        private void OnXmlMessageReceivedEventMethod(object sender, global::Avaya.ApplicationEnablement.DMCC.XmlProcessor.XmlMessageReceivedEventArgs e)
        {
            try
            {
                if (Properties.Settings.Default.AESXML)
                {
                    Task.Factory.StartNew(() =>
                    {
                        LogAESMsg.LogMessageToFile("[" + AgentID + "] " + e.getMessage, "Debug");
                    });
                }
            }
            catch (Exception Erro)
            {
                log("OnXmlMessageReceivedEventMethodErr " + Erro.Message, "Error");
            }
        }
        #endregion

        #region DMCC Close Session/UnRegister

        /// <summary>
        /// Tells the client that the session was reset, with no other fields. When isRunning has
        /// been cleared by a failed StartMonitor, it also stops the application session, which
        /// leads on to the stop-session handler's cleanup.
        /// </summary>
        private void ServiceProvider_OnResetApplicationSessionResponse(object sender, global::Avaya.ApplicationEnablement.DMCC.ServiceProvider.ResetApplicationSessionResponseArgs e)
        {
            try
            {
                NameValueCollection parameters = new NameValueCollection();

                string strSend = Jsonsend("OnResetApplicationSession", parameters);


                Task.Factory.StartNew(() =>
                {
                    OnDMCCTextFrame(strSend);
                });

                if (isRunning == false)
                {
                    Task.Factory.StartNew(() =>
                    {
                        this.serviceProvider.StopApplicationSession("Application Request", null);
                    });
                }
            }
            catch (Exception Erro)
            {
                log("OnGetCallInformationResponseErr " + Erro.Message, "Error");
            }
        }

        /// <summary>
        /// Stores the agent name when the response carries no error; ToolbarDisplay and the
        /// agent-state response read it from agentName. An error response leaves the previous name
        /// in place.
        /// </summary>
        private void ServiceProvider_OnGetCallInformationResponse(object sender, global::Avaya.ApplicationEnablement.DMCC.CallInformationLink.GetCallInformationResponseArgs e)
        {
            try
            {
                if (string.IsNullOrEmpty(e.getError.ToString()))
                {
                    NameValueCollection parameters = new NameValueCollection();
                    agentName = e.getCallInformation.getAgentName.ToString();
                    parameters["agentName"] = agentName;


                }
            }
            catch (Exception Erro)
            {
                log("OnGetCallInformationResponseErr " + Erro.Message, "Error");
            }
        }

        /// <summary>
        /// After a clean stop: waits one second, asks for the device id to be released, resets the
        /// agent fields to logged out, sends the toolbar and detaches all handlers on a separate
        /// task. An error response is only logged and changes nothing.
        /// </summary>
        private void ServiceProvider_OnStopApplicationSessionResponse(object sender, global::Avaya.ApplicationEnablement.DMCC.ServiceProvider.StopApplicationSessionResponseArgs e)
        {

            if (string.IsNullOrEmpty(e.getError) == false)
            {
                log("ServiceProvider_OnStopApplicationSessionResponseErr(getError) " + e.getError.ToString(), "Error");
            }
            else
            {
                try
                {
                    log("ServiceProvider_OnStopApplicationSessionResponse >> ", "Debug");

                    // Blocks the library callback thread for one second before the release request
                    // is made.
                    Thread.Sleep(1000);

                    Task.Factory.StartNew(() =>
                    {
                        ownerDevice.ReleaseDeviceId(ownerDevice.getDeviceIdAsString);
                    });


                    // Logged-out values: ToolbarDisplay maps agentNull to "Logoff" with only Login
                    // allowed, and the empty talk state disables every call action.
                    loggedOnState = "false";
                    agentState = "agentNull";
                    talkState = "";
                    workMode = "";

                    string sendcanbuttons = ToolbarDisplay();
                    Task.Factory.StartNew(() =>
                    {
                        OnDMCCTextFrame(sendcanbuttons);
                    });

                    Task.Factory.StartNew(() =>
                    {
                        FinalizeCallbacks();
                    });

                    string strSessionId = serviceProvider.getSessionId.ToString();

                    log("ServiceProvider_OnStopApplicationSessionResponse << Session ID [" + strSessionId + "]", "Debug");

                }
                catch (Exception Erro)
                {

                    {

                        // On any failure in the cleanup the agent is still reported logged out,
                        // with the same reset values and toolbar update.
                        log("ServiceProvider_OnStopApplicationSessionResponseErr " + Erro.Message, "Error");


                        loggedOnState = "false";
                        agentState = "agentNull";
                        talkState = "";
                        workMode = "";

                        string sendcanbuttons = ToolbarDisplay();
                        Task.Factory.StartNew(() =>
                        {
                            OnDMCCTextFrame(sendcanbuttons);
                        });


                        Task.Factory.StartNew(() =>
                        {
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Treats a lost AES connection as a forced logout: the client gets OnLogout naming the
        /// agent and extension, then a logged-out toolbar, the database session is removed and the
        /// provider reference is dropped so the next DMCCRegister starts over.
        /// </summary>
        private void ServiceProvider_OnServerConnectionDownEvent(object sender, global::Avaya.ApplicationEnablement.DMCC.ServiceProvider.ServerConnectionDownEventArgs e)
        {
            try
            {
                string strRetorno = "ServiceProvider_OnServerConnectionDownEvent Reason [" + e.getReason.ToString() + "]";

                NameValueCollection parameters = new NameValueCollection();
                parameters["eventcti"] = "OnServerConnectionDownEvent";
                string strSend = Jsonsend("CSTAErrorCode", parameters);
                log(strRetorno, "Debug");

                loggedOnState = "false";
                agentState = "agentNull";
                workMode = "Undefined";
                talkState = "Undefined";

                // The message is added to the same collection that still holds eventcti, so
                // OnLogout carries both keys.
                parameters["message"] = "[" + AgentID + "] Extension [" + Extension + "]";
                strSend = Jsonsend("OnLogout", parameters);

                Task.Factory.StartNew(() =>
                {
                    OnDMCCTextFrame(strSend);
                });



                // These values overwrite the "Undefined" ones set above before ToolbarDisplay
                // reads them, so the toolbar shows empty talk and work states with only Login
                // allowed.
                loggedOnState = "false";
                agentState = "agentNull";
                talkState = "";
                workMode = "";

                string sendcanbuttons = ToolbarDisplay();
                Task.Factory.StartNew(() =>
                {
                    OnDMCCTextFrame(sendcanbuttons);
                });


                // Removes this agent's session record under the "AVAYA" key.
                objDB.SessionRemove(AgentID, SessionID, "AVAYA");
                serviceProvider = null;
            }
            catch (Exception Erro)
            {
                log("ServiceProvider_OnServerConnectionDownEventErr " + Erro.Message, "Debug");
            }
        }

        /// <summary>
        /// Handles a cancelled system registration by logging the error, marking the agent logged
        /// out with "Undefined" work and talk states and removing the database session. The changed
        /// state reaches the client through a later toolbar update.
        /// </summary>
        private void ServiceProvider_OnSystemRegisterCancelResponse(object sender, global::Avaya.ApplicationEnablement.DMCC.ServiceProvider.SystemRegisterCancelResponseArgs e)
        {
            try
            {
                string strRetorno = "ServiceProvider_OnSystemRegisterCancelResponse Error [" + e.getError.ToString() + "]";

                NameValueCollection parameters = new NameValueCollection();
                parameters["eventcti"] = "OnSystemRegisterCancelResponse";
                string strSend = Jsonsend("CSTAErrorCode", parameters);

                Task.Factory.StartNew(() =>
                {
                }
                );

                log(strRetorno, "Debug");
                loggedOnState = "false";
                agentState = "agentNull";
                workMode = "Undefined";
                talkState = "Undefined";
                objDB.SessionRemove(AgentID, SessionID, "AVAYA");


                parameters["message"] = "[" + AgentID + "] Extension [" + Extension + "]";
                strSend = Jsonsend("OnLogout", parameters);

            }
            catch (Exception Erro)
            {
                log("ServiceProvider_OnSystemRegisterCancelResponseErr " + Erro.Message, "Debug");
            }
        }

        /// <summary>
        /// Same handling as the cancel response, for an aborted system registration; the log line
        /// names the register id.
        /// </summary>
        private void ServiceProvider_OnSystemRegisterAbortEvent(object sender, global::Avaya.ApplicationEnablement.DMCC.ServiceProvider.SystemRegisterAbortEventArgs e)
        {
            try
            {
                string strRetorno = "ServiceProvider_OnSystemRegisterAbortEvent RegisterID [" + e.SysStatRegisterID.ToString() + "]";

                NameValueCollection parameters = new NameValueCollection();
                parameters["eventcti"] = "OnSystemRegisterAbortEvent";
                string strSend = Jsonsend("CSTAErrorCode", parameters);

                Task.Factory.StartNew(() =>
                {
                }
                );
                log(strRetorno, "Debug");
                loggedOnState = "false";
                agentState = "agentNull";
                workMode = "Undefined";
                talkState = "Undefined";
                objDB.SessionRemove(AgentID, SessionID, "AVAYA");
                parameters["message"] = "[" + AgentID + "] Extension [" + Extension + "]";
                strSend = Jsonsend("OnLogout", parameters);
            }
            catch (Exception Erro)
            {
                log("ServiceProvider_OnSystemRegisterAbortEventErr " + Erro.Message, "Debug");
            }
        }

        /// <summary>
        /// Same handling again, applied to every system-register response whether or not getError
        /// holds text.
        /// </summary>
        private void ServiceProvider_OnSystemRegisterResponse(object sender, global::Avaya.ApplicationEnablement.DMCC.ServiceProvider.SystemRegisterResponseArgs e)
        {
            try
            {
                string strRetorno = "ServiceProvider_OnSystemRegisterResponse Reason [" + e.getError.ToString() + "]";

                NameValueCollection parameters = new NameValueCollection();
                parameters["eventcti"] = "OnSystemRegisterResponse";
                string strSend = Jsonsend("CSTAErrorCode", parameters);

                Task.Factory.StartNew(() =>
                {
                }
                );
                log(strRetorno, "Debug");
                loggedOnState = "false";
                agentState = "agentNull";
                workMode = "Undefined";
                talkState = "Undefined";
                objDB.SessionRemove(AgentID, SessionID, "AVAYA");
                parameters["message"] = "[" + AgentID + "] Extension [" + Extension + "]";
                strSend = Jsonsend("OnLogout", parameters);
            }
            catch (Exception Erro)
            {
                log("ServiceProvider_OnSystemRegisterResponseErr " + Erro.Message, "Debug");
            }
        }

        /// <summary>
        /// An error is sent to the client as CSTAErrorCode with the error text and logged as FATAL.
        /// On success the session id is kept in applicationSessionId; the provider's own session id
        /// is what DMCCRegister later checks to skip a second registration.
        /// </summary>
        private void ServiceProvider_OnStartApplicationSessionResponse(object sender, global::Avaya.ApplicationEnablement.DMCC.ServiceProvider.StartApplicationSessionResponseArgs e)
        {
            if (string.IsNullOrEmpty(e.getError) == false)
            {
                string strRetorno = "ServiceProvider_StartApplicationSessionResponse_Error [" + e.getError.ToString() + "]";

                NameValueCollection parameters = new NameValueCollection();

                parameters["message"] = e.getError.ToString();
                parameters["eventcti"] = "StartApplicationSessionResponse";
                string strSend = Jsonsend("CSTAErrorCode", parameters);
                Task.Factory.StartNew(() =>
                {
                    OnDMCCTextFrame(strSend);
                });
                log("ServiceProvider_StartApplicationSessionResponse_Error " + e.getError.ToString(), "FATAL");
            }
            else
            {
                try
                {

                    string strRetorno = "ServiceProvider_OnStartApplicationSessionResponse [" + e.getSessionId.ToString() + "]";
                    applicationSessionId = e.getSessionId.ToString();
                    log(strRetorno, "Debug");
                }
                catch (Exception Erro)
                {
                    log("ServiceProvider_StartApplicationSessionResponse_Error " + Erro.Message, "FATAL");
                }
            }
        }

        #endregion

        #region getThirdPartyCallController_OnEvent

        /// <summary>
        /// Acts only on a failed single-step conference: puts recordingDevice's hookswitch on hook,
        /// waits one second, then runs the snapshot handler again on the last stored snapshot to
        /// resend the held and connected calls it listed.
        /// </summary>
        private void getThirdPartyCallController_OnSingleStepConferenceCallResponse(object sender, global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.SingleStepConferenceCallResponseArgs e)
        {
            if (e.getError.Length > 0)
            {
                log("getThirdPartyCallController_OnSingleStepConferenceCallResponse " + e.getError.ToString(), "Error");
                recorderOnHook = true;

                recordingDevice.getPhone.SetHookswitchStatus(true, null);

                Thread.Sleep(1000);

                getThirdPartyCallController_OnSnapshotDeviceResponse(sender, lastSnapshotDeviceResponseArgsReceived);
            }
        }

        /// <summary>
        /// Handles the StartMonitor response through the common-response overload. On error
        /// isRunning is cleared so a later reset response stops the session; on success the
        /// extension is snapshotted, and that response reports any calls already on the phone.
        /// </summary>
        private void getThirdPartyCallController_OnStartMonitorResponse(object sender, global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.ThirdPartyCallControlCommonResponseArgs e)
        {
            try
            {
                if (e.getError != "")
                {
                    string strRetorno = "getThirdPartyCallController_OnStartMonitorResponseError [" + e.getError.ToString() + "]";
                    isRunning = false;

                    log(strRetorno, "Debug");
                }
                else
                {
                    string strSessionId = serviceProvider.getSessionId.ToString();

                    string strRetorno = "getThirdPartyCallController_OnStartMonitorResponse [" + strSessionId + "]"; ;
                    log(strRetorno, "Debug");

                    serviceProvider.getThirdPartyCallController.SnapshotDevice(Extension + ":" + cmName + ":" + cmIpAddr + ":0", null);

                }
            }
            catch (Exception Erro)
            {
                string strRetorno = "getThirdPartyCallController_StartMonitorResponseError b[" + e.getError.ToString() + "]" + Erro.Message;
                log(strRetorno, "Debug");
                isRunning = false;
            }
        }

        /// <summary>
        /// Keeps the held call id and local state for DMCCRetrieve, DMCCTransfer, DMCCConference
        /// and ToolbarDisplay, then sends OnHold with the call id, holding device and state. On
        /// failure the client gets the raw error text instead of JSON.
        /// </summary>
        private void getThirdPartyCallController_OnHeldEvent(object sender, global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.HeldEventArgs e)
        {
            try
            {
                NameValueCollection parameters = new NameValueCollection();
                parameters["CallID"] = e.getHeldConnectionId.getCallId.ToString();
                parameters["DeviceId"] = e.getHoldingDeviceId.ToString();
                parameters["CallState"] = e.getLocalConnectionInfo.ToString();

                HeldCallCallId = e.getHeldConnectionId.getCallId.ToString();
                CallStateLocal = e.getLocalConnectionInfo.ToString();
                string strSend = Jsonsend("OnHold", parameters);
                Task.Factory.StartNew(() =>
                {
                    OnDMCCTextFrame(strSend);
                });
            }
            catch (Exception Erro)
            {
                Task.Factory.StartNew(() =>
                {
                    OnDMCCTextFrame("getThirdPartyCallController_HeldEventErr [" + Erro.Message + "]");
                });
                log("getThirdPartyCallController_HeldEventErr [" + Erro.Message + "]", "Debug");
            }
        }

        /// <summary>
        /// Runs for every dropped connection on the monitored calls. It measures how long the call
        /// lasted, sends OnConnectionCleared only when the agent's own leg dropped, and decides
        /// whether to start or retry a callback to the dropped party.
        /// </summary>
        private void getThirdPartyCallController_OnConnectionClearedEvent(object sender, global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.ConnectionClearedEventArgs e)
        {
            try
            {
                log("getThirdPartyCallController_OnConnectionClearedEvent >> CallID [" + e.getDroppedConnectionId.getCallId.ToString() + "]", "Debug");

                NameValueCollection parameters = new NameValueCollection();
                parameters["CallIDDrop"] = e.getDroppedConnectionId.getCallId.ToString();
                parameters["DeviceId"] = e.getReleasingDeviceId.ToString();

                // Keeps only the number before the first colon, so "7001:cm1:x:0" becomes "7001";
                // an id without a colon, or starting with one, is left whole.
                string strDeviceDrop = e.getDroppedConnectionId.getDeviceIdAsString;

                if (strDeviceDrop.IndexOf(":") > 0)
                    strDeviceDrop = strDeviceDrop.Substring(0, strDeviceDrop.IndexOf(":"));

                string strDeviceOwner = ownerDevice.getDeviceIdAsString;

                if (strDeviceOwner.IndexOf(":") > 0)
                    strDeviceOwner = strDeviceOwner.Substring(0, strDeviceOwner.IndexOf(":"));

                // Call length in seconds, measured from pCallbackHistory.nat_timestamp, which
                // originated and established events and the callback branches of make-call and
                // delivered reset. Stamped at 10:00:00 and cleared at 10:00:25 gives 25, stored as
                // nat_elapsedtime; a stamp not earlier than now leaves 0. Convert.ToInt32 rounds
                // to the nearest integer, halves going to the even one.
                int tmrdif = 0;

                tmrEndConnected = System.DateTime.Now;

                if (tmrEndConnected > pCallbackHistory.nat_timestamp)
                {
                    try
                    {
                        TimeSpan dateSpanDif = tmrEndConnected.Subtract(pCallbackHistory.nat_timestamp);

                        if (dateSpanDif.TotalSeconds > 0)
                        {
                            tmrdif = Convert.ToInt32(dateSpanDif.TotalSeconds);
                            pCallbackHistory.nat_elapsedtime = tmrdif;
                        }
                    }
                    catch (Exception Err)
                    {

                    }
                }

                log(
                    "getThirdPartyCallController_OnConnectionClearedEvent " +
                    "CallID [" + e.getDroppedConnectionId.getCallId.ToString() + "] " +
                    "Device [" + strDeviceDrop + "] " +
                    "Timer Connected [" + tmrdif.ToString() + "] " +
                    "Shortcall Callback [" + intShortcall.ToString() + "]"
                    , "Debug");

                string strSend = "";
                // Only a drop of the agent's own leg is reported to the client; drops of other
                // parties are logged and may still start a callback below.
                if (strDeviceOwner == strDeviceDrop)
                {
                    strSend = Jsonsend("OnConnectionCleared", parameters);
                    Task.Factory.StartNew(() =>
                    {
                        OnDMCCTextFrame(strSend);
                    });


                }


                log("getThirdPartyCallController_OnConnectionClearedEvent " +
                    "blnCallbackActive [" + blnCallbackActive.ToString() + "] " +
                    "blnCallbackStart [" + blnCallbackStart.ToString() + "] " +
                    "blnCallbackDial [" + blnCallbackDial.ToString() + "] " +
                    "Extenstion [" + Extension + "] " +
                    "strDeviceDrop [" + strDeviceDrop + "] " +
                    "tmrdif [" + tmrdif.ToString() + "]"
                    , "Debug");
                // && binds tighter than ||, so this reads: (callback enabled, none started, the
                // dropped leg is not the agent's and the call lasted longer than intShortcall) or
                // (a callback was started and has just been dialled). With intShortcall 10, a
                // caller dropping after 25 seconds starts one; after DMCCCallbackStart dials, the
                // next clear of any leg retries whatever the length.
                if (blnCallbackActive == true && blnCallbackStart == false && Extension != strDeviceDrop && tmrdif > intShortcall || (blnCallbackStart == true && blnCallbackDial == true))
                {
                    log("getThirdPartyCallController_OnConnectionClearedEvent Callback >> " +
                        "Tries [" + intTryCallback + "]"
                        , "Debug");

                    // On the first callback the dropped number becomes ANICallback; retries reuse
                    // that number and start a new history record.
                    if (blnCallbackStart == false)
                    {
                        ANICallback = strDeviceDrop;

                        parameters["Callback"] = strDeviceDrop;
                    }
                    else
                    {
                        // The working record is reset to a fresh record before it is filled in.
                        pCallbackHistory = new CallbackHistoryParameters();
                        pCallbackHistory.nat_telephoneorigin = ANICallback;
                        parameters["Callback"] = ANICallback;
                        pCallbackHistory.nat_name = "";
                        pCallbackHistory.nat_timestamp = System.DateTime.Now;
                    }

                    parameters["Tries"] = intTryCallback.ToString();

                    log("getThirdPartyCallController_OnConnectionClearedEvent Callback " +
                       "[" + parameters["Callback"] + "] " +
                       "Tries [" + intTryCallback + "]"
                       , "Debug");

                    // The agent is moved to work-not-ready before OnCallback is sent, and stays
                    // there until DMCCCallbackCancel restores the earlier pause or ready state.
                    DMCCCallbackPause();

                    strSend = Jsonsend("OnCallback", parameters);
                    Task.Factory.StartNew(() =>
                    {

                        OnDMCCTextFrame(strSend);
                    });

                    // blnCallbackDial is cleared so the next retry needs another
                    // DMCCCallbackStart; the try count goes up after it was sent, so the first
                    // OnCallback carries Tries 0.
                    blnCallbackStart = true;
                    blnCallbackDial = false;
                    intTryCallback = intTryCallback + 1;
                }
            }
            catch (Exception Erro)
            {
                string strSend = "getThirdPartyCallController_ConnectionClearedEventErr[" + Erro.Message + "]";
                log("getThirdPartyCallController_ConnectionClearedEventErr [" + Erro.Message + "]", "Error");
            }
        }

        /// <summary>
        /// Sends OnRetrieved with the retrieved call id under both CallIDRetrieve and CallID, the
        /// retrieving device and the local state, and updates CallStateLocal. If reading the event
        /// fails, OnRetrieved still goes out with a message key and whichever fields were filled
        /// before the failure.
        /// </summary>
        private void getThirdPartyCallController_OnRetrievedEvent(object sender, global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.RetrievedEventArgs e)
        {
            NameValueCollection parameters = new NameValueCollection();
            try
            {
                parameters["CallIDRetrieve"] = e.getRetrievedConnectionId.getCallId.ToString();
                parameters["DeviceId"] = e.getRetrievingDeviceId.ToString();
                parameters["CallID"] = e.getRetrievedConnectionId.getCallId.ToString();
                parameters["CallState"] = e.getLocalConnectionInfo.ToString();
                CallStateLocal = e.getLocalConnectionInfo.ToString();
                string strSend = Jsonsend("OnRetrieved", parameters);
                Task.Factory.StartNew(() =>
                {
                    OnDMCCTextFrame(strSend);
                });
            }
            catch (Exception Erro)
            {
                {

                    parameters["message"] = "RetrievedEventErr" ;

                    string strSend = Jsonsend("OnRetrieved", parameters);
                    Task.Factory.StartNew(() =>
                    {
                        OnDMCCTextFrame(strSend);
                    });
                }


                log("getThirdPartyCallController_RetrievedEventErr [" + Erro.Message + "]", "Error");
            }
        }

        /// <summary>
        /// Forwards the transfer and then ends any callback with reason "Transfer", which also
        /// restores the agent's earlier pause or ready state and marks the callback history not
        /// realized.
        /// </summary>
        private void getThirdPartyCallController_OnTransferredEvent(object sender, global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.TransferredEventArgs e)
        {
            try
            {

                NameValueCollection parameters = new NameValueCollection();
                parameters["DeviceID"] = e.getTransferredDeviceId.ToString();
                parameters["getOrigCallInfo"] = e.getOrigCallInfo.ToString();
                string strSend = Jsonsend("OnTransferred", parameters);
                Task.Factory.StartNew(() =>
                {
                    OnDMCCTextFrame(strSend);
                });

                DMCCCallbackCancel("Transfer");
            }
            catch (Exception Erro)
            {
                Task.Factory.StartNew(() =>
                {
                    OnDMCCTextFrame("getThirdPartyCallController_TransferredEventErr [" + Erro.Message + "]");
                });
                log("getThirdPartyCallController_TransferredEventErr [" + Erro.Message + "]", "Error");
            }
        }

        /// <summary>
        /// Confirms a hold request with only its invoke id. The held event sends a second OnHold
        /// carrying the call id and state, so the client receives two OnHold messages per hold.
        /// </summary>
        private void getThirdPartyCallController_OnHoldCallResponse(object sender, global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.HoldCallResponseArgs e)
        {
            try
            {
                NameValueCollection parameters = new NameValueCollection();
                parameters["InvokeId"] = e.getInvokeId.ToString();

                string strSend = Jsonsend("OnHold", parameters);
                Task.Factory.StartNew(() =>
                {
                    OnDMCCTextFrame(strSend);
                });
            }
            catch (Exception Erro)
            {
                Task.Factory.StartNew(() =>
                {
                    OnDMCCTextFrame("getThirdPartyCallController_HoldCallResponseErr [" + Erro.Message + "]");
                });
                log("getThirdPartyCallController_HoldCallResponseErr [" + Erro.Message + "]", "Error");
            }
        }

        /// <summary>
        /// Ends conference mode and forgets the called party, then sends OnConnectionCleared with
        /// the invoke id; DMCCRetrieve therefore falls back to the agent's device when it next
        /// needs a called party.
        /// </summary>
        private void getThirdPartyCallController_OnClearConnectionResponse(object sender, global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.ClearConnectionResponseArgs e)
        {
            try
            {
                NameValueCollection parameters = new NameValueCollection();
                parameters["InvokeId"] = e.getInvokeId.ToString();

                blnConferenceStart = false;
                blnOnDelivered = false;

                CalledDeviceId = "";

                string strSend = Jsonsend("OnConnectionCleared", parameters);
                Task.Factory.StartNew(() =>
                {
                    OnDMCCTextFrame(strSend);
                });
            }
            catch (Exception Erro)
            {
                {
                    string strSend = "getThirdPartyCallController_ClearConnectionResponseErr [" + Erro.Message + "]";
                    Task.Factory.StartNew(() =>
                    {
                        OnDMCCTextFrame(strSend);
                    });
                }
                log("getThirdPartyCallController_ClearConnectionResponseErr [" + Erro.Message + "]", "Error");
            }
        }

        /// <summary>
        /// Same as the clear-connection response, and also clears blnOnEstablished.
        /// </summary>
        private void getThirdPartyCallController_OnClearCallResponse(object sender, global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.ClearCallResponseArgs e)
        {
            try
            {
                NameValueCollection parameters = new NameValueCollection();
                parameters["InvokeId"] = e.getInvokeId.ToString();
                blnConferenceStart = false;
                blnOnDelivered = false;
                blnOnEstablished = false;
                CalledDeviceId = "";
                string strSend = Jsonsend("OnConnectionCleared", parameters);
                Task.Factory.StartNew(() =>
                {
                    OnDMCCTextFrame(strSend);
                });
            }
            catch (Exception Erro)
            {
                {
                    string strSend = "getThirdPartyCallController_ClearCallResponseErr [" + Erro.Message + "]";
                    Task.Factory.StartNew(() =>
                    {
                        OnDMCCTextFrame(strSend);
                    });
                }
                log("getThirdPartyCallController_ClearCallResponseErr [" + Erro.Message + "]", "Error");
            }
        }

        /// <summary>
        /// Confirms an answer request to the client with its invoke id.
        /// </summary>
        private void getThirdPartyCallController_OnAnswerCallResponse(object sender, global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.AnswerCallResponseArgs e)
        {
            try
            {
                NameValueCollection parameters = new NameValueCollection();
                parameters["InvokeId"] = e.getInvokeId.ToString();

                string strSend = Jsonsend("OnAnswerCall", parameters);
                Task.Factory.StartNew(() =>
                {
                    OnDMCCTextFrame(strSend);
                });
            }
            catch (Exception Erro)
            {
                {
                    string strSend = "getThirdPartyCallController_AnswerCallResponseErr [" + Erro.Message + "]";
                    Task.Factory.StartNew(() =>
                    {
                        OnDMCCTextFrame(strSend);
                    });
                }
                log("getThirdPartyCallController_AnswerCallResponseErr [" + Erro.Message + "]", "Error");
            }
        }


        /// <summary>
        /// Restarts the call timer used by connection clears and tells the client the agent is
        /// dialling, with the calling and called numbers cut at their first colon and the new call
        /// id. The calling id must contain a colon: without one, Substring gets -1 and throws, and
        /// the client receives the raw error text.
        /// </summary>
        private void getThirdPartyCallController_OnOriginatedEvent(object sender, global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.OriginatedEventArgs e)
        {
            try
            {
                pCallbackHistory.nat_timestamp = System.DateTime.Now;

                string strCallingExtension = e.getCallingDeviceId.ToString();
                strCallingExtension = strCallingExtension.Substring(0, strCallingExtension.IndexOf(":"));

                NameValueCollection parameters = new NameValueCollection();

                parameters["DisplayInfo"] = "Discando " + strCallingExtension;

                parameters["ANI"] = strCallingExtension;

                string strCalledExtension = e.getCalledDeviceId.ToString();

                if (strCalledExtension.IndexOf(":") >= 0)
                {
                    strCalledExtension = e.getCalledDeviceId.Substring(0, e.getCalledDeviceId.IndexOf(":"));
                }

                parameters["CalledDeviceId"] = strCalledExtension;
                parameters["CallID"] = e.getOriginatedConnectionId.getCallId.ToString();
                string strSend = Jsonsend("OnOriginated", parameters);

                Task.Factory.StartNew(() =>
                {
                    OnDMCCTextFrame(strSend);
                });
            }
            catch (Exception Erro)
            {
                {
                    string strSend = "getThirdPartyCallController_OnOriginatedEventErr [" + Erro.Message + "]";
                    Task.Factory.StartNew(() =>
                    {
                        OnDMCCTextFrame(strSend);
                    });
                    log(strSend, "Error");
                }
            }
        }

        /// <summary>
        /// Forwards the call-cleared cause; a failure sends raw error text instead.
        /// </summary>
        private void getThirdPartyCallController_OnCallClearedEvent(object sender, global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.CallClearedEventArgs e)
        {
            try
            {
                NameValueCollection parameters = new NameValueCollection();
                parameters["EventCause"] = e.getEventCause.ToString();

                string strSend = Jsonsend("OnCallClearedEvent", parameters);
                Task.Factory.StartNew(() =>
                {
                    OnDMCCTextFrame(strSend);
                });
            }
            catch (Exception Erro)
            {
                {
                    string strSend = "getThirdPartyCallController_OnCallClearedEvent [" + Erro.Message + "]";
                    Task.Factory.StartNew(() =>
                    {
                        OnDMCCTextFrame(strSend);
                    });
                }
                log("getThirdPartyCallController_OnCallClearedEventErr [" + Erro.Message + "]", "Error");
            }
        }

        /// <summary>
        /// Forwards the queued cause; a failure sends raw error text instead.
        /// </summary>
        private void getThirdPartyCallController_OnQueuedEvent(object sender, global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.QueueEventArgs e)
        {
            try
            {
                NameValueCollection parameters = new NameValueCollection();
                parameters["EventCause"] = e.getQueuedEventCause.ToString();
                string strSend = Jsonsend("OnQueueEvent", parameters);
                Task.Factory.StartNew(() =>
                {
                    OnDMCCTextFrame(strSend);
                });
            }
            catch (Exception Erro)
            {
                {
                    string strSend = "getThirdPartyCallController_OnQueuedEvent [" + Erro.Message + "]";
                    Task.Factory.StartNew(() =>
                    {
                        OnDMCCTextFrame(strSend);
                    });
                }
                log("getThirdPartyCallController_OnQueuedEventErr [" + Erro.Message + "]", "Error");
            }
        }

        /// <summary>
        /// Forwards the failure cause as OnFailed; a failure while reading it sends raw error text
        /// instead.
        /// </summary>
        private void getThirdPartyCallController_OnFailedEvent(object sender, global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.FailedEventArgs e)
        {
            try
            {
                NameValueCollection parameters = new NameValueCollection();
                parameters["EventCause"] = e.getEventCause.ToString();

                string strSend = Jsonsend("OnFailed", parameters);
                Task.Factory.StartNew(() =>
                {
                    OnDMCCTextFrame(strSend);
                });
            }
            catch (Exception Erro)
            {
                {
                    string strSend = "getThirdPartyCallController_OnFailedEventErr [" + Erro.Message + "]";
                    Task.Factory.StartNew(() =>
                    {
                        OnDMCCTextFrame(strSend);
                    });
                }
                log("getThirdPartyCallController_OnFailedEventErr [" + Erro.Message + "]", "Error");
            }
        }

        /// <summary>
        /// Reports a single-step transfer result with the call id, for both client transfers and
        /// the transfer DMCCHangup makes during a callback.
        /// </summary>
        private void getThirdPartyCallController_OnSingleStepTransferCallResponse(object sender, global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.SingleStepTransferCallResponseArgs e)
        {
            try
            {
                NameValueCollection parameters = new NameValueCollection();
                parameters["CallID"] = e.getCallId.ToString();

                string strSend = Jsonsend("OnTransferCall", parameters);
                Task.Factory.StartNew(() =>
                {
                    OnDMCCTextFrame(strSend);
                });
            }
            catch (Exception Erro)
            {
                {
                    string strSend = "getThirdPartyCallController_SingleStepTransferCallResponseErr [" + Erro.Message + "]";
                    Task.Factory.StartNew(() =>
                    {
                        OnDMCCTextFrame(strSend);
                    });
                }
                log("getThirdPartyCallController_SingleStepTransferCallResponseErr [" + Erro.Message + "]", "Error");
            }
        }

        /// <summary>
        /// On error the client gets OnConsultationCallErr with no fields. On success the new call
        /// becomes the active call so DMCCTransfer and DMCCConference pair it with the held one,
        /// and the agent is moved to work-not-ready through DMCCCallbackPause.
        /// </summary>
        private void getThirdPartyCallController_OnConsultationCallResponse(object sender, global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.ConsultationCallResponseArgs e)
        {
            try
            {
                NameValueCollection parameters = new NameValueCollection();
                if (e.getError != "")
                {
                    log("getThirdPartyCallController_OnConsultationCallResponseErr [" + e.getError.ToString() + "]", "Error");

                    string strSend = Jsonsend("OnConsultationCallErr", parameters);
                    Task.Factory.StartNew(() =>
                    {
                        OnDMCCTextFrame(strSend);
                    });
                }
                else
                {
                    parameters["CallID"] = e.getInitiatedCallConnectionId.getCallId.ToString();
                    ActiveCallCallId = e.getInitiatedCallConnectionId.getCallId.ToString();
                    ActiveCallDeviceId = e.getInitiatedCallConnectionId.getDeviceIdAsString;
                    string strSend = Jsonsend("OnConsultationCall", parameters);
                    Task.Factory.StartNew(() =>
                    {
                        OnDMCCTextFrame(strSend);
                    });
                    DMCCCallbackPause();
                }

            }
            catch (Exception Erro)
            {
                {
                    string strSend = "getThirdPartyCallController_OnConsultationCallResponseErr [" + Erro.Message + "]";
                    log("getThirdPartyCallController_OnConsultationCallResponseErr [" + Erro.Message + "]", "Error");
                }
            }
        }

        /// <summary>
        /// While a callback is being dialled, adds the callback number to the display fields and
        /// restarts the history timer; otherwise OnMakeCall is sent with no fields.
        /// </summary>
        private void getThirdPartyCallController_OnMakeCallResponse(object sender, global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.MakeCallResponseArgs e)
        {
            try
            {
                NameValueCollection parameters = new NameValueCollection();
                if (blnCallbackDial)
                {

                    log("getThirdPartyCallController_OnMakeCallResponse >> Callback [" + e.getGloballyUniqueCallLinkageId.ToString() + "]", "Debug");
                    parameters["DisplayInfo"] = "Discando " + ANICallback;
                    parameters["ANI"] = ANICallback;

                    pCallbackHistory.nat_telephoneorigin = ANICallback;
                    pCallbackHistory.nat_timestamp = System.DateTime.Now;
                }
                string strSend = Jsonsend("OnMakeCall", parameters);
                Task.Factory.StartNew(() =>
                {
                    OnDMCCTextFrame(strSend);
                });
            }
            catch (Exception Erro)
            {
                {
                    string strSend = "getThirdPartyCallController_OnMakeCallResponseErr [" + Erro.Message + "]";
                    Task.Factory.StartNew(() =>
                    {
                        OnDMCCTextFrame(strSend);
                    });
                }
                log("getThirdPartyCallController_OnMakeCallResponseErr [" + Erro.Message + "]", "Error");
            }
        }

        /// <summary>
        /// Builds OnEstablished for calls that came in and OnOriginated for calls the agent placed,
        /// telling them apart by whether the calling number equals Extension. It records the called
        /// party for DMCCRetrieve, fills the callback history when this is a callback, and decodes
        /// any UUI with DecodeASCII.
        /// </summary>
        private void getThirdPartyCallController_OnEstablishedEvent(object sender, global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.EstablishedEventArgs e)
        {
            try
            {
                string strSend = "";

                NameValueCollection parameters = new NameValueCollection();

                // Throws when the calling id has no colon; the client then gets the raw error
                // text.
                string strCallingExtension = e.getCallingDeviceId.Substring(0, e.getCallingDeviceId.IndexOf(":"));
                parameters["CallID"] = e.getEstablishedConnectionId.getCallId.ToString();
                string strCalledExtension = e.getCalledDeviceId.ToString();

                if (strCalledExtension.IndexOf(":") >= 0)
                {
                    strCalledExtension = e.getCalledDeviceId.Substring(0, e.getCalledDeviceId.IndexOf(":"));
                }

                parameters["CalledDeviceId"] = strCalledExtension;
                parameters["CallState"] = e.getLocalConnectionInfo.ToString();
                parameters["UCID"] = e.getGloballyUniqueCallLinkageID.ToString();
                // Kept for DMCCRetrieve, which drops this party before taking back a held call.
                CalledDeviceId = strCalledExtension;

                // Callback call: show and record the callback number and mark the attempt realized
                // under this call's UCID.
                if (blnCallbackDial)
                {

                    log("getThirdPartyCallController_OnEstablishedEvent >> Callback [" + e.getGloballyUniqueCallLinkageID.ToString() + "]", "Debug");
                    parameters["DisplayInfo"] = "Callback " + ANICallback;
                    parameters["ANI"] = ANICallback;

                    pCallbackHistory.nat_name = e.getGloballyUniqueCallLinkageID.ToString();
                    pCallbackHistory.nat_telephoneorigin = ANICallback;
                    pCallbackHistory.nat_timestamp = System.DateTime.Now;
                    pCallbackHistory.nat_realized = true;
                    pCallbackHistory.nat_agent = AgentID;
                    pCallbackHistory.nat_operatorid = OperatorID;
                }
                else
                {
                    // Ordinary call: the calling number before the first colon is shown as the
                    // ANI.
                    parameters["ANI"] = e.getCallingDeviceId.Substring(0, e.getCallingDeviceId.IndexOf(":"));
                    parameters["DisplayInfo"] = "Receptiva " + e.getCallingDeviceId.Substring(0, e.getCallingDeviceId.IndexOf(":"));

                    pCallbackHistory.nat_timestamp = System.DateTime.Now;
                }
                CallStateLocal = e.getLocalConnectionInfo.ToString();

                log("getThirdPartyCallController_OnEstablishedEvent [" + strCallingExtension + "] " +
                    "Extension [" + Extension + "]"
                   , "Debug");

                if (strCallingExtension != Extension)
                {
                    // Unlike the delivered handler, this overwrites the stored UUI even with an
                    // empty one, so a later consultation without its own UUI then sends an empty
                    // one.
                    strTransferUUI = e.getUserData.getUserDataAsString.ToString();
                    // OnEstablished carries the decoded UUI when there is one, else an empty UUI.
                    if (strTransferUUI.Length > 0)
                    {
                        string strDecodedUUI = DecodeASCII(strTransferUUI);
                        parameters["UUI"] = strDecodedUUI;
                        log("getThirdPartyCallController_OnEstablishedEvent [" + strCallingExtension + "] " +
                         "Extension [" + Extension + "] " +
                         "UUI ASC [" + strDecodedUUI + "]"

                        , "Debug");

                        strSend = Jsonsend("OnEstablished", parameters);

                    }
                    
                    else
                    {
                        parameters["UUI"] = "";
                        strSend = Jsonsend("OnEstablished", parameters);
                    }
                }
                else
                {
                    // Agent-placed call: the UUI kept from the last incoming call is decoded and
                    // sent with OnOriginated.
                    string strDecodedUUI = DecodeASCII(strTransferUUI);
                    parameters["UUI"] = strDecodedUUI;
                    strSend = Jsonsend("OnOriginated", parameters);
                }
                Task.Factory.StartNew(() =>
                {
                    OnDMCCTextFrame(strSend);
                    blnOnEstablished = true;
                });

                // Set here as well as inside the task, so it is true as soon as this handler
                // returns.
                blnOnEstablished = true;
            }
            catch (Exception Erro)
            {
                {
                    string strSend = "getThirdPartyCallController_EstablishedEventErr [" + Erro.Message + "]";
                    Task.Factory.StartNew(() =>
                    {
                        OnDMCCTextFrame(strSend);
                    });
                }
                log("getThirdPartyCallController_EstablishedEventErr [" + Erro.Message + "]", "Error");
            }
        }

        /// <summary>
        /// Builds the ringing message: OnDelivered for an incoming call or OnOriginated when the
        /// agent is the caller, with call id, called party, state, UCID and decoded UUI. It also
        /// records the active call, starts the connect timer and, for a callback, fills the history
        /// record.
        /// </summary>
        private void getThirdPartyCallController_OnDeliveredEvent(object sender, global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.DeliveredEventEventArgs e)
        {
            try
            {
                string strSend = "";

                NameValueCollection parameters = new NameValueCollection();

                string strCallingExtension = e.getCallingDeviceId.Substring(0, e.getCallingDeviceId.IndexOf(":"));

                parameters["CallID"] = e.getConnectionId.getCallId.ToString();
                string strCalledExtension = e.getCalledDeviceId.ToString();

                if (strCalledExtension.IndexOf(":") >= 0)
                {
                    strCalledExtension = e.getCalledDeviceId.Substring(0, e.getCalledDeviceId.IndexOf(":"));
                }

                parameters["CalledDeviceId"] = strCalledExtension;
                parameters["CallState"] = e.getLocalConnectionInfo.ToString();
                parameters["UCID"] = e.getGloballyUniqueCallLinkageID.ToString();

                // The monitor id is read from the common event arguments and compared with
                // monitorCrossRefID below.
                string strMonitorId = ((global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.ThirdPartyCallControlCommonEventArgs)e).getMonitorId.ToString();

                if (blnCallbackDial)
                {
                    parameters["DisplayInfo"] = "Callback " + ANICallback;
                    parameters["ANI"] = ANICallback;

                    pCallbackHistory.nat_telephoneorigin = ANICallback;
                    pCallbackHistory.nat_name = e.getGloballyUniqueCallLinkageID.ToString();
                    pCallbackHistory.nat_timestamp = System.DateTime.Now;
                    pCallbackHistory.nat_realized = true;
                    pCallbackHistory.nat_operatorid = OperatorID;
                }
                else
                {
                    parameters["ANI"] = e.getCallingDeviceId.Substring(0, e.getCallingDeviceId.IndexOf(":"));
                    parameters["DisplayInfo"] = "Receptiva " + e.getCallingDeviceId.Substring(0, e.getCallingDeviceId.IndexOf(":"));
                }
                ActiveCallCallId = e.getConnectionId.getCallId.ToString();
                // The full called device id, colon parts included, becomes the active device for
                // later requests.
                ActiveCallDeviceId = e.getCalledDeviceId.ToString();
                CallStateLocal = e.getLocalConnectionInfo.ToString();
                log("getThirdPartyCallController_OnDeliveredEvent [" + strCallingExtension + "] " +
                    "Extension [" + Extension + "] " +
                    "monitorCrossRefID [" + monitorCrossRefID + "] " +
                    "monitor [" + strMonitorId + "]"
                   , "Debug");

                if (strCallingExtension != Extension)
                {
                    string strIncomingUUI = e.getUserData.getUserDataAsString.ToString();

                    if (strIncomingUUI.Length > 0)
                    {
                        // Only a non-empty UUI replaces the stored one, so an earlier caller's UUI
                        // survives calls that bring none.
                        strTransferUUI = strIncomingUUI;

                        parameters["UUI"] = DecodeASCII(strIncomingUUI);
                    }
                    else
                    {
                        parameters["UUI"] = "";
                    }
                    strSend = Jsonsend("OnDelivered", parameters);
                }
                else
                {
                    string strDecodedUUI = DecodeASCII(strTransferUUI);
                    parameters["UUI"] = strDecodedUUI;
                    strSend = Jsonsend("OnOriginated", parameters);
                }

                tmrStartConnect = System.DateTime.Now;

                // Events from a monitor other than the one recorded in monitorCrossRefID are
                // renamed to OnEstablished. The replacement covers the whole text, so an
                // OnOriginated message is unchanged and any value containing "OnDelivered" is
                // renamed too.
                if (monitorCrossRefID != strMonitorId)
                {
                    strSend = strSend.Replace("OnDelivered", "OnEstablished");
                }
                Task.Factory.StartNew(() =>
                {
                    OnDMCCTextFrame(strSend);
                });
            }
            catch (Exception Erro)
            {
                log("getThirdPartyCallController_DeliveredEventError [" + Erro.Message + "]", "Error");
            }
        }

        /// <summary>
        /// On error, sends CSTAErrorCode with the error text. On success, copies the agent's
        /// logged-on, state, work-mode, talk and reason values into the fields, asks for the agent
        /// name if it is not yet known, and sends a fresh toolbar. If anything throws, the agent is
        /// shown logged out.
        /// </summary>
        private void getThirdPartyCallController_OnGetAgentStateResponse(object sender, global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.GetAgentStateResponseArgs e)
        {
            try
            {
                NameValueCollection parameters = new NameValueCollection();
                if (e.getError != "")
                {
                    parameters["message"] = e.getError.ToString();
                    parameters["eventcti"] = "OnGetAgentStateResponse";
                    string strSend = Jsonsend("CSTAErrorCode", parameters);
                    Task.Factory.StartNew(() =>
                    {
                        OnDMCCTextFrame(strSend);
                    });
                }
                else
                {
                    parameters["loggedOnState"] = e.getAgentInfo.getLoggedOnState.ToString();
                    parameters["agentState"] = e.getAgentInfo.getAgentState.ToString();
                    parameters["workMode"] = e.getAgentInfo.getWorkMode.ToString();
                    parameters["talkState"] = e.getAgentInfo.getTalkState.ToString();
                    parameters["reasonCode"] = e.getAgentInfo.getReasonCode.ToString();
                    if (agentName.Length <= 1)
                    {
                        DMCCCallInformation(Extension);
                    }
                    else
                    {

                        parameters["agentName"] = agentName;
                    }

                    loggedOnState = e.getAgentInfo.getLoggedOnState.ToString();
                    agentState = e.getAgentInfo.getAgentState.ToString();
                    workMode = e.getAgentInfo.getWorkMode.ToString();
                    talkState = e.getAgentInfo.getTalkState.ToString();
                    reasonCode = e.getAgentInfo.getReasonCode.ToString();

                    // During a callback the agent is shown busy whatever the switch reports, which
                    // in ToolbarDisplay disables login, logout, ready and pause unless the
                    // work-mode switch then enables some of them.
                    if (blnCallbackStart)
                        agentState = "agentBusy";

                    string sendcanbuttons = ToolbarDisplay();
                    Task.Factory.StartNew(() =>
                    {
                        OnDMCCTextFrame(sendcanbuttons);
                    });
                }
            }
            catch (Exception Erro)
            {
                {
                    log("getThirdPartyCallController_OnGetAgentStateResponseErr [" + Erro.Message + "]", "Error");

                    loggedOnState = "false";
                    agentState = "agentNull";
                    talkState = "";
                    workMode = "";

                    string sendcanbuttons = ToolbarDisplay();
                    Task.Factory.StartNew(() =>
                    {
                        OnDMCCTextFrame(sendcanbuttons);
                    });
                }
            }
        }

        /// <summary>
        /// Handles the answer to every SetAgentState request: login, logout, ready, pause and the
        /// callback pause and cancel. Errors are sent as CSTAErrorCode and followed by a fresh
        /// agent-state query; successes send OnSetAgentState tagged with SetUserMode.
        /// </summary>
        private void getThirdPartyCallController_OnSetAgentStateResponse(object sender, global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.SetAgentStateResponseArgs e)
        {
            try
            {
                NameValueCollection parameters = new NameValueCollection();
                string strSend = "";

                if (e.getError != "")
                {

                    parameters["message"] = e.getError.ToString();
                    parameters["eventcti"] = "OnSetAgentStateResponse";
                    strSend = Jsonsend("CSTAErrorCode", parameters);
                    // Raised on this thread, unlike most messages, so the error is delivered
                    // before the state query below is sent.
                    OnDMCCTextFrame(strSend);




                    log("getThirdPartyCallController_SetAgentStateResponseError (i) [" + e.getError.ToString() + "]", "Error");

                    string sError = e.getError.ToString();

                    // An invalid device or agent state is treated as the agent no longer being
                    // logged in: fields are reset, the lists will be resent on the next login, the
                    // database session is removed and the application session is stopped on a
                    // separate task.
                    if (sError.Contains("invalidDeviceID") || sError.Contains("invalidAgentState"))
                    {
                        loggedOnState = "false";
                        agentState = "agentNull";
                        workMode = "Undefined";
                        talkState = "Undefined";
                        isSendMatriz = false;
                        objDB.SessionRemove(AgentID, SessionID, "AVAYA");

                        parameters["message"] = "[" + AgentID + "] Extension [" + Extension + "]";
                        strSend = Jsonsend("OnLogout", parameters);
                        Task.Factory.StartNew(() =>
                        {
                            DMCCUnRegister();
                        });
                    }

                    DMCCGetStateAgent(AgentID, Extension);

                    return;
                }
                else
                {

                    // A forced logout gets an explicit OnLogout and a state refresh, and the lists
                    // are marked for resending.
                    if (SetUserMode == "DMCCLogout")
                    {
                        string strLogout = Jsonsend("OnLogout", parameters);
                        Task.Factory.StartNew(() => { OnDMCCTextFrame(strLogout); });
                        DMCCGetStateAgent(AgentID, Extension);

                        isSendMatriz = false;
                    }


                    parameters["SetUserMode"] = SetUserMode;
                    strSend = Jsonsend("OnSetAgentState", parameters);
                    Task.Factory.StartNew(() =>
                    {
                        OnDMCCTextFrame(strSend);
                    });
                }
            }
            catch (Exception)
            {
                // If building the reply fails, the error is reported and the state refreshed as in
                // the error branch.
                NameValueCollection parameterserr = new NameValueCollection();
                parameterserr["message"] = e.getError.ToString();
                parameterserr["eventcti"] = "OnSetAgentStateResponse";
                string strSenderr = Jsonsend("CSTAErrorCode", parameterserr);
                OnDMCCTextFrame(strSenderr);
                DMCCGetStateAgent(AgentID, Extension);


                log("getThirdPartyCallController_SetAgentStateResponseError (ii) [" + e.getError.ToString() + "]", "Error");
            }
        }


        /// <summary>
        /// Second StartMonitor handler: keeps the monitor id that delivered events are compared
        /// with. Since DMCCLogin and the device-id response each start a monitor, the id kept is
        /// that of the last response handled.
        /// </summary>
        private void getThirdPartyCallController_OnStartMonitorResponse(object sender, global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.StartMonitorResponseArgs e)
        {
            try
            {
                monitorCrossRefID = e.getMonitorId;
                log("getThirdPartyCallController_OnStartMonitorResponse monitorCrossRefID[" + monitorCrossRefID + "]", "Debug");
            }
            catch (Exception Erro)
            {
                log("getThirdPartyCallController_OnAgentWorkingAfterCallEventError [" + Erro.Message + "]", "Error");
            }
        }

        /// <summary>
        /// Sends the plain text "OnWrapup", not JSON, when the agent enters after-call work.
        /// </summary>
        private void getThirdPartyCallController_OnAgentWorkingAfterCallEvent(object sender, global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.AgentWorkingAfterCallEventArgs e)
        {
            try
            {
                string strSend = "OnWrapup";
                Task.Factory.StartNew(() =>
                {
                    OnDMCCTextFrame(strSend);
                });

                log("getThirdPartyCallController_OnAgentWorkingAfterCallEvent", "Debug");
            }
            catch (Exception Erro)
            {
                log("getThirdPartyCallController_OnAgentWorkingAfterCallEventError [" + Erro.Message + "]", "Error");
            }
        }

        /// <summary>
        /// Confirms a stopped monitor to the client with the agent id and extension.
        /// </summary>
        private void getThirdPartyCallController_OnStopMonitorResponse(object sender, global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.ThirdPartyCallControlStopMonitorResponseArgs e)
        {
            try
            {
                NameValueCollection parameters = new NameValueCollection();
                parameters["AgentID"] = AgentID;
                parameters["DeviceId"] = Extension;
                string strSend = Jsonsend("OnStopDeviceResponse", parameters);
                Task.Factory.StartNew(() =>
                {
                    OnDMCCTextFrame(strSend);
                });
                log("getThirdPartyCallController_OnStopDeviceResponse", "Debug");
            }
            catch (Exception Erro)
            {
                OnDMCCTextFrame("getThirdPartyCallController_StopDeviceResponseError [" + Erro.Message + "]");
                log("getThirdPartyCallController_StopDeviceResponseError [" + e.getError.ToString() + "]", "Error");
            }
        }

        /// <summary>
        /// Each agent event, not ready, ready or logged on, is forwarded with the agent id and
        /// followed by a call-information request that refreshes agentName.
        /// </summary>
        private void getThirdPartyCallController_OnAgentNotReadyEvent(object sender, global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.AgentNotReadyEventArgs e)
        {
            try
            {
                NameValueCollection parameters = new NameValueCollection();
                parameters["AgentID"] = AgentID;
                string strSend = Jsonsend("OnAgentNotReady", parameters);
                Task.Factory.StartNew(() =>
                {
                    OnDMCCTextFrame(strSend);
                });
                log("getThirdPartyCallController_OnAgentReadyEvent ", "Debug");
                DMCCCallInformation(Extension);
            }
            catch (Exception Erro)
            {
                log("getThirdPartyCallController_OnAgentNotReadyEventErr [" + Erro.Message + "]", "Error");
            }
        }

        /// <summary>
        /// Same pattern as the not-ready event.
        /// </summary>
        private void getThirdPartyCallController_OnAgentReadyEvent(object sender, global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.AgentReadyEventArgs e)
        {
            try
            {
                NameValueCollection parameters = new NameValueCollection();
                parameters["AgentID"] = AgentID;
                string strSend = Jsonsend("OnAgentReady", parameters);
                Task.Factory.StartNew(() =>
                {
                    OnDMCCTextFrame(strSend);
                });
                log("getThirdPartyCallController_OnAgentReadyEvent ", "Debug");
                DMCCCallInformation(Extension);
            }
            catch (Exception Erro)
            {
                log("getThirdPartyCallController_OnAgentReadyEventErr [" + Erro.Message + "]", "Error");
            }
        }

        /// <summary>
        /// Same pattern as the not-ready event, sent as OnAgentLogged.
        /// </summary>
        private void getThirdPartyCallController_OnAgentLoggedOnEvent(object sender, global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.AgentLoggedOnEventArgs e)
        {
            try
            {
                NameValueCollection parameters = new NameValueCollection();
                parameters["AgentID"] = AgentID;
                string strSend = Jsonsend("OnAgentLogged", parameters);
                Task.Factory.StartNew(() =>
                {
                    OnDMCCTextFrame(strSend);
                });
                log("getThirdPartyCallController_OnAgentLoggedOnEvent ", "Debug");
                DMCCCallInformation(Extension);
            }
            catch (Exception Erro)
            {
                log("getThirdPartyCallController_AgentLoggedOnEventError [" + Erro.Message + "]", "Error");
            }
        }

        /// <summary>
        /// Walks every device entry and its local connection states in the snapshot. A held call is
        /// recorded and sent as CallIDHeld; a connected call with no held call seen earlier in the
        /// same entry, or any alerting call, becomes CallStateLocal and is sent as CallID. Each
        /// match also triggers an agent-state query, so one snapshot can produce several toolbar
        /// updates.
        /// </summary>
        private void getThirdPartyCallController_OnSnapshotDeviceResponse(object sender, global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.SnapshotDeviceResponseArgs e)
        {

            try
            {
                log("getThirdPartyCallController_OnSnapshotDeviceResponse>> ", "Debug");

                // A failed snapshot ends here without a log of the error and is not stored for
                // replay.
                if (e.getError != "")
                {

                    return;
                }

                List<global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.SnapshotDeviceResponseArgs.DeviceInfo> deviceInfoList;

                deviceInfoList = e.getDeviceInfoList;

                for (int n = 0; n < deviceInfoList.Count; n++)
                {
                    global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.SnapshotDeviceResponseArgs.DeviceInfo deviceInfo = e.getDeviceInfoList[n];


                    int i;
                    // Reset for each device entry, so a held call only suppresses connected states
                    // listed after it within the same entry.
                    string strHeldCallId = "";
                    for (i = 0; i < deviceInfo.getLocalConnectionStateList.Count; i++)
                    {
                        string strSend = deviceInfo.getLocalConnectionStateList[i].ToString();

                        log("getThirdPartyCallController_OnSnapshotDeviceResponse State [" + strSend + "]", "Debug");
                        if (deviceInfo.getLocalConnectionStateList[i].ToString() == "null")
                        {
                            continue;
                        }
                        else
                        {

                            if (deviceInfo.getLocalConnectionStateList[i].ToString() == "hold")
                            {
                                HeldCallCallId = deviceInfo.getConnectionId.getCallId.ToString();

                                strHeldCallId = deviceInfo.getConnectionId.getCallId.ToString();
                                NameValueCollection parameters = new NameValueCollection();
                                parameters["CallIDHeld"] = deviceInfo.getConnectionId.getCallId.ToString();

                                strSend = Jsonsend("OnSnapshotDevice", parameters);
                                Task.Factory.StartNew(() =>
                                {
                                    OnDMCCTextFrame(strSend);
                                });
                                DMCCGetStateAgent(AgentID, Extension);
                            }

                            // && binds tighter than ||: (connected and no held call yet) or
                            // alerting.
                            if (deviceInfo.getLocalConnectionStateList[i].ToString() == "connected" && string.IsNullOrEmpty(strHeldCallId) || deviceInfo.getLocalConnectionStateList[i].ToString() == "alerting")
                            {
                                strSend = "getThirdPartyCallController_OnSnapshotDeviceResponse sending another because all parties are not connected!";

                                log("getThirdPartyCallController_OnSnapshotDeviceResponse (ii)" + deviceInfo.getConnectionId.getCallId.ToString(), "Debug");
                                NameValueCollection parameters = new NameValueCollection();
                                CallStateLocal = deviceInfo.getLocalConnectionStateList[i].ToString();
                                parameters["CallID"] = deviceInfo.getConnectionId.getCallId.ToString();
                                strSend = Jsonsend("OnSnapshotDevice", parameters);
                                Task.Factory.StartNew(() =>
                                {
                                    OnDMCCTextFrame(strSend);
                                });

                                DMCCGetStateAgent(AgentID, Extension);
                            }
                        }

                    }
                }
                if (e.getError.Length > 0)
                {

                    log("getThirdPartyCallController_OnSnapshotDeviceResponseErr [" + e.getError, "Error");

                    return;
                }
                // Only a snapshot processed without error is kept for the conference-error replay
                // and the display handler.
                lastSnapshotDeviceResponseArgsReceived = e;
            }
            catch (Exception Erro)
            {
                log("getThirdPartyCallController_OnSnapshotDeviceResponseErr " + Erro.Message, "Error");
            }
        }
        #endregion

        #region Phone Callbacks
        /// <summary>
        /// A failed release is logged and ends there. A successful release stops the application
        /// session through the device's provider and then through this.serviceProvider; if that
        /// throws, one more stop is tried through the field.
        /// </summary>
        private void ownerDevice_OnReleaseDeviceIdResponse(object sender, global::Avaya.ApplicationEnablement.DMCC.Device.ReleaseDeviceIdResponseArgs e)
        {
            try
            {
                if (e.getError != "")
                {
                    Task.Factory.StartNew(() =>
                    {
                        NameValueCollection parameters = new NameValueCollection();
                        parameters["message"] = e.getError.ToString();
                        parameters["eventcti"] = "OnReleaseDeviceIdResponse";
                        string strSend = Jsonsend("CSTAErrorCode", parameters);
                    });
                    log("ownerDevice_OnReleaseDeviceIdResponseErr: " + e.getError.ToString(), "Error");
                    return;
                }
                else
                {
                    string strReason = "stop friendly";

                    this.ownerDevice.getServiceProvider.StopApplicationSession
                        (strReason, null);


                    this.serviceProvider.StopApplicationSession
                        (strReason, null);
                }
            }
            catch (Exception Erro)
            {
                string strReason = "stop friendly";

                this.serviceProvider.StopApplicationSession
                    (strReason, null);

            }
        }

        /// <summary>
        /// Once the switch returns the device id, starts a monitor on it with the call and agent
        /// events enabled. On error the client gets OnLogout with the error text; an exception
        /// sends CSTAErrorCode instead.
        /// </summary>
        private void ownerDevice_OnGetDeviceIdResponse(object sender, global::Avaya.ApplicationEnablement.DMCC.Device.GetDeviceIdResponseArgs e)
        {
            try
            {
                if (e.getError != "")
                {
                    log("ownerDevice_GetDeviceIdResponseError " + e.getError.ToString(), "Error");
                    Task.Factory.StartNew(() =>
                    {
                        NameValueCollection parameters = new NameValueCollection();
                        parameters["message"] = e.getError.ToString();
                        string strSend = Jsonsend("OnLogout", parameters);
                        OnDMCCTextFrame(strSend);
                    });

                    return;

                }
                else
                {
                    // Setup the types of events that we want to monitor this device for.
                    global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.ThirdPartyCallControlEvents thirdPartyCallControlEvents =

                        new global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.ThirdPartyCallControlEvents(false);
                    thirdPartyCallControlEvents.AgentLoggedOffEvent = true;
                    thirdPartyCallControlEvents.AgentLoggedOnEvent = true;
                    thirdPartyCallControlEvents.AgentLoginExtensionEvent = true;
                    thirdPartyCallControlEvents.ConferenceEvent = true;
                    thirdPartyCallControlEvents.ConnectionClearedEvent = true;
                    thirdPartyCallControlEvents.DeliveredEvent = true;
                    thirdPartyCallControlEvents.DivertedEvent = true;
                    thirdPartyCallControlEvents.DoNotDisturbEvent = true;
                    thirdPartyCallControlEvents.EstablishedEvent = true;
                    thirdPartyCallControlEvents.FailedEvent = true;
                    thirdPartyCallControlEvents.ForwardingEvent = true;
                    thirdPartyCallControlEvents.HeldEvent = true;
                    thirdPartyCallControlEvents.NetworkReachedEvent = true;
                    thirdPartyCallControlEvents.OriginatedEvent = true;
                    thirdPartyCallControlEvents.QueuedEvent = true;
                    thirdPartyCallControlEvents.RetrievedEvent = true;
                    thirdPartyCallControlEvents.ServiceInitiatedEvent = true;
                    thirdPartyCallControlEvents.TransferredEvent = true;
                    global::Avaya.ApplicationEnablement.DMCC.Phone.PhoneEvents phoneEvents =
                        new global::Avaya.ApplicationEnablement.DMCC.Phone.PhoneEvents(false);
                    string deviceID = e.getDevice.getDeviceIdAsString;

                    phoneEvents.DisplayUpdatedEvent = false;
                    phoneEvents.HookswitchEvent = true;
                    phoneEvents.LampModeEvent = true;
                    phoneEvents.RingerStatusEvent = false;
                    // Start the monitor with the values that we just configured.
                    int result = this.serviceProvider.getThirdPartyCallController.StartMonitor
                        (deviceID, thirdPartyCallControlEvents, null);

                    log("ownerDevice_OnGetDeviceIdResponse " + e.getDevice.getDeviceIdAsString.ToString(), "Debug");
                }
            }
            catch (Exception Erro)
            {
                Task.Factory.StartNew(() =>
                {
                    NameValueCollection parameters = new NameValueCollection();
                    parameters["message"] = e.getError.ToString();
                    parameters["eventcti"] = "OnGetDeviceIdResponse";
                    string strSend = Jsonsend("CSTAErrorCode", parameters);
                    OnDMCCTextFrame(strSend);

                });


            }
        }

        /// <summary>
        /// An error or any code other than "1" shuts the whole provider down with the
        /// application-error reason; success is only logged.
        /// </summary>
        private void ownerDevice_getPhone_OnUnregisterTerminalResponse(object sender, global::Avaya.ApplicationEnablement.DMCC.Phone.UnregisterTerminalResponseArgs e)
        {
            if ((e.getError != "") || (e.getCode != "1"))
            {
                this.ShutDownSession(APPLICATION_ERROR);
            }
            else
                log("ownerDevice_getPhone_OnUnregisterTerminalResponse ", "Debug");
        }

        /// <summary>
        /// Same rule for registration: anything but an empty error with code "1" shuts the session
        /// down.
        /// </summary>
        private void ownerDevice_getPhone_OnRegisterTerminalResponse(object sender, global::Avaya.ApplicationEnablement.DMCC.Phone.RegisterTerminalResponseArgs e)
        {

            if ((e.getError != "") || (e.getCode != "1"))
            {
                this.ShutDownSession(APPLICATION_ERROR);
            }
            else
                log("ownerDevice_getPhone_OnRegisterTerminalResponse Your Extension is registered!", "Debug");
        }

        /// <summary>
        /// Ignores green lamps and every lamp except id 263. A flashing lamp marks the originator
        /// busy, an unlit one marks it idle and clears the stored display text. The lamp id must
        /// parse as an integer, since int.Parse throws otherwise and there is no catch here.
        /// </summary>
        private void ownerDevice_getPhone_OnLampUpdatedEvent(object sender, global::Avaya.ApplicationEnablement.DMCC.Phone.LampUpdatedEventArgs e)
        {

            global::Avaya.ApplicationEnablement.DMCC.Phone.PhoneLampModeItem lampMode = e.getLampModeItem;
            if (lampMode.getLampColor == global::Avaya.ApplicationEnablement.DMCC.Phone.LampColor.LAMP_GREEN)
                return;
            if (int.Parse(lampMode.getLampId) != 263)
                return;
            if (lampMode.getLampMode == global::Avaya.ApplicationEnablement.DMCC.Phone.LampState.LAMP_FLASH)
            {
                originatorIdle = false;
                if (currentlyRecording)
                    return;
            }
            else if (lampMode.getLampMode == global::Avaya.ApplicationEnablement.DMCC.Phone.LampState.LAMP_OFF)
            {
                originatorIdle = true;
                currentDisplay = "";
            }
        }

        /// <summary>
        /// Normalises the phone display into currentDisplay, skipping any display that mentions a
        /// conference. Trailing white space is trimmed, runs of spaces collapse to one, "a=" is
        /// removed and spaces become underscores: "Call  a=7001 " gives "Call_7001". Any exception
        /// is ignored.
        /// </summary>
        private void getPhone_OnGetDisplayResponse(object sender, global::Avaya.ApplicationEnablement.DMCC.Phone.GetDisplayResponseArgs e)
        {

            try
            {

                if (e.getContentsOfDisplay.Contains("Conference") || (e.getContentsOfDisplay.Contains("CONFERENCE")))
                    return;

                currentDisplay = e.getContentsOfDisplay;

                // TrimEnd with an empty array trims white space, the same as TrimEnd().
                currentDisplay = currentDisplay.TrimEnd(new char[] { });

                while (currentDisplay.Contains("  "))
                    currentDisplay = currentDisplay.Replace("  ", " ");

                currentDisplay = currentDisplay.Replace("a=", "");

                currentDisplay = currentDisplay.Replace(" ", "_");

                string tempFileName = lastSnapshotDeviceResponseArgsReceived.getDeviceIdAsString;
                tempFileName = tempFileName.Substring(tempFileName.IndexOf(":"));
                tempFileName = recordingDevice.getExtension + tempFileName;
            }
            catch (Exception Erro)
            {
            }
        }

        #endregion 

        #region DMCC Session/Interface

        /// <summary>
        /// Shuts the provider down as owner-requested, passing the reason; errors are logged.
        /// </summary>
        private void ShutDownSession(string reason)
        {
            try
            {
                serviceProvider.ShutDown(global::Avaya.ApplicationEnablement.DMCC.ServiceProvider.ServiceProviderObjectDeactivatedEventArgs.ServiceProviderObjectDeactivatedReason
                    .OWNER_REQUESTED_SERVER_SHUTDOWN, reason);
            }
            catch (Exception e)
            {
                log("ShutDownSession>> " + e.Message,"Error");
            }
        }

        /// <summary>
        /// Stops the application session after a one-second pause, then waits two more seconds on
        /// the caller's thread. The stop response does the rest: device release, logged-out toolbar
        /// and handler removal. An exception from a null provider or device is logged.
        /// </summary>
        public void DMCCUnRegister()
        {
            log("DMCCUnRegister>> ", "Debug");

            try
            {
                string strReason = "stop friendly";

                Thread.Sleep(1000);

                serviceProvider.StopApplicationSession(strReason, null);

                Thread.Sleep(1000);
                log("DMCCUnRegister  " + ownerDevice.getDeviceIdAsString, "Debug");
                Thread.Sleep(1000);
                Task.Factory.StartNew(() =>
                {
                });
                log("DMCCUnRegister<< ", "Debug");

            }
            catch (Exception Erro)
            {
                log("DMCCUnRegisterErr " + Erro.Message, "Error");
            }
        }

        /// <summary>
        /// Creates the provider, loads RemoteConfig.json from the web application's root, checks
        /// that the AES server accepts a TCP connection, and starts the application session. If the
        /// first server is unreachable, RemoteConfig2nd.json is loaded and tried the same way.
        /// Results arrive in the start-session response; only a -1 return or an exception is
        /// reported here, as CSTAErrorCode.
        /// </summary>
        public void DMCCRegister(string ApplicationName)
        {
            log("DMCCRegister >>", "Debug");

            try
            {
                // An existing provider with a session id means registration is already done, so
                // the call returns at once; one without a session id is replaced.
                if (serviceProvider != null)
                {

                    log("DMCCRegister (more tries) <<", "Debug");
                    if (string.IsNullOrEmpty(serviceProvider.getSessionId) == false)
                        return;

                }

                serviceProvider = new global::Avaya.ApplicationEnablement.DMCC.ServiceProvider();
                // Callbacks are wired before the session starts so that its response is handled.
                InitializeCallbacks(serviceProvider);

                String filepath = HostingEnvironment.ApplicationPhysicalPath + "RemoteConfig.json";


                log("DMCCRegister [RemoteConfig] - " + filepath, "Debug");
                using (StreamReader file = new StreamReader(filepath))
                {
                    string json = file.ReadToEnd();

                    Newtonsoft.Json.Converters.ExpandoObjectConverter converter =
                                 new Newtonsoft.Json.Converters.ExpandoObjectConverter();

                    ConfigAvaya xconfigavaya = JsonConvert.DeserializeObject<ConfigAvaya>(json, converter);


                    AESServer = xconfigavaya.aesip;
                    AESLogin = xconfigavaya.aeslogin;
                    // The stored password is decrypted by AESHelper before use.
                    AESPassword = AESHelper.AESHelper.DecryptString(xconfigavaya.aespassword);
                    // A "0" is prefixed so an empty port parses as 0 rather than throwing; "4721"
                    // becomes "04721", which parses as 4721.
                    AESPort = int.Parse("0" + xconfigavaya.aesport);
                    cmIpAddr = xconfigavaya.cm;
                    cmName = xconfigavaya.cm_name;


                    PauseReasons = "";
                    MatrizTransf = "";
                    Produckey = xconfigavaya.ProductKey;


                    // Builds a JSON array by hand: reasons Lunch/2 and Break/3 give
                    // [{"reason":"Lunch","id":"2"},{"reason":"Break","id":"3"}]. The trailing
                    // comma is cut and an empty list gives []. Values are inserted without
                    // escaping.
                    foreach (PauseReason item in xconfigavaya.PauseReasons)
                    {
                        PauseReasons = PauseReasons + "{\"reason\":\"" + item.reason + "\",\"id\":\"" + item.id + "\"},";
                    }

                    if (PauseReasons.Length > 0)
                    {
                        PauseReasons = PauseReasons.Substring(0, PauseReasons.Length - 1);
                    }
                    PauseReasons = "[" + PauseReasons + "]";


                    // The transfer list is built the same way from destino and id pairs.
                    foreach (MatrizTransf item in xconfigavaya.MatrizTransf)
                    {
                        MatrizTransf = MatrizTransf + "{\"destino\":\"" + item.destino + "\",\"id\":\"" + item.id + "\"},";
                    }

                    if (MatrizTransf.Length > 0)
                    {
                        MatrizTransf = MatrizTransf.Substring(0, MatrizTransf.Length - 1);
                    }
                    MatrizTransf = "[" + MatrizTransf + "]";
                }

               // Connect only tries literal IP addresses; a host name counts as unreachable and
               // moves on to the second configuration.
               if (Connect(AESServer, AESPort))
                {
                    // -1 is the only result treated as failure here; any other value waits for the
                    // start-session response.
                    int StartAppSessionResult = serviceProvider.StartApplicationSession(AESServer, AESPort, ApplicationName, AESLogin, AESPassword, 5, 180, "http://www.ecma-international.org/standards/ecma-323/csta/ed3/priv9", false, null, true, true);
                    if (StartAppSessionResult == -1)
                    {
                        Task.Factory.StartNew(() =>
                        {
                            NameValueCollection parameters = new NameValueCollection();
                            parameters["message"] = "<operation>AES Failed</operation>";
                            parameters["eventcti"] = "DMCCRegister";
                            string strSend = Jsonsend("CSTAErrorCode", parameters);
                            OnDMCCTextFrame(strSend);
                            log(strSend, "Error");
                        });
                    }
                }
                else
                {
                    // Second attempt: the same steps with the alternate configuration file, which
                    // replaces every setting including the lists. If this server is unreachable
                    // too, the method ends with only the log lines.
                    log("AES 1nd Connection Failed - try Connection 2nd","debug");
                    filepath = HostingEnvironment.ApplicationPhysicalPath + "RemoteConfig2nd.json";

                    log("DMCCRegister [RemoteConfig] - " + filepath, "Debug");
                    using (StreamReader file = new StreamReader(filepath))
                    {
                        string json = file.ReadToEnd();

                        Newtonsoft.Json.Converters.ExpandoObjectConverter converter =
                                     new Newtonsoft.Json.Converters.ExpandoObjectConverter();

                        ConfigAvaya xconfigavaya = JsonConvert.DeserializeObject<ConfigAvaya>(json, converter);


                        AESServer = xconfigavaya.aesip;
                        AESLogin = xconfigavaya.aeslogin;
                        AESPassword = AESHelper.AESHelper.DecryptString(xconfigavaya.aespassword);
                        AESPort = int.Parse("0" + xconfigavaya.aesport);
                        cmIpAddr = xconfigavaya.cm;
                        cmName = xconfigavaya.cm_name;


                        PauseReasons = "";
                        MatrizTransf = "";
                        Produckey = xconfigavaya.ProductKey;


                        foreach (PauseReason item in xconfigavaya.PauseReasons)
                        {
                            PauseReasons = PauseReasons + "{\"reason\":\"" + item.reason + "\",\"id\":\"" + item.id + "\"},";
                        }

                        if (PauseReasons.Length > 0)
                        {
                            PauseReasons = PauseReasons.Substring(0, PauseReasons.Length - 1);
                        }
                        PauseReasons = "[" + PauseReasons + "]";


                        foreach (MatrizTransf item in xconfigavaya.MatrizTransf)
                        {
                            MatrizTransf = MatrizTransf + "{\"destino\":\"" + item.destino + "\",\"id\":\"" + item.id + "\"},";
                        }

                        if (MatrizTransf.Length > 0)
                        {
                            MatrizTransf = MatrizTransf.Substring(0, MatrizTransf.Length - 1);
                        }
                        MatrizTransf = "[" + MatrizTransf + "]";
                    }

                    if (Connect(AESServer, AESPort))
                    {
                        int StartAppSessionResult = serviceProvider.StartApplicationSession(AESServer, AESPort, ApplicationName, AESLogin, AESPassword, 5, 180, "http://www.ecma-international.org/standards/ecma-323/csta/ed3/priv9", false, null, true, true);
                        if (StartAppSessionResult == -1)
                        {
                            Task.Factory.StartNew(() =>
                            {
                                NameValueCollection parameters = new NameValueCollection();
                                parameters["message"] = "<operation>AES Failed</operation>";
                                parameters["eventcti"] = "DMCCRegister";
                                string strSend = Jsonsend("CSTAErrorCode", parameters);
                                OnDMCCTextFrame(strSend);
                                log(strSend, "Error");
                            });
                        }
                    }
                    
                }

                
            }
            catch (Exception Erro)
            {
                // Any exception, such as a missing or unreadable configuration file, is reported
                // as CSTAErrorCode and the provider reference is dropped on a separate task, so
                // the next call builds a new provider.
                Task.Factory.StartNew(() =>
                {
                    NameValueCollection parameters = new NameValueCollection();
                    parameters["message"] = "<operation>AES (1) Failed</operation>";
                    parameters["eventcti"] = "DMCCRegister";
                    string strSend = Jsonsend("CSTAErrorCode", parameters);
                    OnDMCCTextFrame(strSend);
                    log(strSend, "Error");
                    this.serviceProvider = null;
                });
                log("DMCCRegisterErr " + Erro.Message, "Error");
            }
            log("DMCCRegister <<", "Debug");
        }

        /// <summary>
        /// Sets the callback switch, the short-call threshold in seconds and the operator id
        /// recorded in callback history.
        /// </summary>
        public void DMCCCallbackconfig(bool blnActive, int intShortcallconfig, string strOperatorID)
        {
            intShortcall = intShortcallconfig;
            blnCallbackActive = blnActive;
            OperatorID = strOperatorID;
        }

        /// <summary>
        /// Logs the agent in on the registered provider: keeps the identity values, attaches the
        /// device handlers, asks for the device id, starts a monitor on the extension, waits half a
        /// second, sends an AAS_LOGIN SetAgentState and requests a snapshot. 0 only means the
        /// requests were issued; outcomes arrive through the callbacks. On an exception the client
        /// gets CSTAErrorCode, the database session is removed and -1 is returned.
        /// </summary>
        public int DMCCLogin(string strSessionID, string strAgentID, string strPassword, string strExtension, string strExtensionPassword)
        {
            log("DMCCLogin (1) >> AgentID[" + strAgentID + "] Extenstion [" + strExtension + "] ", "Debug");

            AgentID = strAgentID;
            Extension = strExtension;
            Password = strPassword;
            SessionID = strSessionID;

            object userData = null;
            // Tags the coming set-agent-state response as part of a login.
            SetUserMode = "DMCCLogin";

            try
            {


                global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.ThirdPartyCallControlEvents thirdPartyCallControlEvents =
                new global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.ThirdPartyCallControlEvents(false);
                thirdPartyCallControlEvents.AgentLoggedOffEvent = true;
                thirdPartyCallControlEvents.AgentLoggedOnEvent = true;
                thirdPartyCallControlEvents.AgentLoginExtensionEvent = true;
                thirdPartyCallControlEvents.ConferenceEvent = true;
                thirdPartyCallControlEvents.ConnectionClearedEvent = true;
                thirdPartyCallControlEvents.DeliveredEvent = true;
                thirdPartyCallControlEvents.DivertedEvent = true;
                thirdPartyCallControlEvents.DoNotDisturbEvent = true;
                thirdPartyCallControlEvents.EstablishedEvent = true;
                thirdPartyCallControlEvents.FailedEvent = true;
                thirdPartyCallControlEvents.ForwardingEvent = true;
                thirdPartyCallControlEvents.HeldEvent = true;
                thirdPartyCallControlEvents.NetworkReachedEvent = true;
                thirdPartyCallControlEvents.OriginatedEvent = true;
                thirdPartyCallControlEvents.QueuedEvent = true;
                thirdPartyCallControlEvents.RetrievedEvent = true;
                thirdPartyCallControlEvents.ServiceInitiatedEvent = true;
                thirdPartyCallControlEvents.TransferredEvent = true;
                thirdPartyCallControlEvents.AgentNotReadyEvent = true;
                thirdPartyCallControlEvents.AgentReadyEvent = true;
                thirdPartyCallControlEvents.AgentWorkingAfterCallEvent = true;
                // Needs the provider from DMCCRegister; without it this throws and the catch
                // returns -1.
                ownerDevice = this.serviceProvider.GetNewDevice();

                ownerDevice.OnGetDeviceIdResponse +=
                new global::Avaya.ApplicationEnablement.DMCC.GetDeviceIdResponseHandler(
                    ownerDevice_OnGetDeviceIdResponse);
                ownerDevice.OnReleaseDeviceIdResponse +=
                  new global::Avaya.ApplicationEnablement.DMCC.ReleaseDeviceIdResponseHandler(
                      ownerDevice_OnReleaseDeviceIdResponse);
                ownerDevice.getPhone.OnRegisterTerminalResponse +=
                  new global::Avaya.ApplicationEnablement.DMCC.RegisterTerminalResponseHandler(
                      ownerDevice_getPhone_OnRegisterTerminalResponse);
                ownerDevice.getPhone.OnUnregisterTerminalResponse +=
                    new global::Avaya.ApplicationEnablement.DMCC.UnregisterTerminalResponseHandler(
                        ownerDevice_getPhone_OnUnregisterTerminalResponse);
                ownerDevice.getPhone.OnLampUpdatedEvent +=
                    new global::Avaya.ApplicationEnablement.DMCC.LampUpdatedEventHandler(
                        ownerDevice_getPhone_OnLampUpdatedEvent);

                ownerDevice.getPhone.OnGetDisplayResponse +=
                    new global::Avaya.ApplicationEnablement.DMCC.GetDisplayResponseHandler(getPhone_OnGetDisplayResponse);

                // Asynchronous: the response handler starts its own monitor on the returned device
                // id.
                intDeviceID = ownerDevice.GetDeviceId(strExtension, cmIpAddr, null, true, ownerDevice);

                log("DMCCLogin (1) >> [" + strAgentID + "] Extension[" + strExtension + "] DeviceID [" + intDeviceID.ToString() + "]", "Debug");

                int result = this.serviceProvider.getThirdPartyCallController.StartMonitor(strExtension + ":" + cmName + ":" + cmIpAddr + ":0", thirdPartyCallControlEvents, null);

                System.Threading.Thread.Sleep(500);

                //Start Asynch SetAgentState
                global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.SetAgentStateParameters setAgentStateParameters = new global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.SetAgentStateParameters();
                setAgentStateParameters.AgentId = strAgentID;
                setAgentStateParameters.Password = strPassword;
                setAgentStateParameters.EnablePending = false;
                setAgentStateParameters.WorkMode = global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.WorkMode.AWM_UNDEFINED;
                setAgentStateParameters.RequestedAgentState = global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.RequestedAgentState.AAS_LOGIN;
                setAgentStateParameters.Device = strExtension + ":" + cmName + ":" + cmIpAddr + ":0";
                result = this.serviceProvider.getThirdPartyCallController.SetAgentState(setAgentStateParameters, userData);

                // The snapshot response reports calls already present on the phone at login.
                result = this.serviceProvider.getThirdPartyCallController.SnapshotDevice(strExtension + ":" + cmName + ":" + cmIpAddr + ":0", null);

                return 0;
            }
            catch (Exception Erro)
            {
                NameValueCollection parameters = new NameValueCollection();
                parameters["message"] = "DMCCLogin AgentID[" + strAgentID + "] Extenstion [" + strExtension + "] ";
                string strSend = Jsonsend("CSTAErrorCode", parameters);
                OnDMCCTextFrame(strSend);

                log("DMCCLoginErr " + Erro.Message, "Error");
                objDB.SessionRemove(AgentID, SessionID, "AVAYA");
                return -1;
            }
        }

        /// <summary>
        /// Sends AAS_LOGOFF and, without waiting for the response, shows the agent logged out. A
        /// forced logout sets SetUserMode so the response also sends OnLogout and refreshes the
        /// state; otherwise SetUserMode is cleared.
        /// </summary>
        public int DMCCLogout(string strAgentID, string strPassword, string strExtension, bool blnforced)
        {

            if (blnforced)
            {
                SetUserMode = "DMCCLogout";
            }
            else
                SetUserMode = "";

            object userData = null;
            try
            {
                log("DMCCLogout >>", "Debug");
                global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.SetAgentStateParameters setAgentStateParameters = new global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.SetAgentStateParameters();
                setAgentStateParameters.AgentId = strAgentID;
                setAgentStateParameters.Password = strPassword;
                setAgentStateParameters.EnablePending = false;
                setAgentStateParameters.WorkMode = global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.WorkMode.AWM_MANUAL_IN;
                setAgentStateParameters.RequestedAgentState = global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.RequestedAgentState.AAS_LOGOFF;
                setAgentStateParameters.Device = strExtension + ":" + cmName + ":" + cmIpAddr + ":0";
                serviceProvider.getThirdPartyCallController.SetAgentState(setAgentStateParameters, userData);
                log("DMCCLogout <<", "Debug");

                loggedOnState = "false";
                agentState = "agentNull";
                talkState = "";
                workMode = "";

                string sendcanbuttons = ToolbarDisplay();
                Task.Factory.StartNew(() =>
                {
                    OnDMCCTextFrame(sendcanbuttons);
                });


                return 0;
            }
            catch (Exception Erro)
            {

                log("DMCCLogoutErr >> " + Erro.Message, "Debug");
                return -1;
            }



        }

        /// <summary>
        /// Puts the agent in auto-in ready and clears the stored pause reason, so a later callback
        /// cancel returns the agent to ready.
        /// </summary>
        public int DMCCReady(string strAgentID, string strPassword, string strExtension)
        {

            object userData = null;
            try
            {
                global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.SetAgentStateParameters setAgentStateParameters = new global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.SetAgentStateParameters();
                setAgentStateParameters.AgentId = strAgentID;
                setAgentStateParameters.Password = strPassword;
                setAgentStateParameters.EnablePending = false;
                setAgentStateParameters.WorkMode = global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.WorkMode.AWM_AUTO_IN;
                setAgentStateParameters.RequestedAgentState = global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.RequestedAgentState.AAS_READY;
                setAgentStateParameters.Device = strExtension + ":" + cmName + ":" + cmIpAddr + ":0";
                serviceProvider.getThirdPartyCallController.SetAgentState(setAgentStateParameters, userData);

                _intPauseReason = -1;

                return 0;
            }
            catch (Exception Erro)
            {
                string DMCCReadyErr = Erro.Message;
                log("DMCCReady " + DMCCReadyErr, "Error");
                return -1;
            }
        }

        /// <summary>
        /// Moves the agent to work-not-ready with EnablePending set, using the stored agent id,
        /// password and extension. Used when a callback starts and after a successful consultation
        /// call.
        /// </summary>
        private int DMCCCallbackPause()
        {
            object userData = null;
            try
            {
                global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.SetAgentStateParameters setAgentStateParameters = new global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.SetAgentStateParameters();
                setAgentStateParameters.AgentId = AgentID;
                setAgentStateParameters.Password = Password;
                setAgentStateParameters.EnablePending = true;
                setAgentStateParameters.WorkMode = global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.WorkMode.AWM_UNDEFINED;
                setAgentStateParameters.RequestedAgentState = global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.RequestedAgentState.AAS_WORK_NOT_READY;
                setAgentStateParameters.Device = Extension + ":" + cmName + ":" + cmIpAddr + ":0";
                int result = serviceProvider.getThirdPartyCallController.SetAgentState(setAgentStateParameters, userData);

                string strLOG = "DMCCCallbackPause [" + AgentID + "] Extension [" + Extension + "]";

                log("DMCCCallbackPause [" + result.ToString() + "] " + strLOG, "Debug");

                return 0;
            }
            catch (Exception Erro)
            {

                log("DMCCReady " + Erro.Message, "Error");
                return -1;
            }
        }
        /// <summary>
        /// Ends a callback: returns the agent to the pause kept in _intPauseReason or to auto-in
        /// ready, clears the callback flags, number and try count, and stamps the history record. A
        /// non-empty reason marks it not realized with a new timestamp; an empty one marks it
        /// realized. After DMCCPause with code 3, cancelling requests not ready with reason 3.
        /// </summary>
        public int DMCCCallbackCancel(string strCancelReason)
        {
            log("DMCCCallbackCancel >> [" + strCancelReason + "]", "Debug");
            object userData = null;
            try
            {
                global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.SetAgentStateParameters setAgentStateParameters =

                 new global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.SetAgentStateParameters();
                setAgentStateParameters.AgentId = AgentID;
                setAgentStateParameters.Password = Password;
                setAgentStateParameters.EnablePending = true;


                if (_intPauseReason >= 0)
                {
                    setAgentStateParameters.WorkMode = global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.WorkMode.AWM_UNDEFINED;
                    setAgentStateParameters.RequestedAgentState = global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.RequestedAgentState.AAS_NOT_READY;
                    setAgentStateParameters.ReasonCode = _intPauseReason;
                }
                else
                {
                    setAgentStateParameters.WorkMode = global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.WorkMode.AWM_AUTO_IN;
                    setAgentStateParameters.RequestedAgentState = global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.RequestedAgentState.AAS_READY;
                }
                setAgentStateParameters.Device = Extension + ":" + cmName + ":" + cmIpAddr + ":0";

                serviceProvider.getThirdPartyCallController.SetAgentState(setAgentStateParameters, userData);


                blnCallbackStart = false;
                blnCallbackDial = false;
                ANICallback = "";

                pCallbackHistory.nat_agent = AgentID;
                pCallbackHistory.nat_operatorid = OperatorID;
                pCallbackHistory.nat_tabulacao = strCancelReason;
                if (strCancelReason.Length > 0)
                {
                    pCallbackHistory.nat_realized = false;
                    pCallbackHistory.nat_name = "";
                    pCallbackHistory.nat_timestamp = System.DateTime.Now;
                }
                else
                {
                    pCallbackHistory.nat_realized = true;
                }

                intTryCallback = 0;

                log("DMCCCallbackCancel <<", "Debug");

                return 0;
            }
            catch (Exception Erro)
            {

                log("DMCCCallbackCancel " + Erro.Message, "Error");
                return -1;
            }
        }



        /// <summary>
        /// Requests not ready with the given reason code and remembers the code for
        /// DMCCCallbackCancel. On error the client gets the XML text from Jsonreturn, not JSON.
        /// </summary>
        public int DMCCPause(string strAgentID, string strPassword, string strExtension, Int16 intPauseReason)
        {
            object userData = null;
            try
            {
                global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.SetAgentStateParameters setAgentStateParameters =
                              new global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.SetAgentStateParameters();
                setAgentStateParameters.AgentId = strAgentID;
                setAgentStateParameters.Password = strPassword;
                setAgentStateParameters.EnablePending = true;
                setAgentStateParameters.WorkMode = global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.WorkMode.AWM_UNDEFINED;
                setAgentStateParameters.RequestedAgentState = global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.RequestedAgentState.AAS_NOT_READY;
                setAgentStateParameters.ReasonCode = intPauseReason;
                setAgentStateParameters.Device = strExtension + ":" + cmName + ":" + cmIpAddr + ":0";
                serviceProvider.getThirdPartyCallController.SetAgentState(setAgentStateParameters, userData);

                _intPauseReason = intPauseReason;

                return 0;
            }
            catch (Exception Erro)
            {

                string result = Jsonreturn("-1", Erro.Message, "CSTAErrorCode");
                OnDMCCTextFrame(result);
                return -1;
            }
        }

        /// <summary>
        /// Answers the call on the agent's device and makes it the active call; the response
        /// handler confirms it to the client.
        /// </summary>
        public int DMCCAnswer(string strCallID, string strAgentID, string strExtension)
        {
            try
            {

                log("DMCCAnswer [" + strAgentID + "] Extension [" + strExtension + "] CallID [" + strCallID + "]", "Debug");

                ActiveCallDeviceId = strExtension + ":" + cmName + ":" + cmIpAddr + ":0";
                ActiveCallCallId = strCallID;
                int result = this.serviceProvider.getThirdPartyCallController.AnswerCall(new global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.CallIdentifier(ActiveCallDeviceId, ActiveCallCallId), null);

                return 0;
            }
            catch (Exception Erro)
            {

                string result = Jsonreturn("-1", Erro.Message, "CSTAErrorCode");
                OnDMCCTextFrame(result);
                return -1;
            }
        }

        /// <summary>
        /// Holds the given call and makes it the active call; the held event then records the same
        /// id as HeldCallCallId.
        /// </summary>
        public int DMCCHold(string strCallID, string strAgentID, string strExtension)
        {
            try
            {
                ActiveCallDeviceId = strExtension + ":" + cmName + ":" + cmIpAddr + ":0";
                ActiveCallCallId = strCallID;

                int result = this.serviceProvider.getThirdPartyCallController.HoldCall(new global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.CallIdentifier(ActiveCallDeviceId, ActiveCallCallId), null);

                return 0;
            }
            catch (Exception Erro)
            {

                string strError = Erro.Message;
                log("DMCCHoldErr [" + strAgentID + "] Extension [" + strExtension + "] " + strError, "Error");
                return -1;
            }
        }

        /// <summary>
        /// Takes back the held call. When a held call exists and differs from the active call, as
        /// after a consultation, the active call's connection is cleared first. With held 101,
        /// active 102 and called party 7002, this clears 7002 on call 102 and then retrieves 101.
        /// </summary>
        public int DMCCRetrieve(string strCallID, string strAgentID, string strExtension)
        {
            try
            {
                ActiveCallDeviceId = strExtension + ":" + cmName + ":" + cmIpAddr + ":0";

                log("DMCCRetrieve [" + strAgentID + "] Extension [" + strExtension + "] ", "Error");

                int result;
                // Call ids of one character count as none. After a plain hold the held and active
                // ids are equal, so nothing is cleared.
                if (HeldCallCallId.Length > 1 && HeldCallCallId != ActiveCallCallId)
                {
                    // Without a recorded called party, the agent's own device is used for the
                    // clear.
                    if (CalledDeviceId.Length < 1)
                    { CalledDeviceId = ActiveCallDeviceId; }


                    result = this.serviceProvider.getThirdPartyCallController.ClearConnection(new global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.CallIdentifier(CalledDeviceId, ActiveCallCallId), 
                        null);
                    CalledDeviceId = "";
                }

                result = this.serviceProvider.getThirdPartyCallController.RetrieveCall(
                    new global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.CallIdentifier(ActiveCallDeviceId, HeldCallCallId), null);

                return 0;
            }
            catch (Exception Erro)
            {

                string strError = Erro.Message;
                log("DMCCRetrieveErr [" + strAgentID + "] Extension [" + strExtension + "] " + strError, "Error");
                return -1;
            }
        }

        /// <summary>
        /// Ends the agent's part of a call in one of three ways: in a conference only the agent's
        /// connection is cleared and conference mode ends; during a callback the call is
        /// single-step transferred to strVDNPISC, or left alone when that setting is empty;
        /// otherwise the ClearCall setting chooses between clearing the whole call and only the
        /// agent's connection.
        /// </summary>
        public int DMCCHangup(string strCallID, string strAgentID, string strExtension)
        {
            try
            {

                ActiveCallDeviceId = strExtension + ":" + cmName + ":" + cmIpAddr + ":0";
                ActiveCallCallId = strCallID;



                if (blnConferenceStart == false)
                {

                    if (blnCallbackStart == true)
                    {
                        if (strVDNPISC.Length > 0)
                        { DMCCTransferCallSingle(ActiveCallCallId, strExtension, strVDNPISC); }
                    }
                    else
                    {
                        int result;
                        if (VelreRa.Properties.Settings.Default.ClearCall)
                        {
                            result = this.serviceProvider.getThirdPartyCallController.ClearCall(new global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.CallIdentifier(ActiveCallDeviceId, ActiveCallCallId), null);
                        }
                        else
                        {
                            result = this.serviceProvider.getThirdPartyCallController.ClearConnection(new global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.CallIdentifier(ActiveCallDeviceId, ActiveCallCallId), null);
                        }
                    }
                }
                else
                {
                    log("DMCCHangup Conference Connection [" + strAgentID + "] Extension [" + strExtension + "] CallID [" + ActiveCallCallId + "]", "Debug");
                    int result = this.serviceProvider.getThirdPartyCallController.ClearConnection(new global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.CallIdentifier(ActiveCallDeviceId, ActiveCallCallId), null);
                    blnConferenceStart = false;
                }

                return 0;
            }
            catch (Exception Erro)
            {

                string strError = Erro.Message;
                log("DMCCHangupErr [" + strAgentID + "] Extension [" + strExtension + "] " + strError, "Error");
                return -1;
            }
        }

        /// <summary>
        /// Asks the switch for the agent's state; the reply drives the toolbar update. It returns 0
        /// even when the request throws, in which case the agent is shown logged out with
        /// "Undefined" work and talk states.
        /// </summary>
        public int DMCCGetStateAgent(string strAgentID, string strExtension)
        {
            try
            {
                string strDevice = strExtension + ":" + cmName + ":" + cmIpAddr + ":0";

                int result = this.serviceProvider.getThirdPartyCallController.GetAgentState(strDevice, null);



                log("DMCCGetStateAgent [" + strAgentID + "] Extension [" + strExtension + "]-[" + strDevice + "]", "Debug");

                return 0;
            }
            catch (Exception Erro)
            {

                string strError = Erro.Message;
                log("DMCCGetStateAgentErr [" + strAgentID + "] Extension [" + strExtension + "]-[" + strError + "]", "Error");

                loggedOnState = "false";
                agentState = "agentNull";
                workMode = "Undefined";
                talkState = "Undefined";


                string sendcanbuttons = ToolbarDisplay();
                Task.Factory.StartNew(() =>
                {
                    OnDMCCTextFrame(sendcanbuttons);
                });

                return 0;
            }
        }



        /// <summary>
        /// Dials the callback number from the agent's extension with the PREFIXO setting in front:
        /// prefix "0" and destination "5551234" give a called party of "05551234" followed by the
        /// switch parts. blnCallbackDial is set once the request is issued, so the following call
        /// events are treated as the callback.
        /// </summary>
        public int DMCCCallbackStart(string strExtension, string strDestination)
        {
            try
            {
                string strPrefixoLigacao = Settings.Default.PREFIXO;

                ActiveCallDeviceId = strExtension + ":" + cmName + ":" + cmIpAddr + ":0";
                string strCalledParty = strPrefixoLigacao + strDestination + ":" + cmName + ":" + cmIpAddr + ":0";

                int result =
                   this.serviceProvider.getThirdPartyCallController.MakeCall(ActiveCallDeviceId, strCalledParty, null);

                blnCallbackDial = true;


                return 0;
            }
            catch (Exception Erro)
            {

                string strError = Erro.Message;
                log("DMCCCallbackErr Extension [" + strExtension + "] Destination [" + strDestination + "] " + strError, "Error");
                return -1;
            }
        }

        /// <summary>
        /// Dials a destination from the agent's extension without the callback prefix.
        /// </summary>
        public int DMCCMakeCall(string strExtension, string strDestination)
        {
            try
            {
                ActiveCallDeviceId = strExtension + ":" + cmName + ":" + cmIpAddr + ":0";
                string strCalledParty = strDestination + ":" + cmName + ":" + cmIpAddr + ":0";

                log("DMCCMakeCall Extension [" + strExtension + "] Destination [" + strDestination + "]", "Debug");
                int result =
                   this.serviceProvider.getThirdPartyCallController.MakeCall(ActiveCallDeviceId, strCalledParty, null);

                return 0;
            }
            catch (Exception Erro)
            {

                string strError = Erro.Message;
                log("DMCCMakeCallErr Extension [" + strExtension + "] Destination [" + strDestination + "] " + strError, "Errpr");
                return -1;
            }
        }

        /// <summary>
        /// Starts a consultation from the agent's current call to the destination, sending UUI. An
        /// empty UUI is replaced by the decoded UUI of the last incoming call; when the destination
        /// contains strVDNPISC, "D" and the agent id are appended, so "abc" with agent 123 becomes
        /// "abcD123".
        /// </summary>
        public int DMCCConsultationCall(string strCallID, string strExtension, string strDestination, string strUUI)
        {
            try
            {
                log("DMCCConsultationCall Extension (1) [" + strExtension + "] Destination [" + strDestination + "]  UUI [" + strUUI + "]", "Debug");
                if (string.IsNullOrEmpty(strUUI))
                {
                    strUUI = DecodeASCII(strTransferUUI);
                }
                log("DMCCConsultationCall Extension (2) [" + strExtension + "] Destination [" + strDestination + "]  UUI [" + strUUI + "]", "Debug");
                if (strDestination.IndexOf(strVDNPISC) >= 0)
                {
                    strUUI = strUUI + "D" + AgentID;
                    log("DMCCConsultationCall Extension (2) [" + strExtension + "] Destination [" + strDestination + "]  UUI [" + strUUI + "]", "Debug");
                }

                // The agent's device is saved here as the device for both calls in DMCCTransfer
                // and DMCCConference.
                HeldCallDeviceId = strExtension + ":" + cmName + ":" + cmIpAddr + ":0";
                string strCalledParty = strDestination + ":" + cmName + ":" + cmIpAddr + ":0";
                global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.ConsultationCallOptions consultationOptions =
                    global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.ConsultationCallOptions.COC_NORMAL;

                global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.ConsultationCallParameters consultationCallParameters =
                    new global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.ConsultationCallParameters();

                global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.UserData userData = new global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.UserData(strUUI);

                global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.ConsultationCallPrivateData consultationCallPrivateData = null;

                consultationCallParameters.existingCall = new global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.CallIdentifier(HeldCallDeviceId, strCallID);
                consultationCallParameters.consultedDevice = strCalledParty;
                consultationCallParameters.priorityCall = false;
                consultationCallParameters.userData = userData;
                consultationCallParameters.consultationCallPrivateData = consultationCallPrivateData;
                consultationCallParameters.consultationCallOptions = consultationOptions;


                int result =
                          this.serviceProvider.getThirdPartyCallController.ConsultationCall(consultationCallParameters, null);


                return 0;
            }
            catch (Exception Erro)
            {

                string strError = Erro.Message;
                OnDMCCTextFrame(strError);
                log("DMCCConsultationCallErr Extension [" + strExtension + "] Destination [" + strDestination + "]  UUI [" + strTransferUUI + "]" + strError, "Error");
                return -1;
            }
        }

        /// <summary>
        /// Joins the held call and the consulted call into a transfer; both identifiers use the
        /// agent device saved by DMCCConsultationCall, with the held call passed first.
        /// </summary>
        public int DMCCTransfer()
        {
            try
            {

                global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.CallIdentifier activeCall =
                        new global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.CallIdentifier(HeldCallDeviceId, ActiveCallCallId);

                global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.CallIdentifier heldCall =
                        new global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.CallIdentifier(HeldCallDeviceId, HeldCallCallId);

                int result =
                        this.serviceProvider.getThirdPartyCallController.TransferCall(heldCall, activeCall, null);

                return 0;
            }
            catch (Exception Erro)
            {

                string strError = Erro.Message;
                OnDMCCTextFrame(strError);
                log("DMCCTransferErr ActiveCallDeviceId [" + ActiveCallDeviceId + "] HeldCallDeviceId [" + HeldCallDeviceId + "] " + strError, "Error");
                return -1;
            }
        }


        /// <summary>
        /// Conferences the consulted and held calls, passing the active call first, and sets
        /// blnConferenceStart so the next DMCCHangup clears only the agent's connection.
        /// </summary>
        public int DMCCConference()
        {
            try
            {
                global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.CallIdentifier activeCall =
                                new global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.CallIdentifier(HeldCallDeviceId, ActiveCallCallId);

                global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.CallIdentifier heldCall =
                        new global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.CallIdentifier(HeldCallDeviceId, HeldCallCallId);

                int result =
                           this.serviceProvider.getThirdPartyCallController.ConferenceCall(activeCall, heldCall, null);

                blnConferenceStart = true;

                return 0;
            }
            catch (Exception Erro)
            {

                string strError = Erro.Message;
                OnDMCCTextFrame(strError);
                log("DMCCConferenceErr ActiveCallDeviceId [" + ActiveCallDeviceId + "] HeldCallDeviceId [" + HeldCallDeviceId + "] " + strError, "Error");
                return -1;
            }
        }
        /// <summary>
        /// Requests call information, which carries the agent name, for ownerDevice; strExtension
        /// only appears in the error log.
        /// </summary>
        public int DMCCCallInformation(string strExtension)
        {
            try
            {
                int result = this.serviceProvider.GetCallInformationLink.GetCallInformation(ownerDevice.getDeviceIdAsString, null);


                return 0;
            }
            catch (Exception Erro)
            {

                string strError = Erro.Message;
                log("DMCCCallInformationErr Extension [" + strExtension + "] " + strError, "Error");
                return -1;
            }
        }


        /// <summary>
        /// Transfers the given call from the agent's extension to the destination in one step,
        /// without a consultation.
        /// </summary>
        public int DMCCTransferCallSingle(string strCallID, string strExtension, string strDestination)
        {
            try
            {
                log("DMCCTransferCallSingle Extension [" + strExtension + "] Destination [" + strDestination + "]", "Debug");
                ActiveCallDeviceId = strExtension + ":" + cmName + ":" + cmIpAddr + ":0";
                string strCalledParty = strDestination + ":" + cmName + ":" + cmIpAddr + ":0";


                global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.CallIdentifier activeCall =
                          new global::Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController.CallIdentifier(ActiveCallDeviceId, strCallID);



                int result =
                           this.serviceProvider.getThirdPartyCallController.SingleStepTransferCall(activeCall, strCalledParty, null);


                return 0;
            }
            catch (Exception Erro)
            {

                string strError = Erro.Message;
                log("DMCCTransferCallSingleErr Extension [" + strExtension + "] Destination [" + strDestination + "] " + strError, "Error");
                return -1;
            }
        }

        /// <summary>
        /// Copies the wrap-up code, ticket number and operator id into the callback history record;
        /// nothing is sent to the switch or the client.
        /// </summary>
        public int DMCCEndWrapup(string strCN, string strticketnumber)
        {
            try
            {
                pCallbackHistory.nat_incidentid = strticketnumber;
                pCallbackHistory.nat_naturacode = strCN;
                pCallbackHistory.nat_operatorid = OperatorID;

                return 0;
            }
            catch (Exception Erro)
            {

                string strError = Erro.Message;
                log("DMCCEndWrapupErr CN [" + strCN + "] Ticket Number [" + strticketnumber + "] " + strError, "Error");
                return -1;
            }
        }
        #endregion



        #region General/Generic Functions
        /// <summary>
        /// Decodes UUI in two stages. First each pair of decimal digits becomes the character with
        /// that code, a trailing odd digit being ignored; then each pair of those characters is
        /// read as a hexadecimal byte, keeping only letters, digits, separators, punctuation and
        /// symbols. "5255" gives "47", then byte 0x47, "G". If nothing is kept the first-stage text
        /// is returned; empty input and any parse failure give "".
        /// </summary>
        public string DecodeASCII(string strDecode)
        {
            try
            {
                string sReturn = "";
                if (strDecode.Length > 0)
                {
                    for (int i = 0; i < strDecode.Length / 2; i++)
                    {
                        int charCode = Convert.ToInt32(strDecode.Substring(i * 2, 2));
                        string strChar = Convert.ToChar(charCode).ToString();
                        sReturn = sReturn + strChar;
                    }
                    // An odd first-stage length cannot be split into hex pairs, so it is turned
                    // into an exception and the empty result: "52" gives "4", which yields "".
                    if ((sReturn == null) || (sReturn.Length % 2 == 1))
                    {
                        throw new ArgumentException();
                    }

                    StringBuilder sb = new StringBuilder();

                    for (int i = 0; i < sReturn.Length; i += 2)
                    {
                        String hexChar = sReturn.Substring(i, 2);
                        char sChar = ((char)Convert.ToByte(hexChar, 16));

                        if (char.IsNumber(sChar) || char.IsLetterOrDigit(sChar) || char.IsSeparator(sChar) || char.IsPunctuation(sChar) || char.IsSymbol(sChar))
                        {
                            sb.Append((char)Convert.ToByte(hexChar, 16));
                        }
                    }
                    if (sb.Length == 0)
                    {

                        sb.Append(sReturn);
                    }

                    return sb.ToString();
                }
                else
                {
                    return sReturn;
                }
            }
            catch (Exception ex)
            {
                return "";
            }
        }

        /// <summary>
        /// Turns the stored state strings into the allowed-action flags and returns them as an
        /// OnGetAgentState message. Logged-on state, agent state, work mode and talk state are
        /// applied in that order, later switches overriding earlier ones. For a logged-in, ready,
        /// auto-in agent on a connected call, Logout, Pause, Hangup, Transfer, Conference, Hold and
        /// Dial are allowed, and Retrieve too when a different call is held.
        /// </summary>
        public string ToolbarDisplay()
        {
            NameValueCollection parameters = new NameValueCollection();
            try
            {
                if (loggedOnState == "True")
                {
                    CanLogin = false;
                    CanLogout = true;
                }
                else
                {
                    CanLogin = true;
                    CallStateLocal = "";
                }

                // Three agent states are rewritten in the field itself: agentNull becomes
                // "Logoff", agentWorkingAfterCall becomes "agentReady" and agentCallback becomes
                // "Callback"; later updates see the rewritten value until a new state arrives.
                switch (agentState)
                {
                    case "agentNotReady":
                        CanLogout = true;
                        CanReady = true;
                        CanPause = false;
                        break;
                    case "agentReady":
                        CanLogin = false;
                        CanLogout = true;
                        CanReady = false;
                        CanPause = true;
                        break;
                    case "agentNull":
                        CanLogin = true;
                        CanLogout = false;
                        CanReady = false;
                        CanPause = false;
                        agentState = "Logoff";
                        CallStateLocal = "";
                        break;
                    case "agentBusy":
                        CanLogin = false;
                        CanLogout = false;
                        CanReady = false;
                        CanPause = false;
                        break;
                    case "agentWorkingAfterCall":
                        agentState = "agentReady";
                        CanLogin = false;
                        CanLogout = false;
                        CanReady = false;
                        CanPause = true;
                        break;
                    case "agentCallback":
                        agentState = "Callback";
                        CanLogin = false;
                        CanLogout = false;
                        CanReady = false;
                        CanPause = true;
                        break;
                }
                // Unknown work modes, including the empty one set locally on logout, leave the
                // flags from the agent-state switch unchanged.
                switch (workMode)
                {
                    case "AutoIn":
                        CanLogin = false;
                        CanLogout = true;
                        CanReady = false;
                        CanPause = true;
                        CanCompleteInteraction = false;
                        break;
                    case "ManualIn":
                        CanLogin = false;
                        CanLogout = true;
                        CanReady = false;
                        CanPause = true;
                        break;
                    case "AfterCallWork":
                        CanLogin = false;
                        CanLogout = false;
                        CanReady = false;
                        CanPause = true;
                        CanCompleteInteraction = true;
                        break;
                    case "AuxWork":
                        CanLogin = false;
                        CanLogout = true;
                        CanReady = true;
                        CanPause = false;
                        break;
                    case "Undefined":
                        CanLogin = true;
                        CanLogout = false;
                        CanReady = false;
                        CanPause = false;
                        CanCompleteInteraction = false;
                        break;
                }

                // Any talk state other than OnCall, Idle and Undefined, such as the empty one set
                // on logout, disables every call action.
                switch (talkState)
                {
                    case "OnCall":

                        switch (CallStateLocal)
                        {
                            case "alerting":
                                CanAnswer = true;
                                CanHangup = true;
                                CanTransfer = false;
                                CanConference = false;
                                CanHold = false;
                                CanRetrieve = false;
                                CanMakeCall = false;
                                CanTransferCall = false;
                                CanCompleteInteraction = false;

                                break;
                            case "hold":
                                CanAnswer = false;
                                CanHangup = true;
                                CanTransfer = false;
                                CanConference = false;
                                CanHold = false;
                                CanRetrieve = true;
                                CanMakeCall = false;
                                CanTransferCall = false;
                                CanCompleteInteraction = false;
                                break;
                            case "connected":
                                CanAnswer = false;
                                CanHangup = true;
                                CanTransfer = true;
                                CanConference = true;
                                CanHold = true;
                                CanRetrieve = false;
                                CanMakeCall = true;
                                CanTransferCall = true;
                                CanCompleteInteraction = false;

                                // Retrieve is also offered on a connected call when another,
                                // different call is on hold, as after a consultation.
                                if (HeldCallCallId.Length > 1 && HeldCallCallId != ActiveCallCallId)
                                {
                                    CanRetrieve = true;
                                }
                                break;
                            default:
                                CanAnswer = false;
                                CanHangup = true;
                                CanTransfer = false;
                                CanConference = false;
                                CanHold = false;
                                CanRetrieve = false;
                                CanMakeCall = true;
                                CanTransferCall = false;
                                CanCompleteInteraction = false;
                                break;
                        }
                        break;
                    case "Idle":
                        CanAnswer = false;
                        CanHangup = false;
                        CanTransfer = false;
                        CanConference = false;
                        CanHold = false;
                        CanRetrieve = false;
                        CanMakeCall = true;
                        CanTransferCall = false;
                        CallStateLocal = "";
                        break;
                    case "Undefined":
                        CanAnswer = false;
                        CanHangup = false;
                        CanTransfer = false;
                        CanConference = false;
                        CanHold = false;
                        CanRetrieve = false;
                        CanMakeCall = false;
                        CanTransferCall = false;
                        CanCompleteInteraction = false;
                        break;
                    default:
                        CanAnswer = false;
                        CanHangup = false;
                        CanTransfer = false;
                        CanConference = false;
                        CanHold = false;
                        CanRetrieve = false;
                        CanMakeCall = false;
                        CanTransferCall = false;
                        CanCompleteInteraction = false;
                        break;
                }

                parameters["loggedOnState"] = loggedOnState; //LogInCapable = Agent Can Log In
                parameters["agentState"] = agentState; //LogedOut, LogedIn, NotReady, Ready, etc
                parameters["workMode"] = workMode; //Auto, Manual
                parameters["talkState"] = talkState; //OnCall, Idle
                parameters["reasonCode"] = reasonCode;
                parameters["CallState"] = CallStateLocal;
                parameters["agentName"] = agentName;
                parameters["CanLogin"] = CanLogin.ToString();
                parameters["CanLogout"] = CanLogout.ToString();
                parameters["CanReady"] = CanReady.ToString();
                parameters["CanPause"] = CanPause.ToString();
                parameters["CanAnswer"] = CanAnswer.ToString();
                parameters["CanHangup"] = CanHangup.ToString();
                parameters["CanTransfer"] = CanTransfer.ToString();
                parameters["CanConference"] = CanConference.ToString();
                parameters["CanHold"] = CanHold.ToString();
                parameters["CanRetrieve"] = CanRetrieve.ToString();
                parameters["CanDial"] = CanMakeCall.ToString();
                parameters["CanCompleteInteraction"] = CanCompleteInteraction.ToString(); //ok button

                // The lists go out only with the first logged-in update after login; later updates
                // omit them until a logout path resets isSendMatriz.
                if (!isSendMatriz && loggedOnState == "True")
                {
                    parameters["PauseReason"] = PauseReasons;
                    parameters["MatrizTransf"] = MatrizTransf;
                    isSendMatriz = true;
                }
            }
            catch (Exception Erro)
            {
                log("ToolbarDisplay " + Erro.Message, "Debug");

            }
            string strTemp = Jsonsend("OnGetAgentState", parameters);

            // Removes the quotes Jsonsend put around values starting with "[{", so the lists
            // arrive as JSON arrays rather than strings.
            strTemp = strTemp.Replace("\"[{", "[{");
            strTemp = strTemp.Replace("}]\"", "}]");
            return strTemp;
        }

        /// <summary>
        /// Despite its name, builds a small XML fragment with the function name as root element and
        /// the return code and description inside a response element; the values are not escaped.
        /// </summary>
        public string Jsonreturn(string returncode, string description, string functionname)
        {
            string strxml = " <" + functionname + ">";
            strxml = strxml + "  <response>";
            strxml = strxml + "\t<returncode>" + returncode + "</returncode>";
            strxml = strxml + "\t<description>" + description + "</description>";
            strxml = strxml + "  </response>";
            strxml = strxml + " </" + functionname + ">";

            return strxml;
        }

        /// <summary>
        /// Only writes entry and exit log lines; the cast throws InvalidCastException for an object
        /// of another type.
        /// </summary>
        private void CallBackHistoryCreate(object obj)
        {
            log("CallBackHistoryCreate >> ", "Debug");
            CallbackHistoryParameters pCallbackHistory = (CallbackHistoryParameters)obj;


            log("CallBackHistoryCreate << ", "Debug");
        }

        /// <summary>
        /// Tests reachability by opening and closing a TCP connection. Only a literal IP address is
        /// tried; anything else returns false, as does a refused or failed connection, while other
        /// exceptions, such as an out-of-range port, propagate to the caller.
        /// </summary>
        private bool Connect(String server, int port)
        {
            bool reachable = false;
            IPAddress ipAddress;

            try
            {
                bool isIpAddress = IPAddress.TryParse(server, out ipAddress); 
                if (isIpAddress)
                {

                    TcpClient tcpClient = new TcpClient(server, port);
                    if (tcpClient.Connected) reachable = true;
                    tcpClient.Close();
                    
                }
                return reachable;
            }
            catch (ArgumentNullException e)
            {
                return reachable;
            }
            catch (SocketException e)
            {
                return reachable;
            }
        }
        #endregion
    }
}
