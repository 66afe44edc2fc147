using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;
using static RemoteHubAgent.Tests.Support;

namespace RemoteHubAgent.Tests
{
    /// <summary>
    /// The agent window in this process against the stub server, clicked as its user would.
    /// </summary>
    public class FormTests
    {
        static AgentForm Online(StubServer server, Config config)
        {
            var form = new AgentForm(config, new string[0], true, null); form.Show();
            Pump(() => server.Calls("/api/heartbeat") > 0 && (Shows(form, "Online — waiting for connection request") || Shows(form, "Online — unattended access enabled")));
            return form;
        }
        static string Active(StubServer server, AgentForm form, Config config, string codec = "jpeg")
        {
            string sid = server.Request(config.DeviceId, codec);
            if (!config.AllowUnattended) { Pump(() => Shows(form, "Allow screen + control")); Click(form, "Allow screen + control"); }
            Pump(() => Shows(form, "REMOTE CONTROL ACTIVE — use Disconnect to stop") || Shows(form, "UNATTENDED CONTROL ACTIVE — Disconnect to stop"));
            return sid;
        }
        /// <summary>
        /// A fresh stub server, a registration through Program.Enroll, and the window online on it.
        /// </summary>
        static void WithOnline(bool unattended, Action<StubServer, AgentForm, Config> body)
        {
            Fresh();
            using (var server = new StubServer(unattended ? "--unattended-code TWO" : "--code ONE"))
            {
                var config = Program.Enroll(server.Url, unattended ? "TWO" : "ONE", null, unattended);
                using (var form = Online(server, config)) body(server, form, config);
            }
        }
        static IEnumerable<object> List(Dictionary<string, object> session, string key) { return ((System.Collections.IEnumerable)session[key]).Cast<object>(); }

        [Fact]
        public void RegistersFromWindowAndGoesOnline()
        {
            Fresh();
            using (var server = new StubServer("--code ONE"))
            using (var form = new AgentForm(null, new[] { "--server", server.Url }, true, null))
            {
                form.Show();
                Click(form, "Register computer");
                Assert.True(Shows(form, "Enter the one-time deployment code from your administrator."));
                All(form).OfType<TextBox>().ElementAt(1).Text = "ONE";
                Click(form, "Register computer");
                Pump(() => Shows(form, "Online — waiting for connection request") && Shows(form, "Connection policy: ask for approval on every connection"));
                Assert.Contains("dpapi:", File.ReadAllText(Program.ConfigPath));
                var metadata = (Dictionary<string, object>)((Dictionary<string, object>)server.Devices()[0])["metadata"];
                Assert.True(Convert.ToInt64(metadata["uptimeSeconds"]) > 0); Assert.True(metadata.ContainsKey("idleSeconds"));
            }
        }

        [Fact]
        public void RegistrationErrorsAreShown()
        {
            Fresh();
            using (var server = new StubServer("--code ONE"))
            using (var form = new AgentForm(null, new[] { "--server", server.Url }, true, null))
            {
                form.Show(); var boxes = All(form).OfType<TextBox>().ToArray();
                boxes[1].Text = "WRONG"; Click(form, "Register computer");
                Pump(() => Shows(form, "Deployment code is invalid or was already used"));
                boxes[2].Text = "abc"; Click(form, "Register computer");
                Pump(() => Shows(form, "Certificate SHA-256 must contain 64 hexadecimal characters."));
                boxes[0].Text = "http://127.0.0.1:1"; boxes[2].Text = ""; Click(form, "Register computer");
                Pump(() => Shows(form, "Cannot reach the server. Check its address and certificate."));
                Assert.False(File.Exists(Program.ConfigPath));
            }
        }

        [Fact]
        public void RequestRejectedThenAllowedSendsFrames()
        {
            WithOnline(false, (server, form, config) =>
            {
                string first = server.Request(config.DeviceId);
                Pump(() => Shows(form, "Allow screen + control") && Shows(form, "Connection request from:\nAcme IT\ntech@example.com"));
                Click(form, "Reject / Disconnect");
                Pump(() => (string)server.Session(first)["state"] == "ended");
                Assert.Equal("local", server.Session(first)["stopOrigin"]);
                string second = Active(server, form, config);
                Pump(() => (int)server.Session(second)["frames"] > 0);
                Assert.Equal("jpeg", server.Session(second)["frameCodec"]);
            });
        }

        [Fact]
        public void RequestThatDisappearsIsExpired()
        {
            WithOnline(false, (server, form, config) =>
            {
                string sid = server.Request(config.DeviceId);
                Pump(() => Shows(form, "Allow screen + control"));
                server.Post("/viewer/end", new { sessionId = sid });
                Pump(() => Shows(form, "Request expired or cancelled") && !Shows(form, "Allow screen + control"));
            });
        }

        [Fact]
        public void ChatAndClipboardPassBothWays()
        {
            WithOnline(false, (server, form, config) =>
            {
                Click(form, "Send chat"); Assert.True(Shows(form, "Chat is available during an active session"));
                string sid = Active(server, form, config);
                server.Send(sid, new { type = "chat", text = "hello from tech" });
                server.Send(sid, new { type = "clipboard", text = "from the technician" });
                var log = All(form).OfType<TextBox>().First(t => t.Multiline);
                Pump(() => log.Text.Contains("Technician: hello from tech") && Clipboard.GetText() == "from the technician");
                All(form).OfType<TextBox>().First(t => !t.Multiline).Text = "hello from user"; Click(form, "Send chat");
                Clipboard.SetText("from the user"); Click(form, "Send clipboard text");
                Assert.True(Shows(form, "You shared clipboard text."));
                Pump(() => server.Log.Contains("agent-event") && List(server.Session(sid), "chat").Contains("hello from user") && List(server.Session(sid), "clipboard").Contains("from the user"));
                Clipboard.SetText(new string('x', AgentForm.ClipboardLimit + 1)); Click(form, "Send clipboard text");
                Assert.True(Shows(form, "Clipboard must contain text up to 16,000 characters"));
            });
        }

        [Fact]
        public void DisconnectLocallyAndSessionEndedByServer()
        {
            WithOnline(false, (server, form, config) =>
            {
                string first = Active(server, form, config);
                Click(form, "Reject / Disconnect");
                Pump(() => Shows(form, "Disconnected locally") && (string)server.Session(first)["stopOrigin"] == "local");
                string second = Active(server, form, config);
                server.Post("/viewer/end", new { sessionId = second });
                Pump(() => Shows(form, "Session ended") && !Shows(form, "REMOTE CONTROL ACTIVE — use Disconnect to stop"));
            });
        }

        [Fact]
        public void LostServerStopsControl()
        {
            Fresh();
            var server = new StubServer("--code ONE");
            var config = Program.Enroll(server.Url, "ONE", null);
            using (var form = Online(server, config))
            {
                Active(server, form, config);
                server.Dispose();
                Pump(() => Shows(form, "Connection lost — control stopped") && !Shows(form, "REMOTE CONTROL ACTIVE — use Disconnect to stop"), AgentForm.LostAfterMs + 10000);
            }
        }

        [Fact]
        public void VideoThroughHelperFallsBackToJpegWhenItDies()
        {
            VideoEngine.HelperDirectory = AgentBin;
            WithOnline(false, (server, form, config) =>
            {
                string sid = Active(server, form, config, "h264");
                Pump(() => (string)server.Session(sid)["frameCodec"] == "h264");
                using (var frame = new System.Net.WebClient()) Assert.Equal(0xFF, frame.DownloadData(server.Url + "/viewer/frame?id=" + sid)[0]);
                Func<string, Process[]> helpers = arguments => Process.GetProcesses().Where(p => { try { return File.ReadAllText("/proc/" + p.Id + "/cmdline").Replace('\0', ' ').Contains("Connect.VideoHost.exe --stream " + Process.GetCurrentProcess().Id + arguments); } catch (IOException) { return false; } }).ToArray();
                server.Send(sid, new { type = "video", display = 0, quality = "fast" });
                Pump(() => helpers(" 0 960 900000").Length == 1 && helpers(" 0 1920").Length == 0);
                foreach (var helper in helpers("")) helper.Kill();
                Pump(() => (string)server.Session(sid)["frameCodec"] == "jpeg" && (string)server.Session(sid)["videoCodec"] == "jpeg");
            });
        }

        /// <summary>
        /// Minimizes as a window manager does under Mono: _NET_WM_STATE_HIDDEN on the form's X window,
        /// which stays while the form is hidden since no window manager runs here to clear it.
        /// </summary>
        static void Minimize(Form form)
        {
            IntPtr display = XOpenDisplay(IntPtr.Zero), root, parent, children; int count;
            XQueryTree(display, form.Handle, out root, out parent, out children, out count);
            XChangeProperty(display, parent, XInternAtom(display, "_NET_WM_STATE", false), XInternAtom(display, "ATOM", false), 32, 0, new[] { XInternAtom(display, "_NET_WM_STATE_HIDDEN", false) }, 1);
            XCloseDisplay(display);
        }
        [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr display);
        [DllImport("libX11.so.6")] static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
        [DllImport("libX11.so.6")] static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root, out IntPtr parent, out IntPtr children, out int count);
        [DllImport("libX11.so.6")] static extern int XChangeProperty(IntPtr display, IntPtr window, IntPtr property, IntPtr type, int format, int mode, IntPtr[] data, int count);

        [Fact]
        public void MinimizedWindowHidesAndComesBackForRequest()
        {
            WithOnline(false, (server, form, config) =>
            {
                Minimize(form);
                Pump(() => !form.Visible);
                Active(server, form, config);
            });
        }

        [Fact]
        public void UnattendedSessionOpensWindowFromTray()
        {
            WithOnline(true, (server, form, config) =>
            {
                form.Close(); Application.DoEvents(); Assert.False(form.Visible);
                Active(server, form, config);
            });
        }

        static ToolStripItem Tray(AgentForm form, string text) { return ((NotifyIcon)typeof(AgentForm).GetField("tray", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == text); }

        [Fact]
        public void TrayHidesOpensDisablesUnattendedAndExits()
        {
            WithOnline(true, (server, form, config) =>
            {
                form.Close(); Application.DoEvents();
                Assert.False(form.Visible); Assert.False(form.IsDisposed);
                Tray(form, "Open Connect Agent").PerformClick(); Assert.True(form.Visible);
                string sid = Active(server, form, config);
                Tray(form, "Disable unattended access (require approval)").PerformClick();
                // The status line passes on with the next heartbeat; the policy line stays.
                Assert.True(Shows(form, "Connection policy: ask for approval on every connection"));
                Pump(() => (string)server.Session(sid)["stopOrigin"] == "local");
                Assert.Contains("\"AllowUnattended\":false", File.ReadAllText(Program.ConfigPath));
                Assert.False(Tray(form, "Disable unattended access (require approval)").Visible);
                Tray(form, "Exit Agent (go offline)").PerformClick();
                Pump(() => form.IsDisposed || !form.Visible);
            });
        }

        [Fact]
        public void SupervisorStopEndsSessionAndExits()
        {
            WithOnline(true, (server, form, config) =>
            {
                string sid = Active(server, form, config);
                form.SupervisorStop();
                Pump(() => (string)server.Session(sid)["stopOrigin"] == "supervisor" && (form.IsDisposed || !form.Visible));
            });
        }
    }
}
