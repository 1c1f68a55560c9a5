/*
 * Keeps parking registrations on licence-plate cameras in step with the app, and answers the
 * recovery and e-mail set-up requests, all from one partial service class. Writes go to the camera
 * and are then read back: RegisterParkingRecord and CreateVisitorRecord compare the stored entry
 * field by field with what was sent, and QueryParkingRecords pages through the camera's XML
 * listing with strict checks on counts and duplicates. Prices come from BuildReceiptIndex, which
 * replays the deduplicated change log in time order into receipts plus a map of current records.
 * Account actions and the Excel import cache take the shared gate lock. SDK calls also take
 * dahuaSdkLifecycleGate, and RunWithSdkLock orders the two locks.
 */
namespace CameraArchive
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Security;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using NetSDKCS;
    using System.Net.Mail;
    using System.IO.Compression;
    using System.Xml;
    using System.Web.Script.Serialization;

    internal partial class ArchiveService : IDisposable
    {
        /// <summary>
        /// Refuses a plate already on the list, writes the new record, then looks the plate up
        /// again. Success rests only on MatchesAllFields comparing the sent payload with that
        /// read-back entry. The checksum value and a mismatch each add their own reason, so both
        /// can appear in one result.
        /// </summary>
        private object RegisterParkingRecord(DeviceConfig camera, string plate, string name, string phone, string list, DateTime start, DateTime end) {
            var checksum = this.ResolvePhoneField(camera);
            var listKey = ResolveListKey(list);
            var payload = this.BuildRecordPayload(plate, name, phone, checksum, start, end);
            using (var client = new ApiClient(camera, this.DecryptSecret(camera))) {
                // The duplicate check throws before anything is created, so an existing entry on
                // the camera is never touched.
                if (client.FindItem(listKey, Resources.Messages.B(), plate) != null)
                    throw new Exception(Resources.Messages.EN());
                client.ReleaseObjects();
                var created = client.CreateObject(Resources.Messages.ce(), listKey);
                client.Call(Resources.Messages.cF(), new RecordHolder<Dictionary<string, object>>(payload), created);
                // The read-back uses the same list key and plate as the duplicate check, so it
                // finds the record just written, if the camera kept it.
                var actual = client.FindItem(listKey, Resources.Messages.B(), plate);
                var success = MatchesAllFields(payload, actual);
                var reasons = new List<string>();
                if (checksum == Resources.Messages.Ek())
                    reasons.Add(Resources.Messages.En());
                if (!success)
                    reasons.Add(Resources.Messages.EO());
                return new {
                    status = Resources.Messages.Eo(),
                    success,
                    renamed = !string.Equals(ParseParkingRecord(ToStringDictionary(payload), list).name, name, StringComparison.Ordinal),
                    reasons = reasons.ToArray(),
                    controller = actual
                };
            }
        }

        /// <summary>
        /// Each call builds a fresh DesktopLifetime, stores it in desktopLifetime in place of any
        /// earlier one, and returns it.
        /// </summary>
        internal DesktopLifetime CreateDesktopLifetime(){
            return desktopLifetime = new DesktopLifetime();
        }

        /// <summary>
        /// Works on a copy of request, so the caller's dictionary is left unchanged. The record parsed
        /// from details goes through ApplyRegistrations, and a confirmed registration location is
        /// rejected. The name, start and end read back from that record then overwrite the copy's
        /// fields.
        /// </summary>
        private Dictionary<string, object> BuildRecordPayload(DeviceConfig camera, Dictionary<string, object> request, Dictionary<string, object> details) {
            var result = new Dictionary<string, object>(request);
            var record = ParseParkingRecord(ToStringDictionary(details), GetString(result, Resources.Messages.cc()));
            var records = new List<VehicleRecord> { record };
            // The record is wrapped in a one-element list because ApplyRegistrations takes a list.
            // The check and the field copies below read record after this call.
            this.ApplyRegistrations(camera, records);
            if (IsParkingIdLocation(record.registrationLocation))
                throw new Exception(Resources.Messages.Ep());

            result[Resources.Messages.z()] = record.name;
            result[Resources.Messages.bs()] = record.start;
            result[Resources.Messages.bT()] = record.end;
            result[Resources.Messages.dv()] = GetString(details, Resources.Messages.dW());

            // Price and currency are filled in only when the incoming dictionary already has the A
            // key. They come from the current record found by replaying the receipt log.
            if (result.ContainsKey(Resources.Messages.A())) {
                var current = FindCurrentRecord(camera.id, GetString(result, Resources.Messages.cc()), GetString(result, Resources.Messages.dU()));
                // When no current record exists, or its currency equals the B value, the b value
                // is used instead.
                result[Resources.Messages.a()] = current == null || current.currency == Resources.Messages.B() ? Resources.Messages.b() : current.currency;
                // The price is formatted with the invariant culture, so 12.5 is written as "12.5"
                // whatever the machine's locale.
                result[Resources.Messages.A()] = current == null || !current.price.HasValue
                    ? Resources.Messages.B()
                    : current.price.Value.ToString(CultureInfo.InvariantCulture);
                ParseCapturePeriod(result);
            }

            return result;
        }

        /// <summary>
        /// Serializing and deserializing builds a dictionary that does not share mutable parts with
        /// value. A null input gives an empty dictionary, so callers can read keys without checking for
        /// null.
        /// </summary>
        private static Dictionary<string, object> CloneViaJson(object value){
            return value == null
                           ? new Dictionary<string, object>()
                           : CreateSerializer().Deserialize<Dictionary<string, object>>(CreateSerializer().Serialize(value));
        }

        /// <summary>
        /// Joins camera, list and plate with the ai separator. Only the plate is trimmed, and a
        /// null plate counts as the B value. For example, camera "c1", list "L" and plate " AB1 "
        /// give c1 + ai + L + ai + AB1.
        /// </summary>
        private static string BuildCacheKey(string cameraId, string list, string plate) {
            return cameraId + Resources.Messages.ai() + list + Resources.Messages.ai() + (plate ?? Resources.Messages.B()).Trim();
        }

        /// <summary>
        /// Keeps only the newest event for each id, camera and apply combination, then replays the
        /// survivors in order of entryUtc. Successful events of the three change kinds move, update
        /// or drop the entry in current, keyed by camera, list and plate. Because entryUtc is
        /// ordered as an ordinal string, the order is right only when every timestamp has the same
        /// sortable fixed-width form.
        /// </summary>
        private ReceiptIndex BuildReceiptIndex(IEnumerable<ParkingEvent> events) {
            var index = new ReceiptIndex();
            // Grouping uses a joined string key. OrderByDescending then First keeps the latest
            // entry of each group, and the final OrderBy puts the groups back in time order.
            foreach (var entry in events.GroupBy(x => x.id + Resources.Messages.ai() + x.cameraId + Resources.Messages.ai() + x.action)
                               .Select(g => g.OrderByDescending(v => v.time).First())
                               .OrderBy(x => x.time, StringComparer.Ordinal)) {
                // Payment events become receipts unless they are imported records. The serializer
                // round trip gives a separate copy, so later edits to current never change the log
                // entry.
                if (entry.action == Resources.Messages.CP()) {
                    if (!IsImportedRecord(entry)) {
                        var receipt = CreateSerializer().Deserialize<ParkingEvent>(CreateSerializer().Serialize(entry));
                        index.receipts.Add(receipt);
                        if (entry.status == Resources.Messages.CS())
                            index.current[BuildCacheKey(entry.cameraId, entry.list, entry.plate)] = receipt;
                    }
                } else if (entry.status == Resources.Messages.CS() &&
                           (new[] { Resources.Messages.Cp(), Resources.Messages.CQ(), Resources.Messages.Cq() }).Contains(entry.action)) {
                    // Absent before or after snapshots become empty dictionaries, so the plate
                    // lookups below fall through to their defaults.
                    var prior = CloneViaJson(entry.before);
                    var after = CloneViaJson(entry.after);
                    // The old plate comes from bC in the before snapshot, then Bj, then the
                    // event's own plate, whichever is first not equal to the B value.
                    var oldPlate = GetString(prior, Resources.Messages.bC());
                    if (oldPlate == Resources.Messages.B())
                        oldPlate = GetString(prior, Resources.Messages.Bj());
                    if (oldPlate == Resources.Messages.B())
                        oldPlate = entry.plate;
                    var oldKey = BuildCacheKey(entry.cameraId, entry.list, oldPlate);
                    ParkingEvent current;
                    // The old key is removed whether or not it was found. For the CQ action
                    // nothing is added back, so the record leaves current.
                    index.current.TryGetValue(oldKey, out current);
                    index.current.Remove(oldKey);
                    if (entry.action != Resources.Messages.CQ()) {
                        var newPlate = GetString(after, Resources.Messages.bC());
                        if (newPlate == Resources.Messages.B())
                            newPlate = GetString(after, Resources.Messages.Bj());
                        if (newPlate == Resources.Messages.B())
                            newPlate = oldPlate;
                        // An additional-id payment that has a price adds a separate receipt under
                        // the new plate. That receipt does not become the current record.
                        if (entry.additionalIdPayment && entry.price.HasValue) {
                            var extra = entry.Clone();
                            extra.plate = newPlate;
                            index.receipts.Add(extra);
                        }
                        // An empty or missing targetList means the record stays on its original
                        // list.
                        var targetList = string.IsNullOrEmpty(entry.targetList) ? entry.list : entry.targetList;
                        // A payment change with no tracked record creates one from this event,
                        // marked with the payment action and success status, so later events can
                        // update it.
                        if (current == null && entry.paymentChanged && entry.price.HasValue) {
                            current = CreateSerializer().Deserialize<ParkingEvent>(CreateSerializer().Serialize(entry));
                            current.action = Resources.Messages.CP();
                            current.status = Resources.Messages.CS();
                            index.receipts.Add(current);
                        }
                        if (current != null) {
                            current.plate = newPlate;
                            current.list = targetList;
                            if (entry.locationChanged)
                                current.registrationLocation = entry.registrationLocation;
                            // The phone is taken from the first source that applies: the event's
                            // local phone, then EI in the after snapshot, then a non-empty phone
                            // on a Cp action. Otherwise it stays as it was.
                            if (entry.localPhone)
                                current.phoneNumber = entry.phoneNumber;
                            else if (after.ContainsKey(Resources.Messages.EI()))
                                current.phoneNumber = GetString(after, Resources.Messages.EI());
                            else if (entry.action == Resources.Messages.Cp() && !string.IsNullOrEmpty(entry.phoneNumber))
                                current.phoneNumber = entry.phoneNumber;
                            if (entry.paymentChanged) {
                                current.price = entry.price;
                                current.currency = entry.currency;
                            }
                            // The record is stored again under the new list and plate. For
                            // example, a change of plate X to Y on list L removes camera|L|X and
                            // sets camera|L|Y.
                            index.current[BuildCacheKey(entry.cameraId, targetList, newPlate)] = current;
                        }
                    }
                }
            }
            return index;
        }

        /// <summary>
        /// Reloads the latest receipts and replays all of them on every call, so the cost grows
        /// with the log. Returns null when no current record matches the camera, list and plate.
        /// </summary>
        private ParkingEvent FindCurrentRecord(string cameraId, string list, string plate){
            ParkingEvent current;
            return this.BuildReceiptIndex(this.LoadLatestReceipts().Values).current.TryGetValue(BuildCacheKey(cameraId, list, plate), out current)
                       ? current
                       : null;
        }

        /// <summary>
        /// Created on first use and kept in recoveryMail, so issuing, checking and clearing
        /// challenges all use the same instance.
        /// </summary>
        private VerificationService Recovery {
            get
            {
                return this.recoveryMail ??
                       (this.recoveryMail = new VerificationService(this.dataDir, null));
            }
        }

        /// <summary>
        /// Handles each recovery action under the gate lock. isAdmin means the session has the EQ role,
        /// noAdmin means no admin is enabled, and loopback is the caller's flag that is also returned as
        /// currentWindows. Every branch checks its conditions before it changes anything.
        /// </summary>
        private object HandleRecoveryAction(string action, Dictionary<string, object> request, string deviceId, bool loopback, bool desktopAuthenticated)
        {
            lock (this.gate) {
                var session = this.accounts.ResolveSession(deviceId, desktopAuthenticated);
                var isAdmin = session != null && session.role == Resources.Messages.EQ();
                var noAdmin = this.accounts.HasNoEnabledAdmin();
                if (action == Resources.Messages.Eq())
                    return new {
                        available = this.Recovery.Ready,
                        adminConfigured = this.accounts.GetRecoveryEmail() != Resources.Messages.B(),
                        currentWindows = loopback
                    };
                // Reading the mail settings needs loopback, and also either no enabled admin or an EQ
                // session.
                if (action == Resources.Messages.ER()) {
                    if (!loopback || (!noAdmin && !isAdmin))
                        throw new Exception(Resources.Messages.Er());
                    // The settings are saved, and logged, only when ES equals Cz.
                    if (GetString(request, Resources.Messages.ES()) == Resources.Messages.Cz())
                        this.ExecuteLogged(Resources.Messages.Es(), isAdmin ? session.username : Resources.Messages.ET(), () => { Recovery.SaveSettings(request); return null; });
                    return new {
                        email = Recovery.GetSettingsSnapshot(),
                        username = isAdmin ? this.accounts.GetRecoveryEmail() : Resources.Messages.B()
                    };
                }

                // The e-mail address is checked before the remaining actions are told apart, so a
                // bad address fails even for an action that is not known.
                var email = VerificationService.ValidateEmail(GetString(request, Resources.Messages.Et()));
                var mode = GetString(request, Resources.Messages.EU());
                // Mode ET is allowed only when no admin is enabled and loopback is set, and mode DW needs
                // an EQ session. Only ET, EW and DW are accepted.
                if (action == Resources.Messages.Eu()) {
                    if (mode == Resources.Messages.ET() && (!noAdmin || !loopback))
                        throw new Exception(Resources.Messages.EV());
                    if (mode == Resources.Messages.DW() && !isAdmin)
                        throw new Exception(Resources.Messages.Ev());
                    if (mode != Resources.Messages.ET() && mode != Resources.Messages.EW() && mode != Resources.Messages.DW())
                        throw new Exception(Resources.Messages.Ew());
                    // deliver is true for every mode except EW. For EW it is true only when an admin is
                    // enabled and the address equals the stored recovery address.
                    var deliver = mode != Resources.Messages.EW() || (!noAdmin && email == this.accounts.GetRecoveryEmail());
                    // When desktopAuthenticated is false, the trimmed Dw value is applied as a registration change
                    // before the challenge is issued.
                    if (!desktopAuthenticated)
                        this.ApplyRegistrationChange(GetString(request, Resources.Messages.Dw()).Trim(), false);
                    var token = Recovery.IssueChallenge(email, mode,
                        mode == Resources.Messages.ET() ? Resources.Messages.ET() : this.accounts.GetAdminFingerprint(),
                        deliver, DateTime.UtcNow, desktopAuthenticated);
                    return new { token, mode = mode == Resources.Messages.EW() ? Resources.Messages.Ex() : Resources.Messages.EX() };
                }

                // The password must be 8 to 128 characters and match its confirmation before any
                // challenge is checked, so a 7-character password fails at once. Pending
                // challenges are cleared only after the logged change has run. If verification or
                // logging throws, they are left in place.
                if (action == Resources.Messages.EY()) {
                    var password = GetString(request, Resources.Messages.aA());
                    var confirmation = GetString(request, Resources.Messages.Ey());
                    if (password.Length < 8 || password.Length > 128 || password != confirmation)
                        throw new Exception(Resources.Messages.EZ());
                    var grant = this.Recovery.IssueResetGrant(GetString(request, Resources.Messages.Ez()), email, this.accounts.GetAdminFingerprint(), GetString(request, Resources.Messages.Do()), DateTime.UtcNow);
                    this.ExecuteLogged(Resources.Messages.eA(), Resources.Messages.EQ(), () => { Recovery.ConsumeResetGrant(grant, email, this.accounts.GetAdminFingerprint(), DateTime.UtcNow); this.accounts.ChangePassword(password, confirmation); return null; });
                    Recovery.ClearAll();
                    return new { replacementCompleted = true };
                }

                if (action == Resources.Messages.ea()) {
                    if (!isAdmin)
                        throw new Exception(Resources.Messages.Ev());
                    // VerifyChallenge returns the verified address, which becomes the recovery
                    // address and is returned as the mode.
                    string verifiedEmail = Recovery.VerifyChallenge(GetString(request, Resources.Messages.Ez()), email, Resources.Messages.DW(),
                        this.accounts.GetAdminFingerprint(), GetString(request, Resources.Messages.Do()), DateTime.UtcNow);
                    this.ExecuteLogged(Resources.Messages.eB(), session.username, () => { this.accounts.SetRecoveryEmail(verifiedEmail); return null; });
                    Recovery.ClearAll();
                    return new { verified = true, mode = verifiedEmail };
                }

                throw new Exception(Resources.Messages.eb());
            }
        }

        /// <summary>
        /// Returns a new dictionary with the same keys and the same CameraInfo objects, so adding
        /// or removing keys does not affect the cached dictionary.
        /// </summary>
        private static Dictionary<string, CameraInfo> CopyImportRows(Dictionary<string, CameraInfo> rows){
            return rows.ToDictionary(p => p.Key, p => p.Value);
        }

        /// <summary>
        /// Replaces the cached Excel import rows. It clears the old entry first, so an early return
        /// never leaves stale rows behind. Rows are cached only when the snapshot file exists and
        /// is at most 8 × 1024 × 1024 = 8,388,608 bytes, and the entry records the file's length
        /// and last write time. It is called from LoadExcelImports while the gate is held, and
        /// Monitor allows the same thread to enter again.
        /// </summary>
        private void CacheExcelImports(Dictionary<string, CameraInfo> rows){
            lock (this.gate) {
            this.cachedExcelImports = null;
            var state = new FileInfo(ResolveSnapshotPath(this.ExcelStateFile));
            if (!state.Exists || state.Length > 8 * 1024 * 1024)
                return;
            this.cachedExcelImports = new ExcelImportCache {
                length = state.Length,
                ticks = state.LastWriteTimeUtc.Ticks,
                rows = CopyImportRows(rows)
            };
            }
        }

        /// <summary>
        /// Returns a copy of the cached rows while the snapshot file's length and write time still
        /// match. Otherwise it decrypts and parses the file, up to two times. A read counts only if
        /// the file's length and write time were the same before and after it. If the file changes
        /// during both reads, an IOException is thrown. A missing encrypted file clears the cache
        /// and gives an empty dictionary.
        /// </summary>
        private Dictionary<string, CameraInfo> LoadExcelImports(){
            lock (this.gate) {
            if (!FileProtection.EncryptedFileExists(this.ExcelStateFile)) {
                this.cachedExcelImports = null;
                return new Dictionary<string, CameraInfo>();
            }

            var metadataState = new FileInfo(ResolveSnapshotPath(this.ExcelStateFile));
            if (this.cachedExcelImports != null && metadataState.Exists &&
                this.cachedExcelImports.length == metadataState.Length &&
                this.cachedExcelImports.ticks == metadataState.LastWriteTimeUtc.Ticks)
                    return CopyImportRows(this.cachedExcelImports.rows);
            this.cachedExcelImports = null;

            for(int i=0;i<2;i++){
                var before = new FileInfo(ResolveSnapshotPath(this.ExcelStateFile));
                var length = before.Length;
                var ticks = before.LastWriteTimeUtc.Ticks;
                var result=CreateSerializer().Deserialize<Dictionary<string,CameraInfo>>(FileProtection.ReadEncryptedFile(this.ExcelStateFile));
                if(result==null)
                    throw new Exception(Resources.Messages.eC());
                var after=new FileInfo(ResolveSnapshotPath(this.ExcelStateFile));
                if(after.Length==length && after.LastWriteTimeUtc.Ticks==ticks){
                    this.CacheExcelImports(result);
                    return result;
                }
            }

            throw new IOException(Resources.Messages.ec());
            } }

        /// <summary>
        /// Runs without the gate lock. It needs an authorized caller, a non-demo instance, an
        /// account file and an enabled admin. An address that is already the recovery address
        /// returns accountReplacement only for actions ending in eE, and throws otherwise. The eF
        /// action issues an ef challenge. The final step checks confirmation, password and
        /// challenge, then creates a new account generation.
        /// </summary>
        private object HandleEmailRegistration(string action,Dictionary<string,object> request,bool authorized){
            if(authorized==false||demo==true || this.accounts.IsAccountFile(dataDir)==false)
                throw new Exception(Resources.Messages.eD());
            if(this.accounts.HasNoEnabledAdmin())
                throw new Exception(Resources.Messages.ed());
            var email=VerificationService.ValidateEmail(GetString(request,Resources.Messages.Et()));
            if(accounts.HasRecoveryEmail(email)){
                if(action.EndsWith(Resources.Messages.eE(),StringComparison.Ordinal))
                    return new{accountReplacement=true,email=email};
                throw new Exception(Resources.Messages.ee());
            }
            var secret=this.accounts.GetAdminFingerprint();
            if(action==Resources.Messages.eF())
                return new{accountReplacement=false,email=email,token=Recovery.IssueChallenge(email,Resources.Messages.ef(),secret,true,DateTime.UtcNow,true)};
            object confirm;
            // Equals with a boxed true passes only for a boolean true. A string "true" or the
            // number 1 is rejected.
            if(request.TryGetValue(Resources.Messages.aC(),out confirm)==false||Equals(confirm,true)==false)
                throw new Exception(Resources.Messages.eG());
            var password=GetString(request,Resources.Messages.aA());
            if(password.Length<8||password.Length>128||password!=GetString(request,Resources.Messages.Ey()))
                throw new Exception(Resources.Messages.EZ());
            Recovery.VerifyChallenge(GetString(request,Resources.Messages.Ez()),email,Resources.Messages.ef(),secret,GetString(request,Resources.Messages.Do()),DateTime.UtcNow);
            // CreateGeneration supplies the argument pw when it calls the lambda.
            AccountProfileStore.CreateGeneration(this.dataDir,pw=>this.accounts.WriteOwnerAccount(Resources.Messages.EQ(),email,pw,password));
            this.accountReplacementPending=true;
            Recovery.ClearAll();
            return new{accountReplacement=true};
        }

        private static bool IsSameVendor(DeviceConfig camera){
            return camera.vendor == Resources.Messages.eg();
        }

        /// <summary>
        /// Takes dahuaSdkLifecycleGate around the operation. If this thread already holds gate, it
        /// only tries the lock and throws at once if it is taken, so a thread holding gate never
        /// blocks on the SDK gate. The stopped and sdkReady flags are read after the lock is taken.
        /// The entered flag makes sure Exit runs only when the lock was really acquired.
        /// </summary>
        private T RunWithSdkLock<T>(System.Func<T> operation){
            var entered=false;
            try{
                if(Monitor.IsEntered(this.gate)){
                    if(!Monitor.TryEnter(this.dahuaSdkLifecycleGate))
                        throw new Exception(Resources.Messages.cZ());
                    entered=true;
                }else{
                    Monitor.Enter(this.dahuaSdkLifecycleGate);
                    entered=true;
                }
                if(this.stopped || this.sdkReady==false)
                    throw new Exception(Resources.Messages.EP());
                return operation();
            }finally{
                if(entered)
                    Monitor.Exit(this.dahuaSdkLifecycleGate);
            }
        }

        /// <summary>
        /// Readers equal to cs go to the configured SDK port without tracking. Others go to port
        /// 80, tracked under a name made from the method and the path without its query string, so
        /// "/x/y?a=1" is tracked as "/x/y".
        /// </summary>
        private string SendDahuaRequest(DeviceConfig config,string method,string path,string body=null,bool json=false){
            if(config.reader==Resources.Messages.cs())
                return NativeBridge.FetchText(config.ip,(ushort)config.sdkPort,config.username,
                    this.DecryptSecret(config),method,path,body);
            return Telemetry.Track<string>(Resources.Messages.eH()+method+Resources.Messages.bp()+path.Split('?')[0],()=>
                NativeBridge.FetchText(config.ip,80,config.username,this.DecryptSecret(config),method,path,body));
        }

        /// <summary>
        /// DTDs are refused, no external resolver is used, and documents are limited to 24 × 1024 ×
        /// 1024 = 25,165,824 characters. Anything over the limit, or with a DTD, throws while
        /// loading.
        /// </summary>
        private static XmlDocument ParseXmlDocument(string text){
            var settings=new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,
                XmlResolver=null,MaxCharactersInDocument=24L*1024*1024};
            var document=new XmlDocument{XmlResolver=null};
            using(var reader=XmlReader.Create(new StringReader(text),settings))
                document.Load(reader);
            return document;
        }

        /// <summary>
        /// Wraps name between eh and eI to build the XPath. Gives the inner text of the first match,
        /// or the B value when nothing matches.
        /// </summary>
        private static string ReadXmlValue(XmlNode node,string name){
            var match=node.SelectSingleNode(Resources.Messages.eh()+name+Resources.Messages.eI());
            return match==null?Resources.Messages.B():match.InnerText;
        }

        /// <summary>
        /// Values shorter than 19 characters are returned unchanged, with no T replaced. Longer
        /// ones are cut to 19 characters, which drops any fraction or zone suffix, and the T
        /// separator becomes a space.
        /// </summary>
        private static string NormalizeTimestamp(string value){
            return value.Length<19?value:value.Substring(0,19).Replace('T',' ');
        }

        /// <summary>
        /// Collects the element children by local name, and a later duplicate overwrites an earlier
        /// one. Five fields are mapped to the app's keys, with both times normalized, and the whole
        /// map is serialized under ek so it can be restored when the record is written back.
        /// </summary>
        private Dictionary<string,object> ReadXmlFields(XmlNode node){
            var fields=new Dictionary<string,object>();
            foreach(XmlNode child in node.ChildNodes)
                if(child.NodeType==XmlNodeType.Element)
                    fields[child.LocalName]=child.InnerText;
            return new Dictionary<string,object>{{Resources.Messages.bA(),GetString(fields,Resources.Messages.aZ())},{Resources.Messages.bC(),GetString(fields,Resources.Messages.ei())},{Resources.Messages.EL(),GetString(fields,Resources.Messages.eJ())},
                {Resources.Messages.Cy(),NormalizeTimestamp(GetString(fields,Resources.Messages.ej()))},{Resources.Messages.CZ(),NormalizeTimestamp(GetString(fields,Resources.Messages.eK()))},{Resources.Messages.ek(),CreateSerializer().Serialize(fields)}};
        }

        /// <summary>
        /// Pages through the camera's listing by offset. Every page must have the expected root and
        /// a total from 0 to MaxParkingIds. The page count must be 0 to 100, the total must not
        /// change between pages, and the number of rows must equal the count. A total of 250 gives
        /// pages of 100, 100 and 50, and the loop ends when the offset reaches 250. An empty page
        /// before the total is reached throws, which stops a loop that would never end.
        /// </summary>
        private List<VehicleRecord> QueryParkingRecords(DeviceConfig config,string plate=""){
            var result=new List<VehicleRecord>();var identities=new HashSet<string>();
            int offset=0,total=-1;
            do{
                // The plate is escaped with SecurityElement.Escape before it is put into the
                // request body.
                var xml=ParseXmlDocument(this.SendDahuaRequest(config,Resources.Messages.DL(),Resources.Messages.en(),Resources.Messages.eL()+offset+Resources.Messages.el()+
                    (plate==Resources.Messages.B()?Resources.Messages.B():Resources.Messages.eM()+SecurityElement.Escape(plate)+Resources.Messages.em())+Resources.Messages.eN()));
                if(xml.DocumentElement==null || xml.DocumentElement.LocalName!=Resources.Messages.eO())
                    throw new Exception(Resources.Messages.eo());
                var status=xml.SelectSingleNode(Resources.Messages.eP());
                int reportedTotal,pageCount;
                if(status==null||!int.TryParse(ReadXmlValue(status,Resources.Messages.ep()),out reportedTotal)||!int.TryParse(ReadXmlValue(status,Resources.Messages.eQ()),out pageCount)||reportedTotal<0||reportedTotal>MaxParkingIds||pageCount<0||pageCount>100)
                    throw new Exception(Resources.Messages.eq());
                if(total>=0 && total!=reportedTotal)
                    throw new Exception(Resources.Messages.eR());
                total=reportedTotal;
                var rows=status.SelectNodes(Resources.Messages.er());
                if(rows.Count!=pageCount)
                    throw new Exception(Resources.Messages.eS());
                foreach(XmlNode x in rows){
                    var tag=ReadXmlValue(x,Resources.Messages.es());
                    // Row tags are matched without regard to case and mapped to ak or aL. Any
                    // other tag aborts the whole query.
                    var apply=string.Equals(tag,Resources.Messages.eT(),StringComparison.OrdinalIgnoreCase)?Resources.Messages.ak():(
                        string.Equals(tag,Resources.Messages.et(),StringComparison.OrdinalIgnoreCase)?Resources.Messages.aL():null);
                    if(apply==null)
                        throw new Exception(Resources.Messages.eU());
                    var raw=this.ReadXmlFields(x);
                    var row=ParseParkingRecord(ToStringDictionary(raw),apply);
                    row.raw=raw;
                    // The same id, plate and list appearing twice, even on different pages, is
                    // treated as an error.
                    if(!identities.Add(row.id+Resources.Messages.ai()+row.plate+Resources.Messages.ai()+row.list))
                        throw new Exception(Resources.Messages.eu());
                    result.Add(row);
                }
                offset+=pageCount;
                if(pageCount==0&&offset<total)
                    throw new Exception(Resources.Messages.eV());
            }while(offset<total);
            // When a plate was given, only exact matches are returned, whatever the camera's own
            // filter sent back.
            return plate==Resources.Messages.B()?result:result.Where(x=>x.plate==plate).ToList();
        }

        /// <summary>
        /// Exactly one row must match both list and id. No match or several matches throw, and
        /// otherwise the raw field map is returned.
        /// </summary>
        private Dictionary<string,object> FindSingleRecord(DeviceConfig config,string list,string id,string plate){
            var rows=this.QueryParkingRecords(config,plate).Where(x=>x.list==list&&x.id==id).ToList();
            if(rows.Count!=1)
                throw new Exception(Resources.Messages.ev());
            return (Dictionary<string,object>)rows[0].raw;
        }

        private DateTime GetServerTime(DeviceConfig config){
            var xml=ParseXmlDocument(this.SendDahuaRequest(config,Resources.Messages.cv(),Resources.Messages.eW()));
            DateTime time;
            // The camera's time is normalized first and then parsed exactly in the Bp format with
            // the invariant culture.
            if(!DateTime.TryParseExact(NormalizeTimestamp(ReadXmlValue(xml.DocumentElement,Resources.Messages.ew())),Resources.Messages.Bp(),
                CultureInfo.InvariantCulture,DateTimeStyles.None,out time))
                throw new Exception(Resources.Messages.eX());
            return time;
        }

        private static void RejectBacktick(string value){
            // A null value counts as the B value, and any backtick throws.
            if((value??Resources.Messages.B()).IndexOf('`')>=0)
                throw new Exception(Resources.Messages.ex());
        }

        /// <summary>
        /// Builds the card that is written to the camera. It starts from fields kept from the
        /// serialized raw map, then sets plate, name, phone, list kind and apply. Times are turned
        /// back from space-separated to T form.
        /// </summary>
        private static Dictionary<string,object> BuildParkingRecordFields(Dictionary<string,object> record,string list,string apply){
            ResolveListKey(list);
            if(apply!=Resources.Messages.dp() && apply!=Resources.Messages.eY())
                throw new Exception(Resources.Messages.ey());
            var plate=GetString(record,Resources.Messages.bC());
            var name=GetString(record,Resources.Messages.EL());
            RejectBacktick(plate);
            // The limits count UTF-8 bytes, not characters. A plate of eleven 3-byte characters is
            // 33 bytes and fails the 32-byte limit.
            if(Encoding.UTF8.GetByteCount(plate)>32||Encoding.UTF8.GetByteCount(name)>48)
                throw new Exception(Resources.Messages.eZ());
            var result=GetString(record,Resources.Messages.ek())==Resources.Messages.B()
                ?new Dictionary<string,object>()
                :CreateSerializer().Deserialize<Dictionary<string,object>>(GetString(record,Resources.Messages.ek()));
            var card=new Dictionary<string,object>();
            string[] keep={Resources.Messages.ez(),Resources.Messages.FA(),Resources.Messages.Fa(),Resources.Messages.FB(),Resources.Messages.Fb(),Resources.Messages.FC(),Resources.Messages.Fc(),Resources.Messages.z(),Resources.Messages.FD(),Resources.Messages.Fd(),Resources.Messages.FE(),Resources.Messages.Fe()};
            foreach(var k in keep)
                if(result.ContainsKey(k))
                    card[k]=result[k];
            // When FF is present, its value replaces any ez value copied above.
            if(result.ContainsKey(Resources.Messages.FF()))
                card[Resources.Messages.ez()]=result[Resources.Messages.FF()];
            // When bA equals the B value, the plate is used in its place.
            card[Resources.Messages.aZ()]=GetString(record,Resources.Messages.bA())==Resources.Messages.B()?plate:GetString(record,Resources.Messages.bA());
            card[Resources.Messages.ei()]=plate;
            card[Resources.Messages.eJ()]=name;
            card[Resources.Messages.Ff()]=name;
            card[Resources.Messages.FG()]=list==Resources.Messages.ak()?Resources.Messages.FH():Resources.Messages.Fg();
            card[Resources.Messages.Fh()]=apply;
            card[Resources.Messages.FI()]=apply==Resources.Messages.dp()?Resources.Messages.FJ():Resources.Messages.Fi();
            if(GetString(record,Resources.Messages.Cy())!=Resources.Messages.B()){
                card[Resources.Messages.ej()]=GetString(record,Resources.Messages.Cy()).Replace(' ','T');
                // For dp records, the start time is also stored under Fj.
                if(apply==Resources.Messages.dp()) card[Resources.Messages.Fj()]=card[Resources.Messages.ej()];
            }
            if(GetString(record,Resources.Messages.CZ())!=Resources.Messages.B()) card[Resources.Messages.eK()]=GetString(record,Resources.Messages.CZ()).Replace(' ','T');
            return card;
        }

        private void PushParkingRecord(DeviceConfig config,Dictionary<string,object> record,string list,string apply){
            // The card is built first, so bad input throws before the write boundary runs and
            // before any request is sent.
            var card=BuildParkingRecordFields(record,list,apply);
            var payload=new{cards=new[]{card}};
            InvokeWriteBoundary();
            this.CheckResponseSuccess(this.SendDahuaRequest(config,Resources.Messages.FK(),Resources.Messages.Fk(),CreateSerializer().Serialize(payload),true));
        }

        private void RemoveParkingRecord(DeviceConfig config,string plate){
            // The request body is JSON with block set to false and a single-element plates array.
            var payload=new{block=false,plates=new[]{plate}};
            InvokeWriteBoundary();
            this.CheckResponseSuccess(this.SendDahuaRequest(config,Resources.Messages.FK(),Resources.Messages.FL(),CreateSerializer().Serialize(payload),true));
        }

        /// <summary>
        /// A response counts as a success only when Fl reads as 1. A missing Fl counts as 0, and
        /// the Fm text is added to the exception message.
        /// </summary>
        private void CheckResponseSuccess(string text){
            var reply=CreateSerializer().Deserialize<Dictionary<string,object>>(text);
            if(GetInt(reply,Resources.Messages.Fl(),0)!=1)
                throw new Exception(Resources.Messages.FM()+GetString(reply,Resources.Messages.Fm()));
        }

        /// <summary>
        /// Refuses any plate that already has a record on the camera, writes it as a dp record,
        /// then reads it back by the id the card was written with. The read-back must find exactly one
        /// row. A match whose start time came back as the B value still succeeds, but with the FP
        /// reason added.
        /// </summary>
        private object CreateVisitorRecord(DeviceConfig config,string plate,string name,string list,DateTime start,DateTime end){
            if(this.QueryParkingRecords(config,plate).Any())
                throw new Exception(Resources.Messages.FN());
            var requested=new Dictionary<string,object>{{Resources.Messages.bA(),plate},{Resources.Messages.bC(),plate},{Resources.Messages.EL(),name},
                {Resources.Messages.Cy(),start.ToString(Resources.Messages.Bp(),CultureInfo.InvariantCulture)},
                {Resources.Messages.CZ(),end.ToString(Resources.Messages.Bp(),CultureInfo.InvariantCulture)}};
            this.PushParkingRecord(config,requested,list,Resources.Messages.dp());
            var actual=this.FindSingleRecord(config,list,plate,plate);
            var success=MatchRecords(requested,actual,list==Resources.Messages.aL());
            return new{status=success?Resources.Messages.FO():Resources.Messages.Fn(),success=success,reasons=success?
                (actual!=null && GetString(actual,Resources.Messages.Cy())==Resources.Messages.B()?
                new[]{Resources.Messages.FP()}:new string[0])
                :new[]{Resources.Messages.Fo()},controller=actual,requested=requested};
        }

        /// <summary>
        /// Compares plate, name, start and end by ordinal comparison. A key missing on both sides
        /// reads as the same default, so it counts as a match.
        /// </summary>
        private static bool MatchRecords(Dictionary<string,object> expected, Dictionary<string,object> actual, bool block=false){
            return new[]{Resources.Messages.bC(),Resources.Messages.EL(),Resources.Messages.Cy(),Resources.Messages.CZ()}.All(k=>
                string.Equals(GetString(expected,k),GetString(actual,k),StringComparison.Ordinal));
        }
    }
}
