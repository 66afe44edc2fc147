using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace BrasaLor.Connect.ServiceHost {
  internal static class ServiceRegistrationGate {
    internal static bool Approved(string path) {
      try {
        if (!System.IO.File.Exists(path)) return false;
        var p = new System.Web.Script.Serialization.JavaScriptSerializer()
          .Deserialize<System.Collections.Generic.Dictionary<string, object>>(System.IO.File.ReadAllText(path));
        object mode, allowed, token;
        // All three keys must be present: ConnectionMode "unattended", AllowUnattended true, and a
        // HeartbeatToken starting with "dpapi-machine:" (ordinal, so case-sensitive). A missing
        // file, unreadable JSON, a missing key or a failed conversion all reach the catch and give
        // false, so the machine counts as not approved.
        return p.TryGetValue("ConnectionMode", out mode) && Convert.ToString(mode) == "unattended"
          && p.TryGetValue("AllowUnattended", out allowed) && Convert.ToBoolean(allowed)
          && p.TryGetValue("HeartbeatToken", out token) && Convert.ToString(token).StartsWith("dpapi-machine:", StringComparison.Ordinal);
      } catch { return false; }
    }
  }

  internal sealed class ConnectAgentService : System.ServiceProcess.ServiceBase {
    internal const string InternalName = "BrasaLorConnectAgent";
    private System.Threading.Timer timer;
    private Process worker;
    /// <summary>
    /// uint.MaxValue means no worker. WTSGetActiveConsoleSessionId uses the same value when there
    /// is no console session.
    /// </summary>
    private uint workerSession = uint.MaxValue;
    private string workerDesktop;
    private System.Threading.EventWaitHandle sasSignal;
    private System.Threading.EventWaitHandle defaultDesktopSignal;
    private System.Threading.EventWaitHandle winlogonDesktopSignal;
    private System.Threading.Thread availabilityThread;
    private System.Threading.ManualResetEvent availabilityStop;
    private readonly object sync = new object();
    /// <summary>
    /// This starts as true so no timer or session event acts before OnStart.
    /// </summary>
    private bool stopping = true;
    private string desktop = "Winlogon";
    private uint traySession = uint.MaxValue;
    private DateTime nextTrayAttempt = DateTime.MinValue;
    private readonly DesktopObservation inputDesktop = new DesktopObservation();
    internal ConnectAgentService() {
      ServiceName = InternalName;
      CanStop = true;
      CanShutdown = true;
      CanHandleSessionChangeEvent = true;
      CanHandlePowerEvent = true;
      AutoLog = true;
    }
    protected override void OnStart(string[] args) {
      // Setting a token's session id requires the TCB privilege that LocalSystem holds, and
      // StartInSession relies on that.
      if (!System.Security.Principal.WindowsIdentity.GetCurrent().IsSystem) throw new InvalidOperationException("Connect Agent service must run as LocalSystem.");
      lock (sync) { stopping = false; traySession = uint.MaxValue; nextTrayAttempt = DateTime.MinValue; }
      // The guard starts only here. Approval granted after start does not enable it until the
      // service restarts.
      if (ServiceRegistrationGate.Approved(RegistrationPath)) StartAvailabilityGuard();
      var session = Native.WTSGetActiveConsoleSessionId();
      desktop = session == uint.MaxValue ? "Winlogon" : Native.DesktopForSession(session);
      // The timer fires at once and then every 500 ms. Exceptions are logged because an unhandled
      // exception on a timer thread would end the service process.
      timer = new System.Threading.Timer(_ => { try { EnsureWorker(); CheckSecureAttention(); } catch (Exception ex) { try { EventLog.WriteEntry(ServiceName, ex.ToString(), EventLogEntryType.Error); } catch {} } }, null, 0, 500);
    }
    /// <summary>
    /// Stopping is flagged under the lock so a timer tick in progress cannot relaunch the worker.
    /// The guard is released outside the lock because it can block for up to 3 seconds.
    /// </summary>
    protected override void OnStop() { lock (sync) { stopping = true; if (timer != null) { timer.Dispose(); timer = null; } StopWorkerLocked(); } StopAvailabilityGuard(); }
    protected override void OnShutdown() { OnStop(); base.OnShutdown(); }
    protected override bool OnPowerEvent(System.ServiceProcess.PowerBroadcastStatus powerStatus) {
      // After any resume, the worker is always restarted. This runs on a pool thread so the power
      // event returns without waiting.
      if (AvailabilityPolicy.IsResume(powerStatus)) System.Threading.ThreadPool.QueueUserWorkItem(_ => {
        try { StopWorker(); EnsureWorker(); } catch (Exception ex) { try { EventLog.WriteEntry(ServiceName, ex.ToString(), EventLogEntryType.Error); } catch {} }
      });
      return base.OnPowerEvent(powerStatus);
    }
    protected override void OnSessionChange(System.ServiceProcess.SessionChangeDescription change) {
      base.OnSessionChange(change); var consoleSession = Native.WTSGetActiveConsoleSessionId();
      // Only console-session events matter. When there is no console session, uint.MaxValue
      // becomes -1 and matches no real session id.
      if (change.SessionId != unchecked((int)consoleSession)) return;
      // A console logon or logoff clears the tray record for that session and resets the retry
      // delay, so the next user gets a tray right away.
      if (change.Reason == System.ServiceProcess.SessionChangeReason.SessionLogoff || change.Reason == System.ServiceProcess.SessionChangeReason.SessionLogon) lock (sync) { if (traySession == unchecked((uint)change.SessionId)) traySession = uint.MaxValue; nextTrayAttempt = DateTime.MinValue; }
      switch (change.Reason) {
        case System.ServiceProcess.SessionChangeReason.ConsoleConnect:
        case System.ServiceProcess.SessionChangeReason.SessionLogon:
        case System.ServiceProcess.SessionChangeReason.SessionUnlock:
          EnsureWorker(); break;
        case System.ServiceProcess.SessionChangeReason.ConsoleDisconnect:
        case System.ServiceProcess.SessionChangeReason.SessionLogoff:
        case System.ServiceProcess.SessionChangeReason.SessionLock:
          EnsureWorker(); break;
      }
    }
    private void SwitchDesktop(string value) { lock (sync) { if (stopping || desktop == value) return; desktop = value; StopWorkerLocked(); } try { EnsureWorker(); } catch (Exception ex) { try { EventLog.WriteEntry(ServiceName, ex.ToString(), EventLogEntryType.Error); } catch {} } }
    private string BaseFolder { get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd(System.IO.Path.DirectorySeparatorChar); } }
    private string RegistrationPath { get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BrasaLor", "Connect Agent", "agent.machine.json"); } }
    private void StartAvailabilityGuard() {
      availabilityStop = new System.Threading.ManualResetEvent(false);
      var stop = availabilityStop;
      availabilityThread = new System.Threading.Thread(() => {
        // SetThreadExecutionState applies to the calling thread, so the hold and the release must
        // happen on this one dedicated thread. The thread stays alive by parking on the stop
        // event.
        var blocked = Native.SetAutomaticSleepBlocked(true);
        if (!blocked) { try { EventLog.WriteEntry(ServiceName, "Windows did not accept the unattended availability power request.", EventLogEntryType.Warning); } catch {} }
        stop.WaitOne();
        if (blocked) Native.SetAutomaticSleepBlocked(false);
      });
      availabilityThread.IsBackground = true;
      availabilityThread.Name = "Connect unattended availability";
      availabilityThread.Start();
    }
    private void StopAvailabilityGuard() {
      var stop = availabilityStop; var thread = availabilityThread;
      availabilityStop = null; availabilityThread = null;
      if (stop == null) return;
      stop.Set();
      // If the thread does not finish within 3 seconds, the event is not disposed, because the
      // thread may still be waiting on it.
      if (thread == null || thread.Join(3000)) stop.Dispose();
    }
    private void EnsureWorker() {
      lock (sync) {
        if (stopping) return;
        // The gate is re-read on every call, about twice a second from the timer, so withdrawing
        // approval stops the worker on the next tick. The availability guard is left running.
        if (!ServiceRegistrationGate.Approved(RegistrationPath)) { StopWorkerLocked(); return; }
        var session = Native.WTSGetActiveConsoleSessionId();
        if (session == uint.MaxValue) return;
        ObserveWorkerDesktop(session);
        // An observation from the worker's own desktop events overrides the WTS-based guess, but
        // only for the same session.
        var selected = inputDesktop.Resolve(session, Native.DesktopForSession(session));
        // A different desktop always forces a restart, since a running process stays on the
        // desktop it was started on.
        if (!string.Equals(desktop, selected, StringComparison.Ordinal)) {
          desktop = selected;
          StopWorkerLocked();
        }
        var agent = System.IO.Path.Combine(BaseFolder, "RemoteHubAgent.exe");
        if (!System.IO.File.Exists(agent)) return;
        if (worker != null) {
          bool alive = false; try { alive = !worker.HasExited; } catch {}
          // A live worker is reused only if both session and desktop match. Otherwise it is
          // stopped and relaunched below.
          if (alive && WorkerPlacement.Matches(session, desktop, workerSession, workerDesktop)) {
            EnsureSasSignal();
            EnsureTray(agent, session);
            return;
          }
          StopWorkerLocked();
        }
        // --interactive-service-ui is passed only when the worker runs on the Default desktop.
        var args = "--machine-service-worker --background --service-managed" + (desktop == "Default" ? " --interactive-service-ui" : "");
        worker = Native.StartInSession(agent, args, BaseFolder, session, "winsta0\\" + desktop);
        workerSession = session; workerDesktop = desktop; EnsureTray(agent, session);
      }
    }
    private void EnsureTray(string agent, uint session) {
      // This runs under sync from EnsureWorker. The tray is only started on the Default desktop
      // with a signed-in user, at most once every 15 seconds. The time is set before the attempt,
      // so failures wait too.
      if (!stopping && traySession != session && desktop == "Default" && DateTime.UtcNow >= nextTrayAttempt && Native.HasLoggedOnUser(session)) {
        nextTrayAttempt = DateTime.UtcNow.AddSeconds(15);
        // traySession is recorded only on success. The returned Process is disposed at once and
        // not tracked.
        try { using (var tray = Native.StartTrayInSession(agent, BaseFolder, session)) {} traySession = session; } catch (Exception ex) {
          try { EventLog.WriteEntry(ServiceName, "User tray startup failed: " + ex.Message, EventLogEntryType.Warning); } catch {}
        }
      }
    }
    private void EnsureSasSignal() {
      // The worker creates this event after it starts, so OpenExisting throws until then and the
      // next tick retries. The name carries the worker's pid, so a new worker never gets a handle
      // meant for an earlier one.
      if (sasSignal != null || worker == null) return;
      try { sasSignal = System.Threading.EventWaitHandle.OpenExisting("Global\\RemoteHubSas-" + worker.Id); }
      catch (System.Threading.WaitHandleCannotBeOpenedException) {}
    }
    private void ObserveWorkerDesktop(uint session) {
      if (worker == null || workerSession != session) return;
      try {
        if (worker.HasExited) return;
        // These handles are opened lazily and retried the same way as the SAS event. Both are
        // disposed in StopWorkerLocked together with the worker.
        if (defaultDesktopSignal == null) defaultDesktopSignal = System.Threading.EventWaitHandle.OpenExisting("Global\\RemoteHubDesktopDefault-" + worker.Id);
        if (winlogonDesktopSignal == null) winlogonDesktopSignal = System.Threading.EventWaitHandle.OpenExisting("Global\\RemoteHubDesktopWinlogon-" + worker.Id);
        // WaitOne(0) only polls, so nothing blocks while the lock is held.
        inputDesktop.Observe(session, defaultDesktopSignal.WaitOne(0), winlogonDesktopSignal.WaitOne(0));
      } catch (System.Threading.WaitHandleCannotBeOpenedException) {
      } catch (InvalidOperationException) {}
    }
    private void CheckSecureAttention() {
      lock (sync) {
        EnsureSasSignal();
        if (sasSignal != null && sasSignal.WaitOne(0)) Native.SendSecureAttention();
      }
    }
    private void StopWorker() { lock (sync) { StopWorkerLocked(); } }
    private void StopWorkerLocked() {
      if (worker == null) return;
      // The finally clears every per-worker handle and resets session and desktop even if the kill
      // fails, so the next EnsureWorker starts a fresh worker.
      try {
        try {
          // The worker first gets its named stop event and 5 seconds to exit. If the event cannot
          // be opened or the wait times out, the process is killed.
          using (var stop = System.Threading.EventWaitHandle.OpenExisting("Global\\RemoteHubStop-" + worker.Id)) stop.Set();
          if (!worker.WaitForExit(5000)) worker.Kill();
        } catch { try { if (!worker.HasExited) worker.Kill(); } catch {} }
      } finally { if (sasSignal != null) { sasSignal.Dispose(); sasSignal = null; } if (defaultDesktopSignal != null) { defaultDesktopSignal.Dispose(); defaultDesktopSignal = null; } if (winlogonDesktopSignal != null) { winlogonDesktopSignal.Dispose(); winlogonDesktopSignal = null; } worker.Dispose(); worker = null; workerSession = uint.MaxValue; workerDesktop = null; }
    }
    public static void Main(string[] args) { System.ServiceProcess.ServiceBase.Run(new ConnectAgentService()); }
  }

  internal static class WorkerPlacement {
    internal static bool Matches(uint desiredSession, string desiredDesktop, uint actualSession, string actualDesktop) {
      return desiredSession == actualSession && string.Equals(desiredDesktop, actualDesktop, StringComparison.Ordinal);
    }
  }

  internal static class WorkerDesktop {
    /// <summary>
    /// With a user and locked null or false, the result is "Default". Locked true gives "Winlogon",
    /// and no user gives "Winlogon" whatever the lock state.
    /// </summary>
    internal static string Choose(bool hasLoggedOnUser, bool? locked) { return (locked == true || !hasLoggedOnUser) ? "Winlogon" : "Default"; }
  }

  internal sealed class DesktopObservation {
    private uint session = uint.MaxValue;
    private string name;
    internal void Observe(uint currentSession, bool defaultActive, bool winlogonActive) {
      // The no-session marker is ignored, as are ambiguous reports where both or neither event is
      // set. The last clear observation is kept.
      if (currentSession == uint.MaxValue || defaultActive == winlogonActive) return;
      session = currentSession; name = defaultActive ? "Default" : "Winlogon";
    }
    internal string Resolve(uint currentSession, string fallback) { return session == currentSession && name != null ? name : fallback; }
  }

  internal static class AvailabilityPolicy {
    internal const uint HoldFlags = 0x80000001;
    internal const uint ReleaseFlags = 0x80000000;
    internal static bool IsResume(System.ServiceProcess.PowerBroadcastStatus value) {
      return value == System.ServiceProcess.PowerBroadcastStatus.ResumeSuspend ||
        value == System.ServiceProcess.PowerBroadcastStatus.ResumeCritical ||
        value == System.ServiceProcess.PowerBroadcastStatus.ResumeAutomatic;
    }
  }

  internal static class Native {
    [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentProcess();
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern uint SetThreadExecutionState(uint flags);
    const uint TOKEN_ASSIGN_PRIMARY = 1, TOKEN_DUPLICATE = 2, TOKEN_QUERY = 8, TOKEN_ADJUST_DEFAULT = 0x80, TOKEN_ADJUST_SESSIONID = 0x100;
    const uint MAXIMUM_ALLOWED = 0x02000000;
    const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400, CREATE_NO_WINDOW = 0x08000000;
    [DllImport("kernel32.dll")] internal static extern uint WTSGetActiveConsoleSessionId();
    [DllImport("wtsapi32.dll", SetLastError=true, CharSet=CharSet.Unicode)] private static extern bool WTSQuerySessionInformation(IntPtr server, uint session, int infoClass, out IntPtr buffer, out uint bytes);
    [DllImport("wtsapi32.dll")] private static extern void WTSFreeMemory(IntPtr memory);
    [DllImport("wtsapi32.dll", SetLastError=true)] private static extern bool WTSQueryUserToken(uint session, out IntPtr token);
    [DllImport("advapi32.dll", SetLastError=true)] private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
    [DllImport("advapi32.dll", SetLastError=true)] private static extern bool DuplicateTokenEx(IntPtr existing, uint access, IntPtr attributes, SECURITY_IMPERSONATION_LEVEL level, TOKEN_TYPE type, out IntPtr token);
    [DllImport("advapi32.dll", SetLastError=true)] private static extern bool SetTokenInformation(IntPtr token, TOKEN_INFORMATION_CLASS type, ref uint value, uint length);
    [DllImport("userenv.dll", SetLastError=true)] private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);
    [DllImport("userenv.dll", SetLastError=true)] private static extern bool DestroyEnvironmentBlock(IntPtr environment);
    [DllImport("advapi32.dll", SetLastError=true, CharSet=CharSet.Unicode)] private static extern bool CreateProcessAsUser(IntPtr token, string application, string commandLine, IntPtr processAttributes, IntPtr threadAttributes, bool inherit, uint flags, IntPtr environment, string directory, ref STARTUPINFO startup, out PROCESS_INFORMATION process);
    [DllImport("sas.dll")] private static extern void SendSAS(bool asUser);
    internal static void SendSecureAttention() { SendSAS(false); }
    internal static bool SetAutomaticSleepBlocked(bool blocked) {
      // A zero return from SetThreadExecutionState means the call failed.
      return SetThreadExecutionState(blocked ? AvailabilityPolicy.HoldFlags : AvailabilityPolicy.ReleaseFlags) != 0;
    }
    internal static bool HasLoggedOnUser(uint session) {
      IntPtr buffer = IntPtr.Zero; uint bytes = 0;
      // An empty or whitespace-only result counts as no user. The buffer is always freed.
      try { return WTSQuerySessionInformation(IntPtr.Zero, session, 5, out buffer, out bytes) && buffer != IntPtr.Zero && !string.IsNullOrWhiteSpace(Marshal.PtrToStringUni(buffer)); }
      finally { if (buffer != IntPtr.Zero) WTSFreeMemory(buffer); }
    }
    enum WTS_INFO_CLASS : int { WTSSessionInfoEx = 25 }
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)] struct WTSINFOEX { public uint level; public WTSINFOEX_LEVEL1 data; }
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)] struct WTSINFOEX_LEVEL1 {
      public uint sessionId; public int sessionState; public int sessionFlags;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst=33)] public string winStationName;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst=21)] public string userName;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst=18)] public string domainName;
      public long logonTime, connectTime, disconnectTime, lastInputTime, currentTime;
      public uint incomingBytes, outgoingBytes, incomingFrames, outgoingFrames, incomingCompressedBytes, outgoingCompressedBytes;
    }
    private static bool? SessionLocked(uint session) {
      IntPtr buffer = IntPtr.Zero; uint bytes = 0;
      try {
        if (!WTSQuerySessionInformation(IntPtr.Zero, session, (int)WTS_INFO_CLASS.WTSSessionInfoEx, out buffer, out bytes) ||
            buffer == IntPtr.Zero || bytes < Marshal.SizeOf(typeof(WTSINFOEX))) return null;
        var info = (WTSINFOEX)Marshal.PtrToStructure(buffer, typeof(WTSINFOEX));
        if (info.level != 1 || info.data.sessionId != session) return null;
        // The code treats flag 0 as locked and 1 as unlocked. Any other value gives null, and
        // Choose then decides by logged-on user alone.
        if (info.data.sessionFlags == 0) return true;
        if (info.data.sessionFlags == 1) return false;
        return null;
      } catch { return null; }
      finally { if (buffer != IntPtr.Zero) WTSFreeMemory(buffer); }
    }
    internal static string DesktopForSession(uint session) {
      return WorkerDesktop.Choose(HasLoggedOnUser(session), SessionLocked(session));
    }
    internal static Process StartTrayInSession(string application, string directory, uint session) {
      IntPtr token = IntPtr.Zero, environment = IntPtr.Zero; PROCESS_INFORMATION process = new PROCESS_INFORMATION();
      try {
        if (!WTSQueryUserToken(session, out token)) throw new Win32Exception(Marshal.GetLastWin32Error());
        if (!CreateEnvironmentBlock(out environment, token, false)) throw new Win32Exception(Marshal.GetLastWin32Error());
        // The tray runs with the user's own token and always on the Default desktop. The worker,
        // by contrast, runs with the service token.
        var startup = new STARTUPINFO { cb = Marshal.SizeOf(typeof(STARTUPINFO)), desktop = "winsta0\\Default" };
        if (!CreateProcessAsUser(token, application, "\"" + application + "\" --service-tray", IntPtr.Zero, IntPtr.Zero, false,
            CREATE_UNICODE_ENVIRONMENT | CREATE_NO_WINDOW, environment, directory, ref startup, out process)) throw new Win32Exception(Marshal.GetLastWin32Error());
        return Process.GetProcessById(process.processId);
      } finally {
        if (process.thread != IntPtr.Zero) CloseHandle(process.thread);
        if (process.process != IntPtr.Zero) CloseHandle(process.process);
        if (environment != IntPtr.Zero) DestroyEnvironmentBlock(environment);
        if (token != IntPtr.Zero) CloseHandle(token);
      }
    }
    internal static Process StartInSession(string application, string arguments, string directory, uint session, string desktop) {
      IntPtr processToken = IntPtr.Zero, token = IntPtr.Zero, environment = IntPtr.Zero;
      PROCESS_INFORMATION process = new PROCESS_INFORMATION();
      try {
        const uint tokenOpenAccess = TOKEN_ASSIGN_PRIMARY | TOKEN_DUPLICATE | TOKEN_QUERY | TOKEN_ADJUST_DEFAULT | TOKEN_ADJUST_SESSIONID;
        if (!OpenProcessToken(GetCurrentProcess(), tokenOpenAccess, out processToken)) throw new Win32Exception(Marshal.GetLastWin32Error());
        if (!DuplicateTokenEx(processToken, MAXIMUM_ALLOWED, IntPtr.Zero, SECURITY_IMPERSONATION_LEVEL.SecurityImpersonation, TOKEN_TYPE.TokenPrimary, out token)) throw new Win32Exception(Marshal.GetLastWin32Error());
        // This moves the duplicated service token into the target session. The length 4 is the
        // size of the uint.
        if (!SetTokenInformation(token, TOKEN_INFORMATION_CLASS.TokenSessionId, ref session, 4)) throw new Win32Exception(Marshal.GetLastWin32Error());
        if (!CreateEnvironmentBlock(out environment, token, false)) throw new Win32Exception(Marshal.GetLastWin32Error());
        var startup = new STARTUPINFO { cb = Marshal.SizeOf(typeof(STARTUPINFO)), desktop = desktop };
        string commandLine = "\"" + application + "\" " + arguments;
        if (!CreateProcessAsUser(token, application, commandLine, IntPtr.Zero, IntPtr.Zero, false,
            CREATE_UNICODE_ENVIRONMENT | CREATE_NO_WINDOW, environment, directory, ref startup, out process)) throw new Win32Exception(Marshal.GetLastWin32Error());
        return Process.GetProcessById(process.processId);
      } finally {
        if (process.thread != IntPtr.Zero) CloseHandle(process.thread);
        if (process.process != IntPtr.Zero) CloseHandle(process.process);
        if (environment != IntPtr.Zero) DestroyEnvironmentBlock(environment);
        if (token != IntPtr.Zero) CloseHandle(token);
        if (processToken != IntPtr.Zero) CloseHandle(processToken);
      }
    }
    enum TOKEN_TYPE : int { TokenPrimary = 1 }
    enum SECURITY_IMPERSONATION_LEVEL : int { SecurityImpersonation = 2 }
    enum TOKEN_INFORMATION_CLASS : int { TokenSessionId = 12 }
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)] struct STARTUPINFO { public int cb; public string reserved, desktop, title; public int x, y, xSize, ySize, xChars, yChars, fill, flags; public short show, reserved2; public IntPtr reservedPtr, input, output, error; }
    [StructLayout(LayoutKind.Sequential)] struct PROCESS_INFORMATION { public IntPtr process, thread; public int processId, threadId; }
  }
}
