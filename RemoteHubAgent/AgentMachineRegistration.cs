using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace RemoteHubAgent
{
    /// <summary>
    /// The machine registration that the Windows service reads: agent.machine.json under
    /// CommonApplicationData, its token protected for the machine rather than for one user.
    /// </summary>
    internal static class AgentMachineRegistration
    {
        internal static readonly string DefaultFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BrasaLor", "Connect Agent");
        private const string Prefix = "dpapi-machine:";
        /// <summary>
        /// No file gives null. Only tokens carrying the "dpapi-machine:" prefix are decrypted, as
        /// Program.Main does for "dpapi:".
        /// </summary>
        internal static Config LoadApproved(string folder)
        {
            string path = Path.Combine(folder ?? DefaultFolder, "agent.machine.json");
            if (!File.Exists(path)) return null;
            Config c = Program.Serializer().Deserialize<Config>(File.ReadAllText(path));
            if (c.HeartbeatToken != null && c.HeartbeatToken.StartsWith(Prefix, StringComparison.Ordinal))
                c.HeartbeatToken = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(c.HeartbeatToken.Substring(Prefix.Length)), null, DataProtectionScope.LocalMachine));
            return c;
        }
        /// <summary>
        /// Writes the same fields as Program.Save, token protected for the machine, through a temp
        /// file so a crash mid-write leaves the previous registration intact. The service gate
        /// approves the result exactly when ConnectionMode is "unattended" and AllowUnattended is set.
        /// </summary>
        internal static void SaveApproved(Config c, string folder, bool machineScope)
        {
            folder = folder ?? DefaultFolder; Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "agent.machine.json"), temp = path + ".tmp";
            Config protectedCopy = new Config { Server = c.Server, DeviceId = c.DeviceId, Fingerprint = c.Fingerprint, CertificatePin = c.CertificatePin, ConnectionMode = c.ConnectionMode, AllowUnattended = c.AllowUnattended,
                HeartbeatToken = Prefix + Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(c.HeartbeatToken), null, DataProtectionScope.LocalMachine)) };
            File.WriteAllText(temp, Program.Serializer().Serialize(protectedCopy));
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        }
    }

    internal static class AgentServicePolicy
    {
        /// <summary>
        /// Pre-logon access needs a registration that the server made unattended and that still
        /// allows it locally; a missing registration never qualifies.
        /// </summary>
        internal static bool MayStartBeforeLogon(Config registration, bool machineWorker) { return registration != null && registration.ConnectionMode == "unattended" && registration.AllowUnattended; }
    }

    internal static class ServiceTrayPolicy
    {
        /// <summary>
        /// The tray belongs to the signed-in user: never as SYSTEM, never inside the machine worker.
        /// </summary>
        internal static bool MayRun(bool isSystem, bool machineWorker) { return !isSystem && !machineWorker; }
        /// <summary>
        /// "StartPending" reads "Windows service: start pending"; the unavailable text passes as is.
        /// </summary>
        internal static string StatusText(string state) { return "Windows service: " + Regex.Replace(state ?? "not installed or unavailable", "(?<=[a-z])(?=[A-Z])", " ").ToLowerInvariant(); }
    }

    /// <summary>
    /// Reply.fileRequests is deserialized but never read, so the class carries no members.
    /// </summary>
    internal class FileRequest { }
}
