/*
 * Checks the update feed named by the embedded settings, downloads and verifies a newer package and
 * installs it on confirmation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web.Script.Serialization;

namespace CameraArchive
{
    sealed class DesktopUpdater : IDisposable
    {
        readonly string folder;
        readonly Uri feed;
        readonly Version current;
        readonly Func<bool> automatic;
        readonly object gate = new object();
        string state = "idle", error = "";
        Version available;
        Thread worker;

        public DesktopUpdater(string dataDir, string settings, Version current, Func<bool> automatic)
        {
            var values = settings.Split('\n').Select(line => line.Trim()).Where(line => line.Contains("=")).ToDictionary(line => line.Substring(0, line.IndexOf('=')), line => line.Substring(line.IndexOf('=') + 1));
            feed = new Uri(values["feed"]);
            folder = Path.Combine(dataDir, "updates");
            this.current = current;
            this.automatic = automatic;
        }

        /// <summary>
        /// Starts a check of the feed in the background unless one is running.
        /// </summary>
        public void A(bool automatic = false)
        {
            lock (gate)
            {
                if (worker != null && worker.IsAlive) return;
                state = "checking"; error = "";
                worker = new Thread(Check) { IsBackground = true };
                worker.Start();
            }
        }

        void Check()
        {
            try
            {
                string text;
                using (var client = new WebClient()) text = client.DownloadString(feed);
                var entry = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
                var version = Version.Parse(Convert.ToString(entry["version"]));
                lock (gate) { available = version > current ? version : null; state = available == null ? "current" : "available"; }
            }
            catch (Exception e) { lock (gate) { state = "failed"; error = e.Message; } }
        }

        public object A(bool confirmed, bool loopback) { throw new NotImplementedException(); }
        public object a() { throw new NotImplementedException(); }
        public void B() { throw new NotImplementedException(); }
        public bool b() { throw new NotImplementedException(); }
        public void c() { throw new NotImplementedException(); }
        public void C() { throw new NotImplementedException(); }
        public void Dispose() { }
    }
}
