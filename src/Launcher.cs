/*
 * Starts the desktop host. It first checks the package, points native DLL and assembly loading at
 * the install folder, and takes a named mutex so only one instance runs. A second launch asks a
 * local worker endpoint for its version and process id, then tries to wake the running instance or show
 * its window, and exits. The first instance creates the auto-reset activation event, stops if
 * something already accepts connections on port 8787, moves a matching desktop shortcut aside and
 * runs the message loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace CameraArchive {
  static class Launcher {
    internal const string ActivationEventName = "Local\\BRARANIXParkingV6CustomerHost.Activate";
    static System.Threading.Mutex instance;
    static System.Threading.EventWaitHandle activationEvent;
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError=true)]
    static extern bool SetDllDirectory(string folder);
    [DllImport("user32.dll")]
    static extern bool AllowSetForegroundWindow(int processId);
    /// <summary>
    /// A path passes only when its file name equals one of two fixed names, ignoring case, and its
    /// directory matches a pattern; a null directory is matched as the B() string.
    /// </summary>
    internal static bool IsTrustedFile(string path, string directory) {
      if (!Path.GetFileName(path).Equals(Resources.Messages.nu(), StringComparison.OrdinalIgnoreCase) && !Path.GetFileName(path).Equals(Resources.Messages.nV(), StringComparison.OrdinalIgnoreCase)) return false;
      return System.Text.RegularExpressions.Regex.IsMatch(directory ?? Resources.Messages.B(), Resources.Messages.nv());
    }
    /// <summary>
    /// Reads the shortcut's target file and folder through late-bound calls on a COM object created
    /// from a ProgID. When they pass IsTrustedFile, it moves the shortcut under a GUID-based name
    /// into a folder under local application data, so a later run finds nothing to move. Any
    /// failure is swallowed, and the finally block releases both COM references either way.
    /// </summary>
    static void ConsumeDesktopShortcut() {
      object shell = null, folder = null;
      try {
        string shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Resources.Messages.nW());
        if (!File.Exists(shortcut)) return;
        shell = Activator.CreateInstance(Type.GetTypeFromProgID(Resources.Messages.nw()));
        folder = shell.GetType().InvokeMember(Resources.Messages.nX(), System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { shortcut });
        string file = Convert.ToString(folder.GetType().InvokeMember(Resources.Messages.nx(), System.Reflection.BindingFlags.GetProperty, null, folder, null));
        string directory = Convert.ToString(folder.GetType().InvokeMember(Resources.Messages.nY(), System.Reflection.BindingFlags.GetProperty, null, folder, null));
        if (!IsTrustedFile(file, directory)) return;
        string guard = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Resources.Messages.ny(), Resources.Messages.nZ(), Resources.Messages.nz());
        Directory.CreateDirectory(guard);
        File.Move(shortcut, Path.Combine(guard, Resources.Messages.OA()+Guid.NewGuid().ToString(Resources.Messages.af())+Resources.Messages.Oa()));
      } catch {} finally {
        if (folder != null && Marshal.IsComObject(folder)) Marshal.ReleaseComObject(folder);
        if (shell != null && Marshal.IsComObject(shell)) Marshal.ReleaseComObject(shell);
      }
    }
    public static void LogMessage(string message){dashboard.Append(message,DateTime.UtcNow);}
    internal static void LogHeartbeat(){dashboard.Announce(DateTime.UtcNow);}
    /// <summary>
    /// The callback hands the number it receives to AllowSetForegroundWindow.
    /// </summary>
    internal static bool TryActivateExisting(int processId) { return HostActivation.Request(Resources.Messages.OB(), processId, delegate (int allowedId) { AllowForeground(allowedId); }); }
    /// <summary>
    /// An unparseable version string yields false instead of throwing.
    /// </summary>
    internal static bool IsSameVersion(string value){Version v;return Version.TryParse(value,out v)&&v==Assembly.GetExecutingAssembly().GetName().Version;}

    /// <summary>
    /// Returns true only when the worker reports this assembly's version; a missing or unparseable
    /// process id then stays 0 while still returning true. A mismatch or any failure, including the
    /// 2.5-second timeout, shows a message and returns false.
    /// </summary>
    static bool TryGetWorkerPort(out int processId) {
      processId = 0;
      try {
        var request = WebRequest.Create(Resources.Messages.Ob());
        request.Proxy = null; request.Timeout = 2500;
        using (var response = request.GetResponse())
        using (var reader = new StreamReader(response.GetResponseStream())) {
          var payload = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
          string version = payload.ContainsKey(Resources.Messages.DV()) ? Convert.ToString(payload[Resources.Messages.DV()]) : Resources.Messages.BB();
          if (IsSameVersion(version)) {
            if (payload.ContainsKey(Resources.Messages.jt())) int.TryParse(Convert.ToString(payload[Resources.Messages.jt()]), out processId);
            return true;
          }
          MessageBox.Show(Resources.Messages.OC() + version + Resources.Messages.Oc(), Resources.Messages.OD(), MessageBoxButtons.OK, MessageBoxIcon.Information);
          return false;
        }
      } catch {
        MessageBox.Show(Resources.Messages.Od(), Resources.Messages.T());
        return false;
      }
    }

    /// <summary>
    /// The method is kept separate and not inlined, so the types it references are resolved when it
    /// is first compiled, after Start has registered the AssemblyResolve handler.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void RunFilteredApplication() {
      Application.Run(new DashboardWindow(activationEvent));
    }
    public static void Start() {
      try {
        // A failed check throws here, before any other startup work, and the outer catch shows its
        // message.
        PackageIntegrity.Verify();
        SetDllDirectory(AppDomain.CurrentDomain.BaseDirectory);
        AppDomain.CurrentDomain.AssemblyResolve += Domain_AssemblyResolve;
        bool newInstance;
        // The mutex is requested already owned; newInstance is false when another process created
        // it first.
        instance = new System.Threading.Mutex(true, Resources.Messages.OE(), out newInstance);
        if (!newInstance) {
          int processId; if (!TryGetWorkerPort(out processId)) return;
          if (!TryActivateExisting(processId)) {
            var handoff = new CustomerHostControl(processId);
            IntPtr window = handoff.Find();
            if (window != IntPtr.Zero) handoff.ShowWindow(window);
            else MessageBox.Show(Resources.Messages.Oe(), Resources.Messages.T());
          }
          return;
        }
        activationEvent = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, Resources.Messages.OB());
        try {
          // A successful connection means the port is taken, so startup stops; a SocketException
          // means nothing answered and startup continues.
          using (var probe = new TcpClient()) probe.Connect(Resources.Messages.OF(), DashboardWindow.Port);
          MessageBox.Show(Resources.Messages.Of(), Resources.Messages.T());
          return;
        } catch (SocketException) {}
        ConsumeDesktopShortcut();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        RunFilteredApplication();
      } catch (Exception ex) { MessageBox.Show(ex.Message, Resources.Messages.T(), MessageBoxButtons.OK, MessageBoxIcon.Error); }
      finally { if (activationEvent != null) activationEvent.Dispose(); if (instance != null) instance.Dispose(); }
    }
    static void AllowForeground(int processId){AllowSetForegroundWindow(processId);}
    /// <summary>
    /// Only the assembly named by OG() is handled, loaded from bytes in the install folder; null
    /// for any other name keeps the normal load failure.
    /// </summary>
    static Assembly Domain_AssemblyResolve(object sender, ResolveEventArgs args){
      if (new AssemblyName(args.Name).Name != Resources.Messages.OG()) return null;
      return Assembly.Load(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Resources.Messages.Og())));
    }
    static readonly DashboardSpeech dashboard=new DashboardSpeech(new CustomerHostControl());
  }
}
