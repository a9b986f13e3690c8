// Stands in for IIS + WCF's WebSocket transport (customBinding webSocket in Web.config), which
// Mono lacks: accepts WebSocket connections and serves each with the project's own
// VelreRa.WebSocketService, in the same process as the AES and CXone stand-ins the back ends reach.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Threading;
using VelreRa;

namespace VelreRaHost
{
    public static class Program
    {
        /// <summary>Host.exe [address] [port]; serves until stopped (Ctrl+C / SIGTERM).</summary>
        public static void Main(string[] args)
        {
            string address = args.Length > 0 ? args[0] : "127.0.0.1";
            int port = args.Length > 1 ? int.Parse(args[1]) : 8090;
            Avaya.ApplicationEnablement.DMCC.AesStandIn.Start(4721);
            NiceStandIn.CxoneStandIn.Start("http://127.0.0.1:8085/");
            Listen(address, port);
            Console.WriteLine("VelreRa.WebSocketService listening on ws://" + address + ":" + port + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Starts accepting connections; Stop() on the listener ends it.</summary>
        public static TcpListener Listen(string address, int port)
        {
            var listener = new TcpListener(IPAddress.Parse(address), port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = listener.AcceptTcpClient(); }
                    catch (Exception) { return; } // listener stopped
                    new Thread(new Connection(client).Run) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return listener;
        }
    }

    /// <summary>
    /// One client connection: the channel WCF hands the service (OperationContext.Channel) and the
    /// callback it returns from GetCallbackChannel.
    /// </summary>
    class Connection : CommunicationObject, IContextChannel, IWebSocketServiceCallback
    {
        static int count;
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
        readonly TcpClient client;
        readonly object sendLock = new object();
        WebSocket socket;

        public Connection(TcpClient client) { this.client = client; }

        public void Run()
        {
            try
            {
                // RFC 6455 opening handshake
                client.ReceiveTimeout = 10000;
                Stream stream = client.GetStream();
                string[] requestLine = ReadLine(stream).Split(' ');
                var headers = new WebHeaderCollection();
                for (string line; (line = ReadLine(stream)) != "";) headers.Add(line);
                string key = headers["Sec-WebSocket-Key"];
                // Only a Sec-WebSocket-Key and a two-part request line are checked here. An RFC
                // 6455 server also checks the GET method, the Upgrade header and
                // Sec-WebSocket-Version, and may negotiate a subprotocol; this stub does none of
                // that.
                if (key == null || requestLine.Length < 2)
                {
                    Write(stream, "HTTP/1.1 400 Bad Request\r\nConnection: close\r\n\r\n");
                    return;
                }
                string accept = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                Write(stream, "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
                client.ReceiveTimeout = 0;
                socket = WebSocketProtocol.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30));

                // What WCF sets up before it calls the service: the operation context of this
                // channel, with the incoming message's client address and request headers.
                var remote = (IPEndPoint)client.Client.RemoteEndPoint;
                var context = new Context(new Uri("ws://" + (headers["Host"] ?? "127.0.0.1") + requestLine[1]), headers, socket);
                Message incoming = Message.CreateMessage(MessageVersion.None, null);
                incoming.Properties[RemoteEndpointMessageProperty.Name] = new RemoteEndpointMessageProperty(remote.Address.ToString(), remote.Port);
                var http = new HttpRequestMessageProperty { Method = requestLine[0], QueryString = context.RequestUri.Query.TrimStart('?') };
                http.Headers.Add(headers);
                incoming.Properties[HttpRequestMessageProperty.Name] = http;
                Open();
                OperationContext.Current = new OperationContext(this);
                typeof(OperationContext).GetProperty("IncomingMessage", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(OperationContext.Current, incoming);

                // createNotificationOnConnection: an empty message first, then one per frame.
                var service = new WebSocketService();
                service.Receive(Frame(null, context));
                var buffer = new byte[8192];
                var data = new MemoryStream();
                while (socket.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult result = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).GetAwaiter().GetResult();
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    data.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage) continue;
                    service.Receive(Frame(data.ToArray(), context));
                    data.SetLength(0);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("[" + SessionId + "] connection ended: " + e.Message);
            }
            finally
            {
                if (State == CommunicationState.Opened) Close(); // raises Closed when the client went first
                client.Close();
            }
        }

        static Message Frame(byte[] body, Context context)
        {
            Message message = body == null ? Message.CreateMessage(MessageVersion.None, null) : Message.CreateMessage(MessageVersion.None, null, body);
            // Every frame is tagged as Text, binary frames included, whereas WCF's WebSocket
            // transport sets WebSocketMessageProperty.MessageType to the type of the frame
            // actually received.
            message.Properties[WebSocketMessageProperty.Name] = new WebSocketMessageProperty { MessageType = WebSocketMessageType.Text, WebSocketContext = context };
            return message;
        }

        static string ReadLine(Stream stream)
        {
            var line = new StringBuilder();
            for (int b; (b = stream.ReadByte()) != '\n';)
            {
                if (b < 0 || line.Length > 8192) throw new IOException("bad request");
                if (b != '\r') line.Append((char)b);
            }
            return line.ToString();
        }

        static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>Each Send body goes out as one text frame.</summary>
        public void Send(Message message)
        {
            byte[] body = message.GetBody<byte[]>();
            lock (sendLock)
                if (!socket.SendAsync(new ArraySegment<byte>(body), WebSocketMessageType.Text, true, CancellationToken.None).Wait(Timeout))
                    throw new TimeoutException("send timed out");
        }

        /// <summary>The service closing the channel closes the socket.</summary>
        protected override void OnClose(TimeSpan timeout)
        {
            try
            {
                lock (sendLock)
                    if (socket != null && (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseReceived))
                        socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(Timeout);
            }
            catch (Exception) { } // client already gone
        }

        protected override void OnAbort() => OnClose(Timeout);
        protected override void OnOpen(TimeSpan timeout) { }
        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) => throw new NotSupportedException();
        protected override void OnEndOpen(IAsyncResult result) => throw new NotSupportedException();
        protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state) => throw new NotSupportedException();
        protected override void OnEndClose(IAsyncResult result) => throw new NotSupportedException();
        protected override TimeSpan DefaultOpenTimeout => Timeout;
        protected override TimeSpan DefaultCloseTimeout => Timeout;

        public string SessionId { get; } = "uuid:" + Guid.NewGuid() + ";id=" + Interlocked.Increment(ref count);
        public bool AllowOutputBatching { get; set; }
        public TimeSpan OperationTimeout { get; set; } = Timeout;
        public IInputSession InputSession => null;
        public IOutputSession OutputSession => null;
        public EndpointAddress LocalAddress => null;
        public EndpointAddress RemoteAddress => null;
        public IExtensionCollection<IContextChannel> Extensions => extensions ?? (extensions = new ExtensionCollection<IContextChannel>(this));
        ExtensionCollection<IContextChannel> extensions;
        public T GetProperty<T>() where T : class => null;
    }

    /// <summary>The WebSocketContext WCF puts on each incoming message: request URI, Origin, headers.</summary>
    class Context : WebSocketContext
    {
        readonly Uri uri;
        readonly NameValueCollection headers;
        readonly WebSocket socket;

        public Context(Uri uri, NameValueCollection headers, WebSocket socket) { this.uri = uri; this.headers = headers; this.socket = socket; }

        public override Uri RequestUri => uri;
        public override string Origin => headers["Origin"];
        public override NameValueCollection Headers => headers;
        public override WebSocket WebSocket => socket;
        public override string SecWebSocketKey => headers["Sec-WebSocket-Key"];
        public override string SecWebSocketVersion => headers["Sec-WebSocket-Version"];
        /// <summary>
        /// These members throw NotSupportedException in this stub. The framework's WebSocketContext
        /// implementations return the request's subprotocols, cookies, user and authentication,
        /// locality and secure-connection flags.
        /// </summary>
        public override IEnumerable<string> SecWebSocketProtocols => throw new NotSupportedException();
        public override CookieCollection CookieCollection => throw new NotSupportedException();
        public override bool IsAuthenticated => throw new NotSupportedException();
        public override bool IsLocal => throw new NotSupportedException();
        public override bool IsSecureConnection => throw new NotSupportedException();
        public override IPrincipal User => throw new NotSupportedException();
    }
}
