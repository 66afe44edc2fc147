/*
 * Shows the agent's Windows service state to the signed-in user through a tray icon and status
 * window, without controlling the service itself. Run admits the process through ServiceTrayPolicy
 * and a per-session mutex, then runs the message loop on a ServiceTrayContext. The context polls
 * the service state every two seconds, reads it off the UI thread, and checks for a newer release
 * on ticks where updates are due. The stopped, refreshing and checking flags keep ticks, clicks
 * and awaits from overlapping, and they halt UI work once the tray exits.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Connect.Updates;
using RemoteHubShared;

namespace RemoteHubAgent
{
    internal static class ServiceTray
    {
        internal const string ServiceName = "BrasaLorConnectAgent";

        internal static int Run()
        {
            // The policy gets whether this process runs as SYSTEM together with
            // Program.MachineWorker; if it refuses, Run returns 5 without creating any UI.
            if (!ServiceTrayPolicy.MayRun(WindowsIdentity.GetCurrent().IsSystem, Program.MachineWorker))
            {
                return 5;
            }
            bool first;
            // The mutex name includes the session id, so there is one tray per Windows session; a
            // second start in the same session finds the mutex taken and returns 0.
            using (var single = new Mutex(true, "Local\\BrasaLorConnectAgentTray-" + Process.GetCurrentProcess().SessionId, out first))
            {
                if (!first) { return 0; }
                Application.EnableVisualStyles();
                // Must run before the first window is created, because WinForms throws once a
                // window already exists.
                Application.SetCompatibleTextRenderingDefault(false);
                using (var context = new ServiceTrayContext())
                    Application.Run(context);
            }
            return 0;
        }

        /// <summary>
        /// Returns the ServiceControllerStatus name, such as "Running" or "Stopped"; any exception,
        /// for example a service that is not installed, yields the fixed fallback text.
        /// </summary>
        internal static string ReadState()
        {
            try
            {
                using (var service = new ServiceController(ServiceName))
                {
                    return service.Status.ToString();
                }
            }
            catch { return "not installed or unavailable"; }
        }
    }

    internal sealed class ServiceTrayContext : ApplicationContext
    {
        /// <summary>
        /// A Windows Forms timer raises Tick on the UI thread, so its handler can touch the label
        /// and icon directly.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 2000 };
        private readonly NotifyIcon tray;
        private readonly Form window;
        private readonly Label status;
        private readonly Func<string> readState;
        private readonly WindowsUpdates updates = new WindowsUpdates("agent");
        /// <summary>
        /// Set once, by ExitTray or Dispose; every async path checks it again after each await.
        /// </summary>
        private bool stopped;
        private bool refreshing;
        private bool checking;

        /// <summary>
        /// When start is false, the icon stays hidden and neither the timer nor the first refresh
        /// runs.
        /// </summary>
        internal ServiceTrayContext(Func<string> stateReader = null, bool start = true)
        {
            readState = stateReader ?? ServiceTray.ReadState;
            window = new Form { Text = "Connect Agent — Windows service", Size = new Size(510, 300), MinimumSize = new Size(440, 280), StartPosition = FormStartPosition.CenterScreen, Font = new Font("Segoe UI", 10f), BackColor = Color.FromArgb(239, 246, 252) };
            using (var icon = Assembly.GetExecutingAssembly().GetManifestResourceStream("AppIcon"))
                window.Icon = icon == null ? SystemIcons.Application : new Icon(icon);
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 1, RowCount = 4 };
            window.Controls.Add(layout);
            status = new Label { AutoSize = true, Text = "Checking Windows service…", Dock = DockStyle.Fill };
            layout.Controls.Add(status);
            layout.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(440, 0), Text = "Approved unattended access runs in the Windows service, including after sign-out. This window and tray icon are separate and run as your Windows user. Closing them does not stop the service." });
            var checkUpdate = new Button { Text = "Check for updates", AutoSize = true };
            checkUpdate.Click += async delegate { await CheckUpdates(true); };
            layout.Controls.Add(checkUpdate);
            layout.Controls.Add(new Label { Text = "Connect Agent " + AgentBuildInfo.Version + " · connect.brasalor-it.com", AutoSize = true });
            // A user close only hides the window while the tray is alive; other close reasons, and
            // any close after stopped is set, go through.
            window.FormClosing += delegate(object sender, FormClosingEventArgs args) { if (!stopped && args.CloseReason == CloseReason.UserClosing) { args.Cancel = true; window.Hide(); } };
            window.Resize += delegate { if (!stopped && window.WindowState == FormWindowState.Minimized) window.Hide(); };
            var menu = new ContextMenuStrip();
            menu.Items.Add("Open Agent status", null, delegate { OpenStatus(); });
            menu.Items.Add("Check for updates", null, async delegate { await CheckUpdates(true); });
            menu.Items.Add("Computer access password…", null, delegate { DeviceAccessSettings.Launch(); });
            menu.Items.Add("Manage Windows services…", null, delegate { try { Process.Start(new ProcessStartInfo("services.msc") { UseShellExecute = true }); } catch (Exception ex) { MessageBox.Show(ex.Message, "Connect Agent"); } });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Exit tray icon (service keeps running)", null, delegate { ExitTray(); });
            tray = new NotifyIcon { Icon = window.Icon, Text = "Connect Agent service", ContextMenuStrip = menu, Visible = start };
            tray.DoubleClick += delegate { OpenStatus(); };
            tray.BalloonTipClicked += async delegate { await CheckUpdates(true); };
            // Each tick refreshes the status first, then runs a silent automatic update check only
            // when the updater reports one is due.
            timer.Tick += async delegate { await RefreshStatus(); if (!stopped && updates.Due) await CheckUpdates(false); };
            if (start)
            {
                timer.Start();
                // Runs without being awaited so the label fills at once instead of after the first
                // 2 s tick; the refreshing flag stops the tick from overlapping it.
                RefreshStatus();
            }
        }

        internal bool Stopped { get { return stopped; } }
        internal bool StatusWindowVisible { get { return window.Visible; } }
        /// <summary>
        /// Goes through the FormClosing handler, so while the tray runs this only hides the window.
        /// </summary>
        internal void CloseStatus() { window.Close(); }

        internal void OpenStatus()
        {
            if (stopped) return;
            window.Show();
            window.WindowState = FormWindowState.Normal;
            window.Activate();
        }

        internal void HideStatus() { window.Hide(); }
        internal async Task RefreshStatus()
        {
            // Skips a refresh if one is still awaiting, so a slow service query cannot stack reads
            // on every tick.
            if (stopped || refreshing) return;
            refreshing = true;
            try
            {
                try
                {
                    string state = await Task.Run(readState);
                    // The tray may have exited during the background read, so no control is
                    // touched afterwards.
                    if (stopped) return;
                    status.Text = ServiceTrayPolicy.StatusText(state);
                    // Only the exact status "Running" counts as running; "StartPending", "Stopped"
                    // or the not-installed text all show as unavailable.
                    tray.Text = state == "Running" ? "Connect Agent — service running" : "Connect Agent — service unavailable";
                }
                catch { if (!stopped) status.Text = "Windows service: unavailable"; }
            }
            finally { refreshing = false; }
        }

        /// <summary>
        /// A manual check reports every outcome and errors in message boxes; an automatic check
        /// stays silent except for one balloon per release.
        /// </summary>
        private async Task CheckUpdates(bool manual)
        {
            if (stopped || checking) return;
            checking = true;
            try
            {
                var release = await updates.CheckAsync();
                if (stopped) return;
                if (!ReleasePolicy.Newer(release.version, AgentBuildInfo.Version))
                {
                    if (manual) MessageBox.Show("You are up to date.\nInstalled: " + AgentBuildInfo.Version, "Connect updates");
                    return;
                }
                if (!manual)
                {
                    // ShouldNotify and Notified together limit the balloon to one per version;
                    // clicking the balloon starts a manual check, which asks before installing.
                    if (updates.ShouldNotify(release.version))
                    {
                        tray.ShowBalloonTip(3000, "Connect Agent update", "Version " + release.version + " is available. Click to review.", ToolTipIcon.Info);
                        updates.Notified(release.version);
                    }
                    return;
                }
                // Anything but Yes, including closing the dialog, leaves without downloading.
                if (MessageBox.Show("Update Connect Agent to " + release.version + "?\n\nThe download will be verified. Windows administrator approval is required. Active connections will be interrupted during installation; registration and access policy are preserved.", "Connect Agent update", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                var path = await updates.DownloadAsync(release);
                // The user may have exited the tray during the download, so the installer is not
                // started then.
                if (stopped) return;
                updates.RunInstaller(path, "--update --server \"https://connect.brasalor-it.com\" --pin \"\"", true);
            }
            catch (Exception ex) { if (manual && !stopped) MessageBox.Show(ex.Message, "Connect updates"); }
            finally { checking = false; }
        }

        /// <summary>
        /// Sets stopped first so the FormClosing handler lets the window close and pending awaits
        /// give up. It then stops polling, hides the icon and ends the message loop; the service
        /// keeps running, and repeat calls do nothing.
        /// </summary>
        internal void ExitTray()
        {
            if (stopped) return;
            stopped = true;
            timer.Stop();
            tray.Visible = false;
            window.Close();
            ExitThread();
        }

        /// <summary>
        /// Marks the tray stopped before disposing, so awaits still in flight do not write to
        /// disposed controls; the icon is hidden first so it does not stay in the notification
        /// area.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                stopped = true;
                timer.Dispose();
                tray.Visible = false;
                tray.Dispose();
                window.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
