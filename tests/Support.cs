/*
 * Locates the built agent, server and installer programs from the test assembly's own folder and
 * runs them under mono with redirected output. Agent runs the agent to its end and returns the
 * exit code and standard error, while Start leaves a process running for the caller to kill. Pump
 * polls a condition while processing Windows Forms messages and, on timeout, reports the visible
 * text of open windows. StubServer reserves a free loopback port, starts the server on it,
 * collects both of its output streams into one log and counts logged calls that returned 200.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace RemoteHubAgent.Tests
{
    /// <summary>
    /// Paths of the built programs, the stub server as a process, the agent as a process, and a
    /// message pump for in-process windows.
    /// </summary>
    internal static class Support
    {
        /// <summary>
        /// CodeBase is a URI, so it is turned into a local path before taking its folder.
        /// </summary>
        internal static readonly string Bin = Path.GetDirectoryName(new Uri(typeof(Support).Assembly.CodeBase).LocalPath);
        /// <summary>
        /// With Bin as tests/bin/Debug/net48 under the root, four levels up is the root and
        /// Parent.Name below gives Debug, which the other paths reuse.
        /// </summary>
        internal static readonly string Root = Path.GetFullPath(Path.Combine(Bin, "..", "..", "..", ".."));
        internal static readonly string Configuration = new DirectoryInfo(Bin).Parent.Name;
        internal static readonly string AgentBin = Path.Combine(Root, "RemoteHubAgent", "bin", Configuration, "net48");
        /// <summary>
        /// One serializer is shared by the tests and StubServer.
        /// </summary>
        internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// test.runsettings points the in-process agent's folder away from the user's profile.
        /// </summary>
        internal static void Fresh() { Assert.Equal("/tmp/connect-agent-tests", Program.Folder); if (Directory.Exists(Program.Folder)) Directory.Delete(Program.Folder, true); }

        internal static Process Start(string exe, string arguments, Dictionary<string, string> env = null)
        {
            // The executable is quoted to survive spaces in its path; arguments are appended as
            // given, so callers quote their own values.
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            // Lets the child resolve native libraries from the agent's bin folder.
            info.EnvironmentVariables["LD_LIBRARY_PATH"] = AgentBin;
            // Caller variables are applied last and may override anything set above.
            if (env != null) foreach (var e in env) info.EnvironmentVariables[e.Key] = e.Value;
            return Process.Start(info);
        }
        /// <summary>
        /// Runs RemoteHubAgent.exe to its end: exit code and standard error.
        /// </summary>
        internal static Tuple<int, string> Agent(string folder, string arguments)
        {
            // REMOTEHUB_AGENT_DIR points the agent at the test's folder instead of the user's
            // profile.
            using (var p = Start(Path.Combine(AgentBin, "RemoteHubAgent.exe"), arguments, new Dictionary<string, string> { { "REMOTEHUB_AGENT_DIR", folder } }))
            {
                // Standard error is read asynchronously while standard output is drained, so
                // neither pipe can fill and stall the child before it exits.
                var error = p.StandardError.ReadToEndAsync(); p.StandardOutput.ReadToEnd();
                // Fails after 60 seconds; otherwise error.Result is complete because both pipes
                // reached their end.
                Assert.True(p.WaitForExit(60000), "agent did not exit"); return Tuple.Create(p.ExitCode, error.Result);
            }
        }
        /// <summary>
        /// Checks the condition, then processes pending window messages and sleeps 20 ms, until the
        /// condition holds or the time, 20 seconds by default, runs out.
        /// </summary>
        internal static void Pump(Func<bool> until, int milliseconds = 20000)
        {
            var watch = Stopwatch.StartNew();
            // The timeout message lists the text of every visible control with non-empty text, to
            // show which window was blocking.
            while (!until()) { if (watch.ElapsedMilliseconds >= milliseconds) throw new TimeoutException("condition not reached in time; windows show: " + string.Join(" | ", Application.OpenForms.Cast<Form>().SelectMany(f => All(f)).Where(c => c.Visible && c.Text != "").Select(c => c.Text))); Application.DoEvents(); Thread.Sleep(20); }
        }
        /// <summary>
        /// Walks the whole tree depth-first, yielding each child before that child's own
        /// descendants.
        /// </summary>
        internal static IEnumerable<Control> All(Control root) { foreach (Control c in root.Controls) { yield return c; foreach (var d in All(c)) yield return d; } }
        /// <summary>
        /// First throws when no control of that type has exactly that text.
        /// </summary>
        internal static T Find<T>(Control root, string text) where T : Control { return All(root).OfType<T>().First(c => c.Text == text); }
        internal static bool Shows(Control root, string text) { return All(root).Any(c => c.Visible && c.Text == text); }
        /// <summary>
        /// Fails if the button is hidden or disabled, since PerformClick alone would not reveal
        /// that.
        /// </summary>
        internal static void Click(Control root, string text) { var b = Find<Button>(root, text); Assert.True(b.Visible && b.Enabled); b.PerformClick(); }
    }

    /// <summary>
    /// stubs/RemoteHubServer on a free loopback port; its log is each call's line.
    /// </summary>
    internal sealed class StubServer : IDisposable
    {
        /// <summary>
        /// Both output handlers append to log under its own lock.
        /// </summary>
        readonly Process process; readonly StringBuilder log = new StringBuilder();
        internal readonly string Url;
        internal StubServer(string arguments)
        {
            // Binding to port 0 lets the system pick a free port, which is read and released
            // before the server takes it.
            var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(); int port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
            Url = "http://127.0.0.1:" + port;
            process = Support.Start(Path.Combine(Support.Root, "stubs", "RemoteHubServer", "bin", Support.Configuration, "net48", "RemoteHubServer.exe"), "--port " + port + " " + arguments);
            // Standard output and error go into the same log, so Calls and the listening check see
            // both.
            process.OutputDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); }; process.BeginOutputReadLine();
            process.ErrorDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); }; process.BeginErrorReadLine();
            // Waits for the server to report listening; on timeout the log so far is thrown
            // instead of Pump's message.
            try { Support.Pump(() => Log.Contains("listening")); } catch (Exception) { throw new Exception("server: " + Log); }
        }
        internal string Log { get { lock (log) return log.ToString(); } }
        /// <summary>
        /// Counts log lines like " /api/heartbeat -&gt; 200", so calls that answered with other
        /// statuses are not counted.
        /// </summary>
        internal int Calls(string path) { return Log.Split('\n').Count(l => l.Contains(" " + path + " -> 200")); }
        internal Dictionary<string, object> Get(string path) { using (var w = new WebClient()) return Json.Deserialize<Dictionary<string, object>>(w.DownloadString(Url + path)); }
        internal Dictionary<string, object> Post(string path, object body) { using (var w = new WebClient()) return Json.Deserialize<Dictionary<string, object>>(w.UploadString(Url + path, Json.Serialize(body))); }
        internal object[] Devices() { using (var w = new WebClient()) return Json.Deserialize<object[]>(w.DownloadString(Url + "/viewer/devices")); }
        /// <summary>
        /// Returns the new session's id; separateInput sends input through the agent-input
        /// endpoint.
        /// </summary>
        internal string Request(string deviceId, string codec = "jpeg", bool separateInput = false) { return (string)Post("/viewer/request", new { deviceId, email = "tech@example.com", organizationName = "Acme IT", videoCodec = codec, clientCursor = false, separateInput })["sessionId"]; }
        internal Dictionary<string, object> Session(string id) { return Get("/viewer/session?id=" + id); }
        internal void Send(string id, object e) { Post("/viewer/event", new { sessionId = id, @event = e }); }
        static JavaScriptSerializer Json { get { return Support.Json; } }
        /// <summary>
        /// Kill throws InvalidOperationException when the process has already exited, which is
        /// ignored; then waits up to 5 seconds before releasing it.
        /// </summary>
        public void Dispose() { try { process.Kill(); } catch (InvalidOperationException) { } process.WaitForExit(5000); process.Dispose(); }
    }
}
