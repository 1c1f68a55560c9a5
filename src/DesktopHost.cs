/*
 * The desktop window and its helpers: the dashboard that runs the service, the hand-over to a
 * running instance and the log lines the launcher writes.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace CameraArchive
{
    sealed class NativeMessageFilter : Form
    {
        public NativeMessageFilter(EventWaitHandle activation) { throw new NotImplementedException(); }
    }

    sealed class CustomerHostControl
    {
        public CustomerHostControl() { }
        public CustomerHostControl(int port) { throw new NotImplementedException(); }
        public IntPtr Find() { throw new NotImplementedException(); }
        public bool ShowWindow(IntPtr window) { throw new NotImplementedException(); }
    }

    sealed class DashboardSpeech
    {
        public DashboardSpeech(CustomerHostControl host) { }
        public void Append(string message, DateTime utc) { throw new NotImplementedException(); }
        public void Announce(DateTime utc) { throw new NotImplementedException(); }
    }

    static class HostActivation
    {
        internal static bool Request(string eventName, int port, Action<int> allow) { throw new NotImplementedException(); }
    }
}
