/*
 * Starts RemoteHubAgent.exe under mono as a separate process, driving it with command-line
 * switches against a StubServer on loopback. It checks exit codes, standard error, the agent.json
 * the agent writes and how many successful calls the server logged. Each test gets a fresh folder
 * through REMOTEHUB_AGENT_DIR, so registrations from one test never reach another. Remote sessions
 * are opened through the server's viewer endpoints, and their input is confirmed by polling the
 * agent's standard error with Pump. The machine and update tests move a shared file aside first
 * and put it back in finally, so that setup and restore must stay paired.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using BrasaLor.Connect.ServiceHost;
using Connect.Updates;
using Xunit;
using static RemoteHubAgent.Tests.Support;

namespace RemoteHubAgent.Tests
{
    /// <summary>
    /// RemoteHubAgent.exe started as its users start it, against the stub server.
    /// </summary>
    public class ProcessTests
    {
        /// <summary>
        /// Returns a new, uncreated path under the temp folder on every call; nothing here creates
        /// it, and the agent's first run writes agent.json into it.
        /// </summary>
        static string Folder() { return Path.Combine(Path.GetTempPath(), "connect-agent-" + Guid.NewGuid().ToString("N")); }
        /// <summary>
        /// Reads the DeviceId entry from the folder's agent.json; a missing file or key throws,
        /// which fails the calling test.
        /// </summary>
        static string DeviceId(string folder) { return (string)Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(folder, "agent.json")))["DeviceId"]; }

        [Fact]
        public void OnceRegistersHeartbeatsReplacesAndRefusesAnotherServer()
        {
            string folder = Folder();
            // The server accepts ONE as an ordinary code and TWO as an unattended code; the first
            // is used to register and the second to replace the registration.
            using (var server = new StubServer("--code ONE --unattended-code TWO"))
            {
                // Item1 is the agent's exit code and Item2 its standard error; 0 means the
                // one-shot registration succeeded.
                Assert.Equal(0, Agent(folder, "--once --server " + server.Url + " --code ONE").Item1);
                // The saved heartbeat token must start with the dpapi: prefix rather than appear
                // as given by the server.
                Assert.Contains("\"HeartbeatToken\":\"dpapi:", File.ReadAllText(Path.Combine(folder, "agent.json")));
                string first = DeviceId(folder);
                // A bare --once reuses the saved server and registration; the count of 2 shows the
                // registering run also sent a heartbeat, plus this one.
                Assert.Equal(0, Agent(folder, "--once").Item1);
                Assert.Equal(2, server.Calls("/api/heartbeat"));
                // Replacing with code TWO must yield a different DeviceId and exactly one
                // successful re-enroll call.
                Assert.Equal(0, Agent(folder, "--once --replace-registration --code TWO").Item1);
                Assert.NotEqual(first, DeviceId(folder)); Assert.Equal(1, server.Calls("/api/re-enroll"));
                // Naming a server other than the saved one gives exit code 1 and the message
                // checked below, with no registration change.
                var refused = Agent(folder, "--once --server http://127.0.0.1:1");
                Assert.Equal(1, refused.Item1); Assert.Contains("registered with a different server", refused.Item2);
            }
        }

        /// <summary>
        /// An unattended registration approves without a prompt; mouse, key and text events reach
        /// SendInput (the user32 stand-in prints them), directly and through agent-input.
        /// </summary>
        [Fact]
        public void UnattendedSessionAppliesRemoteInput()
        {
            string folder = Folder();
            using (var server = new StubServer("--unattended-code TWO"))
            {
                // Registering with --allow-unattended and the unattended code first is what lets
                // the later sessions go active without any prompt.
                Assert.Equal(0, Agent(folder, "--once --allow-unattended --server " + server.Url + " --code TWO").Item1);
                var error = new StringBuilder();
                // No arguments starts the agent in its long-running mode, reading the registration
                // from the same folder.
                using (var agent = Start(Path.Combine(AgentBin, "RemoteHubAgent.exe"), "", new Dictionary<string, string> { { "REMOTEHUB_AGENT_DIR", folder } }))
                {
                    // Standard error arrives on another thread, so every append and read of the
                    // buffer takes the same lock.
                    agent.ErrorDataReceived += (s, e) => { lock (error) error.AppendLine(e.Data); }; agent.BeginErrorReadLine();
                    try
                    {
                        string sid = server.Request(DeviceId(folder));
                        // Waits with no prompt answered; the session reaching active is the proof
                        // of unattended approval.
                        Pump(() => (string)server.Session(sid)["state"] == "active");
                        // x and y are fractions of display 0, here half the width and a quarter of
                        // the height.
                        server.Send(sid, new { type = "mouse", display = 0, x = 0.5, y = 0.25, action = "down", button = "left" });
                        server.Send(sid, new { type = "key", code = 0x25, down = true });
                        // Computes the expected absolute coordinates with the same Desktop and
                        // VisualPointer helpers on the primary screen, so the expectation follows
                        // whatever screen size the test machine reports.
                        Point at = Desktop.Normalized(SystemInformation.VirtualScreen, VisualPointer.Position(Screen.PrimaryScreen.Bounds, 0.5, 0.25));
                        // All three lines must appear: the mouse event at the computed dx and dy,
                        // a line ending in flags=0x2, and the key-down for vk 0x25.
                        Pump(() => { lock (error) { string e = error.ToString(); return e.Contains("SendInput mouse dx=" + at.X + " dy=" + at.Y + " data=0 flags=0xc001") && e.Contains("flags=0x2\n") && e.Contains("SendInput key vk=0x25 down flags=0x1"); } });
                        // Ends the first session before opening a second one with separate input.
                        server.Post("/viewer/end", new { sessionId = sid });
                        // The third argument asks for separate input, which makes the agent-input
                        // call counted below happen.
                        string separate = server.Request(DeviceId(folder), "jpeg", true);
                        Pump(() => (string)server.Session(separate)["state"] == "active");
                        server.Send(separate, new { type = "text", text = "hi" });
                        // The text "hi" is complete once the key-up for its last character,
                        // U+0069, has been printed.
                        Pump(() => { lock (error) return error.ToString().Contains("SendInput unicode char=U+0069 up"); });
                        // Shows the text travelled through the separate agent-input endpoint at
                        // least once.
                        Assert.True(server.Calls("/api/remote/agent-input") > 0);
                    }
                    finally { agent.Kill(); }
                }
            }
        }

        /// <summary>
        /// As root (administrator and SYSTEM on Mono): machine enrollment writes a registration the
        /// service approves, the worker runs on it, and refuses one that is not unattended.
        /// </summary>
        [Fact]
        public void MachineEnrollmentAndWorker()
        {
            // The machine registration lives in a fixed default folder shared with the real
            // machine, so any existing file is saved under a backup name.
            string path = Path.Combine(AgentMachineRegistration.DefaultFolder, "agent.machine.json"), backup = path + ".test-backup", folder = Folder();
            // Moving the existing file aside makes the test start with no machine registration;
            // finally moves it back.
            if (File.Exists(path)) File.Move(path, backup);
            try
            {
                using (var server = new StubServer("--unattended-code TWO"))
                {
                    // Even with the unattended code, machine enrollment without --allow-unattended
                    // exits with 5.
                    Assert.Equal(5, Agent(folder, "--machine-enroll --once --server " + server.Url + " --code TWO").Item1);
                    Assert.Equal(0, Agent(folder, "--machine-enroll --allow-unattended --once --server " + server.Url + " --code TWO").Item1);
                    // The file the agent just wrote must pass the service's own gate.
                    Assert.True(ServiceRegistrationGate.Approved(path));
                    // A second run reuses the saved machine registration, and together with the
                    // enrolling run gives two heartbeats.
                    Assert.Equal(0, Agent(folder, "--machine-enroll --allow-unattended --once").Item1);
                    Assert.Equal(2, server.Calls("/api/heartbeat"));
                    // The worker gets no REMOTEHUB_AGENT_DIR, so only the machine registration can
                    // supply its identity.
                    using (var worker = Start(Path.Combine(AgentBin, "RemoteHubAgent.exe"), "--machine-service-worker --background"))
                    {
                        // The worker counts as running once a third heartbeat arrives and the
                        // first device carries metadata.
                        try { Pump(() => server.Calls("/api/heartbeat") == 3 && ((Dictionary<string, object>)server.Devices()[0])["metadata"] != null); }
                        finally { worker.Kill(); }
                    }
                    // Rewriting the approved registration as attended is what makes the next
                    // worker start be refused.
                    var c = AgentMachineRegistration.LoadApproved(null); c.ConnectionMode = "attended"; AgentMachineRegistration.SaveApproved(c, null, true);
                    var refused = Agent(folder, "--machine-service-worker");
                    Assert.Equal(1, refused.Item1); Assert.Contains("Machine registration is not approved for pre-logon access.", refused.Item2);
                }
            }
            finally { File.Delete(path); if (File.Exists(backup)) File.Move(backup, path); }
        }

        /// <summary>
        /// On Mono root is SYSTEM: the access password dialog and the tray both refuse it.
        /// </summary>
        [Fact]
        public void AccessPasswordAndTrayRefuseSystem()
        {
            // Each call gets its own fresh folder; exit code 5 is the refusal for all three
            // switches.
            Assert.Equal(5, Agent(Folder(), "--device-access-settings").Item1);
            Assert.Equal(5, Agent(Folder(), "--service-tray").Item1);
            Assert.Equal(5, Agent(Folder(), "--service-tray --once").Item1);
        }

        /// <summary>
        /// The tray's update path: check the feed, download and verify, start the installer
        /// stand-in; a file that no longer matches the feed's hash is refused and deleted.
        /// </summary>
        [Fact]
        public void UpdateCheckDownloadVerifyAndInstall()
        {
            // Path.Combine with one argument returns it unchanged, giving a unique .exe path;
            // record is an empty temp file for the installer's arguments.
            string installer = Path.Combine(Folder() + ".exe"), record = Path.GetTempFileName();
            File.Copy(Path.Combine(Root, "stubs", "Installer", "bin", Configuration, "net48", "Connect.Installer.exe"), installer);
            using (var server = new StubServer("--release 0.25.0 --installer " + installer))
            {
                // Set in the test process because WindowsUpdates below runs in-process and reads
                // them.
                Environment.SetEnvironmentVariable("CONNECT_UPDATE_SERVER", server.Url); Environment.SetEnvironmentVariable("CONNECT_INSTALLER_RECORD", record);
                var updates = new WindowsUpdates("agent");
                // The per-user update state is saved and removed so Due and ShouldNotify start
                // from nothing, then restored in finally.
                string state = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrasaLor", "Connect Agent", "updates-agent.json"), kept = File.Exists(state) ? File.ReadAllText(state) : null;
                if (kept != null) File.Delete(state);
                // The first Due is true and the second false, so reading Due records the check;
                // ShouldNotify stays true only until Notified is called for that version.
                try { Assert.True(updates.Due); Assert.False(updates.Due); Assert.True(updates.ShouldNotify("0.25.0")); updates.Notified("0.25.0"); Assert.False(updates.ShouldNotify("0.25.0")); }
                finally { File.Delete(state); if (kept != null) File.WriteAllText(state, kept); }
                // Result blocks until the feed answers; the server serves release 0.25.0.
                var release = updates.CheckAsync().Result;
                Assert.True(ReleasePolicy.Newer(release.version, RemoteHubShared.AgentBuildInfo.Version));
                string path = updates.DownloadAsync(release).Result;
                // The record file then holds the arguments the installer received, each one
                // quoted.
                updates.RunInstaller(path, "--update --server \"https://connect.example\"", true);
                Pump(() => File.ReadAllText(record).Contains("\"--update\" \"--server\" \"https://connect.example\""));
                // Appending bytes makes the served file no longer match the hash the feed
                // published.
                File.AppendAllText(installer, "changed");
                // Counts leftover download files first, so the check after the failure can show
                // none was left behind.
                int before = Directory.GetFiles(Path.GetTempPath(), "ConnectAgentUpdate-*").Length;
                // Result wraps the task's failure in AggregateException; the inner
                // InvalidDataException is the hash refusal.
                Assert.IsType<InvalidDataException>(Assert.ThrowsAny<AggregateException>(() => updates.DownloadAsync(release).Result).InnerException);
                Assert.Equal(before, Directory.GetFiles(Path.GetTempPath(), "ConnectAgentUpdate-*").Length);
            }
        }
    }
}
