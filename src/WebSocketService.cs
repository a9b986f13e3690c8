/*
 * Serves one WebSocket client per service instance over WCF, passing text frames to a back end
 * chosen by the connection's Instance query value. The constructor takes the callback channel,
 * session id and client address from the current OperationContext and hooks the channel's Opened
 * and Closed events. Receive treats an empty message as the opening step: it creates the CTIAvaya
 * or CTINice back end and gives it the callback, session and address. It then runs a local and a
 * web product-key check and closes the channel if either fails. Later non-empty messages go to
 * that back end's OnTextFrame. Channel_Closed or a failure in Receive tears the back end down, and
 * CreateMessage builds outgoing text frames.
 */
using VelreRa.Avaya;
using log4net.Config;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net.WebSockets;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Threading;
using System.Timers;
using System.Web;
using VelreRa.AESHelper;
using System.Net.Sockets;
using VelreRa.DB;
using Npgsql;
using System.Data.Common;
using VelreRa.Nice;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Net.Http;

namespace VelreRa
{
    public sealed class WebSocketService : MarshalByRefObject, IWebSocketService
    {
        /// <summary>
        /// Captured when the instance is constructed. Receive and the event handlers use it
        /// afterwards to reach this client's channel.
        /// </summary>
        private OperationContext operationContext = OperationContext.Current;
        /// <summary>
        /// Handed to the back end so that it can push frames to this client.
        /// </summary>
        public IWebSocketServiceCallback callback = null;
        /// <summary>
        /// Set only from the Instance query value of an empty message. While it is still null, each
        /// ToUpper call on it throws, and the surrounding catch handles the exception.
        /// </summary>
        string Instance;

        /// <summary>
        /// An instance field, so it lists only this instance's own session, not every open
        /// connection.
        /// </summary>
        public List<string> m_Sessions = new List<string>();

        /// <summary>
        /// Created in Receive only while null, so a repeated opening message with the same Instance
        /// reuses the existing back end.
        /// </summary>
        VelreRa.Avaya.VelreRaAvaya CTIAvaya;

        //Nice        
        VelreRa.Nice.NiceAgentAPI CTINice;        

        //SessionID
        string SessionID;
        /// <summary>
        /// Holds either the raw X-Forwarded-For header value, which may contain several
        /// comma-separated addresses, or the remote endpoint address.
        /// </summary>
        string ClientIP;

        [System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand, ControlDomainPolicy = true)]
        public WebSocketService()
        {
            // Any failure here is only logged at Debug level. The instance still serves calls with
            // whichever fields were set before the exception.
            try
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("WebSocketService Start", "Debug");

                InstanceContext instanceContext = operationContext.InstanceContext;

                // The duplex callback channel back to this client. The same object is later given
                // to whichever back end is created.
                callback = OperationContext.Current.GetCallbackChannel<IWebSocketServiceCallback>();

                //SessionID
                SessionID = OperationContext.Current.SessionId;

                string strSessionInfo = "SessionID: " + SessionID;

                MessageProperties mpConn = operationContext.IncomingMessageProperties;
                // Read up front but used only when no forwarded header is present.
                RemoteEndpointMessageProperty endpointProperty = mpConn[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;

                //Pegando o ip do cliente
                string clientIP = String.Empty;

                // Behind a proxy, the forwarded header names the original client. Its value is
                // taken verbatim, without splitting or parsing.
                if (mpConn.Keys.Contains(HttpRequestMessageProperty.Name))
                {
                    HttpRequestMessageProperty httpProperty = mpConn[HttpRequestMessageProperty.Name] as HttpRequestMessageProperty;
                    if (httpProperty != null && httpProperty.Headers["X-Forwarded-For"] != null)
                        clientIP = httpProperty.Headers["X-Forwarded-For"];
                }

                // Without the header, the address of the TCP peer recorded on the remote endpoint
                // is used.
                if (string.IsNullOrEmpty(clientIP))
                {
                    //Versao Local

                    clientIP = endpointProperty.Address;
                }

                strSessionInfo = strSessionInfo + " Address: " + clientIP  ;

                ClientIP = clientIP;

                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile(strSessionInfo, "Debug");

                //Guardando o contexto
                operationContext = OperationContext.Current;

                // Both handlers are removed again in Channel_Closed for a known back end and in
                // Receive's catch. After the catch has run, Channel_Closed no longer fires for
                // this instance.
                operationContext.Channel.Opened += Channel_Opened;
                operationContext.Channel.Closed += Channel_Closed;

                // Adds the session, then logs every entry. Because the list belongs to this
                // instance, that is normally just this session.
                m_Sessions.Add(SessionID);

                foreach (string sessionID in m_Sessions)
                {
                    VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("[" + sessionID + "] Add Session >>", "Debug");
                }
            }
            catch (Exception e)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("WebSocketServiceErr " + e.Message, "Debug");
            }
        }

        void Channel_Opened(object sender, EventArgs ars)
        {
          
            VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("[" + SessionID + "] Channel_Opened >>", "Debug");

        }

        /// <summary>
        /// Runs when the client's channel closes. It removes the session, then releases whichever
        /// back end Instance names. CTIAvaya is released after a two-second wait. CTINice is
        /// released by clearing isRunning and unregistering, then a one-second wait and a forced
        /// full collection. If Instance is still null, the NullReferenceException lands in the
        /// catch and is logged as Error.
        /// </summary>
        void Channel_Closed(object sender, EventArgs ars)
        {
            VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("[" + SessionID + "] Channel_Closed >>", "Debug");

            try
            {
                m_Sessions.Remove(SessionID);

                foreach (string sessionID in m_Sessions)
                {
                    VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("[" + sessionID + "] Remove Session >>", "Debug");
                }

                if (Instance.ToUpper() == "AVAYA")
                {
                    Thread.Sleep(2000);

                    operationContext.Channel.Opened -= Channel_Opened;
                    operationContext.Channel.Closed -= Channel_Closed;

                    CTIAvaya.VelreRaUnAvaya();
                    CTIAvaya = null;

                }

                if (Instance.ToUpper() == "NICE")
                {
                    CTINice.isRunning = false;        
                             
                    CTINice.UnNiceAgentAPI();

                    Thread.Sleep(1000);

                    operationContext.Channel.Opened -= Channel_Opened;
                    operationContext.Channel.Closed -= Channel_Closed;

                    // Collect, wait for finalizers, then collect again, so objects freed by
                    // finalizers are reclaimed in the second pass.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();

                }
            }
            catch (Exception e)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("[" + SessionID + "] Channel_ClosedErr " + e.Message, "Error");
            }
        }

        /// <summary>
        /// WCF calls this for each incoming message on the channel. An empty body is the opening
        /// message, and a non-empty body is a text frame for the current back end. A null message
        /// throws before the try, so it skips the teardown in the catch.
        /// </summary>
        public void Receive(Message message)
        {
            if (message == null)
            {
                throw new ArgumentNullException("message");
            }
        
            try
            {
                // If the WebSocket property is missing or has another type, an exception follows
                // here or on the next line, and the catch tears the session down.
                WebSocketMessageProperty prop = (WebSocketMessageProperty)message.Properties["WebSocketMessageProperty"];
                
                WebSocketContext context = prop.WebSocketContext;
                // Instance is read from this query string. For example, "?Instance=nice" gives
                // "nice", which the code matches as "NICE" after ToUpper.
                NameValueCollection queryString = HttpUtility.ParseQueryString(context.RequestUri.Query);

                string instance = String.Empty;

                //Texto
                String origin = context.Origin;
                String reqHostName = context.RequestUri.PathAndQuery;

                string inputContent = String.Empty;

                //Verificaçao se existe a mensagem
                if (!message.IsEmpty)
                {
                    //Recebido por parametro
                    byte[] body = message.GetBody<byte[]>();

                    //Converte o byte[] em string
                    inputContent = Encoding.UTF8.GetString(body);

                }

                string str = null;

                // Empty content selects the opening path. Instance is updated only here, so
                // non-empty frames always use the value from the last empty message.
                if (string.IsNullOrEmpty(inputContent))
                {
                    str = "Opening connection from Instance ";

                    if(!String.IsNullOrEmpty(queryString["Instance"]))
                      {
                        str = str + queryString["Instance"];
                          Instance = queryString["Instance"];

                          // The null check makes a repeated opening message with the same Instance
                          // a no-op for back-end creation.
                          if (Instance.ToUpper() == "AVAYA" && CTIAvaya == null)
                          {
                              CTIAvaya = new VelreRa.Avaya.VelreRaAvaya();

                              CTIAvaya.callback = this.callback;

                              //Session
                              CTIAvaya.SessionID = SessionID;
                              CTIAvaya.ClientIP = ClientIP;


                              CTIAvaya.OnTextFrame(inputContent); //Teste para ver se conecxão está ativa

                              //Product Key Verificação - Local
                              if (!VelreRaLog.BeldevelCTIServiceLog.Productkey.isProducKeyValid(VelreRa.Properties.Settings.Default.ProductKey))
                              {
                                  // A failed local check closes the channel, which raises
                                  // Channel_Closed and releases CTIAvaya. The web check is then
                                  // skipped.
                                  VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("Invalid Product Key (local)", "Error");
                                  operationContext.Channel.Close();
                              }
                              else
                              {
                                  // Product Key Verificação - Web
                                  VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("Product Key Verify (web)", "Debug");

                                  string productkeydecrypted = AESHelper.AESHelper.DecryptString(VelreRa.Properties.Settings.Default.ProductKey);
                                  bool retProdKey = VelreRa.DB.BeldevelDB.LicenseInfo(VelreRa.Properties.Settings.Default.ProductKey, SessionID + "|" + ClientIP);
                                  if (retProdKey == false)
                                  {
                                      VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("Invalid Product Key (web)", "Error");
                                      operationContext.Channel.Close();
                                  }
                              }
                                             
                          }
                          // Repeats the CTIAvaya sequence step for step, using the CTINice back
                          // end.
                          if (Instance.ToUpper() == "NICE" && CTINice == null)
                          {

                              CTINice = new VelreRa.Nice.NiceAgentAPI();
                              CTINice.callback = this.callback;
                              //Session
                              CTINice.SessionID = SessionID;                              
                              CTINice.ClientIP = ClientIP;

                              CTINice.OnTextFrame(inputContent); //Teste para ver se conecxão está ativa                              

                              //Product Key Verificação - Local
                              if (!VelreRaLog.BeldevelCTIServiceLog.Productkey.isProducKeyValid(VelreRa.Properties.Settings.Default.ProductKey))
                              {
                                  VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("Invalid Product Key (local)", "Error");
                                  operationContext.Channel.Close();
                              }
                              else
                              {
                                  // Product Key Verificação - Web
                                  VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("Product Key Verify (web)", "Debug");

                                  string productkeydecrypted = AESHelper.AESHelper.DecryptString(VelreRa.Properties.Settings.Default.ProductKey);
                                  bool retProdKey = VelreRa.DB.BeldevelDB.LicenseInfo(VelreRa.Properties.Settings.Default.ProductKey, SessionID + "|" + ClientIP);
                                  if (retProdKey == false)
                                  {
                                      VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("Invalid Product Key (web)", "Error");
                                      operationContext.Channel.Close();
                                  }
                              }


                          }
                      }
                }
                else
                {
        
                    //Mensagem recebida
                    //Avaya
                    if (Instance.ToUpper() == "AVAYA")
                    {
                        // Non-empty frames go to the back end named by the current Instance. An
                        // Instance that matches neither name drops the frame without any action,
                        // and a null Instance throws into the catch.
                        CTIAvaya.OnTextFrame(inputContent);
                    }

                    //NICE
                    if (Instance.ToUpper() == "NICE")
                    {
                        CTINice.OnTextFrame(inputContent);
                    }

                }
               
                
            }
            catch (Exception e)
            {
              
               // Errors are logged at Debug level, not Error, and the channel itself is not closed
               // here.
               VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("ReceiveErr [" + e.Message + "]", "Debug");
               
                //Limpa
                operationContext.Channel.Opened -= Channel_Opened;
                operationContext.Channel.Closed -= Channel_Closed;

                // Channel_Closed is detached above, so the back end is released here.
                if (Instance != null && Instance.ToUpper() == "AVAYA" && CTIAvaya != null)
                {
                    CTIAvaya.VelreRaUnAvaya();
                    CTIAvaya = null;
                }
                if (Instance != null && Instance.ToUpper() == "NICE" && CTINice != null)
                {                    
                    CTINice.isRunning = false;
                    CTINice.UnNiceAgentAPI();
                    CTINice = null;
                }

                // The same double collection as in Channel_Closed, run after the back end has been
                // released.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
        }

        /// <summary>
        /// Wraps content as UTF-8 bytes in a raw byte-stream message and tags it as a WebSocket
        /// text frame, so the transport sends text rather than binary. It returns null on any
        /// failure (for example, null content makes GetBytes throw), so callers must check the
        /// result before sending.
        /// </summary>
        public Message CreateMessage(string content)
        {
            try
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("CreateMessage", "Debug");

                Message msg = ByteStreamMessage.CreateMessage(new ArraySegment<byte>(Encoding.UTF8.GetBytes(content)));
                msg.Properties["WebSocketMessageProperty"] = new WebSocketMessageProperty()
                {
                    MessageType = WebSocketMessageType.Text
                };

                return msg;
            }
            catch (Exception e)
            {
                VelreRaLog.BeldevelCTIServiceLog.LogWS.LogMessageToFile("CreateMessageErr [" + e.Message + "]", "Debug");
                return null;
            }
        }

    }
}
