/*
 * Checks the update feed named by the embedded settings, downloads and verifies a newer package and
 * installs it on confirmation.
 */
using System;

namespace CameraArchive
{
    sealed class DesktopUpdater : IDisposable
    {
        public DesktopUpdater(string dataDir, string settings, Version current, Func<bool> automatic) { throw new NotImplementedException(); }
        public void A(bool automatic = false) { throw new NotImplementedException(); }
        public object A(bool confirmed, bool loopback) { throw new NotImplementedException(); }
        public object a() { throw new NotImplementedException(); }
        public void B() { throw new NotImplementedException(); }
        public bool b() { throw new NotImplementedException(); }
        public void c() { throw new NotImplementedException(); }
        public void C() { throw new NotImplementedException(); }
        public void Dispose() { throw new NotImplementedException(); }
    }
}
