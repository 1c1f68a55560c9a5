/*
 * Keeps per-camera parking capacity settings, works out whether a save would push a camera past
 * its limit, and runs a step-by-step read of every camera for each site. Sync progress is a
 * CacheWindow in siteSyncStates, keyed by a hash of the site string and replaced whenever the
 * serialized camera list changes: "start" clears progress, each "read" clones one camera and marks
 * it done, and "finish" only reports. Capacity settings sit in an encrypted JSON file. Those
 * settings plus a snapshot of the counted rows give a QuotaStatus, whose fingerprint goes into an
 * HMAC-signed token that lasts five minutes. At save time, EnsureWithinCapacity and
 * ApplyConfirmation recompute that status and demand a matching token and echoed figures when the
 * limit would be exceeded.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Drawing.Imaging;
using System.Net.Mail;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Web;
using System.Globalization;
namespace CameraArchive
{
    partial class ArchiveService : IDisposable
    {
        /// <summary>
        /// Splits the input on semicolons and takes the first trimmed entry beginning "LB_TOP=", or
        /// failing that "LB_DESKTOP=", matched case-insensitively. It returns the Base64 SHA-256 of
        /// that whole entry. With a null input or neither entry present, it hashes the empty
        /// string, so all such callers share one sync state.
        /// </summary>
        string ComputeSiteHash(string cookie)
        {
            string selected = "";
            foreach (string name in new string[] { "LB_TOP", "LB_DESKTOP" })
            {
                string match = (cookie ?? "").Split(';').Select(part => part.Trim()).FirstOrDefault(part => part.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase));
                if (match != null) { selected = match; break; }
            }
            using (SHA256 sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(selected)));
        }
        /// <summary>
        /// Takes only the connection fields of each camera and sorts them by
        /// ip:httpPort:sdkPort:channel, so the string does not depend on list order or on names and
        /// ids. Comparing this string is how a configuration change is detected.
        /// </summary>
        string SerializeCameras()
        {
            return CreateSerializer().Serialize(cameras.Select(camera => new { ip = camera.ip, httpPort = camera.httpPort, sdkPort = camera.sdkPort, channel = camera.channel, vendor = camera.vendor }).OrderBy(camera => camera.ip + ":" + camera.httpPort + ":" + camera.sdkPort + ":" + camera.channel));
        }
        /// <summary>
        /// Makes a new state when the existing one is missing, expired, or was built for a
        /// different camera configuration. Making a new state also purges every expired entry.
        /// </summary>
        CacheWindow GetOrCreateSyncState(string cookie)
        {
            string key = ComputeSiteHash(cookie), configuration = SerializeCameras();
            CacheWindow state;
            if (!siteSyncStates.TryGetValue(key, out state) || state.expires < DateTime.UtcNow || state.configuration != configuration)
            {
                // ToArray copies the keys first, because removing entries from a Dictionary while
                // enumerating it throws.
                foreach (string expired in siteSyncStates.Where(entry => entry.Value.expires < DateTime.UtcNow).Select(entry => entry.Key).ToArray()) siteSyncStates.Remove(expired);
                state = new CacheWindow { configuration = configuration }; siteSyncStates[key] = state;
            }
            return state;
        }
        /// <summary>
        /// Calling this can itself reset the site's state, because GetOrCreateSyncState replaces
        /// stale entries.
        /// </summary>
        bool CanSync(UserSession session, string cookie) { return AccountStore.IsAdmin(session) && cameras.Count > 0 && GetOrCreateSyncState(cookie).completed.Count < cameras.Count; }
        /// <summary>
        /// step is the step name, cookie the site string and request the request fields; every
        /// successful step ends with the progress summary below.
        /// </summary>
        object HandleSyncAction(string step, string cookie, UserSession session, Dictionary<string, object> request)
        {
            if (!AccountStore.IsAdmin(session)) throw new Exception("Insufficient privileges");
            CacheWindow state = GetOrCreateSyncState(cookie);
            if (step == "start")
            {
                // The reading flag stops a start from clearing progress while a read for the same
                // site is still running.
                if (state.reading) throw new Exception("A synchronization step is already running");
                state.completed.Clear();
            }
            else if (step == "read")
            {
                if (state.reading) throw new Exception("A synchronization step is already running");
                DeviceConfig camera = FindCameraById(GetString(request, "cameraId"));
                // A camera already read in this pass is skipped and falls through to the summary,
                // so repeating a read changes nothing.
                if (!state.completed.Contains(camera.id))
                {
                    state.reading = true; try
                    {
                        // Round-tripping through the serializer hands the cloner a separate
                        // DeviceConfig rather than the live one held in cameras.
                        ClonedRecordFactory cloner = new ClonedRecordFactory { Host = this, copy = CreateSerializer().Deserialize<DeviceConfig>(CreateSerializer().Serialize(camera)) };
                        object result = RunWithoutLock<object>(cloner.Clone);
                        // The clone result is round-tripped into a dictionary so its "success" and
                        // "errors" members can be read whatever its concrete type is.
                        Dictionary<string, object> reply = CreateSerializer().Deserialize<Dictionary<string, object>>(CreateSerializer().Serialize(result));
                        if (!Convert.ToBoolean(reply["success"])) throw new Exception("Failed to read " + camera.name + ": " + string.Join("; ", CreateSerializer().Deserialize<string[]>(CreateSerializer().Serialize(reply["errors"]))));
                        // If the cameras were edited while the read ran, this camera is not marked
                        // done and the whole pass must start again.
                        if (state.configuration != SerializeCameras()) throw new Exception("The camera configuration changed during synchronization. Restart synchronization");
                        // Here passCompleted is true while cameras remain; with 3 cameras and a
                        // second read just finished, it returns completed 2, total 3,
                        // passCompleted true.
                        state.completed.Add(camera.id); return new { passCompleted = state.completed.Count < cameras.Count, completed = state.completed.Count, total = cameras.Count, result = result };
                    }
                    finally { state.reading = false; }
                }
            }
            else if (step != "finish") throw new Exception("Unknown synchronization step");
            // Reached by start, finish and skipped reads; CanSync checks the admin role again and
            // compares progress to the camera count.
            return new { passCompleted = CanSync(session, cookie), completed = state.completed.Count, total = cameras.Count, cameras = state.completed.ToArray() };
        }
        string ParkingCapacityFile { get { return Path.Combine(dataDir, "ParkingLotCapacity.json"); } }
        /// <summary>
        /// The stored backup keeps this hash, so changing a camera's ip, ports, channel or vendor
        /// makes its saved baseline no longer count as known.
        /// </summary>
        static string CameraCapacityIdentity(DeviceConfig camera)
        {
            return KeyDerivation.HashToken(CreateSerializer().Serialize(new { client = camera.ip, httpPort = camera.httpPort, sdkPort = camera.sdkPort, channel = camera.channel, brand = camera.vendor }));
        }
        long GetMutationRevision(DeviceConfig camera)
        {
            // The ref flag makes sure Monitor.Exit runs only when the lock was actually taken; a
            // camera with no entry reads as revision 0.
            bool locked = false; try { Monitor.Enter(gate, ref locked); if (capacityMutationRevisions == null) capacityMutationRevisions = new Dictionary<string, long>(); return capacityMutationRevisions.TryGetValue(camera.id, out long revision) ? revision : 0; }
            finally { if (locked) Monitor.Exit(gate); }
        }
        void IncrementMutationRevision(DeviceConfig camera)
        {
            // Monitor locks are reentrant, so calling GetMutationRevision while already holding
            // gate does not block; revision 4 becomes 5.
            bool locked = false; try { Monitor.Enter(gate, ref locked); if (capacityMutationRevisions == null) capacityMutationRevisions = new Dictionary<string, long>(); capacityMutationRevisions[camera.id] = GetMutationRevision(camera) + 1; }
            finally { if (locked) Monitor.Exit(gate); }
        }
        bool IsRevisionCurrent(DeviceConfig camera, long revision)
        {
            // The revision is stale if it moved after the caller read it, or if the camera id is
            // no longer in cameras.
            bool locked = false; try { Monitor.Enter(gate, ref locked); return GetMutationRevision(camera) == revision && cameras.Any(c => string.Equals(c.id, camera.id, StringComparison.Ordinal)); }
            finally { if (locked) Monitor.Exit(gate); }
        }
        void SaveCameraRecordsIfCurrent(DeviceConfig camera, List<VehicleRecord> vehicles, long revision)
        {
            // The caller reads the revision beforehand; any increment in between makes this throw
            // before registrations are applied.
            if (!IsRevisionCurrent(camera, revision)) throw new Exception("Camera configuration changed. Refresh and retry");
            ApplyCameraRegistrations(camera, vehicles);
        }
        /// <summary>
        /// Null becomes "", then the value is trimmed, NFC-normalised and upper-cased; " ab12 "
        /// becomes "AB12". Every plate comparison below uses this on both sides.
        /// </summary>
        static string NormalizePlate(string plate) { return (plate ?? "").Trim().Normalize(NormalizationForm.FormC).ToUpperInvariant(); }
        static bool ReadBool(Dictionary<string, object> values, string key)
        {
            object value;
            // The value must already be a real bool, so the string "true" or the number 1 is
            // rejected.
            if (!values.TryGetValue(key, out value) || !(value is bool)) throw new Exception("Invalid parking capacity option");
            return (bool)value;
        }
        static int ReadLimit(Dictionary<string, object> values, bool enabled)
        {
            object value;
            // The limit must be an int up to 1,000,000 and at least 1 when enabled; a limit of 0
            // is accepted only for a disabled camera.
            if (!values.TryGetValue("limit", out value) || !(value is int) || (int)value < (enabled ? 1 : 0) || (int)value > 1000000) throw new Exception("Invalid parking capacity limit");
            return (int)value;
        }
        static QuotaConfig ParseCapacityStore(string json)
        {
            // Requires schemaVersion 1 and a "cameras" object; any bad entry rejects the whole
            // file rather than being skipped.
            var store = CreateSerializer().Deserialize<Dictionary<string, object>>(json); if (store == null || GetInt(store, "schemaVersion", 0) != 1 || !store.ContainsKey("cameras") || !(store["cameras"] is Dictionary<string, object>)) throw new Exception("Invalid parking capacity file");
            // Keys may hold only letters, digits, '.', '_' and '-', and may not start or end with
            // a dot. Each version must be a GUID in "D" format.
            QuotaConfig config = new QuotaConfig(); foreach (var entry in (Dictionary<string, object>)store["cameras"]) { if (!Regex.IsMatch(entry.Key, "^(?!\\.)(?!.*\\.$)[A-Za-z0-9._-]+$") || !(entry.Value is Dictionary<string, object>)) throw new Exception("Invalid parking camera identity"); var settings = (Dictionary<string, object>)entry.Value; bool enabled = ReadBool(settings, "enabled"), allowOverCapacity = ReadBool(settings, "allowOverCapacity"); string version = GetString(settings, "version"); Guid parsedVersion; if (!Guid.TryParseExact(version, "D", out parsedVersion)) throw new Exception("Invalid parking capacity version"); config.cameras[entry.Key] = new CameraQuota { enabled = enabled, allowOverCapacity = allowOverCapacity, limit = ReadLimit(settings, enabled), version = version }; } return config;
        }
        QuotaConfig LoadCapacityStore()
        {
            // With no file, no camera has capacity settings; a corrupt file throws out of
            // ParseCapacityStore.
            if (!FileProtection.EncryptedFileExists(ParkingCapacityFile)) return new QuotaConfig();
            return ParseCapacityStore(FileProtection.ReadEncryptedFile(ParkingCapacityFile));
        }
        CameraQuota GetCameraCapacity(DeviceConfig camera)
        {
            CameraQuota quota;
            // A camera with no stored entry gets a new CameraQuota.
            return LoadCapacityStore().cameras.TryGetValue(camera.id, out quota) ? quota : new CameraQuota();
        }
        /// <summary>
        /// A record counts as a sample when its id has the fixed prefix or its raw "saveStatus"
        /// equals "Saved", ignoring case.
        /// </summary>
        static bool IsSampleRecord(StorageModels.VisitorRecord record) { object saveStatus; return record.id.StartsWith(Resources.Messages.gg(), StringComparison.Ordinal) || (record.raw != null && record.raw.TryGetValue("saveStatus", out saveStatus) && string.Equals(Convert.ToString(saveStatus), "Saved", StringComparison.OrdinalIgnoreCase)); }
        PendingRows BuildCapacitySnapshot(DeviceConfig camera)
        {
            PendingRows snapshot = new PendingRows();
            // In demo mode the in-memory samples are the count, and the count is known only if
            // this camera has a sample list.
            if (demo)
            {
                List<VehicleRecord> cameraSamples;
                if (samples.TryGetValue(camera.id, out cameraSamples)) { snapshot.known = true; snapshot.rows = cameraSamples.Select(ToBackupRecord).ToList(); }
                return snapshot;
            }
            // Any exception while loading is caught below and turns into known = false, which
            // callers report as still loading or needing sync.
            try
            {
                var index = LoadBackupIndex();
                StorageModels.SourceStatus status;
                var backup = LoadBackupFile(camera.id);
                // The count is trusted only if the backup is a complete capacity baseline for this
                // same camera id, IP and connection identity, and the index entry exists without
                // needsRefresh.
                snapshot.known = backup.capacityBaseline && backup.capacityIdentity == CameraCapacityIdentity(camera) && backup.complete && backup.sourceId == camera.id && backup.cameraIp == camera.ip && index.entries.TryGetValue(camera.id, out status) && !status.needsRefresh;
                snapshot.rows = backup.records.Where(IsRealVisitor).ToList();
                // Counts distinct non-empty record ids among sample records, not the records
                // themselves.
                snapshot.pending = backup.records.Where(IsSampleRecord).Select(record => record.id).Where(id => id != "").Distinct(StringComparer.Ordinal).Count();
                // NumberStyles.None rejects signs and whitespace, so "-1" or " 5" in any counted
                // row makes the count unknown.
                if (snapshot.rows.Any(record => record.id == null || !int.TryParse(record.id, NumberStyles.None, CultureInfo.InvariantCulture, out int number) || number < 0)) snapshot.known = false;
            }
            catch { snapshot.known = false; }
            return snapshot;
        }
        string ComputeCapacityFingerprint(DeviceConfig camera, CameraQuota quota, PendingRows snapshot)
        {
            // The plate set is distinct and sorted ordinally, so the same plates always give the
            // same hash.
            string[] plates = snapshot.rows.Select(NormalizedPlateOf).Where(plate => plate != "").Distinct(StringComparer.Ordinal).OrderBy(plate => plate, StringComparer.Ordinal).ToArray();
            // Adding or removing any plate, saving settings (which creates a new version GUID) or
            // a change in the known flag changes the fingerprint and voids earlier tokens.
            return KeyDerivation.HashToken(CreateSerializer().Serialize(new { cameraId = camera.id, cameraIp = camera.ip, version = quota.version, enabled = quota.enabled, limit = quota.limit, allowOverCapacity = quota.allowOverCapacity, countKnown = snapshot.known, exactPlates = plates }));
        }
        string SignPayload(string payload)
        {
            // The 32-byte secret is made on first use and then reused for every later signature.
            if (parkingCapacityTokenSecret == null) { parkingCapacityTokenSecret = new byte[32]; using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(parkingCapacityTokenSecret); }
            using (HMACSHA256 hmac = new HMACSHA256(parkingCapacityTokenSecret)) return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(payload)));
        }
        string CreateConfirmationToken(DeviceConfig camera, Dictionary<string, object> request, CameraQuota quota, PendingRows snapshot)
        {
            // list is kept only when recordId is non-empty. The expiry is five minutes ahead in
            // round-trip "O" format.
            ChangeKey key = new ChangeKey { camera = camera.id, plate = NormalizePlate(GetString(request, "plate")), recordId = GetString(request, "recordId"), list = GetString(request, "recordId") == "" ? "" : GetString(request, "list"), oldPlate = NormalizePlate(GetString(request, "oldPlate")), fingerprint = ComputeCapacityFingerprint(camera, quota, snapshot), expires = DateTime.UtcNow.AddMinutes(5).ToString("O") };
            // The token is Base64(JSON ChangeKey) + "." + Base64(HMAC of that Base64 text).
            string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(CreateSerializer().Serialize(key))); return encoded + "." + SignPayload(encoded);
        }
        bool VerifyConfirmationToken(DeviceConfig camera, Dictionary<string, object> request, CameraQuota quota, PendingRows snapshot)
        {
            try
            {
                // The token must have exactly two parts, and the payload's length is bounded
                // before any further work.
                string[] parts = GetString(request, "capacityToken").Split('.'); if (parts.Length != 2 || parts[0].Length > MaxParkingIdsPerFolder) return false;
                // XORs the lengths and ORs in the XOR of every byte pair, so any difference leaves
                // a non-zero result without stopping early.
                byte[] expected = Convert.FromBase64String(SignPayload(parts[0])), actual = Convert.FromBase64String(parts[1]); int difference = expected.Length ^ actual.Length; for (int i = 0; i < Math.Min(expected.Length, actual.Length); i++) difference |= expected[i] ^ actual[i];
                if (difference != 0) return false;
                // The payload is decoded only after its signature matches; bad Base64 or JSON
                // throws and is caught as false.
                ChangeKey key = CreateSerializer().Deserialize<ChangeKey>(Encoding.UTF8.GetString(Convert.FromBase64String(parts[0])));
                DateTime expires;
                // The expiry must not have passed and must be no more than six minutes ahead.
                // Every request field is normalised the same way as at issue, and the fingerprint
                // is recomputed from the current state, so any change since issue fails.
                return DateTime.TryParse(key.expires, null, DateTimeStyles.RoundtripKind, out expires) && expires >= DateTime.UtcNow && expires <= DateTime.UtcNow.AddMinutes(6) && key.camera == camera.id && key.plate == NormalizePlate(GetString(request, "plate")) && key.recordId == GetString(request, "recordId") && key.list == (GetString(request, "recordId") == "" ? "" : GetString(request, "list")) && key.oldPlate == NormalizePlate(GetString(request, "oldPlate")) && key.fingerprint == ComputeCapacityFingerprint(camera, quota, snapshot);
            }
            catch { return false; }
        }
        QuotaStatus BuildCapacityStatus(DeviceConfig camera, Dictionary<string, object> request, CameraQuota quota, PendingRows snapshot)
        {
            // count is the number of distinct non-empty plate keys. With plates A, B and C and a
            // limit of 3, a new plate D projects 4, while an existing plate B projects 3.
            HashSet<string> plates = new HashSet<string>(snapshot.rows.Select(NormalizedPlateOf).Where(key => key != ""), StringComparer.Ordinal); int count = plates.Count; string plate = NormalizePlate(GetString(request, "plate"));
            string recordId = GetString(request, "recordId");
            // With a recordId, the set is rebuilt without rows whose id equals recordId before
            // the submitted plate is added.
            if (recordId != "")
            {
                plates = new HashSet<string>(snapshot.rows.Where(row => !string.Equals(row.id, recordId, StringComparison.Ordinal)).Select(NormalizedPlateOf).Where(key => key != ""), StringComparer.Ordinal);
            }
            // Without a plate, the projected count equals the current count.
            if (plate != "") plates.Add(plate); int projected = plate == "" ? count : plates.Count;
            // Confirmation is required only when the camera is enabled, the count is known,
            // over-capacity is allowed and the projection exceeds the limit. For edits the
            // projection must also grow the count. A token is issued only when a plate is given.
            return new QuotaStatus { cameraId = camera.id, version = quota.version, confirmationContext = quota.enabled && snapshot.known ? ComputeCapacityFingerprint(camera, quota, snapshot) : "", enabled = quota.enabled, limit = quota.limit, allowOverCapacity = quota.allowOverCapacity, count = count, remaining = Math.Max(0, quota.limit - count), overBy = Math.Max(0, count - quota.limit), projectedCount = projected, pendingCount = snapshot.pending, countKnown = snapshot.known, needsSync = quota.enabled && !snapshot.known, requiresConfirmation = quota.enabled && snapshot.known && projected > quota.limit && quota.allowOverCapacity && (recordId == "" || projected > count), token = quota.enabled && snapshot.known && plate != "" ? CreateConfirmationToken(camera, request, quota, snapshot) : "" };
        }
        object HandleCapacityAction(string operation, Dictionary<string, object> request, UserSession session)
        {
            // The two actions are gated separately: "save" needs the Administrator role string,
            // "check" needs AccountStore.IsAdmin.
            if (operation == "save" && session.role != "Administrator") throw new UnauthorizedAccessException("Only an administrator may load authoritative parking capacity settings");
            if (operation == "check" && !AccountStore.IsAdmin(session)) throw new UnauthorizedAccessException("Insufficient privileges");
            DeviceConfig camera = FindCameraById(GetString(request, "cameraId"));
            if (operation == "save")
            {
                bool enabled = ReadBool(request, "enabled"), allowOverCapacity = ReadBool(request, "allowOverCapacity");
                int limit = ReadLimit(request, enabled);
                QuotaConfig store = LoadCapacityStore();
                // Each save gets a fresh GUID version, which changes the fingerprint and so voids
                // every token issued under the old settings.
                store.cameras[camera.id] = new CameraQuota { enabled = enabled, allowOverCapacity = allowOverCapacity, limit = limit, version = Guid.NewGuid().ToString("D") };
                FileProtection.WriteEncryptedFile(ParkingCapacityFile, CreateSerializer().Serialize(store));
            }
            else if (operation != "check") throw new Exception("Unknown parking capacity operation");
            // The status is rebuilt from the file just written, so the caller sees the stored
            // values.
            return new { settings = this.BuildCapacityStatus(camera, request, this.GetCameraCapacity(camera), this.BuildCapacitySnapshot(camera)) };
        }
        /// <summary>
        /// edit is true for an edit. Otherwise recordId and oldPlate are removed from a copy, leaving the
        /// caller's dictionary untouched.
        /// </summary>
        void EnsureWithinCapacity(DeviceConfig camera, Dictionary<string, object> request, bool edit = false)
        {
            if (!edit) { request = new Dictionary<string, object>(request); request.Remove("recordId"); request.Remove("oldPlate"); }
            CameraQuota quota = this.GetCameraCapacity(camera);
            if (!quota.enabled) return;
            PendingRows snapshot = this.BuildCapacitySnapshot(camera);
            if (!snapshot.known) throw new Exception("Parking capacity has not finished loading. Retry shortly");
            QuotaStatus status = this.BuildCapacityStatus(camera, request, quota, snapshot);
            // An edit that does not raise the count passes even above the limit; with count 10,
            // projection 10 and limit 8 it is allowed.
            if (edit && status.projectedCount <= status.count) return;
            if (status.projectedCount <= quota.limit) return;
            if (!quota.allowOverCapacity) throw new Exception("Parking capacity is full");
            object confirm;
            // Needs an actual bool true in confirmOverCapacity plus a token that verifies against
            // the current state.
            if (!request.TryGetValue("confirmOverCapacity", out confirm) || !(confirm is bool) || !(bool)confirm || !VerifyConfirmationToken(camera, request, quota, snapshot)) throw new Exception("Missing over-capacity confirmation");
        }
        /// <summary>
        /// echo is the client's echo of an earlier QuotaStatus. A cleaned copy of the request is
        /// returned, without the confirmation fields.
        /// </summary>
        Dictionary<string, object> ApplyConfirmation(DeviceConfig camera, Dictionary<string, object> request, Dictionary<string, object> echo, bool edit = false)
        {
            Dictionary<string, object> cleaned = new Dictionary<string, object>(request); cleaned.Remove("confirmOverCapacity"); cleaned.Remove("capacityToken");
            if (!edit) { cleaned.Remove("recordId"); cleaned.Remove("oldPlate"); }
            CameraQuota quota = this.GetCameraCapacity(camera);
            if (!quota.enabled) return cleaned;
            PendingRows snapshot = this.BuildCapacitySnapshot(camera);
            if (!snapshot.known) throw new Exception("Parking capacity has not finished loading. Retry shortly");
            QuotaStatus status = this.BuildCapacityStatus(camera, cleaned, quota, snapshot);
            if ((edit && status.projectedCount <= status.count) || status.projectedCount <= quota.limit) return cleaned;
            if (!quota.allowOverCapacity) throw new Exception("Parking capacity is full");
            object confirm, count, limit, projected;
            // The echo must match the freshly computed confirmationContext, camera, plate,
            // count, limit and projectedCount exactly. In edit mode, recordId, list and
            // oldPlate must match too.
            bool confirmed = echo != null && echo.TryGetValue("confirmOverCapacity", out confirm) && confirm is bool && (bool)confirm && GetString(echo, "confirmationContext") == status.confirmationContext && GetString(echo, "cameraId") == camera.id && NormalizePlate(GetString(echo, "plate")) == NormalizePlate(GetString(cleaned, "plate")) && echo.TryGetValue("count", out count) && count is int && (int)count == status.count && echo.TryGetValue("limit", out limit) && limit is int && (int)limit == status.limit && echo.TryGetValue("projectedCount", out projected) && projected is int && (int)projected == status.projectedCount && (!edit || (GetString(echo, "recordId") == GetString(cleaned, "recordId") && GetString(echo, "list") == GetString(cleaned, "list") && NormalizePlate(GetString(echo, "oldPlate")) == NormalizePlate(GetString(cleaned, "oldPlate"))));
            if (!confirmed) throw new Exception("Confirm the over-capacity allocation before saving");
            // The token comes from the status just computed, so EnsureWithinCapacity re-verifies
            // through the same path that nothing changed between the two calls.
            cleaned["confirmOverCapacity"] = true; cleaned["capacityToken"] = status.token; this.EnsureWithinCapacity(camera, cleaned, edit);
            return cleaned;
        }
        /// <summary>
        /// The file is rewritten only when the camera actually had an entry.
        /// </summary>
        void RemoveCameraCapacity(string cameraId) { var store = LoadCapacityStore(); if (store.cameras.Remove(cameraId)) FileProtection.WriteEncryptedFile(ParkingCapacityFile, CreateSerializer().Serialize(store)); }
        bool IsParkingIdLocation(string location)
        {
            // Splits at the last dot; a null value, or one with nothing before the dot, gives
            // false.
            int dot = (location ?? "").LastIndexOf(".", StringComparison.Ordinal);
            return dot > 0 && IsIdInFolder(LoadIdRanges(LoadFolders()), location.Substring(0, dot), location.Substring(dot + 1));
        }
        void ValidateOwnerRequest(Dictionary<string, object> request)
        {
            // Both deviceId and sample are required before the location update is attempted.
            if (GetString(request, "deviceId") == "" || GetString(request, "sample") == "") throw new Exception("Zone sample data is incomplete");
            TryUpdateLocation(request);
        }
        ChangeOptions BuildOwnerChange(VehicleRecord vehicle, Dictionary<string, object> request)
        {
            // Rejects stale edits: the projected location and the submitted name and phone must
            // equal the stored ones, with null stored values treated as "".
            if (GetString(request, "sample") == "" || (vehicle.registrationLocation ?? "") != (ResolveFolderKey(request, true) ?? "")) throw new Exception("Zone location differs; reload data.");
            string storedName = vehicle.name ?? "", storedPhone = vehicle.phone ?? ""; if (storedName != GetString(request, "name") || storedPhone != GetString(request, "phone")) throw new Exception("名称或电话有变化，请刷新后重试");
            string ownerName = GetString(request, "ownerName").Trim(), ownerPhone = GetString(request, "ownerPhone").Trim(), plate = GetString(request, "plate").Trim();
            // The plate must be non-empty, at most 31 UTF-8 bytes and free of control characters.
            // A changed owner name may be up to 128 characters. Comparisons trim both sides, so
            // whitespace-only edits do not count as changes.
            bool nameChanged = ownerName != storedName.Trim(), phoneChanged = ownerPhone != storedPhone.Trim(); if (plate == "" || Encoding.UTF8.GetByteCount(plate) > 31 || plate.Any(char.IsControl)) throw new Exception("车牌号码无效"); if (nameChanged) { if (ownerName == "" || ownerName.Length > 128 || ownerName.Any(char.IsControl)) throw new Exception("Invalid parking owner name"); }
            if (phoneChanged) { if (ownerPhone == "" || Encoding.UTF8.GetByteCount(ownerPhone) > 31 || ownerPhone.Any(char.IsControl)) throw new Exception("手机号码无效"); }
            // At least one of name, phone or plate must differ from the stored (trimmed) value.
            if (!nameChanged && !phoneChanged && plate == (vehicle.plate ?? "").Trim()) throw new Exception("请至少修改一个车主信息");
            // ParseCapturePeriod yields a nullable amount; name or phone changes are refused when it has
            // no value, and currency is read only when an amount exists.
            decimal? payment = ParseCapturePeriod(request); if (nameChanged || phoneChanged) { if (!payment.HasValue) throw new Exception("当前事件没有支付金额；请先在金额为零的进入或离开事件上修改车主或手机号码。"); }
            return new ChangeOptions { ownerChanged = nameChanged, phoneChanged = phoneChanged, previousName = storedName, previousPhone = storedPhone, location = vehicle.registrationLocation, payment = payment, currency = payment.HasValue ? GetString(request, "currency") : "" };
        }
    }
}
