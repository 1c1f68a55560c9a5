/*
 * Serves paged searches of camera records from shared snapshot jobs, and reads and writes
 * encrypted backups of each camera's registration lists. Snapshots live in archiveSnapshots and
 * are guarded by ArchiveJobsGate. BuildSnapshotView reuses or creates a snapshot keyed by a hash
 * of the query and returns up to 50 rows from an offset. RunLocalSnapshotJob and RunSnapshotJob
 * fill snapshots in the background, checking IsSnapshotCurrent under the lock before and after
 * their unlocked work. ExportCameraRecords builds a backup batch; WriteBackupFile validates it by
 * parsing it back, keeps a recovery copy when a non-empty list would become empty, and then
 * updates the encrypted backup index.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using Resources;

namespace CameraArchive
{
    internal partial class ArchiveService : IDisposable
    {
        private void RunLocalSnapshotJob(ArchiveSnapshotJob snapshot)
        {
            CameraRangeResult result = null;
            string rowsHash = null;
            bool needsFetch = false;
            DateTime? cameraClock = null;
            FetchResult fetched = null;
            try
            {
                // This check runs before the slow collection so that a snapshot already cancelled
                // or superseded does no work. The lock is released during CollectRows so other
                // requests are not blocked.
                lock (ArchiveJobsGate)
                    if (!IsSnapshotCurrent(snapshot)) return;
                result = CollectRows(snapshot.camera, snapshot.source, snapshot.start, snapshot.end, snapshot.plate);
                rowsHash = ComputeRowsHash(result.rows);
                needsFetch = NeedsCameraFetch(result, snapshot.start, snapshot.end, snapshot.refresh);
                cameraClock = GetCameraClock(result);
                // coverageComplete is true only when subtracting the covered windows from the
                // second-truncated range leaves nothing. mutableRange is true when the camera
                // clock is unknown or the range ends no earlier than 10 minutes before that clock.
                // For example, with a clock of 12:00, an end of 11:55 is at or after 11:50, so the
                // range is mutable.
                fetched = new FetchResult
                {
                    rows = result.rows,
                    storedRecords = result.rows.Count,
                    coverageComplete = SubtractWindows(TruncateToSecond(snapshot.start), TruncateToSecond(snapshot.end), result.coverage).Count == 0,
                    mutableRange = !cameraClock.HasValue || snapshot.end >= cameraClock.Value.AddMinutes(-10),
                    storedOnly = needsFetch
                };
                lock (ArchiveJobsGate)
                {
                    // This re-check is needed because the snapshot may have been cancelled or
                    // replaced while the lock was released.
                    if (!IsSnapshotCurrent(snapshot)) return;
                    snapshot.preparedLocal = result;
                    snapshot.localComplete = true;
                    // Rows are taken from the local result only if nothing has been shown yet. A
                    // snapshot that BuildSnapshotView seeded from a recent one keeps those rows
                    // here.
                    if (!snapshot.cachedReady)
                    {
                        snapshot.rows = result.rows;
                        snapshot.rowsHash = rowsHash;
                        snapshot.cachedReady = true;
                        // A cold cache means nothing was stored locally for this query: no covered
                        // windows and no rows.
                        snapshot.coldCache = result.coverage.Count == 0 && result.rows.Count == 0;
                        CopySnapshotResult(snapshot, fetched);
                    }
                    // CompleteSnapshot is called here only when NeedsCameraFetch returned false;
                    // otherwise this job leaves the snapshot incomplete.
                    if (!needsFetch) CompleteSnapshot(snapshot, fetched, rowsHash);
                }
            }
            catch (Exception ex) { lock (ArchiveJobsGate) if (IsSnapshotCurrent(snapshot)) { snapshot.error = ex.Message; snapshot.complete = true; snapshot.finishedUtc = DateTime.UtcNow; snapshot.preparedLocal = null; } }
            finally { lock (ArchiveJobsGate) { snapshot.localRunning = false; archiveSnapshotLocalActive--; RemoveStaleSnapshots(); StartPendingSnapshots(); StartPendingJobs(); } }
        }
        private void RunSnapshotJob(ArchiveSnapshotJob snapshot)
        {
            try
            {
                lock (ArchiveJobsGate)
                    if (!IsSnapshotCurrent(snapshot)) return;
                // The fetch and hash run outside the lock. Only storing the result into the
                // snapshot is serialized.
                FetchResult fetched = RunSnapshotFetch(snapshot);
                string rowsHash = ComputeRowsHash(fetched.rows);
                lock (ArchiveJobsGate) CompleteSnapshot(snapshot, fetched, rowsHash);
            }
            catch (Exception ex) { lock (ArchiveJobsGate) if (IsSnapshotCurrent(snapshot)) { snapshot.error = ex.Message; snapshot.complete = true; snapshot.finishedUtc = DateTime.UtcNow; snapshot.lastUsedUtc = DateTime.UtcNow; snapshot.preparedLocal = null; } }
            finally
            { ExitNativeLease(); lock (ArchiveJobsGate) { snapshot.running = false; archiveSnapshotActive--; archiveSnapshotBusyCameras.Remove(snapshot.camera.id); RemoveStaleSnapshots(); StartPendingSnapshots(); StartPendingJobs(); } }
        }
        private object BuildSnapshotView(DeviceConfig camera, Dictionary<string, object> request)
        {
            lock (ArchiveJobsGate)
            {
                // Requests are refused once the service has stopped, so no new snapshot is created
                // during shutdown.
                if (stopped) throw new Exception(Messages.Bi());
                // Both bounds must parse and end must not precede start; a range with equal bounds
                // is accepted.
                DateTime start, end; if (!DateTime.TryParse(GetString(request, Messages.bs()), out start) || !DateTime.TryParse(GetString(request, Messages.bT()), out end) || end < start) throw new Exception(Messages.bv());
                // A range may span at most 31 days. For example, the 1st to the 2nd of the
                // following month at the same time fails if that is more than 31 days apart.
                if (end - start > TimeSpan.FromDays(31)) throw new Exception(Messages.bW());
                // The Messages.B() source value is mapped to Messages.BI(), and only Messages.BI()
                // or Messages.Bs() pass.
                string source = GetString(request, Messages.bw()); if (source == Messages.B()) source = Messages.BI(); if (source != Messages.BI() && source != Messages.Bs()) throw new Exception(Messages.bX()); string plate = GetString(request, Messages.Bj()).Trim();
                // The byte limit is 32 UTF-8 bytes for same-vendor cameras and 31 for others. A
                // 32-character ASCII plate therefore passes only for same-vendor cameras, and
                // multi-byte characters use up the limit faster.
                if (Encoding.UTF8.GetByteCount(plate) > (IsSameVendor(camera) ? 32 : 31) || plate.Any(char.IsControl)) throw new Exception(Messages.BK());
                int offset = GetInt(request, Messages.K(), 0); if (offset < 0 || offset > MaxParkingIds) throw new Exception(Messages.bx());
                RemoveStaleSnapshots();
                // The key hashes camera identity, source, formatted bounds and plate, so identical
                // queries map to the same snapshot. Refresh matches Messages.Bl()
                // case-insensitively.
                string identity = ComputeCacheKey(camera); string key = ComputeHash(new Dictionary<string, object> { { Messages.Bk(), identity }, { Messages.bw(), source }, { Messages.bs(), start.ToString(Messages.p()) }, { Messages.bT(), end.ToString(Messages.p()) }, { Messages.Bj(), plate } }); string sourceId = GetString(request, Messages.bY()); bool refresh = string.Equals(GetString(request, Messages.BL()), Messages.Bl(), StringComparison.OrdinalIgnoreCase); ArchiveSnapshotJob snapshot = null;
                if (sourceId != Messages.B())
                {
                    // A caller that names a snapshot must match its key exactly and cannot combine
                    // that with refresh. Paging through an existing snapshot never starts a new
                    // load.
                    if (refresh || !archiveSnapshots.TryGetValue(sourceId, out snapshot) || snapshot.key != key || !IsSnapshotCurrent(snapshot)) throw new Exception(Messages.by());
                }
                else
                {
                    ArchiveSnapshotJob[] matches = archiveSnapshots.Values.Where(item => item.key == key && IsSnapshotCurrent(item)).ToArray();
                    snapshot = matches.FirstOrDefault(item => item.cachedReady);
                    // The reuse candidate is the most recently finished snapshot that is complete,
                    // cold and mutable.
                    ArchiveSnapshotJob recent = matches.Where(item => item.coldCache && item.complete && item.mutableRange).OrderByDescending(item => item.finishedUtc).FirstOrDefault();
                    // A failed recent snapshot is reused only within 3 seconds and a successful
                    // one within 30 seconds. This holds back rapid retries without hiding newer
                    // data for long.
                    if (snapshot == null && recent != null && !refresh && (recent.error != Messages.B() ? DateTime.UtcNow - recent.finishedUtc < TimeSpan.FromSeconds(3) : !recent.mutableRange || DateTime.UtcNow - recent.finishedUtc <= TimeSpan.FromSeconds(30))) snapshot = recent;
                    if (snapshot == null)
                    {
                        // Before creating a snapshot, the oldest running ones are cancelled and
                        // removed until at most 9 remain counted. With 11 entries, up to 2 running
                        // ones are evicted.
                        foreach (ArchiveSnapshotJob stale in archiveSnapshots.Values.Where(item => item.running || item.localRunning).OrderBy(item => item.startedUtc).Take(Math.Max(0, archiveSnapshots.Count - 9)).ToArray()) { CancelSnapshot(stale); archiveSnapshots.Remove(stale.id); }
                        // If non-running snapshots still keep the count at 12 or more, the request
                        // is rejected instead of growing the table.
                        if (archiveSnapshots.Count >= 12) throw new Exception(Messages.bZ());
                        // The camera is copied by a serializer round trip so later edits to the
                        // caller's config do not reach the background job. The local epoch is
                        // captured at creation time.
                        snapshot = new ArchiveSnapshotJob { id = Guid.NewGuid().ToString(Messages.af()), key = key, identity = identity, source = source, plate = plate, camera = CreateSerializer().Deserialize<DeviceConfig>(CreateSerializer().Serialize(camera)), start = start, end = end, refresh = refresh, localEpoch = Interlocked.Read(ref archiveLocalEpoch) };
                        // Seeding from the recent cold snapshot lets the first page be served at
                        // once, marked as stored-only, while the new snapshot loads.
                        if (recent != null && recent.rows != null)
                        {
                            snapshot.rows = recent.rows; snapshot.rowsHash = recent.rowsHash; snapshot.cachedReady = true; snapshot.coldCache = recent.coldCache;
                            snapshot.storedOnly = true; snapshot.coverageComplete = recent.coverageComplete; snapshot.mutableRange = recent.mutableRange;
                            snapshot.storedRecords = recent.rows.Count; snapshot.archiveStorage = Messages.bO();
                        }
                        archiveSnapshots.Add(snapshot.id, snapshot);
                    }
                }
                // StartPendingSnapshots gives the new snapshot a chance to start. An error is
                // thrown only when there are no rows to fall back on.
                snapshot.lastUsedUtc = DateTime.UtcNow; StartPendingSnapshots(); if (snapshot.error != Messages.B() && !snapshot.cachedReady) throw new Exception(snapshot.error);
                bool loading = !snapshot.cachedReady;
                // Each returned row is a new dictionary, so callers cannot change cached rows.
                // With 120 rows and offset 100, 20 rows are returned and hasMore is false.
                var rows = !loading ? snapshot.rows.Skip(offset).Take(50).Select(row => new Dictionary<string, string>(row)).ToArray() : new Dictionary<string, string>[0];
                int? total = !loading ? (int?)snapshot.rows.Count : null;
                ArchiveSnapshotJob replacement = null;
                // A replacement is offered only when it exists, has rows ready and is still
                // current.
                if (snapshot.replacementId != Messages.B() && archiveSnapshots.TryGetValue(snapshot.replacementId, out replacement) && (!replacement.cachedReady || !IsSnapshotCurrent(replacement))) replacement = null;
                // total is read only when not loading, which keeps the hasMore expression from
                // dereferencing a null total.
                return new { sourceId = snapshot.id, streamId = snapshot.id, ready = snapshot.cachedReady, pending = snapshot.cachedReady && !snapshot.complete, complete = snapshot.complete, cold = snapshot.coldCache, replacementId = replacement == null ? Messages.B() : replacement.id, replacementTotal = replacement?.rows.Count, error = snapshot.cachedReady ? snapshot.error : Messages.B(), loading = loading, total = total, rows = rows, offset = offset, hasMore = !loading && offset + rows.Length < total.Value, scanned = snapshot.scanned, matched = snapshot.matched, stage = snapshot.loadingStage, stored = snapshot.storedRecords, ranges = snapshot.fetchedRanges, storage = snapshot.archiveStorage, storageWarning = snapshot.storageWarning, coverageComplete = snapshot.coverageComplete, storedOnly = snapshot.storedOnly, ttl = 600, cameraName = camera.name, cameraLocation = camera.location, source_name = IsSameVendor(camera) ? Messages.Ca() : source == Messages.Bs() ? Messages.CA() : Messages.bz(), source_data = Messages.CB() };
            }
        }
        private bool TryGetCachedRows(DeviceConfig camera, DateTime start, DateTime end, string plate, out List<Dictionary<string, string>> rows)
        {
            // This takes the first non-cold Messages.Bc() snapshot for the camera whose range
            // covers the request. Plates match case-insensitively, or either side may be
            // Messages.H(). The shared rows list is returned, not a copy, and its lastUsedUtc is
            // refreshed.
            lock (ArchiveJobsGate) { DateTime now = DateTime.UtcNow; ArchiveSnapshotJob cached = archiveSnapshots.Values.FirstOrDefault(item => item.camera.id == camera.id && item.source == Messages.Bc() && item.start <= start && item.end >= end && (string.Equals(item.plate, plate, StringComparison.OrdinalIgnoreCase) || string.Equals(item.plate, Messages.H(), StringComparison.OrdinalIgnoreCase) || string.Equals(plate, Messages.H(), StringComparison.OrdinalIgnoreCase)) && !item.coldCache); rows = null; if (cached == null) return false; cached.lastUsedUtc = now; rows = cached.rows; return true; }
        }
        private void ReleaseSnapshots(string id)
        {
            // Matching snapshots and availability jobs are cancelled in place. Removing them is
            // left to RemoveStaleSnapshots.
            lock (ArchiveJobsGate)
            {
                foreach (ArchiveSnapshotJob snapshot in archiveSnapshots.Values.Where(item => item.id == id))
                    CancelSnapshot(snapshot);
                foreach (ArchiveAvailabilityJob job in archiveAvailabilityJobs.Values.Where(item => item.id == id))
                    CancelAvailabilityJob(job, Messages.Cb());
                RemoveStaleSnapshots();
            }
        }
        private string BackupFolder { get { return Path.Combine(dataDir, Messages.CC()); } }
        private string BackupSettingsFile { get { return Path.Combine(dataDir, Messages.Cc()); } }
        /// <summary>
        /// A missing index file yields a fresh SyncState, so first use needs no setup.
        /// </summary>
        private StorageModels.SyncState LoadBackupIndex() { return FileProtection.EncryptedFileExists(BackupSettingsFile) ? CreateSerializer().Deserialize<StorageModels.SyncState>(FileProtection.ReadEncryptedFile(BackupSettingsFile)) : new StorageModels.SyncState(); }
        private void SaveBackupIndex(StorageModels.SyncState index) { FileProtection.WriteEncryptedFile(BackupSettingsFile, CreateSerializer().Serialize(index)); }
        /// <summary>
        /// The name is sanitised, trimmed of spaces and dots, replaced by Messages.Cd() if empty,
        /// and cut to 60 characters. Then a separator, the sanitised address and Messages.Ce() are
        /// appended.
        /// </summary>
        private static string BuildArchiveFileName(string name, string address) { var baseName = Regex.Replace(name ?? Messages.B(), Messages.CD(), Messages.bI()).Trim(' ', '.'); if (baseName == Messages.B()) baseName = Messages.Cd(); if (baseName.Length > 60) baseName = baseName.Substring(0, 60); return baseName + Messages.bI() + Regex.Replace(address ?? Messages.B(), Messages.CE(), Messages.bI()) + Messages.Ce(); }
        /// <summary>
        /// The id must match the Messages.Bq() pattern, and the file name must be a bare name with
        /// no invalid characters. This keeps the combined path inside the id's backup folder.
        /// </summary>
        private string GetBackupFilePath(string sourceId, string fileName) { if (!Regex.IsMatch(sourceId ?? Messages.B(), Messages.Bq()) || Path.GetFileName(fileName) != fileName || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new Exception(Messages.CF()); return Path.Combine(BackupFolder, sourceId, fileName); }
        /// <summary>
        /// An id ending in Messages.Cf() selects the entry's recovery file. The last 9 characters
        /// are removed before the index lookup.
        /// </summary>
        private StorageModels.CaptureBatch LoadBackupFile(string id) { var recovery = id.EndsWith(Messages.Cf(), StringComparison.Ordinal); if (recovery) id = id.Substring(0, id.Length - 9); var index = LoadBackupIndex(); StorageModels.SourceStatus entry; if (!index.entries.TryGetValue(id, out entry)) throw new Exception(Messages.CG()); return ParseBackupFile(FileProtection.ReadEncryptedFile(GetBackupFilePath(id, recovery ? entry.recoveryFile : entry.file))); }
        /// <summary>
        /// Keys containing any excluded fragment, case-insensitively, are dropped, and nested
        /// dictionaries are filtered recursively. Values held in lists are copied without
        /// filtering.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, object> RemoveExcludedFields(System.Collections.Generic.Dictionary<string, object> source) { var result = new System.Collections.Generic.Dictionary<string, object>(); foreach (var pair in source) { if (new[] { Messages.aA(), Messages.ag(), Messages.Cg(), Messages.CH(), Messages.Ch() }.Any(excluded => pair.Key.IndexOf(excluded, StringComparison.OrdinalIgnoreCase) >= 0)) continue; var nested = pair.Value as System.Collections.Generic.Dictionary<string, object>; result[pair.Key] = nested != null ? RemoveExcludedFields(nested) : pair.Value; } return result; }
        /// <summary>
        /// The raw data is copied by a serializer round trip before filtering, so the vehicle's own
        /// dictionary is left unchanged. A null location or registeredAt becomes Messages.B().
        /// </summary>
        private static StorageModels.VisitorRecord ToBackupRecord(VehicleRecord vehicle) { return new StorageModels.VisitorRecord { id = vehicle.id, plate = vehicle.plate, name = vehicle.name, phone = vehicle.phone, location = vehicle.registrationLocation ?? Messages.B(), registeredAt = vehicle.registeredAt ?? Messages.B(), list = vehicle.list, start = vehicle.start, end = vehicle.end, raw = RemoveExcludedFields(CreateSerializer().Deserialize<System.Collections.Generic.Dictionary<string, object>>(CreateSerializer().Serialize(vehicle.raw))) }; }
        private StorageModels.CaptureBatch ExportCameraRecords(DeviceConfig camera)
        {
            List<VehicleRecord> records = new List<VehicleRecord>(); bool nativeFields = true;
            // Demo mode and same-vendor cameras read stored records. Other cameras are queried
            // over the API for both lists.
            if (demo || IsSameVendor(camera)) records = ReadRecords(camera);
            else
            {
                try { using (ApiClient client = new ApiClient(camera, DecryptSecret(camera))) foreach (string list in new[] { Messages.ak(), Messages.aL() }) foreach (System.Collections.Generic.Dictionary<string, object> item in client.ListItems(ResolveListKey(list))) { VehicleRecord record = ParseParkingRecord(ToStringDictionary(item), list); record.raw = item; records.Add(record); } this.ApplyRegistrations(camera, records); }
                catch { nativeFields = false; var fallback = ReadRecords(camera); if (records.Count > 0 && !records.All(record => fallback.Any(known => known.id == record.id && known.list == record.list))) throw new Exception(Messages.CI()); records = fallback; }
            }
            // The batch is marked complete, which both WriteBackupFile and ParseBackupFile
            // require.
            return new StorageModels.CaptureBatch { sourceId = camera.id, cameraName = camera.name, cameraIp = camera.ip, cameraLocation = camera.location, capturedUtc = DateTime.UtcNow.ToString(Messages.p()), complete = true, capacityBaseline = true, capacityIdentity = CameraCapacityIdentity(camera), nativeFields = nativeFields, records = records.Select(ToBackupRecord).ToList() };
        }
        private object BuildApplicationState() { return new { applicationSettings = LoadLogoSettings(), theme = LoadLicense(), fireLanguageSetting = LoadCapacityStore(), accounts = accounts.GetUserDetails(), arkerSettings = ListCameraSummaries() }; }
        /// <summary>
        /// Files are read in ordinal name order and filtered to this camera's non-imported events.
        /// Duplicates by HasPrice keep the first seen. The newest 5000 are kept and returned
        /// oldest first.
        /// </summary>
        private object LoadHistoryEntries(string cameraId) { var events = new List<ParkingEvent>(); if (Directory.Exists(HistoryFolder)) foreach (var file in Directory.GetFiles(HistoryFolder, Messages.N()).OrderBy(path => Path.GetFileName(path), StringComparer.Ordinal)) foreach (var item in LoadHistoryFileEvents(file)) if (item.cameraId == cameraId && !IsImportedRecord(item)) events.Add(item); return events.GroupBy(item => HasPrice(item)).Select(group => group.First()).OrderByDescending(item => GetTime(item)).Take(5000).Reverse().ToArray(); }
        /// <summary>
        /// Holding gate serialises backup writes, so index reads and writes from two saves cannot
        /// interleave.
        /// </summary>
        private void SaveBackupFileLocked(StorageModels.CaptureBatch backup) { lock (gate) WriteBackupFile(backup); }
        private void WriteBackupFile(StorageModels.CaptureBatch backup)
        {
            // Document records are synchronised before the completeness check, so that check sees
            // the final batch.
            SyncDocumentRecords(backup);
            if (!backup.complete) throw new Exception(Messages.Ci());
            // The application state is attached to every backup and history is cleared, so history
            // is never saved in the file.
            backup.savedUtc = DateTime.UtcNow.ToString(Messages.p()); backup.applicationSettings = BuildApplicationState(); backup.history = null;
            string fileName = BuildArchiveFileName(backup.cameraName, backup.cameraIp), json = CreateSerializer().Serialize(backup);
            // The limit is 24 << 20 = 25,165,824 bytes of UTF-8, the same limit ParseBackupFile
            // enforces.
            if (Encoding.UTF8.GetByteCount(json) > 24 << 20) throw new Exception(Messages.CJ());
            // Parsing the serialised JSON with the reader's own validator means a batch that could
            // not be loaded back is never written.
            ParseBackupFile(json);
            var index = LoadBackupIndex(); StorageModels.SourceStatus previous; index.entries.TryGetValue(backup.sourceId, out previous);
            string recoveryFile = previous == null ? Messages.B() : previous.recoveryFile;
            // When a list that had records would be saved empty, the previous file is copied first
            // to a timestamped recovery name. Otherwise the earlier recovery file name is carried
            // forward.
            if (previous != null && previous.count > 0 && backup.records.Count == 0) { recoveryFile = Path.GetFileNameWithoutExtension(previous.file) + Messages.Cj() + DateTime.UtcNow.ToString(Messages.CK()) + Messages.aG(); FileProtection.WriteEncryptedFile(GetBackupFilePath(backup.sourceId, recoveryFile), FileProtection.ReadEncryptedFile(GetBackupFilePath(backup.sourceId, previous.file))); }
            // The backup is written before the index is updated. lastError is rebuilt to join the
            // names of every entry saved without native fields.
            FileProtection.WriteEncryptedFile(GetBackupFilePath(backup.sourceId, fileName), json); CacheCameraJson(GetBackupFilePath(backup.sourceId, fileName), json); index.entries[backup.sourceId] = new StorageModels.SourceStatus { id = backup.sourceId, name = backup.cameraName, ip = backup.cameraIp, file = fileName, count = backup.records.Count, capturedUtc = backup.capturedUtc, savedUtc = backup.savedUtc, recoveryFile = recoveryFile, nativeFields = backup.nativeFields }; index.lastError = string.Join(Messages.P(), index.entries.Values.Where(entry => !entry.nativeFields).Select(entry => entry.name).ToArray()); SaveBackupIndex(index);
        }
        private StorageModels.CaptureBatch ParseBackupFile(string json)
        {
            // Null or oversized input is rejected before deserialising. Any serializer failure is
            // turned into one fixed error.
            if (json == null || Encoding.UTF8.GetByteCount(json) > 24 << 20) throw new Exception(Messages.Ck());
            StorageModels.CaptureBatch backup; try { backup = CreateSerializer().Deserialize<StorageModels.CaptureBatch>(json); } catch { throw new Exception(Messages.CL()); }
            // Product, kind, format 1, completeness, record count up to MaxParkingIds and a camera
            // name of at most 80 non-control characters are all required.
            if (backup == null || backup.product != Messages.T() || backup.kind != Messages.Cl() || backup.format != 1 || !backup.complete || backup.records == null || backup.records.Count > MaxParkingIds || string.IsNullOrWhiteSpace(backup.cameraName) || backup.cameraName.Length > 80 || backup.cameraName.Any(char.IsControl)) throw new Exception(Messages.CM());
            IPAddress address; if (!IPAddress.TryParse(backup.cameraIp, out address)) throw new Exception(Messages.Cm());
            // Each record needs every text field present and within its length limit, one of the
            // two known lists, and raw data whose Messages.bC() value equals the plate exactly.
            foreach (StorageModels.VisitorRecord record in backup.records) { if (record == null || record.plate == null || record.plate.Length > 256 || record.name == null || record.name.Length > 4096 || record.phone == null || record.phone.Length > 1024 || record.location == null || record.location.Length > 4096 || record.start == null || record.start.Length > 256 || record.end == null || record.end.Length > 256 || ((record.list != Messages.ak() && record.list != Messages.aL()) || record.raw == null)) throw new Exception(Messages.CN()); if (GetString(record.raw, Messages.bC()) != record.plate) throw new Exception(Messages.Cn()); }
            return backup;
        }
        /// <summary>
        /// This applies stricter limits than parsing: a non-blank plate of at most 31 UTF-8 bytes,
        /// shorter name, phone and location, no control characters, and dates that parse with end
        /// after start.
        /// </summary>
        private void ValidateBackupRecords(StorageModels.CaptureBatch backup) { foreach (StorageModels.VisitorRecord record in backup.records) { DateTime start, end; if (string.IsNullOrWhiteSpace(record.plate) || Encoding.UTF8.GetByteCount(record.plate) > 31 || record.plate.Any(char.IsControl) || record.name.Any(char.IsControl) || record.phone.Any(char.IsControl) || record.name.Length > 128 || record.phone.Length > 64 || record.location.Length > 160 || !DateTime.TryParse(record.start, out start) || !DateTime.TryParse(record.end, out end) || end <= start) throw new Exception(Messages.CO()); } }
        private object BuildBackupStatus()
        {
            var index = LoadBackupIndex();
            // recoveryId appends Messages.Cf() to the entry id, which is the suffix LoadBackupFile
            // uses to select the recovery copy.
            return new { automatic = index.automatic, lastError = index.lastError, folder = ApplicationBackupFolder, archives = ParkedVehicles().Count, archiveSource = GetJobById(Messages.B()), lastBackups = index.entries.Values.OrderBy(entry => entry.name).Select(entry => new { id = entry.id, name = entry.name, ip = entry.ip, file = entry.file, count = entry.count, capturedUtc = entry.capturedUtc, savedUtc = entry.savedUtc, recoverable = !string.IsNullOrEmpty(entry.recoveryFile), recoveryFile = entry.recoveryFile, recoveryId = entry.id + Messages.Cf(), nativeFields = entry.nativeFields }).ToArray(), cameras = cameras.Select(item => new { id = item.id, name = item.name, ip = item.ip }).ToArray() };
        }
    }
}
