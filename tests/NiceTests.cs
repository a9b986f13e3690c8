/*
 * Drives NiceAgentAPI the way a browser would, without a socket. NiceAgent is its callback: Send
 * collects every outgoing frame into a shared list under a lock and pulses waiters, and Wait,
 * Toolbar and Count search that list from a Mark index taken before a step. NiceFixture starts one
 * local HTTP server for the whole class. Control posts to it to make the platform offer contacts
 * or send messages, and Settings overrides application settings through reflection; each test that
 * changes them ends with Reload.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.ServiceModel.Channels;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using VelreRa.Nice;
using Xunit;

namespace VelreRa.Tests
{
    /// <summary>One agent's browser side of the NICE back end: the callback collects the frames NiceAgentAPI sends.</summary>
    public sealed class NiceAgent : IWebSocketServiceCallback, IDisposable
    {
        /// <summary>
        /// Shared by every NiceAgent; Interlocked.Increment gives each instance its own number even
        /// when agents are built on different threads.
        /// </summary>
        static int count;
        /// <summary>
        /// frames and raw grow together under the same lock, so index i in one matches index i in
        /// the other.
        /// </summary>
        readonly List<JObject> frames = new List<JObject>();
        readonly List<string> raw = new List<string>();
        public readonly NiceAgentAPI Api = new NiceAgentAPI();

        /// <summary>
        /// The callback is set before any command so every reply reaches this object; the first
        /// agent gets SessionID "urn:uuid:nice-test;id=1".
        /// </summary>
        public NiceAgent() { Api.callback = this; Api.SessionID = "urn:uuid:nice-test;id=" + Interlocked.Increment(ref count); Api.ClientIP = "127.0.0.1"; }

        public void Send(Message message)
        {
            // The message body is read as a byte array and decoded as UTF-8 JSON text.
            string text = Encoding.UTF8.GetString(message.GetBody<byte[]>());
            JObject f = null;
            try { f = JObject.Parse(text); } catch (Exception) { } // kept as null: no Wait finds it
            // PulseAll wakes any Wait blocked on the list so it can search again.
            lock (frames) { frames.Add(f); raw.Add(text); Monitor.PulseAll(frames); }
        }

        /// <summary>
        /// Index of the next frame to arrive; pass it as from to ignore everything sent before a
        /// step.
        /// </summary>
        public int Mark { get { lock (frames) return frames.Count; } }

        /// <summary>The first frame of this type from index <paramref name="from"/> on that matches, waiting up to 6 s.</summary>
        public JObject Wait(string type, Func<JObject, bool> where = null, int from = 0)
        {
            // The deadline is fixed once, so repeated wake-ups do not stretch the 6 s limit.
            var end = DateTime.UtcNow.AddSeconds(6);
            lock (frames)
                while (true)
                {
                    // Null entries (text that was not JSON) are skipped, as are frames before
                    // from.
                    var f = frames.Skip(from).FirstOrDefault(x => x != null && (string)x["type"] == type && (where == null || where(x)));
                    if (f != null) return f;
                    // On timeout the raw text of every frame since from goes into the failure
                    // message.
                    if (DateTime.UtcNow >= end) throw new Xunit.Sdk.XunitException("No " + type + " frame in:\n" + string.Join("\n", raw.Skip(from)));
                    // Monitor.Wait releases the lock until Send pulses or the remaining time runs
                    // out, then the search repeats.
                    Monitor.Wait(frames, end - DateTime.UtcNow);
                }
        }

        /// <summary>
        /// The toolbar is the OnGetAgentState frame.
        /// </summary>
        public JObject Toolbar(Func<JObject, bool> where, int from) { return Wait("OnGetAgentState", where, from); }

        public int Count(string type, int from = 0) { lock (frames) return frames.Skip(from).Count(x => x != null && (string)x["type"] == type); }

        /// <summary>Sends a command frame; returns its reply (sent before OnTextFrame returns), or null when none.</summary>
        public JObject Do(string json, string reply = null)
        {
            // Replies are looked for without waiting, so only frames sent before OnTextFrame
            // returns count.
            int from = Mark;
            Api.OnTextFrame(json);
            // By default the reply has the command's own type; for example getskills passes
            // "OnGetSkills" instead.
            reply = reply ?? (string)JObject.Parse(json)["type"];
            lock (frames) return frames.Skip(from).FirstOrDefault(x => x != null && (string)x["type"] == reply);
        }

        /// <summary>
        /// Null when no reply came; "0" means the command succeeded.
        /// </summary>
        public string Code(string json) { return (string)Do(json)?["retuncode"]; }

        public void Login(string user) { Assert.Equal("0", Code("{\"type\":\"login\",\"username\":\"" + user + "\"}")); }

        public JObject Ready()
        {
            // The mark is taken before ready so the toolbar found is a new one, not one left from
            // login.
            int from = Mark;
            Assert.Equal("0", Code("{\"type\":\"ready\"}"));
            return Toolbar(t => (string)t["agentState"] == "agentReady", from);
        }

        public void Dispose()
        {
            // Logout is sent only while running, so an agent that never logged in sends nothing
            // before UnNiceAgentAPI.
            if (Api.isRunning) Api.OnTextFrame("{\"type\":\"logout\"}");
            Api.UnNiceAgentAPI();
        }
    }

    public sealed class NiceFixture : IDisposable
    {
        /// <summary>
        /// The fixed port 8085 has to match the URLs in Control; IClassFixture starts the server
        /// once and all the tests in NiceTests share it.
        /// </summary>
        public readonly NiceStandIn.CxoneStandIn Server = NiceStandIn.CxoneStandIn.Start("http://127.0.0.1:8085/");
        public void Dispose() { Server.Stop(); }
    }

    public class NiceTests : IClassFixture<NiceFixture>
    {
        /// <summary>
        /// The settings type is looked up by name in the API's assembly; values set here change the
        /// shared Default instance until Reload discards them.
        /// </summary>
        static ApplicationSettingsBase Settings => (ApplicationSettingsBase)typeof(NiceAgentAPI).Assembly.GetType("VelreRa.Properties.Settings").GetProperty("Default").GetValue(null);

        /// <summary>What the routing side of the platform does: POST /control/{what} on the stand-in.</summary>
        static string Control(string what, string query)
        {
            using (var http = new HttpClient())
            {
                // The query is appended after "?" as given, so callers must URL-encode the values
                // themselves.
                var r = http.PostAsync("http://127.0.0.1:8085/control/" + what + "?" + query, new StringContent("")).Result;
                Assert.True(r.IsSuccessStatusCode, r.ReasonPhrase);
                string body = r.Content.ReadAsStringAsync().Result;
                // An empty body gives null; otherwise the result is the contactId of the contact
                // the server created.
                return body == "" ? null : (string)JObject.Parse(body)["contactId"];
            }
        }

        /// <summary>
        /// Reads one string field from each element of a JSON array, in order.
        /// </summary>
        static string[] Names(JToken list, string key) { return list.Select(x => (string)x[key]).ToArray(); }

        /// <summary>N1, N3: the lists loaded at construction (team pause reasons less "DISPONIVEL", chat/email skills and
        /// every address book entry) ride on the first toolbar after login only.</summary>
        [Fact]
        public void PauseReasonsAndTransferMatrixGoOutOnceAfterLogin()
        {
            using (var ana = new NiceAgent())
            {
                ana.Login("ana.souza");
                // Searching from 0 finds the first toolbar that reports the agent as logged on.
                var first = ana.Toolbar(t => (string)t["loggedOnState"] == "True", 0);
                Assert.Equal(new[] { "Almoco", "Treinamento" }, Names(first["PauseReason"], "reason"));
                Assert.Equal(new[] { "Chat Atendimento", "Email Suporte", "Supervisao", "Financeiro", "Transportadora" }, Names(first["MatrizTransf"], "destino"));
                Assert.Equal(new[] { "202", "203", "1130001000", "1130002000", "1140003000" }, Names(first["MatrizTransf"], "id"));
                Assert.Equal("Ana Souza", (string)first["agentName"]);
                // The toolbar after ready must not repeat either list.
                var next = ana.Ready();
                Assert.Null(next["PauseReason"]);
                Assert.Null(next["MatrizTransf"]);
            }
        }

        /// <summary>N1 with TransferInfo off: the transfer matrix is RemoteConfig.json's, as the installer writes it.</summary>
        [Fact]
        public void TransferMatrixComesFromTheInstallersRemoteConfigWhenTransferInfoIsOff()
        {
            string dir = Path.Combine(Path.GetTempPath(), "velrera-nice-" + Guid.NewGuid().ToString("N"));
            // Any RemoteConfig.json already in the working directory is kept, so finally can
            // restore it, or delete the copy if there was none.
            string file = Path.GetFullPath("RemoteConfig.json"), kept = File.Exists(file) ? File.ReadAllText(file) : null;
            var aes = new TcpListener(IPAddress.Loopback, 0);
            aes.Start();
            Directory.CreateDirectory(dir);
            try
            {
                // The installer writes the file into the temporary directory; a listener on a free
                // port lets its AES check pass.
                Assert.Equal(0, InstallDriver.Main(new[] { "/AESSERVER=127.0.0.1", "/AESPORT=" + ((IPEndPoint)aes.LocalEndpoint).Port, "/AESLOGIN=aes",
                    "/AESPASSWORD=x", "/CM=127.0.0.2", "/CMNAME=cm1", "/PRODUCTKEY=K", "/targetdir=" + dir }));
                File.Copy(Path.Combine(dir, "RemoteConfig.json"), file, true);
                // With TransferInfo off, the matrix comes from the copied RemoteConfig.json
                // instead of the platform's lists.
                Settings["TransferInfo"] = false;
                using (var bruno = new NiceAgent())
                {
                    bruno.Login("bruno.lima");
                    var first = bruno.Toolbar(t => (string)t["loggedOnState"] == "True", 0);
                    Assert.Equal(new[] { "Almoco", "Reuniao" }, Names(first["PauseReason"], "reason")); // his team's, not the first agent's
                    // Compact JSON is compared as a string, so both the order of the entries and
                    // their property order are checked.
                    Assert.Equal("[{\"destino\":\"1000\",\"id\":\"ATENDIMENTO\"},{\"destino\":\"2000\",\"id\":\"SAC\"},{\"destino\":\"3000\",\"id\":\"COBRANCA\"}]",
                        first["MatrizTransf"].ToString(Newtonsoft.Json.Formatting.None));
                }
            }
            finally
            {
                // Reload drops the TransferInfo change before the files are cleaned up.
                Settings.Reload();
                aes.Stop();
                Directory.Delete(dir, true);
                if (kept == null) File.Delete(file); else File.WriteAllText(file, kept);
            }
        }

        /// <summary>N2: the agent is found by user name (whole, or its part before "@": bruno.lima is not joao.bruno.lima) and joined; a name
        /// nobody has gives -1 and starts nothing.</summary>
        [Theory]
        [InlineData("bruno.lima", "0", "login - AgentID:102")]
        [InlineData("carla \\\"nunes\\\"", "-1", "login - AgentID:carla \"nunes\" Erro Logando Agente")]
        public void LoginFindsTheAgentByUserName(string user, string code, string text)
        {
            using (var agent = new NiceAgent())
            {
                // For the second case the JSON escapes the quotes, and the reply's descricao shows
                // the name unescaped.
                var reply = agent.Do("{\"type\":\"login\",\"username\":\"" + user + "\"}");
                Assert.Equal(code, (string)reply["retuncode"]);
                Assert.Equal(text, (string)reply["descricao"]);
                // The API only runs after a successful login; a failed login leaves it stopped.
                Assert.Equal(code == "0", agent.Api.isRunning);
            }
        }

        /// <summary>N1/N2 error path: the token endpoint refuses a wrong secret, so nothing can be read and login gives -1.</summary>
        [Fact]
        public void LoginFailsWhenTheTokenEndpointRefusesTheSecret()
        {
            // Set before the agent is built, so every token request uses the wrong secret.
            Settings["accessKeySecret"] = "not-the-secret";
            try
            {
                using (var agent = new NiceAgent())
                    Assert.Equal("-1", agent.Code("{\"type\":\"login\",\"username\":\"ana.souza\"}"));
            }
            finally { Settings.Reload(); }
        }

        /// <summary>N4 and the toolbar states: paused (Ready on, Pause off, reason named), ready (the reverse), logged out
        /// (Login on); once logged out the platform session is gone and polling stops with a logged-off toolbar.</summary>
        [Fact]
        public void PauseReadyAndLogoutDriveTheToolbar()
        {
            using (var bruno = new NiceAgent())
            {
                bruno.Login("bruno.lima");
                var t = bruno.Toolbar(x => (string)x["loggedOnState"] == "True", 0);
                // Right after login the agent is not ready, in AuxWork, and can go ready but not
                // pause.
                Assert.Equal(new[] { "agentNotReady", "AuxWork", "True", "False", "True" }, new[] { t["agentState"], t["workMode"], t["CanReady"], t["CanPause"], t["CanLogout"] }.Select(x => (string)x));
                int m = bruno.Mark;
                // Reason id 4 is expected to show up as "Reuniao" in reasonCode.
                Assert.Equal("0", bruno.Code("{\"type\":\"pause\",\"reasonID\":\"4\"}"));
                t = bruno.Toolbar(x => (string)x["reasonCode"] == "Reuniao", m);
                Assert.Equal(new[] { "agentNotReady", "True", "False" }, new[] { t["agentState"], t["CanReady"], t["CanPause"] }.Select(x => (string)x));
                t = bruno.Ready();
                Assert.Equal(new[] { "AutoIn", "False", "True", "True", "" }, new[] { t["workMode"], t["CanReady"], t["CanPause"], t["CanLogout"], t["reasonCode"] }.Select(x => (string)x));
                m = bruno.Mark;
                Assert.Equal("0", bruno.Code("{\"type\":\"logout\"}"));
                // Two toolbars are expected after logout, one with "false" and one with "False";
                // the compare is case-sensitive, so they are different frames.
                t = bruno.Toolbar(x => (string)x["loggedOnState"] == "false", m);
                Assert.Equal(new[] { "True", "False", "False" }, new[] { t["CanLogin"], t["CanLogout"], t["CanReady"] }.Select(x => (string)x));
                bruno.Toolbar(x => (string)x["loggedOnState"] == "False", m);
                // After the "False" toolbar, polling has stopped and the API is no longer running.
                Assert.False(bruno.Api.isRunning);
            }
        }

        /// <summary>N3, N5, N9 on an inbound call: OnDelivered then OnEstablished with the skill's dispositions, once per
        /// contact however often the platform repeats Active; signal; answer, hold (OnHold, Retrieve on), retrieve, hangup
        /// (one OnCallDisconnected); after-call work until the disposition is recorded.</summary>
        [Fact]
        public void InboundCallIsDeliveredAnsweredHeldRetrievedHungUpAndDispositioned()
        {
            using (var ana = new NiceAgent())
            {
                ana.Login("ana.souza");
                ana.Ready();
                // The server offers a call from skill 201 to agent 101 and returns its contact id.
                string cid = Control("offer", "agentId=101&media=call&skillId=201&ani=11987654321&dnis=4000");
                // Searching from 0 works here because no call was delivered before the offer.
                var delivered = ana.Wait("OnDelivered");
                Assert.Equal(new[] { cid, "11987654321", "4000" }, new[] { delivered["ContactID"], delivered["ANI"], delivered["DNIS"] }.Select(x => (string)x));
                var established = ana.Wait("OnEstablished");
                Assert.Equal(new[] { "Resolvido", "Retornar ligacao" }, Names(established["Dispositions"], "disposition"));
                Assert.Equal("0", ana.Code("{\"type\":\"signal\",\"contactid\":\"" + cid + "\",\"p1\":\"A\",\"p2\":\"B\"}"));

                int m = ana.Mark;
                Assert.Equal("0", ana.Code("{\"type\":\"answer\"}"));
                Assert.Equal("0", ana.Code("{\"type\":\"hold\"}"));
                Assert.Equal(cid, (string)ana.Wait("OnHold", null, m)["ContactID"]);
                var t = ana.Toolbar(x => (string)x["CallState"] == "hold", m);
                // On hold, Retrieve is enabled while Hold and Hangup are not.
                Assert.Equal(new[] { "True", "False", "False" }, new[] { t["CanRetrieve"], t["CanHold"], t["CanHangup"] }.Select(x => (string)x));
                m = ana.Mark;
                Assert.Equal("0", ana.Code("{\"type\":\"retrieve\"}"));
                t = ana.Toolbar(x => (string)x["CallState"] == "connected", m);
                Assert.Equal(new[] { "OnCall", "True", "True", "False" }, new[] { t["talkState"], t["CanHold"], t["CanTransfer"], t["CanRetrieve"] }.Select(x => (string)x));

                m = ana.Mark;
                Assert.Equal("0", ana.Code("{\"type\":\"hangup\"}"));
                Assert.Equal(cid, (string)ana.Wait("OnCallDisconnected", null, m)["ContactIdDrop"]);
                // After hangup the agent is in after-call work and cannot log out until a
                // disposition is recorded.
                t = ana.Toolbar(x => (string)x["workMode"] == "AfterCallWork", m);
                Assert.Equal(new[] { "Idle", "True", "False" }, new[] { t["talkState"], t["CanCompleteInteraction"], t["CanLogout"] }.Select(x => (string)x));
                // Counting from 0 covers the whole session, so the platform repeating Active never
                // produced a second delivery or disconnect.
                Assert.Equal(1, ana.Count("OnDelivered"));
                Assert.Equal(1, ana.Count("OnCallDisconnected"));

                m = ana.Mark;
                // Disposition 302 closes after-call work, and the agent returns to AutoIn and
                // ready.
                Assert.Equal("0", ana.Code("{\"type\":\"disposition\",\"contactid\":\"" + cid + "\",\"dispositionid\":\"302\"}"));
                ana.Toolbar(x => (string)x["workMode"] == "AutoIn" && (string)x["agentState"] == "agentReady", m);
            }
        }

        /// <summary>N6 makecall: toaddress and skillid dial the phone (the call is delivered); without skillid it is -1.</summary>
        [Theory]
        [InlineData(",\"skillid\":\"204\"", "0")]
        [InlineData("", "-1")]
        public void MakecallDialsThePhoneThroughASkill(string skill, string code)
        {
            using (var ana = new NiceAgent())
            {
                ana.Login("ana.souza");
                int m = ana.Mark;
                // The skill fragment is inserted just before the closing brace; with no skillid
                // the command gives -1.
                Assert.Equal(code, ana.Code("{\"type\":\"makecall\",\"toaddress\":\"21912345678\"" + skill + "}"));
                // For the failing case, no OnDelivered may appear after the mark.
                if (code == "0") Assert.Equal("21912345678", (string)ana.Wait("OnDelivered", null, m)["DNIS"]);
                else Assert.Equal(0, ana.Count("OnDelivered", m));
            }
        }

        /// <summary>N6/N7 between two agents: makecallagent rings Bruno, who takes it with ctiacceptconsult; hanging up ends
        /// it for both. A busy target gives -1 (the platform's "Invalid state").</summary>
        [Fact]
        public void MakecallagentRingsTheOtherAgent()
        {
            using (var ana = new NiceAgent())
            using (var bruno = new NiceAgent())
            {
                ana.Login("ana.souza");
                bruno.Login("bruno.lima");
                // The target agent is not ready yet, so this first attempt is refused with -1.
                Assert.Equal("-1", ana.Code("{\"type\":\"makecallagent\",\"targetagentid\":\"102\"}"));
                bruno.Ready();
                Assert.Equal("0", ana.Code("{\"type\":\"makecallagent\",\"targetagentid\":\"102\"}"));
                var rung = bruno.Wait("OnDelivered");
                Assert.Equal("101", (string)rung["ANI"]);
                // The caller's contact id is copied from the delivered frame into the accept
                // command.
                Assert.Equal("0", bruno.Code("{\"type\":\"ctiacceptconsult\",\"contactid\":\"" + rung["ContactID"] + "\"}"));
                // The calling agent gets its own delivery, dialled to the target's agent id 102.
                Assert.Equal("102", (string)ana.Wait("OnDelivered")["DNIS"]);
                Assert.Equal("0", ana.Code("{\"type\":\"hangup\"}"));
                ana.Wait("OnCallDisconnected");
                // One hangup by the caller also disconnects the target's leg, with the target's
                // contact id.
                Assert.Equal((string)rung["ContactID"], (string)bruno.Wait("OnCallDisconnected")["ContactIdDrop"]);
            }
        }

        /// <summary>N7: transfercall holds the call, dials the skill and joins the two: both legs end, with one
        /// OnCallDisconnected; dtmf goes to the active call.</summary>
        [Fact]
        public void TransfercallEndsBothLegsWithOneOnCallDisconnected()
        {
            using (var ana = new NiceAgent())
            {
                ana.Login("ana.souza");
                ana.Ready();
                string cid = Control("offer", "agentId=101&media=call&skillId=201&ani=11987654321&dnis=4000");
                ana.Wait("OnEstablished");
                Assert.Equal("0", ana.Code("{\"type\":\"answer\"}"));
                // The DTMF digits go to the active, answered call.
                Assert.Equal("0", ana.Code("{\"type\":\"ctisenddtmf\",\"dtmfsequence\":\"123#\"}"));
                int m = ana.Mark;
                Assert.Equal("0", ana.Code("{\"type\":\"transfercall\",\"toaddress\":\"201\"}"));
                // After the transfer the agent is idle again and stays in AutoIn.
                ana.Toolbar(x => (string)x["talkState"] == "Idle" && (string)x["workMode"] == "AutoIn", m);
                Assert.Equal(cid, (string)ana.Wait("OnCallDisconnected", null, m)["ContactIdDrop"]);
                // Counting from 0 shows that both legs ended with a single disconnect frame.
                Assert.Equal(1, ana.Count("OnCallDisconnected"));
            }
        }

        /// <summary>N7: conference joins the held call back in (hangup then ends that one); consultationcall is always -1.</summary>
        [Fact]
        public void ConferenceJoinsTheHeldCallAndConsultationcallIsRefused()
        {
            using (var ana = new NiceAgent())
            {
                ana.Login("ana.souza");
                ana.Ready();
                string cid = Control("offer", "agentId=101&media=call&skillId=201&ani=11987654321&dnis=4000");
                ana.Wait("OnEstablished");
                // Refused even with a call established.
                Assert.Equal("-1", ana.Code("{\"type\":\"consultationcall\",\"toaddress\":\"2000\"}"));
                Assert.Equal("0", ana.Code("{\"type\":\"answer\"}"));
                int m = ana.Mark;
                Assert.Equal("0", ana.Code("{\"type\":\"hold\"}"));
                ana.Wait("OnHold", null, m);
                Assert.Equal("0", ana.Code("{\"type\":\"makecallskill\",\"skillid\":\"204\"}"));
                // The predicate reads Api.ContactId, so it matches only the toolbar for the new
                // skill call and not the held one.
                ana.Toolbar(x => (string)x["CallState"] == "connected" && ana.Api.ContactId != cid, m);
                Assert.Equal("0", ana.Code("{\"type\":\"conference\"}"));
                // After conference no frame marks the switch back, so ContactId is polled for up
                // to 5 s until it returns to the held call.
                var until = DateTime.UtcNow.AddSeconds(5);
                while (ana.Api.ContactId != cid && DateTime.UtcNow < until) Thread.Sleep(50);
                m = ana.Mark;
                Assert.Equal("0", ana.Code("{\"type\":\"hangup\"}"));
                // Hangup now ends the original contact.
                Assert.Equal(cid, (string)ana.Wait("OnCallDisconnected", null, m)["ContactIdDrop"]);
            }
        }

        /// <summary>N8 with two chats: each incoming chat comes with its history transcripts; the first is accepted
        /// (its live transcript is pushed), messages go both ways, historicalchat reads it, endchat ends it; the second is
        /// transferred to a skill. historicalchat on an unknown contact is -1.</summary>
        [Fact]
        public void ChatsAreOfferedWithHistoryAcceptedAnsweredTransferredAndEnded()
        {
            using (var ana = new NiceAgent())
            {
                ana.Login("ana.souza");
                ana.Ready();
                // URL-encoded chat offer: the text decodes to "Oi, preciso de ajuda" and history
                // to "5001, 5002", which asks for those history transcripts.
                string c1 = Control("offer", "agentId=101&media=chat&skillId=202&ani=maria@cliente.local&text=Oi%2C%20preciso%20de%20ajuda&history=5001%2C%205002");
                // The sender is a quoted display name plus an address in angle brackets; it must
                // arrive unchanged in FromAddress.
                string c2 = Control("offer", "agentId=101&media=chat&skillId=202&ani=%22Joao%22%20%3Cjoao@cliente.local%3E&text=Bom%20dia");
                var incoming = ana.Wait("OnIncomingChat", x => (string)x["ContactID"] == c1);
                // The skill's name and a 90 second accept timer come with the offer.
                Assert.Equal(new[] { "maria@cliente.local", "Chat Atendimento", "90" }, new[] { incoming["FromAddress"], incoming["SkillName"], incoming["TimerTimeout"] }.Select(x => (string)x));
                var history = ana.Wait("OnHistoricalChatTranscript", x => (string)x["ContactID"] == c1);
                // The middle history message contains quotes, so this also checks that escaping
                // survives.
                Assert.Equal(new[] { "Meu pedido 778 nao chegou", "Vou verificar o pedido \"778\"", "Chegou, obrigado" }, Names(history["historicalchattranscript"], "Message"));
                Assert.Equal("\"Joao\" <joao@cliente.local>", (string)ana.Wait("OnIncomingChat", x => (string)x["ContactID"] == c2)["FromAddress"]);

                int m = ana.Mark;
                Assert.Equal("0", ana.Code("{\"type\":\"acceptchat\",\"contactid\":\"" + c1 + "\"}"));
                // The live transcript is told apart from history because it has no RoomId.
                var live = ana.Wait("OnHistoricalChatTranscript", x => x["RoomId"] == null, m);
                Assert.Equal(new[] { "Oi, preciso de ajuda" }, Names(live["historicalchattranscript"], "Message"));
                Assert.Equal(new[] { "Resolvido", "Transferido" }, Names(ana.Wait("OnDeliveredChat", null, m)["Dispositions"], "disposition"));

                // The text mixes ; # + % and &; the frames checked below show the ";" removed
                // ("Claro; pedido" becomes "Claro pedido") and the rest kept.
                Assert.Equal("0", ana.Code("{\"type\":\"sendchat\",\"contactid\":\"" + c1 + "\",\"text\":\"Claro; pedido #778 + 5% & frete?\"}"));
                // A customer message, sent from the platform side through the server.
                Control("message", "contactId=" + c1 + "&text=Pedido%20778");
                // The reply is an OnHistoricalChatTranscript tagged with the same roomid, r1.
                Assert.Equal("0", ana.Code("{\"type\":\"historicalchat\",\"contactid\":\"" + c1 + "\",\"roomid\":\"r1\"}"));
                Assert.Equal(new[] { "Oi, preciso de ajuda", "Claro pedido #778 + 5% & frete?", "Pedido 778" },
                    Names(ana.Wait("OnHistoricalChatTranscript", x => (string)x["RoomId"] == "r1", m)["historicalchattranscript"], "Message"));
                // The agent's own message comes back with PartyType "Agent"; the customer's one is
                // labelled with the sender's address.
                Assert.Equal("Agent", (string)ana.Wait("OnMessageChat", x => (string)x["Message"] == "Claro pedido #778 + 5% & frete?", m)["PartyType"]);
                Assert.Equal("maria@cliente.local", (string)ana.Wait("OnMessageChat", x => (string)x["Message"] == "Pedido 778", m)["Label"]);
                // An unknown contact id gives -1.
                Assert.Equal("-1", ana.Code("{\"type\":\"historicalchat\",\"contactid\":\"999999\",\"roomid\":\"r2\"}"));

                m = ana.Mark;
                Assert.Equal("0", ana.Code("{\"type\":\"transferchatskill\",\"contactid\":\"" + c2 + "\",\"targetskillid\":\"203\"}"));
                Assert.Equal("0", ana.Code("{\"type\":\"endchat\",\"contactid\":\"" + c1 + "\",\"reason\":\"Resolvido\"}"));
                // Both chats end with OnDisconnectedChat, the transferred one and the ended one,
                // keyed by MasterID; after-call work follows.
                ana.Wait("OnDisconnectedChat", x => (string)x["MasterID"] == c2, m);
                ana.Wait("OnDisconnectedChat", x => (string)x["MasterID"] == c1, m);
                ana.Toolbar(x => (string)x["workMode"] == "AfterCallWork", m);
            }
        }

        /// <summary>N9 mute/unmute: the platform's Mute event sets CanMute.</summary>
        [Fact]
        public void MuteAndUnmuteFollowThePlatform()
        {
            using (var ana = new NiceAgent())
            {
                ana.Login("ana.souza");
                int m = ana.Mark;
                Assert.Equal("0", ana.Code("{\"type\":\"mute\"}"));
                // Each command is followed by a toolbar whose CanMute reflects the platform's Mute
                // event.
                ana.Toolbar(x => (string)x["CanMute"] == "True", m);
                m = ana.Mark;
                Assert.Equal("0", ana.Code("{\"type\":\"unmute\"}"));
                ana.Toolbar(x => (string)x["CanMute"] == "False", m);
            }
        }

        /// <summary>N10 getskills: by agent (its skill assignments), else by its security profile's campaigns:
        /// specific campaigns (their skills, read one by one) or all (every skill).</summary>
        [Theory]
        [InlineData("ana.souza", "true", "201,202,204")]
        [InlineData("ana.souza", "", "201,202")]
        [InlineData("bruno.lima", "", "201,202,203,204")]
        public void GetskillsByAgentOrBySecurityProfile(string user, string byagent, string skills)
        {
            using (var agent = new NiceAgent())
            {
                Assert.Equal("0", agent.Code("{\"type\":\"login\",\"username\":\"" + user + "\"}"));
                // byagent is left out entirely when empty; the skill list comes in an OnGetSkills
                // frame, not in the command's own reply.
                var reply = agent.Do("{\"type\":\"getskills\"" + (byagent == "" ? "" : ",\"byagent\":\"" + byagent + "\"") + "}", "OnGetSkills");
                Assert.Equal(skills, string.Join(",", Names(reply["Skills"], "skillId")));
            }
        }

        /// <summary>N10: the pause reasons of the agent's own team (active ones, less "DISPONIVEL") and its address books.</summary>
        [Fact]
        public void TeamPauseReasonsAndAddressBooksAreTheAgents()
        {
            using (var bruno = new NiceAgent())
            {
                Assert.Equal("0", bruno.Code("{\"type\":\"login\",\"username\":\"bruno.lima\"}"));
                // Both lists are sent as their own frame types during OnTextFrame, so Do finds
                // them without waiting.
                var reasons = bruno.Do("{\"type\":\"getteampausereason\"}", "OnGetTeamPauseReason");
                Assert.Equal(new[] { "Almoco", "Reuniao" }, Names(reasons["PauseReasons"], "reason"));
                var books = bruno.Do("{\"type\":\"getaddressbook\"}", "OnGetAddressbook");
                Assert.Equal(new[] { "Ramais internos" }, Names(books["addressBooks"], "addressBookName"));
                Assert.Equal(new[] { "Supervisao", "Financeiro" }, Names(books["addressBooks"][0]["addressBookEntries"], "firstName"));
            }
        }

        /// <summary>N11: while logged in (OnResetApplicationSession on), OnKeepAlive every ten seconds.</summary>
        [Fact]
        public void KeepAliveComesEveryTenSeconds()
        {
            using (var bruno = new NiceAgent())
            {
                Assert.Equal("0", bruno.Code("{\"type\":\"login\",\"username\":\"bruno.lima\"}"));
                // Timed from the login reply: after 9 s no keep-alive has come, and the first one
                // must arrive between 9.5 and 11.5 s after login.
                var start = DateTime.UtcNow;
                Thread.Sleep(9000);
                Assert.Equal(0, bruno.Count("OnKeepAlive"));
                Assert.Equal("102", (string)bruno.Wait("OnKeepAlive")["AgentID"]);
                Assert.InRange((DateTime.UtcNow - start).TotalSeconds, 9.5, 11.5);
            }
        }

        /// <summary>N12: malformed JSON gives an OnTextFrame error frame, a missing field (or signal's contactid) the command's -1, an unknown
        /// type and the accepted no-op types no reply.</summary>
        [Theory]
        [InlineData("{\"type\":", "OnTextFrame")]
        [InlineData("{\"type\":\"sendchat\",\"contactid\":\"1\"}", "sendchat")]
        [InlineData("{\"type\":\"signal\",\"p1\":\"A\"}", "signal")]
        [InlineData("{\"type\":\"pause\"}", "pause")]
        [InlineData("{\"type\":\"nosuch\"}", null)]
        [InlineData("{\"type\":\"callbackstart\",\"toaddress\":\"1\"}", null)]
        public void BadInputGivesAnErrorFrameOrNothing(string frame, string reply)
        {
            using (var agent = new NiceAgent())
            {
                int m = agent.Mark;
                // Passing "" when no reply is expected makes Do look for a type no frame has; the
                // frame count since the mark then shows whether anything was sent.
                var r = agent.Do(frame, reply ?? "");
                Assert.Equal(reply == null ? 0 : 1, agent.Mark - m);
                // Any frame that is sent must carry a code other than "0".
                if (reply != null) Assert.NotEqual("0", (string)r["retuncode"]);
            }
        }

        /// <summary>H3: ISO-8601 durations to seconds (days, hours, minutes, seconds with half-up rounding of the first
        /// decimal); unparseable input gives 0.</summary>
        [Theory]
        [InlineData("PT1H2M3.6S", 3724)]
        [InlineData("P1DT2H", 93600)]
        [InlineData("PT45.4S", 45)]
        [InlineData("PT2M", 120)]
        [InlineData("PTxS", 0)]
        [InlineData("", 0)]
        public void FnConvertSegundos(string duration, int seconds)
        {
            // Example: PT1H2M3.6S is 3600 + 120 + 3 = 3723 seconds, and .6 rounds up to 3724;
            // P1DT2H is 86400 + 7200 = 93600; PT45.4S rounds down to 45.
            Assert.Equal(seconds, new NiceFunctions("").fnConvertSegundos(duration));
        }

        /// <summary>H3: "hh:mm:ss" to seconds; fewer parts give 0.</summary>
        [Theory]
        [InlineData("01:02:03", 3723)]
        [InlineData("01:02", 0)]
        [InlineData(null, 0)]
        public void FnConvertHorarioSegundos(string time, int seconds)
        {
            // Example: "01:02:03" is 3600 + 120 + 3 = 3723; "01:02" has only two parts and gives
            // 0, as null does.
            Assert.Equal(seconds, new NiceFunctions("").fnConvertHorarioSegundos(time));
        }
    }
}
