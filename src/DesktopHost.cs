/*
 * The desktop window and its helpers: the dashboard that runs the service while it is open, the
 * hand-over to a running instance and the log lines the launcher writes. The window runs the
 * service on port 8787 with its data under the user's local application data, starts it in demo
 * mode when the program is started with --demo, opens the console in the default browser and
 * comes to the front when a second start signals the activation event.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
namespace CameraArchive {
  sealed class DashboardWindow : Form {
    internal const int Port = 8787;
    static readonly string ConsoleUrl = "http://127.0.0.1:" + Port + Resources.Messages.Jw();
    readonly string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Resources.Messages.T(), "Data");
    readonly bool demo = Environment.GetCommandLineArgs().Skip(1).Contains("--demo");
    ArchiveService service;
    readonly RegisteredWaitHandle activationWait;
    readonly ListBox log = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, HorizontalScrollbar = true };
    readonly Label status = new Label { Dock = DockStyle.Bottom, Height = 24, TextAlign = ContentAlignment.MiddleLeft };
    readonly System.Windows.Forms.Timer heartbeat = new System.Windows.Forms.Timer { Interval = 30000 };
    public DashboardWindow(EventWaitHandle activation) {
      Text = "Camera archive"; ClientSize = new Size(720, 420); StartPosition = FormStartPosition.CenterScreen;
      var open = new Button { Text = "Open console", AutoSize = true, Dock = DockStyle.Left };
      var top = new Panel { Dock = DockStyle.Top, Height = 34, Padding = new Padding(4) };
      top.Controls.Add(new Label { Text = ConsoleUrl, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0) });
      top.Controls.Add(open);
      Controls.Add(log); Controls.Add(top); Controls.Add(status);
      open.Click += delegate { OpenConsole(); };
      heartbeat.Tick += delegate { Launcher.LogHeartbeat(); };
      CustomerHostControl.Attach(this);
      StartService();
      activationWait = ThreadPool.RegisterWaitForSingleObject(activation, delegate { OnUiThread(ComeToFront); }, null, Timeout.Infinite, false);
      Shown += delegate { Launcher.LogHeartbeat(); heartbeat.Start(); OpenConsole(); };
    }
    void StartService() {
      service = new ArchiveService(AppDomain.CurrentDomain.BaseDirectory, dataDir, Port, false, demo);
      service.CreateDesktopLifetime();
      service.ShutdownRequested = delegate { OnUiThread(OnShutdownRequested); };
      Launcher.LogMessage("Service listening on port " + Port + (demo ? " in demo mode" : "") + ", data in " + dataDir);
    }
    /// <summary>
    /// After an e-mail account replacement the new profile generation waits beside the data
    /// folder, and only a newly built service promotes it; any other shutdown closes the window.
    /// </summary>
    void OnShutdownRequested() {
      service.Dispose(); service = null;
      if (AccountProfileStore.ReadGeneration(Path.GetFullPath(dataDir).TrimEnd(Path.DirectorySeparatorChar) + Resources.Messages.MJ()) == Resources.Messages.B()) { Close(); return; }
      try { StartService(); OpenConsole(); } catch (Exception ex) { MessageBox.Show(ex.Message, Resources.Messages.T(), MessageBoxButtons.OK, MessageBoxIcon.Error); Close(); }
    }
    /// <summary>
    /// The console page itself cannot be shown in the window, so the default browser opens the
    /// loopback address that sets the access cookies and redirects to it (through xdg-open where
    /// the shell cannot open an address).
    /// </summary>
    void OpenConsole() {
      try { Process.Start(new ProcessStartInfo(ConsoleUrl) { UseShellExecute = true }); return; } catch (Exception) {}
      try { Process.Start(new ProcessStartInfo("xdg-open", ConsoleUrl) { UseShellExecute = false }).Dispose(); }
      catch (Exception ex) { Launcher.LogMessage("No browser could be started (" + ex.Message + "); open " + ConsoleUrl); }
    }
    void ComeToFront() {
      if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
      Show(); Activate(); BringToFront();
    }
    void OnUiThread(Action action) {
      try { if (IsHandleCreated && !IsDisposed) BeginInvoke(action); } catch (InvalidOperationException) {}
    }
    internal void ShowLines() { OnUiThread(delegate { foreach (var line in CustomerHostControl.LinesFrom(log.Items.Count)) log.Items.Add(line); if (log.Items.Count > 0) log.TopIndex = log.Items.Count - 1; }); }
    internal void ShowBeat(string text) { OnUiThread(delegate { status.Text = text; }); }
    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); ShowLines(); }
    protected override void OnFormClosed(FormClosedEventArgs e) {
      heartbeat.Stop(); activationWait.Unregister(null); CustomerHostControl.Attach(null);
      if (service != null) service.Dispose();
      base.OnFormClosed(e);
    }
  }

  /// <summary>
  /// The dashboard of a process: without an argument this process's own, which keeps the lines
  /// written for it until the window shows them; with a process id a running instance's, whose
  /// main window can be found and shown.
  /// </summary>
  sealed class CustomerHostControl {
    [DllImport("user32.dll", EntryPoint = "ShowWindow")]
    static extern bool ShowNativeWindow(IntPtr window, int command);
    [DllImport("user32.dll")]
    static extern bool SetForegroundWindow(IntPtr window);
    static readonly List<string> lines = new List<string>();
    static DashboardWindow window;
    readonly int processId;
    public CustomerHostControl() { processId = Process.GetCurrentProcess().Id; }
    public CustomerHostControl(int processId) { this.processId = processId; }
    public IntPtr Find() {
      try { using (var process = Process.GetProcessById(processId)) return process.MainWindowHandle; }
      catch (ArgumentException) { return IntPtr.Zero; }
    }
    /// <summary>
    /// Restores the window (SW_RESTORE) and makes it the foreground window.
    /// </summary>
    public bool ShowWindow(IntPtr handle) { ShowNativeWindow(handle, 9); return SetForegroundWindow(handle); }
    internal static void Attach(DashboardWindow dashboard) { lock (lines) window = dashboard; }
    internal static string[] LinesFrom(int index) { lock (lines) return lines.Skip(index).ToArray(); }
    internal void Say(string line) {
      DashboardWindow dashboard;
      lock (lines) { lines.Add(line); dashboard = window; }
      if (dashboard != null) dashboard.ShowLines();
    }
    internal void Beat(string text) { var dashboard = window; if (dashboard != null) dashboard.ShowBeat(text); }
  }

  /// <summary>
  /// Words the launcher's log lines and heartbeat for the dashboard, in local time.
  /// </summary>
  sealed class DashboardSpeech {
    readonly CustomerHostControl host;
    public DashboardSpeech(CustomerHostControl host) { this.host = host; }
    public void Append(string message, DateTime utc) { host.Say(utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") + "  " + message); }
    public void Announce(DateTime utc) { host.Beat("Running, last heartbeat " + utc.ToLocalTime().ToString("HH:mm:ss")); }
  }

  static class HostActivation {
    /// <summary>
    /// Signals the activation event a running instance waits on, after handing its process id to
    /// allow; false when no instance made the event.
    /// </summary>
    internal static bool Request(string eventName, int processId, Action<int> allow) {
      EventWaitHandle activation;
      if (!EventWaitHandle.TryOpenExisting(eventName, out activation)) return false;
      using (activation) { allow(processId); return activation.Set(); }
    }
  }
}
