// Stand-in for WCF's WebSocketMessageProperty, which Mono's System.ServiceModel lacks.
// Referenced by src only when not building on Windows (see README.md).
using System.Net.WebSockets;

namespace System.ServiceModel.Channels
{
    /// <summary>
    /// Carries the WebSocket frame type and, on incoming messages, the connection's context
    /// (request URI, Origin). Messages hold it under the key "WebSocketMessageProperty".
    /// </summary>
    public sealed class WebSocketMessageProperty
    {
        public const string Name = "WebSocketMessageProperty";

        public WebSocketMessageType MessageType { get; set; }

        /// <summary>Set by the host for each incoming frame.</summary>
        public WebSocketContext WebSocketContext { get; set; }
    }
}
