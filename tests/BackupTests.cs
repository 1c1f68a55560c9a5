/*
 * Tests per-camera backups and their restore, automatic backups, the reset and the restore of the
 * reset's archive, each on a host whose root is a fresh temporary folder. Small helpers read
 * replies: Items copies a JSON array, Plates pulls the plate strings of a backup, and BackupNames
 * deserializes the cj() body. A cq() plan yields an operationId that one later cR() call confirms.
 * The reset's archive comes back through cK() only with its matching password.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using Resources;
using Xunit;
using static CameraArchive.Tests.Api;

namespace CameraArchive.Tests
{
    /// <summary>The jk() commands: per-camera backups and their restore, automatic backups, the application archive and the reset.</summary>
    public class BackupTests
    {
        /// <summary>A service whose install folder (and so its application backup folder) is a fresh temporary one.</summary>
        static TestService NewHost() { return new TestService(root: Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ca-root-" + Guid.NewGuid().ToString("N"))).FullName); }

        /// <summary>
        /// Reads the folder field of the cL() reply, which is where the automatic backup file is
        /// written.
        /// </summary>
        static string BackupFolder(TestService host, string cookie) { return (string)host.Licensed(Messages.cL(), D(), cookie).Json["folder"]; }

        /// <summary>The names cj() lists.</summary>
        static IEnumerable<string> BackupNames(TestService host, string cookie) { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>[]>(host.Licensed(Messages.cj(), D(), cookie).Body).Select(f => (string)f["name"]); }

        /// <summary>
        /// Casts the value under key to ArrayList and copies it out. A missing key or a value of
        /// any other type makes the lookup or the cast throw.
        /// </summary>
        static object[] Items(Reply reply, string key) { return ((ArrayList)reply.Json[key]).ToArray(); }

        /// <summary>The plates of the backup a reply carries.</summary>
        static string[] Plates(Reply reply) { return ((ArrayList)((Dictionary<string, object>)reply.Json["backup"])["records"]).Cast<Dictionary<string, object>>().Select(r => (string)r["plate"]).ToArray(); }

        /// <summary>
        /// Signs in as EQ() and returns only the cookie. The default is the password these tests
        /// expect for the first admin.
        /// </summary>
        static string SignIn(TestService host, string password = "first-admin-pass") { return host.Post(Messages.HO(), D(Messages.cU(), Messages.EQ(), Messages.aA(), password)).Cookie; }

        [Fact]
        public void CameraBackupIsStoredDecodedAndRestoredOntoAnotherCameraOnce()
        {
            using (var host = NewHost())
            using (var source = new CameraStub())
            using (var target = new CameraStub(new Dictionary<string, object>()))
            {
                // The target camera starts from an empty seed dictionary, so its lists are empty
                // until the restore fills them.
                var cookie = host.SetUpAdmin();
                var sourceId = source.Register(host, cookie);
                var targetId = target.Register(host, cookie);

                // The backup of the source holds AB123, CD456 and ZZ999. cL() lists it with count
                // 3, and cQ() returns the same file name and plates.
                var created = host.Licensed(Messages.cn(), D("cameraId", sourceId), cookie);
                Assert.Equal(new[] { "AB123", "CD456", "ZZ999" }, Plates(created));
                var entry = Items(host.Licensed(Messages.cL(), D(), cookie), "lastBackups").Cast<Dictionary<string, object>>().Single(e => (string)e["id"] == sourceId);
                Assert.Equal(3, entry["count"]);
                var stored = host.Licensed(Messages.cQ(), D(Messages.Cw(), sourceId), cookie);
                Assert.Equal(created.Json["fileName"], stored.Json["fileName"]);
                Assert.Equal(Plates(created), Plates(stored));

                // The protected file as it lies in the backup folder decodes; anything else is refused.
                var file = Path.Combine(host.DataDir, Messages.CC(), sourceId, (string)entry["file"] + Messages.aH());
                // The stored file is found from the listed name plus the aH() suffix. Its raw
                // bytes are sent as base64 and decode to the source camera's id, while three
                // arbitrary bytes are refused with cN().
                var decoded = host.Licensed(Messages.cM(), D(Messages.cm(), Convert.ToBase64String(File.ReadAllBytes(file))), cookie);
                Assert.Equal(sourceId, ((Dictionary<string, object>)decoded.Json["backup"])["sourceId"]);
                Assert.Equal(Messages.cN(), host.Licensed(Messages.cM(), D(Messages.cm(), Convert.ToBase64String(new byte[] { 1, 2, 3 })), cookie).Message);

                // The plan against the target reports three new records. The confirmation body
                // carries its operationId with confirmed as the string "true".
                var plan = host.Licensed(Messages.cq(), D("cameraId", targetId, Messages.Cw(), sourceId), cookie);
                Assert.Equal(3, plan.Json["newCount"]);
                var confirm = D("operationId", plan.Json["operationId"], "confirmed", "true");
                // Another actor cannot confirm the plan (the router only lets the owner in, so this goes to HandleCommand directly).
                var other = Assert.Throws<TargetInvocationException>(() => typeof(ArchiveService).GetMethod("HandleCommand", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(host.Service, new object[] { Messages.cR(), confirm, "someone-else" }));
                Assert.Equal(Messages.cA(), other.InnerException.Message);
                Assert.Empty(target.Camera.Items("gf"));

                var restored = host.Licensed(Messages.cR(), confirm, cookie);
                // All three records are imported, but they are split: AB123 and CD456 land under
                // gf, and ZZ999 alone under gF.
                Assert.Equal(true, restored.Json["success"]);
                Assert.Equal(3, restored.Json["imported"]);
                Assert.Equal(new[] { "AB123", "CD456" }, target.Camera.Items("gf").Select(r => (string)r["plateNumber"]).OrderBy(p => p));
                Assert.Equal("ZZ999", target.Camera.Items("gF").Single()["plateNumber"]);
                // Confirming the same operationId again gives cA(), so each plan applies only
                // once.
                Assert.Equal(Messages.cA(), host.Licensed(Messages.cR(), confirm, cookie).Message);

                // A cancelled plan cannot be confirmed.
                var cancelled = host.Licensed(Messages.cq(), D("cameraId", targetId, Messages.Cw(), sourceId), cookie).Json["operationId"];
                // cl() answers 200 for the new plan, and confirming it afterwards gives cA().
                Assert.Equal(200, host.Licensed(Messages.cl(), D("operationId", cancelled), cookie).Status);
                Assert.Equal(Messages.cA(), host.Licensed(Messages.cR(), D("operationId", cancelled, "confirmed", "true"), cookie).Message);
            }
        }

        [Fact]
        public void AutomaticBackupIsWrittenAfterAChange()
        {
            using (var host = NewHost())
            using (var camera = new CameraStub())
            {
                var cookie = host.SetUpAdmin();
                var id = camera.Register(host, cookie);
                var written = Path.Combine(BackupFolder(host, cookie), Messages.tc());
                // Each call re-reads and decrypts the written file and sums records over
                // cameraData. MaxJsonLength is raised so that JavaScriptSerializer's default
                // length limit cannot reject a large archive.
                Func<int> storedRecords = () => new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<ArchiveService.BackupArchive>(FileProtection.ReadEncryptedFile(written)).cameraData.Sum(b => b.records.Count);

                // Turning automatic on writes the file straight away with zero records. The camera
                // backup then raises the stored count to 3, so a change triggers a new write.
                Assert.Equal(true, host.Licensed(Messages.co(), D(Messages.Co(), "true"), cookie).Json["automatic"]);
                Assert.Equal(0, storedRecords());
                host.Licensed(Messages.cn(), D("cameraId", id), cookie);
                Assert.Equal(3, storedRecords());

                // cP() with "false" turns automatic backups off again.
                Assert.Equal(false, host.Licensed(Messages.cP(), D(Messages.Co(), "false"), cookie).Json["automatic"]);
            }
        }

        [Fact]
        public void ResetKeepsThePrimaryAdminAndKeyAndItsBackupRestores()
        {
            using (var host = NewHost())
            using (var camera = new CameraStub())
            {
                var cookie = host.SetUpAdmin();
                var id = camera.Register(host, cookie);
                host.Licensed(Messages.cn(), D("cameraId", id), cookie);
                // The backup list shows the per-camera backup in its camera's subfolder.
                var cameraBackup = (string)Items(host.Licensed(Messages.cL(), D(), cookie), "lastBackups").Cast<Dictionary<string, object>>().Single()["file"] + Messages.aH();
                // The listed name joins the camera id folder and the backup file name with its
                // aH() suffix.
                Assert.Contains(Path.Combine(id, cameraBackup), BackupNames(host, cookie));
                host.Licensed(Messages.co(), D(Messages.Co(), "true"), cookie);
                // The key file under Im() is read before the reset so it can be compared byte for
                // byte afterwards.
                var key = File.ReadAllBytes(Path.Combine(host.DataDir, Messages.Im()));

                var reset = host.Licensed(Messages.ck(), D(Messages.aC(), Messages.KY(), Messages.Kx(), Messages.KZ(), Messages.aA(), "archive-pass"), cookie);
                // reset.Body is passed as the assertion message, so a refusal shows its reply
                // text.
                Assert.True(reset.Status == 200, reset.Body);
                Assert.Equal(true, reset.Json["ok"]);
                var backup = (string)reset.Json["backup"];
                // The reset's archive must be the only entry in its folder.
                Assert.Equal(new[] { backup }, Directory.GetFileSystemEntries(Path.GetDirectoryName(backup)));
                Assert.Equal(key, File.ReadAllBytes(Path.Combine(host.DataDir, Messages.Im())));
                // No earlier copy of the user list stays beside the fresh account file.
                Assert.False(File.Exists(Path.Combine(host.DataDir, Messages.Iw(), Messages.IX() + Messages.aH() + Messages.ah())));

                // A fresh cookie is taken after the reset. The status then lists no cameras and no
                // last backups, and automatic is false.
                cookie = SignIn(host);
                var status = host.Licensed(Messages.cL(), D(), cookie);
                Assert.Empty(Items(status, "cameras"));
                Assert.Empty(Items(status, "lastBackups"));
                Assert.Equal(false, status.Json["automatic"]);

                // The backup list shows the reset's backup.
                Assert.Contains(Path.GetFileName(backup), BackupNames(host, cookie));
                // A data file written twice leaves its previous copy beside it; the restore removes both.
                host.Licensed(Messages.Gt(), D(Messages.z(), "Site one"), cookie);
                host.Licensed(Messages.Gt(), D(Messages.z(), "Site two"), cookie);
                // Writing LQ() twice leaves a copy whose name adds aH() and then ah() to the data
                // file's name.
                Assert.True(File.Exists(Path.Combine(host.DataDir, Messages.LQ()) + Messages.aH() + Messages.ah()));

                // The restore body carries the whole archive text. With 'wrong-pass' it is refused
                // with U(), no camera comes back and no aE()-prefixed file stays in the backup
                // folder.
                var restore = D(Messages.aC(), Messages.ac(), Messages.ad(), File.ReadAllText(backup), Messages.aA(), "wrong-pass");
                Assert.Equal(Messages.U(), host.Licensed(Messages.cK(), restore, cookie).Message);
                Assert.Empty(Items(host.Licensed(Messages.cL(), D(), cookie), "cameras"));
                Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(backup), Messages.aE() + "*"));

                // With the reset's password the restore succeeds and writes a safety copy at
                // safetyCopyPath plus aH(). No file starting with LQ() remains in DataDir.
                restore[Messages.aA()] = "archive-pass";
                var restored = host.Licensed(Messages.cK(), restore, cookie);
                Assert.Equal(true, restored.Json["success"]);
                Assert.True(File.Exists((string)restored.Json["safetyCopyPath"] + Messages.aH()));
                Assert.Empty(Directory.GetFiles(host.DataDir, Messages.LQ() + "*"));
                cookie = SignIn(host);
                // After a new sign-in, the restored camera backup is listed with count 3 again.
                Assert.Equal(3, ((Dictionary<string, object>)Items(host.Licensed(Messages.cL(), D(), cookie), "lastBackups").Single())["count"]);
            }
        }
    }
}
