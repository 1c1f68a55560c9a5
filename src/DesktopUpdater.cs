/*
 * Checks the update feed named by the embedded settings, downloads and verifies a newer package and
 * installs it on confirmation.
 *
 * The feed is one JSON object: {"version": "1.2.0.0", "url": "1.2.0.0.zip", "sha256": "<hex>"}; the
 * url may be relative to the feed's own. The package is a zip of the new version's program files:
 * it is downloaded into the data folder's "updates" folder, kept only when its SHA-256 matches the
 * feed, and installed by unpacking it into "updates/<version>" (installFolder in the state), the
 * program files to start in place of the running version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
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
        // idle, checking, current, available, downloading, ready, installed or failed.
        string state = "idle", error = "";
        Version available;
        Uri package;
        string sha256, file;
        bool download, paused, disposed;
        Thread worker;

        public DesktopUpdater(string dataDir, string settings, Version current, Func<bool> automatic)
        {
            var values = settings.Split('\n').Select(line => line.Trim()).Where(line => line.Contains("=")).ToDictionary(line => line.Substring(0, line.IndexOf('=')), line => line.Substring(line.IndexOf('=') + 1));
            feed = new Uri(values["feed"]);
            folder = Path.Combine(dataDir, "updates");
            this.current = current;
            this.automatic = automatic;
        }

        /// <summary>Checks the feed in the stored update mode (the check at start).</summary>
        public void CheckFeed() { CheckFeed(automatic()); }

        /// <summary>
        /// Starts a check of the feed in the background unless one is running; in automatic mode a
        /// newer package is downloaded and verified right after.
        /// </summary>
        public void CheckFeed(bool automatic)
        {
            lock (gate)
            {
                download |= automatic;
                if (Busy || paused || disposed) return;
                download = automatic;
                Start(Check, "checking");
            }
        }

        /// <summary>Installs the verified package; only when confirmed and asked from this computer.</summary>
        public object Install(bool confirmed, bool loopback)
        {
            if (!loopback) throw new Exception("Updates can only be installed from this computer.");
            if (!confirmed) throw new Exception("Confirm the installation first.");
            lock (gate)
            {
                if (state != "ready" || paused) throw new Exception("No verified update is ready to install.");
                string target = Path.Combine(folder, available.ToString());
                if (Directory.Exists(target)) Directory.Delete(target, true);
                using (var zip = ZipFile(file))
                    foreach (var entry in zip.Entries.Where(entry => entry.Name != ""))
                    {
                        string path = Path.GetFullPath(Path.Combine(target, entry.FullName));
                        if (!path.StartsWith(Path.GetFullPath(target) + Path.DirectorySeparatorChar)) throw new Exception("The update package holds a path outside its folder.");
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        using (var source = entry.Open()) using (var output = File.Create(path)) source.CopyTo(output);
                    }
                state = "installed";
                return GetState();
            }
        }

        /// <summary>The updater's state as the update commands return it.</summary>
        public object GetState()
        {
            lock (gate) return new { state, current = current.ToString(), available = available == null ? null : available.ToString(), error, installFolder = state == "installed" ? Path.Combine(folder, available.ToString()) : null };
        }

        /// <summary>Downloads and verifies the newer version a check found.</summary>
        public void StartDownload()
        {
            lock (gate)
            {
                if (Busy || paused || disposed || state == "ready" || state == "installed") return;
                if (available == null) throw new Exception("No newer version has been found.");
                Start(Download, "downloading");
            }
        }

        /// <summary>Pauses the updater before a reset; false while a check or download is running.</summary>
        public bool Pause()
        {
            Thread running;
            lock (gate) { paused = true; running = worker; }
            if (running == null || running.Join(5000)) return true;
            lock (gate) paused = false;
            return false;
        }

        /// <summary>After a reset emptied the data folder: forgets what was found and downloaded.</summary>
        public void Forget()
        {
            lock (gate) { state = "idle"; error = ""; available = null; package = null; sha256 = null; file = null; }
        }

        /// <summary>Resumes the updater after a reset.</summary>
        public void Resume()
        {
            lock (gate) paused = false;
        }

        public void Dispose()
        {
            lock (gate) disposed = true;
        }

        bool Busy { get { return worker != null && worker.IsAlive; } }

        void Start(ThreadStart work, string next)
        {
            state = next; error = "";
            worker = new Thread(() => { try { work(); } catch (Exception e) { lock (gate) { state = "failed"; error = e.Message; } } }) { IsBackground = true };
            worker.Start();
        }

        void Check()
        {
            string text;
            using (var client = new WebClient()) text = client.DownloadString(feed);
            var entry = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
            var version = Version.Parse(Convert.ToString(entry["version"]));
            lock (gate)
            {
                if (version <= current) { available = null; state = "current"; return; }
                available = version;
                package = new Uri(feed, Convert.ToString(entry["url"]));
                sha256 = Convert.ToString(entry["sha256"]).ToLowerInvariant();
                state = "available";
                if (!download) return;
                state = "downloading";
            }
            Download();
        }

        void Download()
        {
            Uri from; string hash; Version version;
            lock (gate) { from = package; hash = sha256; version = available; }
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, version + ".zip");
            using (var client = new WebClient()) client.DownloadFile(from, path + ".part");
            string actual;
            using (var stream = File.OpenRead(path + ".part")) using (var sha = SHA256.Create()) actual = string.Concat(sha.ComputeHash(stream).Select(x => x.ToString("x2")));
            if (actual != hash) { File.Delete(path + ".part"); throw new Exception("The downloaded package does not match the feed's SHA-256."); }
            if (File.Exists(path)) File.Delete(path);
            File.Move(path + ".part", path);
            lock (gate) { file = path; state = "ready"; }
        }

        static ZipArchive ZipFile(string path) { return new ZipArchive(File.OpenRead(path), ZipArchiveMode.Read); }
    }
}
