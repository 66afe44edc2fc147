using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using RemoteHubShared;

namespace RemoteHubAgent
{
    /// <summary>
    /// The main window and the agent's online life. Controls belong to the UI thread; the session
    /// state and every network call belong to one background worker, which UI clicks reach through
    /// the actions queue and which reaches the controls through BeginInvoke.
    /// </summary>
    internal sealed class AgentForm : Form
    {
        private Config config;
        private readonly string[] args;
        private readonly AgentSchedule schedule = new AgentSchedule();
        private readonly ConcurrentQueue<Action> actions = new ConcurrentQueue<Action>();
        private readonly ConcurrentQueue<string> chatOutbox = new ConcurrentQueue<string>();
        private readonly Stopwatch contact = Stopwatch.StartNew(), pollClock = Stopwatch.StartNew();
        private readonly VerticalStack stack = new VerticalStack { Dock = DockStyle.Top, Padding = new Padding(18) };
        private readonly NotifyIcon tray;
        private readonly ToolStripMenuItem disableUnattended;
        private readonly VisualPointer pointer = new VisualPointer();
        private Label status, policy, note, requestTitle, request, banner, chatStatus;
        private Button allow, reject;
        private TextBox chatLog, chatInput;
        private Thread worker;
        private volatile bool exiting, active;
        private bool closeNow, opening;
        // The request on screen (UI thread); the worker keeps its own in prompted.
        private Pending shown;
        private string exitOrigin = "local";
        // Worker-owned session state.
        private Pending session, prompted;
        private string codec = "jpeg", quality;
        private int display;
        private VideoEngine video;
        internal const int ChatQueueLimit = 5, ClipboardLimit = 16000, LostAfterMs = 20000;
        private const string LostText = "Connection lost — control stopped";

        /// <summary>
        /// With no config the window registers the computer first; managedWindow keeps the shape
        /// Main calls (it always passes true) and parentHandle stays unused (it always passes null).
        /// </summary>
        internal AgentForm(Config config, string[] args, bool managedWindow, IWin32Window parentHandle)
        {
            this.config = config; this.args = args;
            Text = "Connect Agent"; Width = 470; Height = 620; StartPosition = FormStartPosition.CenterScreen; Font = new Font("Segoe UI", 10F); AutoScroll = true; Icon = SystemIcons.Application; BackColor = Color.FromArgb(239, 246, 252);
            Controls.Add(stack);
            var menu = new ContextMenuStrip();
            menu.Items.Add(AgentLanguage.Translate("Open Connect Agent"), null, delegate { OpenWindow(); });
            disableUnattended = new ToolStripMenuItem(AgentLanguage.Translate("Disable unattended access (require approval)"), null, delegate { DisableUnattended(); }) { Visible = false };
            menu.Items.Add(disableUnattended);
            menu.Items.Add("About Connect Agent", null, delegate { MessageBox.Show(AgentBuildInfo.AboutText(false), "Connect Agent"); });
            menu.Items.Add(AgentLanguage.Translate("Exit Agent (go offline)"), null, delegate { Exit("local"); });
            tray = new NotifyIcon { Icon = Icon, Text = "Connect Agent", ContextMenuStrip = menu, Visible = !Program.MachineWorker };
            tray.DoubleClick += delegate { OpenWindow(); };
            // Closing or minimizing only hides to the tray; Exit is the way out.
            FormClosing += delegate(object sender, FormClosingEventArgs e) { if (!closeNow && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; if (!Program.MachineWorker) Hide(); } };
            Resize += delegate { if (WindowState == FormWindowState.Minimized && !opening && !Program.MachineWorker) Hide(); };
            if (config == null) BuildRegistration(); else BuildOnline();
        }

        private Label AddLabel(string text, bool bold = false) { return stack.Add(new Label { Text = AgentLanguage.Translate(text), Font = bold ? new Font(Font, FontStyle.Bold) : Font }); }
        private Button AddButton(string text, EventHandler click) { var b = stack.Add(new Button { Text = AgentLanguage.Translate(text), BackColor = SystemColors.Control }); b.Click += click; return b; }
        private void Say(Label label, string text) { label.Text = AgentLanguage.Translate(text); }
        /// <summary>
        /// Runs on the UI thread later; a form already gone ignores it.
        /// </summary>
        private void Ui(Action action) { try { if (IsHandleCreated && !IsDisposed) BeginInvoke(action); } catch (InvalidOperationException) { } }

        private void BuildRegistration()
        {
            AddLabel("Register this computer to your account", true);
            AddLabel("Management server address"); var server = stack.Add(new TextBox { Text = Program.GetArg(args, "--server") ?? "" });
            AddLabel("Deployment code"); var code = stack.Add(new TextBox());
            AddLabel("Certificate SHA-256 (private pilot server)"); var pin = stack.Add(new TextBox { Text = Program.GetArg(args, "--pin") ?? "" });
            var unattended = stack.Add(new CheckBox { Text = "I authorize unattended access for this deployment", Checked = Array.IndexOf(args, "--allow-unattended") >= 0 });
            Button register = null;
            register = AddButton("Register computer", async delegate {
                if (String.IsNullOrWhiteSpace(code.Text)) { Say(status, "Enter the one-time deployment code from your administrator."); return; }
                if (unattended.Checked && MessageBox.Show(this, AgentLanguage.Translate("Authorize this deployment account to view and control this computer without asking each time? Access remains visible and can be disabled from the tray menu."), AgentLanguage.Translate("Authorize unattended access"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                register.Enabled = false; Say(status, "Starting…");
                string s = server.Text.Trim(), c = code.Text.Trim(), p = pin.Text; bool allow = unattended.Checked;
                try { config = await Task.Run(() => Program.Enroll(s, c, p, allow)); }
                catch (Exception ex) { Say(status, ex.Message); register.Enabled = true; return; }
                stack.Controls.Clear(); BuildOnline();
            });
            status = AddLabel("");
            AgentLanguage.Apply(this);
        }

        private void BuildOnline()
        {
            AddLabel("Server: " + config.Server, true);
            policy = AddLabel(""); note = AddLabel("");
            status = AddLabel("Starting…");
            requestTitle = AddLabel("Your approval is required", true); request = AddLabel("");
            banner = stack.Add(new Label { ForeColor = Color.White, BackColor = Color.FromArgb(190, 30, 45), Font = new Font(Font, FontStyle.Bold), Padding = new Padding(6) });
            allow = AddButton("Allow screen + control", delegate { var p = shown; ShowRequest(null); if (p != null) actions.Enqueue(() => Approve(p)); });
            reject = AddButton("Reject / Disconnect", delegate { var p = shown; ShowRequest(null); actions.Enqueue(() => { if (session != null) EndSession("local", "Disconnected locally"); else if (p != null) { prompted = null; Post("/api/remote/agent-stop", Program.StopIdentity(config, p.sessionId, "local")); Online(); } }); });
            AddLabel("CHAT AND CLIPBOARD · available during an active connection", true);
            chatLog = stack.Add(new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical });
            chatInput = stack.Add(new TextBox());
            AddButton("Send chat", delegate { SendChat(); });
            AddButton("Send clipboard text", delegate { SendClipboard(); });
            chatStatus = AddLabel("Available when connected");
            ShowPolicy(); ShowRequest(null); ShowActive(false);
            AgentLanguage.Apply(this);
            worker = new Thread(Work) { IsBackground = true, Name = "Connect Agent worker" };
            if (IsHandleCreated) worker.Start(); else HandleCreated += delegate { if (!worker.IsAlive) worker.Start(); };
        }

        private bool Unattended { get { return config.AllowUnattended && config.ConnectionMode == "unattended"; } }
        private void ShowPolicy()
        {
            Say(policy, Unattended ? "Connection policy: unattended access" : "Connection policy: ask for approval on every connection");
            Say(note, Unattended ? "Unattended access enabled — disable it from the tray menu." : "Control requires your approval for every session.\nClosing minimizes to the system tray. Use Exit there to stop.");
            disableUnattended.Visible = Unattended;
        }
        private void ShowRequest(Pending p)
        {
            shown = p; requestTitle.Visible = request.Visible = allow.Visible = p != null; reject.Visible = p != null || active;
            if (p == null) return;
            request.Text = AgentLanguage.Translate("Connection request from:\n") + p.organizationName + "\n" + p.email;
            OpenWindow();
        }
        private void ShowActive(bool on)
        {
            active = on; banner.Visible = on; reject.Visible = on || shown != null;
            Say(banner, Unattended ? "UNATTENDED CONTROL ACTIVE — Disconnect to stop" : "REMOTE CONTROL ACTIVE — use Disconnect to stop");
            Say(chatStatus, on ? "" : "Available when connected");
            // A session that becomes active opens the window with its banner, also from the tray.
            // The hidden machine worker shows the banner to the signed-in user while controlled.
            if (on) OpenWindow();
            if (Program.MachineWorker && Program.ServiceInteractive) { Opacity = on ? 1 : 0; TopMost = on; }
        }
        /// <summary>
        /// A form hidden after a minimize still reports Minimized under Mono, so Show raises Resize
        /// with it; opening keeps the Resize handler from hiding the window again.
        /// </summary>
        private void OpenWindow() { if (Program.MachineWorker) return; opening = true; Show(); WindowState = FormWindowState.Normal; opening = false; Activate(); }

        private void SendChat()
        {
            string text = chatInput.Text.Trim();
            if (!active) { Say(chatStatus, "Chat is available during an active session"); return; }
            if (text.Length == 0) return;
            if (chatOutbox.Count >= ChatQueueLimit) { Say(chatStatus, "Wait for queued messages to send"); return; }
            chatOutbox.Enqueue(text); chatInput.Clear(); chatLog.AppendText("You: " + text + Environment.NewLine);
        }
        private void SendClipboard()
        {
            if (!active) { Say(chatStatus, "Clipboard sharing requires an active session"); return; }
            var watch = Stopwatch.StartNew(); string text;
            try { text = Clipboard.ContainsText() ? Clipboard.GetText() : null; }
            catch (System.Runtime.InteropServices.ExternalException) { Say(chatStatus, "Clipboard is busy. Try again."); return; }
            finally { AgentPerformance.Record("clipboardMs", watch.ElapsedMilliseconds); }
            if (String.IsNullOrEmpty(text) || text.Length > ClipboardLimit) { Say(chatStatus, "Clipboard must contain text up to 16,000 characters"); return; }
            actions.Enqueue(() => Event("clipboard", text));
            Say(chatStatus, "You shared clipboard text.");
        }

        /// <summary>
        /// Local disabling stops control first, then saves; a registration that cannot be saved
        /// would come back unattended, so the agent exits instead.
        /// </summary>
        private void DisableUnattended()
        {
            actions.Enqueue(() => { if (session != null) EndSession("local", "Disconnected locally"); });
            config.AllowUnattended = false;
            try { Program.Save(config); }
            catch { MessageBox.Show(AgentLanguage.Translate("Control was stopped, but the new preference could not be saved. The Agent will exit. Fix the registration folder permissions before restarting it."), "Connect Agent"); Exit("local"); return; }
            ShowPolicy(); Say(status, "Unattended access disabled locally"); schedule.HeartbeatNow();
        }
        /// <summary>
        /// The service's stop signal: any session ends with stopOrigin "supervisor", then the agent
        /// exits.
        /// </summary>
        internal void SupervisorStop() { Exit("supervisor"); }
        private void Exit(string origin)
        {
            if (exiting) return;
            exitOrigin = origin; exiting = true; tray.Visible = false;
            if (worker == null || !worker.IsAlive) { closeNow = true; Close(); }
        }

        private Reply Post(string path, object payload, byte[] frame = null) { Reply r = Program.Post(config, path, payload, frame); contact.Restart(); return r; }
        private Dictionary<string, object> Payload(params object[] pairs) { var p = Program.Identity(config, session == null ? null : session.sessionId); for (int i = 0; i < pairs.Length; i += 2) p[(string)pairs[i]] = pairs[i + 1]; return p; }
        private void Event(string type, string text) { if (session != null) Post("/api/remote/agent-event", Payload("type", type, "text", text)); }

        private void Work()
        {
            while (!exiting)
            {
                try { Step(); }
                catch (AgentRequestException ex)
                {
                    // No answer at all: a session survives short outages and ends only when contact
                    // is lost for long; outside one, status 0 means unreachable for now and retried.
                    if (ex.Status <= 0 && session != null) schedule.DelayInput(1000);
                    else if (ex.Status == 0) { schedule.DelayHeartbeat(3000); schedule.DelayInput(1000); Ui(() => { if (status.Text != AgentLanguage.Translate(LostText)) Say(status, AgentLanguage.Translate("Connecting to ") + config.Server); }); }
                    else if (session != null) EndSession(null, ex.Message);
                    else { schedule.DelayInput(3000); Ui(() => Say(status, ex.Message)); }
                }
                catch (Exception ex) { Trace.WriteLine(ex); schedule.DelayInput(1000); }
                // The lost text stays until the server answers again, so the user sees why control stopped.
                if (session != null && contact.ElapsedMilliseconds > LostAfterMs) EndSession(null, LostText);
                Thread.Sleep(15);
            }
            try { if (session != null) EndSession(exitOrigin, "Stopped"); } catch { }
            StopVideo();
            Ui(() => { closeNow = true; Close(); });
        }

        private void Step()
        {
            Action action;
            while (actions.TryDequeue(out action)) action();
            if (schedule.HeartbeatDue)
            {
                schedule.DelayHeartbeat(15000);
                Post("/api/heartbeat", Program.Heartbeat(config));
                if (session == null && prompted == null) Online();
            }
            string text;
            if (session != null && chatOutbox.TryPeek(out text)) { Event("chat", text); chatOutbox.TryDequeue(out text); }
            if (schedule.InputDue)
            {
                schedule.DelayInput(session == null ? 1000 : (session.separateInput ? 40 : 100));
                // A separate-input session reads its events from agent-input and polls for its
                // state once a second.
                bool separate = session != null && session.separateInput;
                if (separate) Apply(TimedPoll("/api/remote/agent-input"));
                if (!separate || pollClock.ElapsedMilliseconds >= 1000) { pollClock.Restart(); Poll(TimedPoll("/api/remote/agent-poll")); }
            }
            if (session != null && schedule.CaptureDue) CaptureScreen();
            if (session != null && schedule.MetadataDue)
            {
                schedule.DelayMetadata(5000);
                string input = Desktop.InputDesktopName();
                var snapshot = AgentPerformance.Snapshot(input, Desktop.Available() ? input : "Default");
                Post("/api/remote/agent-event", Payload("type", "metadata", "metadata", snapshot));
                AgentPerformance.Write(Program.MachineWorker || Program.MachineEnrollment ? AgentMachineRegistration.DefaultFolder : Program.Folder, snapshot);
            }
        }
        private Reply TimedPoll(string path)
        {
            AgentPerformance.BeginInput(); var watch = Stopwatch.StartNew();
            try { return Post(path, Payload()); } finally { AgentPerformance.Record("inputPollMs", watch.ElapsedMilliseconds); }
        }
        private void Online() { Ui(() => Say(status, Unattended ? "Online — unattended access enabled" : "Online — waiting for connection request")); }

        private void Poll(Reply r)
        {
            if (session != null)
            {
                // The named session has ended on the server's side: its reason, or "Session ended".
                if (r.state != "active" || r.error != null) { EndSession(null, r.error != null ? AgentLanguage.Translate(r.error) : "Session ended"); return; }
                if (r.requestKeyFrame && video != null) video.RequestKey();
                if (!session.separateInput) Apply(r);
                return;
            }
            Pending next = (r.sessions ?? new Pending[0]).FirstOrDefault(p => p.state == "pending");
            if (prompted != null && (next == null || next.sessionId != prompted.sessionId)) { prompted = null; Ui(() => { ShowRequest(null); Say(status, "Request expired or cancelled"); }); }
            if (next == null || prompted != null) return;
            // Unattended registrations approve by themselves; the banner still shows the session.
            if (Unattended) Approve(next);
            else { prompted = next; Ui(() => ShowRequest(next)); }
        }

        private void Approve(Pending p)
        {
            prompted = null; display = 0; quality = null;
            string wanted = p.videoCodec == "h264" && StartVideo() ? "h264" : "jpeg";
            session = p;
            Reply r = Post("/api/remote/agent-approve", Payload("videoCodec", wanted));
            codec = r.videoCodec ?? wanted;
            if (codec != "h264") StopVideo();
            schedule.ResetSession(); contact.Restart();
            Ui(() => { ShowRequest(null); ShowActive(true); Say(status, ""); chatLog.AppendText((p.organizationName + " " + p.email).Trim() + Environment.NewLine); });
        }
        private bool StartVideo() { StopVideo(); try { video = new VideoEngine(display, quality); return true; } catch (Exception ex) { Trace.WriteLine(ex.Message); return false; } }
        private void StopVideo() { if (video != null) { video.Dispose(); video = null; } }
        /// <summary>
        /// The session continues as JPEG frames: the helper failed, or the server asked for the
        /// fallback to be negotiated.
        /// </summary>
        private void Fallback() { StopVideo(); Reply r = Post("/api/remote/agent-video-fallback", Payload("videoCodec", "jpeg")); codec = r.videoCodec ?? "jpeg"; }

        /// <summary>
        /// The origin, when given, is sent with agent-stop; an ending decided by the server or by
        /// lost contact sends nothing.
        /// </summary>
        private void EndSession(string origin, string text)
        {
            string sid = session.sessionId;
            session = null; StopVideo(); codec = "jpeg"; schedule.ResetSession(); string dropped; while (chatOutbox.TryDequeue(out dropped)) { }
            Ui(() => { ShowActive(false); pointer.Clear(); Say(status, text); });
            if (origin != null) Post("/api/remote/agent-stop", Program.StopIdentity(config, sid, origin));
        }

        private void Apply(Reply r)
        {
            if (r.events == null) return;
            var watch = Stopwatch.StartNew();
            foreach (var e in r.events)
            {
                object type; e.TryGetValue("type", out type);
                switch (Convert.ToString(type))
                {
                    case "pointer": { int d = Int(e, "display"); double x = Number(e, "x"), y = Number(e, "y"); Ui(() => pointer.PointAt(d, x, y)); break; }
                    case "mouse": Desktop.Mouse(Int(e, "display"), Number(e, "x"), Number(e, "y"), Field(e, "action"), Field(e, "button"), Int(e, "delta")); break;
                    case "key": Desktop.Key(Int(e, "code"), Convert.ToBoolean(Value(e, "down") ?? false)); break;
                    case "text": Desktop.Text(Field(e, "text")); break;
                    case "sas": if (Program.MachineWorker) ManagedLifetime.RequestSas(); break;
                    case "chat": { string t = Field(e, "text"); Ui(() => chatLog.AppendText("Technician: " + t + Environment.NewLine)); break; }
                    case "clipboard": { string t = Field(e, "text"); if (!String.IsNullOrEmpty(t)) Ui(() => { try { Clipboard.SetText(t); } catch (System.Runtime.InteropServices.ExternalException) { Say(chatStatus, "Clipboard is busy. Try again."); } }); break; }
                    case "video": display = Int(e, "display"); quality = Field(e, "quality"); if (codec == "h264" && !StartVideo()) Fallback(); break;
                }
            }
            AgentPerformance.Record("applyMs", watch.ElapsedMilliseconds);
        }
        private static object Value(Dictionary<string, object> e, string key) { object v; return e.TryGetValue(key, out v) ? v : null; }
        private static string Field(Dictionary<string, object> e, string key) { return Convert.ToString(Value(e, key)); }
        private static int Int(Dictionary<string, object> e, string key) { return Convert.ToInt32(Value(e, key) ?? 0); }
        private static double Number(Dictionary<string, object> e, string key) { return Convert.ToDouble(Value(e, key) ?? double.NaN); }

        private void CaptureScreen()
        {
            var watch = Stopwatch.StartNew();
            try
            {
                if (video != null)
                {
                    schedule.DelayCapture(33);
                    object metadata; byte[] batch;
                    try { video.Ping(); batch = video.Batch(out metadata); }
                    catch (IOException) { Fallback(); return; }
                    if (batch != null && Post("/api/remote/agent-video-binary", Payload("video", metadata), batch).requestKeyFrame) video.RequestKey();
                    return;
                }
                schedule.DelayCapture(200);
                int width, height; byte[] frame = Jpeg(display, quality, !session.clientCursor, out width, out height);
                if (frame == null) return;
                try { Post("/api/remote/agent-frame-binary", Payload("width", width, "height", height, "display", display), frame); }
                catch (AgentRequestException ex) { if (!ex.CodecTransitionConflict) throw; Fallback(); }
            }
            finally { AgentPerformance.Record("captureMs", watch.ElapsedMilliseconds); }
        }
        /// <summary>
        /// One JPEG of the display scaled to the quality's target width; the cursor is drawn in
        /// when the viewer does not draw its own.
        /// </summary>
        internal static byte[] Jpeg(int display, string quality, bool drawCursor, out int width, out int height)
        {
            var screens = Screen.AllScreens; width = height = 0;
            if (display < 0 || display >= screens.Length) return null;
            Rectangle b = screens[display].Bounds;
            width = Math.Min(b.Width, VideoEngine.TargetWidth(quality)); height = (int)((long)b.Height * width / b.Width);
            using (var full = new Bitmap(b.Width, b.Height))
            {
                using (var g = Graphics.FromImage(full))
                {
                    g.CopyFromScreen(b.Location, Point.Empty, b.Size);
                    if (drawCursor) try { Cursors.Default.Draw(g, new Rectangle(Cursor.Position.X - b.Left, Cursor.Position.Y - b.Top, 32, 32)); } catch (Exception ex) { Trace.WriteLine(ex.Message); }
                }
                using (var scaled = new Bitmap(full, width, height)) using (var stream = new MemoryStream())
                {
                    var encoder = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                    using (var options = new EncoderParameters(1)) { options.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality == "sharp" ? 85L : 65L); scaled.Save(stream, encoder, options); }
                    return stream.ToArray();
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { exiting = true; tray.Visible = false; tray.Dispose(); pointer.Dispose(); StopVideo(); }
            base.Dispose(disposing);
        }
    }
}
