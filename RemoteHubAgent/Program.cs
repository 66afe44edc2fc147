/*
 * Entry point and HTTP client for the RemoteHub agent. Main reads its switches, checks the account
 * and approval flags, takes a single-instance mutex and loads the saved registration. It then
 * either enrolls and sends one heartbeat before exiting, or runs the agent window. Save writes the
 * registration either machine-wide or per user, with the heartbeat token DPAPI-encrypted. Every
 * server call goes through Post, which checks the origin, pins the leaf certificate when a pin
 * exists, chooses JSON or binary framing from the path, and turns failures into
 * AgentRequestException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Net;
using System.Net.Security;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Web.Script.Serialization;
using RemoteHub;
using RemoteHub.Transport;
using RemoteHubShared;

namespace RemoteHubAgent {
 static class Program {
  /// <summary>
  /// The REMOTEHUB_AGENT_DIR environment variable overrides the default folder,
  /// LocalApplicationData\RemoteHub.
  /// </summary>
  internal static readonly string Folder = Environment.GetEnvironmentVariable("REMOTEHUB_AGENT_DIR") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RemoteHub");
  internal static readonly string ConfigPath = Path.Combine(Folder, "agent.json");
  internal static bool MachineWorker { get; private set; }
  internal static bool MachineEnrollment { get; private set; }
  internal static bool ServiceInteractive { get; private set; }
  /// <summary>
  /// Each call builds a new serializer with the JSON length limit set to 2,100,000 characters.
  /// </summary>
  internal static JavaScriptSerializer Serializer() {
   return new JavaScriptSerializer { MaxJsonLength = 2100000 };
  }
  [STAThread]
  static int Main(string[] args) {
   // These two modes must be the only argument; any extra argument returns 5, the same code used
   // for privilege refusals.
   if (Array.IndexOf(args, "--device-access-settings") >= 0) {
    if (args.Length != 1) return 5;
    return DeviceAccessSettings.Run();
   }
   if (Array.IndexOf(args, "--service-tray") >= 0) {
    if (args.Length != 1) return 5;
    return ServiceTray.Run();
   }
   MachineWorker = Array.IndexOf(args, "--machine-service-worker") >= 0;
   MachineEnrollment = Array.IndexOf(args, "--machine-enroll") >= 0;
   // The interactive UI flag is honoured only together with the machine worker flag.
   ServiceInteractive = MachineWorker && Array.IndexOf(args, "--interactive-service-ui") >= 0;
   if (MachineWorker && !WindowsIdentity.GetCurrent().IsSystem) {
    Console.Error.WriteLine("Machine service worker requires LocalSystem.");
    return 5;
   }
   if (MachineEnrollment) {
    WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
    if (!principal.IsInRole(WindowsBuiltInRole.Administrator)) {
     Console.Error.WriteLine("Machine enrollment requires administrator access.");
     return 5;
    }
    // Administrator rights alone are not enough; machine enrollment also needs the explicit
    // --allow-unattended switch.
    if (Array.IndexOf(args, "--allow-unattended") < 0) {
     Console.Error.WriteLine("Machine enrollment is allowed only for explicitly approved unattended deployment.");
     return 5;
    }
   }
   Desktop.AllowWinlogon = MachineWorker;
   Desktop.SetProcessDPIAware();
   // Forces TLS 1.2 for every HttpWebRequest that Post creates later.
   ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
   Application.EnableVisualStyles();
   Application.SetCompatibleTextRenderingDefault(false);
   bool machine = MachineWorker || MachineEnrollment;
   // Machine modes use the Global namespace so one instance spans all sessions, while user mode
   // uses Local, one per session. The suffix is the 64-character SHA-256 hex of the folder, so
   // each distinct folder gets its own instance.
   string mutexName = (machine ? @"Global\RemoteHubMachineAgent-" : @"Local\RemoteHubAgent-") + Hash(machine ? AgentMachineRegistration.DefaultFolder : Folder);
   bool created;
   // When created is false another process owns the name, and the agent exits with code 2.
   using (Mutex m = new Mutex(true, mutexName, out created)) {
    if (!created) {
     if (MachineWorker) Console.Error.WriteLine("Connect machine Agent is already running.");
     else MessageBox.Show(AgentLanguage.T("Connect Agent is already running.", "Connect Agent כבר פועל."));
     return 2;
    }
    Config c = null;
    try {
     if (machine) {
      c = AgentMachineRegistration.LoadApproved(null);
      // Besides approval, the worker needs the policy to allow starting before logon; otherwise
      // the catch below reports the error and returns 1.
      if (MachineWorker && !AgentServicePolicy.MayStartBeforeLogon(c, true))
       throw new InvalidDataException("Machine registration is not approved for pre-logon access.");
     }
     else if (File.Exists(ConfigPath)) {
      c = Serializer().Deserialize<Config>(File.ReadAllText(ConfigPath));
      // A token prefixed "dpapi:" is decrypted for the current user. The Save call that follows
      // rewrites the file, so a token found in plain text is stored encrypted from then on. A null
      // token throws here and ends in the catch.
      if (c.HeartbeatToken.StartsWith("dpapi:"))
       c.HeartbeatToken = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(c.HeartbeatToken.Substring(6)), null, DataProtectionScope.CurrentUser));
      Save(c);
     }
    }
    catch (Exception ex) {
     if (MachineWorker) Console.Error.WriteLine("Cannot read machine registration: " + ex.Message);
     else MessageBox.Show(AgentLanguage.T("Cannot read this computer's registration: ", "לא ניתן לקרוא את רישום המחשב: ") + AgentLanguage.Translate(ex.Message));
     return 1;
    }
    // Server addresses are compared case-insensitively and without trailing slashes. A mismatch
    // stops the agent, so saved credentials are never posted to a different server.
    string server = GetArg(args, "--server");
    if (c != null && !String.IsNullOrWhiteSpace(server)) {
     string saved = c.Server.TrimEnd('/');
     if (!String.Equals(saved, server.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)) {
      if (Array.IndexOf(args, "--once") >= 0) Console.Error.WriteLine("This Agent is registered with a different server. Its credentials will not be sent to the new server. Use a fresh registration profile for the new server.");
      else MessageBox.Show(AgentLanguage.Translate("This Agent is registered with a different server. Its credentials will not be sent to the new server. Use a fresh registration profile for the new server."), AgentLanguage.T("Connect registration", "רישום Connect"));
      return 1;
     }
    }
    // One-shot mode enrolls when no registration exists, re-enrolls on request, sends one
    // heartbeat with the plain identity payload and returns 0. Any exception is printed and
    // returns 1.
    if (Array.IndexOf(args, "--once") >= 0) {
     try {
      bool allowUnattended = Array.IndexOf(args, "--allow-unattended") >= 0;
      if (c == null) c = Enroll(GetArg(args, "--server") ?? "https://connect.example", GetArg(args, "--code"), GetArg(args, "--pin"), allowUnattended);
      else if (Array.IndexOf(args, "--replace-registration") >= 0) c = ReEnroll(c, GetArg(args, "--code"), allowUnattended);
      Post(c, "/api/heartbeat", Identity(c, null), null); return 0;
     }
     catch (Exception ex) { Console.Error.WriteLine(ex.ToString()); return 1; }
    }
    // The given pin is normalised the same way Enroll does it, with colons and spaces removed and
    // lowercased. A mismatch aborts instead of overwriting the saved pin.
    if (c != null && !String.IsNullOrWhiteSpace(GetArg(args, "--pin")) && !String.Equals(c.CertificatePin, GetArg(args, "--pin").Replace(":", "").Replace(" ", "").ToLowerInvariant(), StringComparison.OrdinalIgnoreCase)) {
     MessageBox.Show(AgentLanguage.Translate("The saved certificate pin differs. It was not changed. Contact your administrator."), AgentLanguage.T("Connect registration", "רישום Connect"));
     return 1;
    }
    if (c != null) ValidateConnection(c.Server, c.CertificatePin);
    using (AgentForm app = new AgentForm(c, args, true, null)) {
     // The worker's window is kept out of the taskbar and made fully transparent.
     if (MachineWorker) { app.ShowInTaskbar = false; app.Opacity = 0; }
     using (ManagedLifetime lifetime = new ManagedLifetime(app, Array.IndexOf(args, "--service-managed") >= 0)) Application.Run(app);
    }
    return 0;
   }
  }
  /// <summary>
  /// Returns the value after the first matching key. A key given as the last argument yields null
  /// because the loop stops one short of the end.
  /// </summary>
  internal static string GetArg(string[] a, string key) { for (int i = 0; i < a.Length - 1; i++) if (a[i] == key) return a[i + 1]; return null; }
  /// <summary>
  /// Produces lowercase hexadecimal with no separators, 64 characters for SHA-256.
  /// </summary>
  internal static string Hash(string text) { using (SHA256 s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant(); }
  internal static void Save(Config c) {
   // Temporary SOS identities are refused here, so no code path can persist them. Machine modes
   // hand storage off to AgentMachineRegistration instead of writing agent.json.
   if (c.TransientSos) throw new InvalidOperationException("Temporary SOS identity must never be saved.");
   if (MachineWorker || MachineEnrollment) { AgentMachineRegistration.SaveApproved(c, null, true); return; }
   Directory.CreateDirectory(Folder);
   // Only the written copy holds the encrypted token; the caller's Config keeps the plaintext
   // token in memory.
   Config protectedCopy = new Config {
    Server = c.Server,
    DeviceId = c.DeviceId,
    Fingerprint = c.Fingerprint,
    CertificatePin = c.CertificatePin,
    ConnectionMode = c.ConnectionMode,
    AllowUnattended = c.AllowUnattended,
    HeartbeatToken = "dpapi:" + Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(c.HeartbeatToken), null, DataProtectionScope.CurrentUser))
   };
   // Writing to a temporary file first and then replacing or moving it means agent.json is never
   // left half-written.
   string temp = ConfigPath + ".tmp";
   File.WriteAllText(temp, Serializer().Serialize(protectedCopy));
   if (File.Exists(ConfigPath)) File.Replace(temp, ConfigPath, null); else File.Move(temp, ConfigPath);
  }
  /// <summary>
  /// The server and pin are validated before any network call. The fingerprint is a random GUID
  /// written as 32 hex digits without hyphens.
  /// </summary>
  internal static Config Enroll(string server, string code, string pin, bool allowUnattended = false) {
   ValidateConnection(server, (pin ?? "").Replace(":", "").Replace(" ", "").Trim().ToLowerInvariant());
   Config c = new Config { Server = server.TrimEnd('/'), CertificatePin = (pin ?? "").Replace(":", "").Replace(" ", "").ToLowerInvariant(), Fingerprint = Guid.NewGuid().ToString("N") };
   Reply r = Post(c, "/api/enroll", new { code = code, name = Environment.MachineName, fingerprint = c.Fingerprint, os = Environment.OSVersion.VersionString, type = "General", agentVersion = AgentBuildInfo.Version, allowUnattended = allowUnattended }, null);
   c.ConnectionMode = r.connectionMode ?? "attended";
   // Unattended access needs both the local request and the server's consent. For example,
   // allowUnattended true with a reply of "attended" (or a missing mode) stores false.
   c.AllowUnattended = allowUnattended && c.ConnectionMode == "unattended";
   c.DeviceId = r.deviceId; c.HeartbeatToken = r.heartbeatToken; Save(c);
   return c;
  }
  /// <summary>
  /// Keeps the server, pin and fingerprint, but sends the old device credentials to obtain a new
  /// device id and token. The new registration is saved before it is returned.
  /// </summary>
  internal static Config ReEnroll(Config config, string code, bool allowUnattended) {
   if (String.IsNullOrWhiteSpace(code)) throw new Exception("This replacement deployment package has no registration code.");
   var p = Identity(config);
   p["code"] = code;
   p["name"] = Environment.MachineName;
   p["os"] = Environment.OSVersion.VersionString;
   p["allowUnattended"] = allowUnattended;
   Reply r = Post(config, "/api/re-enroll", p, null);
   Config c = new Config {
    Server = config.Server,
    CertificatePin = config.CertificatePin,
    Fingerprint = config.Fingerprint,
    DeviceId = r.deviceId,
    HeartbeatToken = r.heartbeatToken,
    ConnectionMode = r.connectionMode ?? "attended",
    AllowUnattended = allowUnattended && r.connectionMode == "unattended"
   };
   Save(c);
   return c;
  }
  /// <summary>
  /// Every request carries these four fields; sessionId is null unless a session is given.
  /// </summary>
  internal static Dictionary<string, object> Identity(Config c, string sid = null) { return new Dictionary<string, object> { {"deviceId", c.DeviceId}, {"heartbeatToken", c.HeartbeatToken}, {"agentVersion", AgentBuildInfo.Version}, {"sessionId", sid} }; }
  internal static Dictionary<string, object> StopIdentity(Config c, string sid, string source) {
    var payload = Identity(c, sid);
    payload["stopOrigin"] = source;
    return payload;
  }
  /// <summary>
  /// Builds the full heartbeat payload. osVersion starts as the .NET version string and is
  /// overwritten from the registry when it can be read; any registry failure, including a missing
  /// key, is ignored.
  /// </summary>
  internal static Dictionary<string, object> Heartbeat(Config c) {
   var basePayload = Identity(c);
   var metadata = new Dictionary<string, object> {
    {"deviceName", Environment.MachineName},
    {"loggedInUser", Environment.UserDomainName + "\\" + Environment.UserName},
    {"uptimeSeconds", Desktop.UptimeSeconds()},
    {"idleSeconds", Desktop.IdleSeconds()},
    {"osVersion", Environment.OSVersion.VersionString}
   };
   try {
    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
     metadata["osVersion"] = "Windows build " + Convert.ToString(key.GetValue("CurrentBuildNumber")) + "." + Convert.ToString(key.GetValue("UBR")) + " · " + Convert.ToString(key.GetValue("DisplayVersion")) + " · " + (Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit");
   } catch { }
   // Collects only IPv4, non-loopback addresses on interfaces that are up. They are joined with
   // commas, or an empty string when none exist.
   var addresses = new System.Collections.Generic.List<string>();
   foreach (System.Net.NetworkInformation.NetworkInterface nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
    if (nic.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
     foreach (System.Net.NetworkInformation.UnicastIPAddressInformation ip in nic.GetIPProperties().UnicastAddresses)
      if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip.Address)) addresses.Add(ip.Address.ToString());
   metadata["lanIp"] = String.Join(", ", addresses.ToArray());
   basePayload["metadata"] = metadata;
   basePayload["unattendedEnabled"] = c.AllowUnattended && c.ConnectionMode == "unattended";
   return basePayload;
  }
  internal static void ValidateConnection(string server,string pin) {
   Uri u; if (!Uri.TryCreate(server, UriKind.Absolute, out u) || u.UserInfo != "" || u.Query!="" || u.Fragment!="" || u.AbsolutePath!="/" || (u.Scheme != "https" && !(u.Scheme=="http" && u.IsLoopback))) throw new Exception("Enter an HTTPS server origin without a path, credentials or query.");
   // An empty pin is allowed and means no pinning. Otherwise it must be exactly 64 hex characters.
   if (!String.IsNullOrEmpty(pin) && (pin.Length != 64 || !System.Text.RegularExpressions.Regex.IsMatch(pin, "^[a-fA-F0-9]+$"))) throw new Exception("Certificate SHA-256 must contain 64 hexadecimal characters.");
  }
  internal static Reply Post(Config config, string path, object payload, byte[] frame = null) {
   // SOS identities reach separate heartbeat and poll endpoints; all other paths stay unchanged.
   if (config.TransientSos) {
    if (path == "/api/heartbeat") path = "/api/sos/heartbeat";
    else if (path == "/api/remote/agent-poll") path = "/api/sos/poll";
   }
   ValidateConnection(config.Server, config.CertificatePin);
   HttpWebRequest request = (HttpWebRequest)WebRequest.Create(config.Server + path);
   request.ServicePoint.ConnectionLimit = 8;
   request.ServicePoint.Expect100Continue = false; request.ServicePoint.UseNagleAlgorithm = false;
   // The content type follows the path: the video endpoint gets the video type, other "-binary"
   // paths the frame type, and everything else JSON. Both timeouts are 7 seconds, redirects are
   // not followed and no proxy is used.
   request.Method = "POST"; request.ContentType = path == "/api/remote/agent-video-binary" ? "application/x-connect-video" : (path.EndsWith("-binary") ? "application/x-remotehub-frame" : "application/json"); request.Timeout = 7000; request.ReadWriteTimeout = 7000; request.AllowAutoRedirect=false;request.Proxy=null;
   request.Headers[HttpRequestHeader.AcceptLanguage]=AgentLanguage.Hebrew?"he-IL,he;q=0.9":"en-US,en;q=0.9";
   // The callback decides trust alone: it checks the leaf's validity period and compares its
   // SHA-256 with the saved pin. The chain and the errors argument are not consulted.
   if (!String.IsNullOrEmpty(config.CertificatePin)) request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => {
    if (certificate == null) return false;
    // Always pin the leaf. A misissued public-CA certificate must not impersonate an otherwise trusted private RemoteHub service.
    using (X509Certificate2 cert = new X509Certificate2(certificate))
    using (SHA256 sha = SHA256.Create()) return DateTime.UtcNow >= cert.NotBefore.ToUniversalTime() && DateTime.UtcNow <= cert.NotAfter.ToUniversalTime() && BitConverter.ToString(sha.ComputeHash(cert.RawData)).Replace("-", "").ToLowerInvariant() == config.CertificatePin;
   };
   // The body encoding mirrors the content-type choice above; binary paths pack the serialized
   // JSON together with the frame bytes.
   byte[] data = path == "/api/remote/agent-video-binary" ? VideoPacket.Encode(Serializer().Serialize(payload), frame) : (path.EndsWith("-binary") ? FramePacket.Encode(Serializer().Serialize(payload), frame) : Encoding.UTF8.GetBytes(Serializer().Serialize(payload)));
   request.ContentLength = data.Length;
   try {
    using (Stream s = request.GetRequestStream()) s.Write(data, 0, data.Length);
    using (WebResponse r = request.GetResponse()) using (StreamReader sr = new StreamReader(r.GetResponseStream())) return Serializer().Deserialize<Reply>(sr.ReadToEnd());
   }
   catch (WebException ex) {
    // Without a response, the status is 0 for failures that ConnectionRecovery classes as
    // transient network errors, and -1 otherwise.
    if (ex.Response == null) throw new AgentRequestException(ConnectionRecovery.TransientNetwork(ex) ? 0 : -1, "Cannot reach the server. Check its address and certificate.");
    using (WebResponse r = ex.Response) using (StreamReader sr = new StreamReader(r.GetResponseStream())) {
     // The server's error field replaces the generic message when the body parses as a Reply;
     // parse failures keep the generic text.
     string message = "Server rejected the request. Try again shortly."; try { Reply reply = Serializer().Deserialize<Reply>(sr.ReadToEnd()); message = reply.error ?? message; } catch { }
     // The HTTP status code travels with the exception so callers can act on it.
     throw new AgentRequestException((int)((HttpWebResponse)r).StatusCode, message);
    }
   }
  }
 }
}
