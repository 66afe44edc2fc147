/*
 * Calls the agent's and the service host's rule methods in-process with fixed inputs and checks
 * each answer, covering retry classification, packet layout, start and tray policies, the machine
 * registration file against the service gate, worker desktop choice, version order, update
 * addresses and input mapping. The assembly attribute turns off parallel test runs for the whole
 * assembly, so process tests that set environment variables, move the machine registration file or
 * start servers never overlap. Only the registration tests touch the disk, each on its own temp
 * path, which they delete at the end.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Authentication;
using System.ServiceProcess;
using System.Text;
using BrasaLor.Connect.ServiceHost;
using Connect.Updates;
using RemoteHub;
using RemoteHub.Transport;
using Xunit;
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RemoteHubAgent.Tests
{
    /// <summary>
    /// The rules the jobs rest on, in the agent and in the service host.
    /// </summary>
    public class RulesTests
    {
        /// <summary>
        /// Reachability failures (timeout, connect, name resolution, closed or failed receive)
        /// count as transient; trust, secure channel and protocol errors do not.
        /// </summary>
        [Theory]
        [InlineData(WebExceptionStatus.Timeout, true)] [InlineData(WebExceptionStatus.ConnectFailure, true)] [InlineData(WebExceptionStatus.NameResolutionFailure, true)]
        [InlineData(WebExceptionStatus.ConnectionClosed, true)] [InlineData(WebExceptionStatus.ReceiveFailure, true)]
        [InlineData(WebExceptionStatus.TrustFailure, false)] [InlineData(WebExceptionStatus.SecureChannelFailure, false)] [InlineData(WebExceptionStatus.ProtocolError, false)]
        public void TransientNetworkRetriesOnlyReachability(WebExceptionStatus status, bool transient) { Assert.Equal(transient, ConnectionRecovery.TransientNetwork(new WebException("x", status))); }

        /// <summary>
        /// A SendFailure whose inner chain holds an AuthenticationException is not treated as
        /// transient, so the exception chain and not only the status decides.
        /// </summary>
        [Fact]
        public void PinFailureReportedAsSendFailureIsNotTransient() { Assert.False(ConnectionRecovery.TransientNetwork(new WebException("x", new IOException("y", new AuthenticationException("pin")), WebExceptionStatus.SendFailure, null))); }

        [Fact]
        public void PacketsCarryMagicLengthJsonThenFrame()
        {
            // A frame packet is four magic bytes, an Int32 byte length, the UTF-8 JSON, then the
            // frame bytes.
            byte[] frame = FramePacket.Encode("{\"a\":\"é\"}", new byte[] { 9, 8 }), video = VideoPacket.Encode("{}", null);
            // The JSON has 9 characters, but é takes two bytes in UTF-8, so the stored length is
            // 10.
            Assert.Equal("RHF1", Encoding.ASCII.GetString(frame, 0, 4)); Assert.Equal(10, BitConverter.ToInt32(frame, 4));
            // The JSON fills bytes 8 to 17 and the frame follows at 18 and 19, so 4 + 4 + 10 + 2 =
            // 20 bytes.
            Assert.Equal("{\"a\":\"é\"}", Encoding.UTF8.GetString(frame, 8, 10)); Assert.Equal(new byte[] { 9, 8 }, new[] { frame[18], frame[19] }); Assert.Equal(20, frame.Length);
            // With a null frame nothing follows the JSON: four magic bytes, a little-endian length
            // of 2, and the two JSON bytes.
            Assert.Equal(new byte[] { 67, 86, 80, 49, 2, 0, 0, 0, 123, 125 }, video);
        }

        [Fact]
        public void PoliciesForPreLogonStartAndTray()
        {
            // A missing configuration never allows starting before logon.
            Assert.False(AgentServicePolicy.MayStartBeforeLogon(null, true));
            Assert.False(AgentServicePolicy.MayStartBeforeLogon(new Config { ConnectionMode = "unattended", AllowUnattended = false }, true));
            Assert.False(AgentServicePolicy.MayStartBeforeLogon(new Config { ConnectionMode = "attended", AllowUnattended = true }, true));
            // Only unattended mode together with AllowUnattended allows it.
            Assert.True(AgentServicePolicy.MayStartBeforeLogon(new Config { ConnectionMode = "unattended", AllowUnattended = true }, true));
            // The tray may run only when both arguments are false.
            Assert.True(ServiceTrayPolicy.MayRun(false, false)); Assert.False(ServiceTrayPolicy.MayRun(true, false)); Assert.False(ServiceTrayPolicy.MayRun(false, true));
            // A known state name is split into words and prefixed; a text that is not a state name
            // is passed through after the prefix.
            Assert.Equal("Windows service: start pending", ServiceTrayPolicy.StatusText("StartPending"));
            Assert.Equal("Windows service: not installed or unavailable", ServiceTrayPolicy.StatusText("not installed or unavailable"));
        }

        /// <summary>
        /// What SaveApproved writes is what the service's gate reads: approved exactly when
        /// unattended and allowed; the token comes back decrypted.
        /// </summary>
        [Theory]
        [InlineData("unattended", true, true)] [InlineData("unattended", false, false)] [InlineData("attended", true, false)]
        public void MachineRegistrationAgreesWithServiceGate(string mode, bool allowed, bool approved)
        {
            // The folder is not created, and LoadApproved returns null when no registration exists
            // there.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Assert.Null(AgentMachineRegistration.LoadApproved(folder));
            AgentMachineRegistration.SaveApproved(new Config { Server = "https://s.example", DeviceId = "d", HeartbeatToken = "secret", ConnectionMode = mode, AllowUnattended = allowed }, folder, true);
            // The second save overwrites the first, so the loaded values must be d2 and secret2.
            AgentMachineRegistration.SaveApproved(new Config { Server = "https://s.example", DeviceId = "d2", HeartbeatToken = "secret2", ConnectionMode = mode, AllowUnattended = allowed }, folder, true);
            string path = Path.Combine(folder, "agent.machine.json");
            Assert.Equal(approved, ServiceRegistrationGate.Approved(path));
            // Checking for "secret" also covers "secret2", so neither token is stored in readable
            // form.
            Assert.DoesNotContain("secret", File.ReadAllText(path));
            // Loading gives the token back in its original form.
            var loaded = AgentMachineRegistration.LoadApproved(folder); Assert.Equal("secret2", loaded.HeartbeatToken); Assert.Equal("d2", loaded.DeviceId);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ServiceGateRefusesMissingBrokenOrUnprotected()
        {
            // GetTempFileName creates an empty file, which the steps below overwrite.
            string path = Path.GetTempFileName();
            Assert.False(ServiceRegistrationGate.Approved(path + ".none"));
            File.WriteAllText(path, "{not json"); Assert.False(ServiceRegistrationGate.Approved(path));
            // A token that merely has the dpapi: or DPAPI-MACHINE: prefix, here with payload abc,
            // is still refused, so the prefix alone never approves.
            File.WriteAllText(path, "{\"ConnectionMode\":\"unattended\",\"AllowUnattended\":true,\"HeartbeatToken\":\"dpapi:abc\"}"); Assert.False(ServiceRegistrationGate.Approved(path));
            File.WriteAllText(path, "{\"ConnectionMode\":\"unattended\",\"AllowUnattended\":true,\"HeartbeatToken\":\"DPAPI-MACHINE:abc\"}"); Assert.False(ServiceRegistrationGate.Approved(path));
            File.Delete(path);
        }

        [Fact]
        public void ServiceWorkerPlacementAndDesktopRules()
        {
            // Placement matches only on the same session number and the same desktop name,
            // compared case-sensitively.
            Assert.True(WorkerPlacement.Matches(1, "Default", 1, "Default")); Assert.False(WorkerPlacement.Matches(1, "Default", 2, "Default")); Assert.False(WorkerPlacement.Matches(1, "Default", 1, "default"));
            // Choose picks Default only when the first argument is true and the second is not
            // true.
            Assert.Equal("Default", WorkerDesktop.Choose(true, null)); Assert.Equal("Default", WorkerDesktop.Choose(true, false));
            Assert.Equal("Winlogon", WorkerDesktop.Choose(true, true)); Assert.Equal("Winlogon", WorkerDesktop.Choose(false, false));
            var seen = new DesktopObservation();
            Assert.Equal("Default", seen.Resolve(3, "Default"));
            // An observation for session 3 turns its Default into Winlogon but leaves session 4
            // alone.
            seen.Observe(3, false, true); Assert.Equal("Winlogon", seen.Resolve(3, "Default")); Assert.Equal("Default", seen.Resolve(4, "Default"));
            // Neither a later observation for 3 nor one for uint.MaxValue returns session 3 to
            // Default.
            seen.Observe(3, true, true); seen.Observe(uint.MaxValue, true, false); Assert.Equal("Winlogon", seen.Resolve(3, "Default"));
            Assert.True(AvailabilityPolicy.IsResume(PowerBroadcastStatus.ResumeAutomatic)); Assert.True(AvailabilityPolicy.IsResume(PowerBroadcastStatus.ResumeCritical)); Assert.False(AvailabilityPolicy.IsResume(PowerBroadcastStatus.Suspend));
        }

        /// <summary>
        /// Cases show a release above its prereleases, numeric parts compared as numbers (10 over
        /// 9, 100 over 99), fewer prerelease parts lower, alphanumeric over numeric, and null or
        /// non-version text never newer.
        /// </summary>
        [Theory]
        [InlineData("0.24.19", "0.24.19-preview.1", true)] [InlineData("0.24.19-preview.2", "0.24.19-preview.1", true)] [InlineData("0.24.19-preview.10", "0.24.19-preview.9", true)]
        [InlineData("0.24.20-alpha", "0.24.19", true)] [InlineData("0.100.0", "0.99.0", true)] [InlineData("0.24.19-preview.1", "0.24.19-preview.1", false)]
        [InlineData("0.24.19-preview", "0.24.19-preview.1", false)] [InlineData("0.24.19-alpha", "0.24.19-1", true)] [InlineData("0.24.18", "0.24.19-preview.1", false)]
        [InlineData(null, "0.24.19-preview.1", false)] [InlineData("latest", "0.24.19-preview.1", false)]
        public void ReleasesOrderBySemanticVersion(string candidate, string installed, bool newer) { Assert.Equal(newer, ReleasePolicy.Newer(candidate, installed)); }

        [Fact]
        public void UpdateAddressesMustBeHttpsOrLoopback()
        {
            // Checked returns the parsed Uri for https and for http on loopback, and throws for
            // any other http address.
            Assert.Equal("https", WindowsUpdates.Checked("https://updates.example").Scheme);
            Assert.True(WindowsUpdates.Checked("http://127.0.0.1:9").IsLoopback);
            Assert.Throws<InvalidOperationException>(() => WindowsUpdates.Checked("http://updates.example"));
        }

        [Fact]
        public void DesktopMapsPointsButtonsAndKeys()
        {
            // A virtual screen from x = -1920 to 1919 wide and 1080 high, left of the primary
            // screen and beside it.
            var screen = new Rectangle(-1920, 0, 3840, 1080);
            // The top-left pixel maps to 0 and the bottom-right pixel to 65535 on both axes.
            Assert.Equal(new Point(0, 0), Desktop.Normalized(screen, new Point(-1920, 0)));
            Assert.Equal(new Point(65535, 65535), Desktop.Normalized(screen, new Point(1919, 1079)));
            Assert.Equal(new Point(32776, 32797), Desktop.Normalized(screen, VisualPointer.Position(new Rectangle(0, 0, 1920, 1080), 0, 0.5)));
            Assert.Equal(0x02u, Desktop.ButtonFlags("left", "down")); Assert.Equal(0x10u, Desktop.ButtonFlags("right", "up")); Assert.Equal(0x40u, Desktop.ButtonFlags("middle", "up"));
            // A move and an unknown button name both give no button flags.
            Assert.Equal(0u, Desktop.ButtonFlags("left", "move")); Assert.Equal(0u, Desktop.ButtonFlags("x1", "down"));
            // Keys 0x25 and 0x2E get 0x1 while 0x41 and 0x0D do not; a key release adds 0x2.
            Assert.Equal(0x1u, Desktop.KeyFlags(0x25, true)); Assert.Equal(0x3u, Desktop.KeyFlags(0x2E, false)); Assert.Equal(0x0u, Desktop.KeyFlags(0x41, true)); Assert.Equal(0x2u, Desktop.KeyFlags(0x0D, false));
        }
    }
}
