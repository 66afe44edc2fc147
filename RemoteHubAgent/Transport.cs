using System;
using System.IO;
using System.Net;
using System.Security.Authentication;
using System.Text;

namespace RemoteHub
{
    internal static class ConnectionRecovery
    {
        /// <summary>
        /// Failures where the server may answer on a later try. Trust and secure-channel failures (a
        /// pin mismatch) are not retried, nor anything whose cause is an authentication failure.
        /// </summary>
        internal static bool TransientNetwork(WebException ex)
        {
            for (Exception inner = ex.InnerException; inner != null; inner = inner.InnerException) if (inner is AuthenticationException) return false;
            switch (ex.Status)
            {
                case WebExceptionStatus.Timeout: case WebExceptionStatus.ConnectFailure: case WebExceptionStatus.NameResolutionFailure: case WebExceptionStatus.ConnectionClosed:
                case WebExceptionStatus.SendFailure: case WebExceptionStatus.ReceiveFailure: case WebExceptionStatus.KeepAliveFailure: case WebExceptionStatus.PipelineFailure: return true;
                default: return false;
            }
        }
    }
}
namespace RemoteHub.Transport
{
    /// <summary>
    /// One binary body: 4-byte ASCII magic, the JSON's UTF-8 length as little-endian Int32, the
    /// JSON, then the frame bytes (none when frame is null).
    /// </summary>
    internal static class FramePacket
    {
        internal static byte[] Encode(string json, byte[] frame) { return Encode("RHF1", json, frame); }
        internal static byte[] Encode(string magic, string json, byte[] frame)
        {
            byte[] text = Encoding.UTF8.GetBytes(json);
            using (var stream = new MemoryStream()) using (var writer = new BinaryWriter(stream))
            {
                writer.Write(Encoding.ASCII.GetBytes(magic)); writer.Write(text.Length); writer.Write(text); if (frame != null) writer.Write(frame);
                writer.Flush(); return stream.ToArray();
            }
        }
    }
    internal static class VideoPacket
    {
        internal static byte[] Encode(string json, byte[] frame) { return FramePacket.Encode("CVP1", json, frame); }
    }
}
