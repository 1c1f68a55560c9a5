/*
 * Keeps the local parking state in step with a cloud service, and runs commands sent by the cloud
 * through an encrypted journal on disk. SynchronizeCloud loads the options, refreshes metadata and
 * recovers any journal left from an earlier run. It then uploads changed records, receipts and
 * history in batches of 250, storing a hash of each item it sent. After the upload it polls for
 * one command and writes the journal before ExecuteJournaledOperation runs the command;
 * ClearJournal reports the outcome and empties the file. The lock gate guards local data and
 * cameras, while cloudStateGate guards cloudOptions. The other helpers read camera plate lists
 * with fallbacks, validate rows, trim text to a UTF-8 byte limit and choose the field used for an
 * extra value.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Script.Serialization;
using App.Snapshots;
namespace CameraArchive {
    internal partial class ArchiveService : IDisposable {
        /// <summary>
        /// One sync cycle: recover and report any journal first, then upload local changes, then
        /// take at most one new command. The cycle leaves early when the cloud is disabled, when a
        /// journal had to be reported, or when the service stops during the upload.
        /// </summary>
        void SynchronizeCloud() {
            // cloudOptions is loaded once, under cloudStateGate. Later reads of its enabled flag
            // and hash maps happen outside this lock.
            lock (cloudStateGate) {
                if (cloudOptions == null) {
                    cloudOptions = LoadCloudOptions();
                }
            }
            // A disabled cloud returns before any network request is made.
            if (!cloudOptions.enabled) {
                return;
            }
            ApplyRegistrationChange(cloudOptions.license, false);
            SynchronizeLicensedCloud();
        }
        /// <summary>
        /// Everything in a sync cycle after the licence check.
        /// </summary>
        internal void SynchronizeLicensedCloud() {
            var projector = new RowProjector();
            projector.owner = this;
            // Metadata is refreshed when deviceKey equals the Resources.Messages.B() value or when
            // the cloudMetadataNext time has passed.
            if (cloudOptions.deviceKey == Resources.Messages.B() || DateTime.UtcNow >= cloudMetadataNext) {
                RefreshCloudMetadata(cloudOptions.license);
                SaveCloudOptions();
            }
            // A journal file whose phase is not the db() phase means the earlier command never
            // reached its final write. The journal is marked with phase db() and state dC(), or
            // ED() when it stopped in phase dJ() before the action began; after a begun action a
            // matching receipt still in status CS() is moved to dD(). The file is rewritten so
            // this recovery runs only once.
            if (cloudJournal == null && FileProtection.EncryptedFileExists(CloudJournalFile)) {
                cloudJournal = CreateSerializer().Deserialize<CloudJournal>(FileProtection.ReadEncryptedFile(CloudJournalFile));
                if (cloudJournal != null && cloudJournal.phase != Resources.Messages.db()) {
                    bool started = cloudJournal.phase != Resources.Messages.dJ();
                    cloudJournal.state = started ? Resources.Messages.dC() : Resources.Messages.ED();
                    cloudJournal.message = Resources.Messages.dc();
                    cloudJournal.phase = Resources.Messages.db();
                    if (started) lock (gate) {
                        var snapshot = LoadLatestReceipts();
                        ParkingEvent item;
                        if (snapshot.TryGetValue(cloudJournal.id, out item) && item.status == Resources.Messages.CS()) {
                            UpdateRecordStatus(item, Resources.Messages.dD(), item.after, cloudJournal.message);
                        }
                    }
                    FileProtection.WriteEncryptedFile(CloudJournalFile, CreateSerializer().Serialize(cloudJournal));
                }
            }
            // Any journal, whether recovered or still in memory, is reported and cleared first.
            // This cycle then ends without uploading; the next cycle does the upload.
            if (cloudJournal != null) {
                ClearJournal();
                return;
            }
            object payload;
            Dictionary<string, ParkingEvent> queue;
            List<object> queueRows;
            object[] users;
            LicenseInfo license;
            CameraList branding;
            int limit;
            // Everything sent in this cycle is read under gate, so receipts, users, license and
            // camera data come from one consistent moment.
            lock (gate) {
                projector.locations = new LocationResolver(LoadFolders(), null);
                queue = LoadLatestReceipts();
                queueRows = BuildReceiptRecords(queue);
                users = accounts.BuildCloudCache();
                license = LoadLicense();
                branding = LoadLogoSettings();
                payload = new ParkingConfig<NamedLocation<string, string, string>[], ExpiringOption<bool, string, string>, CameraList, Dictionary<string, object>[], string, string>(cameras.Select<DeviceConfig, NamedLocation<string, string, string>>(ToNamedLocation).ToArray(), new ExpiringOption<bool, string, string>(license.enabled, license.expiryDate, license.version), branding, cameras.Select<DeviceConfig, Dictionary<string, object>>(BuildDeviceRecord).ToArray(), demo ? Resources.Messages.dE() : Resources.Messages.dd(), DateTime.UtcNow.ToString(Resources.Messages.p()));
            }
            // Rows are keyed by their aZ() field. ToDictionary throws if two rows share an id.
            var submitRows = queueRows.Select((object item) => AsDictionary(item)).ToDictionary((Dictionary<string, object> item) => item[Resources.Messages.aZ()].ToString());
            var changedRecords = submitRows.Where<KeyValuePair<string, Dictionary<string, object>>>(IsChangedRecord).Select<KeyValuePair<string, Dictionary<string, object>>, Dictionary<string, object>>(GetRecordValue).ToList();
            // Ids the cloud already holds in cloudOptions.records that are no longer in the local
            // queue become deletions.
            var deletedIds = cloudOptions.records.Keys.Except(submitRows.Keys).ToList();
            // Events whose status is CS() are left out of receipts and history. IsReceiptPending
            // and IsHistoryPending then filter what remains.
            var changedReceipts = BuildReceiptIndex(queue.Values).receipts.Where((ParkingEvent item) => item.status != Resources.Messages.CS()).Select(projector.ToSighting).Select(ToSightingDictionary).Where(IsChangedReceipt).ToList();
            var changedHistory = queue.Values.Where((ParkingEvent item) => item.status != Resources.Messages.CS()).Select(projector.ToActionEntry).Select(ToActionLogDictionary).Where(IsChangedHistory).ToList();
            // The hash of the user list lets the list be sent only when it differs from the last
            // one uploaded.
            var usersHash = KeyDerivation.HashToken(CreateSerializer().Serialize(users));
            // limit is the batch count the longest list needs, and never less than 1, so the
            // configuration payload is always sent. Example: 600 records give (600+249)/250 = 3,
            // 10 deletions give 1, so limit is 3.
            limit = Math.Max(1, Math.Max((changedRecords.Count + 249) / 250, Math.Max((deletedIds.Count + 249) / 250, Math.Max((changedReceipts.Count + 249) / 250, (changedHistory.Count + 249) / 250))));
            for (int index = 0; index < limit; index++) {
                var records = changedRecords.Skip(index * 250).Take(250).ToArray();
                var deleted = deletedIds.Skip(index * 250).Take(250).ToArray();
                var receipts = changedReceipts.Skip(index * 250).Take(250).ToArray();
                // Each batch takes its own 250-item slice of every list. A list shorter than the
                // others yields empty slices in the later batches.
                var commit = new Dictionary<string, object>{{ Resources.Messages.Dv(), Resources.Messages.de() }, { Resources.Messages.dF(), records }, { Resources.Messages.df(), deleted }, { Resources.Messages.dG(), receipts }, { Resources.Messages.dg(), changedHistory.Skip(index * 250).Take(250).ToArray() }};
                // The configuration payload, and the user list when its hash changed, go only in
                // the first batch.
                if (index == 0) {
                    commit[Resources.Messages.dH()] = payload;
                    if (usersHash != cloudOptions.usersHash) {
                        commit[Resources.Messages.Df()] = users;
                    }
                }
                // Hashes are stored only after the post returns. If the post throws, this batch's
                // items are not marked as sent and are sent again on the next cycle.
                PostCloudRequest(commit, true);
                lock (cloudStateGate) {
                    // Each sent item's hash is stored under its id. Upload filtering in later
                    // cycles can then compare against these hashes.
                    foreach (var item in records) {
                        cloudOptions.records[GetString(item, Resources.Messages.aZ())] = KeyDerivation.HashToken(CreateSerializer().Serialize(item));
                    }
                    foreach (var id in deleted) {
                        cloudOptions.records.Remove(id);
                    }
                    foreach (var item in changedHistory.Skip(index * 250).Take(250)) {
                        cloudOptions.history[GetString(item, Resources.Messages.aZ())] = KeyDerivation.HashToken(CreateSerializer().Serialize(item));
                    }
                    foreach (var item in receipts) {
                        cloudOptions.receipts[GetString(item, Resources.Messages.aZ())] = KeyDerivation.HashToken(CreateSerializer().Serialize(item));
                    }
                    if (index == 0) {
                        cloudOptions.usersHash = usersHash;
                    }
                    // Every successful batch updates lastContact, resets lastError to the B()
                    // value and re-runs SaveCloudOptions.
                    cloudOptions.lastContact = DateTime.UtcNow.ToString(Resources.Messages.p());
                    cloudOptions.lastError = Resources.Messages.B();
                    SaveCloudOptions();
                }
            }
            // Stops before taking a command if the service was stopped or the cloud was disabled
            // during the upload.
            if (stopped || !cloudOptions.enabled) {
                return;
            }
            {
                // Only one command is fetched per cycle.
                var poll = PostCloudRequest(new Dictionary<string, object>{{ Resources.Messages.Dv(), Resources.Messages.dh() }}, true);
                if (poll.ContainsKey(Resources.Messages.dI()) && poll[Resources.Messages.dI()] != null) {
                    var command = AsDictionary(poll[Resources.Messages.dI()]);
                    // The journal starts in phase dJ() and is written to disk before anything
                    // runs. If the process dies mid-command, the recovery at the start of
                    // SynchronizeCloud finds a phase other than db().
                    cloudJournal = new CloudJournal {
                        id = GetString(command, Resources.Messages.aZ()),
                        lease = GetString(command, Resources.Messages.di()),
                        phase = Resources.Messages.dJ(),
                        command = command
                    };
                    FileProtection.WriteEncryptedFile(CloudJournalFile, CreateSerializer().Serialize(cloudJournal));
                    ExecuteJournaledOperation();
                    ClearJournal();
                }
            }
        }
        /// <summary>
        /// Reports the journal's id, lease, state and message to the cloud and stores any error
        /// text returned under dL(). It then clears the journal in memory and overwrites the file
        /// with the dl() value. If the post throws, the journal is kept and reported again on the
        /// next cycle.
        /// </summary>
        void ClearJournal() {
            var response = PostCloudRequest(new Dictionary<string, object>{{ Resources.Messages.Dv(), Resources.Messages.dj() }, { Resources.Messages.aZ(), cloudJournal.id }, { Resources.Messages.di(), cloudJournal.lease }, { Resources.Messages.dK(), cloudJournal.state }, { Resources.Messages.dk(), cloudJournal.message }}, true);
            if (response.ContainsKey(Resources.Messages.dL())) {
                cloudOptions.lastError = GetString(response, Resources.Messages.dL());
                SaveCloudOptions();
            }
            cloudJournal = null;
            FileProtection.WriteEncryptedFile(CloudJournalFile, Resources.Messages.dl());
        }
        /// <summary>
        /// Runs the command in cloudJournal under gate. started becomes true only once the action
        /// is about to run; the catch block uses it to choose the final state and to decide whether
        /// a pending receipt is marked as failed.
        /// </summary>
        void ExecuteJournaledOperation() {
            bool started = false;
            try {
                lock (gate) {
                    var context = new ConfigRowMatcher();
                    context.owner = this;
                    var command = cloudJournal.command;
                    // The command's cU() session must belong to an admin. Operation dN() also
                    // requires an admin session.
                    context.user = accounts.GetOnlineSession(GetString(command, Resources.Messages.cU()));
                    if (!AccountStore.IsAdmin(context.user)) {
                        throw new UnauthorizedAccessException(Resources.Messages.dM());
                    }
                    var header = AsDictionary(command[Resources.Messages.dm()]);
                    context.input = AsDictionary(header[Resources.Messages.Cv()]);
                    context.camera = FindCameraById(GetString(context.input, Resources.Messages.DR()));
                    context.operation = GetString(command, Resources.Messages.Dv());
                    if (context.operation == Resources.Messages.dN() && !AccountStore.IsAdminSession(context.user)) {
                        throw new UnauthorizedAccessException(Resources.Messages.dM());
                    }
                    // Builds the request from the command input, taking most fields from keys of
                    // the same name. Each 'T' in the two date fields is replaced by a space. The
                    // location comes as the display text Dt() the upload carries and is stored
                    // as its folder key.
                    context.request = new Dictionary<string, object>{{ Resources.Messages.aZ(), context.camera.id }, { Resources.Messages.Bj(), GetString(context.input, Resources.Messages.Bj()) }, { Resources.Messages.z(), GetString(context.input, Resources.Messages.Ds()) }, { Resources.Messages.DT(), GetString(context.input, Resources.Messages.DT()) }, { Resources.Messages.dn(), new LocationResolver(LoadFolders(), null).ResolveKey(GetString(context.input, Resources.Messages.Dt())) }, { Resources.Messages.cc(), GetString(context.input, Resources.Messages.cc()) }, { Resources.Messages.bs(), GetString(context.input, Resources.Messages.bs()).Replace('T', ' ') }, { Resources.Messages.bT(), GetString(context.input, Resources.Messages.bT()).Replace('T', ' ') }, { Resources.Messages.A(), GetString(context.input, Resources.Messages.A()) }, { Resources.Messages.a(), GetString(context.input, Resources.Messages.a()) }, { Resources.Messages.aC(), Resources.Messages.Cz() }, { Resources.Messages.dO(), GetString(context.input, Resources.Messages.dO()) }};
                    var cached = LoadLicense();
                    // When the input carries a dO() value other than the B() value, it must equal
                    // the cached license version. If the cached version is the B() value, the
                    // input must equal the @do() value instead.
                    if (GetString(context.input, Resources.Messages.dO()) != Resources.Messages.B() && GetString(context.input, Resources.Messages.dO()) != (cached.version == Resources.Messages.B() ? Resources.Messages.@do() : cached.version)) {
                        throw new Exception(Resources.Messages.dP());
                    }
                    string actionName;
                    Func<object> action;
                    // Import path. After the confirmation is applied and the location is
                    // validated, the current plate matches are collected. If any exist, the header
                    // must carry dR() set to true and a dr() hash of the matches' uploaded row ids
                    // (camera, list and record id, as BuildReceiptRecord hashes them), sorted
                    // ordinally and joined with P(). This ties the confirmation to exactly that
                    // set of matches, whatever their order.
                    if (context.operation == Resources.Messages.dp()) {
                        context.request = ApplyConfirmation(context.camera, context.request, AsDictionary(header.ContainsKey(Resources.Messages.dQ()) ? header[Resources.Messages.dQ()] : null), false);
                        ValidateLocation(context.request);
                        ParseCapturePeriod(context.request);
                        // Serializing and deserializing turns the match result into plain
                        // dictionaries that can be read by key.
                        var raw = AsDictionary(CreateSerializer().DeserializeObject(CreateSerializer().Serialize(CollectPlateMatches(context.request, false))));
                        var rows = (raw[Resources.Messages.dq()] as System.Collections.IEnumerable ?? new object[0]).Cast<object>().ToArray();
                        if (rows.Length > 0) {
                            var values = rows.Cast<object>().Select(item => AsDictionary(item)).Select(item => KeyDerivation.HashToken(GetString(item, Resources.Messages.aZ()) + Resources.Messages.ai() + GetString(item, Resources.Messages.cc()) + Resources.Messages.ai() + GetString(item, Resources.Messages.DS()))).OrderBy(item => item, StringComparer.Ordinal).ToArray();
                            if (!Equals(header.ContainsKey(Resources.Messages.dR()) ? header[Resources.Messages.dR()] : false, true) || GetString(header, Resources.Messages.dr()) != KeyDerivation.HashToken(string.Join(Resources.Messages.P(), values))) {
                                throw new Exception(Resources.Messages.dS());
                            }
                            context.request[Resources.Messages.dR()] = Resources.Messages.Cz();
                            context.request[Resources.Messages.ds()] = GetString(raw, Resources.Messages.CH());
                        }
                        actionName = Resources.Messages.dT();
                        action = context.RunImport;
                    } else {
                        // Change path. The old list falls back to the cc() input and the old
                        // plate falls back to the Bj() input when the first key holds the B()
                        // value.
                        var oldList = GetString(context.input, Resources.Messages.dt());
                        if (oldList == Resources.Messages.B()) {
                            oldList = GetString(context.input, Resources.Messages.cc());
                        }
                        var oldPlate = GetString(context.input, Resources.Messages.dU());
                        if (oldPlate == Resources.Messages.B()) {
                            oldPlate = GetString(context.input, Resources.Messages.Bj());
                        }
                        var recordId = GetString(context.input, Resources.Messages.DS());
                        var parsed = FetchRecordDetails(context.camera, oldList, recordId, oldPlate);
                        var vehicle = ParseParkingRecord(ToStringDictionary(parsed), oldList);
                        ApplyRegistrations(context.camera, new List<VehicleRecord> { vehicle });
                        var current = FindCurrentRecord(context.camera.id, oldList, vehicle.plate);
                        var rebuiltReceipt = AsDictionary(CreateSerializer().DeserializeObject(CreateSerializer().Serialize(BuildReceiptRecord(context.camera, vehicle, new LocationResolver(LoadFolders(), null), current, LoadBackupFile(context.camera.id).records.Where(new RecordKey { list = oldList, id = recordId, plate = oldPlate }.Matches).Any(IsSampleRecord)))));
                        // The receipt rebuilt from the camera's current record must have the same
                        // DV() hash as the command's input. A different hash means the record is
                        // not the one the command was built against, so the command stops before
                        // any change.
                        if (GetString(rebuiltReceipt, Resources.Messages.DV()) != GetString(context.input, Resources.Messages.DV())) {
                            throw new Exception(Resources.Messages.du());
                        }
                        context.request[Resources.Messages.z()] = vehicle.name;
                        context.request[Resources.Messages.bs()] = vehicle.start;
                        context.request[Resources.Messages.bT()] = vehicle.end;
                        // The currency falls back to the b() value when there is no current record
                        // or its currency is the B() value.
                        context.request[Resources.Messages.a()] = current == null || current.currency == Resources.Messages.B() ? Resources.Messages.b() : current.currency;
                        context.request[Resources.Messages.cc()] = oldList;
                        context.request[Resources.Messages.dV()] = GetString(context.input, Resources.Messages.cc());
                        context.request[Resources.Messages.DS()] = recordId;
                        context.request[Resources.Messages.dU()] = oldPlate;
                        context.request[Resources.Messages.DV()] = ComputeHash(parsed);
                        context.request[Resources.Messages.dv()] = GetString(parsed, Resources.Messages.dW());
                        // Confirmation is applied to every change operation except dN().
                        if (context.operation != Resources.Messages.dN()) {
                            context.request = ApplyConfirmation(context.camera, context.request, AsDictionary(header.ContainsKey(Resources.Messages.dQ()) ? header[Resources.Messages.dQ()] : null), true);
                        }
                        actionName = context.operation == Resources.Messages.dN() ? Resources.Messages.dX() : Resources.Messages.dw();
                        action = context.RunChange;
                    }
                    if (stopped || !cloudOptions.enabled) {
                        throw new Exception(Resources.Messages.dx());
                    }
                    // The lease is renewed just before acting. A response without dy() set to true
                    // raises UnauthorizedAccessException before the camera is touched.
                    var heartbeat = PostCloudRequest(new Dictionary<string, object>{{ Resources.Messages.Dv(), Resources.Messages.dY() }, { Resources.Messages.aZ(), cloudJournal.id }, { Resources.Messages.di(), cloudJournal.lease }}, true);
                    if (!Equals(heartbeat.ContainsKey(Resources.Messages.dy()) ? heartbeat[Resources.Messages.dy()] : false, true)) {
                        throw new UnauthorizedAccessException(Resources.Messages.dZ());
                    }
                    // Phase dz() is written to disk before the action runs. From this point a
                    // failure, or a recovery after a crash, marks the pending receipt as dD().
                    cloudJournal.phase = Resources.Messages.dz();
                    FileProtection.WriteEncryptedFile(CloudJournalFile, CreateSerializer().Serialize(cloudJournal));
                    started = true;
                    // cloudCurrentRequestId is set only while the action runs. The finally block
                    // resets it even when the action throws.
                    cloudCurrentRequestId = cloudJournal.id;
                    object actionResult;
                    try {
                        actionResult = ExecuteAction(actionName, context.request, context.user, action);
                    } finally {
                        cloudCurrentRequestId = Resources.Messages.B();
                    }
                    var resultFields = AsDictionary(CreateSerializer().DeserializeObject(CreateSerializer().Serialize(actionResult)));
                    // The action's result must contain EA() set to true, or the command counts as
                    // failed.
                    if (!resultFields.ContainsKey(Resources.Messages.EA()) || !Equals(resultFields[Resources.Messages.EA()], true)) {
                        throw new Exception(Resources.Messages.Ea());
                    }
                    // The result is checked against the camera's backup file. For dN() the
                    // matching record must be gone; for every other operation it must be present.
                    var backup = LoadBackupFile(context.camera.id);
                    var found = backup.records.Any(context.MatchesRecord);
                    if (context.operation == Resources.Messages.dN() ? found : !found) {
                        throw new Exception(Resources.Messages.EB());
                    }
                    // Success ends in state Eb() and phase db(). The message depends on demo mode.
                    cloudJournal.state = Resources.Messages.Eb();
                    cloudJournal.message = demo ? Resources.Messages.Ec() : Resources.Messages.EC();
                    cloudJournal.phase = Resources.Messages.db();
                    FileProtection.WriteEncryptedFile(CloudJournalFile, CreateSerializer().Serialize(cloudJournal));
                }
            } catch (Exception exception) {
                // A failure after execution began moves a receipt still in CS() to dD(), with the
                // exception text. The state is dC() if execution began and ED() if not. Phase db()
                // keeps the startup recovery from rewriting the outcome.
                if (started) {
                    lock (gate) {
                        var snapshot = LoadLatestReceipts();
                        ParkingEvent item;
                        if (snapshot.TryGetValue(cloudJournal.id, out item) && item.status == Resources.Messages.CS()) {
                            UpdateRecordStatus(item, Resources.Messages.dD(), item.after, exception.Message);
                        }
                    }
                }
                cloudJournal.state = started ? Resources.Messages.dC() : Resources.Messages.ED();
                cloudJournal.message = exception.Message;
                cloudJournal.phase = Resources.Messages.db();
                FileProtection.WriteEncryptedFile(CloudJournalFile, CreateSerializer().Serialize(cloudJournal));
            }
        }
        /// <summary>
        /// Refuses any path that contains the Ed() value or has a '/' segment equal to the EQ(),
        /// dj() or EE() value. It throws the same FileNotFoundException as for a missing resource,
        /// so both cases look the same to the caller. The resource name is the EE() value followed
        /// by the path, and the whole resource is copied into memory.
        /// </summary>
        byte[] LoadEmbeddedResource(string path) {
            if (path.Contains(Resources.Messages.Ed()) || path.Split('/').Any(segment => segment == Resources.Messages.EQ() || segment == Resources.Messages.dj() || segment == Resources.Messages.EE())) {
                throw new FileNotFoundException();
            }
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(Resources.Messages.EE() + path)) {
                if (stream == null) {
                    throw new FileNotFoundException();
                }
                using (var buffer = new MemoryStream()) {
                    stream.CopyTo(buffer);
                    return buffer.ToArray();
                }
            }
        }
        List<VehicleRecord> FetchRecords(DeviceConfig camera, string listName) {
            // The client is built with the camera's decrypted secret and disposed once the list
            // has been read.
            using (ApiClient client = new ApiClient(camera, DecryptSecret(camera))) {
                return ParseListItems(client.ListItems(ResolveListKey(listName)), listName);
            }
        }
        /// <summary>
        /// Checks every row before use: the bA() id must be a non-negative integer that appears
        /// only once, and the bC() plate must not be blank. Any bad row throws for the whole list
        /// instead of being skipped; for example, ids "5" and "5" fail on the second seen.Add. Each
        /// record keeps its source row in raw.
        /// </summary>
        static List<VehicleRecord> ParseListItems(IEnumerable<Dictionary<string, object>> rows, string listName) {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var result = new List<VehicleRecord>();
            foreach (var row in rows) {
                var id = GetString(row, Resources.Messages.bA());
                var plate = GetString(row, Resources.Messages.bC());
                if (string.IsNullOrWhiteSpace(id) || !long.TryParse(id, out long number) || number < 0 || string.IsNullOrWhiteSpace(plate) || !seen.Add(id)) {
                    throw new Exception(Resources.Messages.Ee());
                }
                var record = ParseParkingRecord(ToStringDictionary(row), listName);
                record.raw = row;
                result.Add(record);
            }
            return result;
        }
        /// <summary>
        /// Three sources are tried in order, and source is set to the value naming the one that
        /// worked. If all three fail, the thrown message joins all three error texts.
        /// </summary>
        List<VehicleRecord> FetchRecordsWithFallback(DeviceConfig camera, string listName, out string source) {
            try {
                var records = ReadParkingRecords(camera, listName, Resources.Messages.B());
                source = Resources.Messages.EF();
                return records;
            } catch (Exception first) {
                try {
                    var records = FetchRecords(camera, listName);
                    source = Resources.Messages.Ef();
                    return records;
                } catch (Exception second) {
                    try {
                        var records = QueryTrafficRecords(camera, listName, Resources.Messages.B());
                        source = Resources.Messages.EG();
                        return records;
                    } catch (Exception third) {
                        throw new Exception(Resources.Messages.Eg() + first.Message + Resources.Messages.EH() + second.Message + Resources.Messages.Eh() + third.Message);
                    }
                }
            }
        }
        /// <summary>
        /// Walks whole text elements, so a character made of several UTF-16 units is never split.
        /// It stops at the first element that would pass maxBytes and trims trailing whitespace.
        /// Example: "ab€" with maxBytes 4 counts a=1 and b=1, then € (3 bytes) would make 5, so the
        /// result is "ab". A null text is treated as the B() value.
        /// </summary>
        static string TruncateUtf8Text(string text, int maxBytes) {
            var builder = new StringBuilder();
            var total = 0;
            var elements = StringInfo.GetTextElementEnumerator(text ?? Resources.Messages.B());
            while (elements.MoveNext()) {
                var element = elements.GetTextElement();
                var size = Encoding.UTF8.GetByteCount(element);
                if (total + size > maxBytes) {
                    break;
                }
                builder.Append(element);
                total += size;
            }
            return builder.ToString().TrimEnd();
        }
        /// <summary>
        /// An explicit camera.phoneField, meaning any value other than cT(), is returned as is.
        /// Otherwise the camera's existing records are searched for the first candidate field they
        /// already use, with Ek() as the fallback.
        /// </summary>
        string ResolvePhoneField(DeviceConfig camera) {
            var finder = new ExistingFieldFinder();
            if (camera.phoneField != Resources.Messages.cT()) {
                return camera.phoneField;
            }
            finder.existing = LoadCameraRecords(camera);
            return new[] { Resources.Messages.EI(), Resources.Messages.Ei(), Resources.Messages.EJ(), Resources.Messages.Ej(), Resources.Messages.EK()}.FirstOrDefault(finder.HasField) ?? Resources.Messages.Ek();
        }
        /// <summary>
        /// The name is cut to 15 UTF-8 bytes and both dates are formatted with Bp().
        /// </summary>
        Dictionary<string, object> BuildRecordPayload(string plate, string name, string value, string field, DateTime start, DateTime end) {
            var payload = new Dictionary<string, object> {
                { Resources.Messages.bC(), plate },
                { Resources.Messages.EL(), TruncateUtf8Text(name, 15) },
                { Resources.Messages.Cy(), start.ToString(Resources.Messages.Bp()) },
                { Resources.Messages.CZ(), end.ToString(Resources.Messages.Bp()) }
            };
            // When field is El(), the value takes the EL() slot and must fit in 15 bytes, or an
            // exception is thrown. The name then moves to Em() with a 63-byte limit. Field Ek()
            // adds no extra key; any other field stores the value under that key.
            if (field == Resources.Messages.El()) {
                if (Encoding.UTF8.GetByteCount(value) > 15) {
                    throw new Exception(Resources.Messages.EM());
                }
                payload[Resources.Messages.EL()] = value;
                payload[Resources.Messages.Em()] = TruncateUtf8Text(name, 63);
            } else if (field != Resources.Messages.Ek()) {
                payload[field] = value;
            }
            return payload;
        }
        /// <summary>
        /// Matches when the actual record exists, has a non-blank bA() id, and contains every
        /// expected key with an equal value. object.Equals is used, so the string "1" does not
        /// match the boxed int 1. An empty expected dictionary matches any record that has an id.
        /// </summary>
        static bool MatchesAllFields(Dictionary<string, object> expected, Dictionary<string, object> actualRecord) {
            return actualRecord != null && !string.IsNullOrWhiteSpace(GetString(actualRecord, Resources.Messages.bA())) && expected.All(input => actualRecord.Any(actual => Equals(actual.Key, input.Key) && Equals(actual.Value, input.Value)));
        }
    }
}
