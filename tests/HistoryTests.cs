/*
 * Exercises the licensed history, receipt, folder, parking-id range and capacity requests of a
 * demo service. Small helpers build each request body and send it with the admin cookie from
 * SetUpAdmin. Register sends a full registration with fixed values and lets trailing name/value
 * pairs override them. History asks for a window around now, so records made during the test fall
 * inside it. Refusals are checked through Error on the reply's message text, and each test starts
 * a fresh demo host.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Resources;
using Xunit;
using static CameraArchive.Tests.Api;

namespace CameraArchive.Tests
{
    /// <summary>History, receipts, parking-id events, folders, parking-id ranges and capacity (jobs 17 and 18).</summary>
    public class HistoryTests
    {
        /// <summary>
        /// Asserts the reply is not a 200 and returns its "message" field, so callers can match
        /// refusal text with Contains.
        /// </summary>
        static string Error(Reply reply)
        {
            Assert.NotEqual(200, reply.Status);
            return (string)reply.Json["message"];
        }

        /// <summary>A registration on a demo camera as the console sends it; extra pairs are added or replace fields.</summary>
        static Reply Register(TestService host, string cookie, string plate, string location, string price, string currency, params object[] extra)
        {
            // The body mixes fixed strings with the caller's plate, location, price and currency.
            // The fixed strings are an owner name, the number 555, ids "d1" and "s1" and two 08:00
            // times a year apart.
            var body = D(Messages.aZ(), Messages.IN(), Messages.Bj(), plate, Messages.z(), "Owner", Messages.DT(), "555", Messages.cc(), Messages.ak(),
                Messages.bs(), "2026-01-01 08:00", Messages.bT(), "2027-01-01 08:00", Messages.dn(), location, "deviceId", "d1", "sample", "s1",
                Messages.A(), price, Messages.a(), currency, Messages.aC(), Messages.Cz());
            // Extra is read as alternating name/value pairs. A name already in the body has its
            // value replaced, and a new name is added.
            for (int i = 0; i < extra.Length; i += 2) body[(string)extra[i]] = extra[i + 1];
            return host.Licensed(Messages.dT(), body, cookie);
        }

        static Dictionary<string, object> History(TestService host, string cookie, params object[] filters)
        {
            // The window runs from a day before to a day after now in "yyyy-MM-dd HH:mm", so
            // records made during the test fit it whatever the time of day.
            var body = D(Messages.bs(), DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd HH:mm"), Messages.bT(), DateTime.Now.AddDays(1).ToString("yyyy-MM-dd HH:mm"));
            for (int i = 0; i < filters.Length; i += 2) body[(string)filters[i]] = filters[i + 1];
            return Ok(host.Licensed(Messages.jy(), body, cookie));
        }

        /// <summary>
        /// Turns any enumerable JSON value into an object array, so Single, Length and sequence
        /// Equal can be used on it.
        /// </summary>
        static object[] Items(object value) { return ((IEnumerable)value).Cast<object>().ToArray(); }

        [Fact]
        public void HistoryIsFilteredByActionPlateAndPage()
        {
            using (var host = new TestService(demo: true))
            {
                var cookie = host.SetUpAdmin();
                foreach (var plate in new[] { "AB1", "AB2", "CD3" }) Ok(Register(host, cookie, plate, "gate", "5", Messages.b()));
                // The unfiltered total is one more than the three registrations; the filter below
                // narrows it to exactly those three.
                Assert.Equal(4, History(host, cookie)["total"]);
                var registrations = History(host, cookie, Messages.Dv(), Messages.CP());
                Assert.Equal(3, registrations["total"]);
                // With three matching entries, the request with the extra value 2 returns one item
                // and hasMore false, so it has reached the last of them.
                var page = History(host, cookie, Messages.Dv(), Messages.CP(), Messages.K(), 2);
                Assert.Single(Items(page["pageItems"]));
                Assert.Equal(false, page["hasMore"]);
                var byPlate = Items(History(host, cookie, Messages.Bj(), "AB2")["pageItems"]).Cast<Dictionary<string, object>>().ToArray();
                Assert.Equal("AB2", byPlate.Single()["plate"]);
                Assert.Equal(5m, Convert.ToDecimal(byPlate[0]["price"]));
                // A filter value the service does not know, "other", is refused with a message
                // that contains Messages.gP().
                Assert.Contains(Messages.gP(), Error(host.Licensed(Messages.jy(), D(Messages.Dv(), "other"), cookie)));
            }
        }

        [Fact]
        public void ReceiptReportTotalsAMonthInTwoCurrencies()
        {
            using (var host = new TestService(demo: true))
            {
                var cookie = host.SetUpAdmin();
                Ok(Register(host, cookie, "AB1", "gate", "5", Messages.b()));
                Ok(Register(host, cookie, "AB2", "gate", "2.5", Messages.C()));
                Ok(Register(host, cookie, "AB3", "gate", "1", Messages.b()));
                // The month string is the current "yyyy-MM", the month the three records were made
                // in. The prices give 5 + 1 = 6 in the Messages.b() currency and 2.5 in the
                // Messages.C() one, over three rows.
                var report = Ok(host.Licensed(Messages.jZ(), D(Messages.E(), Messages.e(), Messages.e(), DateTime.Now.ToString("yyyy-MM")), cookie));
                Assert.Equal(6m, Convert.ToDecimal(report["defaultTotal"]));
                Assert.Equal(2.5m, Convert.ToDecimal(report["alternateTotal"]));
                Assert.Equal(3, report["count"]);
                Assert.Equal(3, Items(report["rows"]).Length);
                var lastMonth = Ok(host.Licensed(Messages.jZ(), D(Messages.E(), Messages.e(), Messages.e(), DateTime.Now.AddMonths(-1).ToString("yyyy-MM")), cookie));
                Assert.Equal(0, lastMonth["count"]);
                // A body without the Messages.E() pair and with an extra value 20 is refused with
                // a message containing Messages.k().
                Assert.Contains(Messages.k(), Error(host.Licensed(Messages.jZ(), D(Messages.e(), DateTime.Now.ToString("yyyy-MM"), Messages.K(), 20), cookie)));
            }
        }

        static Dictionary<string, object> Folder(TestService host, string cookie, string mode, params object[] pairs)
        {
            // The mode is appended to the Messages.Hr() route, so one helper covers every folder
            // action and returns the reply's index.
            return Ok(host.Licensed(Messages.Hr() + mode, D(pairs), cookie));
        }

        [Fact]
        public void FoldersAreCreatedRenamedDeletedAndLimited()
        {
            using (var host = new TestService(demo: true))
            {
                var cookie = host.SetUpAdmin();
                Folder(host, cookie, Messages.HS(), Messages.z(), "North");
                var index = Folder(host, cookie, Messages.HS(), Messages.z(), "South");
                // Folders are listed in the order they were made.
                Assert.Equal(new[] { "North", "South" }, Items(index["folders"]));
                // A second folder of the same name is refused, also when the request names that folder.
                Assert.Contains(Messages.Hu(), Error(host.Licensed(Messages.Hr() + Messages.HS(), D(Messages.z(), "north"), cookie)));
                Assert.Contains(Messages.Hu(), Error(host.Licensed(Messages.Hr() + Messages.HS(), D(Messages.z(), "North", Messages.gb(), "North"), cookie)));
                // After the rename, "East" takes North's place ahead of "South", so a renamed
                // folder keeps its position.
                index = Folder(host, cookie, Messages.Ht(), Messages.gb(), "North", Messages.z(), "East");
                Assert.Equal(new[] { "East", "South" }, Items(index["folders"]));
                // A delete without the Messages.aC() pair is refused; the next one sends it, and
                // deletedNames then holds "East".
                Assert.Contains(Messages.HT(), Error(host.Licensed(Messages.Hr() + Messages.dN(), D(Messages.gb(), "East"), cookie)));
                index = Folder(host, cookie, Messages.dN(), Messages.gb(), "East", Messages.aC(), Messages.Cz());
                Assert.Equal(new[] { "South" }, Items(index["folders"]));
                Assert.Equal("East", ((Dictionary<string, object>)index["deletedNames"]).Values.Single());
                // The freed name can be used again, and the list mode shows the same index.
                Folder(host, cookie, Messages.HS(), Messages.z(), "East");
                // Re-adding the freed "East" puts it after "South", as a new entry at the end.
                Assert.Equal(new[] { "South", "East" }, Items(Folder(host, cookie, Messages.cc())["folders"]));
                // A rename whose source folder does not exist is refused.
                Assert.Contains(Messages.Hs(), Error(host.Licensed(Messages.Hr() + Messages.Ht(), D(Messages.gb(), "Nowhere", Messages.z(), "West"), cookie)));
            }
        }

        [Fact]
        public void FiveHundredActiveFoldersAreTheLimit()
        {
            using (var host = new TestService(demo: true))
            {
                var cookie = host.SetUpAdmin();
                // 499 active folders and a deleted one, saved as the folder routes save them.
                var folders = Enumerable.Range(0, 500).Select(i => new { key = "F" + i, name = "F" + i, deleted = i == 0 });
                // The list is written with FileProtection and the service's own serializer, so the
                // host reads it as its stored folders without 500 requests.
                FileProtection.WriteEncryptedFile(Path.Combine(host.DataDir, Messages.u()), ArchiveService.CreateSerializer().Serialize(folders));
                // F500 brings the active count to 500, so the next add, F501, is refused.
                Folder(host, cookie, Messages.HS(), Messages.z(), "F500");
                Assert.Contains(Messages.HV(), Error(host.Licensed(Messages.Hr() + Messages.HS(), D(Messages.z(), "F501"), cookie)));
                // With F0 and F1 deleted, F2–F499 make 498 folders, and F500 and F501 bring them
                // to 500. The list therefore shows active folders only.
                Folder(host, cookie, Messages.dN(), Messages.gb(), "F1", Messages.aC(), Messages.Cz());
                Assert.Equal(500, Items(Folder(host, cookie, Messages.HS(), Messages.z(), "F501")["folders"]).Length);
            }
        }
        [Fact]
        public void EventsOfAParkingIdNeedAnIdInTheFolderRanges()
        {
            using (var host = new TestService(demo: true))
            {
                var cookie = host.SetUpAdmin();
                Folder(host, cookie, Messages.HS(), Messages.z(), "North");
                // The range "01" to "20" with the prefix "P" is stored with width 2 in its
                // adjusted entry, the length of the two-digit bounds.
                var index = Ok(host.Licensed(Messages.KG(), D(Messages.gb(), "North", Messages.bs(), "01", Messages.bT(), "20", Messages.hy(), "P"), cookie));
                Assert.Equal(2, ((Dictionary<string, object>)Items(index["adjusted"]).Single())["width"]);
                // A range that shares ids with one of the same folder is refused and not stored.
                Assert.Contains(Messages.hv(), Error(host.Licensed(Messages.KG(), D(Messages.gb(), "North", Messages.bs(), "15", Messages.bT(), "30", Messages.hy(), "P"), cookie)));
                // AB1's location joins "North" and "P07" with Messages.hO(), and the extra pairs
                // give the id and the folder. AB2 at "gate" has neither, so only AB1 belongs to
                // P07.
                Ok(Register(host, cookie, "AB1", "North" + Messages.hO() + "P07", "5", Messages.b(), Messages.hP(), "P07", Messages.ho(), "North"));
                Ok(Register(host, cookie, "AB2", "gate", "3", Messages.b()));
                var events = Ok(host.Licensed(Messages.KI(), D(Messages.gb(), "North", Messages.aZ(), "P07"), cookie));
                Assert.Equal(1, events["total"]);
                Assert.Equal(new[] { "AB1" }, Items(events["plates"]));
                // The owners map holds 5 under the Messages.b() string, AB1's price in that
                // currency.
                Assert.Equal(5m, Convert.ToDecimal(((Dictionary<string, object>)events["owners"])[Messages.b()]));
                // Adding the Messages.IA() pair turns the answer into receipts with a count, here
                // only AB1's.
                var payments = Ok(host.Licensed(Messages.KI(), D(Messages.gb(), "North", Messages.aZ(), "P07", Messages.IA(), Messages.Ia()), cookie));
                Assert.Equal(1, payments["count"]);
                Assert.Equal("AB1", ((Dictionary<string, object>)Items(payments["receipts"]).Single())["plate"]);
                // P25 lies outside the stored 01–20 range, so its events are refused with a
                // message containing Messages.hz().
                Assert.Contains(Messages.hz(), Error(host.Licensed(Messages.KI(), D(Messages.gb(), "North", Messages.aZ(), "P25"), cookie)));
            }
        }

        static Dictionary<string, object> Capacity(TestService host, string cookie, string action, params object[] pairs)
        {
            // The camera id is always sent first, before the caller's pairs, and only the reply's
            // "settings" object is returned.
            return (Dictionary<string, object>)Ok(host.Licensed(Messages.tk() + action, D(new object[] { "cameraId", Messages.IN() }.Concat(pairs).ToArray()), cookie))["settings"];
        }

        [Fact]
        public void CapacityIsSavedReloadedAndConfirmedOnRegistration()
        {
            using (var host = new TestService(demo: true))
            {
                var cookie = host.SetUpAdmin();
                // The first demo camera holds two plates.
                var saved = Capacity(host, cookie, "save", "enabled", true, "allowOverCapacity", true, "limit", 2);
                Assert.Equal(2, saved["count"]);
                // A check for a new plate reports the same version as the save, a projected count
                // of 3 and that confirmation is needed. Its token is used below.
                var reloaded = Capacity(host, cookie, "check", Messages.Bj(), "NEW1");
                Assert.Equal(saved["version"], reloaded["version"]);
                Assert.Equal(3, reloaded["projectedCount"]);
                Assert.Equal(true, reloaded["requiresConfirmation"]);
                // Neither a registration without confirmation nor one with a forged token gets in.
                // Only the token from the check admits NEW1 and raises the count to 3.
                Assert.Contains("Missing over-capacity confirmation", Error(Register(host, cookie, "NEW1", "gate", "5", Messages.b())));
                Assert.Contains("Missing over-capacity confirmation", Error(Register(host, cookie, "NEW1", "gate", "5", Messages.b(), "confirmOverCapacity", true, "capacityToken", "forged.token")));
                Ok(Register(host, cookie, "NEW1", "gate", "5", Messages.b(), "confirmOverCapacity", true, "capacityToken", reloaded["token"]));
                Assert.Equal(3, Capacity(host, cookie, "check")["count"]);
                // With over-capacity turned off and the limit of 3 reached, a further new plate is
                // refused outright.
                Capacity(host, cookie, "save", "enabled", true, "allowOverCapacity", false, "limit", 3);
                Assert.Contains("Parking capacity is full", Error(Register(host, cookie, "NEW2", "gate", "5", Messages.b())));
                // A stored record's new plate replaces its old one in the count, so the full camera takes it.
                var edit = D(Messages.aZ(), Messages.IN(), Messages.cc(), Messages.ak(), Messages.DS(), Messages.Gh(), Messages.dU(), Messages.IR(), Messages.DV(), CameraTests.Hash(host, cookie, Messages.IN(), Messages.ak(), Messages.Gh(), Messages.IR()),
                    Messages.aC(), Messages.Cz(), Messages.Bj(), "NEW3", Messages.z(), Messages.Ir(), Messages.DT(), Messages.IS());
                // The edit sends CameraTests.Hash of the record's stored values with the new plate
                // NEW3, and it succeeds although the camera is full.
                Assert.Equal(true, host.Licensed(Messages.dw(), edit, cookie).Json["success"]);
            }
        }
    }
}
