/*
 * Exercises BeldevelDB against a local PostgreSQL database and a local HTTP server. It covers
 * UpdateSessionDB's insert-or-update of one proesa row per call id, PROESA_SCRIPT storage by CTI,
 * the aboDESLOGAR dialer path, session log lines, and MakeRequest's methods, headers and status
 * handling. xunit builds a new instance per test, so calls holds only that test's ids from
 * NewCall, and Dispose deletes those rows afterward. Row reads the checked columns back as text,
 * together with how many rows share the call id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Npgsql;
using VelreRa.DB;
using VelreRa.MODEL;
using Xunit;

namespace VelreRa.Tests
{
    public class DataTests : IDisposable
    {
        /// <summary>
        /// AvayaTests.Saved reads the same database through this connection string.
        /// </summary>
        internal const string Db = "Host=127.0.0.1;Username=velrera;Password=velrera;Database=velrera";

        /// <summary>The proesa row of a call as column -> text, null when there is none.</summary>
        static Dictionary<string, string> Row(string callId)
        {
            using (var conn = new NpgsqlConnection(Db))
            {
                conn.Open();
                // The subquery counts every row with the call id, so a test can assert that an
                // update kept a single row.
                using (var cmd = new NpgsqlCommand("SELECT \"Date\", \"CTI\", proesa_script, \"ECM_BODY_VALUE\", (SELECT count(*) FROM proesa WHERE \"Call_ID\" = @id) FROM proesa WHERE \"Call_ID\" = @id", conn))
                {
                    cmd.Parameters.AddWithValue("id", callId);
                    using (var r = cmd.ExecuteReader())
                        if (!r.Read()) return null;
                        else return new Dictionary<string, string> { ["Date"] = r[0] as string, ["CTI"] = r[1] as string, ["script"] = r[2] as string, ["ECM"] = r[3] as string, ["count"] = r[4].ToString() };
                }
            }
        }

        readonly List<string> calls = new List<string>();

        /// <summary>
        /// Each id is "test-" followed by a new Guid's 32 hex digits, so ids never repeat across
        /// tests or runs.
        /// </summary>
        string NewCall() { calls.Add("test-" + Guid.NewGuid().ToString("N")); return calls.Last(); }

        public void Dispose()
        {
            using (var conn = new NpgsqlConnection(Db))
            using (var cmd = new NpgsqlCommand("DELETE FROM proesa WHERE \"Call_ID\" = ANY(@ids)", conn))
            {
                conn.Open();
                // All of this test's rows are removed in one statement by matching Call_ID against
                // the id array. An empty array deletes nothing.
                cmd.Parameters.AddWithValue("ids", calls.ToArray());
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>D1: a call's data is inserted, and the same call id again (two objects) updates that one row.</summary>
        [Fact]
        public void UpdateSessionDBInsertsThenUpdatesTheCallRow()
        {
            string call = NewCall();
            new BeldevelDB().UpdateSessionDB("agent1", "s1", "AVAYA", call, "{\"proesa\":{\"ECM_BODY_VALUE\":\"first\"}}");
            var row = Row(call);
            Assert.Equal("first", row["ECM"]);
            Assert.Equal("AVAYA", row["CTI"]);
            // The Date column holds the UTC day as dd-MM-yyyy text.
            Assert.Equal(DateTime.UtcNow.ToString("dd-MM-yyyy"), row["Date"]);

            // Both objects have ECM_BODY_VALUE, and the test expects "third", the value from
            // tela2, which follows proesa in the JSON.
            new BeldevelDB().UpdateSessionDB("agent1", "s1", "AVAYA", call, "{\"proesa\":{\"ECM_BODY_VALUE\":\"second\"},\"tela2\":{\"ECM_BODY_VALUE\":\"third\"}}");
            row = Row(call);
            Assert.Equal("1", row["count"]);
            Assert.Equal("third", row["ECM"]);
        }

        /// <summary>D1: PROESA_SCRIPT is stored as JSON only for CTI COD_PROESA_COM_SCRIPT.</summary>
        [Theory]
        [InlineData("COD_PROESA_COM_SCRIPT", "{\"pergunta\":\"1\",\"resposta\":\"sim\"}")]
        [InlineData("AVAYA", null)]
        public void ProesaScriptIsKeptForItsCti(string cti, string stored)
        {
            string call = NewCall();
            new BeldevelDB().UpdateSessionDB("agent1", "s1", cti, call, "{\"proesa\":{\"ECM_BODY_VALUE\":\"x\"},\"PROESA_SCRIPT\":{\"pergunta\":\"1\",\"resposta\":\"sim\"}}");
            // The comparison is exact, so the script must be stored as compact JSON with its keys
            // in input order. For any other CTI the column stays null.
            Assert.Equal(stored, Row(call)["script"]);
        }

        /// <summary>D1 + D2: "aboDESLOGAR" asks the dialer for the JobAccess job and logs the agent's SessionRemove.</summary>
        [Fact]
        public void AboDeslogarLoadsTheDialerJobAndRemovesTheSession()
        {
            string call = NewCall(), agent = "agent-" + call;
            // The count taken beforehand limits the comparison to jobs added by this call.
            int before = Entities.inicia.LoadedJobs.Count;
            new BeldevelDB().UpdateSessionDB(agent, "s9", "AVAYA", call, "{\"proesa\":{\"ECM_BODY_VALUE\":\"aboDESLOGAR\"}}");

            Assert.Equal(new[] { "ACCESS|2|3||" }, Entities.inicia.LoadedJobs.Skip(before));
            // The log must show the agent in brackets, then its ID, the session and the CTI.
            Assert.Contains("[" + agent + "] SessionRemove >> Login ID: " + agent + " - s9 - AVAYA", LogTests.LogText());
            Assert.Equal("aboDESLOGAR", Row(call)["ECM"]);
        }

        /// <summary>D1: JSON that does not parse is logged and writes nothing; D2: SessionAdd is logged.</summary>
        [Fact]
        public void BadJsonWritesNothingAndSessionAddIsLogged()
        {
            string call = NewCall();
            // Truncated JSON must leave no row at all for the call.
            new BeldevelDB().UpdateSessionDB("agent1", "s1", "AVAYA", call, "{\"proesa\":");
            Assert.Null(Row(call));

            new BeldevelDB().SessionAdd("agent2", "s2", "NICE", "1001");
            Assert.Contains("[agent2] SessionAdd >> Login ID [agent2-s2-NICE] Extension [1001]", LogTests.LogText());
        }

        /// <summary>A local HTTP server answering /ok (200, echoing method and body), /queued (202), /empty (204), /missing (404).</summary>
        sealed class Http : IDisposable
        {
            readonly HttpListener listener = new HttpListener();
            public readonly string Base;
            public readonly List<string> Seen = new List<string>();

            public Http()
            {
                // Binding a TcpListener to port 0 yields a free port. It is released so the
                // HttpListener can take it.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Base = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                listener.Prefixes.Add(Base + "/");
                listener.Start();
                // Serves one request at a time. Close makes GetContext throw, which ends the loop.
                Task.Run(() =>
                {
                    while (listener.IsListening)
                    {
                        HttpListenerContext c;
                        try { c = listener.GetContext(); } catch { return; }
                        string body = new StreamReader(c.Request.InputStream).ReadToEnd();
                        // Each entry holds the method, path with query, Authorization header and
                        // body, separated by spaces. A request without a header leaves two spaces
                        // in a row, as in the GET entry the first MakeRequest test expects.
                        lock (Seen) Seen.Add(c.Request.HttpMethod + " " + c.Request.Url.PathAndQuery + " " + c.Request.Headers["Authorization"] + " " + body);
                        string path = c.Request.Url.AbsolutePath;
                        // Any path starting with /ok gives 200. The other routes must match
                        // exactly, and everything else gets 404.
                        c.Response.StatusCode = path.StartsWith("/ok") ? 200 : path == "/queued" ? 202 : path == "/empty" ? 204 : 404;
                        // The body echoes the path and the request body, for example
                        // "/ok/agents:{\"a\":1}", and is empty for 204.
                        byte[] reply = System.Text.Encoding.UTF8.GetBytes(c.Response.StatusCode == 204 ? "" : path + ":" + body);
                        c.Response.OutputStream.Write(reply, 0, reply.Length);
                        c.Response.Close();
                    }
                });
            }

            public void Dispose() => listener.Close();
        }

        /// <summary>D3: GET and POST go to base + "/" + route with the bearer token and the body.</summary>
        [Fact]
        public void MakeRequestSendsGetAndPost()
        {
            using (var http = new Http())
            {
                // The route is appended to the base after a slash. Without a token no
                // Authorization header is sent.
                Assert.Equal("/ok/context/42:", BeldevelDB.MakeRequest(http.Base, "GET", "ok/context/42"));
                Assert.Equal("/ok/agents:{\"a\":1}", BeldevelDB.MakeRequest(http.Base, "POST", "ok/agents?x=1", "{\"a\":1}", "tok"));
                Assert.Equal(new[] { "GET /ok/context/42  ", "POST /ok/agents?x=1 Bearer tok {\"a\":1}" }, http.Seen);
            }
        }

        /// <summary>D3: only 200 and 202 give the body; 204, an error status and no server give "".</summary>
        [Theory]
        [InlineData("queued", "/queued:")]
        [InlineData("empty", "")]
        [InlineData("missing", "")]
        [InlineData(null, "")]
        public void MakeRequestGivesTheBodyOnlyOn200And202(string route, string expected)
        {
            using (var http = new Http())
                Assert.Equal(expected, route == null ? BeldevelDB.MakeRequest("http://127.0.0.1:1", "GET", "x") : BeldevelDB.MakeRequest(http.Base, "GET", route));
        }
    }
}
