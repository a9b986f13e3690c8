/*
 * Drives VelreRaAvaya end to end through its text-frame entry point. Each AvayaAgent plays one
 * browser: it feeds JSON command frames to OnTextFrame and records every frame sent back through
 * its callback. Tests look for frames containing given substrings, using Mark to skip frames
 * received before an action. AvayaFixture writes the config files, starts AesStandIn on port 4721
 * and the context server on 8085, and logs in agents A, B and C once for the whole class, so every
 * test shares those sessions. Tests that set up a call clear it before returning. Saved checks the
 * call rows written to the proesa table in PostgreSQL.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel.Channels;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avaya.ApplicationEnablement.DMCC;
using Newtonsoft.Json;
using Npgsql;
using VelreRa.Avaya;
using VelreRa.Properties;
using Xunit;

namespace VelreRa.Tests
{
    /// <summary>One agent's browser side: the callback collects the frames VelreRaAvaya sends.</summary>
    public class AvayaAgent : IWebSocketServiceCallback
    {
        /// <summary>
        /// Holds each frame body decoded as UTF-8, in arrival order. Send and Wait both take the
        /// lock, so Wait's scan never runs during an Add made from another thread.
        /// </summary>
        private readonly List<string> frames = new List<string>();
        /// <summary>
        /// The callback is wired in the constructor, so replies go into frames from the first
        /// command on.
        /// </summary>
        public readonly VelreRaAvaya Avaya = new VelreRaAvaya { SessionID = "ws?id=t", ClientIP = "127.0.0.1" };
        public readonly string Id, Ext;
        public AvayaAgent(string id, string ext) { Id = id; Ext = ext; Avaya.callback = this; }

        /// <summary>Set when the browser's connection is gone: sending then fails.</summary>
        public bool Dropped;
        /// <summary>
        /// While Dropped is set, every send throws CommunicationException, which is how a closed
        /// browser connection is simulated. Otherwise the message body is read as a byte array and
        /// stored as text.
        /// </summary>
        public void Send(Message message) { if (Dropped) throw new System.ServiceModel.CommunicationException("dropped"); lock (frames) frames.Add(Encoding.UTF8.GetString(message.GetBody<byte[]>())); }
        /// <summary>
        /// The returned count is an index for Wait, so frames that already arrived are not matched
        /// again.
        /// </summary>
        public int Mark() { lock (frames) return frames.Count; }

        /// <summary>The first frame from index <paramref name="from"/> on holding every text, or null after the timeout.</summary>
        public string Wait(int from, int ms, params string[] texts)
        {
            // Polls every 20 ms. Each pass skips the first from frames and returns the earliest
            // remaining frame containing all the texts, in any order. Because the loop is
            // do-while, ms = 0 still scans once before null is returned.
            var sw = Stopwatch.StartNew();
            do
            {
                lock (frames) { var f = frames.Skip(from).FirstOrDefault(x => texts.All(x.Contains)); if (f != null) return f; }
                Thread.Sleep(20);
            } while (sw.ElapsedMilliseconds < ms);
            return null;
        }
        /// <summary>
        /// Default timeout of 5 s for events that follow a command.
        /// </summary>
        public string Wait(int from, params string[] texts) { return Wait(from, 5000, texts); }

        /// <summary>Sends a command frame and returns its reply (the frame of that type).</summary>
        public string Do(string type, string fields = "")
        {
            // fields must begin with a comma. For example, Do("pause", ",\"reasonID\":\"2\"")
            // sends {"type":"pause","reasonID":"2"}. The reply is the first later frame containing
            // "type":"pause", with the closing quote included, so event frames such as
            // OnAgentNotReady do not match. Do returns null after 1 s.
            int m = Mark();
            Avaya.OnTextFrame("{\"type\":\"" + type + "\"" + fields + "}");
            return Wait(m, 1000, "\"type\":\"" + type + "\"");
        }
        /// <summary>
        /// The agent ID doubles as the password.
        /// </summary>
        public string Login() { return Do("login", ",\"agentID\":\"" + Id + "\",\"agentPWD\":\"" + Id + "\",\"extension\":\"" + Ext + "\""); }
    }

    public class AvayaFixture : IDisposable
    {
        /// <summary>
        /// Extensions 2001 to 2003. B's 2002 is the configured transfer destination and the target
        /// of the makecall, transfer and consultation tests.
        /// </summary>
        public readonly AvayaAgent A = new AvayaAgent("1001", "2001"), B = new AvayaAgent("1002", "2002"), C = new AvayaAgent("1003", "2003");
        public readonly string LoginReplyA;
        public readonly Stopwatch SinceLogin;
        private readonly NiceStandIn.CxoneStandIn context;

        public AvayaFixture()
        {
            AesStandIn.Start(4721);
            var config = new ConfigAvaya
            {
                aesip = "127.0.0.1", aesport = "4721", aeslogin = "velrera", aespassword = AESHelper.AESHelper.EncryptString("velrera"),
                cm = "127.0.0.1", cm_name = "CM1", ProductKey = "",
                PauseReasons = new List<PauseReason> { new PauseReason { reason = "Lanche", id = "2" } },
                MatrizTransf = new List<MatrizTransf> { new MatrizTransf { destino = "2002", id = "1" } }
            };
            File.WriteAllText("RemoteConfig.json", JsonConvert.SerializeObject(config));
            File.WriteAllText("RemoteConfig2nd.json", JsonConvert.SerializeObject(config));
            context = NiceStandIn.CxoneStandIn.Start("http://127.0.0.1:8085/");
            // A and B log in concurrently. SinceLogin starts right after A's reply and before B is
            // awaited, so A1's keepalive window is measured from A's login.
            var b = Task.Run(() => B.Login());
            LoginReplyA = A.Login();
            SinceLogin = Stopwatch.StartNew();
            b.Wait();
            // The callback rules are read at login: on, for calls over one second, for agent C only.
            Settings.Default["CallbackActive"] = true;
            Settings.Default["CallbackShortcall"] = 1;
            // Reload runs whether C's login succeeds or throws. It puts the settings back to the
            // config file values for every agent logged in afterwards, such as those in A2 and
            // A16.
            try { C.Login(); } finally { Settings.Default.Reload(); }
        }

        public void Dispose()
        {
            // All three logouts run in parallel and finish before either server is stopped.
            Task.WaitAll(new[] { A, B, C }.Select(x => Task.Run(() => x.Do("logout"))).ToArray());
            AesStandIn.Stop();
            context.Stop();
        }
    }

    public class AvayaTests : IClassFixture<AvayaFixture>
    {
        private const string Customer = "11987654321";
        private readonly AvayaAgent A, B, C;
        private readonly AvayaFixture fx;
        public AvayaTests(AvayaFixture f) { fx = f; A = f.A; B = f.B; C = f.C; }

        /// <summary>
        /// Substring of a successful reply. For example, Ok("hold") gives
        /// "type":"hold","retuncode":"0", spelled as the frames spell it.
        /// </summary>
        private static string Ok(string type) { return "\"type\":\"" + type + "\",\"retuncode\":\"0\""; }

        /// <summary>Makes the agent ready and offers it a customer call, answered; returns the frame index before the offer.</summary>
        private static int Connected(AvayaAgent x, string uui = "pedido=7")
        {
            // The agent is made ready, then AesStandIn offers a call from Customer to its
            // extension with the given UUI. The agent must get OnDelivered, answer with success,
            // and reach connected with CanHold. The returned mark lies before the offer, so
            // callers can still find that call's OnDelivered or OnEstablished.
            int m = x.Mark();
            x.Do("ready");
            Assert.NotNull(x.Wait(m, "\"type\":\"OnAgentReady\""));
            m = x.Mark();
            Assert.True(AesStandIn.OfferCall(x.Ext, Customer, uui));
            Assert.NotNull(x.Wait(m, "\"type\":\"OnDelivered\""));
            Assert.Contains(Ok("answer"), x.Do("answer"));
            Assert.NotNull(x.Wait(m, "OnGetAgentState", "\"CallState\":\"connected\"", "\"CanHold\":\"True\""));
            return m;
        }

        /// <summary>The proesa row UpdateSessionDB saved for an OnEstablished frame, once it holds that UUI and called device; null after 5 s.</summary>
        private static Dictionary<string, string> Saved(string established, string uui, string calledDevice)
        {
            // A row is returned only when Call_ID, UUI and CalledDeviceId all match. This means an
            // earlier save of the same call at another device is not taken. The subquery counts
            // rows by Call_ID alone and must be 1, so one call never gets two rows. Polls every 50
            // ms until the row appears.
            var sw = Stopwatch.StartNew();
            using (var conn = new NpgsqlConnection(DataTests.Db))
            using (var cmd = new NpgsqlCommand("SELECT row_to_json(p)::text, (SELECT count(*) FROM proesa WHERE \"Call_ID\" = @id) FROM proesa p WHERE \"Call_ID\" = @id AND \"UUI\" = @uui AND \"CalledDeviceId\" = @dev", conn))
            {
                conn.Open();
                // The call id is taken from the OnEstablished frame's own JSON, so the lookup uses
                // exactly what VelreRaAvaya reported.
                cmd.Parameters.AddWithValue("id", JsonConvert.DeserializeObject<Dictionary<string, object>>(established)["CallID"].ToString());
                cmd.Parameters.AddWithValue("uui", uui);
                cmd.Parameters.AddWithValue("dev", calledDevice);
                do
                {
                    using (var r = cmd.ExecuteReader())
                        if (r.Read()) { Assert.Equal(1L, r.GetInt64(1)); return JsonConvert.DeserializeObject<Dictionary<string, string>>(r.GetString(0)); }
                    Thread.Sleep(50);
                } while (sw.ElapsedMilliseconds < 5000);
            }
            return null;
        }

        /// <summary>
        /// Requires a successful hangup reply and then OnCallClearedEvent.
        /// </summary>
        private static void HangUp(AvayaAgent x)
        {
            int m = x.Mark();
            Assert.Contains(Ok("hangup"), x.Do("hangup"));
            Assert.NotNull(x.Wait(m, "\"type\":\"OnCallClearedEvent\""));
        }

        [Fact]
        public void A1_LoginSendsToolbarWithPauseReasonsMatrixAndKeepAlive()
        {
            // Login happens once in the fixture, so its reply is checked from the stored copy.
            Assert.Contains(Ok("login"), fx.LoginReplyA);
            Assert.NotNull(A.Wait(0, "\"type\":\"OnAgentLogged\"", "\"AgentID\":\"1001\""));
            // The toolbar must carry the fixture config's pause reason and transfer matrix as JSON
            // arrays of objects. The next line throws if the frame does not parse as JSON.
            string bar = A.Wait(0, "OnGetAgentState", "\"loggedOnState\":\"True\"", "\"PauseReason\":[{\"reason\":\"Lanche\",\"id\":\"2\"}]", "\"MatrizTransf\":[{\"destino\":\"2002\",\"id\":\"1\"}]");
            Assert.NotNull(bar);
            JsonConvert.DeserializeObject(bar);
            // The keepalive must come within 12 s of A's login. For example, after 4,000 ms the
            // wait is 8,000 ms. Past 12 s the wait is 0, and Wait still scans all of A's frames
            // once.
            Assert.NotNull(A.Wait(0, (int)Math.Max(0, 12000 - fx.SinceLogin.ElapsedMilliseconds), "{\"type\":\"OnKeepAlive\",\"AgentID\":\"1001\"}"));
        }

        [Fact]
        public void A2_LogoutShowsLoggedOffToolbar()
        {
            // A separate agent, 1004 on 2004, so the logout leaves the shared agent A logged in.
            var d = new AvayaAgent("1004", "2004");
            Assert.Contains(Ok("login"), d.Login());
            Assert.NotNull(d.Wait(0, "OnGetAgentState", "\"loggedOnState\":\"True\""));
            int m = d.Mark();
            Assert.Contains(Ok("logout"), d.Do("logout"));
            Assert.NotNull(d.Wait(m, "OnGetAgentState", "\"agentState\":\"Logoff\"", "\"CanLogin\":\"True\"", "\"CanLogout\":\"False\""));
        }

        /// <summary>A2 when the browser is gone: the keepalive's failed send logs the agent out and frees the extension.</summary>
        [Fact]
        public void A2_DroppedBrowserIsLoggedOutByTheKeepAlive()
        {
            var d = new AvayaAgent("1006", "2006");
            Assert.Contains(Ok("login"), d.Login());
            // From here on every send fails. The 12 s sleep matches the keepalive window checked
            // in A1. A second login with the same ID and extension succeeding is what shows that
            // the failed keepalive logged 1006 out.
            d.Dropped = true;
            Thread.Sleep(12000);
            var again = new AvayaAgent("1006", "2006");
            Assert.Contains(Ok("login"), again.Login());
            Assert.NotNull(again.Wait(0, "\"type\":\"OnAgentLogged\"", "\"AgentID\":\"1006\""));
            Assert.Contains(Ok("logout"), again.Do("logout"));
        }

        [Fact]
        public void A3_A4_ReadyAndPauseChangeTheToolbar()
        {
            int m = A.Mark();
            Assert.Contains(Ok("ready"), A.Do("ready"));
            Assert.NotNull(A.Wait(m, "\"type\":\"OnAgentReady\""));
            m = A.Mark();
            // Pausing with reason 2, the configured "Lanche" reason, must put A in AuxWork with
            // reasonCode 2, Ready enabled and Pause disabled.
            Assert.Contains(Ok("pause"), A.Do("pause", ",\"reasonID\":\"2\""));
            Assert.NotNull(A.Wait(m, "\"type\":\"OnAgentNotReady\""));
            Assert.NotNull(A.Wait(m, "OnGetAgentState", "\"agentState\":\"agentNotReady\"", "\"workMode\":\"AuxWork\"", "\"reasonCode\":\"2\"", "\"CanReady\":\"True\"", "\"CanPause\":\"False\""));
            m = A.Mark();
            Assert.Contains(Ok("ready"), A.Do("ready"));
            Assert.NotNull(A.Wait(m, "OnGetAgentState", "\"agentState\":\"agentReady\"", "\"workMode\":\"AutoIn\"", "\"CanReady\":\"False\"", "\"CanPause\":\"True\""));
            // The test expects a pause with reasonID "almoco" to fail, while A is ready again.
            Assert.Contains("\"retuncode\":\"-1\"", A.Do("pause", ",\"reasonID\":\"almoco\""));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void A5_InboundCallIsDeliveredWithContextAndAnswered(bool autoAnswer)
        {
            int m = A.Mark();
            A.Do("ready");
            Assert.NotNull(A.Wait(m, "\"type\":\"OnAgentReady\""));
            // AutoAnswer is changed in memory only after A is ready. The finally block's Reload
            // restores it even when an assertion fails. With false, the call must alert and wait
            // for an answer. With true, OnEstablished must come without one.
            Settings.Default["AutoAnswer"] = autoAnswer;
            try
            {
                m = A.Mark();
                // The tick-based number keeps the UUI new on each run, so Saved cannot find an old
                // row. The quotes check escaping: json is how the UUI looks inside a frame, for
                // example obs="vip" appears as obs=\"vip\".
                string uui = "pedido=" + DateTime.Now.Ticks % 1000000000 + ";obs=\"vip\"", json = uui.Replace("\"", "\\\"");
                Assert.True(AesStandIn.OfferCall("2001", Customer, uui));
                string delivered = A.Wait(m, "\"type\":\"OnDelivered\"", "\"ANI\":\"" + Customer + "\"", "\"CalledDeviceId\":\"2001\"", "\"UUI\":\"" + json + "\"");
                Assert.NotNull(delivered);
                // Deserializing the frame must give back the UUI unchanged, quotes included.
                Assert.Equal(uui, JsonConvert.DeserializeObject<Dictionary<string, object>>(delivered)["UUI"]);
                Assert.Contains("\"Context\":{", delivered);
                // The delivered frame must include a Context object containing C-1001.
                Assert.Contains("C-1001", delivered);
                if (!autoAnswer)
                {
                    Assert.NotNull(A.Wait(m, "OnGetAgentState", "\"CallState\":\"alerting\"", "\"CanAnswer\":\"True\""));
                    Assert.Contains(Ok("answer"), A.Do("answer"));
                }
                // For an inbound call, DisplayInfo is "Receptiva " followed by the caller's
                // number.
                string established = A.Wait(m, "\"type\":\"OnEstablished\"", "\"UUI\":\"" + json + "\"", "\"DisplayInfo\":\"Receptiva " + Customer + "\"");
                Assert.NotNull(established);
                Assert.NotNull(A.Wait(m, "OnGetAgentState", "\"talkState\":\"OnCall\"", "\"CallState\":\"connected\"", "\"CanTransfer\":\"True\""));
                // The established call is saved as its proesa row, the context as JSON text.
                var row = Saved(established, uui, "2001");
                Assert.NotNull(row);
                Assert.Equal(Customer, row["ANI"]);
                Assert.Equal(JsonConvert.DeserializeObject<Dictionary<string, object>>(established)["UCID"], row["UCID"]);
                // The Context column is JSON text that parses to an object with a value C-1001.
                Assert.Contains("C-1001", JsonConvert.DeserializeObject<Dictionary<string, object>>(row["Context"]).Values.Select(v => v.ToString()));
            }
            finally { Settings.Default.Reload(); }
            // The hangup comes after finally, so AutoAnswer is already restored when the call is
            // cleared.
            HangUp(A);
        }

        [Fact]
        public void A6_HoldAndRetrieve()
        {
            Connected(A);
            int m = A.Mark();
            Assert.Contains(Ok("hold"), A.Do("hold"));
            // Holding must produce an OnHold frame and a toolbar with Retrieve enabled and Hold
            // disabled. Retrieving returns the call to connected.
            Assert.NotNull(A.Wait(m, "\"type\":\"OnHold\"", "\"CallState\":\"hold\""));
            Assert.NotNull(A.Wait(m, "OnGetAgentState", "\"CallState\":\"hold\"", "\"CanRetrieve\":\"True\"", "\"CanHold\":\"False\""));
            m = A.Mark();
            Assert.Contains(Ok("retrieve"), A.Do("retrieve"));
            Assert.NotNull(A.Wait(m, "\"type\":\"OnRetrieved\"", "\"CallState\":\"connected\""));
            HangUp(A);
        }

        [Fact]
        public void A7_HangupClearsTheCall()
        {
            // With an empty UUI, OnEstablished must still carry the key as "UUI":"". The mark from
            // Connected lies before the offer, so that frame is found.
            int m = Connected(A, "");
            Assert.NotNull(A.Wait(m, "\"type\":\"OnEstablished\"", "\"UUI\":\"\""));
            m = A.Mark();
            Assert.Contains(Ok("hangup"), A.Do("hangup"));
            // An agent hangup produces OnConnectionCleared with CallIDDrop, then
            // OnCallClearedEvent, then an Idle toolbar with Hangup disabled.
            Assert.NotNull(A.Wait(m, "\"type\":\"OnConnectionCleared\"", "\"CallIDDrop\""));
            Assert.NotNull(A.Wait(m, "\"type\":\"OnCallClearedEvent\""));
            Assert.NotNull(A.Wait(m, "OnGetAgentState", "\"talkState\":\"Idle\"", "\"CanHangup\":\"False\""));
        }

        [Fact]
        public void A8_MakeCallToAnotherAgent()
        {
            // Both agents are marked before dialing, so each side's checks see only this call's
            // frames.
            int a = A.Mark(), b = B.Mark();
            Assert.Contains(Ok("makecall"), A.Do("makecall", ",\"toaddress\":\"2002\""));
            Assert.NotNull(A.Wait(a, "\"type\":\"OnOriginated\"", "\"CalledDeviceId\":\"2002\""));
            // On an internal call, B sees A's extension 2001 as the ANI.
            Assert.NotNull(B.Wait(b, "\"type\":\"OnDelivered\"", "\"ANI\":\"2001\""));
            Assert.Contains(Ok("answer"), B.Do("answer"));
            Assert.NotNull(A.Wait(a, "OnGetAgentState", "\"CallState\":\"connected\""));
            // B hanging up must also clear the call on A's side.
            HangUp(B);
            Assert.NotNull(A.Wait(a, "\"type\":\"OnCallClearedEvent\""));
        }

        [Fact]
        public void A9_SingleStepTransferToAnotherAgent()
        {
            string uui = "pedido=" + DateTime.Now.Ticks % 1000000000;
            Connected(A, uui);
            int a = A.Mark(), b = B.Mark();
            Assert.Contains(Ok("transfercall"), A.Do("transfercall", ",\"toaddress\":\"2002\""));
            Assert.NotNull(A.Wait(a, "\"type\":\"OnTransferred\""));
            Assert.NotNull(B.Wait(b, "\"type\":\"OnDelivered\"", "\"ANI\":\"" + Customer + "\""));
            B.Do("answer");
            // After a single-step transfer, B's OnEstablished carries the UUI unchanged. A
            // consultation changes it instead, as the next test shows.
            string established = B.Wait(b, "\"type\":\"OnEstablished\"", "\"UUI\":\"" + uui + "\"");
            Assert.NotNull(established);
            // Established again at agent B, the call's one proesa row is updated.
            Assert.NotNull(Saved(established, uui, "2002"));
            HangUp(B);
        }

        [Fact]
        public void A9_A10_ConsultationThenTransferJoinsCustomerAndAgent()
        {
            Connected(A);
            int a = A.Mark(), b = B.Mark();
            // The consultation's UUI reaches B followed by "D" and the consulting agent's ID. For
            // example, caso=9 becomes caso=9D1001.
            Assert.Contains(Ok("consultationcall"), A.Do("consultationcall", ",\"toaddress\":\"2002\",\"UUI\":\"caso=9\""));
            Assert.NotNull(A.Wait(a, "\"type\":\"OnConsultationCall\""));
            Assert.NotNull(B.Wait(b, "\"type\":\"OnDelivered\"", "\"ANI\":\"2001\"", "\"UUI\":\"caso=9D1001\""));
            B.Do("answer");
            Assert.NotNull(B.Wait(b, "OnGetAgentState", "\"CallState\":\"connected\""));
            a = A.Mark();
            // An empty toaddress completes the pending consultation. A gets OnTransferred and goes
            // Idle, and the test then clears the call at B.
            Assert.Contains(Ok("transfercall"), A.Do("transfercall", ",\"toaddress\":\"\""));
            Assert.NotNull(A.Wait(a, "\"type\":\"OnTransferred\""));
            Assert.NotNull(A.Wait(a, "OnGetAgentState", "\"talkState\":\"Idle\""));
            HangUp(B);
        }

        [Fact]
        public void A10_RetrieveAfterConsultationDropsTheConsultedAgent()
        {
            Connected(A);
            int b = B.Mark();
            A.Do("consultationcall", ",\"toaddress\":\"2002\"");
            // Without a UUI in the command, B gets the original call's UUI from Connected,
            // pedido=7, as pedido=7D1001.
            Assert.NotNull(B.Wait(b, "\"type\":\"OnDelivered\"", "\"UUI\":\"pedido=7D1001\""));
            b = B.Mark();
            B.Do("answer");
            Assert.NotNull(B.Wait(b, "OnGetAgentState", "\"CallState\":\"connected\""));
            // Scans A's frames from the first one received.
            Assert.NotNull(A.Wait(0, "OnGetAgentState", "\"CallState\":\"connected\"", "\"CanRetrieve\":\"True\""));
            int a = A.Mark();
            b = B.Mark();
            // Retrieving during a consultation clears B's leg, so B gets OnConnectionCleared, and
            // A is back connected to the customer.
            Assert.Contains(Ok("retrieve"), A.Do("retrieve"));
            Assert.NotNull(B.Wait(b, "\"type\":\"OnConnectionCleared\""));
            Assert.NotNull(A.Wait(a, "\"type\":\"OnRetrieved\"", "\"CallState\":\"connected\""));
            HangUp(A);
        }

        [Fact]
        public void A11_ConferenceKeepsTheOthersWhenTheAgentLeaves()
        {
            Connected(A);
            int b = B.Mark();
            A.Do("consultationcall", ",\"toaddress\":\"2002\"");
            Assert.NotNull(B.Wait(b, "\"type\":\"OnDelivered\""));
            b = B.Mark();
            B.Do("answer");
            Assert.NotNull(B.Wait(b, "OnGetAgentState", "\"CallState\":\"connected\""));
            Assert.Contains(Ok("conference"), A.Do("conference"));
            int a = A.Mark();
            // After the conference, A's hangup drops only A's connection (CallIDDrop). B stays on
            // the call until HangUp(B).
            Assert.Contains(Ok("hangup"), A.Do("hangup"));
            Assert.NotNull(A.Wait(a, "\"type\":\"OnConnectionCleared\"", "\"CallIDDrop\""));
            HangUp(B);
        }

        [Fact]
        public void A12_EndWrapupIsAccepted()
        {
            // Sent without this test setting up any call.
            Assert.Contains(Ok("endwrapup"), A.Do("endwrapup"));
        }

        [Fact]
        public void A13_CallbackOnlyAfterALongCallThenStartAndCancel()
        {
            // The first call is hung up at once, under CallbackShortcall's 1 s, so no OnCallback
            // may arrive within 300 ms.
            Connected(C);
            int m = C.Mark();
            HangUp(C);
            Assert.Null(C.Wait(m, 300, "\"type\":\"OnCallback\""));
            Connected(C);
            // A 2.1 s call exceeds the 1 s threshold. Hanging up must then offer a callback to the
            // customer's number with Tries 0 and put C in AfterCallWork, busy.
            Thread.Sleep(2100);
            m = C.Mark();
            C.Do("hangup");
            Assert.NotNull(C.Wait(m, "\"type\":\"OnCallback\"", "\"Callback\":\"" + Customer + "\"", "\"Tries\":\"0\""));
            Assert.NotNull(C.Wait(m, "OnGetAgentState", "\"workMode\":\"AfterCallWork\"", "\"agentState\":\"agentBusy\""));
            m = C.Mark();
            // callbackstart dials the given number, shown as "Discando " plus the number, and must
            // reach connected.
            Assert.Contains(Ok("callbackstart"), C.Do("callbackstart", ",\"toaddress\":\"" + Customer + "\""));
            Assert.NotNull(C.Wait(m, "\"type\":\"OnMakeCall\"", "\"DisplayInfo\":\"Discando " + Customer + "\""));
            Assert.NotNull(C.Wait(m, "OnGetAgentState", "\"CallState\":\"connected\""));
            // The callbackcancel reply must contain "CancelReason " plus the given reason.
            Assert.Contains("CancelReason Desistiu", C.Do("callbackcancel", ",\"reason\":\"Desistiu\""));
            HangUp(C);
            // m still predates callbackstart, so the final ready, Idle toolbar may be any frame
            // since then.
            Assert.NotNull(C.Wait(m, "OnGetAgentState", "\"agentState\":\"agentReady\"", "\"talkState\":\"Idle\""));
        }

        [Fact]
        public async Task A14_AcrSendTagWritesOneLineToTheRecorder()
        {
            // Listens on loopback at the configured ACRPort for the connection acrsendtag makes.
            var acr = new TcpListener(IPAddress.Loopback, Settings.Default.ACRPort);
            acr.Start();
            try
            {
                // Reads until the client closes its side, so the whole transmission is compared.
                var read = Task.Run(() => { using (var c = acr.AcceptTcpClient()) return new StreamReader(c.GetStream()).ReadToEnd(); });
                Assert.Contains(Ok("acrsendtag"), A.Do("acrsendtag", ",\"tag\":\"T42\""));
                // WhenAny returns the read task only if it completes before the 3 s delay.
                Assert.Same(read, await Task.WhenAny(read, Task.Delay(3000)));
                // The expected line carries A's extension 2001 as STN and the tag inside
                // TAG/CALLID elements.
                Assert.Equal("1 SENDTAG STN:2001: INUM:000000000000000: <TAG><CALLID>T42</CALLID></TAG>", await read);
            }
            finally { acr.Stop(); }
            // With the listener stopped, a second acrsendtag must fail with -1.
            Assert.Contains("\"retuncode\":\"-1\"", A.Do("acrsendtag", ",\"tag\":\"T43\""));
        }

        [Fact]
        public void A15_AfterCallWorkEndsAfterItsTriesAndCancelsTheCallback()
        {
            Connected(C);
            Thread.Sleep(2100);
            int m = C.Mark();
            C.Do("hangup");
            Assert.NotNull(C.Wait(m, "\"type\":\"OnCallback\""));
            Assert.NotNull(C.Wait(m, "OnGetAgentState", "\"workMode\":\"AfterCallWork\""));
            var sw = Stopwatch.StartNew();
            m = C.Mark();
            // After a callback-eligible call, after-call work must end by itself and C must return
            // to ready in AutoIn within 16 s.
            Assert.NotNull(C.Wait(m, 16000, "OnGetAgentState", "\"agentState\":\"agentReady\"", "\"workMode\":\"AutoIn\""));
            // The lower bound is AfterCallWork × 500 ms minus 1 s. For example, with AfterCallWork
            // = 10 the state may not change before 4,000 ms.
            Assert.InRange(sw.ElapsedMilliseconds, Settings.Default.AfterCallWork * 500 - 1000, 16000);
        }

        [Fact]
        public void A16_BadInputGivesErrorFramesAndUnknownTypesNoReply()
        {
            int m = A.Mark();
            // The closing brace is missing, so the reply is an OnTextFrame error frame, not a
            // ready reply.
            A.Avaya.OnTextFrame("{\"type\":\"ready\"");
            Assert.NotNull(A.Wait(m, "\"type\":\"OnTextFrame\"", "Erro OnTextFrame"));
            // pause and callbackcancel sent without fields must both fail with -1.
            Assert.Contains("\"retuncode\":\"-1\"", A.Do("pause"));
            Assert.Contains("\"retuncode\":\"-1\"", A.Do("callbackcancel"));
            m = A.Mark();
            // An unknown type gets no frame mentioning it within 300 ms.
            A.Avaya.OnTextFrame("{\"type\":\"dance\"}");
            Assert.Null(A.Wait(m, 300, "dance"));
            // ready from an agent that never logged in must fail.
            Assert.Contains("\"retuncode\":\"-1\"", new AvayaAgent("1009", "2009").Do("ready"));
        }
    }
}
