/*
 * Drives searches and calendar jobs against CameraStub cameras seeded with passages, polling the
 * service until each job reports completion. Passage and BusyCamera build the seed data. Search
 * builds a body for 2024-05-01 00:00 to 2024-05-02 00:00. Follow repeats a search with the
 * returned sourceId under bY(). The storage test shares one DataDir between two hosts, so the
 * second host, with the camera disposed, answers from what the first one stored.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Resources;
using Xunit;
using static CameraArchive.Tests.Api;

namespace CameraArchive.Tests
{
    /// <summary>Record search with shared snapshots, the plate calendar and the local archive (job 16).</summary>
    public class ArchiveTests
    {
        static Dictionary<string, object> Passage(string id, string plate, DateTime time)
        {
            // The time uses the fixed 24-hour pattern "yyyy-MM-dd HH:mm:ss", the same shape as the
            // bounds that Search sends.
            return new Dictionary<string, object> { { "id", id }, { "plateNumber", plate }, { "time", time.ToString("yyyy-MM-dd HH:mm:ss") } };
        }

        /// <summary>A camera with 120 passages every five minutes from 2024-05-01 08:00.</summary>
        static CameraStub BusyCamera()
        {
            var seed = CameraStub.DefaultSeed();
            // Plates cycle through PL0 to PL6 by i % 7. The last passage, i = 119, is at 08:00
            // plus 595 minutes, which is 17:55, inside the searched day.
            seed["passages"] = Enumerable.Range(0, 120).Select(i => Passage("p" + i, "PL" + i % 7, new DateTime(2024, 5, 1, 8, 0, 0).AddMinutes(5 * i))).ToArray();
            return new CameraStub(seed);
        }

        static Dictionary<string, object> Search(string camera, params object[] extra)
        {
            var body = D(Messages.aZ(), camera, Messages.bs(), "2024-05-01 00:00:00", Messages.bT(), "2024-05-02 00:00:00");
            // extra is read as key and value pairs that overwrite or add fields, so a caller can
            // change one bound and keep the rest.
            for (int i = 0; i < extra.Length; i += 2) body[(string)extra[i]] = extra[i + 1];
            return body;
        }

        /// <summary>Follows a search through bY() until it is complete or refused.</summary>
        static Reply Follow(TestService host, string cookie, Dictionary<string, object> search)
        {
            var reply = host.Licensed(Messages.av(), search, cookie);
            // The loop stops at the first reply that is not 200, which leaves refusals to the
            // caller through Message. 300 polls of 100 ms allow about 30 seconds. Each poll copies
            // search before adding the sourceId, so the caller's dictionary stays unchanged.
            for (int i = 0; i < 300 && reply.Status == 200 && !(bool)reply.Json["complete"]; i++)
            {
                Thread.Sleep(100);
                reply = host.Licensed(Messages.av(), new Dictionary<string, object>(search) { { Messages.bY(), reply.Json["sourceId"] } }, cookie);
            }
            return reply;
        }

        static Dictionary<string, object> Finish(TestService host, string cookie, Dictionary<string, object> search)
        {
            var view = Ok(Follow(host, cookie, search));
            // Follow can return an incomplete view after its poll limit, so Finish turns that case
            // into a failed assertion.
            Assert.True((bool)view["complete"], "search did not finish");
            return view;
        }

        static int Rows(Dictionary<string, object> view) { return ((IEnumerable)view["rows"]).Cast<object>().Count(); }

        [Fact]
        public void SearchPagesPast50RowsAndIsLaterServedFromStorage()
        {
            string dataDir, id;
            using (var camera = BusyCamera())
            using (var host = new TestService())
            {
                dataDir = host.DataDir;
                var cookie = host.SetUpAdmin();
                id = camera.Register(host, cookie);
                // Nothing is stored yet: the camera's rows arrive in a replacement snapshot.
                var done = Finish(host, cookie, Search(id));
                // An empty error and a replacementTotal of 120 mean that all seeded passages
                // arrived.
                Assert.Equal("", done["error"]);
                Assert.Equal(120, done["replacementTotal"]);
                var replacement = (string)done["replacementId"];
                // Offsets 0, 50 and 100 under the replacementId give 50, 50 and 20 rows, and
                // hasMore is false only on the last page.
                var pages = new[] { 0, 50, 100 }.Select(offset => Ok(host.Licensed(Messages.av(), Search(id, Messages.bY(), replacement, Messages.K(), offset), cookie))).ToArray();
                Assert.Equal(new[] { 50, 50, 20 }, pages.Select(Rows));
                Assert.Equal(new[] { true, true, false }, pages.Select(page => (bool)page["hasMore"]));
                // The second page starts at passage 50, and 50 % 7 = 1 gives PL1, which confirms
                // that rows keep the seed order.
                Assert.Equal("PL1", ((Dictionary<string, object>)((IEnumerable)pages[1]["rows"]).Cast<object>().First())[Messages.bC()]);
                // The record-list source pages through the camera 50 rows at a time as well.
                Assert.Equal(120, Finish(host, cookie, Search(id, Messages.bw(), Messages.Bs()))["replacementTotal"]);
            }
            // With the camera gone, a new service answers the same search from the local archive.
            using (var host = new TestService(dataDir: dataDir))
            {
                // The account stored by the first host is reused by signing in with
                // 'first-admin-pass'.
                var cookie = host.Post(Messages.HO(), D(Messages.cU(), Messages.EQ(), Messages.aA(), "first-admin-pass")).Cookie;
                var stored = Finish(host, cookie, Search(id));
                Assert.Equal("", stored["error"]);
                // total and stored both equal the 120 seeded passages and ranges is 0, even though
                // the camera is already gone.
                Assert.Equal(120, stored["total"]);
                Assert.Equal(120, stored["stored"]);
                Assert.Equal(0, stored["ranges"]);

                // Shards that no longer validate make a search that reads them fail.
                foreach (var shard in Directory.GetFiles(Path.Combine(dataDir, Messages.n(), id), Messages.bh() + "*"))
                {
                    // Stripping the aH() suffix from each shard name gives the path that
                    // ReadEncryptedFile and WriteEncryptedFile take. The format field is then
                    // rewritten from 1 to 2.
                    var path = shard.Substring(0, shard.Length - Messages.aH().Length);
                    FileProtection.WriteEncryptedFile(path, FileProtection.ReadEncryptedFile(path).Replace("\"format\":1", "\"format\":2"));
                }
                Assert.Equal(Messages.BT(), Follow(host, cookie, Search(id, Messages.Bj(), "PL1")).Message);
            }
        }

        [Fact]
        public void SearchRefusalsAndResetAfterASearch()
        {
            using (var camera = BusyCamera())
            using (var host = new TestService())
            {
                var cookie = host.SetUpAdmin();
                var id = camera.Register(host, cookie);
                // An end bound of 2024-06-02, over a month after the start, is refused with bW().
                // An end before the start is refused with bv().
                Assert.Equal(Messages.bW(), host.Licensed(Messages.av(), Search(id, Messages.bT(), "2024-06-02 00:00:00"), cookie).Message);
                Assert.Equal(Messages.bv(), host.Licensed(Messages.av(), Search(id, Messages.bT(), "2024-04-30 00:00:00"), cookie).Message);
                var first = Ok(host.Licensed(Messages.av(), Search(id), cookie));
                // Reusing the first search's sourceId with an added Bj() filter is refused with
                // by(), so a sourceId stays bound to the search that made it.
                Assert.Equal(Messages.by(), host.Licensed(Messages.av(), Search(id, Messages.Bj(), "PL1", Messages.bY(), first["sourceId"]), cookie).Message);
                Finish(host, cookie, Search(id));
                // The finished camera read has left its lease, so a reset is not refused as busy.
                string refusal = null;
                // The reset is retried up to 20 times at 100 ms while it answers Kw(). Success or
                // any other refusal ends the loop and passes the assertion.
                for (int i = 0; i < 20; i++)
                {
                    var reset = host.Licensed(Messages.ck(), D(Messages.aC(), Messages.KY(), Messages.Kx(), Messages.Ky()), cookie);
                    refusal = reset.Status == 200 ? null : reset.Message;
                    if (refusal != Messages.Kw()) break;
                    Thread.Sleep(100);
                }
                Assert.NotEqual(Messages.Kw(), refusal);
            }
        }

        [Fact]
        public void CalendarMarksTheDaysWithRecordsOfThePlate()
        {
            var seed = CameraStub.DefaultSeed();
            // Only 'CAL1' and 'XCAL1Y' contain CAL1, so days 3 and 20 get BE() while day 9 and the
            // rest get Bd(). 'XCAL1Y' shows that a plate containing the filter also counts.
            seed["passages"] = new[] { Passage("c1", "CAL1", new DateTime(2024, 5, 3, 12, 0, 0)), Passage("c2", "XCAL1Y", new DateTime(2024, 5, 20, 7, 30, 0)), Passage("o1", "OTHER", new DateTime(2024, 5, 9, 9, 0, 0)) };
            using (var camera = new CameraStub(seed))
            using (var host = new TestService())
            {
                var cookie = host.SetUpAdmin();
                var id = camera.Register(host, cookie);
                var request = D(Messages.aZ(), id, Messages.e(), "2024-05", Messages.Bj(), "CAL1");
                var job = Ok(host.Licensed(Messages.aW(), request, cookie));
                // The job is polled with its jobId under BM() until busy is false, at most 300
                // times at 100 ms.
                for (int i = 0; i < 300 && (bool)job["busy"]; i++)
                {
                    Thread.Sleep(100);
                    job = Ok(host.Licensed(Messages.aW(), new Dictionary<string, object>(request) { { Messages.BM(), job["jobId"] } }, cookie));
                }
                Assert.Equal("", job["error"]);
                var days = ((IEnumerable)job["days"]).Cast<Dictionary<string, object>>().ToArray();
                // May has 31 days, so the calendar for '2024-05' covers the whole month.
                Assert.Equal(31, days.Length);
                Assert.Equal(new[] { "3", "20" }, days.Where(day => (string)day["status"] == Messages.BE()).Select(day => (string)day["day"]));
                Assert.All(days.Where(day => (string)day["status"] != Messages.BE()), day => Assert.Equal(Messages.Bd(), day["status"]));
                // An unknown jobId is refused with BN().
                Assert.Equal(Messages.BN(), host.Licensed(Messages.aW(), new Dictionary<string, object>(request) { { Messages.BM(), "another-job" } }, cookie).Message);
            }
        }
    }
}
