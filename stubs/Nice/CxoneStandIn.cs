// Stands in for the NICE CXone platform that src/Nice/NiceFunctions.cs calls over HTTP (OpenID and
// tenant discovery, password-grant token, business unit, agents, teams, skills, dispositions,
// address books, workflows, security profiles, campaigns, agent sessions with get-next-event and
// the session commands), and for the caller-context server the Avaya back end reads
// (GET /context/{ANI}_{device}). Directory data comes from cxone-data.json (embedded); sessions,
// contacts and queued events are live state. POST /control/offer and /control/message play the
// routing and the customer side: nothing in src calls them.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NiceStandIn
{
    public class CxoneStandIn
    {
        class Session { public string Id; public JObject Agent; public string State = "Unavailable", Reason = ""; public bool Acw, Ended; public List<JObject> Events = new List<JObject>(); }
        class Contact { public string Id, Media, Status = "Incoming", Ani = "", Dnis = "", From = "", Custom = "", Pop = ""; public Session Owner; public JObject Skill; public Contact Peer; public int Disposition; public JArray Transcript = new JArray(); }
        class Refused : Exception { public int Code; public Refused(int code, string reason) : base(reason) { Code = code; } }

        readonly HttpListener listener = new HttpListener();
        readonly JObject data;
        readonly string baseUrl, prefix;
        readonly object gate = new object();
        readonly HashSet<string> tokens = new HashSet<string>();
        readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        readonly Dictionary<string, Contact> contacts = new Dictionary<string, Contact>();
        int lastId = 1000;
        bool stopped;

        static readonly Dictionary<string, CxoneStandIn> running = new Dictionary<string, CxoneStandIn>();

        /// <summary>Serves prefix (e.g. "http://127.0.0.1:8085/"); one already serving it in this process is returned.</summary>
        public static CxoneStandIn Start(string prefix)
        {
            lock (running) return running.TryGetValue(prefix, out var s) ? s : running[prefix] = new CxoneStandIn(prefix);
        }

        CxoneStandIn(string prefix)
        {
            var asm = typeof(CxoneStandIn).Assembly;
            using (var r = new StreamReader(asm.GetManifestResourceStream(asm.GetManifestResourceNames().First(n => n.EndsWith("cxone-data.json")))))
                data = JObject.Parse(r.ReadToEnd());
            this.prefix = prefix;
            baseUrl = prefix.TrimEnd('/');
            listener.Prefixes.Add(prefix);
            listener.Start();
            listener.BeginGetContext(OnContext, null);
        }

        public void Stop()
        {
            lock (running) running.Remove(prefix);
            lock (gate) { stopped = true; Monitor.PulseAll(gate); }
            listener.Close();
        }

        void OnContext(IAsyncResult ar)
        {
            HttpListenerContext ctx;
            try { ctx = listener.EndGetContext(ar); listener.BeginGetContext(OnContext, null); }
            catch (Exception) { return; } // stopped
            int code = 200; string reason = null; JToken json = null;
            try
            {
                string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                json = Handle(ctx.Request, body);
                if (json == null) code = 202;
            }
            catch (Refused e) { code = e.Code; reason = e.Message; }
            catch (Exception e) { code = 400; reason = "Bad request " + e.Message.Replace('\r', ' ').Replace('\n', ' '); }
            try
            {
                ctx.Response.StatusCode = code;
                if (reason != null) ctx.Response.StatusDescription = reason;
                byte[] bytes = Encoding.UTF8.GetBytes(json == null ? "" : json.ToString(Formatting.None));
                if (json != null) ctx.Response.ContentType = "application/json";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch (Exception) { } // client went away
        }

        JToken Handle(HttpListenerRequest rq, string body)
        {
            // Every API base (URLConfig + URLNiceAPI, the tenant api_endpoint, URLNiceAPIHost +
            // URLNiceAPInew) ends in ".../services/vNN.N": the route is what follows.
            var seg = rq.Url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToList();
            int v = seg.FindIndex(x => x.Equals("services", StringComparison.OrdinalIgnoreCase));
            if (v >= 0) seg = seg.Skip(v + 2).ToList();
            string s0 = At(seg, 0), s1 = At(seg, 1), s2 = At(seg, 2), s3 = At(seg, 3), s4 = At(seg, 4);
            NameValueCollection q = rq.QueryString;
            if (s0 == ".well-known" && s1 == "openid-configuration")
                return new JObject { ["issuer"] = baseUrl, ["token_endpoint"] = baseUrl + "/auth/token" };
            if (s0 == ".well-known" && s1 == "cxone-configuration")
            {
                if (q["tenantId"] != (string)data["businessUnit"]["tenantId"]) throw new Refused(404, "Tenant not found");
                return new JObject { ["private"] = false, ["area"] = "local", ["cluster"] = data["cluster"], ["domain"] = rq.Url.Host, ["ui_endpoint"] = baseUrl, ["auth_endpoint"] = baseUrl, ["api_endpoint"] = baseUrl, ["tenantId"] = q["tenantId"] };
            }
            if (s0 == "auth" && s1 == "token") return Token(rq, body);
            if (s0 == "context")
                return data["contexts"][s1 ?? ""] ?? data["contexts"][(s1 ?? "").Split('_')[0]] ?? throw new Refused(404, "Context not found");
            lock (gate)
            {
                if (s0 == "control") return Control(s1, q);
                string auth = rq.Headers["Authorization"] ?? "";
                if (!auth.StartsWith("Bearer ") || !tokens.Contains(auth.Substring(7))) throw new Refused(401, "Unauthorized");
                switch (s0)
                {
                    case "business-unit": return new JObject { ["businessUnits"] = new JArray(data["businessUnit"]) };
                    case "agents": return Agents(rq.HttpMethod, s1, s2);
                    case "teams":
                        var team = Find("teams", "teamId", s1);
                        return new JObject { ["unavailableCodes"] = new JArray(Codes(q).Where(c => team["unavailableCodes"].Any(i => (string)i == (string)c["outStateId"]))) };
                    case "unavailable-codes": return new JObject { ["unavailableCodes"] = new JArray(Codes(q)) };
                    case "workflow-data": return new JObject { ["Profiles"] = data["workflowProfiles"] };
                    case "skills":
                        if (s1 == null) return new JObject { ["skills"] = data["skills"] };
                        var skill = Find("skills", "skillId", s1);
                        if (s2 == "dispositions") return new JObject { ["dispositions"] = new JArray(data["dispositions"].Where(d => skill["dispositions"].Any(i => (string)i == (string)d["dispositionId"]))) };
                        return skill;
                    case "address-books":
                        if (s1 == null) return new JObject { ["addressBooks"] = new JArray(data["addressBooks"].Select(b => Book(b, false))) };
                        return new JObject { ["addressBook"] = Book(Find("addressBooks", "addressBookId", s1), true) };
                    case "security-profiles": return Find("securityProfiles", "securityProfileId", s1);
                    case "campaigns":
                        Find("campaigns", "campaignId", s1);
                        var cs = data["skills"].Where(k => (string)k["campaignId"] == s1).ToList();
                        return new JObject { ["totalRecords"] = cs.Count, ["businessUnitId"] = data["businessUnit"]["businessUnitId"], ["skills"] = new JArray(cs) };
                    case "interactions": // interactions/{contactId}/signal?p1..p9
                        if (!contacts.TryGetValue(s1 ?? "", out var sc) || s2 != "signal") throw new Refused(404, "Contact not found");
                        sc.Custom = string.Join("|", Enumerable.Range(1, 9).Select(i => q["p" + i]));
                        return null;
                    case "contacts": return Transcript(s1, s2);
                    case "agent-sessions": return SessionRoute(s1, s2, s3, s4, q, body);
                }
                throw new Refused(404, "Not found");
            }
        }

        JToken Token(HttpListenerRequest rq, string body)
        {
            var form = body.Split('&').Select(p => p.Split(new[] { '=' }, 2)).ToDictionary(p => Uri.UnescapeDataString(p[0]), p => p.Length > 1 ? Uri.UnescapeDataString(p[1].Replace('+', ' ')) : "");
            var a = data["auth"];
            if (rq.Headers["Authorization"] != "Basic " + (string)a["authorization"] || !form.TryGetValue("grant_type", out var g) || g != "password"
                || !form.TryGetValue("username", out var u) || u != (string)a["accessKeyId"] || !form.TryGetValue("password", out var p2) || p2 != (string)a["accessKeySecret"])
                throw new Refused(401, "invalid_grant");
            string token = Guid.NewGuid().ToString("N");
            lock (gate) tokens.Add(token);
            // The token stays accepted for as long as this stub runs, since nothing ever removes
            // it from tokens. The expires_in of 3600 is only reported, unlike CXone, whose access
            // tokens stop working after their stated lifetime.
            return new JObject { ["access_token"] = token, ["token_type"] = "bearer", ["expires_in"] = 3600 };
        }

        JToken Agents(string method, string id, string sub)
        {
            if (id == null) return new JObject { ["totalRecords"] = data["agents"].Count(), ["agents"] = data["agents"] };
            var agent = Find("agents", "agentId", id);
            switch (sub)
            {
                case null: return new JObject { ["agents"] = new JArray(agent) };
                case "skills":
                    var own = data["skills"].Where(k => agent["skills"].Any(i => (string)i == (string)k["skillId"])).ToList();
                    return new JObject { ["totalRecords"] = own.Count, ["businessUnitId"] = data["businessUnit"]["businessUnitId"], ["agentSkillAssignments"] = new JArray(own) };
                case "address-books":
                    return new JObject { ["addressBooks"] = new JArray(data["addressBooks"].Where(b => b["agents"].Any(i => (string)i == id)).Select(b => Book(b, true))) };
                case "logout":
                    foreach (var s in sessions.Values.Where(x => x.Agent == agent && !x.Ended))
                    {
                        s.Ended = true;
                        foreach (var c in Live(s)) c.Status = "Disconnected";
                    }
                    Monitor.PulseAll(gate);
                    return null;
            }
            throw new Refused(404, "Not found");
        }

        JToken Transcript(string id, string kind)
        {
            contacts.TryGetValue(id ?? "", out var c);
            JToken list = kind == "historical-chat-transcript" ? data["historicalTranscripts"][id ?? ""] ?? (c?.Media == "Text" ? new JArray() : null)
                        : kind == "chat-transcript" && c?.Media == "Text" ? c.Transcript : null;
            if (list == null) throw new Refused(404, "Contact not found");
            return new JObject { ["contactId"] = id, ["transcript"] = new JObject { ["transcript"] = list } };
        }

        JToken SessionRoute(string sid, string cmd, string sub, string action, NameValueCollection q, string body)
        {
            if (sid == "join")
            {
                var agent = Find("agents", "agentId", q["asAgentId"]);
                var s = sessions.Values.FirstOrDefault(x => x.Agent == agent && !x.Ended);
                if (s == null)
                {
                    s = new Session { Id = Guid.NewGuid().ToString(), Agent = agent };
                    sessions[s.Id] = s;
                    Push(s, new JObject { ["Type"] = "AgentSessionStart", ["SessionId"] = s.Id });
                    AgentState(s);
                }
                return new JObject { ["sessionId"] = s.Id };
            }
            if (!sessions.TryGetValue(sid ?? "", out var ss) || ss.Ended) throw new Refused(404, "Session not found");
            JObject b = string.IsNullOrEmpty(body) ? new JObject() : JObject.Parse(body);
            switch (cmd)
            {
                case "get-next-event":
                    // The long poll waits at most one second, whatever timeout the request asks
                    // for. CXone's get-next-event holds the request for the timeout passed in its
                    // query.
                    var until = DateTime.UtcNow.AddSeconds(1);
                    while (ss.Events.Count == 0 && !ss.Ended && !stopped && DateTime.UtcNow < until)
                        Monitor.Wait(gate, until - DateTime.UtcNow > TimeSpan.Zero ? until - DateTime.UtcNow : TimeSpan.Zero);
                    if (ss.Ended) throw new Refused(404, "Session not found");
                    var reply = new JObject { ["sessionId"] = ss.Id };
                    if (ss.Events.Count > 0) { reply["events"] = new JArray(ss.Events); ss.Events.Clear(); }
                    return reply;
                case "state":
                    string st = q["state"], reason = q["reason"] ?? "";
                    if (st != "Available" && st != "Unavailable") throw new Refused(400, "Invalid state " + st);
                    if (st == "Unavailable" && reason != "")
                    {
                        var code = Codes(q).FirstOrDefault(c => (string)c["outStateId"] == reason || (string)c["outStateName"] == reason);
                        if (code == null) throw new Refused(400, "Invalid reason " + reason);
                        reason = (string)code["outStateName"];
                    }
                    ss.State = st; ss.Reason = st == "Available" ? "" : reason; ss.Acw = false;
                    AgentState(ss);
                    return null;
                case "dial-phone":
                    if (string.IsNullOrEmpty((string)b["phoneNumber"])) throw new Refused(400, "phoneNumber is required");
                    var dialed = NewContact(ss, "Call", Find("skills", "skillId", (string)b["skillId"]), "Active");
                    dialed.Dnis = (string)b["phoneNumber"];
                    AgentState(ss, "OutboundContact");
                    ContactEvent(dialed);
                    return null;
                case "dial-skill":
                    var toSkill = NewContact(ss, "Call", Find("skills", "skillId", q["skillid"]), "Active");
                    toSkill.Dnis = (string)toSkill.Skill["skillName"];
                    AgentState(ss, "OutboundContact");
                    ContactEvent(toSkill);
                    return null;
                case "dial-agent":
                    var target = Find("agents", "agentId", (string)b["targetAgentId"]);
                    var ts = sessions.Values.FirstOrDefault(x => x.Agent == target && !x.Ended);
                    if (ts == null || ts == ss || ts.State != "Available" || ts.Acw || Live(ts).Any()) throw new Refused(409, "Invalid state: target agent is not available");
                    var skill0 = Find("skills", "skillId", (string)target["skills"][0]);
                    var caller = NewContact(ss, "Call", skill0, "Active");
                    var callee = NewContact(ts, "Call", skill0, "Incoming");
                    caller.Peer = callee; callee.Peer = caller;
                    caller.Dnis = callee.Dnis = (string)target["agentId"];
                    callee.Ani = (string)ss.Agent["agentId"];
                    AgentState(ss, "OutboundContact"); ContactEvent(caller);
                    AgentState(ts, "InboundContact"); ContactEvent(callee);
                    return new JObject { ["contactId"] = caller.Id };
                case "send-dtmf":
                    if (!Live(ss).Any(c => c.Media == "Call" && c.Status == "Active")) throw new Refused(409, "Invalid state: no active call");
                    if (string.IsNullOrEmpty(q["dtmfSequence"])) throw new Refused(400, "dtmfSequence is required");
                    // The DTMF sequence is only checked for presence and nothing is played, unlike
                    // CXone, which sends the tones on the active call.
                    return null;
                case "agent-phone":
                    if (sub != "mute" && sub != "unmute") break;
                    Push(ss, new JObject { ["Type"] = "Mute", ["AgentMuted"] = sub == "mute" });
                    return null;
                case "interactions":
                    return Interaction(ss, sub, action, q, b);
            }
            throw new Refused(404, "Not found");
        }

        JToken Interaction(Session s, string cid, string action, NameValueCollection q, JObject b)
        {
            if (cid == "transfer-calls" || cid == "conference-calls")
            {
                var held = Live(s).FirstOrDefault(c => c.Media == "Call" && c.Status == "Holding");
                var active = Live(s).FirstOrDefault(c => c.Media == "Call" && c.Status == "Active");
                if (held == null || active == null) throw new Refused(409, "Invalid state: needs a held and an active call");
                if (cid == "conference-calls") { held.Status = "Active"; ContactEvent(held); return null; }
                // A transfer here just disconnects both the held and the active call and raises
                // their Disconnected events. CXone instead connects the two remote parties to each
                // other and drops only the agent.
                End(held, false, false); End(active, false, false);
                return null;
            }
            if (!contacts.TryGetValue(cid ?? "", out var c0) || c0.Owner != s) throw new Refused(404, "Contact not found");
            bool live = c0.Status != "Disconnected";
            switch (action)
            {
                case "accept":
                case "accept-consult":
                    Require(c0.Status == "Incoming");
                    c0.Status = "Active"; ContactEvent(c0);
                    return null;
                case "hold": Require(c0.Media == "Call" && c0.Status == "Active"); c0.Status = "Holding"; ContactEvent(c0); return null;
                case "resume": Require(c0.Status == "Holding"); c0.Status = "Active"; ContactEvent(c0); return null;
                case "end": Require(live); End(c0, true, true); return null;
                case "activate": Require(live); return null;
                case "custom-data": Require(live); c0.Custom = q["data"] ?? ""; return null;
                case "send-chat-text":
                    Require(c0.Media == "Text" && c0.Status == "Active");
                    if (string.IsNullOrEmpty(q["chatText"])) throw new Refused(400, "chatText is required");
                    ChatText(c0, q["chatText"], "Agent", (string)s.Agent["firstName"]);
                    return null;
                case "transfer-chat-to-skill":
                    Require(c0.Media == "Text" && live);
                    c0.Skill = Find("skills", "skillId", q["targetSkillId"]);
                    End(c0, false, false);
                    return null;
                case "disposition":
                    var id = (string)b["primaryDispositionId"];
                    if (!c0.Skill["dispositions"].Any(i => (string)i == id)) throw new Refused(400, "Invalid disposition " + id);
                    c0.Disposition = int.Parse(id);
                    if (s.Acw && !Live(s).Any()) { s.Acw = false; AgentState(s); }
                    return null;
            }
            throw new Refused(404, "Not found");
        }

        JToken Control(string what, NameValueCollection q)
        {
            if (what == "offer") // ?agentId=&media=call|chat&skillId=&ani=&dnis=&text=&history=5001,5002
            {
                var agent = Find("agents", "agentId", q["agentId"]);
                var s = sessions.Values.FirstOrDefault(x => x.Agent == agent && !x.Ended) ?? throw new Refused(404, "Agent has no session");
                if (s.State != "Available" || s.Acw) throw new Refused(409, "Invalid state: agent is not available");
                var c = NewContact(s, q["media"] == "chat" ? "Text" : "Call", Find("skills", "skillId", q["skillId"]), "Incoming");
                c.Ani = c.From = q["ani"] ?? ""; c.Dnis = q["dnis"] ?? "";
                if (!string.IsNullOrEmpty(q["history"])) c.Pop = "U_CONTACTHISTORY:" + q["history"];
                if (!string.IsNullOrEmpty(q["text"])) c.Transcript.Add(Line(q["text"], "Client"));
                AgentState(s, "InboundContact");
                ContactEvent(c);
                return new JObject { ["contactId"] = c.Id };
            }
            if (what == "message") // ?contactId=&text=  (the customer writes in a chat)
            {
                if (!contacts.TryGetValue(q["contactId"] ?? "", out var c) || c.Media != "Text" || c.Status == "Disconnected") throw new Refused(404, "Contact not found");
                ChatText(c, q["text"] ?? "", "Client", c.From);
                return null;
            }
            throw new Refused(404, "Not found");
        }

        // ---- state helpers (called under gate) ----
        Contact NewContact(Session s, string media, JObject skill, string status)
        {
            string id = (++lastId).ToString();
            var c = new Contact { Id = id, Media = media, Owner = s, Skill = skill, Status = status };
            contacts[id] = c;
            return c;
        }

        void End(Contact c, bool withPeer, bool acw)
        {
            if (c.Status == "Disconnected") return;
            c.Status = "Disconnected";
            ContactEvent(c);
            if (withPeer && c.Peer != null) End(c.Peer, false, acw);
            if (Live(c.Owner).Any()) return;
            c.Owner.Acw = acw && c.Skill["dispositions"].Any() && c.Disposition == 0;
            AgentState(c.Owner);
        }

        void ChatText(Contact c, string text, string party, string label)
        {
            var line = Line(text, party);
            c.Transcript.Add(line);
            Push(c.Owner, new JObject { ["Type"] = "TextMessage", ["ContactID"] = c.Id, ["RoomId"] = "room-" + c.Id, ["Label"] = label, ["Message"] = text, ["TimeStamp"] = line["timestamp"], ["PartyType"] = party });
        }

        static JObject Line(string text, string party) { return new JObject { ["text"] = text, ["timestamp"] = DateTime.UtcNow.ToString("o"), ["partyType"] = party }; }

        void ContactEvent(Contact c)
        {
            var e = new JObject { ["Type"] = c.Media == "Text" ? "TextContactEvent" : "CallContactEvent", ["ContactID"] = c.Id, ["MasterID"] = c.Id, ["Status"] = c.Status, ["Skill"] = (string)c.Skill["skillId"], ["ScreenPopUrl"] = c.Pop };
            if (c.Media == "Text") { e["RoomId"] = "room-" + c.Id; e["FromAddress"] = c.From; e["PointOfContactAddress"] = (string)c.Skill["skillName"]; e["CustomData"] = c.Custom; }
            else { e["ANI"] = c.Ani; e["DNIS"] = c.Dnis; if (c.Status == "Disconnected") e["DisconnectCode"] = "None"; }
            Push(c.Owner, e);
        }

        void AgentState(Session s, string busy = null)
        {
            Push(s, new JObject { ["Type"] = "AgentState", ["CurrentState"] = s.Acw ? "Unavailable" : busy ?? s.State, ["CurrentOutReason"] = s.Acw ? "ACW" : s.Reason, ["IsAcw"] = s.Acw ? "True" : "False" });
        }

        void Push(Session s, JObject e) { s.Events.Add(e); Monitor.PulseAll(gate); }

        IEnumerable<Contact> Live(Session s) { return contacts.Values.Where(c => c.Owner == s && c.Status != "Disconnected").ToList(); }

        IEnumerable<JToken> Codes(NameValueCollection q) { return data["unavailableCodes"].Where(c => q["activeOnly"] != "true" || (bool)c["isActive"]); }

        JObject Find(string list, string key, string id)
        {
            return (JObject)data[list].FirstOrDefault(x => (string)x[key] == id) ?? throw new Refused(404, list + " " + id + " not found");
        }

        static JObject Book(JToken b, bool entries)
        {
            var o = new JObject { ["addressBookId"] = b["addressBookId"], ["addressBookName"] = b["addressBookName"] };
            if (entries) o["addressBookEntries"] = b["entries"];
            return o;
        }

        static void Require(bool ok) { if (!ok) throw new Refused(409, "Invalid state"); }

        static string At(List<string> seg, int i) { return i < seg.Count ? seg[i] : null; }
    }
}
