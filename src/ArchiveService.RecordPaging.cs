/*
 * Pages through number-plate records on a camera by three routes (an object-style web API, a CGI
 * key=value interface and the native SDK). Each route skips a given number of matching rows,
 * collects up to a limit, rejects malformed or repeated pages and reports progress. All three turn
 * device rows into string dictionaries that IsWithinFilter checks against the time window and
 * plate text, and BuildPageResult cuts the result to 50 rows with a has-more flag. The SDK route
 * runs under a shared lock and always closes its find handle and logs out. The rest reads and
 * writes encrypted files for the update mode, the branding and the licence, and reads a device's
 * clock.
 */
using Resources;
using System;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using App.Models;
using App.Snapshots;

namespace CameraArchive {
    internal partial class ArchiveService : System.IDisposable {
        /// <summary>
        /// Web API route: offset is the number of matching rows to skip, limit the most rows to
        /// return and progress an optional progress callback. The returned total is the full match
        /// count, filled only when every device row was scanned.
        /// </summary>
        private QueryResult FetchRecordPage(DeviceConfig camera, DateTime start, DateTime end, string plate, int offset, int limit, Action<int,int> progress) {
            using(var client = new ApiClient(camera, DecryptSecret(camera))) {
                // epoch is the Unix epoch; the window and each row's timestamp are converted as
                // seconds from it, with the DateTime Kind ignored.
                object handle = client.CreateObject(Messages.kh(),Messages.kI()); var epoch=new DateTime(1970,1,1);
                var filter=new System.Collections.Generic.Dictionary<string, object>{[Messages.JL()]=new object[]{Messages.JJ(),(long)(start-epoch).TotalSeconds,(long)(end-epoch).TotalSeconds}};
                // The plate text goes to the device only when it differs from Messages.B(), and
                // IsWithinFilter checks it again locally.
                if(plate!=Messages.B())filter[Messages.bC()]=Messages.bJ()+plate+Messages.bJ();
                client.Call(Messages.ki(),new FilterCondition<System.Collections.Generic.Dictionary<string, object>>(filter),handle);
                var info=(System.Collections.Generic.Dictionary<string, object>)client.Call(Messages.kJ(),null,handle)[Messages.kj()];
                // deviceCount is the number of rows the device reports for the filter; it bounds
                // the offset and is used to check each page.
                int deviceCount=Convert.ToInt32(info[Messages.hm()]);if(deviceCount<0)throw new Exception(Messages.kK());
                // pageSize is the page size asked of the device, position the device-side offset,
                // matched the count of matching rows seen so far, and pages the page counter for
                // single-row lookups.
                int pageSize=51,position=0,matched=0,pages=0;
                var records=new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string,string>>();
                // Holds a hash of every page received, so a device that keeps returning the same
                // page fails instead of looping forever.
                var pageHashes=new System.Collections.Generic.HashSet<string>();
                var reporter=new FetchProgressReporter(limit==int.MaxValue,progress);reporter.ReportProgress(0,0);
                // Stops when the offset reaches the device count or enough rows are collected. The
                // inner break only leaves the foreach, and this condition then ends the loop.
                while(position<deviceCount&&records.Count<limit){
                    // A one-row lookup gives up after 16 pages (at most 816 device rows at 51 per
                    // page).
                    if(limit==1&&++pages>16)throw new Exception(Messages.fZ());
                    var page=(System.Collections.Generic.Dictionary<string,object>)client.Call(Messages.kk(),new PageWindow<int,int>(position,pageSize),handle)[Messages.kj()];
                    var items=page[Messages.Bg()] as System.Collections.ArrayList;
                    // A page must be a list no longer than requested and must not run past the
                    // reported count; an empty page before the end is also an error.
                    if(items==null||items.Count>pageSize||position+items.Count>deviceCount)throw new Exception(Messages.kL());
                    if(items.Count==0)throw new Exception(Messages.kl());
                    if(!pageHashes.Add(ComputeHash(new System.Collections.Generic.Dictionary<string,object>{[Messages.bu()]=items})))throw new Exception(Messages.kM());
                    foreach(object item in items){
                        var fields=item as System.Collections.Generic.Dictionary<string,object>;
                        if(fields==null)throw new Exception(Messages.km());
                        var row=ToStringDictionary(fields);long seconds;
                        if(!long.TryParse(FirstNonEmpty(row,Messages.JL()),out seconds))throw new Exception(Messages.kN());
                        // The raw seconds become a formatted time under Messages.Bc(), which
                        // IsWithinFilter parses back; an out-of-range value is reported as the
                        // same parse error.
                        try{row[Messages.Bc()]=epoch.AddSeconds(seconds).ToString(Messages.Bp());}catch{throw new Exception(Messages.kN());}
                        row[Messages.kn()]=FirstNonEmpty(row,Messages.kO());
                        // Two known raw codes are mapped to fixed labels, and any other value is
                        // copied unchanged.
                        row[Messages.fQ()]=FirstNonEmpty(row,Messages.kO())==Messages.ko()?Messages.kQ():FirstNonEmpty(row,Messages.kO())==Messages.kP()?Messages.kp():FirstNonEmpty(row,Messages.kO());
                        var direction=FirstNonEmpty(row,Messages.kq());row[Messages.kR()]=direction==Messages.Gi()?Messages.kS():direction==Messages.Gh()?Messages.kr():Messages.iM();
                        // Each flag becomes one of two labels when it matches Messages.Gh() or
                        // Messages.Gi(), else a fallback label.
                        row[Messages.ak()]=FirstNonEmpty(row,Messages.ks())==Messages.Gh()?Messages.GI():FirstNonEmpty(row,Messages.ks())==Messages.Gi()?Messages.GJ():Messages.iM();
                        row[Messages.aL()]=FirstNonEmpty(row,Messages.kT())==Messages.Gh()?Messages.GI():FirstNonEmpty(row,Messages.kT())==Messages.Gi()?Messages.GJ():Messages.iM();
                        row[Messages.fu()]=FirstNonEmpty(row,Messages.kt());row[Messages.fp()]=camera.name;
                        // Only matching rows count toward the skip. With offset=100 and limit=51,
                        // matches 0 to 99 are passed over and matches 100 to 150 are kept.
                        if(IsWithinFilter(row,start,end,plate))if(matched++>=offset){records.Add(row);reporter.ChargeRow(row, records.Count);if(records.Count == limit){break;}}
                    }
                    position+=items.Count;reporter.ReportProgress(position,matched);
                }
                // The total is null when the scan stopped early, because matched then undercounts
                // the matches.
                return new QueryResult{records=records,source=Messages.kU(),total=position<deviceCount||records.Count>=limit?(int?)null:matched};
            }
        }
        /// <summary>
        /// Splits text into lines and cuts each at its first '='. Lines with no key before the '='
        /// are ignored, a trailing '\r' is removed, and a later duplicate key overwrites an earlier
        /// one. Example: "a = b=c\r" gives key "a", value " b=c".
        /// </summary>
        private System.Collections.Generic.Dictionary<string,string> ParseKeyValueLines(string text) {
            var values=new System.Collections.Generic.Dictionary<string,string>();
            foreach(string line in text.Split('\n')) {int separator=line.IndexOf('=');if(separator>0)values[line.Substring(0,separator).Trim()]=line.Substring(separator+1).TrimEnd('\r');}
            return values;
        }
        /// <summary>
        /// Callers ask for 51 rows, so a 51st row only sets the has-more flag and at most 50 rows
        /// are sent back.
        /// </summary>
        private object BuildPageResult(DeviceConfig camera, System.Collections.Generic.List<System.Collections.Generic.Dictionary<string,string>> rows, int offset, string source, int? total=null) { return new RecordPage<int?,System.Collections.Generic.Dictionary<string,string>[],int,bool,string,string,string,string>(total,rows.Take(50).ToArray(),offset,rows.Count>50,camera.name,camera.location,source,Messages.CB()); }
        /// <summary>
        /// Parses the row time with the current culture and throws if it fails. The window is
        /// inclusive at both ends, and the plate test is a case-insensitive substring match unless
        /// plate equals Messages.B().
        /// </summary>
        private bool IsWithinFilter(System.Collections.Generic.Dictionary<string, string> row, DateTime start, DateTime end, string plate) {
            DateTime seen;
            if(!DateTime.TryParse(FirstNonEmpty(row,Messages.Bc()),out seen))
                throw new Exception(Messages.ku());
            if(seen>=start&&seen<=end)
                return plate==Messages.B()||FirstNonEmpty(row,Messages.bC()).IndexOf(plate,System.StringComparison.OrdinalIgnoreCase)>=0;
            return false;
        }
        /// <summary>
        /// Fetches one screen of rows from the CGI route, using the 51-row limit that
        /// BuildPageResult relies on.
        /// </summary>
        private object FetchDefaultPage(DeviceConfig camera, DateTime start, DateTime end, string plate, int offset) {
            return BuildRecordResponse(camera, start, end, plate, offset, 51);
        }
        private object BuildRecordResponse(DeviceConfig camera, DateTime start, DateTime end, string plate, int offset, int limit) {
            QueryResult result=FetchRecordsFromWeb(camera, start, end, plate, offset, limit, null);
            return BuildPageResult(camera, result.records, offset, result.source, result.total);
        }
        /// <summary>
        /// CGI route: opens a search session with a token, pages through it 50 records at a time,
        /// and in the finally block ends the session whenever a valid token was obtained, even
        /// after errors.
        /// </summary>
        private QueryResult FetchRecordsFromWeb(DeviceConfig camera, DateTime start, DateTime end, string plate, int offset, int limit, Action<int,int> progress) {
            const int pageSize = 50; int pages=0; string token=Messages.B();
            System.Collections.Generic.Dictionary<string,string> reply;
            try {
            // The first request returns key=value text whose token field identifies the session
            // used by every later call.
            reply = ParseKeyValueLines(System.Text.Encoding.UTF8.GetString(FetchCameraFile(camera, Messages.kV(), new System.Collections.Generic.Dictionary<string,string>{[Messages.Dv()]=Messages.kv()})));
            token = FirstNonEmpty(reply,Messages.dk());
            // The token must match a pattern before it is placed in any further request, and the
            // cleanup in finally checks the same pattern.
            if(!System.Text.RegularExpressions.Regex.IsMatch(token,Messages.kW()))
                throw new Exception(Messages.kw());
            var startRequest = new System.Collections.Generic.Dictionary<string,string>{
                [Messages.Dv()] = Messages.kX(),[Messages.kx()] = token,[Messages.kY()] = ((camera.channel-1).ToString()),
                [Messages.ky()] = start.ToString(Messages.Bp()),[Messages.kZ()] = end.ToString(Messages.Bp()),[Messages.kz()] = Messages.LA()
            };
            string startReply = System.Text.Encoding.UTF8.GetString(FetchCameraFile(camera, Messages.kV(), startRequest)).Trim();
            // The start reply must be one of two accepted values, or the search is abandoned.
            if(startReply!=Messages.fH() && startReply!=Messages.La())
                throw new Exception(Messages.LB());
            var records = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string,string>>();
            int position=0, matched=0; bool complete=false;
            var pageHashes = new System.Collections.Generic.HashSet<string>();
            var reporter = new FetchProgressReporter(limit==int.MaxValue,progress);reporter.ReportProgress(0,0);
            while(records.Count < limit) {
                if(limit==1 && ++pages>16)
                    throw new Exception(Messages.fZ());
                var page = ParseKeyValueLines(System.Text.Encoding.UTF8.GetString(FetchCameraFile(camera, Messages.kV(), new System.Collections.Generic.Dictionary<string,string>{
                    [Messages.Dv()] = Messages.Lb(),[Messages.kx()] = token,[Messages.hm()] = pageSize.ToString()
                })));
                int found;
                // The reported found count must lie between 0 and the 50 requested.
                if(!int.TryParse(FirstNonEmpty(page,Messages.iZ()),out found) || found<0 || found>pageSize)
                    throw new Exception(Messages.LC());
                var entries = new System.Collections.Generic.SortedDictionary<int,System.Collections.Generic.Dictionary<string,string>>();
                foreach(System.Collections.Generic.KeyValuePair<string,string> pair in page) {
                    // Keys carrying a record index and a field name are grouped per record. The
                    // SortedDictionary keeps the records in index order, so the page hash and row
                    // order stay stable.
                    var match = System.Text.RegularExpressions.Regex.Match(pair.Key,Messages.Lc());
                    if(match.Success) {
                        int idx=int.Parse(match.Groups[1].Value);
                        if(!entries.ContainsKey(idx)) entries[idx]=new System.Collections.Generic.Dictionary<string,string>();
                        entries[idx][match.Groups[2].Value]=pair.Value;
                    }
                }
                // The number of distinct indexes must equal the reported count, which catches
                // truncated or inconsistent replies.
                if(entries.Count != found) throw new Exception(Messages.LD());
                if(found>0){if(!pageHashes.Add(ComputeHash(new System.Collections.Generic.Dictionary<string,object>{[Messages.bu()]=entries.Values.ToArray()})))throw new Exception(Messages.Ld());}
                foreach(System.Collections.Generic.Dictionary<string,string> entry in entries.Values) {
                    var row = new System.Collections.Generic.Dictionary<string,string>(entry);
                    foreach(System.Collections.Generic.KeyValuePair<string,string> field in entry) {
                        // Each prefixed field is also stored under its name without the prefix,
                        // and the prefixed key is kept.
                        if(field.Key.StartsWith(Messages.LE()))
                            row[field.Key.Substring(Messages.LE().Length)] = field.Value;
                    }
                    // Records without a plate field are skipped before filtering and do not count
                    // toward the skip.
                    if(!row.ContainsKey(Messages.bC())) continue;
                    // Time, type and path take the first non-empty value among two possible source
                    // fields.
                    row[Messages.Bc()]=FirstNonEmpty(row,Messages.iL(),Messages.Le());
                    row[Messages.fQ()]=FirstNonEmpty(row,Messages.kO(),Messages.LF());
                    row[Messages.bA()]=FirstNonEmpty(row,Messages.bA(),Messages.ba());
                    row[Messages.fp()]=camera.name;
                    if(IsWithinFilter(row,start,end,plate))if(matched++>=offset){records.Add(row);reporter.ChargeRow(row, records.Count);if(records.Count == limit){break;}}
                }
                // A short page (fewer than 50) is the last one. The scan counts as complete only
                // if the limit was not reached, and only then is the total reported.
                position += found; reporter.ReportProgress(position,matched); if(found<pageSize) { complete = records.Count < limit; break; }
            }
            return new QueryResult{records=records,source=Messages.Lf(),total=complete?(int?)matched:null};
            } finally {
                if(token != Messages.B() && System.Text.RegularExpressions.Regex.IsMatch(token,Messages.kW())) {
                    // Two cleanup calls end the session; their failures are ignored so they cannot
                    // hide the result or the original error.
                    try { FetchCameraFile(camera, Messages.kV(), new System.Collections.Generic.Dictionary<string,string>{[Messages.Dv()]=Messages.jn(),[Messages.kx()]=token}); } catch {}
                    try { FetchCameraFile(camera, Messages.kV(), new System.Collections.Generic.Dictionary<string,string>{[Messages.Dv()]=Messages.LG(),[Messages.kx()]=token}); } catch {}
                }
            }
        }
        /// <summary>
        /// Copies fields down to whole seconds; milliseconds and the DateTime Kind are dropped.
        /// </summary>
        private static NetSDKCS.NET_TIME ToNetTime(DateTime time) { return new NetSDKCS.NET_TIME { dwYear=(uint)time.Year, dwMonth=(uint)time.Month, dwDay=(uint)time.Day, dwHour=(uint)time.Hour, dwMinute=(uint)time.Minute, dwSecond=(uint)time.Second }; }
        /// <summary>
        /// Asks the SDK for traffic records on the zero-based channel within the window. The plate
        /// filter is not passed here, so plate matching happens only in IsWithinFilter.
        /// </summary>
        private static NetSDKCS.MEDIA_QUERY_TRAFFICCAR_PARAM BuildTrafficQuery(DeviceConfig camera, DateTime start, DateTime end) { return new NetSDKCS.MEDIA_QUERY_TRAFFICCAR_PARAM { nChannelID=camera.channel-1, StartTime=ToNetTime(start), EndTime=ToNetTime(end), nMediaType=1, szPlateNumber=Messages.B(), nGroupID=-1, byLane=-1, nDirection=-1, bReserved=new int[4] }; }
        /// <summary>
        /// C# locks are re-entrant, so taking the gate here and again in FindRecordsInSdk on the
        /// same thread does not block.
        /// </summary>
        private object QueryRecordsLocked(DeviceConfig camera, DateTime start, DateTime end, string plate, int offset) { lock(dahuaSdkLifecycleGate) return QueryRecordsDefault(camera, start, end, plate, offset); }

        /// <summary>
        /// Treats four known SDK error texts, compared after trimming, as "no records" rather than
        /// failure; a null error is read as Messages.B().
        /// </summary>
        private static bool IsNoDataError(string error) {
            var known= new[] { Messages.Lg(), Messages.LH(), Messages.Lh(), Messages.LI() };
            return known.Contains((error ?? Messages.B()).Trim());
        }

        private object QueryRecordsSynchronized(DeviceConfig camera, DateTime start, DateTime end, string plate, int offset, int limit) { lock(dahuaSdkLifecycleGate) return BuildSdkResponse(camera, start, end, plate, offset, limit); }
        private object QueryRecordsDefault(DeviceConfig camera, DateTime start, DateTime end, string plate, int offset) { return BuildSdkResponse(camera, start, end, plate, offset, 51); }
        private object BuildSdkResponse(DeviceConfig camera, DateTime start, DateTime end, string plate, int offset, int limit) { QueryResult result=FindRecordsInSdk(camera, start, end, plate, offset, limit, null); return BuildPageResult(camera, result.records, offset, result.source, result.total); }
        /// <summary>
        /// SDK route: logs in, opens a traffic-record search, reads it 50 records at a time and, in
        /// finally, closes the search if it opened and always logs out. The whole run holds the SDK
        /// lock, which also guards the stopped and sdkReady checks.
        /// </summary>
        private QueryResult FindRecordsInSdk(DeviceConfig camera, DateTime start, DateTime end, string plate, int offset, int limit, Action<int,int> progress) { lock(dahuaSdkLifecycleGate) {
            const int pageSize = 50; int pages=0;
            if(stopped || !sdkReady) throw new Exception(Messages.Li());
            NetSDKCS.NET_DEVICEINFO_Ex deviceInfo = default(NetSDKCS.NET_DEVICEINFO_Ex);
            // The secret is decrypted per call and passed straight to the login; a zero handle
            // means failure and carries the SDK's last error.
            IntPtr login = NetSDKCS.NETClient.LoginWithHighLevelSecurity(camera.ip, (ushort)camera.sdkPort, camera.username, DecryptSecret(camera), NetSDKCS.EM_LOGIN_SPAC_CAP_TYPE.TCP, IntPtr.Zero, ref deviceInfo);
            if(login == IntPtr.Zero) throw new Exception(NetSDKCS.NETClient.GetLastError());
            IntPtr find = IntPtr.Zero;
            try {
                NetSDKCS.MEDIA_QUERY_TRAFFICCAR_PARAM query = BuildTrafficQuery(camera, start, end);
                find = NetSDKCS.NETClient.FindFile(login, NetSDKCS.EM_FILE_QUERY_TYPE.TRAFFICCAR, query, typeof(NetSDKCS.MEDIA_QUERY_TRAFFICCAR_PARAM), 30000);
                // A failed search that reports "no data" becomes an empty result with total 0; any
                // other error is thrown.
                if(find == IntPtr.Zero) { string findError= NetSDKCS.NETClient.GetLastError(); if(IsNoDataError(findError)) return new QueryResult { records = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string,string>>(), source = Messages.LJ(), total = 0 }; throw new Exception(findError); }
                var records = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string,string>>();
                int position=0, matched=0; bool complete=false;
                var pageHashes = new System.Collections.Generic.HashSet<string>();
                var reporter = new FetchProgressReporter(limit==int.MaxValue,progress);reporter.ReportProgress(0,0);
                while(records.Count < limit) {
                    if(limit==1 && ++pages>16) throw new Exception(Messages.fZ());
                    var slots = new System.Collections.Generic.List<object>();
                    // Each of the 50 slots is pre-filled with its fixed-length arrays before the
                    // SDK writes records into the list.
                    for(int slot=0; slot<pageSize; slot++) slots.Add(new NetSDKCS.MEDIAFILE_TRAFFICCAR_INFO { bReserved=new byte[1], bReserved1=new byte[21], nEvents=new int[32] });
                    int count=NetSDKCS.NETClient.FindNextFile(find, pageSize, slots, typeof(NetSDKCS.MEDIAFILE_TRAFFICCAR_INFO), 30000);
                    // A negative count with a "no data" error marks the end of a complete scan, so
                    // the total is reported.
                    if(count<0) { string nextError=NetSDKCS.NETClient.GetLastError(); if(IsNoDataError(nextError)) { complete=true; break; } throw new Exception(Messages.Lj()+nextError); }
                    if(count>pageSize) throw new Exception(Messages.Lj()+NetSDKCS.NETClient.GetLastError());
                    // Only the count slots actually filled are hashed and read, and the rest of the
                    // 50 are ignored.
                    if(count>0){if(!pageHashes.Add(ComputeHash(new System.Collections.Generic.Dictionary<string,object>{[Messages.bu()]=slots.Take(count).ToArray()})))throw new Exception(Messages.LK());}
                    foreach(object item in slots.Take(count)) {
                        var info = (NetSDKCS.MEDIAFILE_TRAFFICCAR_INFO) item; string plateNumber = info.szPlateNumber??Messages.B();
                        // SDK fields become the same string keys the other routes use; null
                        // strings fall back to Messages.B(), and a record with no events gets a
                        // fixed event label.
                        var row = new System.Collections.Generic.Dictionary<string,string> {
                            [Messages.bC()]=plateNumber, [Messages.Bc()]=info.starttime.ToString(), [Messages.bA()]=info.szFilePath??Messages.B(),
                            [Messages.iv()]=info.szPlateType??Messages.B(), [Messages.fU()]=info.szPlateColor??Messages.B(), [Messages.fs()]=info.szVehicleColor??Messages.B(),
                            [Messages.fu()]=info.szVehicleSize??Messages.B(), [Messages.kR()]=info.nDirection.ToString(), [Messages.fp()]=camera.name,
                            [Messages.fQ()]=info.nEventsNum>0?info.nEvents[0].ToString():Messages.Lk()
                        };
                        if(IsWithinFilter(row,start,end,plate))if(matched++>=offset){records.Add(row);reporter.ChargeRow(row, records.Count);if(records.Count == limit){break;}}
                    }
                    // A page shorter than 50 ends the search, as in the CGI route.
                    position+=count; reporter.ReportProgress(position,matched); if(count<pageSize) { complete=records.Count < limit; break; }
                }
                return new QueryResult{records=records,source=Messages.LJ(),total=complete ? (int?)matched : null};
            } finally { if(find != IntPtr.Zero) NetSDKCS.NETClient.FindClose(find); NetSDKCS.NETClient.Logout(login); }
        } }

        /// <summary>
        /// A missing file gives default settings, while a file that reads as null is an error. The
        /// status field is always overwritten after loading.
        /// </summary>
        private AutomaticStatus LoadUpdateState() {
            string path=System.IO.Path.Combine(dataDir,Messages.LL());
            if(!FileProtection.EncryptedFileExists(path))return new AutomaticStatus();
            var state=CreateSerializer().Deserialize<AutomaticStatus>(FileProtection.ReadEncryptedFile(path));
            if(state==null)throw new Exception(Messages.Ll());
            state.status=Messages.LM();
            return state;
        }
        private object SetUpdateMode(System.Collections.Generic.Dictionary<string,object> request) {
            // The mode is matched after lowercasing and must be one of two values; automatic is
            // true only for Messages.Bl().
            string mode=GetString(request,Messages.Co()).ToLowerInvariant();
            if(mode!=Messages.Bl()&&mode!=Messages.Dh())throw new Exception(Messages.Lm());
            var state=new AutomaticStatus{automatic=mode==Messages.Bl()};
            // The choice is saved before any update check, so a failing check still leaves the new
            // mode stored.
            FileProtection.WriteEncryptedFile(System.IO.Path.Combine(dataDir,Messages.LL()),CreateSerializer().Serialize(state));
            // Turning on automatic mode starts an update step at once, except in demo mode.
            if(state.automatic&&!demo)Updates.CheckFeed(true);
            return new UpdatePreferencesRequest<AutomaticStatus>(state);
        }
        private DesktopUpdater Updates {
            // The updater is built on first use from the data directory, an embedded resource
            // text, the running assembly version and the IsAutomatic callback, and is reused after
            // that.
            get{ return desktopUpdater??(desktopUpdater=new DesktopUpdater(dataDir,System.Text.Encoding.UTF8.GetString(LoadEmbeddedResource(Messages.LN())),System.Reflection.Assembly.GetExecutingAssembly().GetName().Version,new Func<bool>(IsAutomatic))); }
        }
        private void CheckForUpdates() { if(!demo)Updates.CheckFeed();}
        /// <summary>
        /// Sends one of four update commands to the updater; loopback is passed only to the last
        /// one, and any other command throws.
        /// </summary>
        private object HandleUpdateCommand(string command,System.Collections.Generic.Dictionary<string,object> request,bool loopback) {
            if(command==Messages.Ln())return Updates.GetState();
            // Applies the stored mode to the updater before returning its state.
            if(command==Messages.LO()){Updates.CheckFeed(LoadUpdateState().automatic);return Updates.GetState();}
            if(command==Messages.Lo()){Updates.StartDownload();return Updates.GetState();}
            if(command==Messages.LP())return Updates.Install(GetString(request,Messages.aC())==Messages.Cz(),loopback);
            throw new Exception(Messages.Lp());
        }
        private CameraList LoadLogoSettings() {
            string path=System.IO.Path.Combine(dataDir,Messages.LQ());
            if(!FileProtection.EncryptedFileExists(path))return new CameraList();
            // A file that reads as null gives defaults. Any read or parse failure is replaced by
            // one fixed error, and the original exception is discarded.
            try{return CreateSerializer().Deserialize<CameraList>(FileProtection.ReadEncryptedFile(path))??new CameraList();}
            catch{throw new Exception(Messages.Lq());}
        }
        /// <summary>
        /// An absent key keeps the stored logo flag, so an older client that never sends it cannot
        /// change it; a present value must be a JSON boolean.
        /// </summary>
        private bool ReadShowBraranixLogo(System.Collections.Generic.Dictionary<string, object> request) {
            object value;
            if(!request.TryGetValue(Messages.LR(),out value)) return LoadLogoSettings().showBraranixLogo;
            if(!(value is bool)) throw new Exception(Messages.Lr());
            return (bool)value;
        }
        private object SaveLogoSettings(System.Collections.Generic.Dictionary<string, object> request) {
            // Name, address and phone are trimmed before the length checks, and the logo text is
            // not.
            var settings=new CameraList{name=GetString(request,Messages.z()).Trim(),address=GetString(request,Messages.LS()).Trim(),phone=GetString(request,Messages.DT()).Trim(),logo=GetString(request,Messages.Go()),showBraranixLogo=ReadShowBraranixLogo(request)};
            // Limits: name 1 to 100 characters, address at most 300, phone at most 80.
            if(settings.name.Length<1||settings.name.Length>100||settings.address.Length>300||settings.phone.Length>80)throw new Exception(Messages.Ls());
            // Control characters are rejected except line breaks, so multi-line addresses are
            // allowed.
            foreach(string text in new[]{settings.name,settings.address,settings.phone})foreach(char c in text)if(char.IsControl(c)&&c!='\n'&&c!='\r')throw new Exception(Messages.LT());
            if(settings.logo!=Messages.B()){
                // The logo must carry the expected prefix and be at most 500,000 characters, which
                // is about 375,000 bytes once decoded.
                if(!settings.logo.StartsWith(Messages.Lt())||settings.logo.Length>500000)throw new Exception(Messages.LU());
                try{
                    // Bad base64, an unreadable image, a non-PNG format or a side over 1200 pixels
                    // all end in the same logo error. For example, a 1300x800 PNG is refused.
                    byte[] bytes=global::System.Convert.FromBase64String(settings.logo.Substring(Messages.Lt().Length));
                    using(var stream=new global::System.IO.MemoryStream(bytes))using(var image=global::System.Drawing.Image.FromStream(stream))
                        if(image.Width>1200||image.Height>1200||image.RawFormat.Guid!=System.Drawing.Imaging.ImageFormat.Png.Guid)throw new Exception();
                }catch{throw new Exception(Messages.Lu());}
            }
            // The branding is written only after every check passes, so a refused request leaves
            // the saved file unchanged.
            FileProtection.WriteEncryptedFile(System.IO.Path.Combine(dataDir,Messages.LQ()),CreateSerializer().Serialize(settings));return new LocationParametersHolder<CameraList>(settings);
        }
        private LicenseInfo LoadLicense() {
            string bk=System.IO.Path.Combine(dataDir,Messages.LV());
            if(!FileProtection.EncryptedFileExists(bk))return new LicenseInfo();
            try{
                var bl = CreateSerializer().Deserialize<LicenseInfo>(FileProtection.ReadEncryptedFile(bk));DateTime bm;
                // An enabled licence must have an expiry in the exact Messages.I() format; a
                // disabled one may have any expiry text. Any failure becomes one fixed error.
                if(bl==null||bl.enabled&&!DateTime.TryParseExact(bl.expiryDate,Messages.I(),global::System.Globalization.CultureInfo.InvariantCulture,global::System.Globalization.DateTimeStyles.None,out bm))throw new Exception();
                return bl;
            }catch{throw new Exception(Messages.Lv());}
        }
        private object SaveLicense(System.Collections.Generic.Dictionary<string, object> bk) {
            string bl=GetString(bk,Messages.DH()).ToLowerInvariant();
            if(bl!=Messages.Bl()&&bl!=Messages.Dh())throw new Exception(Messages.LW());
            bool bm=bl==Messages.Bl();
            string bn=GetString(bk,Messages.Lw());
            DateTime bo;
            // An enabled licence may not expire before today, though today itself is accepted; a
            // disabled licence keeps its expiry text unchecked.
            if(bm&&(!DateTime.TryParseExact(bn,Messages.I(),global::System.Globalization.CultureInfo.InvariantCulture,global::System.Globalization.DateTimeStyles.None,out bo)||bo.Date<DateTime.Today))throw new Exception(Messages.LX());
            // Each save gets a new random version string.
            var bp=new LicenseInfo{enabled=bm,expiryDate=bn,version=Guid.NewGuid().ToString(Messages.af())};
            FileProtection.WriteEncryptedFile(System.IO.Path.Combine(dataDir,Messages.LV()),CreateSerializer().Serialize(bp));return new ValidityDefaults<LicenseInfo>(bp);
        }
        private DateTime GetDeviceTime(DeviceConfig bk) {
            // Demo mode uses the local clock, and devices of the same vendor are asked through
            // GetServerTime.
            if (demo) return DateTime.Now;
            if (IsSameVendor(bk)) return GetServerTime(bk);
            string bl=System.Text.Encoding.UTF8.GetString(this.FetchCameraFile(bk, Messages.Lx(), new System.Collections.Generic.Dictionary<string, string>{ [Messages.Dv()] = Messages.LY() }));var bm=System.Text.RegularExpressions.Regex.Match(bl, Messages.Ly());DateTime bn;
            // The first regex group must parse exactly in the Messages.Bp() format, or the clock
            // read fails.
            if(!bm.Success||!DateTime.TryParseExact(bm.Groups[1].Value,Messages.Bp(),global::System.Globalization.CultureInfo.InvariantCulture,global::System.Globalization.DateTimeStyles.None,out bn))throw new Exception(Messages.LZ());return bn;
        }
        private DateTime GetLicenseExpiry(LicenseInfo bk) {
            // ParseExact throws on a malformed expiry; LoadLicense only checks the format for
            // enabled licences.
            DateTime bl=DateTime.ParseExact(bk.expiryDate,Messages.I(),global::System.Globalization.CultureInfo.InvariantCulture);
            // Moves to the last second of the expiry day, 23:59:59, so the licence stays valid for
            // that whole day.
            return bl.AddDays(1).AddSeconds(-1);
        }
    }
}
