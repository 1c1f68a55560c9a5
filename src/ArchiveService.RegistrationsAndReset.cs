/*
 * Rebuilds each camera's plate registrations from the history files, caches them, and applies them
 * to vehicle lists. It also resets the application's data and routes camera record queries.
 * LoadRegistrations takes the gate lock and lists the history files in order. It returns a cached
 * view whose identity still matches that list; otherwise it replays the history through
 * BuildRegistrations. FindPreservedRecord and ApplyRegistrations both read through
 * LoadRegistrations. ResetApplication takes gate, the native archive pause, ArchiveLocalStoreGate
 * and cloudCycleGate in that order, stages existing entries aside, writes fresh account and cloud
 * option files, and moves everything back if a step fails before commit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Resources;

namespace CameraArchive {
    internal partial class ArchiveService : IDisposable {
        /// <summary>
        /// Returns one camera's registrations, keyed by list and id joined with Messages.ai(). Each
        /// of up to two attempts lists the history files before and after building. The result is
        /// kept only if both lists give the same identity, so a file added, removed or extended
        /// mid-build forces a rebuild. On a cache hit the cached dictionary instance itself is returned.
        /// </summary>
        private Dictionary<string, PlateRecord> LoadRegistrations(DeviceConfig camera) {
            lock (gate) {
                for (int attempt = 0; attempt < 2; attempt++) {
                    // Ordinal sorting keeps the identity independent of the order the file system
                    // lists files in; a missing folder counts as an empty history. Each file's
                    // length and write time are part of the identity, so an appended line
                    // rebuilds the view.
                    string[] files = (!Directory.Exists(HistoryFolder) ? new string[0] : Directory.GetFiles(HistoryFolder, Messages.N()).OrderBy((path) => path, StringComparer.Ordinal).ToArray());
                    string identity = BuildHistoryPath(files.Select((path) => path + Messages.ai() + new FileInfo(path).Length + Messages.ai() + new FileInfo(path).LastWriteTimeUtc.Ticks).ToArray());
                    // Views are cached per camera id and IP, so the same id at another address
                    // gets its own view.
                    string key = camera.id + Messages.ai() + camera.ip;
                    // A cached view is reused only while its identity equals the one built from
                    // the current file list and sizes, so an appended history line renews it.
                    if (localRegistrationViews != null && localRegistrationViews.TryGetValue(key, out var view) && view.identity == identity) { return view.details; }
                    Dictionary<string, PlateRecord> result = BuildRegistrations(camera, files);
                    // Lists the files again after the build to detect history that changed while
                    // it ran.
                    string[] filesAfter = (!Directory.Exists(HistoryFolder) ? new string[0] : Directory.GetFiles(HistoryFolder, Messages.N()).OrderBy((path) => path, StringComparer.Ordinal).ToArray());
                    if (identity == BuildHistoryPath(filesAfter.Select((path) => path + Messages.ai() + new FileInfo(path).Length + Messages.ai() + new FileInfo(path).LastWriteTimeUtc.Ticks).ToArray())) {
                        if (localRegistrationViews == null) { localRegistrationViews = new Dictionary<string, BatchRecord>(StringComparer.Ordinal); }
                        // Drops any stale view for this camera first, so it isn't counted by the
                        // trimming loops below.
                        localRegistrationViews.Remove(key);
                        // A result larger than MaxParkingIds is still returned but never cached.
                        if (result.Count <= MaxParkingIds) {
                            // Keeps at most eight views, evicting whichever key the dictionary
                            // enumerates first until there is room for one more.
                            while (localRegistrationViews.Count >= 8) { localRegistrationViews.Remove(localRegistrationViews.Keys.First()); }
                            // Caps the total cached entries at MaxParkingIds. Because result.Count
                            // is at most that limit, this loop always ends, at the latest once the
                            // dictionary is empty.
                            while (localRegistrationViews.Values.Sum((entry) => entry.details.Count) + result.Count > MaxParkingIds) { localRegistrationViews.Remove(localRegistrationViews.Keys.First()); }
                            localRegistrationViews[key] = new BatchRecord { identity = identity, details = result };
                        }
                        return result;
                    }
                }
                // Both attempts saw the file list change during the build.
                throw new IOException(Messages.KU());
            }
        }

        /// <summary>
        /// Replays history for one camera in two passes. The first keeps only the last entry per
        /// change id among the five accepted actions; later files and later entries in a file
        /// overwrite earlier ones. The second applies those entries in order and builds the
        /// registration map.
        /// </summary>
        private Dictionary<string, PlateRecord> BuildRegistrations(DeviceConfig camera, string[] files) {
            Dictionary<string, ParkingEvent> latest = new Dictionary<string, ParkingEvent>();
            foreach (string file in files) {
                foreach (ParkingEvent entry in this.LoadHistoryFileEvents(file)) {
                    if (entry.cameraId != camera.id) {
                        continue;
                    }
                    // Entries with any other action never replace the kept entry for their id.
                    if (new string[] { Messages.CP(), Messages.Cp(), Messages.CQ(), Messages.Cq(), Messages.CR() }.Contains(entry.action)) {
                        latest[entry.id] = entry;
                    }
                }
            }
            Dictionary<string, PlateRecord> registrations = new Dictionary<string, PlateRecord>();
            // Entries with schemaVersion of zero or below are skipped. The order is the string
            // order of time, Messages.ai() and id, so entries with equal times are applied in id
            // order.
            foreach (ParkingEvent change in latest.Values.Where((item) => item.schemaVersion > 0).OrderBy((item) => item.time + Messages.ai() + item.id)) {
                // Missing or non-dictionary before and after values are read as empty, so
                // GetString on them yields its default.
                Dictionary<string, object> before = change.before as Dictionary<string, object> ?? new Dictionary<string, object>();
                Dictionary<string, object> after = change.after as Dictionary<string, object> ?? new Dictionary<string, object>();
                Dictionary<string, object> preserved = change.preservedRecord as Dictionary<string, object>;
                // The id comes from the after state, falling back to the before state; a change
                // with neither is skipped.
                string id = GetString(after, Messages.bA());
                if (id == Messages.B()) {
                    id = GetString(before, Messages.bA());
                }
                if (id == Messages.B()) {
                    continue;
                }
                string key = change.list + Messages.ai() + id;
                // A move to another list removes the old key and writes the record under the
                // target list. Earlier data carries over only if the stored plate matched the
                // before plate. Location and phone are replaced only when their change flags are
                // set, and a preserved record on the change wins over the old one.
                if (!string.IsNullOrEmpty(change.targetList)) {
                    string previousKey = change.list + Messages.ai() + GetString(before, Messages.bA());
                    bool found = registrations.TryGetValue(previousKey, out var previous) && previous.plate == GetString(before, Messages.bC());
                    string location = ((!found) ? Messages.B() : previous.location);
                    string phone = ((!found) ? Messages.B() : previous.phone);
                    registrations.Remove(previousKey);
                    registrations[change.targetList + Messages.ai() + GetString(after, Messages.bA())] = new PlateRecord { plate = GetString(after, Messages.bC()), location = change.locationChanged ? change.registrationLocation : location, registeredAt = (found ? previous.registeredAt : Messages.B()), ownerName = (found ? previous.ownerName : null), nativeOwnerName = (found ? previous.nativeOwnerName : null), phone = (change.localPhone ? change.phoneNumber : phone), preserved = (preserved ?? (found ? previous.preserved : null)) };
                } else if (change.action == Messages.CP() || change.action == Messages.CR()) {
                    // Messages.CP() and Messages.CR() create a fresh record and drop any owner
                    // override. Messages.CR() keeps originRegisteredAt, while Messages.CP() stamps
                    // the change's own time.
                    registrations[key] = new PlateRecord { plate = GetString(after, Messages.bC()), location = (change.registrationLocation ?? Messages.B()), registeredAt = ((change.action == Messages.CR()) ? change.originRegisteredAt : change.time), phone = (change.phoneNumber ?? Messages.B()), preserved = preserved };
                } else if (change.action == Messages.CQ()) {
                    // Messages.CQ() deletes the registration under this list and id.
                    registrations.Remove(key);
                } else if (registrations.TryGetValue(key, out var existing) && existing.plate == GetString(before, Messages.bC())) {
                    existing.plate = GetString(after, Messages.bC());
                    if (change.locationChanged) {
                        existing.location = change.registrationLocation;
                    }
                    if (change.localPhone) {
                        existing.phone = change.phoneNumber;
                    }
                    if (preserved != null) {
                        existing.preserved = preserved;
                    }
                } else if (change.localPhone || change.locationChanged) {
                    registrations[key] = new PlateRecord { plate = GetString(after, Messages.bC()), location = (change.locationChanged ? change.registrationLocation : Messages.B()), phone = change.phoneNumber, registeredAt = Messages.B(), preserved = preserved };
                }
                // Every action except removal then reconciles the owner-name override on the
                // record under the target list, or under the change's own list when no target is
                // set.
                if (change.action != Messages.CQ()) {
                    string list = (!string.IsNullOrEmpty(change.targetList) ? change.targetList : change.list);
                    string listKey = list + Messages.ai() + GetString(after, Messages.bA());
                    if (registrations.TryGetValue(listKey, out var target)) {
                        // The native owner name is parsed from the after state as the camera's
                        // record format for that list.
                        string nativeName = ParseParkingRecord(ToStringDictionary(after), list).name;
                        // A local owner change stores the override together with the native name
                        // it replaces. Without one, a changed native name drops the override, so a
                        // rename made on the device takes effect.
                        if (change.localOwner) {
                            target.ownerName = change.ownerName;
                            target.nativeOwnerName = nativeName;
                        }
                        else if (target.nativeOwnerName != null && target.nativeOwnerName != nativeName)
                        {
                            target.ownerName = null;
                            target.nativeOwnerName = null;
                        }
                    }
                }
            }
            return registrations;
        }

        /// <summary>
        /// Returns the preserved camera record only when a registration exists for this list and id
        /// and its plate matches. The serializer round-trip gives the caller a deep copy, so edits
        /// never reach the cached view.
        /// </summary>
        private Dictionary<string, object> FindPreservedRecord(DeviceConfig camera, string list, string id, string plate) {
            if (!this.LoadRegistrations(camera).TryGetValue(list + Messages.ai() + id, out var registration) || !(registration.plate == plate) || registration.preserved == null) {
                return null;
            }
            return CreateSerializer().Deserialize<Dictionary<string, object>>(CreateSerializer().Serialize(registration.preserved));
        }

        /// <summary>
        /// Overlays registration data on vehicles read from the camera. Each vehicle's
        /// registrationLocation is reset first, so a vehicle with no registration, or whose plate
        /// has changed, ends with the Messages.B() value.
        /// </summary>
        private void ApplyRegistrations(DeviceConfig camera, List<VehicleRecord> vehicles) {
            Dictionary<string, PlateRecord> registrations = this.LoadRegistrations(camera);
            foreach (VehicleRecord vehicle in vehicles) {
                vehicle.registrationLocation = Messages.B();
                if (!registrations.TryGetValue(vehicle.list + Messages.ai() + vehicle.id, out var registration) || !(registration.plate == vehicle.plate)) {
                    continue;
                }
                vehicle.registrationLocation = registration.location;
                vehicle.registeredAt = registration.registeredAt ?? Messages.B();
                // A stored phone fills only a vehicle that has none, and phoneSource records that
                // it came from the registration.
                if (!string.IsNullOrEmpty(registration.phone) && vehicle.phone == Messages.B()) {
                    vehicle.phone = registration.phone;
                    vehicle.phoneSource = Messages.aJ();
                }
                // The owner override applies only while the camera's name still equals the native
                // name recorded when the override was set.
                if (!string.IsNullOrEmpty(registration.ownerName) && string.Equals(vehicle.name, registration.nativeOwnerName, StringComparison.Ordinal)) {
                    vehicle.name = registration.ownerName;
                }
                if (registration.preserved == null) {
                    continue;
                }
                // The preserved record is parsed with the vehicle's list and fills a phone or name
                // that is still empty after the steps above. A phone filled this way is marked
                // with Messages.Ku().
                VehicleRecord nativeRecord = ParseParkingRecord(ToStringDictionary(registration.preserved), vehicle.list);
                if (vehicle.phone == Messages.B() && nativeRecord.phone != Messages.B()) {
                    vehicle.phone = nativeRecord.phone;
                    vehicle.phoneSource = Messages.Ku();
                }
                if (vehicle.name == Messages.B()) {
                    vehicle.name = nativeRecord.name;
                }
                // For same-vendor cameras, blank start or end values are taken from the preserved
                // record. The pair is kept only if both parse and end is after start. For example,
                // a blank start filled with a preserved start later than the vehicle's end leaves
                // both values untouched.
                if (IsSameVendor(camera)) {
                    string start = (string.IsNullOrWhiteSpace(vehicle.start) ? nativeRecord.start : vehicle.start);
                    string end = (string.IsNullOrWhiteSpace(vehicle.end) ? nativeRecord.end : vehicle.end);
                    if (DateTime.TryParse(start, out var startTime) && DateTime.TryParse(end, out var endTime) && endTime > startTime) {
                        vehicle.start = start;
                        vehicle.end = end;
                    }
                }
            }
            // Runs once, after every vehicle has been updated: imported rows overlay the vehicles
            // they match, and the others are added.
            this.ApplyVehicleDetails(camera, vehicles);
            this.AddMissingEntries(camera, vehicles);
        }

        /// <summary>
        /// FileMode.CreateNew throws if the file already exists, so this never overwrites. The text
        /// is written as UTF-8 without a byte order mark and flushed to disk before returning.
        /// </summary>
        private static void WriteFileExclusive(string path, string text) {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            byte[] bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(text);
            using (FileStream fileStream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                fileStream.Write(bytes, 0, bytes.Length);
                fileStream.Flush(flushToDisk: true);
            }
        }

        private static bool IsPathWithin(string path, string folder) {
            // The trailing separator stops a sibling such as "data2" from matching folder "data".
            // The folder itself is not counted as within itself.
            string prefix = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Throws if the path or anything below it is a reparse point. The path's own attributes
        /// are checked before its contents, so a linked directory is refused without being walked
        /// into.
        /// </summary>
        private static void EnsureNoReparsePoints(string path) {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) {
                throw new IOException(Messages.KV());
            }
            if (!Directory.Exists(path)) {
                return;
            }
            foreach (string entry in Directory.GetFileSystemEntries(path)) {
                EnsureNoReparsePoints(entry);
            }
        }

        /// <summary>
        /// Deletes recursively only a folder under root whose name starts with Messages.Kv(), the
        /// prefix given to staging folders when they are created.
        /// </summary>
        private static void DeleteStagingFolder(string folder, string root) {
            if (!IsPathWithin(folder, root) || !Path.GetFileName(folder).StartsWith(Messages.Kv(), StringComparison.Ordinal)) {
                throw new IOException(Messages.KW());
            }
            EnsureNoReparsePoints(folder);
            Directory.Delete(folder, recursive: true);
        }

        /// <summary>
        /// Throws if a backup write, camera read, login sync or Excel job in one of two states is
        /// running. It also throws if a cloud journal is open in memory or its encrypted file holds
        /// anything other than Messages.dl().
        /// </summary>
        private void EnsureNoActiveWork() {
            // CompareExchange with equal values reads the counter atomically without changing it.
            if (backupWriting || Interlocked.CompareExchange(ref activeCameraReads, 0, 0) > 0 || siteSyncStates.Values.Any((sync) => sync.reading)) {
                throw new Exception(Messages.Kw());
            }
            lock (excelJobsGate) {
                if (excelJobs.Values.Any((job) => job.state == Messages.kx() || job.state == Messages.ky())) {
                    throw new Exception(Messages.Kw());
                }
            }
            if (cloudJournal != null || (FileProtection.EncryptedFileExists(CloudJournalFile) && FileProtection.ReadEncryptedFile(CloudJournalFile).Trim() != Messages.dl())) {
                throw new Exception(Messages.KX());
            }
        }

        /// <summary>
        /// Resets the application to a clean state. The request must carry Messages.KY() under
        /// Messages.aC() and a mode of Messages.Ky() or Messages.KZ(). Only Messages.KZ() writes an
        /// encrypted backup, and its password must be 8 to 128 characters.
        /// </summary>
        private object ResetApplication(Dictionary<string, object> request) {
            string mode = GetString(request, Messages.Kx());
            if (GetString(request, Messages.aC()) != Messages.KY() || (mode != Messages.Ky() && mode != Messages.KZ())) {
                throw new Exception(Messages.Kz());
            }
            if (mode == Messages.KZ() && (GetString(request, Messages.aA()).Length < 8 || GetString(request, Messages.aA()).Length > 128)) {
                throw new Exception(Messages.S());
            }
            lock (gate)
            using (PauseNativeArchive()) {
                lock (ArchiveLocalStoreGate) {
                // Fails at once instead of waiting if a cloud cycle holds the gate. The throw
                // comes before the try, so the finally only releases a gate this call actually
                // entered.
                if (!Monitor.TryEnter(cloudCycleGate)) {
                    throw new Exception(Messages.kA());
                }
                bool updaterPaused = false;
                string stagingFolder = Messages.B();
                string backupStagingFolder = Messages.B();
                string backupPath = Messages.B();
                bool committed = false;
                List<StagedEntry> staged = new List<StagedEntry>();
                List<string> createdFiles = new List<string>();
                try {
                    // Refuses to start if any root involved contains a reparse point, before
                    // anything is moved.
                    string dataRoot = Path.GetFullPath(dataDir);
                    string accountRoot = Path.GetDirectoryName(Path.GetFullPath(accounts.ResetAccountFile));
                    EnsureNoReparsePoints(dataRoot);
                    EnsureNoReparsePoints(accountRoot);
                    if (Directory.Exists(ApplicationBackupFolder)) { EnsureNoReparsePoints(ApplicationBackupFolder); }
                    EnsureNoActiveWork();
                    // updaterPaused is set only after Pause() returns true, so Resume() in the finally runs
                    // only after a successful Pause().
                    if (desktopUpdater != null) {
                        if (!desktopUpdater.Pause()) {
                            throw new Exception(Messages.ka());
                        }

                        updaterPaused = true;
                    }

                    // Captures the primary admin before any files move, since the account files
                    // are staged away below.
                    string primaryAdmin = accounts.ExportPrimaryAdmin();
                    CloudOptions options;
                    lock (cloudStateGate) {
                        // The serializer round-trip copies the options under cloudStateGate, so
                        // clearing the hashes and last error below never touches the live
                        // cloudOptions.
                        options = CreateSerializer().Deserialize<CloudOptions>(CreateSerializer().Serialize(cloudOptions ?? LoadCloudOptions()));
                    }

                    options.usersHash = Messages.B();
                    options.settingsHash = Messages.B();
                    options.lastError = Messages.B();
                    string encrypted = null;
                    // The backup is parsed, encrypted, then decrypted and parsed again. A bad
                    // round-trip throws before any file is moved.
                    if (mode == Messages.KZ()) {
                        BackupArchive backup = CaptureBackup();
                        string json = CreateSerializer().Serialize(backup);
                        ParseBackup(json);
                        encrypted = EncryptBackup(json, GetString(request, Messages.aA()));
                        ParseBackup(DecryptBackup(encrypted, GetString(request, Messages.aA())));
                    }

                    List<string> entries = new List<string>();
                    foreach (string entry in Directory.GetFileSystemEntries(dataRoot)) {
                        string name = Path.GetFileName(entry);
                        // Leaves out the application backup folder, five names and anything
                        // starting with Messages.kb(). All other entries in the data root are
                        // staged for removal.
                        if (!string.Equals(Path.GetFullPath(entry), Path.GetFullPath(ApplicationBackupFolder), StringComparison.OrdinalIgnoreCase) && !name.Equals(Messages.Im(), StringComparison.OrdinalIgnoreCase) && !name.Equals(Messages.Ih(), StringComparison.OrdinalIgnoreCase) && !name.Equals(Messages.If(), StringComparison.OrdinalIgnoreCase) && !name.Equals(Messages.Iw(), StringComparison.OrdinalIgnoreCase) && !name.Equals(Messages.kB(), StringComparison.OrdinalIgnoreCase) && !name.StartsWith(Messages.kb(), StringComparison.OrdinalIgnoreCase)) {
                            entries.Add(entry);
                        }
                    }

                    // Adds the account reset files and the existing backups, so a reset also
                    // clears earlier backups.
                    entries.AddRange(accounts.GetResetFiles());
                    if (Directory.Exists(ApplicationBackupFolder)) {
                        entries.AddRange(Directory.GetFileSystemEntries(ApplicationBackupFolder));
                    }

                    // Every entry must lie within one of the three roots and be free of reparse
                    // points before the first move.
                    foreach (string entry in entries) {
                        if (!IsPathWithin(entry, dataRoot) && !IsPathWithin(entry, accountRoot) && !IsPathWithin(entry, ApplicationBackupFolder)) {
                            throw new IOException(Messages.kC());
                        }

                        EnsureNoReparsePoints(entry);
                    }

                    // The staging folder sits inside the data root and carries the Messages.Kv()
                    // prefix, so DeleteStagingFolder will accept it.
                    stagingFolder = Path.Combine(dataRoot, Messages.Kv() + Guid.NewGuid().ToString(Messages.af()));
                    Directory.CreateDirectory(stagingFolder);
                    string backupFile = Path.Combine(stagingFolder, Messages.kc());
                    // The new backup goes into staging first and is moved to its final place only
                    // after the fresh account files are written.
                    if (encrypted != null) {
                        WriteFileExclusive(backupFile, encrypted);
                    }

                    int index = 0;
                    // Case-insensitive Distinct moves a path listed twice only once. Entries from
                    // the backup folder are staged in a second folder inside that same folder.
                    foreach (string entry in entries.Distinct(StringComparer.OrdinalIgnoreCase)) {
                        string targetFolder = stagingFolder;
                        if (IsPathWithin(entry, ApplicationBackupFolder)) {
                            if (backupStagingFolder == Messages.B()) {
                                backupStagingFolder = Path.Combine(ApplicationBackupFolder, Messages.Kv() + Guid.NewGuid().ToString(Messages.af()));
                                Directory.CreateDirectory(backupStagingFolder);
                            }

                            targetFolder = backupStagingFolder;
                        }

                        StagedEntry item = new StagedEntry();
                        item.original = entry;
                        // The running index keeps every staged name unique within its staging
                        // folder.
                        item.staged = Path.Combine(targetFolder, Messages.kD() + index++.ToString(Messages.kd()));
                        item.directory = Directory.Exists(entry);
                        if (item.directory) {
                            Directory.Move(item.original, item.staged);
                        }
                        else {
                            File.Move(item.original, item.staged);
                        }

                        // Recorded only after the move succeeds, so rollback moves back exactly
                        // the entries that were moved.
                        staged.Add(item);
                    }

                    // Lists each fresh file with six suffixes before writing, so rollback can
                    // delete any of them that appear.
                    foreach (string file in new string[2] { accounts.ResetAccountFile, CloudOptionsFile }) {
                        foreach (string suffix in new string[6] { Messages.B(), Messages.aH(), Messages.ah(), Messages.aI(), Messages.IL(), Messages.kE() }) {
                            createdFiles.Add(file + suffix);
                        }
                    }

                    FileProtection.WriteEncryptedFile(accounts.ResetAccountFile, primaryAdmin);
                    FileProtection.WriteEncryptedFile(CloudOptionsFile, CreateSerializer().Serialize(options));
                    if (encrypted != null) {
                        Directory.CreateDirectory(ApplicationBackupFolder);
                        // The backup name combines Messages.ke(), the current time, Messages.aF(),
                        // eight GUID characters and Messages.kF().
                        backupPath = Path.Combine(ApplicationBackupFolder, Messages.ke() + DateTime.Now.ToString(Messages.ae()) + Messages.aF() + Guid.NewGuid().ToString(Messages.af()).Substring(0, 8) + Messages.kF());
                        File.Move(backupFile, backupPath);
                        createdFiles.Add(backupPath);
                    }

                    // Resets in-memory state to match the files just written: the primary admin
                    // alone, no cameras, plans, jobs, syncs or cloud journal.
                    ResetCaches();
                    snapshotArchiveJson = null;
                    accounts.ImportUsers(primaryAdmin);
                    cameras.Clear();
                    RefreshArchiveCameraConfiguration();
                    backupPlans.Clear();
                    excelPlans.Clear();
                    lock (excelJobsGate) {
                        excelJobs.Clear();
                        latestExcelJobId = Messages.B();
                    }

                    siteSyncStates.Clear();
                    capacityMutationRevisions = null;
                    parkingCapacityTokenSecret = null;
                    recoveryMail = null;
                    lock (hikPreviewGate) {
                        hikPreviewRoutes.Clear();
                    }

                    lock (cloudStateGate) {
                        cloudOptions = options;
                        cloudJournal = null;
                        cloudMetadataNext = DateTime.MinValue;
                    }

                    if (desktopUpdater != null) {
                        desktopUpdater.Forget();
                    }

                    // Past this point the reset counts as done. The outer catch no longer rolls
                    // back, and a failed cleanup still reports success.
                    committed = true;
                    try {
                        DeleteStagingFolder(stagingFolder, dataRoot);
                        if (backupStagingFolder != Messages.B()) {
                            DeleteStagingFolder(backupStagingFolder, ApplicationBackupFolder);
                        }
                    }
                    catch {
                        // Staged entries could not be deleted, so the result carries Messages.kf()
                        // and restartRequired is false.
                        return new {
                            ok = true,
                            restartRequired = false,
                            backup = backupPath,
                            message = Messages.kf()
                        };
                    }

                    return new {
                        ok = true,
                        restartRequired = true,
                        backup = backupPath
                    };
                }
                catch {
                    // Rolls back only if staging had begun: it deletes the new files, then moves
                    // staged entries back in reverse order of staging.
                    if (!committed && stagingFolder != Messages.B()) {
                        foreach (string file in createdFiles) {
                            if (File.Exists(file)) {
                                File.Delete(file);
                            }
                        }

                        foreach (StagedEntry item in staged.AsEnumerable().Reverse()) {
                            if (item.directory) {
                                Directory.Move(item.staged, item.original);
                            }
                            else {
                                File.Move(item.staged, item.original);
                            }
                        }

                        if (Directory.Exists(stagingFolder)) {
                            DeleteStagingFolder(stagingFolder, dataDir);
                        }

                        if (backupStagingFolder != Messages.B() && Directory.Exists(backupStagingFolder)) {
                            DeleteStagingFolder(backupStagingFolder, ApplicationBackupFolder);
                        }
                    }

                    // Rethrows the original error, whether or not rollback ran.
                    throw;
                }
                finally {
                    if (updaterPaused) {
                        desktopUpdater.Resume();
                    }

                    // Released on every path after a successful TryEnter, including rollback
                    // failures.
                    Monitor.Exit(cloudCycleGate);
                }

                }
            }
        }

        /// <summary>
        /// Accepts a response with a non-blank Messages.Et() value, or else a boolean true under
        /// Messages.kG(). A null response or anything else throws.
        /// </summary>
        internal static void ValidateLoginResponse(Dictionary<string, object> response) {
            if (response == null || string.IsNullOrWhiteSpace(GetString(response, Messages.Et()))) {
                if (response == null || !response.TryGetValue(Messages.kG(), out var value) || !(value is bool flag) || !flag) {
                    throw new Exception(Messages.kg());
                }
            }
        }

        /// <summary>
        /// Same-vendor cameras outside demo mode go to SearchRecords, and a Messages.Bs() type goes to
        /// SearchPassageRecords. Other requests need a valid date range, a plate and an offset from 0
        /// to MaxParkingIds.
        /// </summary>
        private object ResolveRecordRequest(DeviceConfig camera, Dictionary<string, object> request) {
            if (IsSameVendor(camera) && !demo) {
                return this.SearchRecords(camera, request);
            }
            if (GetString(request, Messages.bw()) == Messages.Bs()) {
                return this.SearchPassageRecords(camera, request);
            }
            if (GetString(request, Messages.bw()) != Messages.B() && GetString(request, Messages.bw()) != Messages.BI()) {
                throw new Exception(Messages.bX());
            }
            if (!DateTime.TryParse(GetString(request, Messages.bs()), out var from) || !DateTime.TryParse(GetString(request, Messages.bT()), out var to) || to < from) {
                throw new Exception(Messages.bv());
            }
            string plate = GetString(request, Messages.Bj()).Trim();
            // The plate limit counts UTF-8 bytes, not characters: eleven three-byte characters
            // make 33 bytes and are rejected. Wildcard and bracket characters are refused.
            if (Encoding.UTF8.GetByteCount(plate) > 31 || plate.IndexOfAny(new char[4] { '*', '?', '[', ']' }) >= 0) {
                throw new Exception(Messages.BK());
            }
            int offset = GetInt(request, Messages.K(), 0);
            if (offset < 0 || offset > MaxParkingIds) {
                throw new Exception(Messages.bx());
            }
            // Demo mode returns an empty page whose total equals the requested offset.
            if (demo) {
                return new {
                    records = new List<object>().ToArray(),
                    total = offset,
                    lastPage = false,
                    source = camera.name,
                    location = camera.location,
                    api = Messages.kH(),
                    endpoint = Messages.CB()
                };
            }
            // Tries three record sources in turn. If all three fail, one exception carries all
            // three messages in order.
            try {
                return this.QueryParkingRecords(camera, from, to, plate, offset);
            }
            catch (Exception primaryError) {
                try {
                    return this.FetchDefaultPage(camera, from, to, plate, offset);
                }
                catch (Exception fallbackError) {
                    try {
                        return this.QueryRecordsLocked(camera, from, to, plate, offset);
                    }
                    catch (Exception lastError) {
                        throw new Exception(Messages.bS() + primaryError.Message + Messages.Bf() + fallbackError.Message + Messages.BG() + lastError.Message);
                    }
                }
            }
        }

        private object QueryParkingRecords(DeviceConfig camera, DateTime from, DateTime to, string plate, int offset) {
            // Fixes the page size at 51 for the first source.
            return this.QueryRecordPage(camera, from, to, plate, offset, 51);
        }

        private object QueryRecordPage(DeviceConfig camera, DateTime from, DateTime to, string plate, int offset, int pageSize) {
            // Fetches a page, then builds the result from its records, source and total, with the
            // caller's offset.
            QueryResult page = this.FetchRecordPage(camera, from, to, plate, offset, pageSize, null);
            return this.BuildPageResult(camera, page.records, offset, page.source, page.total);
        }
    }
}
