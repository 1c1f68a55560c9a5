/*
 * Tests the service's link to the cloud stub that CloudStandIn runs as a Python process, serving
 * TLS on the loopback address. Each test reads what the stub stored back from its state.json file.
 * The link is switched through Messages.DG(), users are enabled through Messages.DF(), and each
 * call of SynchronizeLicensedCloud runs one cycle. A cycle uploads batches of ids and picks up
 * commands queued in the stub's commands file, whose results come back as reports and lease
 * renewals. Further tests cover refusal for a wrong device key and for an expired licence.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using Resources;
using Xunit;
using static CameraArchive.Tests.Api;

namespace CameraArchive.Tests
{
    public class CloudTests
    {
        [Fact]
        public void ConnectStatusOnlineUsersAndDisconnect()
        {
            using (var cloud = new CloudStandIn())
            using (var host = new TestService(demo: true))
            {
                var cookie = host.SetUpAdmin();
                var status = host.Licensed(Messages.DG(), D(Messages.DH(), Messages.Bl()), cookie).Json;
                var tenant = cloud.Tenant;
                Assert.Equal(true, status["enabled"]);
                Assert.Equal("online", status["onlineState"]);
                // The status slug equals the id of the stub's only tenant, and the licence the
                // stub stored is the service's "test-licence".
                Assert.Equal(tenant["id"], status["slug"]);
                Assert.Equal(Messages.DB(), status["endpoint"]);
                Assert.Equal("test-licence", tenant["licence"]);

                // Enables the listed user online; the reply then holds that one account, flagged
                // onlineEnabled.
                status = host.Licensed(Messages.DF(), D(Messages.Df(), new[] { Messages.EQ() }), cookie).Json;
                Assert.Equal(true, ((System.Collections.IList)status["accounts"]).Cast<Dictionary<string, object>>().Single()["onlineEnabled"]);
                // An unknown user name is refused with Messages.MX().
                Assert.Equal(Messages.MX(), host.Licensed(Messages.DF(), D(Messages.Df(), new[] { "nobody" }), cookie).Message);
                Assert.Equal(true, host.Licensed(Messages.De(), D(), cookie).Json["enabled"]);

                // Messages.Dh() switches the link off, and an unrecognised value such as "maybe"
                // is refused with Messages.DI().
                Assert.Equal(false, host.Licensed(Messages.DG(), D(Messages.DH(), Messages.Dh()), cookie).Json["enabled"]);
                Assert.Equal(Messages.DI(), host.Licensed(Messages.DG(), D(Messages.DH(), "maybe"), cookie).Message);
            }
        }

        [Fact]
        public void CycleUploadsChangesAndRunsImportAndChangeCommands()
        {
            // South holds the single vehicle EF789 and an empty "gF" list. Together with north's
            // three default vehicles, that gives the four cloud records checked below.
            var seed = new Dictionary<string, object> { { "gf", new[] { D("id", 1, "plateNumber", "EF789", "EL", "Owner Four", "startTime", "2024-01-01 00:00:00", "endTime", "2099-12-31 23:59:59") } }, { "gF", new object[0] } };
            using (var cloud = new CloudStandIn())
            using (var north = new CameraStub())
            using (var south = new CameraStub(seed))
            using (var host = new TestService())
            {
                var cookie = host.SetUpAdmin();
                host.Licensed(Messages.DG(), D(Messages.DH(), Messages.Bl()), cookie);
                host.Licensed(Messages.DF(), D(Messages.Df(), new[] { Messages.EQ() }), cookie);
                // Each camera is registered and then passed by id to Messages.cn(), which must
                // accept both.
                foreach (var camera in new[] { north, south }) Assert.Equal(200, host.Licensed(Messages.cn(), D("cameraId", camera.Register(host, cookie)), cookie).Status);
                host.Service.SynchronizeLicensedCloud();
                var rows = cloud.Records;
                // The first cycle uploads every record, so the dF ids of batch 0 equal all record
                // keys.
                Assert.Equal(rows.Keys.OrderBy(k => k), cloud.Batches[0]["dF"].OrderBy(k => k));
                Assert.Equal(4, rows.Count);
                // The one user enabled above, Messages.EQ(), appears in the tenant.
                Assert.Equal(Messages.EQ(), ((System.Collections.IList)cloud.Tenant["users"]).Cast<Dictionary<string, object>>().Single()["username"]);

                // A renamed folder: its key stays "North", the cloud sees and sends its name "Main".
                host.Licensed(Messages.Hr() + Messages.HS(), D(Messages.z(), "North"), cookie);
                host.Licensed(Messages.Hr() + Messages.Ht(), D(Messages.gb(), "North", Messages.z(), "Main"), cookie);
                // The plate is held on the other camera: the import carries the confirmation of that row.
                var held = rows.Values.Single(r => (string)r[Messages.DR()] == south.Id);
                cloud.Queue(D(Messages.aZ(), "c1", Messages.cU(), Messages.EQ(), Messages.Dv(), Messages.dp(), Messages.dm(), D(Messages.dR(), true, Messages.dr(), KeyDerivation.HashToken((string)held[Messages.aZ()]), Messages.Cv(),
                    D(Messages.DR(), north.Id, Messages.Bj(), "EF789", Messages.Ds(), "Owner Five", Messages.DT(), "555", Messages.Dt(), "Main", Messages.cc(), Messages.ak(), Messages.bs(), "2025-01-01T00:00:00", Messages.bT(), "2030-01-01T00:00:00"))));
                // The change command quotes this row's Messages.DS() and Messages.DV() values as
                // the cloud stored them, and renames AB123 to AB124.
                var row = rows.Values.Single(r => (string)r[Messages.Bj()] == "AB123");
                cloud.Queue(D(Messages.aZ(), "c2", Messages.cU(), Messages.EQ(), Messages.Dv(), "change", Messages.dm(), D(Messages.Cv(),
                    D(Messages.DR(), north.Id, Messages.DS(), row[Messages.DS()], Messages.cc(), Messages.ak(), Messages.dU(), "AB123", Messages.Bj(), "AB124", Messages.DT(), "777", Messages.Dt(), "Main", Messages.DV(), row[Messages.DV()]))));
                // These three cycles produce Batches[1] to Batches[3], which are checked at the
                // end.
                host.Service.SynchronizeLicensedCloud();
                host.Service.SynchronizeLicensedCloud();
                host.Service.SynchronizeLicensedCloud();
                foreach (var id in new[] { "c1", "c2" })
                {
                    var report = cloud.Reports.Single(r => (string)r["id"] == id);
                    // Both commands must report state Messages.Eb() with message Messages.EC(),
                    // and each lease must have been renewed once.
                    Assert.Equal(Messages.Eb() + " " + Messages.EC(), report["state"] + " " + report["message"]);
                    Assert.Equal(1, cloud.Command(id)["renewed"]);
                }
                // North now holds its changed AB124, its own CD456 and the imported EF789.
                Assert.Equal(new[] { "AB124", "CD456", "EF789" }, north.Camera.Items("gf").Select(r => (string)r["plateNumber"]).OrderBy(p => p));
                var listed = ((System.Collections.IList)host.Licensed(Messages.Kj(), D(Messages.aZ(), north.Id), cookie).Json["data"]).Cast<Dictionary<string, object>>();
                // Both AB124 and EF789 keep the folder key "North", even though the commands named
                // the folder "Main".
                Assert.Equal(new[] { "North", "North" }, listed.Where(r => (string)r["plate"] != "CD456" && (string)r["list"] == Messages.ak()).Select(r => r["parkingFolderKey"]));
                // Nothing changed before the import; then the imported row, then the changed one.
                Assert.Empty(cloud.Batches[1]["dF"]);
                Assert.Equal(new[] { "EF789" }, cloud.Batches[2]["dF"].Select(id => cloud.Records[id][Messages.Bj()]));
                Assert.Equal(new[] { "AB124" }, cloud.Batches[3]["dF"].Select(id => cloud.Records[id][Messages.Bj()]));
            }
        }

        [Fact]
        public void CommandForUserNotOnlineIsRefusedAndReported()
        {
            using (var cloud = new CloudStandIn())
            using (var host = new TestService(demo: true))
            {
                var cookie = host.SetUpAdmin();
                host.Licensed(Messages.DG(), D(Messages.DH(), Messages.Bl()), cookie);
                // Messages.EQ() is never enabled through Messages.DF() in this test, so the
                // command for that user is refused.
                cloud.Queue(D(Messages.aZ(), "c1", Messages.cU(), Messages.EQ(), Messages.Dv(), Messages.dp(), Messages.dm(), D(Messages.Cv(), D(Messages.DR(), Messages.IN(), Messages.Bj(), "NEW1"))));
                host.Service.SynchronizeLicensedCloud();
                var report = cloud.Reports.Single();
                Assert.Equal("c1", report["id"]);
                Assert.Equal(Messages.ED(), report["state"]);
                Assert.Equal(Messages.Mx(), report["message"]);
                // A refused command's lease is not renewed.
                Assert.Equal(0, cloud.Command("c1")["renewed"]);
            }
        }

        [Fact]
        public void BadSignatureAndExpiredLicenceAreRefused()
        {
            using (var host = new TestService(demo: true))
            {
                var cookie = host.SetUpAdmin();
                using (var cloud = new CloudStandIn())
                {
                    host.Licensed(Messages.DG(), D(Messages.DH(), Messages.Bl()), cookie);
                    // Reaches the private cloudOptions field through reflection and overwrites its
                    // deviceKey, so the next cycle is refused by the stub.
                    var options = typeof(ArchiveService).GetField("cloudOptions", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(host.Service);
                    options.GetType().GetField("deviceKey").SetValue(options, new string('0', 64));
                    var error = Assert.ThrowsAny<IOException>(() => host.Service.SynchronizeLicensedCloud());
                    Assert.Equal("bad signature", error.Message);
                    // The Code field is read through reflection from whatever IOException type was
                    // thrown; it must equal Messages.DJ().
                    Assert.Equal(Messages.DJ(), error.GetType().GetField("Code").GetValue(error));
                    // The refused cycle stored no config for the tenant.
                    Assert.Null(cloud.Tenant["config"]);
                }
                // The cloud refuses the licence: connecting fails and leaves the link off.
                using (var cloud = new CloudStandIn("--expired", "test-licence"))
                {
                    // The reply message carries the stub's refusal text unchanged.
                    Assert.Equal("subscription expired", host.Licensed(Messages.DG(), D(Messages.DH(), Messages.Bl()), cookie).Message);
                    var status = host.Licensed(Messages.De(), D(), cookie).Json;
                    Assert.Equal(false, status["enabled"]);
                    // The status then reports the link off, state Messages.Dk(), and the refusal
                    // text as lastError.
                    Assert.Equal(Messages.Dk(), status["onlineState"]);
                    Assert.Equal("subscription expired", status["lastError"]);
                }
            }
        }
    }

    /// <summary>
    /// The cloud stand-in (stubs/cloud/cloud.py) on 127.0.0.1:443 with its own folder; the service
    /// reaches it through the hosts entry for cloud-service.example and trusts exactly its certificate.
    /// </summary>
    sealed class CloudStandIn : IDisposable
    {
        /// <summary>
        /// Each instance gets its own temp folder, so the state.json and commands.jsonl of other
        /// runs never mix with its own.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "cloud-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The JSON-lines file that Queue appends to, passed to the stub as --commands.
        /// </summary>
        public string Commands { get { return Path.Combine(Dir, "commands.jsonl"); } }
        readonly Process process;

        public CloudStandIn(params string[] options)
        {
            // The service reaches the cloud by host name, so that name must resolve to a loopback
            // address; otherwise nothing is started.
            if (!Dns.GetHostAddresses("cloud-service.example").Any(IPAddress.IsLoopback))
                throw new InvalidOperationException("cloud-service.example must resolve to 127.0.0.1 (hosts entry, see README)");
            // Walks up from the test binaries' folder until one contains stubs/cloud/cloud.py.
            // TrimEnd('/') makes GetDirectoryName drop a whole folder rather than just a trailing
            // slash. If no folder up the chain has the script, root becomes null and Path.Combine
            // throws.
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "cloud", "cloud.py"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            // The stub is started up to 62 times, one second apart. It throws when tries reaches
            // 61, after 61 waits.
            for (int tries = 0; ; tries++)
            {
                process = Process.Start(new ProcessStartInfo("python3", string.Join(" ", new[] { Path.Combine(root, "stubs", "cloud", "cloud.py"), "--dir", Dir, "--commands", Commands }.Concat(options)))
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
                // Any first line on standard output counts as the stub being up. A stub that exits
                // first gives null and is tried again.
                if (process.StandardOutput.ReadLine() != null) break;
                // Another test run may hold the port for a while.
                if (tries > 60) throw new InvalidOperationException(process.StandardError.ReadToEnd());
                System.Threading.Thread.Sleep(1000);
            }
            var pem = File.ReadAllText(Path.Combine(Dir, "cert.pem"));
            // Drops the PEM's dash-delimited lines, joins the rest and decodes it to the
            // certificate's DER bytes.
            var der = Convert.FromBase64String(string.Concat(pem.Split('\n').Where(l => !l.StartsWith("-----"))));
            // The callback is process-wide and replaced by each new instance. Every HTTPS
            // connection through ServicePointManager then passes only if the raw certificate bytes
            // equal those DER bytes.
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => certificate != null && certificate.GetRawCertData().SequenceEqual(der);
        }

        /// <summary>What the stand-in keeps, as it wrote it to state.json.</summary>
        public Dictionary<string, object> State { get { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(Dir, "state.json"))); } }

        /// <summary>
        /// Reports, Records, Batches, Command and Tenant each reread state.json, so every call sees
        /// the file as the stub last wrote it.
        /// </summary>
        public Dictionary<string, object>[] Reports { get { return ((System.Collections.IList)State["reports"]).Cast<Dictionary<string, object>>().ToArray(); } }

        /// <summary>
        /// Maps record id to record for the only tenant.
        /// </summary>
        public Dictionary<string, Dictionary<string, object>> Records { get { return ((Dictionary<string, object>)Tenant["records"]).ToDictionary(p => p.Key, p => (Dictionary<string, object>)p.Value); } }

        /// <summary>The ids each upload carried, by key (dF records, df deletions, dG receipts, dg history).</summary>
        public Dictionary<string, string[]>[] Batches { get { return ((System.Collections.IList)Tenant["batches"]).Cast<Dictionary<string, object>>().Select(b => b.ToDictionary(p => p.Key, p => ((System.Collections.IList)p.Value).Cast<string>().ToArray())).ToArray(); } }

        /// <summary>The lease the stand-in keeps for a command it handed out.</summary>
        public Dictionary<string, object> Command(string id) { return (Dictionary<string, object>)((Dictionary<string, object>)State["commands"])[id]; }

        /// <summary>The one tenant the service was given.</summary>
        public Dictionary<string, object> Tenant { get { return ((Dictionary<string, object>)State["tenants"]).Values.Cast<Dictionary<string, object>>().Single(); } }

        /// <summary>
        /// Appends one serialized command as one line; the stub hands it out on a later cycle.
        /// </summary>
        public void Queue(object command) { File.AppendAllText(Commands, new JavaScriptSerializer().Serialize(command) + "\n"); }

        /// <summary>
        /// Kills the stub only if it is still running, and waits for its exit in either case.
        /// </summary>
        public void Dispose() { if (!process.HasExited) process.Kill(); process.WaitForExit(); }
    }
}
