/*
 * Checks the workbook routes: export and import back, refusal of edited sheets, the check plan and
 * the camera write job with its saved status. Every route name is Messages.cJ() plus a suffix,
 * built by Cmd. Import is two calls: a preview that returns a planId, then an apply that sends
 * that planId with a confirmation value; a plan is accepted once. A second planId from the plan
 * route starts the write job, whose status is polled and reread after a restart from the same data
 * folder. The last test writes the job file by hand as an interrupted write leaves it and checks
 * how the service closes it on load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using Resources;
using Xunit;
using static CameraArchive.Tests.Api;

namespace CameraArchive.Tests
{
    /// <summary>Workbook export and import, check plan, camera write job and its status (job 20).</summary>
    public class WorkbookTests
    {
        /// <summary>
        /// Leading slashes are trimmed from the suffix before it is appended.
        /// </summary>
        static string Cmd(string suffix) { return Messages.cJ() + suffix.TrimStart('/'); }

        static string[] Row(string plate, string name, string phone, string camera, string location)
        {
            // Nine columns: plate, name, phone, camera, IP, location, list and two times; the IP
            // is loopback, where CameraStub listens.
            return new[] { plate, name, phone, camera, "127.0.0.1", location, Messages.ak(), "2026-01-01 08:00:00", "2027-01-01 08:00:00" };
        }

        static string Workbook(IEnumerable<string[]> rows) { return Convert.ToBase64String(WorkbookFile.CreateWorkbook(rows)); }

        /// <summary>Previews and applies a workbook; returns the apply reply.</summary>
        static Dictionary<string, object> Import(TestService host, string cookie, string workbook)
        {
            var preview = Ok(host.Licensed(Cmd(Messages.ln()), D(Messages.cm(), workbook), cookie));
            return Ok(host.Licensed(Cmd(Messages.lo()), D(Messages.aC(), Messages.ac(), Messages.CH(), preview["planId"]), cookie));
        }

        [Fact]
        public void ExportedWorkbookImportsBackUnchanged()
        {
            using (var host = new TestService())
            using (var cam = new CameraStub())
            {
                var cookie = host.SetUpAdmin();
                cam.Register(host, cookie);
                // The rows name the camera as "gate-" plus its HTTP port, the name this test
                // expects the registration to have given it.
                var name = "gate-" + cam.Camera.HttpPort;
                var rows = new[] { Row("NEW1", "New Owner", "0700111222", name, "LotA"), Row("AB123", "Changed Owner", "0700333444", name, "LotB") };
                var preview = Ok(host.Licensed(Cmd(Messages.ln()), D(Messages.cm(), Workbook(rows)), cookie));
                var apply = D(Messages.aC(), Messages.ac(), Messages.CH(), preview["planId"]);
                Assert.Equal(2, Ok(host.Licensed(Cmd(Messages.lo()), apply, cookie))["registered"]);
                // Applying the same planId again is refused.
                Assert.Equal(Messages.lP(), host.Licensed(Cmd(Messages.lo()), apply, cookie).Message);

                var export = Ok(host.Licensed(Cmd(Messages.lm()), D(), cookie));
                Assert.EndsWith(Messages.je(), (string)export["fileName"]);
                var content = (string)export["content"];
                var exported = WorkbookFile.ReadRows(Convert.FromBase64String(content));
                // Rows are joined with "|" and sorted on both sides, so the export must reproduce
                // every cell of both imported rows, in any order.
                Assert.Equal(rows.Select(r => string.Join("|", r)).OrderBy(r => r), exported.Select(r => string.Join("|", r)).OrderBy(r => r));

                // The camera is found again from the name and IP columns the export wrote.
                var again = Ok(host.Licensed(Cmd(Messages.ln()), D(Messages.cm(), content), cookie));
                // Previewing the exported file finds both rows and exactly one camera.
                Assert.Equal(2, again["rows"]);
                Assert.Equal(new object[] { name }, ((System.Collections.ArrayList)again["cameras"]).ToArray());
            }
        }

        /// <summary>Rewrites the sheet part of a workbook.</summary>
        static string EditSheet(string workbook, Func<string, string> edit)
        {
            // Update mode needs a readable, writable, seekable stream, so the bytes are copied
            // into a MemoryStream; leaveOpen keeps it usable once the archive is disposed.
            var stream = new MemoryStream();
            var bytes = Convert.FromBase64String(workbook);
            stream.Write(bytes, 0, bytes.Length);
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Update, true))
            {
                var entry = archive.GetEntry(Messages.qA());
                string xml;
                using (var reader = new StreamReader(entry.Open())) xml = reader.ReadToEnd();
                // The entry is deleted and created again under the same name, so the new text
                // replaces the old one completely.
                entry.Delete();
                // UTF8Encoding(false) writes no byte-order mark before the XML.
                using (var writer = new StreamWriter(archive.CreateEntry(Messages.qA()).Open(), new UTF8Encoding(false))) writer.Write(edit(xml));
            }
            // Runs after the using block, so the archive has written its directory into the
            // stream.
            return Convert.ToBase64String(stream.ToArray());
        }

        [Fact]
        public void WorkbookWithBadHeaderFormulaOrNumericPhoneIsRefused()
        {
            using (var host = new TestService())
            using (var cam = new CameraStub())
            {
                var cookie = host.SetUpAdmin();
                cam.Register(host, cookie);
                var good = Workbook(new[] { Row("NEW1", "New Owner", "0700111222", "gate-" + cam.Camera.HttpPort, "LotA") });
                Func<string, Reply> preview = workbook => host.Licensed(Cmd(Messages.ln()), D(Messages.cm(), workbook), cookie);
                Ok(preview(good));

                // The second header cell is renamed, so the headers no longer match
                // WorkbookFile.Headers.
                var header = preview(EditSheet(good, xml => xml.Replace("<t>" + WorkbookFile.Headers[1] + "</t>", "<t>owner</t>")));
                Assert.Equal(Messages.QI(), header.Message);
                // B2 becomes a formula cell with a cached value; the error names row 2.
                var formula = preview(EditSheet(good, xml => xml.Replace("<c r=\"B2\" t=\"inlineStr\"><is><t>New Owner</t></is></c>", "<c r=\"B2\"><f>A2</f><v>NEW1</v></c>")));
                Assert.Equal(Messages.Qd() + "2" + Messages.ov(), formula.Message);
                // C2 becomes a numeric cell that has lost its leading zero; the error names row 2.
                var phone = preview(EditSheet(good, xml => xml.Replace("<c r=\"C2\" t=\"inlineStr\"><is><t>0700111222</t></is></c>", "<c r=\"C2\"><v>700111222</v></c>")));
                Assert.Equal(Messages.QH() + "2" + Messages.ov(), phone.Message);
            }
        }

        static Dictionary<string, object> Status(TestService host, string cookie, string id)
        {
            return Ok(host.Licensed(Cmd(Messages.lu()), D(Messages.aZ(), id), cookie));
        }

        [Fact]
        public void WriteJobCreatesAndUpdatesCameraRowsAndKeepsItsStatus()
        {
            // Not in a using block because the host is disposed and replaced partway through; the
            // finally disposes whichever instance host holds at the end.
            var host = new TestService();
            using (var cam = new CameraStub())
            try
            {
                var cookie = host.SetUpAdmin();
                cam.Register(host, cookie);
                var name = "gate-" + cam.Camera.HttpPort;
                // NEW1 is created, AB123 (on the camera as "Owner One") is updated, and the backtick plate is skipped.
                Import(host, cookie, Workbook(new[] { Row("NEW1", "New Owner", "0700111222", name, "LotA"), Row("AB123", "Changed Owner", "0700333444", name, "LotB"), Row("BAD`1", "Third", "0700555666", name, "LotC") }));

                var plan = Ok(host.Licensed(Cmd(Messages.lr()), D(), cookie));
                Assert.Equal(3, plan["rows"]);
                Assert.Equal(1, plan["pending"]);
                var start = D(Messages.aC(), Messages.ls(), Messages.CH(), plan["planId"]);
                var jobId = (string)Ok(host.Licensed(Cmd(Messages.eE()), start, cookie))["jobId"];
                // Starting a job again with the same planId is refused.
                Assert.Equal(Messages.lT(), host.Licensed(Cmd(Messages.eE()), start, cookie).Message);

                var job = Status(host, cookie, jobId);
                // Polls up to 300 times, 100 ms apart, while the state is still Messages.lb().
                for (int i = 0; i < 300 && (string)job["state"] == Messages.lb(); i++) { Thread.Sleep(100); job = Status(host, cookie, jobId); }
                Assert.Equal(Messages.lc(), job["state"]);
                // Counts for the three rows: one added, one updated, one skipped, none failed.
                Assert.Equal(new object[] { 3, 1, 1, 1, 0 }, new[] { job["processed"], job["added"], job["updated"], job["skipped"], job["failed"] });
                var owners = cam.Camera.Items("gf").ToDictionary(r => (string)r["plateNumber"], r => r["EL"]);
                Assert.Equal("New Owner", owners["NEW1"]);
                Assert.Equal("Changed Owner", owners["AB123"]);
                Assert.False(owners.ContainsKey("BAD`1"));

                // After a restart the latest job is read back from its file, issues and all.
                host.Dispose();
                // A new service on the same data folder must read the job back from its saved
                // file.
                host = new TestService(dataDir: host.DataDir);
                var signIn = host.Post(Messages.HO(), D(Messages.cU(), Messages.EQ(), Messages.aA(), "first-admin-pass"));
                // Messages.B() in place of a job id returns the saved job; its id equals the one
                // the start call gave.
                var saved = Status(host, signIn.Cookie, Messages.B());
                Assert.Equal(jobId, saved["id"]);
                Assert.Equal(Messages.lc(), saved["state"]);
                var issue = (Dictionary<string, object>)((System.Collections.ArrayList)saved["issues"])[0];
                // The skipped plate's issue carries the camera's name and its registered id.
                Assert.Equal(new object[] { "BAD`1", name, cam.Id }, new[] { issue["plate"], issue["camera"], issue["cameraId"] });
            }
            finally { host.Dispose(); }
        }

        [Fact]
        public void JobInterruptedDuringAWriteIsClosedForReviewOnLoad()
        {
            using (var host = new TestService())
            {
                var cookie = host.SetUpAdmin();
                // The job file as the write boundary leaves it when the process stops during the second row's write.
                FileProtection.WriteEncryptedFile(Path.Combine(host.DataDir, Messages.lB()), new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(D(
                    "id", "job1", "state", Messages.lb(), "plate", "CD456", "total", 2, "processed", 1, "added", 1, "reportFormat", 2, "inFlight", true, "writeDispatched", true, "issues", new object[0])));
                var job = Status(host, cookie, Messages.B());
                // On load the in-flight row counts as processed and failed (processed 1 becomes 2,
                // failed 1), nothing is left unsent, review is required and the in-flight mark is
                // cleared.
                Assert.Equal(new object[] { Messages.lC(), Messages.ld(), 2, 1, 0, true, false }, new[] { job["state"], job["error"], job["processed"], job["failed"], job["notSent"], job["mustReview"], job["inFlight"] });
                var issue = (Dictionary<string, object>)((System.Collections.ArrayList)job["issues"])[0];
                // The issue names the interrupted plate, CD456, and asks for the camera to be
                // checked.
                Assert.Equal(new object[] { "CD456", Messages.le(), true }, new[] { issue["plate"], issue["reason"], issue["verifyCamera"] });
            }
        }
    }
}
