/*
 * Drives the service's same-vendor camera routes through TestService.Licensed against CameraStub
 * instances: connection checks, reading both record lists, pushing, editing, moving and deleting
 * cards, previews and a paged record search. Each test builds its own host and camera, sets up the
 * first administrator for a session cookie, registers the camera with the shared Vendor pair and
 * then passes the returned id to later calls. The static constructor points the environment
 * variable named by Messages.oQ() at native.gz before any service in this class starts. The hash
 * test swaps in a tampered copy and restores the variable in a finally block, so later hosts see
 * the real archive again. Setting ReplyEdit on a camera rewrites its replies to provoke the
 * refusals.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Resources;
using Xunit;
using static CameraArchive.Tests.Api;
using static CameraArchive.Tests.CameraTests;

namespace CameraArchive.Tests
{
    /// <summary>
    /// Jobs 12-14 and the record search for same-vendor (eg) cameras: NativeBridge unpacks the
    /// archive the build packs (stubs/native), whose library carries each request to a stand-in camera.
    /// </summary>
    public class SameVendorTests
    {
        /// <summary>
        /// The gzip archive is looked up next to the test binaries, not in the working directory,
        /// so runners that change the current folder still find it.
        /// </summary>
        static readonly string Archive = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "native.gz");

        /// <summary>
        /// A static constructor runs once, before the first use of the class, so every TestService
        /// built by these tests reads the variable already set.
        /// </summary>
        static SameVendorTests() { Environment.SetEnvironmentVariable(Messages.oQ(), Archive); }

        /// <summary>
        /// Passed with each registration and each connection-settings call in this class.
        /// </summary>
        static readonly KeyValuePair<string, object> Vendor = Set(Messages.Bo(), Messages.eg());

        /// <summary>
        /// Returns the id the service gives the camera; the tests pass it under Messages.aZ() on
        /// later calls.
        /// </summary>
        static string Register(TestService host, string cookie, CameraStub camera) { return camera.Register(host, cookie, Messages.cs(), Vendor); }

        static string[] Rows(Reply reply)
        {
            // The reply body becomes the assertion message, so a refused call shows the service's
            // own text.
            Assert.True(reply.Status == 200, reply.Body);
            // JavaScriptSerializer turns JSON arrays into ArrayList. Each row is flattened to
            // "plate/list/name" and sorted, so the expected array does not depend on the order the
            // camera returns.
            return ((ArrayList)reply.Json["data"]).Cast<Dictionary<string, object>>().Select(r => r["plate"] + "/" + r["list"] + "/" + r["name"]).OrderBy(r => r).ToArray();
        }

        [Fact]
        public void ConnectionTestReadsInfoAndClockAndReportsALoginRefusal()
        {
            using (var host = new TestService())
            using (var camera = new CameraStub())
            {
                var cookie = host.SetUpAdmin();
                var reply = host.Licensed(Messages.KE(), camera.Settings(Messages.cs(), Vendor), cookie).Json;
                Assert.Equal(true, reply["success"]);
                Assert.Equal(Messages.cx() + "stand-in camera", reply["message"]);
                // The library's error code 1 (wrong user name or password) in the login message.
                Assert.Equal(Messages.Pa() + 1 + Messages.Pb(), host.Licensed(Messages.KE(), camera.Settings(Messages.cs(), Vendor, Set(Messages.aA(), "wrong")), cookie).Message);
            }
        }

        [Fact]
        public void BothListsComeFromTheXmlListAndACountThatDiffersFromTheRowsIsRefused()
        {
            using (var host = new TestService())
            using (var camera = new CameraStub())
            {
                var cookie = host.SetUpAdmin();
                var id = Register(host, cookie, camera);
                var reply = host.Licensed(Messages.Kj(), D(Messages.aZ(), id), cookie);
                Assert.Equal(new[] { "AB123/ak/Owner One", "CD456/ak/Owner Two", "ZZ999/aL/Barred" }, Rows(reply));
                Assert.Equal(Messages.Jd(), reply.Json["reader"]);
                // Every camera reply that carries the count element with 3 now says 2, while all
                // three rows still arrive, so the count no longer matches the rows.
                camera.Camera.ReplyEdit = (request, text) => text.Replace("<eQ>3</eQ>", "<eQ>2</eQ>");
                Assert.Equal(Messages.eS(), host.Licensed(Messages.Kj(), D(Messages.aZ(), id), cookie).Message);
            }
        }

        [Fact]
        public void RegistrationPushesACardAndFindsItAgain()
        {
            using (var host = new TestService())
            using (var camera = new CameraStub())
            {
                var cookie = host.SetUpAdmin();
                var id = Register(host, cookie, camera);
                // A culture with another time separator leaves the card's times in the camera's form.
                var culture = CultureInfo.CurrentCulture;
                CultureInfo.CurrentCulture = new CultureInfo("fi-FI");
                Dictionary<string, object> reply;
                try { reply = host.Licensed(Messages.dT(), Registration(id, "NEW1", "Ann"), cookie).Json; }
                finally { CultureInfo.CurrentCulture = culture; }
                Assert.Equal(true, reply["success"]);
                var card = Plate(camera, "gf", "NEW1");
                Assert.Equal("NEW1", card["id"]);
                Assert.Equal("Ann", card["EL"]);
                Assert.Equal("2030-01-01 00:00:00", card["endTime"]);
                // Registering the same plate NEW1 again, even under another name, is refused.
                Assert.StartsWith(Messages.Ks(), host.Licensed(Messages.dT(), Registration(id, "NEW1", "Bob"), cookie).Message);
            }
        }

        [Fact]
        public void RecordsAreEditedMovedAndDeletedThroughCards()
        {
            using (var host = new TestService())
            using (var camera = new CameraStub())
            {
                var cookie = host.SetUpAdmin();
                var id = Register(host, cookie, camera);
                // A new plate is written as a new card under that plate, then the old card is deleted.
                var edit = D(Messages.aZ(), id, Messages.cc(), Messages.ak(), Messages.DS(), "1", Messages.dU(), "AB123", Messages.DV(), Hash(host, cookie, id, Messages.ak(), "1", "AB123"),
                    Messages.aC(), Messages.Cz(), Messages.Bj(), "AB124", Messages.z(), "Owner One", Messages.DT(), "555", Messages.bs(), "2024-01-01 00:00:00", Messages.bT(), "2099-12-31 23:59:59");
                Assert.Equal(true, host.Licensed(Messages.dw(), edit, cookie).Json["success"]);
                Assert.Null(Plate(camera, "gf", "AB123"));
                Assert.Equal("AB124", Plate(camera, "gf", "AB124")["id"]);
                // The same plate keeps its card when it moves to the other list.
                var move = host.Licensed(Messages.KB(), D(Messages.aZ(), id, Messages.cc(), Messages.ak(), Messages.DS(), "2", Messages.dU(), "CD456",
                    Messages.DV(), Hash(host, cookie, id, Messages.ak(), "2", "CD456"), Messages.aC(), Messages.Cz()), cookie).Json;
                Assert.Equal(true, move["success"]);
                Assert.Null(Plate(camera, "gf", "CD456"));
                // The id is compared through ToString, so the check holds whether it comes back as
                // a number or as a string.
                Assert.Equal("2", Plate(camera, "gF", "CD456")["id"].ToString());
                // Record 3, ZZ999, is deleted from the other list, Messages.aL(), and afterwards
                // no card for it is found under "gF".
                var delete = host.Licensed(Messages.dX(), D(Messages.aZ(), id, Messages.cc(), Messages.aL(), Messages.DS(), "3", Messages.dU(), "ZZ999",
                    Messages.DV(), Hash(host, cookie, id, Messages.aL(), "3", "ZZ999"), Messages.aC(), Messages.Cz()), cookie).Json;
                Assert.Equal(true, delete["success"]);
                Assert.Null(Plate(camera, "gF", "ZZ999"));
            }
        }

        [Fact]
        public void PreviewIsTheDeviceSnapshotOrALiveFrame()
        {
            // Turning snapshots off in the seed makes the second camera take the other path the
            // test name describes, a live frame; both must still produce a JPEG.
            var seed = CameraStub.DefaultSeed();
            seed["snapshots"] = false;
            using (var host = new TestService())
            using (var camera = new CameraStub())
            using (var streaming = new CameraStub(seed))
            {
                var cookie = host.SetUpAdmin();
                foreach (var id in new[] { Register(host, cookie, camera), Register(host, cookie, streaming) })
                {
                    var reply = host.Licensed(Messages.Kl(), D(Messages.aZ(), id), cookie);
                    Assert.True(reply.Status == 200, reply.Body);
                    Assert.Equal(Messages.Km(), reply.Header("Content-Type"));
                    // Every JPEG begins with the start-of-image marker FF D8, so these two bytes
                    // show an image came back on both paths.
                    Assert.Equal(new byte[] { 0xFF, 0xD8 }, reply.Bytes.Take(2));
                }
            }
        }

        static Dictionary<string, object> Passage(int i)
        {
            // Each passage is five minutes after the one before; plates repeat every seven, so i =
            // 9 gives "p9", "PL2" and 08:45, and the last of 120 (i = 119) lands at 17:55, all
            // inside the one-day search window.
            return new Dictionary<string, object> { { "id", "p" + i }, { "plateNumber", "PL" + i % 7 }, { "time", new DateTime(2024, 5, 1, 8, 0, 0).AddMinutes(5 * i).ToString("yyyy-MM-dd HH:mm:ss") } };
        }

        /// <summary>Follows a record search through bY() until it is complete or refused.</summary>
        static Reply Search(TestService host, string cookie, string camera)
        {
            var search = D(Messages.aZ(), camera, Messages.bs(), "2024-05-01 00:00:00", Messages.bT(), "2024-05-02 00:00:00");
            var reply = host.Licensed(Messages.av(), search, cookie);
            // Up to 300 polls, 100 ms apart, about 30 seconds, stop early on a non-200 status or
            // once complete is true.
            for (int i = 0; i < 300 && reply.Status == 200 && !(bool)reply.Json["complete"]; i++)
            {
                Thread.Sleep(100);
                // Each poll resends the original search plus the sourceId from the latest reply
                // under Messages.bY(), so the service resumes that search instead of starting a
                // new one.
                reply = host.Licensed(Messages.av(), new Dictionary<string, object>(search) { { Messages.bY(), reply.Json["sourceId"] } }, cookie);
            }
            return reply;
        }

        [Fact]
        public void RecordSearchPagesThroughTheJsonSearchAndRefusesARepeatedPage()
        {
            var seed = CameraStub.DefaultSeed();
            seed["passages"] = Enumerable.Range(0, 120).Select(Passage).ToArray();
            using (var host = new TestService())
            using (var camera = new CameraStub(seed))
            {
                var cookie = host.SetUpAdmin();
                var id = Register(host, cookie, camera);
                var reply = Search(host, cookie, id);
                Assert.True(reply.Status == 200 && (bool)reply.Json["complete"], reply.Body);
                // Nothing is stored yet: the 120 rows of three pages arrive in a replacement snapshot.
                Assert.Equal("", reply.Json["error"]);
                Assert.Equal(120, reply.Json["replacementTotal"]);
                string first = null;
                // For requests starting with "POST /GA" the first reply body is kept and returned
                // for every later such request, so each page after the first repeats the first.
                camera.Camera.ReplyEdit = (request, text) => request.StartsWith("POST /GA") ? first = first ?? text : text;
                // The same camera stub is registered again under a new id and searched with the
                // repeating replies.
                var refused = Search(host, cookie, Register(host, cookie, camera));
                Assert.Equal(Messages.Gb(), refused.Json["error"]);
            }
        }

        [Fact]
        public void AnArchiveEntryWhoseHashDiffersIsRefused()
        {
            var data = new MemoryStream();
            // The archive is decompressed whole so a single byte of its content can be altered.
            using (var gzip = new GZipStream(File.OpenRead(Archive), CompressionMode.Decompress)) gzip.CopyTo(data);
            var bytes = data.ToArray();
            // XOR with 0xFF flips every bit of the final byte, which changes the content while the
            // length stays the same.
            bytes[bytes.Length - 1] ^= 0xFF;
            var tampered = Path.Combine(Path.GetTempPath(), "native-" + Guid.NewGuid().ToString("N") + ".gz");
            // Recompressing gives a valid gzip file, so only the content check, not decompression,
            // can reject it; the file name is unique per run.
            using (var gzip = new GZipStream(File.Create(tampered), CompressionMode.Compress)) gzip.Write(bytes, 0, bytes.Length);
            try
            {
                // Set before the host is built, so this host unpacks the tampered copy.
                Environment.SetEnvironmentVariable(Messages.oQ(), tampered);
                using (var host = new TestService())
                using (var camera = new CameraStub())
                    Assert.Equal(Messages.ot(), host.Licensed(Messages.KE(), camera.Settings(Messages.cs(), Vendor), host.SetUpAdmin()).Message);
            }
            finally
            {
                // Restoring the variable and deleting the copy in finally keeps a failed assertion
                // from leaving later tests on the altered archive.
                Environment.SetEnvironmentVariable(Messages.oQ(), Archive);
                File.Delete(tampered);
            }
        }
    }
}
