// Stand-in for the DMCC SDK's third-party call control (Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController):
// only the members DMCCInterface uses; each request is carried out by the simulated switch in Switch.cs.
using System;
using System.Collections.Generic;
using System.Text;

namespace Avaya.ApplicationEnablement.DMCC
{
    public class ThirdPartyCallController
    {
        public enum WorkMode { AWM_UNDEFINED, AWM_AUTO_IN, AWM_MANUAL_IN }
        public enum RequestedAgentState { AAS_LOGIN, AAS_LOGOFF, AAS_READY, AAS_NOT_READY, AAS_WORK_NOT_READY }
        public enum ConsultationCallOptions { COC_NORMAL }

        public class CallIdentifier
        {
            public CallIdentifier(string deviceId, string callId) { getDeviceIdAsString = deviceId ?? ""; getCallId = callId ?? ""; }
            public string getDeviceIdAsString { get; }
            public string getCallId { get; }
        }

        /// <summary>User-to-user information. The text is carried as the decimal codes of its hex digits, e.g. "I" as "5257".</summary>
        public class UserData
        {
            internal readonly string Text;
            public UserData(string text) { Text = text ?? ""; }
            public string getUserDataAsString
            {
                get
                {
                    var sb = new StringBuilder();
                    foreach (byte b in Encoding.ASCII.GetBytes(Text))
                        foreach (char c in b.ToString("X2")) sb.Append((int)c);
                    return sb.ToString();
                }
            }
        }

        public class SetAgentStateParameters
        {
            public string AgentId { get; set; }
            public string Password { get; set; }
            public bool EnablePending { get; set; }
            public WorkMode WorkMode { get; set; }
            public RequestedAgentState RequestedAgentState { get; set; }
            public string Device { get; set; }
            public short ReasonCode { get; set; }
        }

        public class ConsultationCallPrivateData { }
        public class ConsultationCallParameters
        {
            public CallIdentifier existingCall;
            public string consultedDevice;
            public bool priorityCall;
            public UserData userData;
            public ConsultationCallPrivateData consultationCallPrivateData;
            public ConsultationCallOptions consultationCallOptions;
        }

        /// <summary>Which events a monitor reports; the constructor argument sets them all.</summary>
        public class ThirdPartyCallControlEvents
        {
            public ThirdPartyCallControlEvents(bool all)
            {
                foreach (var p in GetType().GetProperties()) p.SetValue(this, all);
            }
            public bool AgentLoggedOffEvent { get; set; }
            public bool AgentLoggedOnEvent { get; set; }
            public bool AgentLoginExtensionEvent { get; set; }
            public bool AgentNotReadyEvent { get; set; }
            public bool AgentReadyEvent { get; set; }
            public bool AgentWorkingAfterCallEvent { get; set; }
            public bool ConferenceEvent { get; set; }
            public bool ConnectionClearedEvent { get; set; }
            public bool DeliveredEvent { get; set; }
            public bool DivertedEvent { get; set; }
            public bool DoNotDisturbEvent { get; set; }
            public bool EstablishedEvent { get; set; }
            public bool FailedEvent { get; set; }
            public bool ForwardingEvent { get; set; }
            public bool HeldEvent { get; set; }
            public bool NetworkReachedEvent { get; set; }
            public bool OriginatedEvent { get; set; }
            public bool QueuedEvent { get; set; }
            public bool RetrievedEvent { get; set; }
            public bool ServiceInitiatedEvent { get; set; }
            public bool TransferredEvent { get; set; }
        }

        public class ThirdPartyCallControlCommonResponseArgs : EventArgs
        {
            public string getError { get; internal set; } = "";
            public int getInvokeId { get; internal set; }
        }
        public class StartMonitorResponseArgs : ThirdPartyCallControlCommonResponseArgs { public string getMonitorId { get; internal set; } = ""; }
        public class ThirdPartyCallControlStopMonitorResponseArgs : ThirdPartyCallControlCommonResponseArgs { }
        public class SingleStepConferenceCallResponseArgs : ThirdPartyCallControlCommonResponseArgs { }
        public class SetAgentStateResponseArgs : ThirdPartyCallControlCommonResponseArgs { }
        public class HoldCallResponseArgs : ThirdPartyCallControlCommonResponseArgs { }
        public class ClearCallResponseArgs : ThirdPartyCallControlCommonResponseArgs { }
        public class ClearConnectionResponseArgs : ThirdPartyCallControlCommonResponseArgs { }
        public class AnswerCallResponseArgs : ThirdPartyCallControlCommonResponseArgs { }
        public class RetrieveCallResponseArgs : ThirdPartyCallControlCommonResponseArgs { }
        public class MakeCallResponseArgs : ThirdPartyCallControlCommonResponseArgs
        {
            public CallIdentifier getCallingDeviceConnectionId { get; internal set; }
            public string getGloballyUniqueCallLinkageId { get; internal set; } = "";
        }
        public class ConsultationCallResponseArgs : ThirdPartyCallControlCommonResponseArgs { public CallIdentifier getInitiatedCallConnectionId { get; internal set; } }
        public class SingleStepTransferCallResponseArgs : ThirdPartyCallControlCommonResponseArgs { public string getCallId { get; internal set; } = ""; }
        public class AgentInfo
        {
            public bool getLoggedOnState { get; internal set; }
            public string getAgentState { get; internal set; } = "";
            public string getWorkMode { get; internal set; } = "";
            public string getTalkState { get; internal set; } = "";
            public short getReasonCode { get; internal set; }
        }
        public class GetAgentStateResponseArgs : ThirdPartyCallControlCommonResponseArgs { public AgentInfo getAgentInfo { get; internal set; } = new AgentInfo(); }
        public class SnapshotDeviceResponseArgs : ThirdPartyCallControlCommonResponseArgs
        {
            public class DeviceInfo
            {
                public CallIdentifier getConnectionId { get; internal set; }
                public List<string> getLocalConnectionStateList { get; internal set; } = new List<string>();
            }
            public List<DeviceInfo> getDeviceInfoList { get; internal set; } = new List<DeviceInfo>();
            public string getDeviceIdAsString { get; internal set; } = "";
        }

        public class ThirdPartyCallControlCommonEventArgs : EventArgs { public string getMonitorId { get; internal set; } = ""; }
        public class AgentEventArgs : ThirdPartyCallControlCommonEventArgs { public string getAgentId { get; internal set; } = ""; }
        public class AgentLoggedOnEventArgs : AgentEventArgs { }
        public class AgentReadyEventArgs : AgentEventArgs { }
        public class AgentNotReadyEventArgs : AgentEventArgs { }
        public class AgentWorkingAfterCallEventArgs : AgentEventArgs { }
        /// <summary>Fields shared by the call events: ids in "ext:switchName:switchIp:0" form, the monitored device's own connection state.</summary>
        public class CallEventArgs : ThirdPartyCallControlCommonEventArgs
        {
            public string getCallingDeviceId { get; internal set; } = "";
            public string getCalledDeviceId { get; internal set; } = "";
            public string getLocalConnectionInfo { get; internal set; } = "";
            public string getGloballyUniqueCallLinkageID { get; internal set; } = "";
            public UserData getUserData { get; internal set; } = new UserData("");
            public string getEventCause { get; internal set; } = "";
        }
        public class DeliveredEventEventArgs : CallEventArgs { public CallIdentifier getConnectionId { get; internal set; } }
        public class EstablishedEventArgs : CallEventArgs { public CallIdentifier getEstablishedConnectionId { get; internal set; } }
        public class OriginatedEventArgs : CallEventArgs { public CallIdentifier getOriginatedConnectionId { get; internal set; } }
        public class HeldEventArgs : CallEventArgs { public CallIdentifier getHeldConnectionId { get; internal set; } public string getHoldingDeviceId { get; internal set; } = ""; }
        public class RetrievedEventArgs : CallEventArgs { public CallIdentifier getRetrievedConnectionId { get; internal set; } public string getRetrievingDeviceId { get; internal set; } = ""; }
        public class ConnectionClearedEventArgs : CallEventArgs { public CallIdentifier getDroppedConnectionId { get; internal set; } public string getReleasingDeviceId { get; internal set; } = ""; }
        public class CallClearedEventArgs : CallEventArgs { }
        public class FailedEventArgs : CallEventArgs { }
        public class QueueEventArgs : CallEventArgs { public string getQueuedEventCause { get; internal set; } = ""; }
        public class TransferredEventArgs : CallEventArgs { public string getTransferredDeviceId { get; internal set; } = ""; public string getOrigCallInfo { get; internal set; } = ""; }

        public ThirdPartyCallControlStartMonitorResponseHandler OnStartMonitorResponse;
        public ThirdPartyCallControlStopMonitorResponseHandler OnStopMonitorResponse;
        public SingleStepConferenceCallResponseHandler OnSingleStepConferenceCallResponse;
        public SnapshotDeviceResponseHandler OnSnapshotDeviceResponse;
        public SetAgentStateResponseHandler OnSetAgentStateResponse;
        public GetAgentStateResponseHandler OnGetAgentStateResponse;
        public HoldCallResponseHandler OnHoldCallResponse;
        public ClearCallResponseHandler OnClearCallResponse;
        public ClearConnectionResponseHandler OnClearConnectionResponse;
        public AnswerCallResponseHandler OnAnswerCallResponse;
        public MakeCallResponseHandler OnMakeCallResponse;
        public ConsultationCallResponseHandler OnConsultationCallResponse;
        public SingleStepTransferCallResponseHandler OnSingleStepTransferCallResponse;
        public AgentLoggedOnEventHandler OnAgentLoggedOnEvent;
        public AgentReadyEventHandler OnAgentReadyEvent;
        public AgentNotReadyEventHandler OnAgentNotReadyEvent;
        public AgentWorkingAfterCallEventHandler OnAgentWorkingAfterCallEvent;
        public DeliveredEventHandler OnDeliveredEvent;
        public EstablishedEventHandler OnEstablishedEvent;
        public HeldEventHandler OnHeldEvent;
        public RetrievedEventHandler OnRetrievedEvent;
        public ConnectionClearedEventHandler OnConnectionClearedEvent;
        public TransferredEventHandler OnTransferredEvent;
        public OriginatedEventHandler OnOriginatedEvent;
        public FailedEventHandler OnFailedEvent;
        public QueuedEventHandler OnQueuedEvent;
        public CallClearedEventHandeler OnCallClearedEvent;

        internal readonly ServiceProvider Provider;
        internal ThirdPartyCallController(ServiceProvider provider) { Provider = provider; }

        public int StartMonitor(string deviceId, ThirdPartyCallControlEvents events, object userState) { return Switch.StartMonitor(Provider, deviceId, events); }
        public int SnapshotDevice(string deviceId, object userState) { return Switch.SnapshotDevice(Provider, deviceId); }
        public int GetAgentState(string deviceId, object userState) { return Switch.GetAgentState(Provider, deviceId); }
        public int SetAgentState(SetAgentStateParameters p, object userState) { return Switch.SetAgentState(Provider, p); }
        public int MakeCall(string callingDevice, string calledDevice, object userState) { return Switch.MakeCall(Provider, callingDevice, calledDevice); }
        public int AnswerCall(CallIdentifier call, object userState) { return Switch.Connection(Provider, "AnswerCall", call); }
        public int HoldCall(CallIdentifier call, object userState) { return Switch.Connection(Provider, "HoldCall", call); }
        public int RetrieveCall(CallIdentifier call, object userState) { return Switch.Connection(Provider, "RetrieveCall", call); }
        public int ClearConnection(CallIdentifier call, object userState) { return Switch.Connection(Provider, "ClearConnection", call); }
        public int ClearCall(CallIdentifier call, object userState) { return Switch.Connection(Provider, "ClearCall", call); }
        public int SingleStepTransferCall(CallIdentifier call, string transferredTo, object userState) { return Switch.SingleStepTransfer(Provider, call, transferredTo); }
        public int ConsultationCall(ConsultationCallParameters p, object userState) { return Switch.ConsultationCall(Provider, p); }
        public int TransferCall(CallIdentifier heldCall, CallIdentifier activeCall, object userState) { return Switch.Join(Provider, heldCall, activeCall, true); }
        public int ConferenceCall(CallIdentifier heldCall, CallIdentifier activeCall, object userState) { return Switch.Join(Provider, heldCall, activeCall, false); }
    }
}
