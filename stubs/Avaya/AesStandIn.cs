// Stand-in for the AES server's network side: a TCP listener on 127.0.0.1 that accepts DMCCRegister's
// probe and the application sessions, and takes "OFFER <extension> <callingNumber> <uui>" lines
// (answered "OK" or "NO") so a person running the host can offer an inbound call, e.g. with nc.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Avaya.ApplicationEnablement.DMCC
{
    public static class AesStandIn
    {
        private static TcpListener listener;
        private static readonly List<TcpClient> clients = new List<TcpClient>();

        public static void Start(int port)
        {
            lock (clients)
            {
                if (listener != null) return;
                listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                var l = listener;
                new Thread(() =>
                {
                    while (true)
                    {
                        TcpClient c;
                        try { c = l.AcceptTcpClient(); } catch (Exception) { return; }
                        lock (clients) clients.Add(c);
                        new Thread(() => Serve(c)) { IsBackground = true }.Start();
                    }
                }) { IsBackground = true }.Start();
            }
        }

        /// <summary>Closes the listener and every connection; open sessions then see the server connection go down.</summary>
        public static void Stop()
        {
            lock (clients)
            {
                listener?.Stop();
                listener = null;
                foreach (var c in clients) c.Close();
                clients.Clear();
            }
        }

        /// <summary>Offers an inbound call from callingNumber with the given UUI text to a monitored extension.</summary>
        public static bool OfferCall(string extension, string callingNumber, string uui)
        {
            return Switch.OfferCall(extension, callingNumber, uui);
        }

        private static void Serve(TcpClient c)
        {
            try
            {
                var stream = c.GetStream();
                var reader = new StreamReader(stream);
                var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var p = line.Trim().Split(new[] { ' ' }, 4);
                    if (p[0] == "OFFER" && p.Length >= 3)
                        writer.WriteLine(OfferCall(p[1], p[2], p.Length > 3 ? p[3] : "") ? "OK" : "NO");
                    else if (p[0].Length > 0) writer.WriteLine("NO");
                }
            }
            catch (Exception) { }
            finally
            {
                c.Close();
                lock (clients) clients.Remove(c);
            }
        }
    }
}
