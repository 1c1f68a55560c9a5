/*
 * Turns uploaded workbooks into per-camera plate rows with owner name, phone and location, and
 * tracks each import as an ExcelJob with counters and capped issues. Job progress is saved as one
 * encrypted snapshot file, while at most 16 recent jobs are kept in memory. A job reloaded in the
 * lb() state is closed as lC(), and its interrupted row is charged as a failure. A write boundary
 * is armed per job, fired once just before a camera is changed, and then reset. Imported rows are
 * merged into camera vehicle lists and capture documents, and dropped when matching camera events
 * arrive. Locks are always taken gate first, then excelJobsGate.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using App.Models;
using System.Linq;
using System.Collections.Generic;

namespace CameraArchive
{
    internal partial class ArchiveService : IDisposable	
    {
        /// <summary>
        /// Does nothing when no transfer job id is set, nothing is armed, or the callback already
        /// ran. The flag is set only after the callback returns, so a callback that throws is tried
        /// again on the next call.
        /// </summary>
        internal static void InvokeWriteBoundary()
        {
            if (string.IsNullOrEmpty(importedTransferJobId) || importedCameraWriteBoundary == null
                || importedCameraMutationStarted) return;
            importedCameraWriteBoundary();
            importedCameraMutationStarted = true;
        }
        private void ArmWriteBoundary(ExcelJob job)
        {
            // A second arming before ResetWriteBoundary throws, so every arming must be paired
            // with a reset.
            if (importedCameraWriteBoundary != null) throw new InvalidOperationException(Resources.Messages.Lz());
            importedCameraMutationStarted = false;
            // The callback records inFlight and writeDispatched on disk before the camera is
            // changed. If the process stops after this, LoadLatestJob counts the interrupted row
            // as sent and asks for the camera to be checked.
            importedCameraWriteBoundary = delegate {
                lock (gate) lock (excelJobsGate)
                    {
                        job.inFlight = true; job.updatedUtc = DateTime.UtcNow.ToString(Resources.Messages.p());
                        job.reportFormat = 2; job.writeDispatched = true;
                        // The clone is taken before PersistJob, which also registers the job in
                        // memory and trims old jobs. The file ends up holding this earlier clone.
                        ExcelJob snapshot = CloneJob(job); PersistJob(job);
                        FileProtection.WriteEncryptedFile(ExcelJobFile, CreateSerializer().Serialize(snapshot));
                    }
            };
        }
        /// <summary>
        /// Disarms the boundary and reports whether its callback actually ran during this arming.
        /// </summary>
        private static bool ResetWriteBoundary()
        {
            bool dispatched = importedCameraMutationStarted; importedCameraWriteBoundary = null;
            importedCameraMutationStarted = false; return dispatched;
        }
        /// <summary>
        /// Only jobs held in excelJobs are checked; a job that exists only in the file does not
        /// block.
        /// </summary>
        private void EnsureNoRunningJobs()
        {
            lock (gate) lock (excelJobsGate) if (excelJobs.Values.Any(job => job.state == Resources.Messages.lb()))
                    throw new Exception(Resources.Messages.la());
        }
        private string ExcelStateFile { get { return Path.Combine(dataDir, Resources.Messages.lA()); } }
        private string ExcelJobFile { get { return Path.Combine(dataDir, Resources.Messages.lB()); } }
        /// <summary>
        /// Serialization works on this copy, so the file can be written outside excelJobsGate while
        /// the live job keeps changing. Issues are copied one by one and capped at 100.
        /// </summary>
        private static ExcelJob CloneJob(ExcelJob job)
        {
            return new ExcelJob
            {
                id = job.id, state = job.state, error = job.error, plate = job.plate,
                total = job.total, processed = job.processed, added = job.added, updated = job.updated, skipped = job.skipped, failed = job.failed, notSent = job.notSent, issueCount = job.issueCount, reportFormat = job.reportFormat,
                inFlight = job.inFlight, writeDispatched = job.writeDispatched,
                startedUtc = job.startedUtc, updatedUtc = job.updatedUtc,
                finishedUtc = job.finishedUtc, lastSuccessfulPlate = job.lastSuccessfulPlate,
                issues = job.issues.Take(100).Select(CloneIssue).ToList()
            };
        }
        /// <summary>
        /// Stamps the job, writes the snapshot, then makes it the latest job and trims the others.
        /// For example, with 18 entries after insert, the 2 other jobs with the smallest updatedUtc
        /// strings are removed, leaving 16.
        /// </summary>
        private void PersistJob(ExcelJob job)
        {
            ExcelJob snapshot;
            lock (gate)
            {
                lock (excelJobsGate)
                {
                    job.updatedUtc = DateTime.UtcNow.ToString(Resources.Messages.p());
                    // On recovery, any job with reportFormat below 2 is treated as already sent,
                    // whatever writeDispatched says.
                    job.reportFormat = 2;
                    snapshot = CloneJob(job);
                }
                // The file is written while holding gate only, so readers of excelJobs are not
                // blocked during disk I/O.
                FileProtection.WriteEncryptedFile(ExcelJobFile, CreateSerializer().Serialize(snapshot));
                lock (excelJobsGate)
                {
                    excelJobs[job.id] = job;
                    latestExcelJobId = job.id;
                    foreach (ExcelJob stale in excelJobs.Values.Where(other => other.id != job.id)
                        .OrderBy(other => other.updatedUtc).Take(Math.Max(0, excelJobs.Count - 16)).ToArray())
                        excelJobs.Remove(stale.id);
                }
            }
        }
        /// <summary>
        /// issueCount counts every issue, but only the first 100 are stored, each with its reason
        /// cut to 4096 characters. GetJobById reports truncation from this gap.
        /// </summary>
        private void AppendIssue(ExcelJob job, ExcelJobIssue issue)
        {
            job.issueCount++;
            if (job.issues.Count < 100)
            {
                if (issue.reason.Length > 4096) issue.reason = issue.reason.Substring(0, 4096);
                job.issues.Add(issue);
            }
        }
        /// <summary>
        /// Prefers the in-memory latest job; otherwise reads and checks the file. Counters must
        /// agree: with total 10, added 3, updated 2, skipped 1 and failed 1, processed must be
        /// exactly 7. Any read or check failure becomes an lD() exception.
        /// </summary>
        private ExcelJob LoadLatestJob()
        {
            lock (gate)
            {
                lock (excelJobsGate)
                    if (!string.IsNullOrEmpty(latestExcelJobId) && excelJobs.TryGetValue(latestExcelJobId, out ExcelJob inMemory)) return inMemory;
                // With no file, the latest id is set to the B() value and null is returned.
                if (!FileProtection.EncryptedFileExists(ExcelJobFile)) { latestExcelJobId = Resources.Messages.B(); return null; }
                ExcelJob job;
                try
                {
                    job = CreateSerializer().Deserialize<ExcelJob>(FileProtection.ReadEncryptedFile(ExcelJobFile));
                    if (job == null || string.IsNullOrWhiteSpace(job.id) || job.id.Length > 80
                        || job.total < 0 || job.total > MaxParkingIds
                        || job.added < 0 || job.added > job.total || job.updated < 0 || job.updated > job.total
                        || job.skipped < 0 || job.skipped > job.total || job.failed < 0 || job.failed > job.total || job.notSent < 0 || job.notSent > job.failed
                        || job.processed < 0 || job.processed != job.added + job.updated + job.skipped + job.failed || job.processed > job.total
                        || new[] { Resources.Messages.lb(), Resources.Messages.lC(), Resources.Messages.Eb(), Resources.Messages.lc() }.Contains(job.state) == false
                        || job.issues == null || job.issues.Count > 100 || job.issueCount < job.issues.Count
                        || job.issues.Any(item => item == null)) throw new Exception();
                }
                catch { throw new Exception(Resources.Messages.lD()); }
                // A stored lb() job cannot still be running after a load, so it is closed as lC()
                // with error ld().
                if (job.state == Resources.Messages.lb())
                {
                    job.state = Resources.Messages.lC(); job.error = Resources.Messages.ld();
                    // Example: processed 4 of 10, inFlight, reportFormat 2, writeDispatched false.
                    // Then failed and processed each go up by one, processed becomes 5, notSent
                    // goes up, and the issue has verifyCamera false.
                    if (job.inFlight && job.processed < job.total)
                    {
                        job.failed++; job.processed++;
                        bool sent = job.reportFormat < 2 || job.writeDispatched; if (!sent) job.notSent++;
                        AppendIssue(job, new ExcelJobIssue { plate = job.plate, reason = sent ? Resources.Messages.le() : Resources.Messages.lE(), verifyCamera = sent, outcome = sent ? Resources.Messages.iM() : Resources.Messages.lF() });
                    }
                    job.inFlight = false; job.writeDispatched = false; job.finishedUtc = DateTime.UtcNow.ToString(Resources.Messages.p());
                    // Saving the closed state means this recovery runs only once per interrupted
                    // job.
                    PersistJob(job);
                }
                else
                {
                    // Jobs in other states are cached as they are, without rewriting the file.
                    lock (excelJobsGate)
                    {
                        excelJobs[job.id] = job;
                        latestExcelJobId = job.id;
                    }
                }
                return job;
            }
        }
        /// <summary>
        /// The B() id means the latest job. Any other id is looked up in memory, then in the file
        /// if the ids match. An unknown id throws lf(), while B() with no job returns null.
        /// </summary>
        private object GetJobById(string jobId)
        {
            lock (gate) {
            ExcelJob job = null;
            if (jobId == Resources.Messages.B()) job = LoadLatestJob();
            else {
                lock (excelJobsGate) excelJobs.TryGetValue(jobId, out job);
                if (job == null) { ExcelJob durable = LoadLatestJob(); if (durable != null && durable.id == jobId) job = durable; }
            }
            if (job == null)
            {
                if (jobId != Resources.Messages.B()) throw new Exception(Resources.Messages.lf());
                return null;
            }
            // mustReview is set when any stored issue asks for a camera check, or when some
            // failures were sent. For example, failed 3 with notSent 3 and no verifyCamera issue
            // gives false.
            lock (excelJobsGate) return new { id = job.id, state = job.state,
                message = job.state == Resources.Messages.lb() ? Resources.Messages.lH()
                    : job.state == Resources.Messages.lC() ? Resources.Messages.lg() : Resources.Messages.lG(),
                total = job.total, processed = job.processed, added = job.added,
                updated = job.updated, skipped = job.skipped, failed = job.failed, notSent = job.notSent,
                remaining = Math.Max(0, job.total - job.processed), scope = Resources.Messages.lh(),
                mustReview = job.issues.Any(item => item.verifyCamera) || job.failed > job.notSent,
                issues = job.issues.ToArray(), issueCount = job.issueCount, issuesTruncated = job.issueCount > job.issues.Count,
                plate = job.plate, error = job.error, inFlight = job.inFlight, writeDispatched = job.writeDispatched,
                startedUtc = job.startedUtc, updatedUtc = job.updatedUtc, finishedUtc = job.finishedUtc, lastSuccessfulPlate = job.lastSuccessfulPlate };
            }
        }

        /// <summary>
        /// Only the plate is trimmed and upper-cased. For example, camera c1 with plate " ab12 "
        /// gives c1 + ai() + "AB12".
        /// </summary>
        private static string BuildPlateKey(string cameraId, string plate)
        {
            return cameraId + Resources.Messages.ai() + plate.Trim().ToUpperInvariant();
        }

        private Dictionary<string, CameraInfo> ParkedVehicles()
        {
            return LoadExcelImports();
        }

        /// <summary>
        /// Copies owner details onto vehicles that have an imported row under the same camera and
        /// plate key, marking the phone source as lI(). Other vehicles stay unchanged.
        /// </summary>
        private void ApplyVehicleDetails(DeviceConfig camera, List<VehicleRecord> vehicles)
        {
            var imported = ParkedVehicles();
            foreach (VehicleRecord vehicle in vehicles)
            {
                CameraInfo row; if (imported.TryGetValue(BuildPlateKey(camera.id, vehicle.plate), out row)) { vehicle.name = row.name; vehicle.phone = row.phone; vehicle.phoneSource = Resources.Messages.lI(); vehicle.registrationLocation = row.location; }
            }
        }

        /// <summary>
        /// Plates are compared case-insensitively but without trimming. The id comes from a hash of
        /// the plate key, so the same row always gets the same id.
        /// </summary>
        private void AddMissingEntries(DeviceConfig camera, List<VehicleRecord> vehicles)
        {
            foreach (CameraInfo row in ParkedVehicles().Values.Where(candidate => candidate.cameraId == camera.id))
            {
                if (!vehicles.Any(vehicle => vehicle.plate.Equals(row.plate, StringComparison.OrdinalIgnoreCase)))
                {
                    vehicles.Add(new VehicleRecord { id = Resources.Messages.gg() + KeyDerivation.HashToken(BuildPlateKey(row.cameraId, row.plate)).Substring(0, 16), plate = row.plate, name = row.name, phone = row.phone, registrationLocation = row.location, list = row.list, start = row.start, end = row.end, status = Resources.Messages.gY(), raw = new Dictionary<string, object> { { Resources.Messages.HB(), true } } });
                }
            }
        }

        /// <summary>
        /// Every imported row for this camera ends up on exactly one record carrying its owner
        /// details and the lj() flag. Two existing records with the same plate abort the sync.
        /// </summary>
        private void SyncDocumentRecords(StorageModels.CaptureBatch document)
        {
            var byPlate = document.records.GroupBy(record => record.plate, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.ToList(), StringComparer.OrdinalIgnoreCase);
            foreach (CameraInfo row in ParkedVehicles().Values.Where(new DocumentCapture { doc = document }.MatchesSource))
            {
                List<StorageModels.VisitorRecord> matches; if (!byPlate.TryGetValue(row.plate, out matches)) matches = new List<StorageModels.VisitorRecord>();
                if (matches.Count > 1) throw new Exception(Resources.Messages.li() + row.plate + Resources.Messages.lJ());
                var record = matches.FirstOrDefault();
                if (record == null)
                {
                    record = new StorageModels.VisitorRecord { id = Resources.Messages.gg() + KeyDerivation.HashToken(BuildPlateKey(row.cameraId, row.plate)).Substring(0, 16), plate = row.plate, list = row.list, start = row.start, end = row.end, raw = new Dictionary<string, object> { { Resources.Messages.bA(), Resources.Messages.gg() + KeyDerivation.HashToken(BuildPlateKey(row.cameraId, row.plate)).Substring(0, 16) }, { Resources.Messages.bC(), row.plate }, { Resources.Messages.EL(), row.name }, { Resources.Messages.Cy(), row.start }, { Resources.Messages.CZ(), row.end }, { Resources.Messages.HB(), true } } };
                    // byPlate is updated so a later row with the same plate reuses this record
                    // instead of adding another. Clearing nativeFields marks the document as
                    // holding added records.
                    document.records.Add(record); byPlate[row.plate] = new List<StorageModels.VisitorRecord> { record }; document.nativeFields = false;
                }
                record.name = row.name; record.phone = row.phone; record.location = row.location; record.raw[Resources.Messages.lj()] = true;
            }
        }

        /// <summary>
        /// Acts only on status CS() with one of five actions, and only when the import state file
        /// exists.
        /// </summary>
        private void ApplyCameraEvent(ParkingEvent change)
        {
            if (change.status != Resources.Messages.CS() || !new[] { Resources.Messages.CP(), Resources.Messages.Cp(), Resources.Messages.CQ(), Resources.Messages.Cq(), Resources.Messages.CR() }.Contains(change.action) || !FileProtection.EncryptedFileExists(ExcelStateFile)) return;
            var imported = ParkedVehicles();
            bool removed = imported.Remove(BuildPlateKey(change.cameraId, change.plate));
            var after = change.after as Dictionary<string, object>;
            // Remove is placed before the || so it always runs. Both the old plate and the plate
            // after the change are dropped.
            if (after != null) removed = imported.Remove(BuildPlateKey(change.cameraId, GetString(after, Resources.Messages.bC()))) || removed;
            // The state file and the receipt report are rebuilt only when something was actually
            // removed.
            if (removed) { FileProtection.WriteEncryptedFile(ExcelStateFile, CreateSerializer().Serialize(imported)); CacheExcelImports(imported); }
        }

        /// <summary>
        /// Column 0 holds the plate, 1 the name, 5 the location, 6 the list, and 7 and 8 the start
        /// and end. Any bad row aborts the whole parse with its row number. The first data row is
        /// reported as 2.
        /// </summary>
        private List<CameraInfo> ParseParkingRows(Dictionary<string, object> request, out int duplicates)
        {
            duplicates = 0;
            byte[] workbook;
            try { workbook = Convert.FromBase64String(GetString(request, Resources.Messages.cm())); } catch { throw new Exception(Resources.Messages.lK()); }
            var rows = WorkbookFile.ReadRows(workbook);
            List<CameraInfo> result = new List<CameraInfo>();
            HashSet<string> seen = new HashSet<string>();
            int rowNumber = 1;
            foreach (string[] row in rows)
            {
                rowNumber++;
                DeviceConfig camera;
                // A camera id in the request applies to every row. Otherwise columns 3 and 4 (the
                // camera name and IP the export writes) must match exactly one camera, and column
                // 3, when not B(), must equal that camera's name.
                if (GetString(request, Resources.Messages.DR()) != Resources.Messages.B()) camera = FindCameraById(GetString(request, Resources.Messages.DR()));
                else
                {
                    var matches = cameras.Where(new ArgumentMatcher { Arguments = row }.MatchesArgs).ToList();
                    if (matches.Count != 1) throw new Exception(Resources.Messages.lk() + rowNumber + Resources.Messages.lL());
                    camera = matches[0];
                    if (row[3] != Resources.Messages.B() && !string.Equals(camera.name, row[3], StringComparison.OrdinalIgnoreCase)) throw new Exception(Resources.Messages.lk() + rowNumber + Resources.Messages.ll());
                }
                // Repeats of a camera and normalized plate are counted and skipped before
                // validation, so only the first occurrence is checked and kept.
                if (seen.Contains(BuildPlateKey(camera.id, row[0]))) { duplicates++; continue; }
                // The list is normalized to the canonical ak() or aL() spelling; anything else
                // becomes B() and fails validation.
                string list = string.Equals(row[6], Resources.Messages.ak(), StringComparison.OrdinalIgnoreCase) ? Resources.Messages.ak() : string.Equals(row[6], Resources.Messages.aL(), StringComparison.OrdinalIgnoreCase) ? Resources.Messages.aL() : Resources.Messages.B();
                DateTime start, end;
                // Plate and column 2 are limited to 31 UTF-8 bytes, so multibyte characters count
                // more than once. The name allows 128 characters and the location 160. The end
                // must be strictly after the start, and no cell may hold control characters.
                // TryParse uses the current culture.
                if (row[0] == Resources.Messages.B() || Encoding.UTF8.GetByteCount(row[0]) > 31 || row[1] == Resources.Messages.B() || row[1].Length > 128 || row[2] == Resources.Messages.B() || Encoding.UTF8.GetByteCount(row[2]) > 31 || row[5] == Resources.Messages.B() || row[5].Length > 160 || list == Resources.Messages.B() || !DateTime.TryParse(row[7], out start) || !DateTime.TryParse(row[8], out end) || end <= start || row.Any(HasControlCharacters)) throw new Exception(Resources.Messages.lk() + rowNumber + Resources.Messages.lM());
                seen.Add(BuildPlateKey(camera.id, row[0]));
                result.Add(new CameraInfo { cameraId = camera.id, plate = row[0], name = row[1], phone = row[2], location = row[5], list = list, start = start.ToString(Resources.Messages.Bp()), end = end.ToString(Resources.Messages.Bp()) });
            }
            return result;
        }

        /// <summary>
        /// Replaces a row's location with the raw backup value only when exactly one backed-up
        /// record shares its list and plate, and that record's resolved name equals the row's
        /// location.
        /// </summary>
        private void UseStoredLocations(List<CameraInfo> rows)
        {
            var resolver = new LocationResolver(LoadFolders(), null);
            var index = LoadBackupIndex();
            foreach (IGrouping<string, CameraInfo> group in rows.GroupBy(row => row.cameraId))
            {
                // Cameras without an entry in the backup index are left untouched.
                if (!index.entries.ContainsKey(group.Key)) continue; var groupLots = LoadBackupFile(group.Key).records.ToLookup(r => r.list + Resources.Messages.ai() + r.plate, StringComparer.OrdinalIgnoreCase);
                foreach (CameraInfo row in group)
                {
                    // Taking two is enough to tell a single match from an ambiguous one.
                    var lotMatches = groupLots[row.list + Resources.Messages.ai() + row.plate].Take(2).ToArray();
                    if (lotMatches.Length == 1 && row.location == resolver.ResolveName(lotMatches[0].location)) row.location = lotMatches[0].location;
                }
            }
        }
    }
}
