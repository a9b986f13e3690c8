// Stand-in for Avaya AES + Communication Manager: one simulated switch shared by every ServiceProvider of
// the process. It keeps stations, monitors, agents (logged on, state, work mode, reason code, name,
// a pending change) and calls with their parties and connection states, answers each request from that
// state and sends the events a switch sends to the monitors of the devices in the call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using T = Avaya.ApplicationEnablement.DMCC.ThirdPartyCallController;

namespace Avaya.ApplicationEnablement.DMCC
{
    internal static class Switch
    {
        private class Agent { public string Id, Pwd, Ext = "", State = "agentNull", Mode = "Undefined"; public short Reason; public bool On; public T.SetAgentStateParameters Pending; }
        private class Conn { public string Ext, State; }
        private class Call { public int Id; public string Ucid, Uui = "", Calling, Called; public List<Conn> P = new List<Conn>(); }
        private class Monitor { public ServiceProvider Sp; public string Id, Ext; public HashSet<string> Ev = new HashSet<string>(); }

        private static readonly object L = new object();
        private static readonly Dictionary<string, Agent> agents = new Dictionary<string, Agent>();
        private static readonly HashSet<string> stations = new HashSet<string>();
        private static readonly List<Monitor> monitors = new List<Monitor>();
        private static readonly List<Call> calls = new List<Call>();
        private static readonly HashSet<string> filtered = new HashSet<string>(typeof(T.ThirdPartyCallControlEvents).GetProperties().Select(p => p.Name));
        private static int lastCall = 100, lastMonitor;
        private static string switchName = "", switchIp = "";

        private static string Ext(string id) { id = id ?? ""; int i = id.IndexOf(':'); return i >= 0 ? id.Substring(0, i) : id; }
        private static string Id(string ext) { return ext + ":" + switchName + ":" + switchIp + ":0"; }
        private static void Learn(string id)
        {
            var p = (id ?? "").Split(':');
            if (p.Length >= 3 && p[2].Length > 0) { switchName = p[1]; switchIp = p[2]; }
        }
        private static string Err(string code) { return "<operation>" + code + "</operation>"; }
        private static Conn ConnOf(Call c, string ext) { return c?.P.FirstOrDefault(p => p.Ext == ext); }
        private static Call CallOf(string callId) { return calls.FirstOrDefault(c => c.Id.ToString() == callId); }
        private static bool Busy(string ext) { return calls.Any(c => c.P.Any(p => p.Ext == ext && p.State != "hold")); }
        private static bool Talking(string ext) { return calls.Any(c => ConnOf(c, ext) != null); }
        private static Agent AgentAt(string ext) { return agents.Values.FirstOrDefault(a => a.On && a.Ext == ext); }

        /// <summary>Runs the request if the provider's session is up: the response goes out first, then the events.</summary>
        private static int Request(ServiceProvider sp, string name, T.ThirdPartyCallControlCommonResponseArgs args, Func<string> act, Action<ThirdPartyCallController> raise)
        {
            if (!sp.Active) return -1;
            int id = args.getInvokeId = sp.NextInvokeId();
            lock (L)
            {
                var events = new List<Action>();
                pending = events;
                string error = args.getError = act();
                sp.Post(name + "Response", () => raise(sp.getThirdPartyCallController));
                if (error.Length == 0) foreach (var e in events) e();
                pending = null;
            }
            return id;
        }
        private static List<Action> pending;

        /// <summary>Queues an event for every monitor of the given devices that asked for it.</summary>
        private static void Tell(IEnumerable<string> exts, string ev, Func<Monitor, string, Action<ThirdPartyCallController>> make)
        {
            foreach (var ext in exts.Distinct().ToList())
                foreach (var m in monitors.Where(x => x.Ext == ext && (!filtered.Contains(ev) || x.Ev.Contains(ev))).ToList())
                {
                    var raise = make(m, ext);
                    Action post = () => m.Sp.Post(ev, () => raise(m.Sp.getThirdPartyCallController));
                    if (pending != null) pending.Add(post); else post();
                }
        }

        private static TE Fill<TE>(TE e, Monitor m, Call c, string ext) where TE : T.CallEventArgs
        {
            e.getMonitorId = m.Id;
            e.getCallingDeviceId = Id(c.Calling);
            if (e.getCalledDeviceId.Length == 0) e.getCalledDeviceId = Id(c.Called);
            e.getLocalConnectionInfo = ConnOf(c, ext)?.State ?? "null";
            e.getGloballyUniqueCallLinkageID = c.Ucid;
            e.getUserData = new T.UserData(c.Uui);
            return e;
        }

        private static void TellCall<TE>(Call c, IEnumerable<string> to, string ev, Func<TE> make, Action<ThirdPartyCallController, TE> raise) where TE : T.CallEventArgs
        {
            Tell(to, ev, (m, ext) => { var e = Fill(make(), m, c, ext); return t => raise(t, e); });
        }

        private static void TellAgent<TE>(Agent a, string ev, Func<TE> make, Action<ThirdPartyCallController, TE> raise) where TE : T.AgentEventArgs
        {
            Tell(new[] { a.Ext }, ev, (m, ext) => { var e = make(); e.getMonitorId = m.Id; e.getAgentId = a.Id; return t => raise(t, e); });
        }

        // ---- sessions, devices, monitors ----

        internal static void EndSession(ServiceProvider sp)
        {
            lock (L) monitors.RemoveAll(x => x.Sp == sp);
        }

        internal static int GetDeviceId(Device d, string extension, string switchIpInterface, string name)
        {
            var sp = d.getServiceProvider;
            if (!sp.Active) return -1;
            int id = sp.NextInvokeId();
            var args = new Device.GetDeviceIdResponseArgs { getDevice = d };
            lock (L)
            {
                if (string.IsNullOrEmpty(extension) || extension.Any(ch => !char.IsDigit(ch))) args.getError = Err("invalidDeviceID");
                else
                {
                    if (!string.IsNullOrEmpty(switchIpInterface)) switchIp = switchIpInterface;
                    if (!string.IsNullOrEmpty(name)) switchName = name;
                    stations.Add(extension);
                    d.getExtension = extension;
                    d.getDeviceIdAsString = Id(extension);
                }
            }
            sp.Post("GetDeviceIdResponse", () => d.OnGetDeviceIdResponse?.Invoke(d, args));
            return id;
        }

        internal static int ReleaseDeviceId(Device d, string deviceId)
        {
            var sp = d.getServiceProvider;
            if (!sp.Active) return -1;
            int id = sp.NextInvokeId();
            var args = new Device.ReleaseDeviceIdResponseArgs();
            if (d.getDeviceIdAsString.Length == 0 || Ext(deviceId) != d.getExtension) args.getError = Err("invalidDeviceID");
            else d.getDeviceIdAsString = "";
            sp.Post("ReleaseDeviceIdResponse", () => d.OnReleaseDeviceIdResponse?.Invoke(d, args));
            return id;
        }

        /// <summary>One monitor per session and device: asking again adds the event kinds and gives the same monitor id.</summary>
        internal static int StartMonitor(ServiceProvider sp, string deviceId, T.ThirdPartyCallControlEvents events)
        {
            var args = new T.StartMonitorResponseArgs();
            return Request(sp, "MonitorStart", args, () =>
            {
                string ext = Ext(deviceId);
                if (ext.Length == 0 || ext.Any(ch => !char.IsDigit(ch))) return Err("invalidDeviceID");
                Learn(deviceId);
                stations.Add(ext);
                var m = monitors.FirstOrDefault(x => x.Sp == sp && x.Ext == ext);
                if (m == null) monitors.Add(m = new Monitor { Sp = sp, Id = (++lastMonitor).ToString(), Ext = ext });
                foreach (var p in events.GetType().GetProperties()) if ((bool)p.GetValue(events)) m.Ev.Add(p.Name);
                args.getMonitorId = m.Id;
                return "";
            }, t => t.OnStartMonitorResponse?.Invoke(t, args));
        }

        internal static int SnapshotDevice(ServiceProvider sp, string deviceId)
        {
            var args = new T.SnapshotDeviceResponseArgs();
            return Request(sp, "SnapshotDevice", args, () =>
            {
                string ext = Ext(deviceId);
                if (!stations.Contains(ext)) return Err("invalidDeviceID");
                args.getDeviceIdAsString = Id(ext);
                foreach (var c in calls.Where(x => ConnOf(x, ext) != null))
                    args.getDeviceInfoList.Add(new T.SnapshotDeviceResponseArgs.DeviceInfo
                    {
                        getConnectionId = new T.CallIdentifier(Id(ext), c.Id.ToString()),
                        getLocalConnectionStateList = new List<string> { ConnOf(c, ext).State }
                    });
                return "";
            }, t => t.OnSnapshotDeviceResponse?.Invoke(t, args));
        }

        internal static int GetCallInformation(ServiceProvider sp, string deviceId)
        {
            if (!sp.Active) return -1;
            int id = sp.NextInvokeId();
            var args = new CallInformationLink.GetCallInformationResponseArgs();
            lock (L)
            {
                var a = AgentAt(Ext(deviceId));
                if (a == null) args.getError = Err("invalidDeviceID");
                else args.getCallInformation.getAgentName = "Agent " + a.Id;
            }
            sp.Post("GetCallInformationResponse", () => sp.GetCallInformationLink.OnGetCallInformationResponse?.Invoke(sp.GetCallInformationLink, args));
            return id;
        }

        // ---- agents ----

        internal static int GetAgentState(ServiceProvider sp, string deviceId)
        {
            var args = new T.GetAgentStateResponseArgs();
            return Request(sp, "GetAgentState", args, () =>
            {
                string ext = Ext(deviceId);
                if (!stations.Contains(ext)) return Err("invalidDeviceID");
                var a = AgentAt(ext);
                args.getAgentInfo = new T.AgentInfo
                {
                    getLoggedOnState = a != null,
                    getAgentState = a?.State ?? "agentNull",
                    getWorkMode = a?.Mode ?? "Undefined",
                    getTalkState = Talking(ext) ? "OnCall" : "Idle",
                    getReasonCode = a?.Reason ?? 0
                };
                return "";
            }, t => t.OnGetAgentStateResponse?.Invoke(t, args));
        }

        internal static int SetAgentState(ServiceProvider sp, T.SetAgentStateParameters p)
        {
            var args = new T.SetAgentStateResponseArgs();
            return Request(sp, "SetAgentState", args, () =>
            {
                string ext = Ext(p.Device);
                if (!stations.Contains(ext)) return Err("invalidDeviceID");
                Learn(p.Device);
                string agentId = p.AgentId ?? "";
                agents.TryGetValue(agentId, out Agent a);
                if (p.RequestedAgentState == T.RequestedAgentState.AAS_LOGIN)
                {
                    if (agentId.Length == 0 || agentId.Any(ch => !char.IsDigit(ch))) return Err("invalidAgentID");
                    if (a != null && a.Pwd != (p.Password ?? "")) return Err("invalidAgentPassword");
                    if ((a != null && a.On) || AgentAt(ext) != null) return Err("agentAlreadyLoggedOn");
                    // An agent id not seen before is created on its first login with whatever
                    // password is given, unlike Communication Manager, where an agent login id
                    // must be administered before it can log in.
                    if (a == null) agents[agentId] = a = new Agent { Id = agentId, Pwd = p.Password ?? "" };
                    a.On = true; a.Ext = ext; a.Pending = null;
                    Apply(a, p.WorkMode == T.WorkMode.AWM_UNDEFINED ? T.RequestedAgentState.AAS_NOT_READY : T.RequestedAgentState.AAS_READY, p.WorkMode, 0, false);
                    TellAgent(a, "AgentLoggedOnEvent", () => new T.AgentLoggedOnEventArgs(), (t, e) => t.OnAgentLoggedOnEvent?.Invoke(t, e));
                    return "";
                }
                if (a == null || !a.On || a.Ext != ext) return Err("invalidAgentState");
                if (p.RequestedAgentState == T.RequestedAgentState.AAS_LOGOFF) { a.On = false; a.State = "agentNull"; a.Mode = "Undefined"; a.Reason = 0; a.Pending = null; }
                else if (p.EnablePending && Talking(ext)) a.Pending = p;
                else Apply(a, p.RequestedAgentState, p.WorkMode, p.ReasonCode, true);
                return "";
            }, t => t.OnSetAgentStateResponse?.Invoke(t, args));
        }

        private static void Apply(Agent a, T.RequestedAgentState s, T.WorkMode mode, short reason, bool tell)
        {
            a.Pending = null;
            switch (s)
            {
                case T.RequestedAgentState.AAS_READY:
                    a.State = "agentReady"; a.Mode = mode == T.WorkMode.AWM_MANUAL_IN ? "ManualIn" : "AutoIn"; a.Reason = 0;
                    if (tell) TellAgent(a, "AgentReadyEvent", () => new T.AgentReadyEventArgs(), (t, e) => t.OnAgentReadyEvent?.Invoke(t, e));
                    break;
                case T.RequestedAgentState.AAS_NOT_READY:
                    a.State = "agentNotReady"; a.Mode = "AuxWork"; a.Reason = reason;
                    if (tell) TellAgent(a, "AgentNotReadyEvent", () => new T.AgentNotReadyEventArgs(), (t, e) => t.OnAgentNotReadyEvent?.Invoke(t, e));
                    break;
                case T.RequestedAgentState.AAS_WORK_NOT_READY:
                    a.State = "agentWorkingAfterCall"; a.Mode = "AfterCallWork"; a.Reason = 0;
                    if (tell) TellAgent(a, "AgentWorkingAfterCallEvent", () => new T.AgentWorkingAfterCallEventArgs(), (t, e) => t.OnAgentWorkingAfterCallEvent?.Invoke(t, e));
                    break;
            }
        }

        /// <summary>When a device's last call is gone: a pending agent change is made, or a manual-in agent goes into after-call work.</summary>
        private static void CallEnded(string ext)
        {
            var a = AgentAt(ext);
            if (a == null || Talking(ext)) return;
            if (a.Pending != null) Apply(a, a.Pending.RequestedAgentState, a.Pending.WorkMode, a.Pending.ReasonCode, true);
            else if (a.Mode == "ManualIn") Apply(a, T.RequestedAgentState.AAS_WORK_NOT_READY, T.WorkMode.AWM_UNDEFINED, 0, true);
        }

        // ---- calls ----

        private static Call NewCall(string calling, string called, string uui)
        {
            var c = new Call { Id = ++lastCall, Calling = calling, Called = called, Uui = uui ?? "" };
            c.Ucid = "0000" + c.Id.ToString("D5") + (DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond % 100000000000L).ToString("D11");
            calls.Add(c);
            return c;
        }

        /// <summary>The called party rings (an outside number answers by itself shortly); a busy station fails the call.</summary>
        private static void Ring(Call c, string b)
        {
            var before = c.P.Select(p => p.Ext).ToList();
            if (stations.Contains(b) && Busy(b))
            {
                TellCall(c, before, "FailedEvent", () => new T.FailedEventArgs { getEventCause = "busy" }, (t, e) => t.OnFailedEvent?.Invoke(t, e));
                Drop(c, c.P.Select(p => p.Ext).ToList(), b);
                return;
            }
            c.P.Add(new Conn { Ext = b, State = "alerting" });
            TellCall(c, c.P.Select(p => p.Ext), "DeliveredEvent", () => new T.DeliveredEventEventArgs { getConnectionId = new T.CallIdentifier(Id(b), c.Id.ToString()) }, (t, e) => t.OnDeliveredEvent?.Invoke(t, e));
            // A called number that is not a known station is answered automatically after 300 ms,
            // unlike a real switch, where an outside call connects only when the far party
            // answers.
            if (!stations.Contains(b))
                Task.Delay(300).ContinueWith(_ => { lock (L) { var p = ConnOf(c, b); if (calls.Contains(c) && p != null && p.State == "alerting") Answer(c, p); } });
        }

        private static void Answer(Call c, Conn p)
        {
            p.State = "connected";
            TellCall(c, c.P.Select(x => x.Ext), "EstablishedEvent", () => new T.EstablishedEventArgs { getEstablishedConnectionId = new T.CallIdentifier(Id(p.Ext), c.Id.ToString()), getCalledDeviceId = Id(p.Ext) },
                (t, e) => t.OnEstablishedEvent?.Invoke(t, e));
        }

        /// <summary>Drops the given parties; a call left with one party ends for it too, then CallCleared.</summary>
        private static void Drop(Call c, List<string> exts, string releasing)
        {
            var told = c.P.Select(p => p.Ext).ToList();
            while (true)
            {
                foreach (var ext in exts)
                {
                    var p = ConnOf(c, ext);
                    if (p == null) continue;
                    p.State = "null";
                    TellCall(c, told, "ConnectionClearedEvent", () => new T.ConnectionClearedEventArgs { getDroppedConnectionId = new T.CallIdentifier(Id(ext), c.Id.ToString()), getReleasingDeviceId = Id(releasing) }, (t, e) => t.OnConnectionClearedEvent?.Invoke(t, e));
                    c.P.Remove(p);
                }
                if (c.P.Count != 1) break;
                exts = new List<string> { c.P[0].Ext };
            }
            if (c.P.Count == 0)
            {
                calls.Remove(c);
                TellCall(c, told, "CallClearedEvent", () => new T.CallClearedEventArgs { getEventCause = "normalClearing" }, (t, e) => t.OnCallClearedEvent?.Invoke(t, e));
            }
            foreach (var ext in told) CallEnded(ext);
        }

        internal static int MakeCall(ServiceProvider sp, string callingDevice, string calledDevice)
        {
            var args = new T.MakeCallResponseArgs();
            Call c = null;
            return Request(sp, "MakeCall", args, () =>
            {
                string a = Ext(callingDevice), b = Ext(calledDevice);
                if (!stations.Contains(a) || Busy(a)) return Err("invalidCallingDevice");
                if (b.Length == 0 || b == a || b.Any(ch => !char.IsDigit(ch))) return Err("invalidCalledDevice");
                c = NewCall(a, b, "");
                c.P.Add(new Conn { Ext = a, State = "connected" });
                args.getCallingDeviceConnectionId = new T.CallIdentifier(Id(a), c.Id.ToString());
                args.getGloballyUniqueCallLinkageId = c.Ucid;
                Originate(c);
                return "";
            }, t => t.OnMakeCallResponse?.Invoke(t, args));
        }

        private static void Originate(Call c)
        {
            TellCall(c, new[] { c.Calling }, "OriginatedEvent", () => new T.OriginatedEventArgs { getOriginatedConnectionId = new T.CallIdentifier(Id(c.Calling), c.Id.ToString()) }, (t, e) => t.OnOriginatedEvent?.Invoke(t, e));
            Ring(c, c.Called);
        }

        /// <summary>Answer, hold, retrieve and the two clears act on one connection: the device's in the call.</summary>
        internal static int Connection(ServiceProvider sp, string op, T.CallIdentifier ci)
        {
            T.ThirdPartyCallControlCommonResponseArgs args;
            switch (op)
            {
                case "AnswerCall": args = new T.AnswerCallResponseArgs(); break;
                case "HoldCall": args = new T.HoldCallResponseArgs(); break;
                case "ClearCall": args = new T.ClearCallResponseArgs(); break;
                case "ClearConnection": args = new T.ClearConnectionResponseArgs(); break;
                default: args = new T.RetrieveCallResponseArgs(); break;
            }
            return Request(sp, op, args, () =>
            {
                string ext = Ext(ci.getDeviceIdAsString);
                var c = CallOf(ci.getCallId);
                var p = ConnOf(c, ext);
                if (c == null) return Err("invalidCallID");
                if (p == null) return Err("invalidConnectionID");
                switch (op)
                {
                    case "AnswerCall":
                        if (p.State != "alerting") return Err("invalidConnectionState");
                        Answer(c, p);
                        break;
                    case "HoldCall":
                        if (p.State != "connected") return Err("invalidConnectionState");
                        p.State = "hold";
                        TellCall(c, c.P.Select(x => x.Ext), "HeldEvent", () => new T.HeldEventArgs { getHeldConnectionId = new T.CallIdentifier(Id(ext), c.Id.ToString()), getHoldingDeviceId = Id(ext) }, (t, e) => t.OnHeldEvent?.Invoke(t, e));
                        break;
                    case "RetrieveCall":
                        if (p.State != "hold" || Busy(ext)) return Err("invalidConnectionState");
                        p.State = "connected";
                        TellCall(c, c.P.Select(x => x.Ext), "RetrievedEvent", () => new T.RetrievedEventArgs { getRetrievedConnectionId = new T.CallIdentifier(Id(ext), c.Id.ToString()), getRetrievingDeviceId = Id(ext) }, (t, e) => t.OnRetrievedEvent?.Invoke(t, e));
                        break;
                    case "ClearConnection":
                        Drop(c, new List<string> { ext }, ext);
                        break;
                    default:
                        Drop(c, c.P.Select(x => x.Ext).ToList(), ext);
                        break;
                }
                return "";
            }, t =>
            {
                // RetrieveCall falls through this switch, so no response is raised for it, unlike
                // AES, which answers a retrieve request.
                switch (op)
                {
                    case "AnswerCall": t.OnAnswerCallResponse?.Invoke(t, (T.AnswerCallResponseArgs)args); break;
                    case "HoldCall": t.OnHoldCallResponse?.Invoke(t, (T.HoldCallResponseArgs)args); break;
                    case "ClearCall": t.OnClearCallResponse?.Invoke(t, (T.ClearCallResponseArgs)args); break;
                    case "ClearConnection": t.OnClearConnectionResponse?.Invoke(t, (T.ClearConnectionResponseArgs)args); break;
                }
            });
        }

        internal static int SingleStepTransfer(ServiceProvider sp, T.CallIdentifier ci, string to)
        {
            var args = new T.SingleStepTransferCallResponseArgs();
            return Request(sp, "SingleStepTransferCall", args, () =>
            {
                string ext = Ext(ci.getDeviceIdAsString), b = Ext(to);
                var c = CallOf(ci.getCallId);
                var p = ConnOf(c, ext);
                if (p == null || p.State != "connected") return Err("invalidConnectionID");
                if (b.Length == 0 || ConnOf(c, b) != null || b.Any(ch => !char.IsDigit(ch))) return Err("invalidDestination");
                var told = c.P.Select(x => x.Ext).ToList();
                c.P.Remove(p);
                TellCall(c, told, "TransferredEvent", () => new T.TransferredEventArgs { getTransferredDeviceId = Id(b), getOrigCallInfo = Id(c.Calling) }, (t, e) => t.OnTransferredEvent?.Invoke(t, e));
                c.Called = b;
                args.getCallId = c.Id.ToString();
                Ring(c, b);
                CallEnded(ext);
                return "";
            }, t => t.OnSingleStepTransferCallResponse?.Invoke(t, args));
        }

        internal static int ConsultationCall(ServiceProvider sp, T.ConsultationCallParameters cp)
        {
            var args = new T.ConsultationCallResponseArgs();
            return Request(sp, "ConsultationCall", args, () =>
            {
                string ext = Ext(cp.existingCall?.getDeviceIdAsString), b = Ext(cp.consultedDevice);
                var held = CallOf(cp.existingCall?.getCallId);
                var p = ConnOf(held, ext);
                if (p == null || p.State != "connected") return Err("invalidConnectionID");
                if (b.Length == 0 || b == ext || b.Any(ch => !char.IsDigit(ch))) return Err("invalidCalledDevice");
                p.State = "hold";
                TellCall(held, held.P.Select(x => x.Ext), "HeldEvent", () => new T.HeldEventArgs { getHeldConnectionId = new T.CallIdentifier(Id(ext), held.Id.ToString()), getHoldingDeviceId = Id(ext) }, (t, e) => t.OnHeldEvent?.Invoke(t, e));
                var c = NewCall(ext, b, cp.userData?.Text);
                c.P.Add(new Conn { Ext = ext, State = "connected" });
                args.getInitiatedCallConnectionId = new T.CallIdentifier(Id(ext), c.Id.ToString());
                Originate(c);
                return "";
            }, t => t.OnConsultationCallResponse?.Invoke(t, args));
        }

        /// <summary>Transfer (the device leaves) or conference (it stays): the held call's other parties join the active call.</summary>
        internal static int Join(ServiceProvider sp, T.CallIdentifier one, T.CallIdentifier two, bool transfer)
        {
            if (!sp.Active) return -1;
            int id = sp.NextInvokeId();
            lock (L)
            {
                string ext = Ext(one.getDeviceIdAsString);
                Call c1 = CallOf(one.getCallId), c2 = CallOf(two.getCallId);
                Conn p1 = ConnOf(c1, ext), p2 = ConnOf(c2, ext);
                // Join posts no response in either case, whether the request is rejected or
                // completed, and a conference sends no event. AES, by contrast, answers transfer
                // and conference requests and reports a completed conference with an event.
                if (c1 == c2 || p1 == null || p2 == null || (p1.State == "hold") == (p2.State == "hold")) return id;
                var held = p1.State == "hold" ? c1 : c2;
                var active = held == c1 ? c2 : c1;
                var told = held.P.Concat(active.P).Select(x => x.Ext).ToList();
                string to = active.P.Select(x => x.Ext).FirstOrDefault(x => x != ext) ?? "";
                held.P.RemoveAll(x => x.Ext == ext);
                foreach (var x in held.P) if (ConnOf(active, x.Ext) == null) active.P.Add(x);
                calls.Remove(held);
                active.Calling = held.Calling;
                if (transfer)
                {
                    active.P.RemoveAll(x => x.Ext == ext);
                    TellCall(active, told, "TransferredEvent", () => new T.TransferredEventArgs { getTransferredDeviceId = Id(to), getOrigCallInfo = Id(held.Calling) }, (t, e) => t.OnTransferredEvent?.Invoke(t, e));
                    CallEnded(ext);
                }
            }
            return id;
        }

        /// <summary>An outside caller's call to a monitored, idle extension: it rings there. False when it cannot be offered.</summary>
        internal static bool OfferCall(string extension, string callingNumber, string uui)
        {
            lock (L)
            {
                if (string.IsNullOrEmpty(callingNumber) || callingNumber.Any(ch => !char.IsDigit(ch))) return false;
                if (!monitors.Any(m => m.Ext == extension) || Busy(extension)) return false;
                var c = NewCall(callingNumber, extension, uui);
                c.P.Add(new Conn { Ext = callingNumber, State = "connected" });
                Ring(c, extension);
                return true;
            }
        }
    }
}
