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
        /// Web API route: bo is the number of matching rows to skip, bp the most rows to return and
        /// bq an optional progress callback. The returned total is the full match count, filled
        /// only when every device row was scanned.
        /// </summary>
        private QueryResult FetchRecordPage(DeviceConfig bk, DateTime bl, DateTime bm, string bn, int bo, int bp, Action<int,int> bq) {
            using(var camera = new ApiClient(bk, DecryptSecret(bk))) {
                // bt is the Unix epoch; the window and each row's timestamp are converted as
                // seconds from it, with the DateTime Kind ignored.
                object bs = camera.CreateObject(Messages.kh(),Messages.kI()); var bt=new DateTime(1970,1,1);
                var bu=new System.Collections.Generic.Dictionary<string, object>{[Messages.JL()]=new object[]{Messages.JJ(),(long)(bl-bt).TotalSeconds,(long)(bm-bt).TotalSeconds}};
                // The plate text goes to the device only when it differs from Messages.B(), and
                // IsWithinFilter checks it again locally.
                if(bn!=Messages.B())bu[Messages.bC()]=Messages.bJ()+bn+Messages.bJ();
                camera.Call(Messages.ki(),new FilterCondition<System.Collections.Generic.Dictionary<string, object>>(bu),bs);
                var bv=(System.Collections.Generic.Dictionary<string, object>)camera.Call(Messages.kJ(),null,bs)[Messages.kj()];
                // bw is the number of rows the device reports for the filter; it bounds the offset
                // and is used to check each page.
                int bw=Convert.ToInt32(bv[Messages.hm()]);if(bw<0)throw new Exception(Messages.kK());
                // bx is the page size asked of the device, by the device-side offset, bz the count
                // of matching rows seen so far, and ca the page counter for single-row lookups.
                int bx=51,by=0,bz=0,ca=0;
                var cb=new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string,string>>();
                // Holds a hash of every page received, so a device that keeps returning the same
                // page fails instead of looping forever.
                var cc=new System.Collections.Generic.HashSet<string>();
                var cd=new FetchProgressReporter(bp==int.MaxValue,bq);cd.ReportProgress(0,0);
                // Stops when the offset reaches the device count or enough rows are collected. The
                // inner break only leaves the foreach, and this condition then ends the loop.
                while(by<bw&&cb.Count<bp){
                    // A one-row lookup gives up after 16 pages (at most 816 device rows at 51 per
                    // page).
                    if(bp==1&&++ca>16)throw new Exception(Messages.fZ());
                    var ce=(System.Collections.Generic.Dictionary<string,object>)camera.Call(Messages.kk(),new PageWindow<int,int>(by,bx),bs)[Messages.kj()];
                    var cf=ce[Messages.Bg()] as System.Collections.ArrayList;
                    // A page must be a list no longer than requested and must not run past the
                    // reported count; an empty page before the end is also an error.
                    if(cf==null||cf.Count>bx||by+cf.Count>bw)throw new Exception(Messages.kL());
                    if(cf.Count==0)throw new Exception(Messages.kl());
                    if(!cc.Add(ComputeHash(new System.Collections.Generic.Dictionary<string,object>{[Messages.bu()]=cf})))throw new Exception(Messages.kM());
                    foreach(object cg in cf){
                        var ch=cg as System.Collections.Generic.Dictionary<string,object>;
                        if(ch==null)throw new Exception(Messages.km());
                        var ci=ToStringDictionary(ch);long cj;
                        if(!long.TryParse(FirstNonEmpty(ci,Messages.JL()),out cj))throw new Exception(Messages.kN());
                        // The raw seconds become a formatted time under Messages.Bc(), which
                        // IsWithinFilter parses back; an out-of-range value is reported as the
                        // same parse error.
                        try{ci[Messages.Bc()]=bt.AddSeconds((double)cj).ToString(Messages.Bp());}catch{throw new Exception(Messages.kN());}
                        ci[Messages.kn()]=FirstNonEmpty(ci,Messages.kO());
                        // Two known raw codes are mapped to fixed labels, and any other value is
                        // copied unchanged.
                        ci[Messages.fQ()]=FirstNonEmpty(ci,Messages.kO())==Messages.ko()?Messages.kQ():FirstNonEmpty(ci,Messages.kO())==Messages.kP()?Messages.kp():FirstNonEmpty(ci,Messages.kO());
                        var ck=FirstNonEmpty(ci,Messages.kq());ci[Messages.kR()]=ck==Messages.Gi()?Messages.kS():ck==Messages.Gh()?Messages.kr():Messages.iM();
                        // Each flag becomes one of two labels when it matches Messages.Gh() or
                        // Messages.Gi(), else a fallback label.
                        ci[Messages.ak()]=FirstNonEmpty(ci,Messages.ks())==Messages.Gh()?Messages.GI():FirstNonEmpty(ci,Messages.ks())==Messages.Gi()?Messages.GJ():Messages.iM();
                        ci[Messages.aL()]=FirstNonEmpty(ci,Messages.kT())==Messages.Gh()?Messages.GI():FirstNonEmpty(ci,Messages.kT())==Messages.Gi()?Messages.GJ():Messages.iM();
                        ci[Messages.fu()]=FirstNonEmpty(ci,Messages.kt());ci[Messages.fp()]=bk.name;
                        // Only matching rows count toward the skip. With bo=100 and bp=51, matches
                        // 0 to 99 are passed over and matches 100 to 150 are kept.
                        if(IsWithinFilter(ci,bl,bm,bn))if(bz++>=bo){cb.Add(ci);cd.ChargeRow(ci, cb.Count);if(cb.Count == bp){break;}}
                    }
                    by+=cf.Count;cd.ReportProgress(by,bz);
                }
                // The total is null when the scan stopped early, because bz then undercounts the
                // matches.
                return new QueryResult{records=cb,source=Messages.kU(),total=by<bw||cb.Count>=bp?(int?)null:bz};
            }
        }
        /// <summary>
        /// Splits text into lines and cuts each at its first '='. Lines with no key before the '='
        /// are ignored, a trailing '\r' is removed, and a later duplicate key overwrites an earlier
        /// one. Example: "a = b=c\r" gives key "a", value " b=c".
        /// </summary>
        private System.Collections.Generic.Dictionary<string,string> ParseKeyValueLines(string bk) {
            var bl=new System.Collections.Generic.Dictionary<string,string>();
            foreach(string bm in bk.Split('\n')) {int bn=bm.IndexOf('=');if(bn>0)bl[bm.Substring(0,bn).Trim()]=bm.Substring(bn+1).TrimEnd('\r');}
            return bl;
        }
        /// <summary>
        /// Callers ask for 51 rows, so a 51st row only sets the has-more flag and at most 50 rows
        /// are sent back.
        /// </summary>
        private object BuildPageResult(DeviceConfig bk, System.Collections.Generic.List<System.Collections.Generic.Dictionary<string,string>> bl, int bm, string bn, int? bo=null) { return new RecordPage<int?,System.Collections.Generic.Dictionary<string,string>[],int,bool,string,string,string,string>(bo,bl.Take(50).ToArray(),bm,bl.Count>50,bk.name,bk.location,bn,Messages.CB()); }
        /// <summary>
        /// Parses the row time with the current culture and throws if it fails. The window is
        /// inclusive at both ends, and the plate test is a case-insensitive substring match unless
        /// bn equals Messages.B().
        /// </summary>
        private bool IsWithinFilter(System.Collections.Generic.Dictionary<string, string> bk, DateTime bl, DateTime bm, string bn) {
            DateTime bo;
            if(!DateTime.TryParse(FirstNonEmpty(bk,Messages.Bc()),out bo))
                throw new Exception(Messages.ku());
            if(bo>=bl&&bo<=bm)
                return bn==Messages.B()||FirstNonEmpty(bk,Messages.bC()).IndexOf(bn,System.StringComparison.OrdinalIgnoreCase)>=0;
            return false;
        }
        /// <summary>
        /// Fetches one screen of rows from the CGI route, using the 51-row limit that
        /// BuildPageResult relies on.
        /// </summary>
        private object FetchDefaultPage(DeviceConfig bk, DateTime bl, DateTime bm, string bn, int bo) {
            return BuildRecordResponse(bk, bl, bm, bn, bo, 51);
        }
        private object BuildRecordResponse(DeviceConfig bk, DateTime bl, DateTime bm, string bn, int bo, int bp) {
            QueryResult bq=FetchRecordsFromWeb(bk, bl, bm, bn, bo, bp, null);
            return BuildPageResult(bk, bq.records, bo, bq.source, bq.total);
        }
        /// <summary>
        /// CGI route: opens a search session with a token, pages through it 50 records at a time,
        /// and in the finally block ends the session whenever a valid token was obtained, even
        /// after errors.
        /// </summary>
        private QueryResult FetchRecordsFromWeb(DeviceConfig bk, DateTime bl, DateTime bm, string bn, int bo, int bp, Action<int,int> bq) {
            const int bt = 50; int bs=0; string bu=Messages.B();
            System.Collections.Generic.Dictionary<string,string> bv;
            try {
            // The first request returns key=value text whose token field identifies the session
            // used by every later call.
            bv = ParseKeyValueLines(System.Text.Encoding.UTF8.GetString(FetchCameraFile(bk, Messages.kV(), new System.Collections.Generic.Dictionary<string,string>{[Messages.Dv()]=Messages.kv()})));
            bu = FirstNonEmpty(bv,Messages.dk());
            // The token must match a pattern before it is placed in any further request, and the
            // cleanup in finally checks the same pattern.
            if(!System.Text.RegularExpressions.Regex.IsMatch(bu,Messages.kW()))
                throw new Exception(Messages.kw());
            var bw = new System.Collections.Generic.Dictionary<string,string>{
                [Messages.Dv()] = Messages.kX(),[Messages.kx()] = bu,[Messages.kY()] = ((bk.channel-1).ToString()),
                [Messages.ky()] = bl.ToString(Messages.Bp()),[Messages.kZ()] = bm.ToString(Messages.Bp()),[Messages.kz()] = Messages.LA()
            };
            string bx = System.Text.Encoding.UTF8.GetString(FetchCameraFile(bk, Messages.kV(), bw)).Trim();
            // The start reply must be one of two accepted values, or the search is abandoned.
            if(bx!=Messages.fH() && bx!=Messages.La())
                throw new Exception(Messages.LB());
            var by = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string,string>>();
            int bz=0, ca=0; bool cb=false;
            var cc = new System.Collections.Generic.HashSet<string>();
            var cd = new FetchProgressReporter(bp==int.MaxValue,bq);cd.ReportProgress(0,0);
            while(by.Count < bp) {
                if(bp==1 && ++bs>16)
                    throw new Exception(Messages.fZ());
                var ce = ParseKeyValueLines(System.Text.Encoding.UTF8.GetString(FetchCameraFile(bk, Messages.kV(), new System.Collections.Generic.Dictionary<string,string>{
                    [Messages.Dv()] = Messages.Lb(),[Messages.kx()] = bu,[Messages.hm()] = bt.ToString()
                })));
                int cf;
                // The reported found count must lie between 0 and the 50 requested.
                if(!int.TryParse(FirstNonEmpty(ce,Messages.iZ()),out cf) || cf<0 || cf>bt)
                    throw new Exception(Messages.LC());
                var cg = new System.Collections.Generic.SortedDictionary<int,System.Collections.Generic.Dictionary<string,string>>();
                foreach(System.Collections.Generic.KeyValuePair<string,string> ch in ce) {
                    // Keys carrying a record index and a field name are grouped per record. The
                    // SortedDictionary keeps the records in index order, so the page hash and row
                    // order stay stable.
                    var ci = System.Text.RegularExpressions.Regex.Match(ch.Key,Messages.Lc());
                    if(ci.Success) {
                        int idx=int.Parse(ci.Groups[1].Value);
                        if(!cg.ContainsKey(idx)) cg[idx]=new System.Collections.Generic.Dictionary<string,string>();
                        cg[idx][ci.Groups[2].Value]=ch.Value;
                    }
                }
                // The number of distinct indexes must equal the reported count, which catches
                // truncated or inconsistent replies.
                if(cg.Count != cf) throw new Exception(Messages.LD());
                if(cf>0){if(!cc.Add(ComputeHash(new System.Collections.Generic.Dictionary<string,object>{[Messages.bu()]=cg.Values.ToArray()})))throw new Exception(Messages.Ld());}
                foreach(System.Collections.Generic.Dictionary<string,string> ck in cg.Values) {
                    var cl = new System.Collections.Generic.Dictionary<string,string>(ck);
                    foreach(System.Collections.Generic.KeyValuePair<string,string> cm in ck) {
                        // Each prefixed field is also stored under its name without the prefix,
                        // and the prefixed key is kept.
                        if(cm.Key.StartsWith(Messages.LE()))
                            cl[cm.Key.Substring(Messages.LE().Length)] = cm.Value;
                    }
                    // Records without a plate field are skipped before filtering and do not count
                    // toward the skip.
                    if(!cl.ContainsKey(Messages.bC())) continue;
                    // Time, type and path take the first non-empty value among two possible source
                    // fields.
                    cl[Messages.Bc()]=FirstNonEmpty(cl,Messages.iL(),Messages.Le());
                    cl[Messages.fQ()]=FirstNonEmpty(cl,Messages.kO(),Messages.LF());
                    cl[Messages.bA()]=FirstNonEmpty(cl,Messages.bA(),Messages.ba());
                    cl[Messages.fp()]=bk.name;
                    if(IsWithinFilter(cl,bl,bm,bn))if(ca++>=bo){by.Add(cl);cd.ChargeRow(cl, by.Count);if(by.Count == bp){break;}}
                }
                // A short page (fewer than 50) is the last one. The scan counts as complete only
                // if the limit was not reached, and only then is the total reported.
                bz += cf; cd.ReportProgress(bz,ca); if(cf<bt) { cb = by.Count < bp; break; }
            }
            return new QueryResult{records=by,source=Messages.Lf(),total=cb?(int?)ca:null};
            } finally {
                if(bu != Messages.B() && System.Text.RegularExpressions.Regex.IsMatch(bu,Messages.kW())) {
                    // Two cleanup calls end the session; their failures are ignored so they cannot
                    // hide the result or the original error.
                    try { FetchCameraFile(bk, Messages.kV(), new System.Collections.Generic.Dictionary<string,string>{[Messages.Dv()]=Messages.jn(),[Messages.kx()]=bu}); } catch {}
                    try { FetchCameraFile(bk, Messages.kV(), new System.Collections.Generic.Dictionary<string,string>{[Messages.Dv()]=Messages.LG(),[Messages.kx()]=bu}); } catch {}
                }
            }
        }
        /// <summary>
        /// Copies fields down to whole seconds; milliseconds and the DateTime Kind are dropped.
        /// </summary>
        private static NetSDKCS.NET_TIME ToNetTime(DateTime bk) { return new NetSDKCS.NET_TIME { dwYear=(uint)bk.Year, dwMonth=(uint)bk.Month, dwDay=(uint)bk.Day, dwHour=(uint)bk.Hour, dwMinute=(uint)bk.Minute, dwSecond=(uint)bk.Second }; }
        /// <summary>
        /// Asks the SDK for traffic records on the zero-based channel within the window. The plate
        /// filter bn is not passed here, so plate matching happens only in IsWithinFilter.
        /// </summary>
        private static NetSDKCS.MEDIA_QUERY_TRAFFICCAR_PARAM BuildTrafficQuery(DeviceConfig bk, DateTime bl, DateTime bm) { return new NetSDKCS.MEDIA_QUERY_TRAFFICCAR_PARAM { nChannelID=bk.channel-1, StartTime=ToNetTime(bl), EndTime=ToNetTime(bm), nMediaType=1, szPlateNumber=Messages.B(), nGroupID=-1, byLane=-1, nDirection=-1, bReserved=new int[4] }; }
        /// <summary>
        /// C# locks are re-entrant, so taking the gate here and again in FindRecordsInSdk on the
        /// same thread does not block.
        /// </summary>
        private object QueryRecordsLocked(DeviceConfig bk, DateTime bl, DateTime bm, string bn, int bo) { lock(dahuaSdkLifecycleGate) return QueryRecordsDefault(bk, bl, bm, bn, bo); }

        /// <summary>
        /// Treats four known SDK error texts, compared after trimming, as "no records" rather than
        /// failure; a null error is read as Messages.B().
        /// </summary>
        private static bool IsNoDataError(string bk) {
            var bl= new[] { Messages.Lg(), Messages.LH(), Messages.Lh(), Messages.LI() };
            return bl.Contains((bk ?? Messages.B()).Trim());
        }

        private object QueryRecordsSynchronized(DeviceConfig bk, DateTime bl, DateTime bm, string bn, int bo, int bp) { lock(dahuaSdkLifecycleGate) return BuildSdkResponse(bk, bl, bm, bn, bo, bp); }
        private object QueryRecordsDefault(DeviceConfig bk, DateTime bl, DateTime bm, string bn, int bo) { return BuildSdkResponse(bk, bl, bm, bn, bo, 51); }
        private object BuildSdkResponse(DeviceConfig bk, DateTime bl, DateTime bm, string bn, int bo, int bp) { QueryResult bq=FindRecordsInSdk(bk, bl, bm, bn, bo, bp, null); return BuildPageResult(bk, bq.records, bo, bq.source, bq.total); }
        /// <summary>
        /// SDK route: logs in, opens a traffic-record search, reads it 50 records at a time and, in
        /// finally, closes the search if it opened and always logs out. The whole run holds the SDK
        /// lock, which also guards the stopped and sdkReady checks.
        /// </summary>
        private QueryResult FindRecordsInSdk(DeviceConfig bk, DateTime bl, DateTime bm, string bn, int bo, int bp, Action<int,int> bq) { lock(dahuaSdkLifecycleGate) {
            const int bt = 50; int bs=0;
            if(stopped || !sdkReady) throw new Exception(Messages.Li());
            NetSDKCS.NET_DEVICEINFO_Ex bu = default(NetSDKCS.NET_DEVICEINFO_Ex);
            // The secret is decrypted per call and passed straight to the login; a zero handle
            // means failure and carries the SDK's last error.
            IntPtr bv = NetSDKCS.NETClient.LoginWithHighLevelSecurity(bk.ip, (ushort)bk.sdkPort, bk.username, DecryptSecret(bk), NetSDKCS.EM_LOGIN_SPAC_CAP_TYPE.TCP, IntPtr.Zero, ref bu);
            if(bv == IntPtr.Zero) throw new Exception(NetSDKCS.NETClient.GetLastError());
            IntPtr bw = IntPtr.Zero;
            try {
                NetSDKCS.MEDIA_QUERY_TRAFFICCAR_PARAM bx = BuildTrafficQuery(bk, bl, bm);
                bw = NetSDKCS.NETClient.FindFile(bv, NetSDKCS.EM_FILE_QUERY_TYPE.TRAFFICCAR, bx, typeof(NetSDKCS.MEDIA_QUERY_TRAFFICCAR_PARAM), 30000);
                // A failed search that reports "no data" becomes an empty result with total 0; any
                // other error is thrown.
                if(bw == IntPtr.Zero) { string bz0= NetSDKCS.NETClient.GetLastError(); if(IsNoDataError(bz0)) return new QueryResult { records = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string,string>>(), source = Messages.LJ(), total = 0 }; throw new Exception(bz0); }
                var by = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string,string>>();
                int bz=0, ca=0; bool cb=false;
                var cc = new System.Collections.Generic.HashSet<string>();
                var cd = new FetchProgressReporter(bp==int.MaxValue,bq);cd.ReportProgress(0,0);
                while(by.Count < bp) {
                    if(bp==1 && ++bs>16) throw new Exception(Messages.fZ());
                    var ce = new System.Collections.Generic.List<object>();
                    // Each of the 50 slots is pre-filled with its fixed-length arrays before the
                    // SDK writes records into the list.
                    for(int cf=0; cf<bt; cf++) ce.Add(new NetSDKCS.MEDIAFILE_TRAFFICCAR_INFO { bReserved=new byte[1], bReserved1=new byte[21], nEvents=new int[32] });
                    int cg=NetSDKCS.NETClient.FindNextFile(bw, bt, ce, typeof(NetSDKCS.MEDIAFILE_TRAFFICCAR_INFO), 30000);
                    // A negative count with a "no data" error marks the end of a complete scan, so
                    // the total is reported.
                    if(cg<0) { string ch0=NetSDKCS.NETClient.GetLastError(); if(IsNoDataError(ch0)) { cb=true; break; } throw new Exception(Messages.Lj()+ch0); }
                    if(cg>bt) throw new Exception(Messages.Lj()+NetSDKCS.NETClient.GetLastError());
                    // Only the cg slots actually filled are hashed and read, and the rest of the
                    // 50 are ignored.
                    if(cg>0){if(!cc.Add(ComputeHash(new System.Collections.Generic.Dictionary<string,object>{[Messages.bu()]=ce.Take(cg).ToArray()})))throw new Exception(Messages.LK());}
                    foreach(object ci in ce.Take(cg)) {
                        var cj = (NetSDKCS.MEDIAFILE_TRAFFICCAR_INFO) ci; string ck = cj.szPlateNumber??Messages.B();
                        // SDK fields become the same string keys the other routes use; null
                        // strings fall back to Messages.B(), and a record with no events gets a
                        // fixed event label.
                        var cl = new System.Collections.Generic.Dictionary<string,string> {
                            [Messages.bC()]=ck, [Messages.Bc()]=cj.starttime.ToString(), [Messages.bA()]=cj.szFilePath??Messages.B(),
                            [Messages.iv()]=cj.szPlateType??Messages.B(), [Messages.fU()]=cj.szPlateColor??Messages.B(), [Messages.fs()]=cj.szVehicleColor??Messages.B(),
                            [Messages.fu()]=cj.szVehicleSize??Messages.B(), [Messages.kR()]=cj.nDirection.ToString(), [Messages.fp()]=bk.name,
                            [Messages.fQ()]=cj.nEventsNum>0?cj.nEvents[0].ToString():Messages.Lk()
                        };
                        if(IsWithinFilter(cl,bl,bm,bn))if(ca++>=bo){by.Add(cl);cd.ChargeRow(cl, by.Count);if(by.Count == bp){break;}}
                    }
                    // A page shorter than 50 ends the search, as in the CGI route.
                    bz+=cg; cd.ReportProgress(bz,ca); if(cg<bt) { cb=by.Count < bp; break; }
                }
                return new QueryResult{records=by,source=Messages.LJ(),total=cb ? (int?)ca : null};
            } finally { if(bw != IntPtr.Zero) NetSDKCS.NETClient.FindClose(bw); NetSDKCS.NETClient.Logout(bv); }
        } }

        /// <summary>
        /// A missing file gives default settings, while a file that reads as null is an error. The
        /// status field is always overwritten after loading.
        /// </summary>
        private AutomaticStatus LoadUpdateState() {
            string bk=System.IO.Path.Combine(dataDir,Messages.LL());
            if(!FileProtection.EncryptedFileExists(bk))return new AutomaticStatus();
            var bl=CreateSerializer().Deserialize<AutomaticStatus>(FileProtection.ReadEncryptedFile(bk));
            if(bl==null)throw new Exception(Messages.Ll());
            bl.status=Messages.LM();
            return bl;
        }
        private object SetUpdateMode(System.Collections.Generic.Dictionary<string,object> bk) {
            // The mode is matched after lowercasing and must be one of two values; automatic is
            // true only for Messages.Bl().
            string bl=GetString(bk,Messages.Co()).ToLowerInvariant();
            if(bl!=Messages.Bl()&&bl!=Messages.Dh())throw new Exception(Messages.Lm());
            var bm=new AutomaticStatus{automatic=bl==Messages.Bl()};
            // The choice is saved before any update check, so a failing check still leaves the new
            // mode stored.
            FileProtection.WriteEncryptedFile(System.IO.Path.Combine(dataDir,Messages.LL()),CreateSerializer().Serialize(bm));
            // Turning on automatic mode starts an update step at once, except in demo mode.
            if(bm.automatic&&!demo)Updates.CheckFeed(true);
            return new UpdatePreferencesRequest<AutomaticStatus>(bm);
        }
        private DesktopUpdater Updates {
            // The updater is built on first use from the data directory, an embedded resource
            // text, the running assembly version and the IsAutomatic callback, and is reused after
            // that.
            get{ return desktopUpdater??(desktopUpdater=new DesktopUpdater(dataDir,System.Text.Encoding.UTF8.GetString(LoadEmbeddedResource(Messages.LN())),System.Reflection.Assembly.GetExecutingAssembly().GetName().Version,new Func<bool>(IsAutomatic))); }
        }
        private void CheckForUpdates() { if(!demo)Updates.CheckFeed();}
        /// <summary>
        /// Sends one of four update commands to the updater; bm is passed only to the last one, and
        /// any other command throws.
        /// </summary>
        private object HandleUpdateCommand(string bk,System.Collections.Generic.Dictionary<string,object> bl,bool bm) {
            if(bk==Messages.Ln())return Updates.GetState();
            // Applies the stored mode to the updater before returning its state.
            if(bk==Messages.LO()){Updates.CheckFeed(LoadUpdateState().automatic);return Updates.GetState();}
            if(bk==Messages.Lo()){Updates.StartDownload();return Updates.GetState();}
            if(bk==Messages.LP())return Updates.Install(GetString(bl,Messages.aC())==Messages.Cz(),bm);
            throw new Exception(Messages.Lp());
        }
        private CameraList LoadLogoSettings() {
            string bk=System.IO.Path.Combine(dataDir,Messages.LQ());
            if(!FileProtection.EncryptedFileExists(bk))return new CameraList();
            // A file that reads as null gives defaults. Any read or parse failure is replaced by
            // one fixed error, and the original exception is discarded.
            try{return CreateSerializer().Deserialize<CameraList>(FileProtection.ReadEncryptedFile(bk))??new CameraList();}
            catch{throw new Exception(Messages.Lq());}
        }
        /// <summary>
        /// An absent key keeps the stored logo flag, so an older client that never sends it cannot
        /// change it; a present value must be a JSON boolean.
        /// </summary>
        private bool ReadShowBraranixLogo(System.Collections.Generic.Dictionary<string, object> bk) {
            object bl;
            if(!bk.TryGetValue(Messages.LR(),out bl)) return LoadLogoSettings().showBraranixLogo;
            if(!(bl is bool)) throw new Exception(Messages.Lr());
            return (bool)bl;
        }
        private object SaveLogoSettings(System.Collections.Generic.Dictionary<string, object> bk) {
            // Name, address and phone are trimmed before the length checks, and the logo text is
            // not.
            var bl=new CameraList{name=GetString(bk,Messages.z()).Trim(),address=GetString(bk,Messages.LS()).Trim(),phone=GetString(bk,Messages.DT()).Trim(),logo=GetString(bk,Messages.Go()),showBraranixLogo=ReadShowBraranixLogo(bk)};
            // Limits: name 1 to 100 characters, address at most 300, phone at most 80.
            if(bl.name.Length<1||bl.name.Length>100||bl.address.Length>300||bl.phone.Length>80)throw new Exception(Messages.Ls());
            // Control characters are rejected except line breaks, so multi-line addresses are
            // allowed.
            foreach(string bm in new[]{bl.name,bl.address,bl.phone})foreach(char bn in bm)if(char.IsControl(bn)&&bn!='\n'&&bn!='\r')throw new Exception(Messages.LT());
            if(bl.logo!=Messages.B()){
                // The logo must carry the expected prefix and be at most 500,000 characters, which
                // is about 375,000 bytes once decoded.
                if(!bl.logo.StartsWith(Messages.Lt())||bl.logo.Length>500000)throw new Exception(Messages.LU());
                try{
                    // Bad base64, an unreadable image, a non-PNG format or a side over 1200 pixels
                    // all end in the same logo error. For example, a 1300x800 PNG is refused.
                    byte[] bo=global::System.Convert.FromBase64String(bl.logo.Substring(Messages.Lt().Length));
                    using(var bp=new global::System.IO.MemoryStream(bo))using(var bq=global::System.Drawing.Image.FromStream(bp))
                        if(bq.Width>1200||bq.Height>1200||bq.RawFormat.Guid!=System.Drawing.Imaging.ImageFormat.Png.Guid)throw new Exception();
                }catch{throw new Exception(Messages.Lu());}
            }
            // The branding is written only after every check passes, so a refused request leaves
            // the saved file unchanged.
            FileProtection.WriteEncryptedFile(System.IO.Path.Combine(dataDir,Messages.LQ()),CreateSerializer().Serialize(bl));return new LocationParametersHolder<CameraList>(bl);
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
