// Stand-in for WCF's ByteStreamMessage, which Mono's System.ServiceModel lacks.
// Referenced by src only when not building on Windows (see README.md).
namespace System.ServiceModel.Channels
{
    public static class ByteStreamMessage
    {
        /// <summary>
        /// A message whose body is the given bytes: GetBody&lt;byte[]&gt;() returns them.
        /// </summary>
        public static Message CreateMessage(ArraySegment<byte> buffer)
        {
            byte[] bytes = new byte[buffer.Count];
            Array.Copy(buffer.Array, buffer.Offset, bytes, 0, buffer.Count);
            return Message.CreateMessage(MessageVersion.None, null, bytes);
        }
    }
}
