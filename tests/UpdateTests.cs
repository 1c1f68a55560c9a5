/*
 * Checks the updater against a local update server, plus two settings routes, logo branding and
 * licence defaults, each on its own TestService. UpdateStandIn writes a package zip of a given
 * version into a fresh folder and starts the update server script on it, and Settled polls the
 * updater state until no check or download is running. The update tests build the feed first, so
 * the service's own check at start-up already sees it. Confirming an install is refused before a
 * download is ready, over a non-loopback connection and with a wrong confirmation value. The
 * automatic-mode test reuses one data folder across two hosts to show the setting and the download
 * survive a restart.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Resources;
using Xunit;
using static CameraArchive.Tests.Api;

namespace CameraArchive.Tests
{
    public class UpdateTests
    {
        /// <summary>The updater's state once no check or download runs.</summary>
        static Dictionary<string, object> Settled(TestService host, string cookie)
        {
            // Polls every 100 ms and gives up after 30 seconds, returning the last state even if
            // it is still busy.
            for (var end = DateTime.Now.AddSeconds(30); ; System.Threading.Thread.Sleep(100))
            {
                var state = host.Licensed(Messages.Ln(), D(), cookie).Json;
                // Because && binds tighter than ||, this returns once the state is neither busy
                // value or the deadline has passed.
                if ((string)state["state"] != "checking" && (string)state["state"] != "downloading" || DateTime.Now > end) return state;
            }
        }

        static Dictionary<string, object> Settings(TestService host, string cookie) { return host.Licensed(Messages.tn(), D(), cookie).Json; }

        [Fact]
        public void StartCheckFindsNewerVersionDownloadsAndInstallsOnConfirmationFromLoopback()
        {
            using (var feed = new UpdateStandIn("99.0.0.0"))
            using (var host = new TestService())
            {
                var cookie = host.SetUpAdmin();
                // No request starts a check here; the state is available only because the service
                // checked the feed by itself after start-up.
                var state = Settled(host, cookie);
                Assert.Equal("available", state["state"]);
                Assert.Equal("99.0.0.0", state["available"]);
                // The current version reported is the service assembly's own version.
                Assert.Equal(typeof(ArchiveService).Assembly.GetName().Version.ToString(), state["current"]);

                // Confirmation is refused while the package is only known, not yet downloaded.
                Assert.Equal(400, host.Licensed(Messages.LP(), D(Messages.aC(), Messages.Cz()), cookie).Status);

                host.Licensed(Messages.Lo(), D(), cookie);
                Assert.Equal("ready", Settled(host, cookie)["state"]);
                Assert.True(File.Exists(Path.Combine(host.DataDir, "updates", "99.0.0.0.zip")));
                // First throws if the machine has no non-loopback IPv4 address, so this test needs
                // one network interface with such an address.
                var other = NetworkInterface.GetAllNetworkInterfaces().SelectMany(i => i.GetIPProperties().UnicastAddresses).Select(a => a.Address)
                    .First(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
                // The same confirmation through that address is refused, although the download is
                // ready.
                Assert.Equal(400, host.Licensed(Messages.LP(), D(Messages.aC(), Messages.Cz()), cookie, other).Status);
                Assert.Equal(400, host.Licensed(Messages.LP(), D(Messages.aC(), "no"), cookie).Status);
                state = host.Licensed(Messages.LP(), D(Messages.aC(), Messages.Cz()), cookie).Json;
                Assert.Equal("installed", state["state"]);
                // "new build" is the text UpdateStandIn wrote into the package's only entry, so
                // the installed file came from that package.
                Assert.Equal("new build", File.ReadAllText(Path.Combine((string)state["installFolder"], "CameraArchive.exe")));
            }
        }

        [Fact]
        public void CheckFindsNothingNewerOnTheFeed()
        {
            using (var feed = new UpdateStandIn("0.9.0.0"))
            using (var host = new TestService())
            {
                var cookie = host.SetUpAdmin();
                Settled(host, cookie);
                // Asks for another check; Settled before this waited for the check made at
                // start-up to finish.
                host.Licensed(Messages.LO(), D(), cookie);
                var state = Settled(host, cookie);
                Assert.Equal("current", state["state"]);
                Assert.Null(state["available"]);
                // With nothing newer on the feed, asking for a download is refused.
                Assert.Equal(400, host.Licensed(Messages.Lo(), D(), cookie).Status);
            }
        }

        [Fact]
        public void AutomaticModeIsKeptAndDownloadsTheNewerPackage()
        {
            using (var feed = new UpdateStandIn("99.0.0.0"))
            {
                // A fixed data folder lets the second host start from what the first one saved.
                var dir = Path.Combine(Path.GetTempPath(), "ca-" + Guid.NewGuid().ToString("N"));
                using (var host = new TestService(dataDir: dir))
                {
                    var cookie = host.SetUpAdmin();
                    // An unrecognised mode value is refused; "TRUE" below is accepted and reads
                    // back as true, so case does not matter.
                    Assert.Equal(Messages.Lm(), host.Licensed(Messages.Ke(), D(Messages.Co(), "sometimes"), cookie).Message);
                    var mode = (Dictionary<string, object>)host.Licensed(Messages.Ke(), D(Messages.Co(), "TRUE"), cookie).Json["updatePreferences"];
                    Assert.Equal(true, mode["automatic"]);
                    // In automatic mode the package is downloaded without calling the download
                    // route.
                    Assert.Equal("ready", Settled(host, cookie)["state"]);
                }
                using (var host = new TestService(dataDir: dir))
                {
                    // The new host has no session, so the administrator signs in again with the
                    // password SetUpAdmin used; Post adds the access key.
                    var cookie = host.Post(Messages.HO(), D(Messages.cU(), Messages.EQ(), Messages.aA(), "first-admin-pass")).Cookie;
                    Assert.Equal(true, ((Dictionary<string, object>)Settings(host, cookie)["update"])["automatic"]);
                    Assert.Equal("ready", Settled(host, cookie)["state"]);
                }
            }
        }

        /// <summary>
        /// The format argument decides the bytes, so a Bmp call still gets the Messages.Lt()
        /// prefix; that is how the refusal below of a non-PNG image behind the PNG prefix is set
        /// up.
        /// </summary>
        static string Png(int width, int height, ImageFormat format)
        {
            using (var image = new Bitmap(width, height))
            using (var data = new MemoryStream())
            {
                image.Save(data, format);
                return Messages.Lt() + Convert.ToBase64String(data.ToArray());
            }
        }

        [Fact]
        public void BrandingTakesASmallPngAndRefusesOtherImages()
        {
            using (var host = new TestService(demo: true))
            {
                var cookie = host.SetUpAdmin();
                var logo = Png(40, 20, ImageFormat.Png);
                var saved = (Dictionary<string, object>)host.Licensed(Messages.Gt(), D(Messages.z(), " Car Park ", Messages.Go(), logo, Messages.LR(), false), cookie).Json["locationParameters"];
                // The name is saved trimmed.
                Assert.Equal("Car Park", saved["name"]);
                Assert.Equal(Messages.Lu(), host.Licensed(Messages.Gt(), D(Messages.z(), "Other", Messages.Go(), Png(40, 20, ImageFormat.Bmp)), cookie).Message);
                // A real PNG that is 1300 pixels wide is refused with the same message as the BMP.
                Assert.Equal(Messages.Lu(), host.Licensed(Messages.Gt(), D(Messages.z(), "Other", Messages.Go(), Png(1300, 10, ImageFormat.Png)), cookie).Message);
                Assert.Equal(Messages.LU(), host.Licensed(Messages.Gt(), D(Messages.z(), "Other", Messages.Go(), "data:image/gif;base64,AAAA"), cookie).Message);
                // The settings still show the first logo, name and flag, so none of the refused
                // saves replaced them.
                var shown = (Dictionary<string, object>)Settings(host, cookie)["logo"];
                Assert.Equal("Car Park", shown["name"]);
                Assert.Equal(logo, shown["logo"]);
                Assert.Equal(false, shown["showBraranixLogo"]);
            }
        }

        [Fact]
        public void LicenceDefaultsRefuseAPastExpiry()
        {
            using (var host = new TestService(demo: true))
            {
                var cookie = host.SetUpAdmin();
                var today = DateTime.Today.ToString(Messages.I());
                // Yesterday's date in the Messages.I() format is refused; today's date is
                // accepted, so only dates before today count as past.
                Assert.Equal(Messages.LX(), host.Licensed(Messages.GR(), D(Messages.DH(), Messages.Bl(), Messages.Lw(), DateTime.Today.AddDays(-1).ToString(Messages.I())), cookie).Message);
                var saved = (Dictionary<string, object>)host.Licensed(Messages.GR(), D(Messages.DH(), Messages.Bl(), Messages.Lw(), today), cookie).Json["validityDefaults"];
                Assert.Equal(true, saved["enabled"]);
                var shown = (Dictionary<string, object>)Settings(host, cookie)["license"];
                Assert.Equal(today, shown["expiryDate"]);
                // The version shown in the settings is the one the save returned.
                Assert.Equal(saved["version"], shown["version"]);
            }
        }
    }

    /// <summary>
    /// The update server stand-in (stubs/updates/updates.py) on 127.0.0.1:80, serving one package of
    /// the given version from its own folder; the service reaches it through the hosts entry for
    /// updates.cloud-service.example.
    /// </summary>
    sealed class UpdateStandIn : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "updates-" + Guid.NewGuid().ToString("N"));
        readonly Process process;

        public UpdateStandIn(string version)
        {
            // The service reaches the feed by host name, so the name must resolve to a loopback
            // address.
            if (!Dns.GetHostAddresses("updates.cloud-service.example").Any(IPAddress.IsLoopback))
                throw new InvalidOperationException("updates.cloud-service.example must resolve to 127.0.0.1 (hosts entry, see README)");
            Directory.CreateDirectory(dir);
            // The package file is named after the version, and its single entry holds the text the
            // install test reads back.
            using (var zip = new ZipArchive(File.Create(Path.Combine(dir, version + ".zip")), ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("CameraArchive.exe").Open())) writer.Write("new build");
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "updates", "updates.py"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            for (int tries = 0; ; tries++)
            {
                process = Process.Start(new ProcessStartInfo("python3", Path.Combine(root, "stubs", "updates", "updates.py") + " --dir " + dir)
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
                // The first line on standard output signals the server is up; null means the
                // stream ended because the process exited.
                if (process.StandardOutput.ReadLine() != null) break;
                // Another test run may hold the port for a while.
                if (tries > 60) throw new InvalidOperationException(process.StandardError.ReadToEnd());
                System.Threading.Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Kills the server only if it still runs, then waits so the port is released before the
        /// next test.
        /// </summary>
        public void Dispose() { if (!process.HasExited) process.Kill(); process.WaitForExit(); }
    }
}
