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
        string ComputeSiteHash(string bk)
        {
            string bl = "";
            foreach (string bm in new string[] { "LB_TOP", "LB_DESKTOP" })
            {
                string bm2 = (bk ?? "").Split(';').Select(bn => bn.Trim()).FirstOrDefault(bn => bn.StartsWith(bm + "=", StringComparison.OrdinalIgnoreCase));
                if (bm2 != null) { bl = bm2; break; }
            }
            using (SHA256 bo = SHA256.Create()) return Convert.ToBase64String(bo.ComputeHash(Encoding.UTF8.GetBytes(bl)));
        }
        /// <summary>
        /// Takes only the connection fields of each camera and sorts them by
        /// ip:httpPort:sdkPort:channel, so the string does not depend on list order or on names and
        /// ids. Comparing this string is how a configuration change is detected.
        /// </summary>
        string SerializeCameras()
        {
            return CreateSerializer().Serialize(cameras.Select(bk => new { ip = bk.ip, httpPort = bk.httpPort, sdkPort = bk.sdkPort, channel = bk.channel, vendor = bk.vendor }).OrderBy(bk => (string)bk.ip + ":" + bk.httpPort + ":" + bk.sdkPort + ":" + bk.channel));
        }
        /// <summary>
        /// Makes a new state when the existing one is missing, expired, or was built for a
        /// different camera configuration. Making a new state also purges every expired entry.
        /// </summary>
        CacheWindow GetOrCreateSyncState(string bk)
        {
            string bl = ComputeSiteHash(bk), bm = SerializeCameras();
            CacheWindow bn;
            if (!siteSyncStates.TryGetValue(bl, out bn) || bn.expires < DateTime.UtcNow || bn.configuration != bm)
            {
                // ToArray copies the keys first, because removing entries from a Dictionary while
                // enumerating it throws.
                foreach (string bo in siteSyncStates.Where(bp => bp.Value.expires < DateTime.UtcNow).Select(bp => bp.Key).ToArray()) siteSyncStates.Remove(bo);
                bn = new CacheWindow { configuration = bm }; siteSyncStates[bl] = bn;
            }
            return bn;
        }
        /// <summary>
        /// Calling this can itself reset the site's state, because GetOrCreateSyncState replaces
        /// stale entries.
        /// </summary>
        bool CanSync(UserSession bk, string bl) { return AccountStore.IsAdmin(bk) && cameras.Count > 0 && GetOrCreateSyncState(bl).completed.Count < cameras.Count; }
        /// <summary>
        /// bk is the step name, bl the site string and bn the request fields; every successful step
        /// ends with the progress summary below.
        /// </summary>
        object HandleSyncAction(string bk, string bl, UserSession bm, Dictionary<string, object> bn)
        {
            if (!AccountStore.IsAdmin(bm)) throw new Exception("Insufficient privileges");
            CacheWindow bo = GetOrCreateSyncState(bl);
            if (bk == "start")
            {
                // The reading flag stops a start from clearing progress while a read for the same
                // site is still running.
                if (bo.reading) throw new Exception("A synchronization step is already running");
                bo.completed.Clear();
            }
            else if (bk == "read")
            {
                if (bo.reading) throw new Exception("A synchronization step is already running");
                DeviceConfig bp = FindCameraById(GetString(bn, "cameraId"));
                // A camera already read in this pass is skipped and falls through to the summary,
                // so repeating a read changes nothing.
                if (!bo.completed.Contains(bp.id))
                {
                    bo.reading = true; try
                    {
                        // Round-tripping through the serializer hands the cloner a separate
                        // DeviceConfig rather than the live one held in cameras.
                        ClonedRecordFactory bs = new ClonedRecordFactory { Host = this, copy = CreateSerializer().Deserialize<DeviceConfig>(CreateSerializer().Serialize(bp)) };
                        object bq = RunWithoutLock<object>(bs.Clone);
                        // The clone result is round-tripped into a dictionary so its "success" and
                        // "errors" members can be read whatever its concrete type is.
                        Dictionary<string, object> br = CreateSerializer().Deserialize<Dictionary<string, object>>(CreateSerializer().Serialize(bq));
                        if (!Convert.ToBoolean(br["success"])) throw new Exception("Failed to read " + bp.name + ": " + string.Join("; ", CreateSerializer().Deserialize<string[]>(CreateSerializer().Serialize(br["errors"]))));
                        // If the cameras were edited while the read ran, this camera is not marked
                        // done and the whole pass must start again.
                        if (bo.configuration != SerializeCameras()) throw new Exception("The camera configuration changed during synchronization. Restart synchronization");
                        // Here passCompleted is true while cameras remain; with 3 cameras and a
                        // second read just finished, it returns completed 2, total 3,
                        // passCompleted true.
                        bo.completed.Add(bp.id); return new { passCompleted = bo.completed.Count < cameras.Count, completed = bo.completed.Count, total = cameras.Count, result = bq };
                    }
                    finally { bo.reading = false; }
                }
            }
            else if (bk != "finish") throw new Exception("Unknown synchronization step");
            // Reached by start, finish and skipped reads; CanSync checks the admin role again and
            // compares progress to the camera count.
            return new { passCompleted = CanSync(bm, bl), completed = bo.completed.Count, total = cameras.Count, cameras = bo.completed.ToArray() };
        }
        string ParkingCapacityFile { get { return Path.Combine(dataDir, "ParkingLotCapacity.json"); } }
        /// <summary>
        /// The stored backup keeps this hash, so changing a camera's ip, ports, channel or vendor
        /// makes its saved baseline no longer count as known.
        /// </summary>
        static string CameraCapacityIdentity(DeviceConfig bk)
        {
            return KeyDerivation.HashToken(CreateSerializer().Serialize(new { client = bk.ip, httpPort = bk.httpPort, sdkPort = bk.sdkPort, channel = bk.channel, brand = bk.vendor }));
        }
        long GetMutationRevision(DeviceConfig bk)
        {
            // The ref flag makes sure Monitor.Exit runs only when the lock was actually taken; a
            // camera with no entry reads as revision 0.
            bool bl = false; try { Monitor.Enter(gate, ref bl); if (capacityMutationRevisions == null) capacityMutationRevisions = new Dictionary<string, long>(); return capacityMutationRevisions.TryGetValue(bk.id, out long bm) ? bm : 0; }
            finally { if (bl) Monitor.Exit(gate); }
        }
        void IncrementMutationRevision(DeviceConfig bk)
        {
            // Monitor locks are reentrant, so calling GetMutationRevision while already holding
            // gate does not block; revision 4 becomes 5.
            bool bl = false; try { Monitor.Enter(gate, ref bl); if (capacityMutationRevisions == null) capacityMutationRevisions = new Dictionary<string, long>(); capacityMutationRevisions[bk.id] = GetMutationRevision(bk) + 1; }
            finally { if (bl) Monitor.Exit(gate); }
        }
        bool IsRevisionCurrent(DeviceConfig bk, long bl)
        {
            // The revision is stale if it moved after the caller read it, or if the camera id is
            // no longer in cameras.
            bool bm = false; try { Monitor.Enter(gate, ref bm); return GetMutationRevision(bk) == bl && cameras.Any(c => string.Equals(c.id, bk.id, StringComparison.Ordinal)); }
            finally { if (bm) Monitor.Exit(gate); }
        }
        void SyncCameraSamples(DeviceConfig bk, List<VehicleRecord> bl, long bm)
        {
            // The caller reads the revision beforehand; any increment in between makes this throw
            // before registrations are applied.
            if (!IsRevisionCurrent(bk, bm)) throw new Exception("Camera configuration changed. Refresh and retry");
            ApplyCameraRegistrations(bk, bl);
        }
        /// <summary>
        /// Null becomes "", then the value is trimmed, NFC-normalised and upper-cased; " ab12 "
        /// becomes "AB12". Every plate comparison below uses this on both sides.
        /// </summary>
        static string NormalizePlate(string bk) { return (bk ?? "").Trim().Normalize(NormalizationForm.FormC).ToUpperInvariant(); }
        static bool ReadBool(Dictionary<string, object> bk, string bl)
        {
            object bm;
            // The value must already be a real bool, so the string "true" or the number 1 is
            // rejected.
            if (!bk.TryGetValue(bl, out bm) || !(bm is bool)) throw new Exception("Invalid parking capacity option");
            return (bool)bm;
        }
        static int ReadLimit(Dictionary<string, object> bk, bool bl)
        {
            object bm;
            // The limit must be an int up to 1,000,000 and at least 1 when enabled; a limit of 0
            // is accepted only for a disabled camera.
            if (!bk.TryGetValue("limit", out bm) || !(bm is int) || (int)bm < (bl ? 1 : 0) || (int)bm > 1000000) throw new Exception("Invalid parking capacity limit");
            return (int)bm;
        }
        static QuotaConfig ParseCapacityStore(string bk)
        {
            // Requires schemaVersion 1 and a "cameras" object; any bad entry rejects the whole
            // file rather than being skipped.
            var bl = CreateSerializer().Deserialize<Dictionary<string, object>>(bk); if (bl == null || GetInt(bl, "schemaVersion", 0) != 1 || !bl.ContainsKey("cameras") || !(bl["cameras"] is Dictionary<string, object>)) throw new Exception("Invalid parking capacity file");
            // Keys may hold only letters, digits, '.', '_' and '-', and may not start or end with
            // a dot. Each version must be a GUID in "D" format.
            QuotaConfig bm = new QuotaConfig(); foreach (var bn in (Dictionary<string, object>)bl["cameras"]) { if (!Regex.IsMatch(bn.Key, "^(?!\\.)(?!.*\\.$)[A-Za-z0-9._-]+$") || !(bn.Value is Dictionary<string, object>)) throw new Exception("Invalid parking camera identity"); var bo = (Dictionary<string, object>)bn.Value; bool bp = ReadBool(bo, "enabled"), bq = ReadBool(bo, "allowOverCapacity"); string br = GetString(bo, "version"); Guid bs; if (!Guid.TryParseExact(br, "D", out bs)) throw new Exception("Invalid parking capacity version"); bm.cameras[bn.Key] = new CameraQuota { enabled = bp, allowOverCapacity = bq, limit = ReadLimit(bo, bp), version = br }; } return bm;
        }
        QuotaConfig LoadCapacityStore()
        {
            // With no file, no camera has capacity settings; a corrupt file throws out of
            // ParseCapacityStore.
            if (!FileProtection.EncryptedFileExists(ParkingCapacityFile)) return new QuotaConfig();
            return ParseCapacityStore(FileProtection.ReadEncryptedFile(ParkingCapacityFile));
        }
        CameraQuota GetCameraCapacity(DeviceConfig bk)
        {
            CameraQuota bl;
            // A camera with no stored entry gets a new CameraQuota.
            return LoadCapacityStore().cameras.TryGetValue(bk.id, out bl) ? bl : new CameraQuota();
        }
        /// <summary>
        /// A record counts as a sample when its id has the fixed prefix or its raw "saveStatus"
        /// equals "Saved", ignoring case.
        /// </summary>
        static bool IsSampleRecord(StorageModels.VisitorRecord bk) { object bl; return bk.id.StartsWith(Resources.Messages.gg(), StringComparison.Ordinal) || (bk.raw != null && bk.raw.TryGetValue("saveStatus", out bl) && string.Equals(Convert.ToString(bl), "Saved", StringComparison.OrdinalIgnoreCase)); }
        PendingRows BuildCapacitySnapshot(DeviceConfig bk)
        {
            PendingRows bl = new PendingRows();
            // In demo mode the in-memory samples are the count, and the count is known only if
            // this camera has a sample list.
            if (demo)
            {
                List<VehicleRecord> bm;
                if (samples.TryGetValue(bk.id, out bm)) { bl.known = true; bl.rows = bm.Select(ToBackupRecord).ToList(); }
                return bl;
            }
            // Any exception while loading is caught below and turns into known = false, which
            // callers report as still loading or needing sync.
            try
            {
                var bn = LoadBackupIndex();
                StorageModels.SourceStatus bo;
                var bp = LoadBackupFile(bk.id);
                // The count is trusted only if the backup is a complete capacity baseline for this
                // same camera id, IP and connection identity, and the index entry exists without
                // needsRefresh.
                bl.known = bp.capacityBaseline && bp.capacityIdentity == CameraCapacityIdentity(bk) && bp.complete && bp.sourceId == bk.id && bp.cameraIp == bk.ip && bn.entries.TryGetValue(bk.id, out bo) && !bo.needsRefresh;
                bl.rows = bp.records.Where(IsRealVisitor).ToList();
                // Counts distinct non-empty record ids among sample records, not the records
                // themselves.
                bl.pending = bp.records.Where(IsSampleRecord).Select(bq => bq.id).Where(bq => bq != "").Distinct(StringComparer.Ordinal).Count();
                // NumberStyles.None rejects signs and whitespace, so "-1" or " 5" in any counted
                // row makes the count unknown.
                if (bl.rows.Any(bq => bq.id == null || !int.TryParse(bq.id, NumberStyles.None, CultureInfo.InvariantCulture, out int br) || br < 0)) bl.known = false;
            }
            catch { bl.known = false; }
            return bl;
        }
        string ComputeCapacityFingerprint(DeviceConfig bk, CameraQuota bl, PendingRows bm)
        {
            // The plate set is distinct and sorted ordinally, so the same plates always give the
            // same hash.
            string[] bn = bm.rows.Select(NormalizedPlateOf).Where(bo => bo != "").Distinct(StringComparer.Ordinal).OrderBy(bo => bo, StringComparer.Ordinal).ToArray();
            // Adding or removing any plate, saving settings (which creates a new version GUID) or
            // a change in the known flag changes the fingerprint and voids earlier tokens.
            return KeyDerivation.HashToken(CreateSerializer().Serialize(new { cameraId = bk.id, cameraIp = bk.ip, version = bl.version, enabled = bl.enabled, limit = bl.limit, allowOverCapacity = bl.allowOverCapacity, countKnown = bm.known, exactPlates = bn }));
        }
        string SignPayload(string bk)
        {
            // The 32-byte secret is made on first use and then reused for every later signature.
            if (parkingCapacityTokenSecret == null) { parkingCapacityTokenSecret = new byte[32]; using (RandomNumberGenerator bl = RandomNumberGenerator.Create()) bl.GetBytes(parkingCapacityTokenSecret); }
            using (HMACSHA256 bm = new HMACSHA256(parkingCapacityTokenSecret)) return Convert.ToBase64String(bm.ComputeHash(Encoding.UTF8.GetBytes(bk)));
        }
        string CreateConfirmationToken(DeviceConfig bk, Dictionary<string, object> bl, CameraQuota bm, PendingRows bn)
        {
            // list is kept only when recordId is non-empty. The expiry is five minutes ahead in
            // round-trip "O" format.
            ChangeKey bo = new ChangeKey { camera = bk.id, plate = NormalizePlate(GetString(bl, "plate")), recordId = GetString(bl, "recordId"), list = GetString(bl, "recordId") == "" ? "" : GetString(bl, "list"), oldPlate = NormalizePlate(GetString(bl, "oldPlate")), fingerprint = ComputeCapacityFingerprint(bk, bm, bn), expires = DateTime.UtcNow.AddMinutes(5).ToString("O") };
            // The token is Base64(JSON ChangeKey) + "." + Base64(HMAC of that Base64 text).
            string bp = Convert.ToBase64String(Encoding.UTF8.GetBytes(CreateSerializer().Serialize(bo))); return bp + "." + SignPayload(bp);
        }
        bool VerifyConfirmationToken(DeviceConfig bk, Dictionary<string, object> bl, CameraQuota bm, PendingRows bn)
        {
            try
            {
                // The token must have exactly two parts, and the payload's length is bounded
                // before any further work.
                string[] bo = GetString(bl, "capacityToken").Split('.'); if (bo.Length != 2 || bo[0].Length > MaxParkingIdsPerFolder) return false;
                // XORs the lengths and ORs in the XOR of every byte pair, so any difference leaves
                // a non-zero result without stopping early.
                byte[] bp = Convert.FromBase64String(SignPayload(bo[0])), bq = Convert.FromBase64String(bo[1]); int br = bp.Length ^ bq.Length; for (int bs = 0; bs < Math.Min(bp.Length, bq.Length); bs++) br |= bp[bs] ^ bq[bs];
                if (br != 0) return false;
                // The payload is decoded only after its signature matches; bad Base64 or JSON
                // throws and is caught as false.
                ChangeKey bt = CreateSerializer().Deserialize<ChangeKey>(Encoding.UTF8.GetString(Convert.FromBase64String(bo[0])));
                DateTime bu;
                // The expiry must not have passed and must be no more than six minutes ahead.
                // Every request field is normalised the same way as at issue, and the fingerprint
                // is recomputed from the current state, so any change since issue fails.
                return DateTime.TryParse(bt.expires, null, DateTimeStyles.RoundtripKind, out bu) && bu >= DateTime.UtcNow && bu <= DateTime.UtcNow.AddMinutes(6) && bt.camera == bk.id && bt.plate == NormalizePlate(GetString(bl, "plate")) && bt.recordId == GetString(bl, "recordId") && bt.list == (GetString(bl, "recordId") == "" ? "" : GetString(bl, "list")) && bt.oldPlate == NormalizePlate(GetString(bl, "oldPlate")) && bt.fingerprint == ComputeCapacityFingerprint(bk, bm, bn);
            }
            catch { return false; }
        }
        QuotaStatus BuildCapacityStatus(DeviceConfig bk, Dictionary<string, object> bl, CameraQuota bm, PendingRows bn)
        {
            // count is the number of distinct non-empty plate keys. With plates A, B and C and a
            // limit of 3, a new plate D projects 4, while an existing plate B projects 3.
            HashSet<string> bo = new HashSet<string>(bn.rows.Select(NormalizedPlateOf).Where(bx => bx != ""), StringComparer.Ordinal); int bp = bo.Count; string bq = NormalizePlate(GetString(bl, "plate"));
            string br = GetString(bl, "recordId");
            // With a recordId, the set is rebuilt without rows whose id equals recordId before
            // the submitted plate is added.
            if (br != "")
            {
                bo = new HashSet<string>(bn.rows.Where(bx => !string.Equals(bx.id, br, StringComparison.Ordinal)).Select(NormalizedPlateOf).Where(bx => bx != ""), StringComparer.Ordinal);
            }
            // Without a plate, the projected count equals the current count.
            if (bq != "") bo.Add(bq); int bt = bq == "" ? bp : bo.Count;
            // Confirmation is required only when the camera is enabled, the count is known,
            // over-capacity is allowed and the projection exceeds the limit. For edits the
            // projection must also grow the count. A token is issued only when a plate is given.
            return new QuotaStatus { cameraId = bk.id, version = bm.version, confirmationContext = bm.enabled && bn.known ? ComputeCapacityFingerprint(bk, bm, bn) : "", enabled = bm.enabled, limit = bm.limit, allowOverCapacity = bm.allowOverCapacity, count = bp, remaining = Math.Max(0, bm.limit - bp), overBy = Math.Max(0, bp - bm.limit), projectedCount = bt, pendingCount = bn.pending, countKnown = bn.known, needsSync = bm.enabled && !bn.known, requiresConfirmation = bm.enabled && bn.known && bt > bm.limit && bm.allowOverCapacity && (br == "" || bt > bp), token = bm.enabled && bn.known && bq != "" ? CreateConfirmationToken(bk, bl, bm, bn) : "" };
        }
        object HandleCapacityAction(string bk, Dictionary<string, object> bl, UserSession bm)
        {
            // The two actions are gated separately: "save" needs the Administrator role string,
            // "check" needs AccountStore.IsAdmin.
            if (bk == "save" && bm.role != "Administrator") throw new UnauthorizedAccessException("Only an administrator may load authoritative parking capacity settings");
            if (bk == "check" && !AccountStore.IsAdmin(bm)) throw new UnauthorizedAccessException("Insufficient privileges");
            DeviceConfig bn = FindCameraById(GetString(bl, "cameraId"));
            if (bk == "save")
            {
                bool bo = ReadBool(bl, "enabled"), bp = ReadBool(bl, "allowOverCapacity");
                int bq = ReadLimit(bl, bo);
                QuotaConfig br = LoadCapacityStore();
                // Each save gets a fresh GUID version, which changes the fingerprint and so voids
                // every token issued under the old settings.
                br.cameras[bn.id] = new CameraQuota { enabled = bo, allowOverCapacity = bp, limit = bq, version = Guid.NewGuid().ToString("D") };
                FileProtection.WriteEncryptedFile(ParkingCapacityFile, CreateSerializer().Serialize(br));
            }
            else if (bk != "check") throw new Exception("Unknown parking capacity operation");
            // The status is rebuilt from the file just written, so the caller sees the stored
            // values.
            return new { settings = this.BuildCapacityStatus(bn, bl, this.GetCameraCapacity(bn), this.BuildCapacitySnapshot(bn)) };
        }
        /// <summary>
        /// bs marks an edit. Otherwise recordId and oldPlate are removed from a copy, leaving the
        /// caller's dictionary untouched.
        /// </summary>
        void EnsureWithinCapacity(DeviceConfig bk, Dictionary<string, object> bl, bool bs = false)
        {
            if (!bs) { bl = new Dictionary<string, object>(bl); bl.Remove("recordId"); bl.Remove("oldPlate"); }
            CameraQuota bm = this.GetCameraCapacity(bk);
            if (!bm.enabled) return;
            PendingRows bn = this.BuildCapacitySnapshot(bk);
            if (!bn.known) throw new Exception("Parking capacity has not finished loading. Retry shortly");
            QuotaStatus bo = this.BuildCapacityStatus(bk, bl, bm, bn);
            // An edit that does not raise the count passes even above the limit; with count 10,
            // projection 10 and limit 8 it is allowed.
            if (bs && bo.projectedCount <= bo.count) return;
            bool bp = bo.projectedCount <= bm.limit;
            if (bp) return;
            if (!bm.allowOverCapacity) throw new Exception("Parking capacity is full");
            object bq;
            // Needs an actual bool true in confirmOverCapacity plus a token that verifies against
            // the current state.
            if (!bl.TryGetValue("confirmOverCapacity", out bq) || !(bq is bool) || !(bool)bq || !VerifyConfirmationToken(bk, bl, bm, bn)) throw new Exception("Missing over-capacity confirmation");
        }
        /// <summary>
        /// bl is the request and bm the client's echo of an earlier QuotaStatus. A cleaned copy of
        /// the request is returned, without the confirmation fields.
        /// </summary>
        Dictionary<string, object> ApplyConfirmation(DeviceConfig bk, Dictionary<string, object> bl, Dictionary<string, object> bm, bool bx = false)
        {
            Dictionary<string, object> bn = new Dictionary<string, object>(bl); bn.Remove("confirmOverCapacity"); bn.Remove("capacityToken");
            if (!bx) { bn.Remove("recordId"); bn.Remove("oldPlate"); }
            CameraQuota bo = this.GetCameraCapacity(bk);
            if (!bo.enabled) return bn;
            PendingRows bp = this.BuildCapacitySnapshot(bk);
            if (!bp.known) throw new Exception("Parking capacity has not finished loading. Retry shortly");
            QuotaStatus bq = this.BuildCapacityStatus(bk, bn, bo, bp);
            bool br = (bx && bq.projectedCount <= bq.count) || bq.projectedCount <= bo.limit;
            if (br) return bn;
            if (!bo.allowOverCapacity) throw new Exception("Parking capacity is full");
            object bs, bt, bu, bw;
            // The echo must match the freshly computed confirmationContext, camera, plate,
            // count, limit and projectedCount exactly. In edit mode, recordId, list and
            // oldPlate must match too.
            bool bv = bm != null && bm.TryGetValue("confirmOverCapacity", out bs) && bs is bool && (bool)bs && GetString(bm, "confirmationContext") == bq.confirmationContext && GetString(bm, "cameraId") == bk.id && NormalizePlate(GetString(bm, "plate")) == NormalizePlate(GetString(bn, "plate")) && bm.TryGetValue("count", out bt) && bt is int && (int)bt == bq.count && bm.TryGetValue("limit", out bu) && bu is int && (int)bu == bq.limit && bm.TryGetValue("projectedCount", out bw) && bw is int && (int)bw == bq.projectedCount && (!bx || (GetString(bm, "recordId") == GetString(bn, "recordId") && GetString(bm, "list") == GetString(bn, "list") && NormalizePlate(GetString(bm, "oldPlate")) == NormalizePlate(GetString(bn, "oldPlate"))));
            if (!bv) throw new Exception("Confirm the over-capacity allocation before saving");
            // The token comes from the status just computed, so EnsureWithinCapacity re-verifies
            // through the same path that nothing changed between the two calls.
            bn["confirmOverCapacity"] = true; bn["capacityToken"] = bq.token; this.EnsureWithinCapacity(bk, bn, bx);
            return bn;
        }
        /// <summary>
        /// The file is rewritten only when the camera actually had an entry.
        /// </summary>
        void RemoveCamera(string bk) { var bl = LoadCapacityStore(); if (bl.cameras.Remove(bk)) FileProtection.WriteEncryptedFile(ParkingCapacityFile, CreateSerializer().Serialize(bl)); }
        bool IsConfirmedToken(string bk)
        {
            // Splits at the last dot; a null value, or one with nothing before the dot, gives
            // false.
            int bl = (bk ?? "").LastIndexOf(".", StringComparison.Ordinal);
            return bl > 0 && IsIdInFolder(ComputeRowsHash(LoadFolders()), bk.Substring(0, bl), bk.Substring(bl + 1));
        }
        void ValidateOwnerRequest(Dictionary<string, object> bk)
        {
            // Both deviceId and sample are required before the location update is attempted.
            if (GetString(bk, "deviceId") == "" || GetString(bk, "sample") == "") throw new Exception("Zone sample data is incomplete");
            TryUpdateLocation(bk);
        }
        ChangeOptions BuildOwnerChange(VehicleRecord bk, Dictionary<string, object> bl)
        {
            // Rejects stale edits: the projected location and the submitted name and phone must
            // equal the stored ones, with null stored values treated as "".
            if (GetString(bl, "sample") == "" || (bk.registrationLocation ?? "") != (ResolveFolderKey(bl, true) ?? "")) throw new Exception("Zone location differs; reload data.");
            string bm = bk.name ?? "", bn = bk.phone ?? ""; if (bm != GetString(bl, "name") || bn != GetString(bl, "phone")) throw new Exception("名称或电话有变化，请刷新后重试");
            string bo = GetString(bl, "ownerName").Trim(), bp = GetString(bl, "ownerPhone").Trim(), bq = GetString(bl, "plate").Trim();
            // The plate must be non-empty, at most 31 UTF-8 bytes and free of control characters.
            // A changed owner name may be up to 128 characters. Comparisons trim both sides, so
            // whitespace-only edits do not count as changes.
            bool br = bo != bm.Trim(), bs = bp != bn.Trim(); if (bq == "" || Encoding.UTF8.GetByteCount(bq) > 31 || bq.Any(char.IsControl)) throw new Exception("车牌号码无效"); if (br) { if (bo == "" || bo.Length > 128 || bo.Any(char.IsControl)) throw new Exception("Invalid parking owner name"); }
            if (bs) { if (bp == "" || Encoding.UTF8.GetByteCount(bp) > 31 || bp.Any(char.IsControl)) throw new Exception("手机号码无效"); }
            // At least one of name, phone or plate must differ from the stored (trimmed) value.
            if (!br && !bs && bq == (bk.plate ?? "").Trim()) throw new Exception("请至少修改一个车主信息");
            // AsDictionary yields a nullable amount; name or phone changes are refused when it has
            // no value, and currency is read only when an amount exists.
            decimal? bt = AsDictionary(bl); if (br || bs) { if (!bt.HasValue) throw new Exception("当前事件没有支付金额；请先在金额为零的进入或离开事件上修改车主或手机号码。"); }
            return new ChangeOptions { ownerChanged = br, phoneChanged = bs, previousName = bm, previousPhone = bn, location = bk.registrationLocation, payment = bt, currency = bt.HasValue ? GetString(bl, "currency") : "" };
        }
    }
}
