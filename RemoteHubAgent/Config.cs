/*
 * Holds the agent's settings as plain properties: server, device registration and heartbeat token,
 * fingerprint, certificate pin, connection mode, and the unattended-access and transient SOS
 * flags.
 */
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace RemoteHubAgent
{
    internal class Config
    {
        public bool TransientSos { get; set; }
        public string SosCode { get; set; }
        public string Server { get; set; }
        public string DeviceId { get; set; }
        public string HeartbeatToken { get; set; }
        public string Fingerprint { get; set; }
        public string CertificatePin { get; set; }
        public string ConnectionMode { get; set; }
        public bool AllowUnattended { get; set; }
    }
}
