/*
 * Writes call session data, received as JSON, into the proesa table of a PostgreSQL database, and
 * also offers license checks and a plain HTTP request helper. The connection settings are static
 * fields read once from application settings, with the password decrypted. They make up the
 * connection string that both the constructor and UpdateSessionDB use. UpdateSessionDB walks each
 * top-level JSON entry and builds an INSERT ... ON CONFLICT upsert keyed on Call_ID, with
 * parameters bound through CreateCommand. It then calls cleanDB to dispose the instance
 * connection. SessionAdd and SessionRemove only write log entries, and the static license and HTTP
 * methods share no state with the database code.
 */
using VelreRa.AESHelper;
using VelreRa.MODEL;
using VelreRa.Properties;
using static VelreRa.VelreRaLog;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Npgsql;
using NpgsqlTypes;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Net;
using System.Data;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Text;
using System.Net.Http.Headers;
using System.Net.Security;

namespace VelreRa.DB
{
    public partial class BeldevelDB
    {
        /// <summary>
        /// Static initializers run once per type. An exception from DecryptConnectionString
        /// therefore surfaces as a type initialization error the first time the class is used.
        /// </summary>
        private static string serverName = VelreRa.Properties.Settings.Default.HOSTDB;
        /// <summary>
        /// The port is fixed here rather than read from settings; 5432 is the standard PostgreSQL
        /// port.
        /// </summary>
        private static string port = "5432";
        private static string userName = VelreRa.Properties.Settings.Default.USERDB;
        private static string password = AESHelper.AESHelper.DecryptConnectionString(VelreRa.Properties.Settings.Default.PWDB);
        private static string databaseName = VelreRa.Properties.Settings.Default.DB;
        /// <summary>
        /// Instance connection built in the constructor. Inside UpdateSessionDB a local variable of
        /// the same name shadows it, and cleanDB disposes this field, not that local.
        /// </summary>
        private NpgsqlConnection conn;
        /// <summary>
        /// With Pooling=false, each Open makes a new physical connection and each Dispose closes
        /// it, so every UpdateSessionDB call does a full connect to the server.
        /// </summary>
        private string connString = string.Format("Server={0};Port={1};User Id={2};Password={3};Database={4};Pooling=false;",
            serverName, port, userName, password, databaseName);
        /// <summary>
        /// Only creates the connection object; nothing is opened until UpdateSessionDB runs.
        /// </summary>
        public BeldevelDB()
        {
            // Montando a string de Conexão
            conn = new NpgsqlConnection(connString);
        }
        /// <summary>
        /// Writes a Debug log entry for an agent login; no database work is done.
        /// </summary>
        public void SessionAdd(string AgentID, string sessionID, string CTI, string Extension)
        {
            // If the logger throws, the catch calls the same logger again, so a second failure
            // propagates to the caller.
            try 
            {
                BeldevelCTIServiceLog.LogWS.LogMessageToFile("[" + AgentID + "] SessionAdd >> Login ID [" + AgentID + "-" + sessionID + "-" + CTI + "] Extension [" + Extension + "]", "Debug");
            }
            catch (Exception sessionaddErr)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("[" + AgentID + "] SessionAddErr >> Login ID: " + AgentID + " - " + sessionID + " - " + CTI + sessionaddErr.Message, "Debug");
            }
        }

        /// <summary>
        /// Logs an agent logout; UpdateSessionDB calls it when the ECM_BODY_VALUE column carries
        /// the logout marker.
        /// </summary>
        public void SessionRemove(string AgentID, string sessionID, string CTI)
        {
            try 
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("[" + AgentID + "] SessionRemove >> Login ID: " + AgentID + " - " + sessionID + " - " + CTI, "Debug");
            }
            catch (Exception sessionremoveErr)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("[" + AgentID + "] SessionRemoveErr >> Login ID: " + AgentID + " - " + sessionID + " - " + CTI + " " + sessionremoveErr.Message, "Debug");
            }
        }

        public void UpdateSessionDB(string AgentID, string sessionID, string CTI, string Call_ID, string input)
        {
            try
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("UpdateSessionDB >> Login ID: " + AgentID + " - " + sessionID + " - " + CTI + " " + input, "Debug");

                // Local connection that shadows the field. It is opened on the first non-script
                // entry, reused for later entries, and closed by the using block.
                using (var conn = new NpgsqlConnection(connString))
                {
                    dynamic data;

                    try
                    {
                        ExpandoObjectConverter converter = new ExpandoObjectConverter();
                        // ExpandoObjectConverter turns nested objects into ExpandoObject, so each
                        // top-level value can be walked as key/value pairs. A top-level value that
                        // is not an object makes the inner foreach throw. The insertErr handler
                        // then logs it, and the remaining entries are not processed.
                        data = JsonConvert.DeserializeObject<ExpandoObject>(input, converter);

                        foreach (KeyValuePair<string, dynamic> entity in data)
                        {
                            // ToUpper makes the PROESA_SCRIPT test case-insensitive; that entry
                            // only reaches the else branch below.
                            if (entity.Key.ToUpper() != "PROESA_SCRIPT")
                            {
                                dynamic colunas = entity.Value;
                                string cols = "INSERT INTO proesa (";
                                string vals = " VALUES ( ";
                                string valsup = " ON CONFLICT ( \"Call_ID\" ) DO UPDATE SET ";
                                string sql;
                                List<string> values = new List<string>();

                                // Opening inside the loop means input that holds only a script
                                // entry never opens this connection.
                                if (conn.State != ConnectionState.Open) conn.Open();

                                NpgsqlCommand command;

                                // Each placeholder is named after the count of values so far, so
                                // @pN always matches values[N] when CreateCommand binds by
                                // position.
                                foreach (KeyValuePair<string, dynamic> col in colunas)
                                {
                                    // Doubling embedded quotes keeps a key as one quoted
                                    // identifier, e.g. a"b becomes "a""b". Because the name is
                                    // quoted, it must match the proesa column name exactly,
                                    // including case.
                                    string colName = col.Key.Replace("\"", "\"\"");

                                    cols += "\"" + colName + "\"" + ",";

                                    // When ECM_BODY_VALUE holds the logout marker, the method
                                    // pauses one second, calls LoadJobEx on Entities.inicia with
                                    // the JobAccess setting, and logs the logout through
                                    // SessionRemove. The return value r is not checked, and the
                                    // column is still written like any other.
                                    if (col.Key == "ECM_BODY_VALUE" && col.Value.ToString() == "aboDESLOGAR") //COMPLETEWORK POP-UP DESLOGAR MENSAGEM (Se clicar em fechar, já vai desconectar e cair na tela de login)
                                    {
                                        Thread.Sleep(1000);
                                        var srv = Entities.inicia;
                                        int r = srv.LoadJobEx(VelreRa.Properties.Settings.Default.JobAccess, 2, 3, "", "");
                                        SessionRemove(AgentID, sessionID, CTI);
                                    }

                                    // Nested objects are stored as JSON text and everything else
                                    // through ToString, so a number 2 becomes "2" and a boolean
                                    // true becomes "True". A JSON null value makes ToString throw,
                                    // which ends in the insertErr handler.
                                    string valColumn = col.Value is ExpandoObject ? JsonConvert.SerializeObject(col.Value) : col.Value.ToString();
                                    string paramName = "@p" + values.Count;
                                    values.Add(valColumn);
                                    vals += paramName + ",";

                                    // Call_ID is the conflict key, so it is left out of the SET
                                    // list; every other supplied column is overwritten on
                                    // conflict.
                                    if (col.Key.ToUpper() != "CALL_ID") valsup += "\"" + colName + "\"" + "=" + paramName + ",";
                                }

                                cols = cols.TrimEnd(',');
                                vals = vals.TrimEnd(',');

                                // The to_date/to_char round trip keeps the dd-MM-yyyy text, so
                                // Date holds the UTC calendar day as text. Time gets the database
                                // clock shifted back one hour, and DateHour gets the unshifted
                                // clock.
                                valsup += "\"Date\" = to_char(to_date('" + DateTime.UtcNow.ToString("dd-MM-yyyy") + "', 'dd-MM-yyyy'), 'dd-MM-yyyy'),";
                                valsup += "\"Time\" = NOW() - '1 hour'::interval,";
                                valsup += "\"DateHour\" = NOW()";

                                // The same three generated values go on the insert side, so new
                                // rows and updated rows get identical Date, Time and DateHour.
                                cols += ", \"Date\"";
                                vals += ", to_char(to_date('" + DateTime.UtcNow.ToString("dd-MM-yyyy") + "', 'dd-MM-yyyy'), 'dd-MM-yyyy')";

                                cols += ", \"Time\"";
                                vals += ", NOW() - '1 hour'::interval";

                                cols += ", \"DateHour\"";
                                vals += ", NOW()";

                                cols += ", \"CTI\"";

                                // CTI and Call_ID are bound last, which keeps Call_ID as the final
                                // element of values; the retry below relies on that.
                                vals += ", @p" + values.Count;
                                values.Add(CTI);
                                vals += ", @p" + values.Count;
                                values.Add(Call_ID);

                                cols += ", \"Call_ID\") ";
                                vals += ")";

                                // ON CONFLICT ("Call_ID") needs a unique constraint or index on
                                // that column in proesa; without one, PostgreSQL rejects the
                                // statement.
                                sql = cols + vals + valsup;

                                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("UpdateDB.input " + input, "Debug");
                                
                                command = CreateCommand(sql, conn, values);

                                try
                                {
                                    command.ExecuteNonQuery();
                                }
                                catch (Exception ex)
                                {
                                    // On a failed execution, Call_ID is round-tripped through
                                    // UTF-8 bytes and the result replaces the last parameter. The
                                    // same SQL text is then rebuilt into a new command and run
                                    // once more. An exception from this retry goes to the
                                    // insertErr handler.
                                    BeldevelCTIServiceLog.LogWS.LogMessageToFile("[" + AgentID + "] UpdateSessionDB insert " + ex.Message, "Debug");
                                    var encoding = Encoding.GetEncoding("UTF-8");
                                    byte[] arrValue = encoding.GetBytes(Call_ID);
                                    Call_ID = Encoding.UTF8.GetString(arrValue, 0, arrValue.Length);
                                    values[values.Count - 1] = Call_ID;
                                    
                                    sql = cols + vals + valsup;

                                    command = CreateCommand(sql, conn, values);
                                    command.ExecuteNonQuery();
                                }

                                command.Dispose();
                            }
                            else if (CTI == "COD_PROESA_COM_SCRIPT") //apagar a tag "Script" do Jsonsql
                            {
                                // The script entry is written only when CTI equals
                                // COD_PROESA_COM_SCRIPT and is skipped otherwise. Its whole value
                                // is serialized to JSON, whatever its type.
                                string script_json = JsonConvert.SerializeObject(entity.Value);

                                // Separate connection for the script upsert, independent of the
                                // one opened on demand above.
                                using (var connp = new NpgsqlConnection(connString))
                                {
                                    connp.Open();

                                    List<string> values = new List<string>();
                                    string cols = "INSERT INTO proesa (";
                                    string vals = " VALUES ( ";
                                    string valsup = " ON CONFLICT ( \"Call_ID\") DO UPDATE SET ";

                                    // PROESA_SCRIPT is not quoted here, so PostgreSQL folds it to
                                    // lowercase proesa_script, unlike the quoted column names in
                                    // the other branch.
                                    cols += "PROESA_SCRIPT ";

                                    // The script JSON is @p0 and is used in both VALUES and SET;
                                    // CTI becomes @p1 and Call_ID @p2.
                                    vals += "@p" + values.Count;

                                    valsup += "PROESA_SCRIPT=" + "@p" + values.Count + ",";
                                    values.Add(script_json);

                                    cols = cols.TrimEnd(',');
                                    vals = vals.TrimEnd(',');

                                    valsup += "\"Date\" = to_char(to_date('" + DateTime.UtcNow.ToString("dd-MM-yyyy") + "', 'dd-MM-yyyy'), 'dd-MM-yyyy'),";
                                    valsup += "\"Time\" = NOW() - '1 hour'::interval,";
                                    valsup += "\"DateHour\" = NOW()";

                                    cols += ", \"Date\"";
                                    vals += ", to_char(to_date('" + DateTime.UtcNow.ToString("dd-MM-yyyy") + "', 'dd-MM-yyyy'), 'dd-MM-yyyy')";

                                    cols += ", \"Time\"";
                                    vals += ", NOW() - '1 hour'::interval";

                                    cols += ", \"DateHour\"";
                                    vals += ", NOW()";

                                    cols += ", \"CTI\"";
                                    vals += ", @p" + values.Count;
                                    values.Add(CTI);

                                    vals += ", @p" + values.Count;
                                    values.Add(Call_ID);
                                    cols += ", \"Call_ID\") ";

                                    vals += ")";

                                    string sql = cols + vals + valsup;

                                    var command = CreateCommand(sql, connp, values);
                                    // This branch has no retry; an exception goes straight to the
                                    // insertErr handler and stops the remaining entries.
                                    command.ExecuteNonQuery();
                                    command.Dispose();
                                }
                            }
                        }
                    }
                    catch (Exception insertErr)
                    {
                        // Logs the full exception text, including the stack trace, and lets
                        // execution continue on to cleanDB.
                        BeldevelCTIServiceLog.LogWS.LogMessageToFile(insertErr.ToString(), "Debug");
                    }

                    // Runs whether or not an entry failed. The local connection is closed
                    // separately when the using block ends.
                    cleanDB();
                }
            }
            catch (Exception updatedbErr)
            {
                // Catches failures outside the entry loop, such as from the first log call or from
                // cleanDB.
                BeldevelCTIServiceLog.LogWS.LogMessageToFile("[" + AgentID + "] UpdateSessionDBErr >> Login ID: " + AgentID + " - " + sessionID + " - " + CTI + " " + updatedbErr.Message, "Debug");
            }
        }

        /// <summary>
        /// Releases the instance's own connection.
        /// </summary>
        private void cleanDB()
        {
            // UpdateSessionDB calls this at the end of each call, so the field is disposed after
            // the first UpdateSessionDB on an instance.
            conn.Dispose();
        }

        private static NpgsqlCommand CreateCommand(string sql, NpgsqlConnection connection, List<string> values)
        {
            NpgsqlCommand command = new NpgsqlCommand(sql, connection);
            for (int i = 0; i < values.Count; i++)
            {
                command.Parameters.Add(new NpgsqlParameter("p" + i, NpgsqlDbType.Unknown) { Value = (object)values[i] ?? DBNull.Value });
            }
            return command;
        }

        /// <summary>
        /// Posts the license key and an encrypted access token as JSON to the licensing service,
        /// using a client certificate and an optional proxy. It returns true when the response body
        /// contains the text true.
        /// </summary>
        [Obsolete]
        public static bool LicenseInfo_v1(string strProductKey, string content)
        {
            VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("LicenseInfo>>" + strProductKey, "Debug");
            bool ok = false;
            try
            {
                String AccessToken = "";
                if (!string.IsNullOrEmpty(content))
                {
                    // Empty or null content leaves Access as an empty string in the request body.
                    AccessToken = VelreRa.AESHelper.AESHelper.EncryptString(content);
                }
                // ServicePointManager.SecurityProtocol is process-wide, so this setting applies to
                // every later ServicePointManager-based connection in the process.
                ServicePointManager.SecurityProtocol =
                            System.Net.SecurityProtocolType.Ssl3 |
                            System.Net.SecurityProtocolType.Tls |
                            System.Net.SecurityProtocolType.Tls11 |
                            System.Net.SecurityProtocolType.Tls12;

                RestClient client = new RestClient("https://licensing.example/BeldevelAPI/api/LicenseInfo");
                var proxyIP = VelreRa.Properties.Settings.Default.ProxyIP;
                var proxyPort = VelreRa.Properties.Settings.Default.ProxyPort;
                // The proxy is used only when ProxyIP is set, with ProxyPort as its port.
                if (!string.IsNullOrEmpty(proxyIP))
                {
                    client.Proxy = new System.Net.WebProxy(proxyIP, proxyPort);
                }
                client.Timeout = -1;
                // The certificate file is the application's physical path joined with the file
                // name from settings, and its password is decrypted from settings. MachineKeySet
                // with PersistKeySet puts the private key in the machine key store and keeps it
                // there after the object is released.
                string ProductKeyCertificatePath = System.Web.Hosting.HostingEnvironment.ApplicationPhysicalPath;
                string ProductKeyCertificateName = ProductKeyCertificatePath + VelreRa.Properties.Settings.Default.LoadContactCertificate ;
                string ProductKeyCertificatePass = VelreRa.AESHelper.AESHelper.DecryptString(VelreRa.Properties.Settings.Default.LoadContactCertificatePassword);
                X509Certificate2 certificate = new X509Certificate2(ProductKeyCertificateName, ProductKeyCertificatePass, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);

                // Create and populate a certificate collection.
                X509CertificateCollection certCollection = new X509CertificateCollection { certificate };

                // Add the collection to the client.
                client.ClientCertificates = certCollection;
                var request = new RestRequest(Method.POST);
                request.AddHeader("Content-Type", "application/json");
                // The body is assembled by concatenation into {"License": key, "Access": token}.
                request.AddParameter("application/json", "{\r\n    \"License\":\"" + strProductKey + "\"," +
                   "\r\n    \"Access\":\"" + AccessToken + "\"" +
                   "\r\n}", ParameterType.RequestBody);
                IRestResponse response = client.Execute(request);
                string strResponse = response.Content;
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("LicenseInfo [" + strResponse + "] StatusCode ["+ response.StatusCode.ToString() +"]", "Debug");
                // The match is case-sensitive and can be anywhere in the body, e.g.
                // {"valid":true}. An empty body, or one containing only "True", leaves ok false. A
                // null Content throws, is caught, and returns false.
                if (strResponse.IndexOf("true") >= 0)
                {
                    ok = true;
                }
            }
            catch (Exception ex)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("LicenseInfo " + ex.Message.ToString(), "Debug");
            }
            VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("LicenseInfo <<" + ok.ToString(), "Debug");
            return ok;
        }
        /// <summary>
        /// Builds the access token and a JSON text but sends no request. The result is true unless
        /// EncryptString throws; in that case the error is logged and false is returned.
        /// </summary>
        public static bool LicenseInfo(string strProductKey, string content)
        {
            VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("LicenseInfo>>" + strProductKey, "Debug");
            bool ok = false;
            try
            {
                String AccessToken = "";
                if (!string.IsNullOrEmpty(content))
                {
                    AccessToken = VelreRa.AESHelper.AESHelper.EncryptString(content);
                }
                ExpandoObjectConverter converter = new ExpandoObjectConverter();
                string strResponse = "{\r\n  \"License\": \"" + strProductKey + "\",\r\n  \"Access\": \"" + AccessToken + "\"\r\n}";
                ok = true;
            }
            catch (Exception ex)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("LicenseInfo" + ex.Message.ToString(), "Debug");
            }
            VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("LicenseInfo <<" + ok.ToString(), "Debug");
            return ok;
        }

        /// <summary>
        /// Sends one HTTP request and blocks until it completes. For 200 or 202 it returns the body
        /// text, and for 204 an empty string. Any other status or any exception logs an Error entry
        /// and also returns an empty string, so callers cannot tell that case apart from an empty
        /// success.
        /// </summary>
        public static String MakeRequest(string _apiBaseUri, string httpMethod, string route, string postParams = null, string token = null)
        {
            ServicePointManager.SecurityProtocol =
                                    System.Net.SecurityProtocolType.Ssl3 |
                                    System.Net.SecurityProtocolType.Tls |
                                    System.Net.SecurityProtocolType.Tls11 |
                                    System.Net.SecurityProtocolType.Tls12;

            string returnValue = "";
            HttpClient client = null;
            HttpResponseMessage task = null;
            try
            {
                // When ProxyIP is set, the client is rebuilt around a handler whose proxy is
                // ProxyIP:ProxyPort. Its false argument turns off bypassing the proxy for local
                // addresses.
                client = new HttpClient();
                var handler = new HttpClientHandler();
                // No timeout: the call waits until the server answers or the connection fails.
                client.Timeout = Timeout.InfiniteTimeSpan;
                if (!string.IsNullOrEmpty(VelreRa.Properties.Settings.Default.ProxyIP))
                {
                    handler = new HttpClientHandler
                    {
                        Proxy = new WebProxy(
                            string.Format("{0}:{1}", VelreRa.Properties.Settings.Default.ProxyIP,
                                VelreRa.Properties.Settings.Default.ProxyPort),
                            false),
                        PreAuthenticate = true,
                        UseDefaultCredentials = false
                    };
                    client = new HttpClient(handler);
                }

                client.DefaultRequestHeaders.Accept.Clear();
                // Base and route are joined with one slash, so a base ending in "/" gives a double
                // slash.
                var message = new HttpRequestMessage(new HttpMethod(httpMethod), _apiBaseUri + "/" + route);
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                // A body is attached only for non-empty postParams, sent as UTF-8 JSON; the token,
                // if given, goes in a Bearer Authorization header.
                if (!string.IsNullOrEmpty(postParams)) message.Content = new StringContent(postParams, Encoding.UTF8, "application/json");
                if (!string.IsNullOrEmpty(token)) message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                // .Result blocks the calling thread, and a failure arrives wrapped in an
                // AggregateException, whose Message is what the catch logs.
                task = client.SendAsync(message).Result;

                if ((task.StatusCode != HttpStatusCode.OK) && task.StatusCode != HttpStatusCode.Accepted && task.StatusCode != HttpStatusCode.NoContent)
                {
                    VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("MakeRequest route [" + route + "] StatusCode [" + task.StatusCode.ToString() + "] [" + task.ReasonPhrase + "]", "Error");
                }
                else
                {
                    // A 204 response has no body to read, so returnValue stays empty.
                    if (task.StatusCode != HttpStatusCode.NoContent)
                    {
                        string result = task.Content.ReadAsStringAsync().Result;
                        returnValue = result;
                    }
                }
            }
            catch (Exception ex)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("MakeRequest [" + route + "]" + ex.Message, "Error");
            }
            finally
            {
                // Disposing in finally releases the response and client on both the success and
                // the error paths.
                task?.Dispose();
                client?.Dispose();
            }
            return returnValue;
        }

        /// <summary>
        /// Reads a license list over HTTP and deserializes it with System.Text.Json, including
        /// fields. It sets ok when a license key matches strProductKey and its Valida date lies
        /// after the local current time.
        /// </summary>
        [Obsolete]
        public static bool LicenseInfo_old(string strProductKey, string content)
        {
            VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("LicenseInfo>>" + strProductKey, "Debug");
            bool ok = false;
            try
            {
                var client = new RestClient("https://licensing.example/identity/licenseinfo.json");
                client.Timeout = -1;
                var request = new RestRequest(Method.GET);
                request.AddHeader("Cookie", "identityext=<IDENTITY_COOKIE>");
                IRestResponse response = client.Execute(request);
                Console.WriteLine(response.Content);
                var options = new System.Text.Json.JsonSerializerOptions
                {
                    IncludeFields = true,
                };
                string strResponse = response.Content.ToString();
                ProductKeyInfo productKeyInfo = System.Text.Json.JsonSerializer.Deserialize<ProductKeyInfo>(strResponse, options);
                string sbProductKey = "";


                // A null ProductKeys list throws here; the catch logs it and false is returned.
                foreach (ProductKeys prdk in productKeyInfo.ProductKeys)
                {
                    ProductKeyLicense licenses = System.Text.Json.JsonSerializer.Deserialize<ProductKeyLicense>(strProductKey, options);
                    sbProductKey = licenses.Key.ToString();
                    if (sbProductKey.IndexOf(strProductKey) > 0)
                    {
                        VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("LicenseInfo " + strProductKey, "Debug");
                        DateTime expiration;
                        string Datevalid = licenses.Valida.ToString();
                        // Valida is read strictly as yyyy-MM-dd in invariant culture. If parsing
                        // fails, expiration stays DateTime.MinValue, so the comparison below is
                        // false.
                        bool parsed = DateTime.TryParseExact(Datevalid, "yyyy-MM-dd",
                                                      System.Globalization.CultureInfo.InvariantCulture,
                                                      System.Globalization.DateTimeStyles.None,
                                                      out expiration);
                        if (expiration > DateTime.Now)
                        {
                            ok = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("LicenseInfo" + ex.Message.ToString(), "Debug");
            }
            VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("LicenseInfo <<" + ok.ToString(), "Debug");
            return ok;
        }
    }
}
