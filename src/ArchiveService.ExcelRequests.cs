/*
 * Serves permit-list requests chosen by the ending of the request path. It can export stored
 * camera rows to a workbook, plan and apply a spreadsheet import, plan a check of stored entries,
 * start the background job that writes those entries to cameras, or read a job's status. Plans sit
 * in excelPlans under a fresh GUID, tied to the requesting actor and valid for ten minutes. A plan
 * is removed as soon as it is accepted, so it runs only once. The job goes from
 * PendingVehicleUpdater into ProcessRows, which rechecks each row under gate and calls
 * ProcessVehicle to create or update the camera record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using App.Models;

namespace CameraArchive
{
    internal partial class ArchiveService : IDisposable
    {
        /// <summary>
        /// Branches are tested in order against the suffix of path, and an unmatched path throws. The
        /// OwnershipFilter built here carries the query, actor and service, and every branch reuses
        /// it to limit cameras and rows to what the actor owns.
        /// </summary>
        object HandleRequest(string path, Dictionary<string, object> request, string actor) {
            var owner = new OwnershipFilter { Properties = request, actor = actor, Service = this };
            // Export: each owner-matched camera that has an entry in the backup index adds its
            // stored rows as nine-column arrays. A LocationResolver over the loaded folders turns
            // each location id into a name. The result carries a timestamped file name, the
            // workbook as Base64 and the row count.
            if (path.EndsWith(Resources.Messages.lm())) {
                var locations = new LocationResolver(LoadFolders(), null);
                var records = new List<string[]>();
                // Cameras with no backup index entry are left out silently rather than reported.
                foreach (var camera in cameras.Where(owner.MatchesOwner)) if (LoadBackupIndex().entries.ContainsKey(camera.id)) foreach (var row in LoadBackupFile(camera.id).records) records.Add(new[] { row.plate, row.name, row.phone, camera.name, camera.ip, locations.ResolveName(row.location), row.list, row.start, row.end });
                return new EncodedFile<string, string, int>(Resources.Messages.lN() + DateTime.Now.ToString(Resources.Messages.ae()) + Resources.Messages.je(), Convert.ToBase64String(WorkbookFile.CreateWorkbook(records)), records.Count);
            } else if (path.EndsWith(Resources.Messages.ln())) {
                // ParseParkingRows also reports how many duplicate rows it dropped; that count is
                // kept on the plan so the apply step can report it.
                var rows = ParseParkingRows(request, out var skipped); var planId = Guid.NewGuid().ToString(Resources.Messages.af());
                excelPlans[planId] = new ExcelPlan { actor = actor, rows = rows, skippedDuplicates = skipped, expires = DateTime.UtcNow.AddMinutes(10) };
                foreach (var old in excelPlans.Where(IsExpiredPlan).Select(GetCacheKey).ToArray()) excelPlans.Remove(old);
                // The preview returns the plan id, the counts of accepted and skipped rows, and
                // each target camera name once, for confirmation before applying.
                return new SyncBatch<string, int, int, string[], string>(planId, rows.Count, skipped, rows.Select(FindCameraName).Distinct().ToArray(), Resources.Messages.lO());
            } else if (path.EndsWith(Resources.Messages.lo())) {
                // Apply refuses to run while any job is running, because it rewrites the same
                // stored ledger and backup files that jobs read.
                EnsureNoRunningJobs();
                // The confirmation value, plan id, actor and expiry must all match; any mismatch
                // gives the same error and leaves the plan in place.
                if (GetString(request, Resources.Messages.aC()) != Resources.Messages.ac() || !excelPlans.TryGetValue(GetString(request, Resources.Messages.CH()), out var plan) || plan.actor != actor || plan.expires < DateTime.UtcNow) throw new Exception(Resources.Messages.lP());
                // Removing the plan before any work makes it single-use, even if the import then
                // fails.
                excelPlans.Remove(GetString(request, Resources.Messages.CH()));
                // A full backup is captured and written encrypted into the backup folder before
                // anything changes; the failure path restores this same snapshot.
                var before = CaptureBackup(); FileProtection.WriteEncryptedFile(Path.Combine(ApplicationBackupFolder, Resources.Messages.lp() + DateTime.UtcNow.ToString(Resources.Messages.ae()) + Resources.Messages.aG()), CreateSerializer().Serialize(before));
                // Imported rows overwrite ledger entries with the same camera and plate key and
                // add the rest, so the size check counts the merged result. For example, a ledger
                // of 990 entries plus 20 rows, 5 of them already present, gives 1005; if that
                // exceeds MaxParkingIds, the import stops before any file is written.
                var ledger = ParkedVehicles(); UseStoredLocations(plan.rows); foreach (var row in plan.rows) ledger[BuildPlateKey(row.cameraId, row.plate)] = row; if (ledger.Count > MaxParkingIds) throw new Exception(Resources.Messages.lQ());
                // From here on, any exception restores the captured backup through ApplyBackup and
                // is rethrown, and backupWriting is cleared on every exit.
                int written = 0; try {
                    backupWriting = true; FileProtection.WriteEncryptedFile(ExcelStateFile, CreateSerializer().Serialize(ledger));
                    // Rows are applied one camera at a time. That camera's stored batch is loaded,
                    // or a new complete batch is made from the camera's details; the group's rows
                    // are matched into it, and the batch is saved before the next camera. written
                    // counts only rows for which AnyRecordMatches returned true, so it can be
                    // lower than the plan's row count.
                    foreach (var group in plan.rows.GroupBy(CameraIdOf)) {
                    var grouping = new JobGroup { Filter = owner };
                    var camera = FindCameraById(group.Key);
                    grouping.doc = LoadBackupIndex().entries.ContainsKey(camera.id) ? LoadBackupFile(camera.id) : new StorageModels.CaptureBatch { sourceId = camera.id, cameraName = camera.name, cameraIp = camera.ip, cameraLocation = camera.location, complete = true, nativeFields = false, capturedUtc = DateTime.UtcNow.ToString(Resources.Messages.p()) };
                    written += group.Count(grouping.AnyRecordMatches); SaveBackupFileLocked(grouping.doc);
                }
                } catch { ApplyBackup(before); throw; } finally { backupWriting = false; }
                // The history record is created and then marked with status CS(), and both calls
                // carry the plan's row count and the written count.
                var history = CreateHistoryRecord(actor, Resources.Messages.lq(), null, Resources.Messages.B(), Resources.Messages.B(), null, new ExistingRows<int, int>(plan.rows.Count, written), null, Resources.Messages.B(), Resources.Messages.B()); UpdateRecordStatus(history, Resources.Messages.CS(), new ExistingRows<int, int>(plan.rows.Count, written), Resources.Messages.B());
                // The final count re-reads the ledger, so it reflects the merged total rather than
                // just this import.
                return new ImportReport<int, int, int, int, string>(plan.rows.Count, plan.skippedDuplicates, written, ParkedVehicles().Count, Resources.Messages.lR());
            } else if (path.EndsWith(Resources.Messages.lr())) {
                // Check planning takes the owner's ledger rows and throws when there are none, so
                // no plan is ever stored empty.
                var rows = ParkedVehicles().Values.Where(owner.MatchesOwner).ToList();
                if (rows.Count == 0) throw new Exception(Resources.Messages.lS());
                var planId = Guid.NewGuid().ToString(Resources.Messages.af());
                // The plan stores a hash of the serialized rows next to them, with the same
                // ten-minute expiry as import plans.
                excelPlans[planId] = new ExcelPlan { actor = actor, rows = rows, digest = KeyDerivation.HashToken(CreateSerializer().Serialize(rows)), expires = DateTime.UtcNow.AddMinutes(10) };
                // The reply gives the plan id, the row count, how many rows HasInvalidPlate flags,
                // and each camera name once.
                return new ValidationBatch<string, int, int, string[]>(planId, rows.Count, rows.Count(HasInvalidPlate), rows.Select(ResolveCameraName).Distinct().ToArray());
            } else if (path.EndsWith(Resources.Messages.eE())) {
                // Job start: the updater receives the plan through the out argument below, then
                // the ledger, then the job, and finally runs on its own task.
                var updater = new PendingVehicleUpdater { Owner = owner };
                // This branch expects a different confirmation value from the import branch, so an
                // import confirmation cannot start a job; the other checks are the same as in
                // apply.
                if (GetString(request, Resources.Messages.aC()) != Resources.Messages.ls() || !excelPlans.TryGetValue(GetString(request, Resources.Messages.CH()), out updater.plan) || updater.plan.actor != actor || updater.plan.expires < DateTime.UtcNow) throw new Exception(Resources.Messages.lT());
                bool running;
                // excelJobs is read under excelJobsGate, but the throw happens after the lock is
                // released.
                lock (excelJobsGate)
                    running = excelJobs.Values.Any(IsRunning);
                if (running) throw new Exception(Resources.Messages.lt());
                // The plan rows are tested against the current ledger with ShouldKeep before the
                // plan is removed, so a rejected plan can be retried. Only after that is the plan
                // consumed and a backup exported.
                updater.pending = ParkedVehicles(); if (updater.plan.rows.Any(updater.ShouldKeep)) throw new Exception(Resources.Messages.lU()); excelPlans.Remove(GetString(request, Resources.Messages.CH())); ExportBackupJson();
                // The job is saved before the task starts, so a status request with the returned
                // id finds it at once.
                updater.job = new ExcelJob { id = Guid.NewGuid().ToString(Resources.Messages.af()), total = updater.plan.rows.Count }; PersistJob(updater.job);
                // The task is not awaited: the job id returns while Apply runs, and progress is
                // reported only through the saved job.
                Task.Run(() => updater.Apply());
                return new EntityKey<string>(updater.job.id);
            } else if (path.EndsWith(Resources.Messages.lu()))
                return GetJobById(GetString(request, Resources.Messages.aZ()));
            else
                throw new Exception(Resources.Messages.lV());
        }
        /// <summary>
        /// Returns Resources.Messages.B() when the plate passes; otherwise it returns the message
        /// for the first failed check. The checks run in this order: empty after trimming (null
        /// counts as empty), control characters, a backtick, then more than 31 bytes in UTF-8. For
        /// example, 31 ASCII characters pass, while 16 characters that each take two bytes make 32
        /// and fail.
        /// </summary>
        private string ValidatePlate(CameraInfo row) { var plate = (row.plate ?? Resources.Messages.B()).Trim(); if (plate.Length == 0) return Resources.Messages.lv(); if (plate.Any(char.IsControl)) return Resources.Messages.lW(); if (plate.IndexOf('`') >= 0) return Resources.Messages.lw(); if (Encoding.UTF8.GetByteCount(plate) > 31) return Resources.Messages.lX(); return Resources.Messages.B(); }
        // Detect a transport-confirmed WebException with an HTTP response only;
        // ambiguous connection, timeout and send failures propagate as write-unknown.
        private static bool IsRetryableError(Exception ex) { for (var cur = ex; cur != null; cur = cur.InnerException) { var web = cur as WebException; var response = web == null ? null : web.Response as HttpWebResponse; if (response != null && (response.StatusCode == HttpStatusCode.BadRequest || (int)response.StatusCode == 422)) return true; } return false; }
        /// <summary>
        /// Counts the row as skipped and processed and clears the in-flight flags under
        /// excelJobsGate. The issue names the camera, or uses its id when no camera matches;
        /// notSent sets verifyCamera and also picks the outcome message. The job is saved only
        /// after the lock is released.
        /// </summary>
        private void RecordSkip(ExcelJob job, CameraInfo vehicle, string reason, bool notSent) { var matcher = new VehicleCameraMatcher { vehicle = vehicle }; var camera = cameras.FirstOrDefault(matcher.MatchesVehicleCamera); lock (excelJobsGate) { job.inFlight = false; job.writeDispatched = false; job.skipped++; job.processed++; AppendIssue(job, new ExcelJobIssue { cameraId = matcher.vehicle.cameraId, camera = camera == null ? matcher.vehicle.cameraId : camera.name, plate = matcher.vehicle.plate, reason = reason, verifyCamera = notSent, outcome = notSent ? Resources.Messages.lY() : Resources.Messages.lx() }); } PersistJob(job); }
        /// <summary>
        /// Rows run one at a time, with a 20 ms pause after each. rowStarted, writeDispatched and
        /// capturedDuringWrite record how far the current row got, so an abort can say whether the
        /// camera may already hold the write. A bad plate or a rejected write only skips the row,
        /// while a stop request, a changed ledger entry or any other failure ends the whole job. At
        /// the end the state is Eb() when nothing was skipped, otherwise lc().
        /// </summary>
        private void ProcessRows(ExcelJob job, List<CameraInfo> rows, string actor) { var context = new RowProcessingContext { actor = actor, Service = this }; bool writeDispatched = false, rowStarted = false, capturedDuringWrite = false; try { foreach (var vehicle in rows) { var row = new RowContext { Context = context, Vehicle = vehicle }; rowStarted = false; capturedDuringWrite = false; if (stopped) throw new Exception(Resources.Messages.ly()); writeDispatched = false; rowStarted = true; lock (excelJobsGate) job.plate = row.Vehicle.plate; string reason = ValidatePlate(row.Vehicle); if (reason != Resources.Messages.B()) { RecordSkip(job, row.Vehicle, reason, false); Thread.Sleep(20); continue; }
                        // Under gate, the ledger is re-read and the row must still be present and
                        // equal by DraftsMatch; otherwise the job stops, so edits made after the
                        // plan was accepted are not overwritten. The job is marked in flight and
                        // saved before the write. In the finally block, ResetWriteBoundary reports
                        // whether the write reached the camera, and TakeDeferredImport hands back
                        // the snapshot to save later. The result of RunSync decides whether a
                        // successful write is counted as added or updated.
                        ExportHandle transit = null; Exception failure = null, logFailure = null; bool added = false; try { lock (gate) { var current = ParkedVehicles(); if (!current.ContainsKey(BuildPlateKey(row.Vehicle.cameraId, row.Vehicle.plate)) || !DraftsMatch(current[BuildPlateKey(row.Vehicle.cameraId, row.Vehicle.plate)], row.Vehicle)) throw new Exception(Resources.Messages.lZ()+row.Vehicle.plate+Resources.Messages.lz()); lock (excelJobsGate) { job.inFlight = true; job.writeDispatched = false; } PersistJob(job); BeginDeferredImport(); ArmWriteBoundary(job); try { added = RunWithImportedJob<bool>(job.id, row.RunSync); } catch (Exception ex) { failure = ex; } finally { writeDispatched = ResetWriteBoundary(); transit = TakeDeferredImport(out logFailure); } if (failure == null) { capturedDuringWrite = true; writeDispatched = false; lock (excelJobsGate) { job.inFlight = false; job.writeDispatched = false; job.processed++; if (added) job.added++; else job.updated++; job.lastSuccessfulPlate = row.Vehicle.plate; } PersistJob(job); } } } catch (Exception ex) { failure = ex; } 
                        // The snapshot is saved only after gate is released. If saving it or the
                        // deferred import failed, the message is stored as lastError in the backup
                        // index and the job stops.
                        if (transit != null) try { SerializeSnapshotGuarded(transit); } catch (Exception ex) { logFailure = ex; } if (logFailure != null) { lock (gate) { var status = LoadBackupIndex(); status.lastError = Resources.Messages.ci()+logFailure.Message; SaveBackupIndex(status); } throw new Exception(Resources.Messages.MA()+logFailure.Message); }
                        // Only a failure after the write was dispatched, with a 400 or 422
                        // response in its chain, becomes a skip marked for camera checking.
                        // Anything else goes to the catch, which marks the job failed. The catch
                        // counts the row as failed only if it started, was not yet counted and
                        // processed is below total, and also counts notSent when the write never
                        // left.
                        if (failure != null) { if (!writeDispatched || !IsRetryableError(failure)) throw failure; RecordSkip(job, row.Vehicle, failure.Message, true); writeDispatched = false; Thread.Sleep(20); }
                        else Thread.Sleep(20);
                    } lock (excelJobsGate) { job.state = job.skipped == 0 ? Resources.Messages.Eb() : Resources.Messages.lc(); job.finishedUtc = DateTime.UtcNow.ToString(Resources.Messages.p()); job.inFlight = false; } PersistJob(job); }
            catch (Exception ex) { lock (excelJobsGate) { job.state = Resources.Messages.lC(); job.error = ex.Message + (capturedDuringWrite ? Resources.Messages.Mc() : rowStarted ? writeDispatched ? Resources.Messages.Mb() + job.plate + Resources.Messages.MC() : Resources.Messages.Ma() + job.plate + Resources.Messages.MB() : Resources.Messages.B()) + Resources.Messages.MD(); if (rowStarted && !capturedDuringWrite && job.processed < job.total) { job.failed++; job.processed++; if (!writeDispatched) job.notSent++; AppendIssue(job, new ExcelJobIssue { plate = job.plate, reason = ex.Message, verifyCamera = writeDispatched, outcome = writeDispatched ? Resources.Messages.iM() : Resources.Messages.lF() }); } job.inFlight = false; job.writeDispatched = false; job.finishedUtc = DateTime.UtcNow.ToString(Resources.Messages.p()); } try { PersistJob(job); } catch (Exception ex2) { lock (excelJobsGate) { job.error += Resources.Messages.Md() + ex2.Message; } } } }
        /// <summary>
        /// Decides whether the camera already holds what the row asks for, and the plate must match
        /// exactly. For the same vendor only the name field is compared. Otherwise the field is
        /// Em() when it is present and equals the stored name, else EL(), and it is compared
        /// against the row name cut to 63 or 15 by TruncateUtf8Text. The phone is compared only
        /// when the camera record has that key.
        /// </summary>
        private bool MatchesExistingRecord(DeviceConfig camera, CameraInfo row, VehicleRecord record, Dictionary<string, object> details) {
            if (!string.Equals(GetString(details, Resources.Messages.bC()), row.plate, StringComparison.Ordinal)) return false; if (IsSameVendor(camera)) return GetString(details, Resources.Messages.EL()) == row.name;
            var existing = ParseParkingRecord(ToStringDictionary(details), record.list).name; var mode = GetString(details, Resources.Messages.Em()) != Resources.Messages.B() && existing == GetString(details, Resources.Messages.Em()) ? Resources.Messages.Em() : Resources.Messages.EL();
            return GetString(details, mode) == TruncateUtf8Text(row.name, mode == Resources.Messages.Em() ? 63 : 15) && (!details.ContainsKey(Resources.Messages.EI()) || GetString(details, Resources.Messages.EI()) == row.phone);
        }
        /// <summary>
        /// Changes nothing on the camera: it records a history entry for the unchanged record with
        /// the row's owner and phone, marks it CS(), and returns a success result holding the
        /// existing record. localOwner is set when the stored name differs from the row name, and
        /// localPhone is set when the camera is the same vendor or has no phone field.
        /// </summary>
        private object WriteCameraRecord(DeviceConfig camera, CameraInfo row, VehicleRecord record, Dictionary<string, object> existing, Dictionary<string, object> intended, string token) {
            var transit = CreateHistoryRecord(token, Resources.Messages.Cp(), camera, record.plate, record.list, existing, existing, null, Resources.Messages.B(), Resources.Messages.B());
            UpdateOwnerDetails(transit, intended, true); transit.localOwner = !string.Equals(ParseParkingRecord(ToStringDictionary(existing), record.list).name, row.name, StringComparison.Ordinal); transit.ownerName = row.name; transit.localPhone = IsSameVendor(camera) || !existing.ContainsKey(Resources.Messages.EI()); transit.phoneNumber = row.phone;
            if (IsSameVendor(camera)) transit.preservedRecord = existing; UpdateRecordStatus(transit, Resources.Messages.CS(), existing, Resources.Messages.B());
            return new PlateVerification<bool, Dictionary<string, object>, bool>(true, existing, true);
        }
        /// <summary>
        /// Finds the camera's records for this plate. In demo mode they come from samples, and for
        /// the same vendor from a direct query. Otherwise both lists are read with the query the
        /// camera's reader selects, and the results are filtered by the matcher. More than one
        /// match stops the row rather than choosing one.
        /// </summary>
        private bool ProcessVehicle(CameraInfo row, string actor) { var matcher = new PlateRecordMatcher { Vehicle = row, Service = this }; matcher.Camera = FindCameraById(matcher.Vehicle.cameraId); var camera = matcher.Camera; var rows = new List<VehicleRecord>(); if (demo) rows = samples[camera.id].Where(matcher.MatchesVehiclePlate).ToList(); else if (IsSameVendor(camera)) rows = QueryParkingRecords(camera, row.plate); else foreach (var list in new[] { Resources.Messages.ak(), Resources.Messages.aL() }) rows.AddRange((camera.reader == Resources.Messages.cs() ? QueryTrafficRecords(camera, list, row.plate) : ReadParkingRecords(camera, list, row.plate)).Where(matcher.MatchesPlateRecord));
            if (rows.Count > 1) throw new Exception(Resources.Messages.ME());
            // The request starts from the row's own values; when a record already exists, some of
            // them are replaced below.
            var request = matcher.Properties = new Dictionary<string, object> { { Resources.Messages.aZ(), camera.id }, { Resources.Messages.Bj(), row.plate }, { Resources.Messages.z(), row.name }, { Resources.Messages.DT(), row.phone }, { Resources.Messages.dn(), row.location }, { Resources.Messages.aC(), Resources.Messages.Cz() }, { Resources.Messages.dv(), Resources.Messages.B() }, { Resources.Messages.A(), Resources.Messages.B() }, { Resources.Messages.a(), Resources.Messages.b() }, { Resources.Messages.cc(), row.list }, { Resources.Messages.bs(), row.start }, { Resources.Messages.bT(), row.end } };
            // With no record, a create goes through ExecuteCheckedAction under a session for the
            // actor with a fixed role.
            object result; if (rows.Count == 0) result = ExecuteCheckedAction(Resources.Messages.dT(), request, new UserSession { username = actor, role = Resources.Messages.EQ() }, matcher.LoadRecord, true);
            else {
                var record = rows[0]; var existing = FetchRecordDetails(camera, record.list, record.id, record.plate);
                // A same-vendor record on the aL() list with both times blank has no window to
                // check. Every other existing record needs two parseable times with the end after
                // the start, or the row stops.
                bool noParkingWindow = IsSameVendor(camera) && record.list == Resources.Messages.aL() && string.IsNullOrWhiteSpace(record.start) && string.IsNullOrWhiteSpace(record.end);
                if (!noParkingWindow && (!DateTime.TryParse(record.start, out var start) || !DateTime.TryParse(record.end, out var end) || end <= start)) throw new Exception(Resources.Messages.Me());
                // The update keeps the camera's list, id, plate, start and end instead of the
                // row's, and carries the ComputeHash value of the existing record.
                request[Resources.Messages.cc()] = record.list; request[Resources.Messages.dV()] = record.list; request[Resources.Messages.DS()] = record.id; request[Resources.Messages.dU()] = record.plate; request[Resources.Messages.DV()] = ComputeHash(existing); request[Resources.Messages.dv()] = GetString(existing, Resources.Messages.dW()); request[Resources.Messages.bs()] = record.start; request[Resources.Messages.bT()] = record.end;
                // When the camera already matches, only history is written; otherwise
                // PrepareAndSubmitRecord performs the update.
                result = MatchesExistingRecord(camera, row, record, existing) ? WriteCameraRecord(camera, row, record, existing, request, actor) : PrepareAndSubmitRecord(camera, request, actor, false, true);
            }
            // The result is round-tripped through the serializer so that any result type can be
            // checked for an EA() entry equal to true. The method returns true only when no record
            // existed, which the caller counts as added rather than updated.
            var parsed = CreateSerializer().Deserialize<Dictionary<string, object>>(CreateSerializer().Serialize(result)); if (!parsed.ContainsKey(Resources.Messages.EA()) || !Equals(parsed[Resources.Messages.EA()], true)) throw new Exception(Resources.Messages.MF()); return rows.Count == 0;
        }
        private static string GetTime(ParkingEvent e) { return e.time; }
        private static bool HasPrice(ParkingEvent e) { return e.price.HasValue; }
        private static bool HasCompletedStatus(ParkingEvent e) { return e.status == Resources.Messages.CS(); }
        private static bool HasPriceSet(ParkingEvent e) { return e.price.HasValue; }
        private static bool IsDefaultCurrency(ParkingEvent e) { return e.currency == Resources.Messages.b(); }
        /// <summary>
        /// Reads Value, so it throws when price is unset; filter with HasPriceSet or HasPrice
        /// first.
        /// </summary>
        private static decimal GetPrice(ParkingEvent e) { return e.price.Value; }
        private static bool IsAlternateCurrency(ParkingEvent e) { return e.currency == Resources.Messages.C(); }
        private static decimal GetPriceValue(ParkingEvent e) { return e.price.Value; }
        private static bool HasAction(ParkingEvent e) { return e.action == Resources.Messages.CP(); }
        private bool FileExistsInDataDir(string name) { return FileProtection.EncryptedFileExists(Path.Combine(dataDir, name)); }
        /// <summary>
        /// Keeps only the file name from path, dropping any folder, and puts the prefix in front of
        /// it.
        /// </summary>
        private static string BuildBackupPath(string path) { return Resources.Messages.aN() + Path.GetFileName(path); }
        /// <summary>
        /// File.GetAttributes throws when the path does not exist, so callers must pass an existing
        /// path.
        /// </summary>
        private static bool IsReparsePoint(string path) { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
        private string DeserializeText(string path) { return CreateSerializer().Deserialize<string>(ReadArchiveJson(path)); }
        /// <summary>
        /// The copy is made by serializing and deserializing, so changing the dictionary leaves
        /// camera untouched. The aA() entry gets the decrypted secret, and ag() is overwritten.
        /// </summary>
        private Dictionary<string, object> ToCameraDictionary(DeviceConfig camera) { var result = CreateSerializer().Deserialize<Dictionary<string, object>>(CreateSerializer().Serialize(camera)); result[Resources.Messages.aA()] = DecryptSecret(camera); result[Resources.Messages.ag()] = Resources.Messages.B(); return result; }
        private static bool IsInvalidId(Dictionary<string, object> q) { return !Regex.IsMatch(GetString(q, Resources.Messages.aZ()), Resources.Messages.Bq()); }
        private static string GetIdValue(Dictionary<string, object> q) { return GetString(q, Resources.Messages.aZ()); }
        /// <summary>
        /// The key joins list, a separator and plate, so the same plate on two lists gives two
        /// different keys.
        /// </summary>
        private static string BuildPlateKey(StorageModels.VisitorRecord record) { return record.list + Resources.Messages.ai() + record.plate; }
        private static bool HasSingleEntry(IGrouping<string, StorageModels.VisitorRecord> group) { return group.Count() == 1; }
        private static string GetGroupKey(IGrouping<string, StorageModels.VisitorRecord> group) { return group.Key; }
        /// <summary>
        /// Single throws unless the group holds exactly one record, so use this only after
        /// HasSingleEntry.
        /// </summary>
        private static StorageModels.VisitorRecord GetSingleRecord(IGrouping<string, StorageModels.VisitorRecord> group) { return group.Single(); }
        /// <summary>
        /// Sample records whose id starts with gg() are excluded here and in IsAlternateSample.
        /// </summary>
        private static bool IsActiveSample(VehicleRecord record) { return record.list == Resources.Messages.ak() && !record.id.StartsWith(Resources.Messages.gg()); }
        private static bool IsAlternateSample(VehicleRecord record) { return record.list == Resources.Messages.aL() && !record.id.StartsWith(Resources.Messages.gg()); }
        /// <summary>
        /// Counts two bytes per UTF-16 code unit, so "ABC" gives 6. The long literal makes the
        /// multiplication run in long, so very long text cannot overflow int.
        /// </summary>
        private static long GetUtf16ByteCount(string text) { return text.Length * 2L; }
        private static string GetCameraId(DeviceConfig camera) { return camera.id; }
        /// <summary>
        /// Like FileExistsInDataDir, but always false for the name R().
        /// </summary>
        private bool FileExistsValid(string name) { return name != Resources.Messages.R() && FileProtection.EncryptedFileExists(Path.Combine(dataDir, name)); }
        private static string GetIdentity(string text) { return text; }
        private static bool IsNotBlank(string text) { return !string.IsNullOrWhiteSpace(text); }
        private static long GetLength(string text) { return text.Length; }
        private static bool IsSymlinkFile(string path) { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
        private string DeserializeValue(string path) { return CreateSerializer().Deserialize<string>(ReadArchiveJson(path)); }
        private static string GetPairKey(KeyValuePair<string, string> pair) { return pair.Key; }
        private static string GetDeserializedValue(KeyValuePair<string, string> pair) { return CreateSerializer().Deserialize<string>(pair.Value); }
        private static long GetCameraJsonLength(CachedCameraJson item) { return item.text.Length; }
        private static long GetArchiveJsonLength(ArchiveSnapshot item) { return item.text.Length; }
        /// <summary>
        /// A copy made through the serializer, so edits to the clone leave the original camera
        /// unchanged.
        /// </summary>
        private static DeviceConfig CloneCamera(DeviceConfig camera) { return CreateSerializer().Deserialize<DeviceConfig>(CreateSerializer().Serialize(camera)); }
        private static DateTime GetCreatedAt(ArchiveAvailabilityJob job) { return job.createdUtc; }
        private static DateTime GetCreatedAtValue(ArchiveAvailabilityJob job) { return job.createdUtc; }
        /// <summary>
        /// True for any status other than Ba().
        /// </summary>
        private static bool IsStatusSet(ArchiveDay day) { return day.status != Resources.Messages.Ba(); }
    }
}
