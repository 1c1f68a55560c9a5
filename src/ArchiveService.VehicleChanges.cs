/*
 * Applies, adds and deletes vehicle records on cameras and logs each change as an encrypted JSON
 * line in a history file chosen from the record's time. ExecuteCheckedAction and ExecuteLogged
 * wrap an operation the same way: CreateHistoryRecord writes a first line before the work runs,
 * then UpdateRecordStatus appends a second line with the final status and calls HandleChange.
 * PrepareAndSubmitRecord and SubmitRecord edit a camera record only when a fresh read hashes, through
 * ComputeHash, to the DV value the caller sent. After writing, they read the record back to
 * confirm it. Shared state includes importedTransferJobId, set for a call by RunWithImportedJob,
 * cloudCurrentRequestId, the decodedHistoryFiles cache guarded by DecodedHistoryGate, and the demo
 * flag, which routes every read and write to the in-memory samples.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CameraArchive
{
    internal partial class ArchiveService : IDisposable
    {
        /// <summary>
        /// Encrypts one line, appends it, and keeps any decoded copy of the same file in step, so
        /// later reads need not decrypt the whole file again.
        /// </summary>
        private void AppendHistoryLine(string path, string line)
        {
            // Normalising the path makes the cache key the same however the caller spelled it.
            path = System.IO.Path.GetFullPath(path);
            string encoded = FileProtection.EncryptString(line) + Environment.NewLine;
            // The size check, the append and the cache update must happen under one lock, or
            // another writer could slip a line in between and the cached lines would no longer
            // match the file.
            lock (DecodedHistoryGate)
            {
                var before = new FileInfo(path);
                DecodedFileEntry entry = null;
                // The cache entry is used only if it exists and IsCacheValid still accepts it for
                // the file as it was before this write.
                bool cached = decodedHistoryFiles != null && decodedHistoryFiles.TryGetValue(path, out entry) && IsCacheValid(entry, before);
                long previousLength = before.Exists ? before.Length : 0L;
                try
                {
                    // With no byte-order mark the file grows by exactly
                    // Encoding.UTF8.GetByteCount(encoded) bytes, which the next check depends on.
                    File.AppendAllText(path, encoded, new UTF8Encoding(false));
                    var after = new FileInfo(path);
                    // Example: a 1000-byte file and a 120-byte encoded line must give exactly 1120
                    // bytes. Any other size means someone else also wrote, so the entry is dropped
                    // rather than patched.
                    if (cached && after.Length == previousLength + Encoding.UTF8.GetByteCount(encoded))
                    {
                        entry.lines.Add(line);
                        entry.characters += line.Length;
                        entry.length = after.Length;
                        entry.ticks = after.LastWriteTimeUtc.Ticks;
                        // The plain line is cached, not its encrypted form, and characters counts
                        // plain text.
                        TrimDecodedHistoryCache();
                    }
                    else if (decodedHistoryFiles != null) decodedHistoryFiles.Remove(path);
                }
                catch { if (decodedHistoryFiles != null) decodedHistoryFiles.Remove(path); throw; }
            }
        }
        /// <summary>
        /// Sets importedTransferJobId only for the span of the action. The finally block restores
        /// the outer value, so nested calls and exceptions never leave a job id behind.
        /// </summary>
        private T RunWithImportedJob<T>(string jobId, Func<T> action)
        {
            if (string.IsNullOrEmpty(jobId)) throw new InvalidOperationException(Resources.Messages.GL());
            string previous = importedTransferJobId;
            try { importedTransferJobId = jobId; return action(); }
            finally { importedTransferJobId = previous; }
        }
        /// <summary>
        /// A record counts as imported if either the flag or a job id is set.
        /// </summary>
        private static bool IsImportedRecord(ParkingEvent record) { return record.importedTransfer || !string.IsNullOrEmpty(record.transferJobId); }
        private string HistoryFolder { get { return Path.Combine(dataDir, Resources.Messages.dg()); } }
        /// <summary>
        /// Every history write is an append, so one event usually leaves two lines: its first state
        /// and its final status.
        /// </summary>
        private void WriteHistoryRecord(ParkingEvent record)
        {
            Directory.CreateDirectory(HistoryFolder);
            // The file is picked from the record's own stored time, which UpdateRecordStatus never
            // changes, so the status line always lands in the same file as the first line.
            AppendHistoryLine(Path.Combine(HistoryFolder, DateTimeOffset.Parse(record.time).ToString(Resources.Messages.I()) + Resources.Messages.o()), CreateSerializer().Serialize(record));
        }
        /// <summary>
        /// Builds the event, writes its first history line at status Gl() and returns it, so the
        /// caller can later pass it to UpdateRecordStatus.
        /// </summary>
        private ParkingEvent CreateHistoryRecord(string actor, string action, DeviceConfig device, string plate, string list, object before, object after, decimal? price = null, string currency = "", string registrationLocation = "")
        {
            // The id reuses cloudCurrentRequestId unless it equals B(); otherwise it is a new
            // GUID. Owner name and phone are read only when after is a Dictionary<string, object>.
            ParkingEvent record = new ParkingEvent { schemaVersion = 1, importedTransfer = !string.IsNullOrEmpty(importedTransferJobId), transferJobId = importedTransferJobId ?? Resources.Messages.B(), id = cloudCurrentRequestId != Resources.Messages.B() ? cloudCurrentRequestId : Guid.NewGuid().ToString(Resources.Messages.af()), time = DateTimeOffset.Now.ToString(Resources.Messages.p()), actor = actor, action = action, camera = device == null ? Resources.Messages.B() : device.name, cameraId = device == null ? Resources.Messages.B() : device.id, plate = plate, list = list, before = before, after = after, price = price, currency = currency, registrationLocation = registrationLocation,
                ownerName = after is Dictionary<string, object> ? GetString((Dictionary<string, object>)after, Resources.Messages.z()) : Resources.Messages.B(), phoneNumber = after is Dictionary<string, object> ? GetString((Dictionary<string, object>)after, Resources.Messages.DT()) : Resources.Messages.B(), status = Resources.Messages.Gl() };
            // For the Cp, CQ and Cq actions (SubmitRecord logs updates as Cp and deletes as CQ), a
            // missing location is worked out from the before state.
            if (device != null && before != null && record.registrationLocation == Resources.Messages.B()
                && new[] { Resources.Messages.Cp(), Resources.Messages.CQ(), Resources.Messages.Cq() }.Contains(action))
            {
                // The location step runs only when the JSON copy of before has a bC value other
                // than B().
                var previous = CloneViaJson(before);
                var previousPlate = GetString(previous, Resources.Messages.bC());
                if (previousPlate != Resources.Messages.B())
                {
                    // The before state is parsed as a VehicleRecord of the given list, and
                    // ApplyRegistrations fills its registrationLocation for this device.
                    var vehicle = ParseParkingRecord(ToStringDictionary(previous), list);
                    ApplyRegistrations(device, new List<VehicleRecord> { vehicle });
                    record.registrationLocation = vehicle.registrationLocation ?? Resources.Messages.B();
                }
            }
            // Writing here, before the caller runs its operation, means a crash mid-operation
            // still leaves a line at the initial status.
            WriteHistoryRecord(record);
            return record;
        }
        /// <summary>
        /// Changes the event in place and appends it again, so the history holds each state as a
        /// separate line with the same id.
        /// </summary>
        private void UpdateRecordStatus(ParkingEvent record, string status, object after, string note = "")
        {
            record.status = status;
            record.after = after;
            record.note = note;
            WriteHistoryRecord(record);
            HandleChange(record);
        }
        /// <summary>
        /// Logs an action that has no camera, plate or list, with null after values in both
        /// outcomes.
        /// </summary>
        private object ExecuteLogged(string action, string actor, Func<object> operation)
        {
            ParkingEvent record = CreateHistoryRecord(actor, action, null, Resources.Messages.B(), Resources.Messages.B(), null, null, null, Resources.Messages.B(), Resources.Messages.B());
            // On failure the exception message goes into the note and the exception is rethrown
            // unchanged.
            try { object result = operation(); UpdateRecordStatus(record, Resources.Messages.CS(), null, Resources.Messages.B()); return result; }
            catch (Exception error) { UpdateRecordStatus(record, Resources.Messages.ED(), null, error.Message); throw; }
        }
        /// <summary>
        /// Returns a new dictionary holding every pair except the listed keys, and leaves the input
        /// untouched.
        /// </summary>
        private static Dictionary<string, object> SanitizeDetails(Dictionary<string, object> details)
        {
            Dictionary<string, object> sanitized = new Dictionary<string, object>();
            foreach (KeyValuePair<string, object> pair in details)
            {
                if (!new[] { Resources.Messages.aA(), Resources.Messages.Ey(), Resources.Messages.Do(), Resources.Messages.GM(), Resources.Messages.Dw(), Resources.Messages.Gm(), Resources.Messages.DV(), Resources.Messages.dO(), Resources.Messages.aC(), Resources.Messages.ds(),
                    Resources.Messages.dR(), Resources.Messages.GN(), Resources.Messages.Gn(), Resources.Messages.GO(), Resources.Messages.Go() }.Contains(pair.Key)) sanitized[pair.Key] = pair.Value;
            }
            // The aA value itself is never copied. Only GP is stored: true when the aA value
            // differs from B().
            if (details.ContainsKey(Resources.Messages.aA())) sanitized[Resources.Messages.GP()] = GetString(details, Resources.Messages.aA()) != Resources.Messages.B();
            return sanitized;
        }
        /// <summary>
        /// The non-privileged form of ExecuteCheckedAction.
        /// </summary>
        private object ExecuteAction(string action, Dictionary<string, object> details, UserSession session, Func<object> operation) { return ExecuteCheckedAction(action, details, session, operation, false); }
        /// <summary>
        /// Actions in historyActions are logged around the operation. Any other action runs with no
        /// history.
        /// </summary>
        private object ExecuteCheckedAction(string action, Dictionary<string, object> details, UserSession session, Func<object> operation, bool privileged)
        {
            // Privileged mode is refused, before anything is logged, unless the action is dT and
            // the session role is EQ.
            if (privileged && (action != Resources.Messages.dT() || session.role != Resources.Messages.EQ())) throw new UnauthorizedAccessException(Resources.Messages.Gp());
            DeviceConfig camera = null; object before = null;
            // Find returns the first camera whose id equals the aZ value, or null. The before
            // snapshot of camera settings is taken for GQ and Gq but not for dT.
            if (action == Resources.Messages.GQ() || action == Resources.Messages.Gq() || action == Resources.Messages.dT())
            {
                if (GetString(details, Resources.Messages.aZ()) != Resources.Messages.B()) camera = cameras.Find(item => item.id == GetString(details, Resources.Messages.aZ()));
                if (camera != null && action != Resources.Messages.dT()) before = new { name = camera.name, location = camera.location, ip = camera.ip, httpPort = camera.httpPort, sdkPort = camera.sdkPort, reader = camera.reader };
            }
            // License state is read both before and after the operation, so its history line shows
            // the change.
            if (action == Resources.Messages.GR()) { var license = LoadLicense(); before = new { enabled = license.enabled, expiryDate = license.expiryDate }; }
            var historyActions = new Dictionary<string, string>
            {
                { Resources.Messages.Gr(), Resources.Messages.GS() }, { Resources.Messages.Gs(), Resources.Messages.GT() }, { Resources.Messages.Gt(), Resources.Messages.GU() }, { Resources.Messages.GR(), Resources.Messages.Gu() },
                { Resources.Messages.dT(), Resources.Messages.CP() }, { Resources.Messages.GQ(), Resources.Messages.Cr() }, { Resources.Messages.Gq(), Resources.Messages.GV() }, { Resources.Messages.Gv(), Resources.Messages.GW() },
                { Resources.Messages.Gw(), Resources.Messages.GX() }, { Resources.Messages.Gx(), Resources.Messages.GY() }, { Resources.Messages.Gy(), Resources.Messages.GZ() }, { Resources.Messages.Gz(), Resources.Messages.gA() }
            };
            // Unmapped actions return here without any checks or logging.
            if (!historyActions.TryGetValue(action, out string historyAction)) return operation();
            // The history name depends on whether the account already exists before the operation
            // runs.
            if (action == Resources.Messages.Gv()) historyAction = accounts.HasUser(GetString(details, Resources.Messages.cU())) ? Resources.Messages.gB() : Resources.Messages.ga();
            // These checks run before CreateHistoryRecord, so a rejected dT request leaves no
            // history line.
            if (action == Resources.Messages.dT()) { ValidateLocation(details); if (!privileged) { EnsureWithinCapacity(camera, details, false); CollectPlateMatches(details, true); } }
            decimal? price = action == Resources.Messages.dT() ? ParseCapturePeriod(details) : null;
            // Currency is logged only when a price is present. The location comes from dn for dT,
            // from gb for Gr, and is B() otherwise.
            var record = CreateHistoryRecord(session.username, historyAction, camera, GetString(details, Resources.Messages.Bj()), GetString(details, Resources.Messages.cc()), before, SanitizeDetails(details), price, price.HasValue ? GetString(details, Resources.Messages.a()) : Resources.Messages.B(), action == Resources.Messages.dT() ? GetString(details, Resources.Messages.dn()) : action == Resources.Messages.Gr() ? GetString(details, Resources.Messages.gb()) : Resources.Messages.B());
            try
            {
                object result = operation();
                // A JSON round trip turns any result object, including anonymous types, into a
                // dictionary whose fields can be read.
                var response = CreateSerializer().Deserialize<Dictionary<string, object>>(CreateSerializer().Serialize(result));
                // A response with no EA key counts as success. Otherwise EA must be boolean true.
                bool success = !response.ContainsKey(Resources.Messages.EA()) || Equals(response[Resources.Messages.EA()], true);
                // Gr logs no after state. Otherwise the response's gC value is preferred, and the
                // sanitised request is the fallback.
                var after = action == Resources.Messages.Gr() ? null : response.ContainsKey(Resources.Messages.gC()) ? response[Resources.Messages.gC()] : SanitizeDetails(details);
                // The owner is marked local only when the operation succeeded on a known camera
                // and the response's gc value is true.
                if (action == Resources.Messages.dT() && success && camera != null && Equals(response.ContainsKey(Resources.Messages.gc()) ? response[Resources.Messages.gc()] : null, true))
                { record.localOwner = true; record.ownerName = GetString(details, Resources.Messages.z()).Trim(); }
                if (action == Resources.Messages.dT() && success && camera != null && IsSameVendor(camera) && response.ContainsKey(Resources.Messages.gD())) record.preservedRecord = response[Resources.Messages.gD()];
                if (action == Resources.Messages.GR()) { var license = LoadLicense(); after = new { enabled = license.enabled, expiryDate = license.expiryDate }; }
                // Failure without an exception is logged as dD with note gd. Thrown errors are
                // logged in the catch below as gE for dT and ED for the rest.
                UpdateRecordStatus(record, success ? Resources.Messages.CS() : Resources.Messages.dD(), after, success ? Resources.Messages.B() : Resources.Messages.gd());
                return result;
            }
            catch (Exception error) { UpdateRecordStatus(record, action == Resources.Messages.dT() ? Resources.Messages.gE() : Resources.Messages.ED(), SanitizeDetails(details), error.Message); throw; }
        }
        /// <summary>
        /// Only the ak and aL lists are accepted, and each maps to its own key. Anything else
        /// throws.
        /// </summary>
        private static string ResolveListKey(string list)
        {
            if (list != Resources.Messages.ak() && list != Resources.Messages.aL()) throw new Exception(Resources.Messages.ge());
            return list == Resources.Messages.ak() ? Resources.Messages.gf() : Resources.Messages.gF();
        }
        /// <summary>
        /// Fingerprints a camera record so a later edit can prove the record has not changed since
        /// it was read.
        /// </summary>
        private static string ComputeHash(Dictionary<string, object> values)
        {
            // Sorting the top-level keys makes equal content hash the same regardless of insertion
            // order. Nested dictionaries keep their own order.
            using (var sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(CreateSerializer().Serialize(
                new SortedDictionary<string, object>(values)))));
        }
        /// <summary>
        /// Null values become B(), and all other values go through ToString().
        /// </summary>
        private static Dictionary<string, string> ToStringDictionary(Dictionary<string, object> values)
        { return values.ToDictionary(pair => pair.Key, pair => pair.Value?.ToString() ?? Resources.Messages.B()); }
        /// <summary>
        /// Reads one record by one of three routes: the vendor SDK on same-vendor cameras, the demo
        /// samples, or the HTTP ApiClient. A missing record throws gG.
        /// </summary>
        private Dictionary<string, object> FetchRecordDetails(DeviceConfig camera, string list, string id, string plate)
        {
            if (IsSameVendor(camera) && !demo) return FindSingleRecord(camera, list, id, plate);
            if (demo)
            {
                // In demo mode only the id is matched, and the plate is ignored.
                VehicleRecord sample = samples[camera.id].Find(item => item.id == id);
                if (sample == null) throw new Exception(Resources.Messages.gG());
                // The demo record is rebuilt with a fixed key set. dW falls back to Gh() when the
                // sample's raw data has no usable value.
                Dictionary<string, object> raw = CreateSerializer().Deserialize<Dictionary<string, object>>(CreateSerializer().Serialize(sample.raw ?? new Dictionary<string, object>()));
                return new Dictionary<string, object>
                {
                    { Resources.Messages.bA(), sample.id }, { Resources.Messages.bC(), sample.plate }, { Resources.Messages.EL(), sample.name }, { Resources.Messages.EI(), sample.phone }, { Resources.Messages.Cy(), sample.start }, { Resources.Messages.CZ(), sample.end },
                    { Resources.Messages.dW(), GetString(raw, Resources.Messages.dW()) == Resources.Messages.B() ? Resources.Messages.Gh() : GetString(raw, Resources.Messages.dW()) }
                };
            }
            using (var client = new ApiClient(camera, DecryptSecret(camera)))
            {
                var record = client.FindItem(ResolveListKey(list), id, plate);
                if (record == null) throw new Exception(Resources.Messages.gG());
                return record;
            }
        }
        /// <summary>
        /// Prepares a record for editing and returns the current details with the hash the client
        /// must send back.
        /// </summary>
        private object GetRecordForEdit(DeviceConfig camera, Dictionary<string, object> request)
        {
            // ResolveListKey is called only to reject an unknown list early.
            string list = GetString(request, Resources.Messages.cc()); ResolveListKey(list);
            var visitor = FindRecord(camera, list, GetString(request, Resources.Messages.DS()), GetString(request, Resources.Messages.Bj()));
            // A record already held locally is returned from local data without reading the
            // camera.
            if (visitor != null) return GetRecordDetails(camera, visitor);
            // Ids that start with gg are refused by an ordinal prefix test before any camera read.
            if (GetString(request, Resources.Messages.DS()).StartsWith(Resources.Messages.gg(), StringComparison.Ordinal)) throw new Exception(Resources.Messages.gH());
            var details = FetchRecordDetails(camera, list, GetString(request, Resources.Messages.DS()), GetString(request, Resources.Messages.Bj()));
            // The location is applied last, after ApplyRegistrations has filled the parsed
            // vehicle.
            var vehicle = ParseParkingRecord(ToStringDictionary(details), list); ApplyRegistrations(camera, new List<VehicleRecord> { vehicle }); var current = FindCurrentRecord(camera.id, list, vehicle.plate); new LocationResolver(LoadFolders(), null).ApplyLocation(vehicle);
            // dynamicOffenceKey is the hash that SubmitRecord later compares with the request's DV
            // value. applyOwnerUpdate is 48 on same-vendor cameras, and otherwise 63 or 15, the
            // widths SubmitRecord truncates an Em or EL owner to.
            return new { vehicle = vehicle, price = current?.price, currency = current == null || current.currency == Resources.Messages.B() ? Resources.Messages.b() : current.currency, dynamicOffenceKey = ComputeHash(details),
                ownerName = details.ContainsKey(Resources.Messages.dW()) ? GetString(details, Resources.Messages.dW()) : GetString(FindPreservedRecord(camera, list, GetString(request, Resources.Messages.DS()), GetString(request, Resources.Messages.Bj())) ?? new Dictionary<string, object>(), Resources.Messages.dW()), offenceDataFetched = details.ContainsKey(Resources.Messages.dW()), dataSourceAvailable = true,
                applyOwnerUpdate = IsSameVendor(camera) ? 48 : string.IsNullOrEmpty(GetString(details, Resources.Messages.Em())) ? 15 : 63 };
        }
        /// <summary>
        /// Completes an edit request before SubmitRecord runs. Deletes, and callers passing true
        /// for the last parameter, skip this step.
        /// </summary>
        private object PrepareAndSubmitRecord(DeviceConfig camera, Dictionary<string, object> request, string actor, bool delete, bool trusted = false)
        {
            if (!trusted && !delete)
            {
                // Local records are looked up only when cloudCurrentRequestId equals B().
                var visitor = cloudCurrentRequestId == Resources.Messages.B() ? FindRecord(camera, GetString(request, Resources.Messages.cc()), GetString(request, Resources.Messages.DS()), GetString(request, Resources.Messages.dU())) : null;
                if (visitor != null)
                {
                    CameraInfo parked = ParkedVehicles()[BuildPlateKey(camera.id, visitor.plate)];
                    // A record whose parked location is a parking id of a folder cannot be edited
                    // this way.
                    if (IsParkingIdLocation(parked.location)) throw new Exception(Resources.Messages.Ep());
                    // The request is copied before its fields are overwritten, so the caller's
                    // dictionary stays unchanged.
                    request = new Dictionary<string, object>(request);
                    request[Resources.Messages.z()] = parked.name;
                    request[Resources.Messages.bs()] = visitor.start;
                    request[Resources.Messages.bT()] = visitor.end;
                    request[Resources.Messages.dv()] = Resources.Messages.B();
                    // Currency falls back to b() when there is no current record or its currency
                    // is B(). The price is replaced only if the caller sent an A key.
                    var current = FindCurrentRecord(camera.id, visitor.list, visitor.plate);
                    request[Resources.Messages.a()] = current == null || current.currency == Resources.Messages.B() ? Resources.Messages.b() : current.currency;
                    if (request.ContainsKey(Resources.Messages.A()))
                    {
                        request[Resources.Messages.A()] = current == null || current.price == null ? Resources.Messages.B() : current.price.Value.ToString(CultureInfo.InvariantCulture);
                        ParseCapturePeriod(request);
                    }
                }
                else
                {
                    var details = FetchRecordDetails(camera, GetString(request, Resources.Messages.cc()), GetString(request, Resources.Messages.DS()), GetString(request, Resources.Messages.dU()));
                    // A hash mismatch means the camera record changed after the client read it, so
                    // the stale edit is refused.
                    if (ComputeHash(details) != GetString(request, Resources.Messages.DV())) throw new Exception(Resources.Messages.gh());
                    request = BuildRecordPayload(camera, request, details);
                }
            }
            // Deletes and requests passed with true for the last parameter reach SubmitRecord
            // unchanged.
            return SubmitRecord(camera, request, actor, delete, trusted);
        }
        /// <summary>
        /// Validates, writes and verifies one camera record, then logs the outcome.
        /// </summary>
        private object SubmitRecord(DeviceConfig camera, Dictionary<string, object> request, string actor, bool delete, bool trusted = false, ChangeOptions options = null)
        {
            // A local record is handed to SaveRecord unless this is a cloud request or the last
            // parameter was true.
            if (!trusted && cloudCurrentRequestId == Resources.Messages.B())
            {
                var visitor = FindRecord(camera, GetString(request, Resources.Messages.cc()), GetString(request, Resources.Messages.DS()), GetString(request, Resources.Messages.dU()));
                if (visitor != null)
                {
                    return SaveRecord(camera, visitor, request, actor, delete, options);
                }
                if (GetString(request, Resources.Messages.DS()).StartsWith(Resources.Messages.gg(), StringComparison.Ordinal)) throw new Exception(Resources.Messages.gH());
            }
            // The revision is bumped before any of the checks below, so it also rises when they
            // reject the request.
            IncrementMutationRevision(camera);
            if (!delete)
            {
                EnsureWithinCapacity(camera, request, true);
                if (GetString(request, Resources.Messages.dn()) != Resources.Messages.B()) ValidateLocation(request);
            }
            // Same-vendor cameras, outside demo mode, go through ApplyRecordingChange and skip
            // everything below.
            if (IsSameVendor(camera) && !demo) return ApplyRecordingChange(camera, request, actor, delete, false, options);
            string list = GetString(request, Resources.Messages.cc()), listKey = ResolveListKey(list);
            string id = GetString(request, Resources.Messages.DS()), previousPlate = GetString(request, Resources.Messages.dU());
            // The request's aC value must equal Cz.
            if (GetString(request, Resources.Messages.aC()) != Resources.Messages.Cz()) throw new Exception(Resources.Messages.Fp());
            var fetched = FetchRecordDetails(camera, list, id, previousPlate);
            // The hash is checked again here because SubmitRecord can be called without
            // PrepareAndSubmitRecord.
            if (GetString(request, Resources.Messages.DV()) != ComputeHash(fetched)) throw new Exception(Resources.Messages.gh());
            // Edits go onto a copy of the fetched record, so fields the request does not mention
            // are written back unchanged.
            var updated = new Dictionary<string, object>(fetched);
            var plate = GetString(request, Resources.Messages.Bj()).Trim();
            var ownerName = GetString(request, Resources.Messages.z());
            var phone = GetString(request, Resources.Messages.DT());
            var remark = GetString(request, Resources.Messages.dv());
            DateTime start, end;
            if (!delete)
            {
                var parsed = ParseParkingRecord(ToStringDictionary(fetched), list);
                var parsedName = parsed.name;
                ApplyRegistrations(camera, new List<VehicleRecord> { parsed });
                // The owner goes into Em when the parsed name came from a non-empty Em field.
                // Otherwise it goes into EL.
                string ownerField = GetString(fetched, Resources.Messages.Em()) != Resources.Messages.B() && parsedName == GetString(fetched, Resources.Messages.Em()) ? Resources.Messages.Em() : Resources.Messages.EL();
                // Limits: the trimmed plate must be non-empty and at most 31 UTF-8 bytes; owner at
                // most 128 characters with no control characters; remark and phone at most 31
                // bytes; end strictly after start. Example: an 11-character Chinese plate is 33
                // bytes and is rejected.
                if (plate == Resources.Messages.B() || Encoding.UTF8.GetByteCount(plate) > 31 || ownerName.Length > 128 || ownerName.Any(char.IsControl)
                    || Encoding.UTF8.GetByteCount(remark) > 31 || Encoding.UTF8.GetByteCount(phone) > 31
                    || !DateTime.TryParse(GetString(request, Resources.Messages.bs()), out start) || !DateTime.TryParse(GetString(request, Resources.Messages.bT()), out end) || end <= start)
                    throw new Exception(Resources.Messages.gI());
                // A phone is required only when no ChangeOptions are given.
                if (options == null && string.IsNullOrWhiteSpace(phone)) throw new Exception(Resources.Messages.gi());
                // Conflicts are checked only when the plate actually changes.
                if (plate != previousPlate && HasConflict(camera, list, plate, id)) throw new Exception(Resources.Messages.gJ());
                updated[Resources.Messages.bC()] = plate;
                // With options, the owner is rewritten only if ownerChanged is set.
                // TruncateUtf8Text cuts it to 63 for Em and to 15 for EL.
                if (options == null || options.ownerChanged)
                    updated[ownerField] = TruncateUtf8Text(ownerName, ownerField == Resources.Messages.Em() ? 63 : 15);
                updated[Resources.Messages.Cy()] = start.ToString(Resources.Messages.Bp());
                updated[Resources.Messages.CZ()] = end.ToString(Resources.Messages.Bp());
                if (updated.ContainsKey(Resources.Messages.EI())) updated[Resources.Messages.EI()] = phone;
                if (updated.ContainsKey(Resources.Messages.dW())) updated[Resources.Messages.dW()] = remark;
            }
            // If dV names a different list, the change goes to MoveRecord instead of the
            // update below.
            if (!delete && GetString(request, Resources.Messages.dV()) != Resources.Messages.B() && GetString(request, Resources.Messages.dV()) != list) return MoveRecord(camera, request, actor, updated, false);
            {
                // History keeps the full fetched record as before, and null as after for a delete.
                var record = CreateHistoryRecord(actor, delete ? Resources.Messages.CQ() : Resources.Messages.Cp(), camera, previousPlate, list, fetched, delete ? null : updated);
                // localOwner is set when the stored name, after truncation and the choice of
                // field, no longer equals the requested one.
                UpdateOwnerDetails(record, request, !delete); record.localOwner = !delete && !string.Equals(ownerName, ParseParkingRecord(ToStringDictionary(updated), list).name, StringComparison.Ordinal);
                // When the camera record has no EI field, the phone is kept only in the history
                // record.
                record.localPhone = !delete && !fetched.ContainsKey(Resources.Messages.EI());
                if (record.localPhone) record.phoneNumber = phone;
                ApplyChangeOptions(record, options);
                try
                {
                    Dictionary<string, object> back = null;
                    if (demo)
                    {
                        // In demo mode the sample is removed. For a delete, back stays null, which
                        // is what counts as verified.
                        var existing = samples[camera.id].Find(item => item.id == id); samples[camera.id].Remove(existing);
                        if (!delete) { var replacement = ParseParkingRecord(ToStringDictionary(updated), list); samples[camera.id].Add(replacement); back = FetchRecordDetails(camera, list, id, plate); }
                    }
                    else
                    {
                        using (var client = new ApiClient(camera, DecryptSecret(camera)))
                        {
                            var current = client.FindItem(listKey, id, previousPlate);
                            // A last read just before the write closes the gap between the earlier
                            // hash check and the change itself.
                            if (current == null || ComputeHash(current) != GetString(request, Resources.Messages.DV())) throw new Exception(Resources.Messages.gj());
                            var metadataList = client.CreateObject(Resources.Messages.ce(), listKey);
                            // The id must parse as an integer, or int.Parse throws and the catch
                            // logs the failure.
                            if (delete) client.Call(Resources.Messages.gK(), new { id = int.Parse(id) }, metadataList);
                            else client.Call(Resources.Messages.cf(), new { id = int.Parse(id), record = updated }, metadataList);
                            // The read-back uses the new plate, or the old one after a delete.
                            back = client.FindItem(listKey, id, delete ? previousPlate : plate);
                        }
                    }
                    // An update is verified only if every key in updated reads back with the same
                    // JSON value.
                    bool verified = delete ? back == null : back != null && updated.All(entry => { var backValues = CreateSerializer().Deserialize<Dictionary<string, object>>(CreateSerializer().Serialize(back)); return backValues.TryGetValue(entry.Key, out var backValue) && CreateSerializer().Serialize(backValue) == CreateSerializer().Serialize(entry.Value); });
                    // A write that does not match on read-back is logged as dD with note gk, not
                    // thrown.
                    UpdateRecordStatus(record, verified ? Resources.Messages.CS() : Resources.Messages.dD(), back, verified ? Resources.Messages.B() : Resources.Messages.gk());
                    // On failure, failedFields always holds the single entry gm.
                    return new { success = verified, message = verified ? delete ? Resources.Messages.gM() : Resources.Messages.gl() : Resources.Messages.gL(), failedFields = verified ? new string[0] : new[] { Resources.Messages.gm() } };
                }
                catch (Exception error) { UpdateRecordStatus(record, Resources.Messages.FW(), null, error.Message); throw new Exception(Resources.Messages.gN() + error.Message); }
            }
        }
        private bool HasConflict(DeviceConfig camera, string list, string plate, string id)
        {
            if (!demo) return ReadParkingRecords(camera, list, plate).Any(item => item.plate == plate && (item.id == id || item.list == list));
            // In demo mode, any other sample of the list with the same plate counts as a conflict,
            // as the camera's list is read above.
            return samples[camera.id].Any(item => item.plate == plate && item.id != id && item.list == list);
        }
        /// <summary>
        /// Used for history search: exact, case-sensitive equality with the event plate or the bC
        /// and Bj fields of its before and after states.
        /// </summary>
        private static bool MatchesQuery(ParkingEvent record, string query)
        {
            // A before or after state that is not a dictionary is searched as empty.
            Dictionary<string, object> before = record.before as Dictionary<string, object> ?? new Dictionary<string, object>();
            Dictionary<string, object> after = record.after as Dictionary<string, object> ?? new Dictionary<string, object>();
            return new[] { record.plate, GetString(before, Resources.Messages.bC()), GetString(before, Resources.Messages.Bj()), GetString(after, Resources.Messages.bC()), GetString(after, Resources.Messages.Bj()) }.Any(value => value == query);
        }
        private bool MatchesActionFilter(ParkingEvent record, string filter)
        {
            // B() and gn both mean no filter.
            if (filter == Resources.Messages.B() || filter == Resources.Messages.gn()) return true;
            // Df and dH select groups of history names. Df includes ga and gB, which
            // ExecuteCheckedAction picks between for Gv.
            if (filter == Resources.Messages.Df()) return new[] { Resources.Messages.ga(), Resources.Messages.gB(), Resources.Messages.GW(), Resources.Messages.gO(), Resources.Messages.GX(), Resources.Messages.GY() }.Contains(record.action);
            if (filter == Resources.Messages.dH()) return new[] { Resources.Messages.Cr(), Resources.Messages.GV(), Resources.Messages.Gu(), Resources.Messages.GU(), Resources.Messages.GT(), Resources.Messages.GS() }.Contains(record.action);
            // Any other filter must equal the action exactly.
            return record.action == filter;
        }
        /// <summary>
        /// Returns the input unchanged unless it is a dictionary with GO or dn. Otherwise it
        /// returns a copy, so the stored event is never altered.
        /// </summary>
        private static object ResolveLocationFields(object value, LocationResolver resolver)
        {
            if (!(value is Dictionary<string, object> details) || (!details.ContainsKey(Resources.Messages.GO()) && !details.ContainsKey(Resources.Messages.dn()))) return value;
            var stripped = new Dictionary<string, object>(details); stripped.Remove(Resources.Messages.GO());
            // The stored dn value is replaced by the name the resolver gives for it.
            if (stripped.ContainsKey(Resources.Messages.dn())) stripped[Resources.Messages.dn()] = resolver.ResolveName(GetString(details, Resources.Messages.dn()));
            return stripped;
        }
    }
}
