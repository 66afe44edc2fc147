/*
 * Provides three pieces of an agent process. The first is an elevated dialog that sets or removes
 * a computer access password by posting a policy to the server. The second records input and
 * capture timings in memory and can write them to a JSON file for each desktop. The third creates
 * named global events, keyed by process ID, that carry stop, secure-attention and current-desktop
 * signals between this process and holders of those names. The dialog runs from the command-line
 * flag that Launch passes to a relaunched, elevated copy of the executable. The timing store is
 * shared by every caller through static dictionaries under one lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.IO.Compression;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using RemoteHubShared;

namespace RemoteHubAgent {
internal static class DeviceAccessSettings {
    /// <summary>
    /// True only for an administrator who is not the LocalSystem account. An administrator running
    /// as SYSTEM gets false, so Run refuses the dialog.
    /// </summary>
    internal static bool MayConfigure(bool admin, bool system) { return admin && !system; }
    internal static void Launch() {
        try {
            // With shell execute, the runas verb asks for elevation. A declined prompt or a failed
            // start throws, and the catch shows the message instead.
            Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--device-access-settings") {
                UseShellExecute = true, Verb = "runas"
            });
        } catch {
            MessageBox.Show("Administrator approval is required to manage this computer's access password.", "Connect Agent");
        }
    }
    internal static int Run() {
        var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        // Exit code 5 ends the process before any UI is shown when the caller may not configure.
        if (!MayConfigure(principal.IsInRole(WindowsBuiltInRole.Administrator), identity.IsSystem)) { return 5; }
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        Config config;
        try {
            // A null registration and a failed connection check both reach the same catch, which
            // shows one message and returns exit code 1.
            config = AgentMachineRegistration.LoadApproved(null);
            if (config == null) { throw new InvalidOperationException("A registered machine-service Agent is required."); }
            Program.ValidateConnection(config.Server, config.CertificatePin);
        } catch {
            MessageBox.Show("A registered machine-service Agent is required. Its protected registration could not be read.", "Computer access password");
            return 1;
        }
        using (var dialog = new Form { Text = "Connect — Computer access password", Width = 540, Height = 390, StartPosition = FormStartPosition.CenterScreen, Font = new Font("Segoe UI", 10F), MinimizeBox = false, MaximizeBox = false, FormBorderStyle = FormBorderStyle.FixedDialog }) {
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), ColumnCount = 1, RowCount = 7 };
            dialog.Controls.Add(layout);
            layout.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(480, 0), Text = "Require a separate password before every new Connect connection to this computer. This is not your Windows password. Changes disconnect current viewers. Only a local Windows administrator can manage this setting in Agent." });
            layout.Controls.Add(new Label { Text = "New password (12–256 characters)", AutoSize = true });
            var password = new TextBox { UseSystemPasswordChar = true, MaxLength = 256, Dock = DockStyle.Fill };
            layout.Controls.Add(password);
            layout.Controls.Add(new Label { Text = "Confirm password", AutoSize = true });
            var confirm = new TextBox { UseSystemPasswordChar = true, MaxLength = 256, Dock = DockStyle.Fill };
            layout.Controls.Add(confirm);
            var status = new Label { AutoSize = true, MaximumSize = new Size(480, 0) };
            layout.Controls.Add(status);
            var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
            layout.Controls.Add(buttons);
            var save = new Button { Text = "Set / change password", AutoSize = true };
            var remove = new Button { Text = "Remove password", AutoSize = true };
            var cancel = new Button { Text = "Close", AutoSize = true };
            buttons.Controls.AddRange(new Control[] { save, remove, cancel });
            bool busy = false;
            // Click handlers run on the UI thread, so busy is checked and set on one thread and
            // blocks a second apply while a post is pending. Only enabling is validated: at least
            // 12 characters (MaxLength caps it at 256) and an exact match with the confirmation.
            Func<bool, Task> apply = async delegate(bool enabled) {
                if (busy) { return; }
                if (enabled && (password.Text.Length < 12 || password.Text != confirm.Text)) {
                    status.Text = "Use 12–256 characters and matching confirmation."; return;
                }
                if (!enabled && MessageBox.Show(dialog, "Remove this computer's additional access password? Current viewers will be disconnected.", "Computer access password", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) { return; }
                busy = true; save.Enabled = remove.Enabled = cancel.Enabled = false;
                // The password is copied before the text boxes are cleared, so the fields are
                // emptied whether the post succeeds or fails.
                string newPassword = enabled ? password.Text : null;
                password.Clear(); confirm.Clear(); status.Text = "Applying protected access policy…";
                try {
                    var payload = Program.Identity(config, null);
                    payload["enabled"] = enabled;
                    if (enabled) { payload["password"] = newPassword; }
                    // The post runs on the thread pool to keep the dialog responsive. The await
                    // resumes on the UI thread, so the later status updates touch controls safely.
                    var reply = await Task.Run(() => Program.Post(config, "/api/remote/agent-access-policy", payload, null));
                    payload.Remove("password");
                    // A reply that is not ok becomes an exception, so it gets the same failure
                    // text as a network error.
                    if (!reply.ok) { throw new InvalidOperationException(); }
                    status.Text = enabled ? "Access password enabled. Existing viewers were disconnected." : "Access password removed. Existing viewers were disconnected.";
                } catch {
                    status.Text = "Could not confirm the change. Check the server connection and retry; no local success is assumed.";
                } finally { newPassword = null; busy = false; save.Enabled = remove.Enabled = cancel.Enabled = true; }
            };
            save.Click += async delegate { await apply(true); };
            remove.Click += async delegate { await apply(false); };
            cancel.Click += delegate { dialog.Close(); };
            // Cancels closing while a change is in flight, so the await never resumes into a
            // disposed form.
            dialog.FormClosing += delegate(object sender, FormClosingEventArgs args) { if (busy) { args.Cancel = true; } };
            dialog.ShowDialog();
        }
        // Returns 0 once the dialog closes, whether or not any change was confirmed.
        return 0;
    }
}
/// <summary>
/// Keeps the last and the largest value for each known timing name, guarded by gate. Snapshot reads
/// both under the same lock.
/// </summary>
internal static class AgentPerformance {
    static readonly object gate = new object();
    static readonly Dictionary<string,int> last = new Dictionary<string,int>();
    static readonly Dictionary<string,int> maximum = new Dictionary<string,int>();
    /// <summary>
    /// Only these five names are accepted by Record, and only these are emitted by Snapshot and
    /// Write.
    /// </summary>
    static readonly string[] names = new[] { "inputPollMs", "inputGapMs", "captureMs", "clipboardMs", "applyMs" };
    static readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// -1 marks that no input has been seen yet.
    /// </summary>
    static long began = -1;
    internal static void BeginInput() {
        long now = clock.ElapsedMilliseconds;
        // The gap is the time between consecutive calls. Calls at 1000 ms and 1040 ms record
        // inputGapMs = 40, and the first call only sets the mark.
        if (began >= 0) { Record("inputGapMs", now - began); }
        began = now;
    }
    internal static void Record(string name, long milliseconds) {
        if (Array.IndexOf(names, name) < 0) { throw new ArgumentException("Unknown timing name"); }
        // Clamps to 0..60000: -5 becomes 0 and 90000 becomes 60000.
        int value = (int)Math.Max(0, Math.Min(60000, milliseconds));
        // TryGetValue leaves old at 0 for a new name, so the first maximum equals the value.
        lock (gate) { last[name] = value; int old; maximum.TryGetValue(name, out old); maximum[name] = Math.Max(old, value); }
    }
    /// <summary>
    /// Any other name, including null, is reported as Unknown.
    /// </summary>
    static string Kind(string desktop) { return desktop == "Default" || desktop == "Winlogon" ? desktop : "Unknown"; }
    internal static Dictionary<string,object> Snapshot(string inputDesktop, string workerDesktop) {
        var result = new Dictionary<string,object> { { "schema", 1 }, { "agentVersion", AgentBuildInfo.Version }, { "inputDesktop", Kind(inputDesktop) }, { "workerDesktop", Kind(workerDesktop) }, { "atUtc", DateTime.UtcNow.ToString("o") } };
        // A name never recorded reports 0 for both its value and its Max.
        lock (gate) { foreach (string name in names) { int v; result[name] = last.TryGetValue(name, out v) ? v : 0; result[name + "Max"] = maximum.TryGetValue(name, out v) ? v : 0; } }
        return result;
    }
    /// <summary>
    /// Builds a fresh record from the snapshot instead of serializing it directly, mapping the
    /// desktops again and clamping each value. Returns false when the folder is missing or any step
    /// throws.
    /// </summary>
    internal static bool Write(string folder, Dictionary<string,object> snapshot) {
        string temp = null;
        try {
            if (!Directory.Exists(folder)) { return false; }
            // The file name follows the input desktop kind: performance-default.json,
            // performance-winlogon.json or performance-unknown.json.
            string id = Kind(Convert.ToString(snapshot["inputDesktop"])).ToLowerInvariant();
            var record = new Dictionary<string,object> { { "schema", 1 }, { "agentVersion", AgentBuildInfo.Version }, { "inputDesktop", Kind(Convert.ToString(snapshot["inputDesktop"])) }, { "workerDesktop", Kind(Convert.ToString(snapshot["workerDesktop"])) }, { "atUtc", DateTime.UtcNow.ToString("o") } };
            // Missing or non-int entries become 0.
            foreach (string name in names) { foreach (string suffix in new[] {name, name + "Max"}) { object value; record[suffix] = snapshot.TryGetValue(suffix, out value) && value is int ? Math.Max(0, Math.Min(60000, (int)value)) : 0; } }
            string path = Path.Combine(folder, "performance-" + id + ".json");
            // The full JSON goes to a temporary file tagged with the process ID and then replaces
            // the target, so readers see either the old file or the complete new one.
            temp = path + ".tmp-" + Process.GetCurrentProcess().Id;
            File.WriteAllText(temp, Program.Serializer().Serialize(record), new UTF8Encoding(false));
            // File.Replace needs an existing destination, so the first write moves the file
            // instead.
            if (File.Exists(path)) { File.Replace(temp, path, null); } else { File.Move(temp, path); }
            return true;
        } catch {
            return false;
        } finally {
            // The temporary file survives only if writing or replacing failed, and it is deleted
            // here.
            if (temp != null) { try { if (File.Exists(temp)) { File.Delete(temp); } } catch { } }
        }
    }
}
/// <summary>
/// When enabled, creates the named events and a 200 ms UI-thread timer that watches the stop event.
/// </summary>
internal sealed class ManagedLifetime : IDisposable {
    EventWaitHandle stop; EventWaitHandle sas; EventWaitHandle desktopDefault; EventWaitHandle desktopWinlogon; System.Windows.Forms.Timer timer;
    public ManagedLifetime(AgentForm form, bool enabled) {
        // A disabled instance holds no handles: Dispose does nothing and ReportDesktop returns at
        // once.
        if (!enabled) { return; }
        var security = new EventWaitHandleSecurity();
        var user = WindowsIdentity.GetCurrent().User;
        security.AddAccessRule(new EventWaitHandleAccessRule(user, EventWaitHandleRights.FullControl, AccessControlType.Allow));
        // S-1-5-18 is the LocalSystem SID, so both the current user and SYSTEM get full control.
        security.AddAccessRule(new EventWaitHandleAccessRule(new SecurityIdentifier("S-1-5-18"), EventWaitHandleRights.FullControl, AccessControlType.Allow));
        bool created;
        stop = new EventWaitHandle(false, EventResetMode.ManualReset, "Global\\RemoteHubStop-" + Process.GetCurrentProcess().Id, out created, security);
        // If created is false, the name already existed, so the existing event is not used.
        if (!created) { stop.Dispose(); throw new InvalidOperationException("Managed stop signal already exists"); }
        bool sasCreated;
        // An auto-reset event releases one waiter for each Set and then resets itself.
        sas = new EventWaitHandle(false, EventResetMode.AutoReset, "Global\\RemoteHubSas-" + Process.GetCurrentProcess().Id, out sasCreated, security);
        // The field is cleared so Dispose does not dispose it again. The caller gets no object when
        // the constructor throws, so Dispose here releases the events already created.
        if (!sasCreated) { sas.Dispose(); sas = null; Dispose(); throw new InvalidOperationException("Managed secure-attention signal already exists"); }
        // If either desktop event fails, every event created so far is released before rethrowing.
        try { desktopDefault = DesktopSignal("Default", security); desktopWinlogon = DesktopSignal("Winlogon", security); } catch { Dispose(); throw; }
        timer = new System.Windows.Forms.Timer { Interval = 200 };
        // When the manual-reset stop event is set, SupervisorStop is called. Otherwise the current
        // input desktop is published.
        timer.Tick += delegate { if (stop.WaitOne(0)) { form.SupervisorStop(); } else { ReportDesktop(Desktop.InputDesktopName()); } };
        timer.Start();
    }
    static EventWaitHandle DesktopSignal(string name, EventWaitHandleSecurity security) {
        bool created;
        // Produces names such as Global\RemoteHubDesktopDefault- followed by the process ID.
        var result = new EventWaitHandle(false, EventResetMode.ManualReset, "Global\\RemoteHubDesktop" + name + "-" + Process.GetCurrentProcess().Id, out created, security);
        if (!created) { result.Dispose(); throw new InvalidOperationException("Managed desktop signal already exists"); }
        return result;
    }
    internal void ReportDesktop(string name) {
        if (desktopDefault == null || desktopWinlogon == null) { return; }
        // At most one desktop event is set at a time, and any other desktop name clears both.
        if (name == "Default") { desktopWinlogon.Reset(); desktopDefault.Set(); }
        else if (name == "Winlogon") { desktopDefault.Reset(); desktopWinlogon.Set(); }
        else { desktopDefault.Reset(); desktopWinlogon.Reset(); }
    }
    internal static bool RequestSas() {
        try {
            // Opens the event by name for this process ID. Returns false if it does not exist, as
            // when the lifetime is disabled, or if opening fails.
            using (var handle = EventWaitHandle.OpenExisting("Global\\RemoteHubSas-" + Process.GetCurrentProcess().Id)) { return handle.Set(); }
        } catch { return false; }
    }
    /// <summary>
    /// The null checks let this run on disabled or partly constructed instances.
    /// </summary>
    public void Dispose() {
        if (timer != null) { timer.Stop(); timer.Dispose(); }
        if (desktopDefault != null) { desktopDefault.Dispose(); }
        if (desktopWinlogon != null) { desktopWinlogon.Dispose(); }
        if (sas != null) { sas.Dispose(); }
        if (stop != null) { stop.Dispose(); }
    }
}
}
