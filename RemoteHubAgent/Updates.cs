using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using RemoteHubAgent;

namespace Connect.Updates
{
    /// <summary>
    /// Lower-case names match the JSON keys of the update feed.
    /// </summary>
    internal sealed class Release
    {
        public string version { get; set; }
        public string url { get; set; }
        public string sha256 { get; set; }
    }

    /// <summary>
    /// The update client of one product: the feed at server/api/updates/name, a small state file
    /// for the last automatic check and the last version announced, and a verified download.
    /// </summary>
    internal sealed class WindowsUpdates
    {
        private sealed class State { public DateTime checkedUtc { get; set; } public string notified { get; set; } }
        private readonly string name, statePath;
        internal WindowsUpdates(string name) { this.name = name; statePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrasaLor", "Connect Agent", "updates-" + name + ".json"); }
        /// <summary>
        /// CONNECT_UPDATE_SERVER replaces the default feed origin; it must be https, or http on a
        /// loopback host, like every download address.
        /// </summary>
        internal static Uri Checked(string address)
        {
            Uri u; if (!Uri.TryCreate(address, UriKind.Absolute, out u) || (u.Scheme != "https" && !(u.Scheme == "http" && u.IsLoopback))) throw new InvalidOperationException("Update address must use HTTPS.");
            return u;
        }
        internal static Uri Server { get { return Checked(Environment.GetEnvironmentVariable("CONNECT_UPDATE_SERVER") ?? "https://connect.brasalor-it.com"); } }
        private State Read() { try { return Program.Serializer().Deserialize<State>(File.ReadAllText(statePath)) ?? new State(); } catch { return new State(); } }
        private void Write(State state) { Directory.CreateDirectory(Path.GetDirectoryName(statePath)); File.WriteAllText(statePath, Program.Serializer().Serialize(state)); }
        /// <summary>
        /// True when no automatic check ran in the last 24 hours. Only the automatic timer asks, so
        /// a true answer records the check at once and the next one falls a day later.
        /// </summary>
        internal bool Due { get { var state = Read(); if (DateTime.UtcNow - state.checkedUtc < TimeSpan.FromHours(24)) return false; state.checkedUtc = DateTime.UtcNow; Write(state); return true; } }
        internal bool ShouldNotify(string version) { return Read().notified != version; }
        internal void Notified(string version) { var state = Read(); state.notified = version; Write(state); }
        private static WebClient Client() { return new WebClient { Proxy = null }; }
        internal async Task<Release> CheckAsync()
        {
            using (var client = Client()) return Program.Serializer().Deserialize<Release>(await client.DownloadStringTaskAsync(new Uri(Server, "/api/updates/" + name)));
        }
        /// <summary>
        /// The file lands under the temp folder and is kept only when its SHA-256 equals the
        /// feed's; otherwise it is deleted and the download fails.
        /// </summary>
        internal async Task<string> DownloadAsync(Release release)
        {
            string path = Path.Combine(Path.GetTempPath(), "ConnectAgentUpdate-" + Guid.NewGuid().ToString("N") + ".exe");
            using (var client = Client()) await client.DownloadFileTaskAsync(Checked(new Uri(Server, release.url).ToString()), path);
            string actual; using (var sha = SHA256.Create()) using (var file = File.OpenRead(path)) actual = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "");
            if (String.Equals(actual, release.sha256, StringComparison.OrdinalIgnoreCase)) return path;
            File.Delete(path); throw new InvalidDataException("The downloaded update failed verification and was deleted.");
        }
        internal void RunInstaller(string path, string arguments, bool elevate) { Process.Start(new ProcessStartInfo(path, arguments) { UseShellExecute = true, Verb = elevate ? "runas" : "" }); }
    }

    internal static class ReleasePolicy
    {
        private static readonly Regex SemVer = new Regex(@"^v?(\d+)\.(\d+)\.(\d+)(?:-([0-9A-Za-z.-]+))?(?:\+[0-9A-Za-z.-]+)?$");
        /// <summary>
        /// SemVer precedence: numbers compare numerically, a release outranks its own
        /// pre-releases, pre-release parts compare numerically when both are numbers, numbers
        /// below words, and more parts win a tie. A missing or malformed candidate is not newer.
        /// </summary>
        internal static bool Newer(string candidate, string installed)
        {
            Match c = SemVer.Match(candidate ?? ""), i = SemVer.Match(installed ?? "");
            if (!c.Success) return false;
            if (!i.Success) return true;
            for (int n = 1; n <= 3; n++) { int d = Numeric(c.Groups[n].Value, i.Groups[n].Value); if (d != 0) return d > 0; }
            if (!c.Groups[4].Success || !i.Groups[4].Success) return !c.Groups[4].Success && i.Groups[4].Success;
            string[] a = c.Groups[4].Value.Split('.'), b = i.Groups[4].Value.Split('.');
            for (int n = 0; n < Math.Min(a.Length, b.Length); n++)
            {
                bool xn = Regex.IsMatch(a[n], @"^\d+$"), yn = Regex.IsMatch(b[n], @"^\d+$");
                int d = xn && yn ? Numeric(a[n], b[n]) : xn ? -1 : yn ? 1 : String.CompareOrdinal(a[n], b[n]);
                if (d != 0) return d > 0;
            }
            return a.Length > b.Length;
        }
        /// <summary>
        /// Digit strings of any length: fewer significant digits is smaller, equal lengths compare
        /// as text.
        /// </summary>
        private static int Numeric(string a, string b) { a = a.TrimStart('0'); b = b.TrimStart('0'); return a.Length != b.Length ? a.Length.CompareTo(b.Length) : String.CompareOrdinal(a, b); }
    }
}
