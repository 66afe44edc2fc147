// Stand-in for the Connect management server (a server that commands other machines, not rebuilt
// here): an HttpListener on 127.0.0.1 that keeps everything in memory and logs each call. It
// answers the agent's wire protocol, offers a viewer side for the remote technician, and serves
// the update feed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace RemoteHubServer
{
    class Device { public string Id, Token, Name, Mode, Salt, PasswordHash; public bool UnattendedEnabled; public object Metadata; public DateTime LastSeen; }
    class Session
    {
        public string Id, DeviceId, Email, Organization, VideoCodec = "jpeg", State = "pending", Error, StopOrigin, FrameCodec; public bool ClientCursor, SeparateInput, RequestKeyFrame, AgentOfferedH264;
        public DateTime Created = DateTime.UtcNow; public int Frames; public byte[] LastFrame; public object Metadata;
        public List<object> Events = new List<object>(); public List<string> Chat = new List<string>(), Clipboard = new List<string>();
    }
    class Failure : Exception { public int Status; public Failure(int status, string message) : base(message) { Status = status; } }

    static class Program
    {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        static readonly Dictionary<string, Device> devices = new Dictionary<string, Device>();
        static readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        static readonly HashSet<string> attendedCodes = new HashSet<string>(), unattendedCodes = new HashSet<string>();
        static string release, installer, installerHash;
        const int PendingSeconds = 60;

        static string Arg(string[] a, string key) { int i = Array.IndexOf(a, key); return i >= 0 && i + 1 < a.Length ? a[i + 1] : null; }
        static string Random(int bytes) { var b = new byte[bytes]; using (var r = RandomNumberGenerator.Create()) r.GetBytes(b); return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); }
        static string Sha256(byte[] data) { using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(data)).Replace("-", "").ToLowerInvariant(); }

        static int Main(string[] args)
        {
            int port = int.Parse(Arg(args, "--port") ?? "8787");
            if (Arg(args, "--code") != null) attendedCodes.Add(Arg(args, "--code"));
            if (Arg(args, "--unattended-code") != null) unattendedCodes.Add(Arg(args, "--unattended-code"));
            release = Arg(args, "--release"); installer = Arg(args, "--installer");
            // The advertised hash is taken once at start; a file changed later no longer matches it.
            if (installer != null) installerHash = Sha256(File.ReadAllBytes(installer));
            var listener = new HttpListener(); listener.Prefixes.Add("http://127.0.0.1:" + port + "/"); listener.Start();
            Console.WriteLine("RemoteHubServer stand-in listening on http://127.0.0.1:" + port + "/");
            while (true)
            {
                var context = listener.GetContext();
                int status = 200; object reply; byte[] raw = null; string type = "application/json";
                try { lock (sessions) { Expire(); reply = Handle(context.Request, out raw, out type); } }
                catch (Failure f) { status = f.Status; reply = new { error = f.Message }; }
                catch (Exception ex) { status = 400; reply = new { error = ex.Message }; }
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery + " -> " + status);
                byte[] body = raw ?? Encoding.UTF8.GetBytes(Json.Serialize(reply));
                context.Response.StatusCode = status; context.Response.ContentType = raw != null ? type : "application/json"; context.Response.ContentLength64 = body.Length;
                try { context.Response.OutputStream.Write(body, 0, body.Length); context.Response.Close(); } catch (Exception ex) { Console.WriteLine("  write failed: " + ex.Message); }
            }
        }

        /// <summary>
        /// Requests not approved in time end with the reason the agent translates.
        /// </summary>
        static void Expire() { foreach (var s in sessions.Values) if (s.State == "pending" && (DateTime.UtcNow - s.Created).TotalSeconds > PendingSeconds) { s.State = "ended"; s.Error = "The connection request was not approved in time"; } }

        static object Handle(HttpListenerRequest request, out byte[] raw, out string type)
        {
            raw = null; type = null; string path = request.Url.AbsolutePath;
            byte[] body; using (var m = new MemoryStream()) { request.InputStream.CopyTo(m); body = m.ToArray(); }
            byte[] frame = null; Dictionary<string, object> p = new Dictionary<string, object>();
            if (path.EndsWith("-binary")) p = Packet(body, path.EndsWith("video-binary") ? "CVP1" : "RHF1", out frame);
            else if (request.HttpMethod == "POST" && body.Length > 0) p = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(body));
            string q = request.QueryString["id"];
            switch (path)
            {
                case "/api/enroll": return Enroll(p, null);
                case "/api/re-enroll": { var old = Authenticate(p); var r = Enroll(p, old); devices.Remove(old.Id); return r; }
                case "/api/updates/agent": if (release == null) throw new Failure(404, "No release published"); return new { version = release, url = "/updates/installer.exe", sha256 = installerHash };
                case "/updates/installer.exe": raw = File.ReadAllBytes(installer); type = "application/octet-stream"; return null;
                case "/viewer/request":
                {
                    Device d; if (!devices.TryGetValue(S(p, "deviceId"), out d)) throw new Failure(404, "Unknown device");
                    var s = new Session { Id = Random(8), DeviceId = d.Id, Email = S(p, "email"), Organization = S(p, "organizationName"), VideoCodec = S(p, "videoCodec") ?? "jpeg", ClientCursor = B(p, "clientCursor"), SeparateInput = B(p, "separateInput") };
                    sessions[s.Id] = s; return new { sessionId = s.Id };
                }
                case "/viewer/event": { var s = Find(S(p, "sessionId")); s.Events.Add(p["event"]); return new { ok = true }; }
                case "/viewer/end": { var s = Find(S(p, "sessionId")); if (s.State != "ended") { s.State = "ended"; s.StopOrigin = "viewer"; } return new { ok = true }; }
                case "/viewer/session": { var s = Find(q); return new { state = s.State, error = s.Error, stopOrigin = s.StopOrigin, videoCodec = s.VideoCodec, chat = s.Chat, clipboard = s.Clipboard, frames = s.Frames, frameCodec = s.FrameCodec, metadata = s.Metadata }; }
                case "/viewer/frame": { var s = Find(q); if (s.LastFrame == null) throw new Failure(404, "No frame yet"); raw = s.LastFrame; type = "image/jpeg"; return null; }
                case "/viewer/devices": return devices.Values.Select(d => new { deviceId = d.Id, name = d.Name, connectionMode = d.Mode, unattendedEnabled = d.UnattendedEnabled, accessPassword = d.PasswordHash != null, lastSeen = d.LastSeen.ToString("o"), metadata = d.Metadata }).ToArray();
            }
            Device device = Authenticate(p); device.LastSeen = DateTime.UtcNow;
            string sid = S(p, "sessionId"); Session session = null;
            if (sid != null && path != "/api/remote/agent-poll") { session = Find(sid); if (session.DeviceId != device.Id) throw new Failure(403, "Session belongs to another device"); }
            switch (path)
            {
                case "/api/heartbeat": device.Metadata = p.ContainsKey("metadata") ? p["metadata"] : null; device.UnattendedEnabled = B(p, "unattendedEnabled"); return new { ok = true };
                case "/api/remote/agent-poll":
                {
                    var list = sessions.Values.Where(s => s.DeviceId == device.Id && s.State != "ended").Select(s => new { sessionId = s.Id, organizationName = s.Organization, email = s.Email, state = s.State, videoCodec = s.VideoCodec, clientCursor = s.ClientCursor, separateInput = s.SeparateInput }).ToArray();
                    if (sid == null) return new { sessions = list };
                    sessions.TryGetValue(sid, out session);
                    if (session == null || session.DeviceId != device.Id) return new { sessions = list, state = "ended", error = "Disconnected" };
                    bool key = session.RequestKeyFrame; session.RequestKeyFrame = false;
                    return new { sessions = list, state = session.State, error = session.Error, requestKeyFrame = key, videoCodec = session.VideoCodec, events = session.SeparateInput || session.State != "active" ? new object[0] : Drain(session) };
                }
                case "/api/remote/agent-input": return new { events = session.State == "active" ? Drain(session) : new object[0] };
                case "/api/remote/agent-approve":
                    if (session.State != "pending") throw new Failure(409, "Request expired or cancelled");
                    // h264 only when the viewer asked for it and the agent can encode it.
                    session.State = "active"; session.VideoCodec = session.VideoCodec == "h264" && S(p, "videoCodec") == "h264" ? "h264" : "jpeg"; return new { ok = true, videoCodec = session.VideoCodec };
                case "/api/remote/agent-stop": if (session.State != "ended") { session.State = "ended"; session.StopOrigin = S(p, "stopOrigin") ?? "agent"; } return new { ok = true };
                case "/api/remote/agent-frame-binary":
                    Active(session);
                    if (session.VideoCodec == "h264") throw new Failure(409, "Video fallback must be negotiated");
                    session.Frames++; session.LastFrame = frame; session.FrameCodec = "jpeg"; return new { ok = true, requestKeyFrame = false };
                case "/api/remote/agent-video-binary":
                {
                    Active(session);
                    // The batch's frames lie end to end; the metadata gives each one's byte count.
                    var meta = (Dictionary<string, object>)p["video"]; int offset = 0;
                    foreach (Dictionary<string, object> f in (System.Collections.ArrayList)meta["frames"]) { int n = Convert.ToInt32(f["bytes"]); session.LastFrame = frame.Skip(offset).Take(n).ToArray(); offset += n; session.Frames++; }
                    if (offset != frame.Length) throw new Failure(400, "Frame sizes do not match the batch");
                    session.FrameCodec = "h264"; bool key = session.RequestKeyFrame; session.RequestKeyFrame = false; return new { ok = true, requestKeyFrame = key };
                }
                case "/api/remote/agent-video-fallback": Active(session); session.VideoCodec = "jpeg"; return new { ok = true, videoCodec = "jpeg" };
                case "/api/remote/agent-event":
                    Active(session);
                    switch (S(p, "type")) { case "chat": session.Chat.Add(S(p, "text")); break; case "clipboard": session.Clipboard.Add(S(p, "text")); break; case "metadata": session.Metadata = p["metadata"]; break; default: throw new Failure(400, "Unknown event type"); }
                    return new { ok = true };
                case "/api/remote/agent-access-policy":
                    if (B(p, "enabled")) { string password = S(p, "password") ?? ""; if (password.Length < 12 || password.Length > 256) throw new Failure(400, "Use 12–256 characters"); device.Salt = Random(16); device.PasswordHash = Sha256(Encoding.UTF8.GetBytes(device.Salt + password)); }
                    else { device.Salt = device.PasswordHash = null; }
                    // A changed policy disconnects every viewer of the device.
                    foreach (var s in sessions.Values.Where(s => s.DeviceId == device.Id && s.State != "ended")) { s.State = "ended"; s.Error = "Disconnected"; s.StopOrigin = "policy"; }
                    return new { ok = true };
            }
            throw new Failure(404, "Unknown path");
        }

        static object Enroll(Dictionary<string, object> p, Device old)
        {
            string code = S(p, "code") ?? ""; string mode;
            // Each code works once: the attended code always gives attended; the unattended code
            // gives unattended only when the agent asks for it.
            if (attendedCodes.Remove(code)) mode = "attended";
            else if (unattendedCodes.Remove(code)) mode = B(p, "allowUnattended") ? "unattended" : "attended";
            else throw new Failure(403, "Deployment code is invalid or was already used");
            var d = new Device { Id = Random(8), Token = Random(24), Name = S(p, "name"), Mode = mode, LastSeen = DateTime.UtcNow };
            devices[d.Id] = d; return new { deviceId = d.Id, heartbeatToken = d.Token, connectionMode = mode };
        }
        static Device Authenticate(Dictionary<string, object> p) { Device d; if (!devices.TryGetValue(S(p, "deviceId") ?? "", out d) || d.Token != S(p, "heartbeatToken")) throw new Failure(401, "Unknown device or token"); return d; }
        static Session Find(string id) { Session s; if (id == null || !sessions.TryGetValue(id, out s)) throw new Failure(404, "Unknown session"); return s; }
        static void Active(Session s) { if (s.State != "active") throw new Failure(410, "Session ended"); }
        static object[] Drain(Session s) { var e = s.Events.ToArray(); s.Events.Clear(); return e; }
        static string S(Dictionary<string, object> p, string key) { object v; return p.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : null; }
        static bool B(Dictionary<string, object> p, string key) { object v; return p.TryGetValue(key, out v) && v is bool && (bool)v; }

        /// <summary>
        /// Magic, little-endian JSON length, JSON, then the frame bytes.
        /// </summary>
        static Dictionary<string, object> Packet(byte[] body, string magic, out byte[] frame)
        {
            if (body.Length < 8 || Encoding.ASCII.GetString(body, 0, 4) != magic) throw new Failure(400, "Bad packet");
            int length = BitConverter.ToInt32(body, 4);
            if (length < 0 || 8 + length > body.Length) throw new Failure(400, "Bad packet length");
            frame = body.Skip(8 + length).ToArray();
            return Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(body, 8, length));
        }
    }
}
