/*
 * Bridges an agent session and NICE CXone. The constructor gets an access token, finds the
 * tenant's API endpoint and builds the pause-reason and transfer-destination JSON arrays.
 * CXOneEvents, a timer handler, polls the next event batch, turns each event into state changes
 * and sends JSON messages through callback. The private state strings (loggedOnState, agentState,
 * workMode, talkState, CallStateLocal) are written by the event handling and read by
 * ToolbarDisplay, which derives the Can* flags and builds the OnGetAgentState message. Polling
 * continues only while isRunning is true, and UnNiceAgentAPI clears that flag.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.Serialization.Json;
using System.Web.Hosting;

using VelreRa.DB;
using static VelreRa.VelreRaLog;
using Newtonsoft.Json;
using VelreRa.Nice;
using VelreRa.Avaya;

namespace VelreRa.Nice
{
    public partial class NiceAgentAPI
    {
        /// <summary>
        /// CXOneEvents, which has the Elapsed handler signature, stops this timer on entry. It
        /// restarts it on exit only while isRunning is still true, so the synchronous poll request
        /// of one tick cannot overlap the next.
        /// </summary>
        private System.Timers.Timer atimerevt;
        private System.Timers.Timer atimerkeep;
        private const string CTI = "NICE";

        /// <summary>
        /// Used as a log tag; log() writes nothing while it is null or empty and extracts the text
        /// after its first "id=".
        /// </summary>
        public string SessionID { get; set; }
        public string ContactId { get; set; }
        public string MasterID { get; set; }
        public string ClientIP { get; set; }
        public string AgentID { get; private set; }
        public string UserName { get; private set; }
        public string FullName { get; private set; }
        public string Password { get; private set; }
        /// <summary>
        /// Passed to GetNextEvent on every poll and replaced by the sessionId each successful poll
        /// returns, so each request continues the session the previous one reported.
        /// </summary>
        public string ActiveSessionId { get; private set; }
        public int tryKeepAlive { set; get; } = 0;
        /// <summary>
        /// Gates the timer restart at the end of CXOneEvents. UnNiceAgentAPI sets it false, and so
        /// does a poll that finds no agent session; once false, polling stops after the current
        /// tick.
        /// </summary>
        public bool isRunning { set; get; }
        public bool isKeepAlive { set; get; }
        /// <summary>
        /// The state strings below hold literal values such as "True", "agentReady", "AutoIn" or
        /// "OnCall". ToolbarDisplay compares them by exact text, so any new value written here
        /// needs a matching case there.
        /// </summary>
        private string loggedOnState { get; set; }
        private string agentState { get; set; }
        private string workMode { get; set; }
        private string talkState { get; set; }
        private string reasonCode { get; set; }
        private string CallStateLocal { get; set; }
        private string SkillId { get; set; }
        private string Dispositions { get; set; }
        private string chatState { get; set; }
        private string chatStateLocal { get; set; }
        private string strStatusOnGetAgentState { get; set; } = "";
        private string strStatusOnGetAgentStateAfter { get; set; } = "";
        /// <summary>
        /// Makes OnDelivered and OnEstablished go out once per call. The first Active or Incoming
        /// call event sets it, and a Disconnected call event or an Available or Unavailable agent
        /// state clears it.
        /// </summary>
        public bool isDelivery { get; set; } = false;
        public bool isDeliveryChat { get; set; } = false;
        /// <summary>
        /// Makes OnCallDisconnected go out once per call. A Disconnected call event sets it, and a
        /// delivered call or chat, or an Available agent state, clears it.
        /// </summary>
        public bool isClearCall { get; set; } = false;
        /// <summary>
        /// The Can* flags live between calls to ToolbarDisplay. A flag that no branch of the
        /// current state touches keeps the value from the previous call.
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
        private bool CanMakeCall { get; set; }
        private bool CanTransferCall { get; set; }
        private bool CanMute { get; set; }
        /// <summary>
        /// Every outgoing message goes through this, including from background tasks, so it must be
        /// set before the timer starts delivering events.
        /// </summary>
        public IWebSocketServiceCallback callback = null;
        private BeldevelDB objDB = new BeldevelDB();
        /// <summary>
        /// JSON array text built once in the constructor and sent once, in the first toolbar
        /// message after login.
        /// </summary>
        private string PauseReasons = "";
        private string MatrizTransf = "";
        /// <summary>
        /// Set by ToolbarDisplay after PauseReasons and MatrizTransf have been sent. Nothing here
        /// resets it, so those arrays go out only once per instance unless a caller clears it.
        /// </summary>
        public bool isSendMatriz { set; get; } = false;
        /// <summary>
        /// Loaded once in the constructor. The chat events use these two to map a skill id to its
        /// name and the name to a workflow profile's TimerTimeout.
        /// </summary>
        Workflow objWorkflow = new Workflow();
        Skills lstSkills = new Skills();
        /// <summary>
        /// Both start empty. The constructor fills them: the token endpoint from NiceFunctions, and
        /// the API endpoint from the tenant's configuration plus the URLNiceAPI setting.
        /// </summary>
        public string token_endpoint = "";
        public string api_endpoint = "";

        public NiceAgentAPI()
        {
            // Properties are assigned only after the constructor returns, so SessionID is still
            // null here and the bracket is empty in this entry.
            BeldevelCTIServiceLog.LogWS.LogMessageToFile("NiceAgentAPI [" + this.SessionID + "]", "Debug");
		 
            string strProgress = "";
            try
            {
                // api_endpoint is still the empty initial value at this point. The real endpoint
                // is known only after the tenant lookup below and is then given to the same
                // NiceFunctions object.
                NiceFunctions objNiceFunctions = new NiceFunctions(api_endpoint);
                token_endpoint = objNiceFunctions.GetTokenEndPoint();
                string strToken = objNiceFunctions.GetToken(token_endpoint);
                // Without a token nothing is loaded, and PauseReasons and MatrizTransf stay empty
                // strings rather than "[]".
                if(!string.IsNullOrEmpty(strToken))
                {
                    GetBusinessUnits objBusinessUnits = objNiceFunctions.GetbusinessUnit(strToken);
                    // Only the first business unit is used. An empty list throws here and the
                    // catch below ends loading with both arrays still empty.
                    string tenantId = objBusinessUnits.businessUnits[0].tenantId;
                    CXOneConfiguration objCXOneConfig = objNiceFunctions.GetCXOneConfiguration(tenantId);
                    api_endpoint = objCXOneConfig.api_endpoint + VelreRa.Properties.Settings.Default.URLNiceAPI;
                    BeldevelCTIServiceLog.LogWS.LogMessageToFile("TenantId [" + tenantId + "] Cluster [" + objCXOneConfig.cluster + "] token_endpoint [" + token_endpoint + "] api_endpoint [" + api_endpoint + "]", "Debug");
                    objNiceFunctions.api_endpoint = api_endpoint;
                    // AgentID is only set at login, so the tenant's codes are loaded here; ctilogin
                    // replaces them with the agent's team's.
                    lstunavailableCodes objUnavailableCodes = objNiceFunctions.GetUnavailableCodes(strToken);
                    strProgress = strProgress + "unavailableCodes:" + objUnavailableCodes.unavailableCodes.Count().ToString();
                    foreach(UnavailableCode objUnavailableCode in objUnavailableCodes.unavailableCodes)
                    {
                        // Every code except the one named "DISPONIVEL", compared in upper case,
                        // becomes a pause reason. Each entry ends with a comma that is trimmed
                        // after the loop.
                        if(objUnavailableCode.outStateName.ToUpper() != "DISPONIVEL")
                        {
                            strProgress = strProgress + ";outStateName:" + objUnavailableCode.outStateName;
                            PauseReasons = PauseReasons + "{\"reason\":\"" + objUnavailableCode.outStateName + "\",\"id\":\"" + objUnavailableCode.outStateId.ToString() + "\"},";
                        }
                    }
                    strProgress = strProgress + ";pausereason:;" + PauseReasons.Length.ToString();
                    // Trims the trailing comma before wrapping in brackets. For example, codes
                    // "Lunch" id 1 and "Break" id 2 give
                    // [{"reason":"Lunch","id":"1"},{"reason":"Break","id":"2"}]. No codes gives
                    // "[]".
                    if(PauseReasons.Length > 0)
                    {
                        strProgress = strProgress + ";pausereasonjson>> " + PauseReasons + ";" + PauseReasons.Length.ToString() + ";" + (PauseReasons.Length - 1).ToString();
                        PauseReasons = PauseReasons.Substring(0, PauseReasons.Length - 1);
                    }
                    PauseReasons = "[" + PauseReasons + "]";
                    strProgress = strProgress + ";pausereasonjson<< " + PauseReasons + ";" + PauseReasons.Length.ToString() + ";" + (PauseReasons.Length - 1).ToString();
                    // log() skips writing while SessionID is unset, which is always the case
                    // inside the constructor, so this line records nothing.
                    log("PauseReasons [" + PauseReasons + "]", "Debug");

                    objWorkflow = objNiceFunctions.GetWorkflows(strToken);
                    lstSkills = objNiceFunctions.GetSkills(strToken, "");

                    strProgress += ";TransferInfo>>";
                    // The TransferInfo setting chooses the source of the transfer list: live CXone
                    // skills and address books when true, the RemoteConfig.json file in the
                    // application folder when false.
                    if (VelreRa.Properties.Settings.Default.TransferInfo)
                    {
                        strProgress += ";TransferInfo";
                        foreach (Skill objSkill in lstSkills.skills)
                        {
                            if (objSkill.mediaTypeId == "3" || objSkill.mediaTypeId == "4")   //Email(3) and Chat(4)
                            {
                                MatrizTransf = MatrizTransf +
                                                "{\"destino\":\"" + objSkill.skillName + "\"," +
                                                "\"id\":\"" + objSkill.skillId.ToString() + "\"," +
                                                "\"type\":\"" + objSkill.mediaTypeName + "\"," +
                                                "\"isOutbound\":\"" + objSkill.isOutbound + "\"" +
                                                "},";
                            }
                        }                        
                        strProgress = strProgress + ";TransferInfo(1): " + MatrizTransf;
                        // Each address book needs its own detail request, so this costs one call
                        // per book. Each entry is listed by first name with its phone number as
                        // the id.
                        AddressBooks objAddressBooks = objNiceFunctions.GetAddressBooks(strToken);
                        foreach (AddressBook objAddressBook in objAddressBooks.addressBooks)
                        {
                            AddressBookDetail objAddressBookDetail = objNiceFunctions.GetAddressBookDetail(strToken, objAddressBook.addressBookId);
                            // A book whose detail comes back without an addressBook object
                            // contributes no entries.
                            if (objAddressBookDetail.addressBook != null)
                            {
                                foreach (AddressBookEntry objAddressBookEntry in objAddressBookDetail.addressBook.addressBookEntries)
                                {
                                    MatrizTransf = MatrizTransf +
                                            "{\"destino\":\"" + objAddressBookEntry.firstName + "\"," +
                                            "\"id\":\"" + objAddressBookEntry.phone + "\"," +
                                            "\"type\":\"addressBook\"" +
                                            "},";
                                }                                
                            }
                        }
                        strProgress = strProgress + ";TransferInfo(2): " + MatrizTransf;
                        // Same trailing-comma trim as for pause reasons. With no skills or entries
                        // the result is "[]".
                        if (MatrizTransf.Length > 0)
                        {
                            MatrizTransf = MatrizTransf.Substring(0, MatrizTransf.Length - 1);

                        }
                        MatrizTransf = "[" + MatrizTransf + "]";
                        strProgress = strProgress + ";TransferInfo<< " + MatrizTransf;
                    }
                    else
                    {
                        // Entries read from the file carry only destino and id, with no type or
                        // isOutbound field. A missing or unreadable file throws into the catch
                        // below, leaving MatrizTransf in whatever state it had reached.
                        string MatrizTransfPath = System.Web.Hosting.HostingEnvironment.ApplicationPhysicalPath + "RemoteConfig.json";
                        using (StreamReader r = new StreamReader(MatrizTransfPath))
                        {
                            string strjson = r.ReadToEnd();

                            var converter = new Newtonsoft.Json.Converters.ExpandoObjectConverter();
                            ConfigAvaya config = JsonConvert.DeserializeObject<ConfigAvaya>(strjson, converter);
                            foreach (MatrizTransf objMatrizTransf in config.MatrizTransf)
                            {
                                MatrizTransf = MatrizTransf + "{\"destino\":\"" + objMatrizTransf.destino + "\",\"id\":\"" + objMatrizTransf.id + "\"},";
                            }
                            if (MatrizTransf.Length > 0)
                            {
                                MatrizTransf = MatrizTransf.Substring(0, MatrizTransf.Length - 1);
                            }
                            MatrizTransf = "[" + MatrizTransf + "]";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // strProgress accumulates the progress of the constructor so the error log shows
                // how far loading got before the exception.
                BeldevelCTIServiceLog.LogWS.LogMessageToFile("NiceAgentAPI [" + this.SessionID + "] [" + strProgress + "] - " + ex.Message, "Error");
            }
        }

        /// <summary>
        /// Stops polling. isRunning goes false first, so a tick already running will not restart
        /// the timer when it finishes. If the timer was never created, the resulting exception is
        /// caught and logged.
        /// </summary>
        public void UnNiceAgentAPI()
        {
            try
            {
                log("UnNiceAgentAPI", "Debug");
                isRunning = false;
                atimerevt.Enabled = false;
                atimerevt.Stop();
                atimerevt.EndInit();
            }
            catch (Exception ex)
            {
                BeldevelCTIServiceLog.LogWS.LogMessageToFile("UnNiceAgentAPI " + ex.Message, "Error");
            }
        }

        private void CXOneEvents(Object source, ElapsedEventArgs e)
        {
            // Stopped before the blocking requests below so the timer cannot fire another tick
            // during this one. Re-enabling happens after the try/catch.
            atimerevt.Enabled = false;
            atimerevt.Stop();
            atimerevt.EndInit();
            try
            {                
                NiceFunctions objNiceFunctions = new NiceFunctions(api_endpoint);
                // A fresh token is requested on every tick, and every request in this tick,
                // including those in the background tasks, uses it.
                string strToken = objNiceFunctions.GetToken(token_endpoint);
                
                // Chat state falls back to Idle at the start of every poll, so it reflects only
                // events in the current batch.
                chatState = "Idle";
                chatStateLocal = "Idle";
                // Shared by every TextMessage event in this batch. Each message overwrites the
                // same keys before it is sent.
                NameValueCollection dataChat = new NameValueCollection();
                NextEvent objNextEvent = objNiceFunctions.GetNextEvent(strToken, ActiveSessionId, AgentID, this.SessionID);
                // A returned sessionId with the instance still running means the agent session
                // continues. Otherwise, after a 500 ms pause, a direct session lookup decides
                // whether the agent is still logged on.
                if (!String.IsNullOrEmpty(objNextEvent.sessionId)  && isRunning)
                {
                    ActiveSessionId = objNextEvent.sessionId;
                }
                else
                {
                    Thread.Sleep(500);
                    string responseagentsession = objNiceFunctions.GetAgentSessionId(strToken, AgentID);
                    if (String.IsNullOrEmpty(responseagentsession) || !isRunning)
                    {
                        // Reports a logged-off toolbar. Traced through ToolbarDisplay, "False" and
                        // "Undefined" give CanLogin True, CanLogout, CanReady and CanPause False,
                        // and all call flags False.
                        loggedOnState = "False";
                        agentState = "Undefined";
                        workMode = "Undefined";
                        talkState = "Undefined";
                        string sendcanbuttons = ToolbarDisplay();
                        Task.Run(() =>
                        {
                            log(sendcanbuttons, "Debug");
                            callback.Send(CreateMessage(sendcanbuttons));
                        });
                        isRunning = false;
                        // Returning from inside the try skips the restart block after the catch,
                        // so the timer stays stopped.
                        return;
                    }
                }
                // The batch is handled on a thread-pool task and this method does not wait for it.
                // The timer may restart and the next poll may begin while this batch is still
                // being handled. Exceptions thrown inside the task are not seen by the catch block
                // below.
                Task.Run(() =>
                {
                    if (objNextEvent.events != null)
                    {
                        foreach (Event objEvent in objNextEvent.events)
                        {
                            log(" objNextEvent [" + objEvent.Type + "]", "Debug");
                            string chatText = "";
                            switch (objEvent.Type)
                            {
                                case "Mute":
                                    // Stored only; ToolbarDisplay reports it as CanMute at the end
                                    // of the batch.
                                    CanMute = objEvent.AgentMuted;
                                    break;
                                case "AgentLeg":
                                    break;
                                case "AgentSessionStart":
                                    loggedOnState = "True";
                                    break;
                                case "AgentState":
                                    loggedOnState = "True";
                                    // The three state checks are independent ifs. The IsAcw check
                                    // runs after them, so an after-call-work flag overrides the
                                    // AutoIn or AuxWork they set, for example Available with IsAcw
                                    // "True" ends as agentReady with AfterCallWork.
                                    if (objEvent.CurrentState == "Unavailable")
                                    {
                                        agentState = "agentNotReady";
                                        reasonCode = objEvent.CurrentOutReason;
                                        isDelivery = false;
                                        workMode = "AuxWork";
                                    }
                                    if (objEvent.CurrentState == "InboundContact")
                                    {
                                        agentState = "agentBusy";
                                    }
                                    if (objEvent.CurrentState == "Available")
                                    {
                                        agentState = "agentReady";
                                        workMode = "AutoIn";
                                        isDelivery = false;
                                        isClearCall = false;
                                        reasonCode = "";
                                    }                                   
                                    if(objEvent.IsAcw == "True")
                                    {
                                        workMode = "AfterCallWork"; //Acw State
                                    }
                                    break;
                                case "CallContactEvent":
                                    log("objNextEvent -> CallContactEvent [" + objEvent.Status + "] isDelivery [" + isDelivery.ToString() + "]", "Debug");
                                    // Incoming and Active are handled alike: the call counts as
                                    // connected as soon as it is offered.
                                    if (objEvent.Status == "Active" || objEvent.Status == "Incoming")
                                    {
                                        talkState = "OnCall";
                                        CallStateLocal = "connected";                                        
                                        NameValueCollection data = new NameValueCollection();
                                        data["MasterID"] = objEvent.MasterID;
                                        data["ContactID"] = objEvent.ContactID;
                                        data["ANI"] = objEvent.ANI;
                                        data["DNIS"] = objEvent.DNIS;
                                        data["UUI"] = objEvent.ScreenPopUrl;
                                        ContactId = objEvent.ContactID;
                                        MasterID = objEvent.MasterID;
                                        SkillId = objEvent.Skill;
                                        // OnDelivered goes out at once. OnEstablished follows from
                                        // the background task once the skill's dispositions have
                                        // been fetched. isDelivery is set as soon as the task is
                                        // started, so repeated Active events in the meantime send
                                        // nothing more.
                                        if(!isDelivery)
                                        {
                                            string strSend = Jsonsend("OnDelivered", data);
                                            Task.Run(() =>
                                            {
                                                log(strSend, "Debug");
                                                callback.Send(CreateMessage(strSend));
                                                // The task reads SkillId from the instance when it
                                                // runs, not when it was started.
                                                Dispositions objDispositions = objNiceFunctions.GetDispositions(strToken, SkillId);
                                                this.Dispositions = "";
                                                foreach (Disposition objDisposition in objDispositions.dispositions)
                                                {
                                                    this.Dispositions = this.Dispositions +
                                                                        "{\"disposition\":\"" + objDisposition.dispositionName + "\"," +
                                                                        "\"id\":\"" + objDisposition.dispositionId + "\"" +
                                                                        "},";
                                                }
                                                // Trims the trailing comma. For example, one
                                                // disposition "Sale" with id 10 gives
                                                // [{"disposition":"Sale","id":"10"}].
                                                if (this.Dispositions.Length > 0)
                                                {
                                                    this.Dispositions = this.Dispositions.Substring(0, this.Dispositions.Length - 1);
                                                }
                                                this.Dispositions = "[" + this.Dispositions + "]";
                                                data["Dispositions"] = this.Dispositions;
                                                strSend = Jsonsend("OnEstablished", data);
                                                // Jsonsend carries the array as a quoted string.
                                                // These replacements remove the quotes so the client
                                                // receives a JSON array. An empty "[]" contains
                                                // neither pattern and stays a string.
                                                strSend = strSend.Replace("\"[{", "[{");
                                                strSend = strSend.Replace("}]\"", "}]");
                                                log(strSend, "Debug");
                                                callback.Send(CreateMessage(strSend));
                                            });
                                            isDelivery = true;
                                            isClearCall = false;
                                        }                                        
                                        workMode = "AutoIn";
                                    }
                                    // Clearing ContactId and isDelivery lets the next call's
                                    // Active event send OnDelivered again. isClearCall keeps
                                    // repeated Disconnected events from sending more than one
                                    // OnCallDisconnected.
                                    if (objEvent.Status == "Disconnected")
                                    {
                                        talkState = "Idle";
                                        CallStateLocal = "disconnected";                                        
                                        NameValueCollection data = new NameValueCollection();
                                        data["ContactIdDrop"] = objEvent.ContactID;
                                        data["MasterID"] = objEvent.MasterID;
                                        data["DisconnectCode"] = objEvent.DisconnectCode;
                                        ContactId = "";
                                        if (!isClearCall)
                                        {
                                            string strSend = Jsonsend("OnCallDisconnected", data);
                                            Task.Run(() =>
                                            {                                                
                                                log(strSend, "Debug");
                                                callback.Send(CreateMessage(strSend));
                                            });
                                            isClearCall = true;
                                        }                                                                                
                                        isDelivery = false;
                                    }
                                    // Unlike delivery and disconnect, OnHold has no once-only
                                    // guard and is sent for every Holding event. The "hold" local
                                    // state makes ToolbarDisplay offer only CanRetrieve.
                                    if (objEvent.Status == "Holding")
                                    {
                                        CallStateLocal = "hold";                                        
                                        talkState = "OnCall";                                      
                                        NameValueCollection data = new NameValueCollection();
                                        data["ContactID"] = objEvent.ContactID;
                                        data["MasterID"] = objEvent.MasterID;
                                        data["ANI"] = objEvent.ANI;
                                        data["DNIS"] = objEvent.DNIS;
                                        data["UUI"] = objEvent.ScreenPopUrl;
                                        ContactId = objEvent.ContactID;
                                        SkillId = objEvent.Skill;
                                        string strSend = Jsonsend("OnHold", data);
                                        log(strSend, "Debug");
                                        callback.Send(CreateMessage(strSend));
                                    }
                                    break;
                                case "TextContactEvent":
                                    if (objEvent.Status == "Incoming")
                                    {
                                        chatState = "OnChat";
                                        chatStateLocal = "incoming";
                                        NameValueCollection data = new NameValueCollection();
                                        data["ContactID"] = objEvent.ContactID;
                                        data["MasterID"] = objEvent.MasterID;
                                        data["RoomId"] = objEvent.RoomId;
                                        data["FromAddress"] = objEvent.FromAddress;
                                        data["PointOfContactAddress"] = objEvent.PointOfContactAddress;
                                        data["CustomData"] = objEvent.CustomData;
                                        data["UUI"] = objEvent.ScreenPopUrl;
                                        SkillId = objEvent.Skill;
                                        string SkillName = "";
                                        // If several skills share the id the last match wins. With
                                        // no match SkillName stays empty, and the profile search
                                        // below then compares against the empty string.
                                        foreach (var skill in lstSkills.skills)
                                        {
                                            if (SkillId == skill.skillId.ToString())
                                            {
                                                SkillName = skill.skillName;
                                            }
                                        }
                                        // TimerTimeout defaults to "120" unless a workflow profile
                                        // named after the skill sets one. For example, skill 55
                                        // named Support with a profile TimerTimeout of 300 sends
                                        // 300. If several profiles match, the last one wins.
                                        string timertimeout = "120";
                                        foreach (var profile in objWorkflow.Profiles)
                                        {
                                            if (profile.profile.ProfileName == SkillName)
                                            {
                                                if (profile.data.TimerTimeout != null)
                                                {
                                                    timertimeout = profile.data.TimerTimeout.Value;
                                                }
                                            }
                                        }
                                        data["TimerTimeout"] = timertimeout;
                                        data["SkillName"] = SkillName;
                                        string strSend = Jsonsend("OnIncomingChat", data);
                                        log(strSend, "Debug");
                                        // Sent synchronously on the event task, before the
                                        // transcript task below is started, so the client gets
                                        // OnIncomingChat before OnHistoricalChatTranscript.
                                        callback.Send(CreateMessage(strSend));
                                        Task.Run(() =>
                                        {
                                            string transcripts = "";
                                            // ScreenPopUrl is treated as pipe-separated
                                            // "key:value" pairs. U_CONTACTHISTORY holds
                                            // comma-separated contact ids, for example
                                            // "U_CONTACTHISTORY:111, 222" gives ids 111 and 222
                                            // after spaces are removed.
                                            if ((objEvent.ScreenPopUrl ?? "").IndexOf("U_CONTACTHISTORY") >= 0)
                                            {
                                                string screenPopUrl = objEvent.ScreenPopUrl;
                                                string[] screenPopPairs = screenPopUrl.Split('|');
                                                foreach (var item in screenPopPairs)
                                                {
                                                    // Splitting on ':' keeps only the text up to the
                                                    // next colon in pair[1]. An item with no colon has
                                                    // no pair[1] and throws inside this task.
                                                    var pair = item.Split(':');
                                                    if (pair[0] == "U_CONTACTHISTORY")
                                                    {
                                                        var historyContactIds = pair[1].Split(',');
                                                        foreach (var historyId in historyContactIds)
                                                        {
                                                            var historyContactId = historyId.Replace(" ", "");
                                                            // The historical transcript is tried first.
                                                            // hasTranscript records whether it produced any
                                                            // non-empty text, and the live chat transcript is
                                                            // fetched for the same contact only if it did not.
                                                            // Null transcript containers count as empty.
                                                            HistoricalChatTranscript aHistoricalChatTranscript = objNiceFunctions.GetHistoricalChatTranscript(strToken, historyContactId);
                                                            Boolean hasTranscript = false;
                                                            foreach (var transcript in aHistoricalChatTranscript.transcript?.transcript ?? new System.Collections.Generic.List<Transcript>())
                                                            {
                                                                if (!string.IsNullOrEmpty(transcript.text))
                                                                {
                                                                    // The message text is escaped with HTML escaping so
                                                                    // quotes and markup cannot break the JSON, and its
                                                                    // brackets so the unquoting below leaves them alone.
                                                                    // Timestamps are shifted back by TimeZoneAjust
                                                                    // hours, for example 15:00 with an adjust of 3
                                                                    // becomes 12:00.
                                                                    transcripts = transcripts + "{\"Message\":" + TranscriptJsonString(transcript.text, StringEscapeHandling.EscapeHtml) + ",\"TimeStamp\":\"" + transcript.timestamp.AddHours(-VelreRa.Properties.Settings.Default.TimeZoneAjust) + "\",\"PartyType\":\"" + transcript.partyType + "\"}" + ",";
                                                                    hasTranscript = true;
                                                                }
                                                            }
                                                            if (!hasTranscript)
                                                            {
                                                                HistoricalChatTranscript aChatTranscript = objNiceFunctions.GetChatTranscript(strToken, historyContactId);
                                                                foreach (var transcript in aChatTranscript.transcript?.transcript ?? new System.Collections.Generic.List<Transcript>())
                                                                {
                                                                if (!string.IsNullOrEmpty(transcript.text))
                                                                    {
                                                                        transcripts = transcripts + "{\"Message\":" + TranscriptJsonString(transcript.text, StringEscapeHandling.EscapeHtml) + ",\"TimeStamp\":\"" + transcript.timestamp.AddHours(-VelreRa.Properties.Settings.Default.TimeZoneAjust) + "\",\"PartyType\":\"" + transcript.partyType + "\"}" + ",";
                                                                        hasTranscript = true;
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            // Trims the trailing comma and turns line breaks into
                                            // spaces so the message stays on one line. With no
                                            // history the array becomes "[]".
                                            if (transcripts.Length > 0)
                                            {
                                                transcripts = transcripts.Substring(0, transcripts.Length - 1);
                                                transcripts = transcripts.Replace("\r", " ");
                                                transcripts = transcripts.Replace("\n", " ");
                                            }
                                            NameValueCollection dataHTranscript = new NameValueCollection();
                                            dataHTranscript["ContactID"] = objEvent.ContactID;
                                            dataHTranscript["RoomId"] = objEvent.RoomId;
                                            transcripts = "[" + transcripts + "]";
                                            dataHTranscript["historicalchattranscript"] = transcripts;
                                            // chatStateLocal is set to "Message" here, after the
                                            // transcripts are fetched, so the field shows
                                            // "Message" even though this event was an incoming
                                            // chat.
                                            chatState = "OnChat";
                                            chatStateLocal = "Message";
                                            string strSendTranscript = Jsonsend("OnHistoricalChatTranscript", dataHTranscript);
                                            // This unquotes the transcript array that Jsonsend
                                            // serialised as a string; brackets inside the messages
                                            // are escaped, so only the array's own match.
                                            strSendTranscript = strSendTranscript.Replace("\"[", "[");
                                            strSendTranscript = strSendTranscript.Replace("]\"",  "]");
                                            log(strSendTranscript, "Debug");
                                            callback.Send(CreateMessage(strSendTranscript));
                                        });
                                    }

                                    if (objEvent.Status == "Active")
                                    {
                                        chatState = "OnChat";
                                        chatStateLocal = "connected";
                                        NameValueCollection data = new NameValueCollection();
                                        data["ContactID"] = objEvent.ContactID;
                                        data["MasterID"] = objEvent.MasterID;
                                        data["RoomId"] = objEvent.RoomId;
                                        data["FromAddress"] = objEvent.FromAddress;
                                        data["PointOfContactAddress"] = objEvent.PointOfContactAddress;
                                        data["CustomData"] = objEvent.CustomData;                                        
                                        // isDeliveryChat makes OnDeliveredChat go out once per
                                        // chat; it is cleared when the chat disconnects.
                                        if (!isDeliveryChat)
                                        {                                            
                                            // Same skill-name and TimerTimeout lookup as for an
                                            // incoming chat, repeated here because an Active chat
                                            // may arrive without a prior Incoming event in the
                                            // same batch.
                                            SkillId = objEvent.Skill;
                                            string SkillName = "";
                                            foreach (var skill in lstSkills.skills)
                                            {
                                                if (SkillId == skill.skillId.ToString())
                                                {
                                                    SkillName = skill.skillName;
                                                }
                                            }
                                            string timertimeout = "120";
                                            foreach (var profile in objWorkflow.Profiles)
                                            {
                                                if (profile.profile.ProfileName == SkillName)
                                                {
                                                    if (profile.data.TimerTimeout != null)
                                                    {
                                                        timertimeout = profile.data.TimerTimeout.Value;
                                                    }
                                                }
                                            }
                                            data["TimerTimeout"] = timertimeout;
                                            data["SkillName"] = SkillName;
                                            Task.Run(() =>
                                            {
                                                // OnDeliveredChat waits for this disposition request
                                                // and is sent only after it returns, while
                                                // isDeliveryChat is already set below.
                                                Dispositions objDispositions = objNiceFunctions.GetDispositions(strToken, SkillId);
                                                this.Dispositions = "";
                                                foreach (Disposition objDisposition in objDispositions.dispositions)
                                                {
                                                    this.Dispositions = this.Dispositions +
                                                                        "{\"disposition\":\"" + objDisposition.dispositionName + "\"," +
                                                                        "\"id\":\"" + objDisposition.dispositionId + "\"" +
                                                                        "},";
                                                }
                                                if (this.Dispositions.Length > 0)
                                                {
                                                    this.Dispositions = this.Dispositions.Substring(0, this.Dispositions.Length - 1);
                                                }
                                                this.Dispositions = "[" + this.Dispositions + "]";
                                                data["Dispositions"] = this.Dispositions;                                                
                                                string strSend = Jsonsend("OnDeliveredChat", data);
                                                // Same unquoting as for calls, so a non-empty
                                                // disposition list reaches the client as an array.
                                                strSend = strSend.Replace("\"[{", "[{").Replace("}]\"", "}]");
                                                log(strSend, "Debug");
                                                callback.Send(CreateMessage(strSend));
                                            });                                            
                                            isDeliveryChat = true;
                                            // Clears the call disconnect guard, so the next
                                            // Disconnected call event sends OnCallDisconnected
                                            // again.
                                            isClearCall = false;
                                        }
                                        workMode = "AutoIn";
                                    }
                                    if (objEvent.Status == "Disconnected")
                                    {
                                        // chatState stays "OnChat" on disconnect and only
                                        // chatStateLocal marks the end. OnDisconnectedChat has no
                                        // guard and is sent for every Disconnected chat event.
                                        chatState = "OnChat";
                                        chatStateLocal = "disconnected";
                                        isDeliveryChat = false;
                                        NameValueCollection data = new NameValueCollection();
                                        data["ContactIdDrop"] = objEvent.ContactID;
                                        data["MasterID"] = objEvent.MasterID;
                                        data["RoomId"] = objEvent.RoomId;
                                        string strSend = Jsonsend("OnDisconnectedChat", data);
                                        Task.Run(() =>
                                        {
                                            log(strSend, "Debug");
                                            callback.Send(CreateMessage(strSend));
                                        });
                                    }
                                    break;
                                case "TextMessage":
                                    chatState = "OnChat";
                                    chatStateLocal = "Message";
                                    chatText = objEvent.Message;
                                    // Line breaks become spaces and double quotes are removed
                                    // entirely. For example, say "hi" followed by a new line and
                                    // bye becomes say hi bye. The timestamp is shifted back by
                                    // TimeZoneAjust hours, as for transcripts.
                                    chatText = chatText.Replace("\n", " ");
                                    chatText = chatText.Replace("\r", " ");
                                    chatText = chatText.Replace("\"", "");
                                    dataChat["Label"] = objEvent.Label;
                                    dataChat["RoomId"] = objEvent.RoomId;
                                    dataChat["Message"] = chatText;
                                    dataChat["TimeStamp"] = objEvent.TimeStamp.AddHours(-VelreRa.Properties.Settings.Default.TimeZoneAjust).ToString();
                                    dataChat["PartyType"] = objEvent.PartyType;
                                    string strSendChat = Jsonsend("OnMessageChat", dataChat);
                                    callback.Send(CreateMessage(strSendChat));
                                    log(strSendChat, "Debug");
                                    break;
                                default:
                                    break;
                            }
                        }
                        
                        // Sent once per non-empty batch, after all its events, so the toolbar
                        // reflects the final state of the batch. A batch with null events sends no
                        // toolbar update.
                        string sendcanbuttons = ToolbarDisplay();
                        log(sendcanbuttons, "Debug");
                        callback.Send(CreateMessage(sendcanbuttons));
                    }
                                        
                });

            }
            catch (Exception ex)
            {
                BeldevelCTIServiceLog.LogWS.LogMessageToFile("CXOneEvents " + ex.Message, "Error");
            }
            // Reached after both normal completion and a caught exception, so a failing poll
            // retries on the next tick while isRunning holds.
            if (isRunning)
            {
                atimerevt.Enabled = true;
                atimerevt.Start();
            }
        }

        /// <summary>
        /// Three switches run in order (agentState, then workMode, then talkState), and each can
        /// overwrite flags set by the one before. For example, agentReady with AfterCallWork and
        /// Idle sets CanLogout True, then False. The result is CanPause True,
        /// CanCompleteInteraction True, CanMakeCall True, and all other call flags False.
        /// </summary>
        public string ToolbarDisplay()
        {
            NameValueCollection data = new NameValueCollection();
            try
            {
                if (loggedOnState == "True")
                {
                    CanLogin = false;
                    CanLogout = true;
                }
                else
                {
                    // CanLogout is not reset in this branch; a later switch, or its previous
                    // value, decides it.
                    CanLogin = true;
                    CallStateLocal = "";
                }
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
                    // The rewrites to "Logoff", "agentReady" and "Callback" are stored back into
                    // agentState. The next call therefore matches a different case, or none, and
                    // the flags it does not touch keep their values.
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

                // workMode values not listed here, including null before any event, change no
                // flag.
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

                switch (talkState)
                {
                    case "OnCall":
                        // An OnCall state's buttons depend on CallStateLocal. Any value other than
                        // alerting, hold or connected, including an empty one, allows only hangup
                        // and make call.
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
                                CanHangup = false;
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
                                CanRetrieve = false;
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
                    // Going idle also clears CallStateLocal, so a stale "hold" or "connected"
                    // cannot carry over to the next call.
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

                data["loggedOnState"] = loggedOnState;
                data["agentState"] = agentState;
                data["workMode"] = workMode;
                data["talkState"] = talkState;
                data["reasonCode"] = reasonCode;                
                data["CallState"] = CallStateLocal;
                // FullName is sent as the agent name and is empty until login sets it.
                data["agentName"] = FullName;
                data["CanLogin"] = CanLogin.ToString();
                data["CanLogout"] = CanLogout.ToString();
                data["CanReady"] = CanReady.ToString();
                data["CanPause"] = CanPause.ToString();
                data["CanAnswer"] = CanAnswer.ToString();
                data["CanHangup"] = CanHangup.ToString();
                data["CanTransfer"] = CanTransfer.ToString();
                data["CanConference"] = CanConference.ToString();
                data["CanHold"] = CanHold.ToString();
                data["CanRetrieve"] = CanRetrieve.ToString();
                // CanDial is sent with CanTransfer's value. CanMakeCall and CanTransferCall are
                // computed above but are not included in the message.
                data["CanDial"] = CanTransfer.ToString();
                data["CanCompleteInteraction"] = CanCompleteInteraction.ToString();
                data["CanMute"] = CanMute.ToString();
                // The pause reasons and transfer list are attached only once, to the first message
                // sent while logged on. For example, the toolbar message after AgentSessionStart
                // carries them and later ones do not.
                if (!isSendMatriz && loggedOnState == "True")
                {
                    data["PauseReason"] = PauseReasons;
                    data["MatrizTransf"] = MatrizTransf;
                    isSendMatriz = true;                    
                }
            }
            catch (Exception ex)
            {
                // After a failure the message is still built from whatever keys were already added
                // to data.
                BeldevelCTIServiceLog.LogWS.LogMessageToFile("ToolbarDisplay " + ex.Message, "Debug");
            }
            String strOnGetAgentState = Jsonsend("OnGetAgentState", data);
            // Unquotes the PauseReason and MatrizTransf arrays the same way as the disposition
            // arrays. A "[]" value stays a quoted string.
            strOnGetAgentState = strOnGetAgentState.Replace("\"[{", "[{");
            strOnGetAgentState = strOnGetAgentState.Replace("}]\"", "}]");
            return strOnGetAgentState;
        }

        public void log(string logMessage, string strType = "Debug")
        {
            // Writes nothing until SessionID is set, which covers every call made from the
            // constructor.
            if (!String.IsNullOrEmpty(this.SessionID))
            {
                string uidlog = "";
                // The tag is the text after the first "id=", used only when "id=" is not at
                // position 0. For example, SessionID "ws?id=ab12" with AgentID 7 gives the prefix
                // [7-ab12]. Before login AgentID is empty and the prefix reads [-ab12].
                if (this.SessionID.IndexOf("id=") > 0) uidlog = this.SessionID.Substring(this.SessionID.IndexOf("id=") + 3, (this.SessionID.Length - (this.SessionID.IndexOf("id=") + 3)));
                BeldevelCTIServiceLog.LogWS.LogMessageToFile("[" + AgentID + "-" + uidlog + "]" + logMessage, strType);
            }
        }
    }
}
