using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace VelreRa.Tests
{
    public class HostTests
    {
        /// <summary>
        /// S1/S3 through the host over real sockets, two sessions at once: ?Instance=AVAYA creates
        /// the back end, the empty ProductKey is refused and the service closes the channel (close
        /// frame, then the connection ends); a session without Instance stays open until its
        /// client closes. Each session runs Channel_Closed under its own SessionID.
        /// </summary>
        [Fact]
        public void AvayaSessionIsClosedWhenTheProductKeyIsRefused()
        {
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "VelreRa.log");
            long start = File.Exists(log) ? new FileInfo(log).Length : 0;
            TcpListener listener = VelreRaHost.Program.Listen("127.0.0.1", 0);
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            try
            {
                using (TcpClient idle = Open(port, "/x", out _))
                using (TcpClient avaya = Open(port, "/x?Instance=AVAYA", out string handshake))
                {
                    Assert.StartsWith("HTTP/1.1 101", handshake);
                    Assert.Contains("Sec-WebSocket-Accept: s3pPLMBiTxaQ9kYGzzhZRbK+xOo=", handshake); // RFC 6455's sample
                    var reply = new MemoryStream();
                    avaya.GetStream().CopyTo(reply); // until the host ends the connection
                    Assert.Equal(new byte[] { 0x88, 2, 0x03, 0xE8 }, reply.ToArray()); // close frame, normal closure

                    idle.GetStream().Write(new byte[] { 0x88, 0x80, 1, 2, 3, 4 }, 0, 6); // client's close frame
                    reply.SetLength(0);
                    idle.GetStream().CopyTo(reply);
                    Assert.Equal(0x88, reply.ToArray()[0]);
                }
            }
            finally
            {
                listener.Stop();
            }
            // The host logs Channel_Closed on its own thread once the connection has ended: read until both are there.
            string written = "";
            for (var end = DateTime.UtcNow.AddSeconds(5); DateTime.UtcNow < end && Closed(written) < 2; Thread.Sleep(100))
                using (var file = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    file.Seek(start, SeekOrigin.Begin);
                    written = new StreamReader(file).ReadToEnd();
                }
            Assert.Contains("Invalid Product Key (local)", written);
            Assert.Equal(2, Closed(written));
        }

        static int Closed(string written)
        {
            return Regex.Matches(written, @"\[(\S+)\] Channel_Closed").Cast<Match>().Select(m => m.Groups[1].Value).Distinct().Count();
        }

        static TcpClient Open(int port, string path, out string handshake)
        {
            var client = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 20000 };
            byte[] request = Encoding.ASCII.GetBytes("GET " + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                "Sec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\nSec-WebSocket-Version: 13\r\n\r\n");
            client.GetStream().Write(request, 0, request.Length);
            var text = new StringBuilder();
            for (int b; !text.ToString().EndsWith("\r\n\r\n") && (b = client.GetStream().ReadByte()) >= 0;) text.Append((char)b);
            handshake = text.ToString();
            return client;
        }
    }
}
