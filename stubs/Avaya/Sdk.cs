// Stand-in for the Avaya DMCC .NET SDK (namespace Avaya.ApplicationEnablement.DMCC), which cannot be had.
// Only the types and members src/Avaya/DMCCInterface.cs uses. Every request returns its invoke id
// (-1 when it cannot be sent); the answer and the switch's events arrive later on the provider's
// own thread, computed by the simulated AES/Communication Manager in Switch.cs.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

namespace Avaya.ApplicationEnablement.DMCC
{
    public delegate void SystemRegisterResponseHandler(object sender, ServiceProvider.SystemRegisterResponseArgs e);
    public delegate void SystemRegisterAbortEventHandler(object sender, ServiceProvider.SystemRegisterAbortEventArgs e);
    public delegate void SystemRegisterCancelResponseHandler(object sender, ServiceProvider.SystemRegisterCancelResponseArgs e);
    public delegate void StartApplicationSessionResponseHandler(object sender, ServiceProvider.StartApplicationSessionResponseArgs e);
    public delegate void StopApplicationSessionResponseHandler(object sender, ServiceProvider.StopApplicationSessionResponseArgs e);
    public delegate void ResetApplicationSessionResponseHandler(object sender, ServiceProvider.ResetApplicationSessionResponseArgs e);
    public delegate void ServerConnectionDownEventHandler(object sender, ServiceProvider.ServerConnectionDownEventArgs e);
    public delegate void GetCallInformationResponseHandler(object sender, CallInformationLink.GetCallInformationResponseArgs e);
    public delegate void XmlMessageReceivedEventHandler(object sender, XmlProcessor.XmlMessageReceivedEventArgs e);
    public delegate void GetDeviceIdResponseHandler(object sender, Device.GetDeviceIdResponseArgs e);
    public delegate void ReleaseDeviceIdResponseHandler(object sender, Device.ReleaseDeviceIdResponseArgs e);
    public delegate void RegisterTerminalResponseHandler(object sender, Phone.RegisterTerminalResponseArgs e);
    public delegate void UnregisterTerminalResponseHandler(object sender, Phone.UnregisterTerminalResponseArgs e);
    public delegate void LampUpdatedEventHandler(object sender, Phone.LampUpdatedEventArgs e);
    public delegate void GetDisplayResponseHandler(object sender, Phone.GetDisplayResponseArgs e);
    public delegate void ThirdPartyCallControlStartMonitorResponseHandler(object sender, ThirdPartyCallController.StartMonitorResponseArgs e);
    public delegate void ThirdPartyCallControlStopMonitorResponseHandler(object sender, ThirdPartyCallController.ThirdPartyCallControlStopMonitorResponseArgs e);
    public delegate void SingleStepConferenceCallResponseHandler(object sender, ThirdPartyCallController.SingleStepConferenceCallResponseArgs e);
    public delegate void SnapshotDeviceResponseHandler(object sender, ThirdPartyCallController.SnapshotDeviceResponseArgs e);
    public delegate void SetAgentStateResponseHandler(object sender, ThirdPartyCallController.SetAgentStateResponseArgs e);
    public delegate void GetAgentStateResponseHandler(object sender, ThirdPartyCallController.GetAgentStateResponseArgs e);
    public delegate void HoldCallResponseHandler(object sender, ThirdPartyCallController.HoldCallResponseArgs e);
    public delegate void ClearCallResponseHandler(object sender, ThirdPartyCallController.ClearCallResponseArgs e);
    public delegate void ClearConnectionResponseHandler(object sender, ThirdPartyCallController.ClearConnectionResponseArgs e);
    public delegate void AnswerCallResponseHandler(object sender, ThirdPartyCallController.AnswerCallResponseArgs e);
    public delegate void MakeCallResponseHandler(object sender, ThirdPartyCallController.MakeCallResponseArgs e);
    public delegate void ConsultationCallResponseHandler(object sender, ThirdPartyCallController.ConsultationCallResponseArgs e);
    public delegate void SingleStepTransferCallResponseHandler(object sender, ThirdPartyCallController.SingleStepTransferCallResponseArgs e);
    public delegate void AgentLoggedOnEventHandler(object sender, ThirdPartyCallController.AgentLoggedOnEventArgs e);
    public delegate void AgentReadyEventHandler(object sender, ThirdPartyCallController.AgentReadyEventArgs e);
    public delegate void AgentNotReadyEventHandler(object sender, ThirdPartyCallController.AgentNotReadyEventArgs e);
    public delegate void AgentWorkingAfterCallEventHandler(object sender, ThirdPartyCallController.AgentWorkingAfterCallEventArgs e);
    public delegate void DeliveredEventHandler(object sender, ThirdPartyCallController.DeliveredEventEventArgs e);
    public delegate void EstablishedEventHandler(object sender, ThirdPartyCallController.EstablishedEventArgs e);
    public delegate void HeldEventHandler(object sender, ThirdPartyCallController.HeldEventArgs e);
    public delegate void RetrievedEventHandler(object sender, ThirdPartyCallController.RetrievedEventArgs e);
    public delegate void ConnectionClearedEventHandler(object sender, ThirdPartyCallController.ConnectionClearedEventArgs e);
    public delegate void TransferredEventHandler(object sender, ThirdPartyCallController.TransferredEventArgs e);
    public delegate void OriginatedEventHandler(object sender, ThirdPartyCallController.OriginatedEventArgs e);
    public delegate void FailedEventHandler(object sender, ThirdPartyCallController.FailedEventArgs e);
    public delegate void QueuedEventHandler(object sender, ThirdPartyCallController.QueueEventArgs e);
    public delegate void CallClearedEventHandeler(object sender, ThirdPartyCallController.CallClearedEventArgs e);

    /// <summary>One application session with AES: a TCP link, handlers, and a thread that delivers answers in order.</summary>
    public class ServiceProvider
    {
        public class SystemRegisterResponseArgs : EventArgs { public string getError { get; internal set; } = ""; }
        public class SystemRegisterCancelResponseArgs : EventArgs { public string getError { get; internal set; } = ""; }
        public class SystemRegisterAbortEventArgs : EventArgs { public string SysStatRegisterID { get; internal set; } = ""; }
        public class StartApplicationSessionResponseArgs : EventArgs { public string getError { get; internal set; } = ""; public string getSessionId { get; internal set; } = ""; }
        public class StopApplicationSessionResponseArgs : EventArgs { public string getError { get; internal set; } = ""; }
        public class ResetApplicationSessionResponseArgs : EventArgs { public string getError { get; internal set; } = ""; }
        public class ServerConnectionDownEventArgs : EventArgs { public string getReason { get; internal set; } = ""; }
        public class ServiceProviderObjectDeactivatedEventArgs : EventArgs
        {
            public enum ServiceProviderObjectDeactivatedReason { OWNER_REQUESTED_SERVER_SHUTDOWN, SERVER_CONNECTION_DOWN }
        }

        public SystemRegisterResponseHandler OnSystemRegisterResponse;
        public SystemRegisterAbortEventHandler OnSystemRegisterAbortEvent;
        public SystemRegisterCancelResponseHandler OnSystemRegisterCancelResponse;
        public StartApplicationSessionResponseHandler OnStartApplicationSessionResponse;
        public StopApplicationSessionResponseHandler OnStopApplicationSessionResponse;
        public ResetApplicationSessionResponseHandler OnResetApplicationSessionResponse;
        public ServerConnectionDownEventHandler OnServerConnectionDownEvent;

        public CallInformationLink GetCallInformationLink { get; }
        public ThirdPartyCallController getThirdPartyCallController { get; }
        public XmlProcessor getXmlProcessor { get; } = new XmlProcessor();
        public string getSessionId { get; private set; } = "";

        internal bool Active;
        private TcpClient link;
        private Timer resetTimer;
        private int invokeId;
        private readonly Queue<KeyValuePair<string, Action>> queue = new Queue<KeyValuePair<string, Action>>();
        private bool pumping;

        public ServiceProvider()
        {
            getThirdPartyCallController = new ThirdPartyCallController(this);
            GetCallInformationLink = new CallInformationLink(this);
        }

        internal int NextInvokeId() { return Interlocked.Increment(ref invokeId); }

        /// <summary>Queues an answer or event; one thread per provider raises them in order, each after a short link delay.</summary>
        internal void Post(string name, Action raise)
        {
            lock (queue)
            {
                queue.Enqueue(new KeyValuePair<string, Action>(name, raise));
                if (pumping) return;
                pumping = true;
            }
            new Thread(() =>
            {
                while (true)
                {
                    KeyValuePair<string, Action> item;
                    lock (queue)
                    {
                        if (queue.Count == 0) { pumping = false; return; }
                        item = queue.Dequeue();
                    }
                    Thread.Sleep(20);
                    try
                    {
                        // The message passed here is only an empty element named after the answer,
                        // unlike the SDK, which hands over the XML text it actually received.
                        getXmlProcessor.OnXmlMessageReceivedEvent?.Invoke(this, new XmlProcessor.XmlMessageReceivedEventArgs { getMessage = "<" + item.Key + "/>" });
                        item.Value();
                    }
                    catch (Exception) { }
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// secureSocket is ignored and the link is always plain TCP, unlike the SDK, which uses TLS
        /// when it is true.
        /// </summary>
        public int StartApplicationSession(string serverIp, int serverPort, string applicationName, string userName, string password,
            int sessionCleanupDelay, int sessionDuration, string protocolVersion, bool secureSocket, object userState,
            bool allowCertificateHostnameMismatch, bool autoReconnect)
        {
            if (Active) return -1;
            var client = new TcpClient();
            try
            {
                if (!client.ConnectAsync(serverIp, serverPort).Wait(3000)) { client.Close(); return -1; }
            }
            catch (Exception) { client.Close(); return -1; }
            int id = NextInvokeId();
            var args = new StartApplicationSessionResponseArgs();
            // Any non-empty user name and password are accepted here, unlike AES, which checks
            // them against its configured application users.
            if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password))
            {
                args.getError = "<operation>invalidUserNameOrPassword</operation>";
                client.Close();
            }
            else
            {
                link = client;
                Active = true;
                getSessionId = args.getSessionId = Guid.NewGuid().ToString("N").ToUpperInvariant();
                int period = Math.Max(sessionDuration, 2) * 500;
                resetTimer = new Timer(_ => Post("ResetApplicationSessionTimerPosResponse", () => OnResetApplicationSessionResponse?.Invoke(this, new ResetApplicationSessionResponseArgs())), null, period, period);
                var stream = client.GetStream();
                new Thread(() =>
                {
                    try { while (stream.Read(new byte[256], 0, 256) > 0) { } } catch (Exception) { }
                    if (End()) Post("ServerConnectionDown", () => OnServerConnectionDownEvent?.Invoke(this, new ServerConnectionDownEventArgs { getReason = "SERVER_CONNECTION_DOWN" }));
                }) { IsBackground = true }.Start();
            }
            Post("StartApplicationSessionResponse", () => OnStartApplicationSessionResponse?.Invoke(this, args));
            return id;
        }

        /// <summary>Ends the session once: its monitors go, the link closes. Agents stay logged in on the switch.</summary>
        private bool End()
        {
            lock (queue)
            {
                if (!Active) return false;
                Active = false;
            }
            resetTimer?.Dispose();
            Switch.EndSession(this);
            try { link.Close(); } catch (Exception) { }
            return true;
        }

        public int StopApplicationSession(string reason, object userState)
        {
            if (!Active) return -1;
            int id = NextInvokeId();
            End();
            Post("StopApplicationSessionResponse", () => OnStopApplicationSessionResponse?.Invoke(this, new StopApplicationSessionResponseArgs()));
            return id;
        }

        public void ShutDown(ServiceProviderObjectDeactivatedEventArgs.ServiceProviderObjectDeactivatedReason reason, string text)
        {
            End();
        }

        public Device GetNewDevice() { return new Device(this); }
    }

    public class Device
    {
        public class GetDeviceIdResponseArgs : EventArgs { public string getError { get; internal set; } = ""; public Device getDevice { get; internal set; } }
        public class ReleaseDeviceIdResponseArgs : EventArgs { public string getError { get; internal set; } = ""; }

        public GetDeviceIdResponseHandler OnGetDeviceIdResponse;
        public ReleaseDeviceIdResponseHandler OnReleaseDeviceIdResponse;
        public Phone getPhone { get; } = new Phone();
        public ServiceProvider getServiceProvider { get; }
        public string getDeviceIdAsString { get; internal set; } = "";
        public string getExtension { get; internal set; } = "";

        internal Device(ServiceProvider provider) { getServiceProvider = provider; }

        public int GetDeviceId(string extension, string switchIpInterface, string switchName, bool controllableByOtherSessions, object userState)
        {
            return Switch.GetDeviceId(this, extension, switchIpInterface, switchName);
        }

        public int ReleaseDeviceId(string deviceId) { return Switch.ReleaseDeviceId(this, deviceId); }
    }

    /// <summary>The phone side of a device. DMCCInterface only subscribes to it; no terminal is registered.</summary>
    public class Phone
    {
        public enum LampColor { LAMP_GREEN, LAMP_RED }
        public enum LampState { LAMP_OFF, LAMP_ON, LAMP_FLASH }
        public class PhoneEvents
        {
            public PhoneEvents(bool all) { DisplayUpdatedEvent = HookswitchEvent = LampModeEvent = RingerStatusEvent = all; }
            public bool DisplayUpdatedEvent { get; set; }
            public bool HookswitchEvent { get; set; }
            public bool LampModeEvent { get; set; }
            public bool RingerStatusEvent { get; set; }
        }
        public class PhoneLampModeItem
        {
            public LampColor getLampColor { get; internal set; }
            public string getLampId { get; internal set; } = "";
            public LampState getLampMode { get; internal set; }
        }
        public class RegisterTerminalResponseArgs : EventArgs { public string getError { get; internal set; } = ""; public string getCode { get; internal set; } = ""; }
        public class UnregisterTerminalResponseArgs : EventArgs { public string getError { get; internal set; } = ""; public string getCode { get; internal set; } = ""; }
        public class LampUpdatedEventArgs : EventArgs { public PhoneLampModeItem getLampModeItem { get; internal set; } }
        public class GetDisplayResponseArgs : EventArgs { public string getContentsOfDisplay { get; internal set; } = ""; }

        public RegisterTerminalResponseHandler OnRegisterTerminalResponse;
        public UnregisterTerminalResponseHandler OnUnregisterTerminalResponse;
        public LampUpdatedEventHandler OnLampUpdatedEvent;
        public GetDisplayResponseHandler OnGetDisplayResponse;

        /// <summary>No terminal is registered for the device, so nothing can be sent.</summary>
        public int SetHookswitchStatus(bool onHook, object userState) { return -1; }
    }

    public class CallInformationLink
    {
        public class CallInformation { public string getAgentName { get; internal set; } = ""; }
        public class GetCallInformationResponseArgs : EventArgs
        {
            public string getError { get; internal set; } = "";
            public CallInformation getCallInformation { get; internal set; } = new CallInformation();
        }
        public GetCallInformationResponseHandler OnGetCallInformationResponse;
        private readonly ServiceProvider provider;
        internal CallInformationLink(ServiceProvider p) { provider = p; }
        public int GetCallInformation(string deviceId, object userState) { return Switch.GetCallInformation(provider, deviceId); }
    }

    public class XmlProcessor
    {
        public class XmlMessageReceivedEventArgs : EventArgs { public string getMessage { get; internal set; } = ""; }
        public XmlMessageReceivedEventHandler OnXmlMessageReceivedEvent;
    }
}
