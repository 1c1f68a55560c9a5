/*
 * Keeps encrypted per-camera backups of plate-list records in step with the cameras, and restores
 * a backup onto a camera in two steps. HandleCommand dispatches each action, using the session
 * secret as the actor. HandleChange passes each change event to ApplyChange, which patches the
 * affected camera's stored snapshot or marks it as needing a refresh. PrepareBackupImport only
 * counts what an import would do and parks a BackupPlan under a random id for five minutes.
 * ConfirmRestore uses that plan once, for the same actor, and writes records one by one until the
 * first failure. The shared backupWriting flag makes ApplyChange ignore events raised while either
 * of them is writing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CameraArchive
{
    partial class ArchiveService : IDisposable
    {
        /// <summary>
        /// Reads the camera's records through ExportCameraRecords and saves them as its backup
        /// file. Returns that snapshot with a file name built from the camera's name and IP, plus
        /// the refreshed backup status.
        /// </summary>
        object CreateBackup(Dictionary<string, object> body)
        {
            DeviceConfig camera = FindCameraById(GetString(body, "cameraId"));
            StorageModels.CaptureBatch snapshot = ExportCameraRecords(camera);
            SaveBackupFileLocked(snapshot);
            return new { backup = snapshot, fileName = BuildArchiveFileName(camera.name, camera.ip), status = BuildBackupStatus() };
        }

        object SetAutomaticBackup(Dictionary<string, object> body)
        {
            // The flag is true only when the lower-cased value equals Resources.Messages.Bl(). Any
            // other value turns automatic backups off.
            bool automatic = GetString(body, Resources.Messages.Co()).ToLowerInvariant() == Resources.Messages.Bl();
            // ExportBackupJson runs before the index is loaded. If it throws, the index is never
            // saved and the previous setting stays in place.
            if (automatic) ExportBackupJson();
            StorageModels.SyncState index = LoadBackupIndex();
            index.automatic = automatic;
            // Any earlier error is cleared whichever way the setting goes.
            index.lastError = "";
            SaveBackupIndex(index);
            return BuildBackupStatus();
        }

        /// <summary>
        /// Never throws. It returns at once while backupWriting is set, when the action is not one
        /// of the six listed, or when the index cannot be loaded. Every later failure is recorded
        /// in the index instead.
        /// </summary>
        void ApplyChange(ParkingEvent change)
        {
            if (backupWriting || !new[] { Resources.Messages.CP(), Resources.Messages.Cp(), Resources.Messages.CQ(), Resources.Messages.Cq(), Resources.Messages.CR(), Resources.Messages.Cr() }.Contains(change.action)) return;
            StorageModels.SyncState store;
            try { store = LoadBackupIndex(); }
            catch { return; }
            // Set for the whole method and reset in the finally, so events raised by the saves
            // below are ignored rather than handled again.
            backupWriting = true;
            try
            {
                // Events whose status is not Resources.Messages.CS() never touch records. They
                // only mark the named camera's existing entry for a refresh. If the event has no
                // camera id, nothing is saved.
                if (change.status != Resources.Messages.CS())
                {
                    if (change.cameraId != "")
                    {
                        StorageModels.SourceStatus state;
                        if (store.entries.TryGetValue(change.cameraId, out state))
                        {
                            state.needsRefresh = true;
                            state.error = Resources.Messages.Cs();
                            store.lastError = state.error;
                            SaveBackupIndex(store);
                        }
                    }
                    return;
                }
                // Collects one message per camera that could not be brought up to date. It
                // replaces lastError after the loop.
                List<string> incomplete = new List<string>();
                foreach (DeviceConfig camera in cameras)
                {
                    // An empty camera id means every configured camera is resaved. Otherwise only
                    // the matching camera is resaved.
                    if (change.cameraId != "" && camera.id != change.cameraId) continue;
                    try
                    {
                        StorageModels.CaptureBatch snapshot = null;
                        bool needsRefresh = false;
                        string snapshotError = "";
                        StorageModels.SourceStatus state;
                        if (store.entries.TryGetValue(camera.id, out state))
                        {
                            needsRefresh = state.needsRefresh;
                            snapshotError = state.error;
                            // A camera already marked for a refresh is skipped and reported,
                            // unless this event is one of the five record actions for that same
                            // camera. Resources.Messages.Cr() is missing from this list, so it
                            // never clears the skip.
                            if (needsRefresh && (change.cameraId != camera.id || !new[] { Resources.Messages.CP(), Resources.Messages.Cp(), Resources.Messages.CQ(), Resources.Messages.Cq(), Resources.Messages.CR() }.Contains(change.action)))
                            {
                                incomplete.Add(camera.name + ": " + state.error);
                                continue;
                            }
                            snapshot = LoadBackupFile(camera.id);
                        }
                        // A snapshot taken from a different IP is discarded for an empty one. This
                        // keeps records from another device out of this camera's backup.
                        if (snapshot == null || snapshot.cameraIp != camera.ip) snapshot = new StorageModels.CaptureBatch { sourceId = camera.id, cameraName = camera.name, cameraIp = camera.ip, cameraLocation = camera.location, capturedUtc = DateTime.UtcNow.ToString("O"), complete = true, nativeFields = false };
                        if (change.cameraId == camera.id && new[] { Resources.Messages.CP(), Resources.Messages.Cp(), Resources.Messages.CQ(), Resources.Messages.Cq(), Resources.Messages.CR() }.Contains(change.action))
                        {
                            Dictionary<string, object> before = change.before as Dictionary<string, object> ?? new Dictionary<string, object>();
                            // A serializer round trip turns the after-state into a plain
                            // dictionary copy that can be parsed and kept as raw.
                            Dictionary<string, object> after = CreateSerializer().Deserialize<Dictionary<string, object>>(CreateSerializer().Serialize(change.after)) ?? new Dictionary<string, object>();
                            string oldId = GetString(before, "id");
                            // For Resources.Messages.CP() the old id is kept, and for
                            // Resources.Messages.CQ() nothing is added. So CP() only adds, CQ()
                            // only removes, and the other three replace the old record.
                            if (change.action != Resources.Messages.CP()) snapshot.records.RemoveAll(r => r.id == oldId);
                            if (change.action != Resources.Messages.CQ())
                            {
                                // A non-empty target list wins over the event's list, so a moved
                                // record is stored under its new list.
                                string saveList = !string.IsNullOrEmpty(change.targetList) ? change.targetList : change.list;
                                VehicleRecord row = ParseParkingRecord(ToStringDictionary(after), saveList);
                                row.raw = after;
                                ApplyRegistrations(camera, new List<VehicleRecord> { row });
                                // Removing by the new id first keeps ids unique when the record
                                // already held that id.
                                snapshot.records.RemoveAll(r => r.id == row.id);
                                snapshot.records.Add(ToBackupRecord(row));
                            }
                            snapshot.capturedUtc = DateTime.UtcNow.ToString("O");
                        }
                        // Name and location are refreshed even for events that changed no records.
                        // This includes Resources.Messages.Cr(), which falls through to here.
                        snapshot.cameraName = camera.name;
                        snapshot.cameraLocation = camera.location;
                        SaveBackupFileLocked(snapshot);
                        // The flag and error read before the save are written back, so a camera
                        // that needed a refresh stays marked after its snapshot is resaved. This
                        // branch is only reachable when the entry existed earlier.
                        if (needsRefresh)
                        {
                            StorageModels.SyncState pending = LoadBackupIndex();
                            pending.entries[camera.id].needsRefresh = true;
                            pending.entries[camera.id].error = snapshotError;
                            // lastError is rebuilt from every marked entry, joined with
                            // Resources.Messages.P(), as "cameraId: error" pairs.
                            pending.lastError = string.Join(Resources.Messages.P(), pending.entries.Values.Where(s => s.needsRefresh).Select(s => s.id + ": " + s.error));
                            SaveBackupIndex(pending);
                        }
                    }
                    catch (Exception exception)
                    {
                        // A failure marks only this camera and records its message. The loop then
                        // goes on to the remaining cameras.
                        StorageModels.SyncState incompleteStore = LoadBackupIndex();
                        incompleteStore.lastError = Resources.Messages.Ct() + camera.name + " (" + camera.ip + "): " + exception.Message;
                        StorageModels.SourceStatus state;
                        if (incompleteStore.entries.TryGetValue(camera.id, out state))
                        {
                            state.needsRefresh = true;
                            state.error = exception.Message;
                        }
                        incomplete.Add(incompleteStore.lastError);
                        SaveBackupIndex(incompleteStore);
                    }
                }
                if (incomplete.Count > 0)
                {
                    StorageModels.SyncState pending = LoadBackupIndex();
                    pending.lastError = string.Join(Resources.Messages.P(), incomplete.ToArray());
                    SaveBackupIndex(pending);
                }
            }
            catch (Exception exception)
            {
                // The nested try covers the case where the index itself cannot be read or written.
                // That failure is swallowed so the event handler never throws.
                try
                {
                    StorageModels.SyncState failure = LoadBackupIndex();
                    failure.lastError = Resources.Messages.CV() + exception.Message;
                    SaveBackupIndex(failure);
                }
                catch { }
            }
            finally { backupWriting = false; }
        }

        /// <summary>
        /// Fingerprints a snapshot's records for change detection. Records are sorted by list and
        /// then plate with ordinal comparison; the sort is stable, so ties keep stored order. Only
        /// record fields and normalized raw data are hashed, not capture time or camera details.
        /// Two exports holding [B in list2, A in list1] and [A in list1, B in list2] therefore give
        /// the same version.
        /// </summary>
        string ComputeBackupVersion(StorageModels.CaptureBatch snapshot)
        {
            Dictionary<string, object> version = new Dictionary<string, object>();
            version.Add(Resources.Messages.Bg(), snapshot.records.OrderBy(r => r.list, StringComparer.Ordinal).ThenBy(r => r.plate, StringComparer.Ordinal).Select(r => new { id = r.id, plate = r.plate, list = r.list, name = r.name, phone = r.phone, location = r.location, registeredAt = r.registeredAt, start = r.start, end = r.end, raw = NormalizeJson(r.raw) }).ToArray());
            return ComputeHash(version);
        }

        /// <summary>
        /// Hashes one record dictionary after NormalizeJson. ConfirmRestore compares two
        /// dictionaries by these hashes rather than key by key.
        /// </summary>
        string ComputeRecordHash(Dictionary<string, object> values)
        {
            return ComputeHash(new Dictionary<string, object> { { Resources.Messages.Cv(), NormalizeJson(values) } });
        }

        /// <summary>
        /// A dry run: nothing is written to the camera. It classifies each source row against the
        /// camera's current records with the same rules ConfirmRestore applies, then stores a plan
        /// that must be confirmed within five minutes.
        /// </summary>
        object PrepareBackupImport(Dictionary<string, object> body, string actor)
        {
            DeviceConfig target = FindCameraById(GetString(body, "cameraId"));
            // Cameras for which IsSameVendor is true are refused outside demo mode.
            if (IsSameVendor(target) && !demo) throw new Exception(Resources.Messages.CW());
            // Backup text in the request body is used before a stored backup file.
            StorageModels.CaptureBatch source = GetString(body, Resources.Messages.ad()) != "" ? ParseBackupFile(GetString(body, Resources.Messages.ad())) : LoadBackupFile(GetString(body, Resources.Messages.Cw()));
            ValidateBackupRecords(source);
            StorageModels.CaptureBatch current = ExportCameraRecords(target);
            bool update = GetString(body, "mergeMode").ToLowerInvariant() == Resources.Messages.Bl();
            int created = 0, updated = 0, kept = 0, duplicates = 0;
            // Plates appearing more than once in the source, compared case-insensitively, are
            // never imported. Every copy counts, so "ab12" and "AB12" add 2 to duplicates.
            HashSet<string> duplicatePlates = new HashSet<string>(source.records.GroupBy(r => r.plate, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).Select(g => g.Key), StringComparer.OrdinalIgnoreCase);
            ILookup<string, StorageModels.VisitorRecord> existingByPlate = current.records.ToLookup(r => r.plate, StringComparer.OrdinalIgnoreCase);
            foreach (StorageModels.VisitorRecord row in source.records)
            {
                if (duplicatePlates.Contains(row.plate)) { duplicates++; continue; }
                StorageModels.VisitorRecord existing = existingByPlate[row.plate].FirstOrDefault(r => r.list == row.list);
                // A plate already on the camera in a different list counts as a duplicate.
                // Otherwise it is new when absent, an update in merge mode, and kept when merge
                // mode is off.
                if (existingByPlate[row.plate].Any(r => r.list != row.list)) duplicates++;
                else if (existing == null) created++;
                else if (update) updated++;
                else kept++;
            }
            // Expired plans are purged before the limit is checked. At most eight unexpired plans
            // can be pending, and a ninth request throws.
            foreach (string stale in backupPlans.Where(p => p.Value.expires < DateTime.UtcNow).Select(p => p.Key).ToArray()) backupPlans.Remove(stale);
            if (backupPlans.Count >= 8) throw new Exception(Resources.Messages.Cx());
            // Two dash-less GUIDs give a 64-character hex id.
            string operationId = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            // The source is deep-copied through the serializer so later changes to it cannot alter
            // the plan. destinationVersion lets ConfirmRestore detect camera changes made after
            // this preview.
            backupPlans[operationId] = new BackupPlan { actor = actor, targetId = target.id, destinationVersion = ComputeBackupVersion(current), source = CreateSerializer().Deserialize<StorageModels.CaptureBatch>(CreateSerializer().Serialize(source)), update = update, expires = DateTime.UtcNow.AddMinutes(5) };
            return new { operationId = operationId, backupCamera = source.cameraName, backupCameraIp = source.cameraIp, destinationCamera = target.name, destinationCameraIp = target.ip, newCount = created, updateCount = updated, keepCount = kept, duplicateCount = duplicates, nativeCompatible = source.nativeFields };
        }

        /// <summary>
        /// Builds the payload written to the camera. Native backups keep every raw field; others
        /// drop status and themeTemplateType. The id is always dropped, and updates pass the
        /// camera's id separately. Plate and validity times always come from the record fields, not
        /// raw.
        /// </summary>
        Dictionary<string, object> BuildRecordData(StorageModels.VisitorRecord row, bool native)
        {
            Dictionary<string, object> raw = native ? new Dictionary<string, object>(row.raw) : row.raw.Where(kv => kv.Key != "status" && kv.Key != "themeTemplateType").ToDictionary(kv => kv.Key, kv => kv.Value);
            raw.Remove("id");
            raw.Remove("registrationLocation");
            raw["plateNumber"] = row.plate;
            raw["startTime"] = row.start;
            raw["endTime"] = row.end;
            return raw;
        }

        /// <summary>
        /// Looks up one plate in one list, excluding exceptId. Session objects are released even
        /// when the lookup throws.
        /// </summary>
        Dictionary<string, object> ReadSessionRecord(ApiClient session, string list, string exceptId, string plate)
        {
            try { return session.FindItem(ResolveListKey(list), exceptId, plate); }
            finally { session.ReleaseObjects(); }
        }

        object ConfirmRestore(Dictionary<string, object> body, string actor)
        {
            BackupPlan plan;
            string operationId = GetString(body, "operationId");
            // Confirmation must be the exact string "true", and the plan must exist, belong to
            // this actor and be unexpired. Every failure gives the same message.
            if (GetString(body, "confirmed") != "true" || !backupPlans.TryGetValue(operationId, out plan) || plan.actor != actor || plan.expires < DateTime.UtcNow) throw new Exception(Resources.Messages.cA());
            // The plan is removed before any work, so each operation id can be confirmed at most
            // once, even if the restore then fails.
            backupPlans.Remove(operationId);
            DeviceConfig destination = FindCameraById(plan.targetId);
            StorageModels.CaptureBatch current = ExportCameraRecords(destination);
            if (!demo && !current.nativeFields) throw new Exception(Resources.Messages.ca());
            // If the camera's records changed since the preview, the restore stops here before
            // anything is written.
            if (ComputeBackupVersion(current) != plan.destinationVersion) throw new Exception(Resources.Messages.cB());
            // Besides refreshing the normal backup, two timestamped copies are kept under the
            // destination's id: the camera's state before restore and the source being applied.
            SaveBackupFileLocked(current);
            string destinationBackup = Resources.Messages.cb() + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + BuildArchiveFileName(destination.name, destination.ip);
            FileProtection.WriteEncryptedFile(GetBackupFilePath(destination.id, destinationBackup), CreateSerializer().Serialize(current));
            string sourceBackup = Resources.Messages.cC() + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + BuildArchiveFileName(plan.source.cameraName, plan.source.cameraIp);
            FileProtection.WriteEncryptedFile(GetBackupFilePath(destination.id, sourceBackup), CreateSerializer().Serialize(plan.source));
            HashSet<string> duplicatePlates = new HashSet<string>(plan.source.records.GroupBy(r => r.plate, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).Select(g => g.Key), StringComparer.OrdinalIgnoreCase);
            // initialExisting reflects the state before the restore and stays fixed. current is
            // edited row by row below. Rows are classified against the state that was previewed.
            ILookup<string, StorageModels.VisitorRecord> initialExisting = current.records.ToLookup(r => r.plate, StringComparer.OrdinalIgnoreCase);
            int imported = 0, updated = 0, skipped = 0; string failedPlate = "", lastError = "";
            // Set before any write so ApplyChange ignores events raised during the restore. It is
            // cleared in the outer finally.
            backupWriting = true;
            try
            {
                ApiClient native = demo ? null : new ApiClient(destination, DecryptSecret(destination));
                try
                {
                    // Caches, per list, the object returned by recorder.getPlateListCounts. It is
                    // created on first use and passed to every later write on that list.
                    Dictionary<string, object> listCounts = new Dictionary<string, object>();
                    foreach (StorageModels.VisitorRecord row in plan.source.records)
                    {
                        try
                        {
                            if (duplicatePlates.Contains(row.plate))
                            {
                                skipped++;
                                continue;
                            }
                            StorageModels.VisitorRecord existing = initialExisting[row.plate].FirstOrDefault(r => r.list == row.list);
                            // Same rules as the preview: conflicts in the other list, and existing
                            // rows when merge mode is off, are skipped rather than failed.
                            if (initialExisting[row.plate].Any(r => r.list != row.list) || existing != null && !plan.update)
                            {
                                skipped++;
                                continue;
                            }
                            Dictionary<string, object> importPayload = BuildRecordData(row, plan.source.nativeFields);
                            Dictionary<string, object> writtenRaw = null;
                            Dictionary<string, object> existingRaw = existing == null ? null : existing.raw;
                            // One history record per imported row carries the backup's owner name,
                            // phone and registration time.
                            ParkingEvent historyRecord = CreateHistoryRecord(actor, Resources.Messages.CR(), destination, row.plate, row.list, existingRaw, importPayload, null, "", row.location);
                            historyRecord.phoneNumber = row.phone;
                            historyRecord.ownerName = row.name;
                            historyRecord.localPhone = true;
                            historyRecord.originRegisteredAt = row.registeredAt;
                            try
                            {
                                if (demo)
                                {
                                    if (existing == null)
                                    {
                                        Dictionary<string, object> sampleCommand = new Dictionary<string, object>(body);
                                        sampleCommand["plate"] = row.plate;
                                        sampleCommand["list"] = row.list;
                                        // Capacity is checked and the revision incremented only
                                        // for new plates.
                                        EnsureWithinCapacity(destination, sampleCommand, false);
                                        IncrementMutationRevision(destination);
                                    }
                                    if (existing != null) samples[destination.id].RemoveAll(s => s.id == existing.id);
                                    Dictionary<string, object> raw = existing == null ? new Dictionary<string, object>() : new Dictionary<string, object>(existing.raw);
                                    foreach (KeyValuePair<string, object> kv in importPayload) raw[kv.Key] = kv.Value;
                                    // An updated sample keeps its id and existing fields with the
                                    // payload laid over them. A new sample gets a fresh GUID id.
                                    raw["id"] = existing == null ? Guid.NewGuid().ToString("N") : existing.id;
                                    VehicleRecord sample = ParseParkingRecord(ToStringDictionary(raw), row.list);
                                    sample.raw = raw;
                                    samples[destination.id].Add(sample);
                                    writtenRaw = raw;
                                }
                                else
                                {
                                    // Refuses a plate that already sits in the opposite list on
                                    // the camera. The opposite of Resources.Messages.ak() is
                                    // Resources.Messages.aL(); anything else maps to ak().
                                    if (ReadSessionRecord(native, row.list == Resources.Messages.ak() ? Resources.Messages.aL() : Resources.Messages.ak(), "", row.plate) != null) throw new Exception(Resources.Messages.cD());
                                    Dictionary<string, object> found = ReadSessionRecord(native, row.list, existing == null ? "" : existing.id, row.plate);
                                    if (existing == null && found != null) throw new Exception(Resources.Messages.cd());
                                    // A new plate must still be absent. An existing one must still
                                    // hash the same as the stored snapshot, so edits made after
                                    // the export abort the row.
                                    if (existing != null && (found == null || ComputeRecordHash(found) != ComputeRecordHash(existing.raw))) throw new Exception(Resources.Messages.cE());
                                    object startVersion;
                                    if (!listCounts.TryGetValue(row.list, out startVersion))
                                    {
                                        startVersion = native.CreateObject("recorder.getPlateListCounts", ResolveListKey(row.list));
                                        listCounts[row.list] = startVersion;
                                    }
                                    if (existing == null)
                                    {
                                        Dictionary<string, object> create = new Dictionary<string, object>(body);
                                        create["plate"] = row.plate;
                                        create["list"] = row.list;
                                        EnsureWithinCapacity(destination, create, false);
                                        IncrementMutationRevision(destination);
                                    }
                                    if (existing == null)
                                    {
                                        native.Call("recorder.insertPlateListRecord", new { record = importPayload }, startVersion);
                                    }
                                    else
                                    {
                                        // An update lays the payload over the camera's current
                                        // fields, so fields the payload lacks keep their camera
                                        // values. The id is sent as an integer.
                                        Dictionary<string, object> merged = new Dictionary<string, object>(found);
                                        foreach (KeyValuePair<string, object> kv in importPayload) merged[kv.Key] = kv.Value;
                                        importPayload = merged;
                                        native.Call("recorder.modifyPlateListRecord", new { id = int.Parse(existing.id), record = merged }, startVersion);
                                    }
                                    // The record is read back, and the row fails unless every
                                    // payload field is present as written.
                                    writtenRaw = ReadSessionRecord(native, row.list, "", row.plate);
                                    if (!ContainsAllFields(importPayload, writtenRaw, row.list)) throw new Exception(Resources.Messages.cG());
                                }
                                UpdateRecordStatus(historyRecord, Resources.Messages.CS(), writtenRaw, "");
                                // Any record with this plate in any list, matched
                                // case-insensitively, is replaced. The snapshot is saved after
                                // each row, so the backup reflects progress even if a later row
                                // fails.
                                current.records.RemoveAll(r => string.Equals(r.plate, row.plate, StringComparison.OrdinalIgnoreCase));
                                VehicleRecord restored = ParseParkingRecord(ToStringDictionary(writtenRaw), row.list);
                                restored.raw = writtenRaw;
                                // Owner details and registration time come from the backup row,
                                // not from the camera's reply.
                                restored.name = row.name;
                                restored.phone = row.phone;
                                restored.registrationLocation = row.location;
                                restored.registeredAt = row.registeredAt;
                                current.records.Add(ToBackupRecord(restored));
                                SaveBackupFileLocked(current);
                                if (existing == null) imported++; else updated++;
                            }
                            catch (Exception exception)
                            {
                                // Marks the history record as failed with the message, then
                                // rethrows. The outer catch records the plate and stops the loop,
                                // so later rows are not attempted.
                                UpdateRecordStatus(historyRecord, Resources.Messages.cg(), writtenRaw, exception.Message);
                                throw;
                            }
                        }
                        catch (Exception exception) { failedPlate = row.plate; lastError = exception.Message; break; }
                    }
                }
                finally { if (native != null) native.Dispose(); }
            }
            finally
            {
                backupWriting = false;
                // After a failure, the throw sends control to the catch, which marks the
                // destination for a refresh. After success, the camera is exported again and
                // saved; if that fails, the same marking happens.
                try { if (lastError != "") throw new Exception(Resources.Messages.cH() + failedPlate + Resources.Messages.ch()); SaveBackupFileLocked(ExportCameraRecords(destination)); }
                catch (Exception exception)
                {
                    StorageModels.SyncState index = LoadBackupIndex();
                    StorageModels.SourceStatus state;
                    if (index.entries.TryGetValue(destination.id, out state))
                    {
                        state.needsRefresh = true;
                        state.error = exception.Message;
                    }
                    index.lastError = Resources.Messages.cI() + exception.Message;
                    SaveBackupIndex(index);
                }
            }
            // success is true only when no row failed. skipped counts duplicates, cross-list
            // conflicts and existing rows left alone without merge mode.
            return new { imported = imported, updated = updated, skipped = skipped, failedPlate = failedPlate, lastError = lastError, success = lastError == "", backupBefore = destinationBackup, backupAfter = sourceBackup, cameraRefresh = BuildBackupStatus() };
        }

        /// <summary>
        /// Events flagged applicationOnly skip camera and backup patching. When the status equals
        /// Resources.Messages.CS(), a snapshot is still prepared if automatic backups are on, and
        /// errors go into the index instead of being thrown.
        /// </summary>
        void HandleChange(ParkingEvent change)
        {
            if (!change.applicationOnly)
            {
                ApplyCameraEvent(change);
                ApplyChange(change);
            }
            if (change.status == Resources.Messages.CS())
            {
                try
                {
                    if (LoadBackupIndex().automatic) PrepareImportSnapshot();
                }
                catch (Exception exception)
                {
                    StorageModels.SyncState index = LoadBackupIndex();
                    index.lastError = Resources.Messages.ci() + exception.Message;
                    SaveBackupIndex(index);
                }
            }
        }

        /// <summary>
        /// Routes each action. The session secret acts as the actor, so a plan can only be
        /// confirmed or cancelled by the session that created it.
        /// </summary>
        object HandleCommand(string action, Dictionary<string, object> body, string sessionSecret)
        {
            if (action.StartsWith(Resources.Messages.cJ())) return HandleRequest(action, body, sessionSecret);
            if (action == Resources.Messages.cj()) return QueryBackups(body);
            if (action == Resources.Messages.cK()) return RestoreFromRequest(body);
            if (action == Resources.Messages.ck()) return ResetApplication(body);
            if (action == Resources.Messages.cL()) return BuildBackupStatus();
            if (action == Resources.Messages.cl())
            {
                string id = GetString(body, "operationId");
                BackupPlan plan;
                // Returns success whether or not a plan was found and removed.
                if (backupPlans.TryGetValue(id, out plan) && plan.actor == sessionSecret) backupPlans.Remove(id);
                return new { success = true };
            }
            if (action == Resources.Messages.cM())
            {
                try
                {
                    // The decoded data is capped at 26 MiB (27,262,976 bytes). It is unprotected
                    // with DPAPI for the current Windows user, so only data protected under that
                    // same user decrypts. Any failure, whether decoding, size, decryption or
                    // parsing, becomes the single Resources.Messages.cN() error.
                    byte[] protectedData = Convert.FromBase64String(GetString(body, Resources.Messages.cm()));
                    if (protectedData.Length > 26 * 1024 * 1024) throw new Exception();
                    string backupText = Encoding.UTF8.GetString(ProtectedData.Unprotect(protectedData, null, DataProtectionScope.CurrentUser));
                    StorageModels.CaptureBatch backup = ParseBackupFile(backupText);
                    return new { backup = backup };
                }
                catch { throw new Exception(Resources.Messages.cN()); }
            }
            if (action == Resources.Messages.cn())
            {
                // Creating a backup and changing the automatic setting both run through
                // ExecuteLogged with the session secret.
                return ExecuteLogged(Resources.Messages.cO(), sessionSecret, () => CreateBackup(body));
            }
            if (action == Resources.Messages.co() || action == Resources.Messages.cP())
            {
                return ExecuteLogged(Resources.Messages.cp(), sessionSecret, () => SetAutomaticBackup(body));
            }
            if (action == Resources.Messages.cQ())
            {
                StorageModels.CaptureBatch stored = LoadBackupFile(GetString(body, Resources.Messages.Cw()));
                // The file name comes from the stored snapshot's own camera name and IP, not from
                // the current camera settings.
                return new { backup = stored, fileName = BuildArchiveFileName(stored.cameraName, stored.cameraIp) };
            }
            if (action == Resources.Messages.cq()) return PrepareBackupImport(body, sessionSecret);
            if (action == Resources.Messages.cR()) return ConfirmRestore(body, sessionSecret);
            // Any action not matched above throws.
            throw new Exception(Resources.Messages.cr());
        }
    }
}
