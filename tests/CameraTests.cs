/*
 * Exercises the service's camera jobs end to end. Each test starts a TestService, gets an admin
 * cookie and registers one or more CameraStub cameras through the Messages.GQ() route. It then
 * calls licensed routes and checks both the JSON replies and what the stub camera itself ends up
 * storing. The helpers build the requests that recur across tests: Set gives override pairs,
 * Registration a registration request, Hash the current dynamicOffenceKey of a record, and Plate a
 * direct lookup in the stub's own list. The last test runs the same jobs in demo mode, with no
 * camera, against the sample ids taken from Messages.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Resources;
using Xunit;
using static CameraArchive.Tests.Api;

namespace CameraArchive.Tests
{
    /// <summary>Jobs 12-14 for cameras of the default vendor, against stand-in cameras and in demo mode.</summary>
    public class CameraTests
    {
        /// <summary>
        /// One override for CameraStub.Settings or Register. Settings writes the pairs in order
        /// through the indexer, so a key already present is replaced, a new key is added, and of
        /// two pairs with the same key the later one wins.
        /// </summary>
        internal static KeyValuePair<string, object> Set(string key, object value) { return new KeyValuePair<string, object>(key, value); }

        /// <summary>A dT() request as the console sends it (zone sample, a zero price, a location or a folder).</summary>
        internal static Dictionary<string, object> Registration(string camera, string plate, string name, string folder = null)
        {
            // The owner phone "+4412345", the validity from 2024-02-01 to 2030-01-01 and the list
            // value Messages.ak() are fixed. Tests vary only the camera, the plate, the name and
            // the folder.
            var request = D(Messages.aZ(), camera, Messages.Bj(), plate, Messages.z(), name, Messages.DT(), "+4412345", Messages.cc(), Messages.ak(), Messages.bs(), "2024-02-01 00:00:00", Messages.bT(), "2030-01-01 00:00:00",
                Messages.aC(), Messages.Cz(), Messages.dn(), folder ?? "LOC1", "deviceId", "d1", "sample", "s1", Messages.A(), "0", Messages.a(), Messages.b());
            // Without a folder the request carries "LOC1" under Messages.dn() and no Messages.ho()
            // key at all. With a folder, such as "LOT", both keys carry its name.
            if (folder != null) request[Messages.ho()] = folder;
            return request;
        }

        /// <summary>
        /// Asks the Messages.Ka() route for the key of one stored record, given by camera, list,
        /// record id and plate. The edit, move, delete and change routes expect that key under
        /// Messages.DV(). It must be fetched again after any change to the record, or the route
        /// refuses the request, as the edit test shows with Messages.gh().
        /// </summary>
        internal static string Hash(TestService host, string cookie, string camera, string list, string id, string plate)
        {
            var reply = host.Licensed(Messages.Ka(), D(Messages.aZ(), camera, Messages.cc(), list, Messages.DS(), id, Messages.Bj(), plate), cookie);
            // Fails here, at the lookup, so a later route call does not fail for an unclear reason
            // with a missing key.
            Assert.Equal(200, reply.Status);
            return (string)reply.Json["dynamicOffenceKey"];
        }

        /// <summary>
        /// Reads the list straight from the stub camera, bypassing the service, under the stub's
        /// own list names such as "gf" and "gF". It returns null when no row has the plate, and the
        /// first row when several do.
        /// </summary>
        internal static Dictionary<string, object> Plate(CameraStub camera, string list, string plate) { return camera.Camera.Items(list).FirstOrDefault(r => (string)r["plateNumber"] == plate); }

        [Fact]
        public void CamerasAreAddedListedEditedAndRemoved()
        {
            using (var host = new TestService())
            using (var camera = new CameraStub())
            {
                var cookie = host.SetUpAdmin();
                var id = camera.Register(host, cookie);
                var settings = host.Licensed(Messages.tn(), D(), cookie);
                // Only one camera is registered in this test, so entry 0 of the listing is that
                // camera.
                var entry = (Dictionary<string, object>)((ArrayList)settings.Json["cameras"])[0];
                Assert.Equal(true, entry["hasPassword"]);
                // The raw reply body is searched, so the password must not appear in any field,
                // not just in the parsed entry.
                Assert.DoesNotContain(CameraStub.Password, settings.Body);
                // An edit without a password keeps the stored one: the connection test still logs in.
                Assert.Equal(200, host.Licensed(Messages.GQ(), camera.Settings(null, Set(Messages.aZ(), id), Set(Messages.z(), "renamed"), Set(Messages.aA(), "")), cookie).Status);
                Assert.Equal(true, host.Licensed(Messages.KE(), camera.Settings(null, Set(Messages.aZ(), id), Set(Messages.aA(), "")), cookie).Json["success"]);
                // Neither request carries an id, so both are add attempts. An address with an
                // octet of 300 and a name of only spaces are both refused with Messages.iA().
                Assert.Equal(Messages.iA(), host.Licensed(Messages.GQ(), camera.Settings(null, Set(Messages.Z(), "300.1.1.1")), cookie).Json["message"]);
                Assert.Equal(Messages.iA(), host.Licensed(Messages.GQ(), camera.Settings(null, Set(Messages.z(), "  ")), cookie).Json["message"]);
                // An edit refused for its phone field leaves the camera as it was.
                Assert.Equal(Messages.iC(), host.Licensed(Messages.GQ(), camera.Settings(null, Set(Messages.aZ(), id), Set(Messages.z(), "refused"), Set(Messages.ib(), "none")), cookie).Json["message"]);
                // The name is still "renamed", not "refused", so the refused edit wrote none of
                // its fields.
                Assert.Equal("renamed", ((Dictionary<string, object>)((ArrayList)host.Licensed(Messages.tn(), D(), cookie).Json["cameras"])[0])["name"]);
                // After removal through Messages.Gq() the camera list in the reply is empty.
                Assert.Empty((ArrayList)host.Licensed(Messages.Gq(), D(Messages.aZ(), id), cookie).Json["cameras"]);
                // Reading the removed camera's lists through Messages.Kj() now answers
                // Messages.aU() instead of data.
                Assert.Equal(Messages.aU(), host.Licensed(Messages.Kj(), D(Messages.aZ(), id), cookie).Json["message"]);
            }
        }

        [Fact]
        public void ConnectionTestLogsInThroughTheSdk()
        {
            using (var host = new TestService())
            using (var camera = new CameraStub())
            {
                var cookie = host.SetUpAdmin();
                // The default Settings carry CameraStub's User and Password, which the stub
                // accepts.
                Assert.Equal(true, host.Licensed(Messages.KE(), camera.Settings(), cookie).Json["success"]);
                var refused = (string)host.Licensed(Messages.KE(), camera.Settings(null, Set(Messages.aA(), "wrong")), cookie).Json["message"];
                // Only the prefix Messages.cz() is checked, so whatever detail follows it in the
                // refusal can vary.
                Assert.StartsWith(Messages.cz(), refused);
            }
        }

        [Fact]
        public void BothListsAreReadByTheWebAndTheSdkReader()
        {
            using (var host = new TestService())
            using (var camera = new CameraStub())
            {
                var cookie = host.SetUpAdmin();
                var web = camera.Register(host, cookie);
                // The same stub is registered a second time with the Messages.cs() reader. The
                // Messages.z() override gives it its own name, because Settings would otherwise
                // name both entries "gate-" plus the same HTTP port.
                var sdk = camera.Register(host, cookie, Messages.cs(), Set(Messages.z(), "sdk"));
                // Each pair holds a camera id and the reader name that the Messages.Kj() reply
                // must report for it.
                foreach (var pair in new[] { new[] { web, Messages.EF() }, new[] { sdk, Messages.Je() } })
                {
                    var reply = host.Licensed(Messages.Kj(), D(Messages.aZ(), pair[0]), cookie).Json;
                    Assert.Equal(pair[1], reply["reader"]);
                    var rows = ((ArrayList)reply["data"]).Cast<Dictionary<string, object>>().Select(r => r["plate"] + "/" + r["list"] + "/" + r["name"]);
                    // The rows are sorted, so the reader's order does not matter. The three rows
                    // are the two "gf" and the one "gF" vehicles of DefaultSeed; the seed's
                    // passages are not part of the list data.
                    Assert.Equal(new[] { "AB123/ak/Owner One", "CD456/ak/Owner Two", "ZZ999/aL/Barred" }, rows.OrderBy(r => r));
                }
                // The read leaves a local backup, which the backup view shows.
                Assert.Equal(3, ((ArrayList)host.Licensed(Messages.KK(), D(Messages.aZ(), web), cookie).Json["records"]).Count);
                // The SDK reader also answers the plate check before a registration.
                Assert.StartsWith(Messages.Ks(), (string)host.Licensed(Messages.dT(), Registration(sdk, "AB123", "Ann"), cookie).Json["message"]);
            }
        }

        [Fact]
        public void PreviewIsTheCameraSnapshotOrTheDemoImage()
        {
            using (var host = new TestService())
            using (var camera = new CameraStub())
            {
                var cookie = host.SetUpAdmin();
                var reply = host.Licensed(Messages.Kl(), D(Messages.aZ(), camera.Register(host, cookie)), cookie);
                Assert.Equal(Messages.Km(), reply.Header("Content-Type"));
                // Only the first two bytes of the snapshot the stub returns are compared.
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, reply.Bytes.Take(2));
            }
            using (var demo = new TestService(demo: true))
            {
                // Demo mode needs no CameraStub; the camera id comes from Messages.IN().
                var reply = demo.Licensed(Messages.Kl(), D(Messages.aZ(), Messages.IN()), demo.SetUpAdmin());
                Assert.Equal(Messages.jH(), reply.Header("Content-Type"));
                // The demo image is told apart from a camera snapshot by its content type and its
                // first four bytes.
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, reply.Bytes.Take(4));
            }
        }

        [Fact]
        public void RegistrationWritesToTheCameraAndChecksTheReadBack()
        {
            var seed = CameraStub.DefaultSeed();
            // Only the plain stub gets this seed. Its "fields" list sets which fields it keeps,
            // which the third registration below relies on.
            seed["fields"] = new[] { "plateNumber", "EL", "Em", "startTime", "endTime" };
            using (var host = new TestService())
            using (var camera = new CameraStub())
            using (var plain = new CameraStub(seed))
            {
                var cookie = host.SetUpAdmin();
                var id = camera.Register(host, cookie);
                var reply = host.Licensed(Messages.dT(), Registration(id, "NEW1", "Ann"), cookie).Json;
                Assert.Equal(true, reply["success"]);
                // The owner name reaches the stub's "EL" field in its "gf" list.
                Assert.Equal("Ann", Plate(camera, "gf", "NEW1")["EL"]);
                // A name over 15 bytes goes through the object API and is stored cut to 15 bytes.
                reply = host.Licensed(Messages.dT(), Registration(id, "NEW2", "A much longer owner"), cookie).Json;
                Assert.Equal(true, reply["success"]);
                // "renamed" flags that the name was cut. "A much longer owner" is 19 bytes, and
                // its first 15 bytes give "A much longer o".
                Assert.Equal(true, reply["renamed"]);
                Assert.Equal("A much longer o", Plate(camera, "gf", "NEW2")["EL"]);
                // A camera that keeps no phone field reads back without the phone that was sent.
                var other = plain.Register(host, cookie, null, Set(Messages.ib(), Messages.EI()));
                reply = host.Licensed(Messages.dT(), Registration(other, "NEW3", "Bob"), cookie).Json;
                Assert.Equal(false, reply["success"]);
                // A read-back mismatch still comes back as a reply, with success false and
                // Messages.EO() among its errors.
                Assert.Contains(Messages.EO(), ((ArrayList)reply["errors"]).Cast<string>());
            }
        }

        [Fact]
        public void RecordsAreEditedMovedAndDeletedAgainstTheirHash()
        {
            using (var host = new TestService())
            using (var camera = new CameraStub())
            {
                var cookie = host.SetUpAdmin();
                var id = camera.Register(host, cookie);
                // This key is taken before the device-side change below, so it is stale by the
                // time the edit is sent.
                var hash = Hash(host, cookie, id, Messages.ak(), "1", "AB123");
                var edit = D(Messages.aZ(), id, Messages.cc(), Messages.ak(), Messages.DS(), "1", Messages.dU(), "AB123", Messages.DV(), hash, Messages.aC(), Messages.Cz(),
                    Messages.Bj(), "AB124", Messages.z(), "Owner One", Messages.DT(), "555", Messages.bs(), "2024-01-01 00:00:00", Messages.bT(), "2099-12-31 23:59:59");
                // Changing "EL" through the stub's web interface alters record 1 without going
                // through the service.
                camera.Change("gf", 1, "EL", "Changed on the device");
                Assert.Equal(Messages.gh(), host.Licensed(Messages.dw(), edit, cookie).Json["message"]);
                // A key fetched after the change lets the same edit through unchanged.
                edit[Messages.DV()] = Hash(host, cookie, id, Messages.ak(), "1", "AB123");
                Assert.Equal(true, host.Licensed(Messages.dw(), edit, cookie).Json["success"]);
                // The plate changed from AB123 to AB124 but the row still has id 1, so the edit
                // rewrote the record in place.
                Assert.Equal(1, Plate(camera, "gf", "AB124")["id"]);
                // A move through Messages.KB() takes CD456 out of "gf", and the stub then holds it
                // in "gF" with its owner name kept.
                var move = host.Licensed(Messages.KB(), D(Messages.aZ(), id, Messages.cc(), Messages.ak(), Messages.DS(), "2", Messages.dU(), "CD456",
                    Messages.DV(), Hash(host, cookie, id, Messages.ak(), "2", "CD456"), Messages.aC(), Messages.Cz()), cookie).Json;
                Assert.Equal(true, move["success"]);
                Assert.Null(Plate(camera, "gf", "CD456"));
                Assert.Equal("Owner Two", Plate(camera, "gF", "CD456")["EL"]);
                // The delete targets ZZ999, record 3, in the Messages.aL() list, which the stub
                // keeps as "gF".
                var delete = host.Licensed(Messages.dX(), D(Messages.aZ(), id, Messages.cc(), Messages.aL(), Messages.DS(), "3", Messages.dU(), "ZZ999",
                    Messages.DV(), Hash(host, cookie, id, Messages.aL(), "3", "ZZ999"), Messages.aC(), Messages.Cz()), cookie).Json;
                Assert.Equal(true, delete["success"]);
                Assert.Null(Plate(camera, "gF", "ZZ999"));
            }
        }

        [Fact]
        public void RegistrationChangeRewritesTheRegisteredVehicle()
        {
            using (var host = new TestService())
            using (var camera = new CameraStub())
            {
                var cookie = host.SetUpAdmin();
                var id = camera.Register(host, cookie);
                // Creates the folder "LOT" first, because the registration below names it in both
                // folder fields.
                host.Licensed(Messages.Hr() + Messages.HS(), D(Messages.z(), "LOT"), cookie);
                Assert.Equal(true, host.Licensed(Messages.dT(), Registration(id, "NEW1", "Ann", "LOT"), cookie).Json["success"]);
                // The record id the camera assigned is read back from the stub itself.
                var recordId = Plate(camera, "gf", "NEW1")["id"].ToString();
                var change = host.Licensed(Messages.Ki(), D(Messages.aZ(), id, Messages.cc(), Messages.ak(), Messages.DS(), recordId, Messages.dU(), "NEW1",
                    Messages.DV(), Hash(host, cookie, id, Messages.ak(), recordId, "NEW1"), Messages.aC(), Messages.Cz(), Messages.Bj(), "NEW9",
                    "name", "Ann", "phone", "+4412345", "ownerName", "Ann", "ownerPhone", "+4412345", "sample", "s1", Messages.ho(), "LOT", Messages.dn(), "LOT"), cookie).Json;
                Assert.Equal(true, change["success"]);
                // NEW9 carries the id NEW1 had, so the change rewrote the vehicle instead of
                // adding a second one.
                Assert.Equal(recordId, Plate(camera, "gf", "NEW9")["id"].ToString());
            }
        }

        [Fact]
        public void RegistrationChangeOfAVehicleWithoutFolderReachesTheCamera()
        {
            using (var host = new TestService())
            using (var camera = new CameraStub())
            {
                var cookie = host.SetUpAdmin();
                var id = camera.Register(host, cookie);
                // This is record 1 of DefaultSeed. The plate stays AB123, the phones are empty, no
                // folder fields are sent, and only the owner name changes.
                var change = host.Licensed(Messages.Ki(), D(Messages.aZ(), id, Messages.cc(), Messages.ak(), Messages.DS(), "1", Messages.dU(), "AB123",
                    Messages.DV(), Hash(host, cookie, id, Messages.ak(), "1", "AB123"), Messages.aC(), Messages.Cz(), Messages.Bj(), "AB123",
                    "name", "Owner One", "phone", "", "ownerName", "Owner Uno", "ownerPhone", "", "sample", "s1", Messages.A(), "0", Messages.a(), Messages.b()), cookie);
                // Passing the body as the message shows the refusal text if the status is not 200.
                Assert.True(change.Status == 200, change.Body);
                Assert.Equal("Owner Uno", Plate(camera, "gf", "AB123")["EL"]);
            }
        }

        [Fact]
        public void PlateMatchesComeFromTheOtherCameras()
        {
            using (var host = new TestService())
            using (var first = new CameraStub())
            using (var second = new CameraStub(new Dictionary<string, object>()))
            {
                var cookie = host.SetUpAdmin();
                var a = first.Register(host, cookie);
                var b = second.Register(host, cookie);
                // Reads the first camera's lists before the match query, which leaves its local
                // backup in place.
                host.Licensed(Messages.Kj(), D(Messages.aZ(), a), cookie);
                var matches = host.Licensed(Messages.KH(), Registration(b, "CD456", "Ann"), cookie).Json;
                // Single() requires exactly one matching camera; for CD456 asked on the second
                // camera, that camera must be the first one.
                var match = (Dictionary<string, object>)((ArrayList)matches["cameras"]).Cast<object>().Single();
                Assert.Equal(a, match[Messages.aZ()]);
                Assert.NotEqual("", matches["token"]);
                // Asked on the first camera itself, the plate is already held there, so the reply
                // is the Messages.Ks() message instead of matches.
                Assert.StartsWith(Messages.Ks(), (string)host.Licensed(Messages.KH(), Registration(a, "CD456", "Ann"), cookie).Json["message"]);
            }
        }

        [Fact]
        public void StepSyncReadsEachCameraOnce()
        {
            using (var host = new TestService())
            using (var camera = new CameraStub())
            {
                var cookie = host.SetUpAdmin();
                var id = camera.Register(host, cookie);
                // A step sync starts at 0 completed cameras; each "read" of one camera adds one,
                // and "finish" lists the ids that were read.
                Assert.Equal(0, host.Licensed(Messages.jY() + "start", D(), cookie).Json["completed"]);
                var read = host.Licensed(Messages.jY() + "read", D("cameraId", id), cookie).Json;
                Assert.Equal(1, read["completed"]);
                // Three rows, the vehicles of DefaultSeed's two lists.
                Assert.Equal(3, ((ArrayList)((Dictionary<string, object>)read["result"])["data"]).Count);
                Assert.Equal(new[] { id }, ((ArrayList)host.Licensed(Messages.jY() + "finish", D(), cookie).Json["cameras"]).Cast<string>());
            }
        }

        [Fact]
        public void DemoModeAnswersTheJobsFromTheSamples()
        {
            using (var host = new TestService(demo: true))
            {
                var cookie = host.SetUpAdmin();
                var id = Messages.IN();
                // The demo connection test succeeds with only an id, the address Messages.Io() and
                // a user, and no password.
                Assert.Equal(true, host.Licensed(Messages.KE(), D(Messages.aZ(), id, Messages.Z(), Messages.Io(), Messages.cU(), "u"), cookie).Json["success"]);
                Assert.Equal(true, host.Licensed(Messages.dT(), Registration(id, "NEW1", "Ann"), cookie).Json["success"]);
                // The edit targets the demo record given by Messages.Gh() and Messages.IR() and
                // changes its plate to AB124.
                var edit = D(Messages.aZ(), id, Messages.cc(), Messages.ak(), Messages.DS(), Messages.Gh(), Messages.dU(), Messages.IR(), Messages.DV(), Hash(host, cookie, id, Messages.ak(), Messages.Gh(), Messages.IR()),
                    Messages.aC(), Messages.Cz(), Messages.Bj(), "AB124", Messages.z(), "Owner", Messages.DT(), "555", Messages.bs(), "2024-01-01 00:00:00", Messages.bT(), "2099-12-31 23:59:59");
                Assert.Equal(true, host.Licensed(Messages.dw(), edit, cookie).Json["success"]);
                // The move must name the new plate AB124 and use a freshly fetched key, because
                // the edit changed the record.
                Assert.Equal(true, host.Licensed(Messages.KB(), D(Messages.aZ(), id, Messages.cc(), Messages.ak(), Messages.DS(), Messages.Gh(), Messages.dU(), "AB124",
                    Messages.DV(), Hash(host, cookie, id, Messages.ak(), Messages.Gh(), "AB124"), Messages.aC(), Messages.Cz()), cookie).Json["success"]);
                Assert.Equal(true, host.Licensed(Messages.dX(), D(Messages.aZ(), id, Messages.cc(), Messages.aL(), Messages.DS(), Messages.Is(), Messages.dU(), Messages.IT(),
                    Messages.DV(), Hash(host, cookie, id, Messages.aL(), Messages.Is(), Messages.IT()), Messages.aC(), Messages.Cz()), cookie).Json["success"]);
                // The read covers both lists. The moved AB124 stays, the deleted sample is gone
                // and NEW1 is added; the order of the rows is ignored.
                var data = ((ArrayList)host.Licensed(Messages.Kj(), D(Messages.aZ(), id), cookie).Json["data"]).Cast<Dictionary<string, object>>().Select(r => (string)r["plate"]).ToArray();
                Assert.Equal(new[] { "AB124", "NEW1" }, data.OrderBy(p => p));
                Assert.NotEmpty((ArrayList)host.Licensed(Messages.KK(), D(Messages.aZ(), id), cookie).Json["records"]);
                // A step-sync read of the demo id Messages.IP() completes one camera.
                Assert.Equal(1, host.Licensed(Messages.jY() + "read", D("cameraId", Messages.IP()), cookie).Json["completed"]);
            }
        }
    }
}
