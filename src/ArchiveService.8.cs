/*
 * Reads the parking operator's device data and local history. One path applies verified edits,
 * deletes and list moves to a camera's registered-vehicle records, and every step is checked
 * against the device before the next one runs. Another path gets a live preview frame, falling
 * back between the native SDK and per-channel HTTP snapshots, and keeps per-camera route state in
 * a shared dictionary. Search methods check each query, then either send a single XML search or
 * page through JSON results 50 at a time, checking every page for consistency. The decoded-history
 * cache keeps decrypted file lines under one lock and is invalidated by file length and write
 * time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;
using App.Snapshots;

namespace CameraArchive
{
    internal partial class ArchiveService : IDisposable
    {
        /// <summary>
        /// Works like a compare-and-swap. The record is read back from the device and its
        /// ComputeHash must equal the hash the request carries, so an edit only goes through if
        /// nobody changed the record since the client read it. bn selects deletion. bo forces a
        /// fixed target list and skips field validation. For plain edits, a date pair counts as
        /// valid only when both values parse and the end is strictly after the start. Both values
        /// may be blank only when the target is one particular list. The owner is truncated to 48
        /// UTF-8 bytes only when options mark it changed. A new key may not collide with an
        /// existing device record.
        /// </summary>
        private object ApplyRecordingChange(DeviceConfig bk, Dictionary<string, object> bl, string bm, bool bn, bool bo = false, ChangeOptions bp = null) { string bq = GetString(bl, Resources.Messages.cc()); string br = GetString(bl, Resources.Messages.dU()); string bs = GetString(bl, Resources.Messages.DS()); ResolveListKey(bq); if (GetString(bl, Resources.Messages.aC()) != Resources.Messages.Cz()) throw new Exception(Resources.Messages.Fp()); Dictionary<string, object> bt = FindSingleRecord(bk, bq, bs, br); if (ComputeHash(bt) != GetString(bl, Resources.Messages.DV())) throw new Exception(Resources.Messages.FQ()); Dictionary<string, object> bu = new Dictionary<string, object>(bt); VehicleRecord bv = ParseParkingRecord(ToStringDictionary(bt), bq); ApplyRegistrations(bk, new List<VehicleRecord> { bv }); if (string.IsNullOrWhiteSpace(GetString(bu, Resources.Messages.Cy())) && bv.start != Resources.Messages.B()) bu[Resources.Messages.Cy()] = bv.start; if (string.IsNullOrWhiteSpace(GetString(bu, Resources.Messages.CZ())) && bv.end != Resources.Messages.B()) bu[Resources.Messages.CZ()] = bv.end; string bw = bo ? Resources.Messages.aL() : (GetString(bl, Resources.Messages.dV()) == Resources.Messages.B() ? bq : GetString(bl, Resources.Messages.dV())); ResolveListKey(bw); DateTime bx, by; bool bz, ca; if (!bn && !bo) { bx = DateTime.MinValue; by = DateTime.MinValue; bz = string.IsNullOrWhiteSpace(GetString(bl, Resources.Messages.bs())) && string.IsNullOrWhiteSpace(GetString(bl, Resources.Messages.bT())); ca = DateTime.TryParse(GetString(bl, Resources.Messages.bs()), out bx) && DateTime.TryParse(GetString(bl, Resources.Messages.bT()), out by) && by > bx; if (bz && bw == Resources.Messages.ak() && bq == Resources.Messages.aL()) throw new Exception(Resources.Messages.Fq()); if ((bp == null && string.IsNullOrWhiteSpace(GetString(bl, Resources.Messages.DT()))) || string.IsNullOrWhiteSpace(GetString(bl, Resources.Messages.Bj())) || (!ca && (!bz || bw != Resources.Messages.aL()))) throw new Exception(Resources.Messages.FR()); bu[Resources.Messages.bC()] = GetString(bl, Resources.Messages.Bj()).Trim(); if (bp == null) bu[Resources.Messages.EL()] = GetString(bl, Resources.Messages.z()); else if (bp.ownerChanged) bu[Resources.Messages.EL()] = TruncateUtf8Text(GetString(bl, Resources.Messages.z()), 48); if (ca) { bu[Resources.Messages.Cy()] = bx.ToString(Resources.Messages.Bp()); bu[Resources.Messages.CZ()] = by.ToString(Resources.Messages.Bp()); } if (GetString(bu, Resources.Messages.bC()) != br && QueryParkingRecords(bk, GetString(bu, Resources.Messages.bC())).Any()) throw new Exception(Resources.Messages.Fr()); }
// The history record is written before any device call, so even a failed attempt leaves a trace.
// Its status is updated at the end or in the catch. When the key changes, the sequence is: add a
// copy under the new key, read it back and match it, re-hash the original to catch an edit made in
// between, then remove the old key and confirm it is gone. The flags cc and cd pick the error
// prefix, so the message shows whether the add or the removal had already run.
bool cb = !bn && GetString(bu, Resources.Messages.bC()) != br; bool cc = false, cd = false; Dictionary<string, object> ce = null; ParkingEvent cf = CreateHistoryRecord(bm, bn ? Resources.Messages.CQ() : (bo ? Resources.Messages.Cq() : Resources.Messages.Cp()), bk, br, bq, bt, bn ? null : bu, null, Resources.Messages.B(), Resources.Messages.B()); UpdateOwnerDetails(cf, bl, !bn && !bo); cf.localPhone = !bn && !bo; cf.phoneNumber = GetString(bl, Resources.Messages.DT()); if (bw != bq || cb) cf.targetList = bw; if (!bn) cf.preservedRecord = bu; if (bp != null) cf.localOwner = GetString(bl, Resources.Messages.z()) != GetString(bu, Resources.Messages.EL()); ApplyChangeOptions(cf, bp); WriteHistoryRecord(cf); try { if (bn) RemoveParkingRecord(bk, br); else if (cb) { Dictionary<string, object> cg = new Dictionary<string, object>(bu); cg[Resources.Messages.bA()] = GetString(bu, Resources.Messages.bC()); cc = true; PushParkingRecord(bk, cg, bw, Resources.Messages.dp()); ce = FindSingleRecord(bk, bw, GetString(cg, Resources.Messages.bA()), GetString(bu, Resources.Messages.bC())); if (!MatchRecords(bu, ce, bw == Resources.Messages.aL())) throw new Exception(Resources.Messages.FS()); Dictionary<string, object> ch = FindSingleRecord(bk, bq, bs, br); if (ComputeHash(ch) != GetString(bl, Resources.Messages.DV())) throw new Exception(Resources.Messages.Fs()); cd = true; RemoveParkingRecord(bk, br); if (QueryParkingRecords(bk, br).Any()) throw new Exception(Resources.Messages.FT()); } else PushParkingRecord(bk, bu, bw, Resources.Messages.eY()); bool ci = bn ? !QueryParkingRecords(bk, br).Any() : MatchRecords(bu, ce = FindSingleRecord(bk, bw, cb ? GetString(bu, Resources.Messages.bC()) : GetString(bu, Resources.Messages.bA()), GetString(bu, Resources.Messages.bC())), bw == Resources.Messages.aL()); UpdateRecordStatus(cf, ci ? Resources.Messages.CS() : Resources.Messages.dD(), ce, ci ? Resources.Messages.B() : Resources.Messages.Ft()); return new VerifiedMessage<bool, string, string[]>(ci, ci ? Resources.Messages.Fu() : Resources.Messages.FU(), ci ? (ce != null && GetString(ce, Resources.Messages.Cy()) == Resources.Messages.B() ? new[] { Resources.Messages.FP() } : new string[0]) : new[] { Resources.Messages.Fo() }); } catch (Exception cj) { string ck = cb && cc != false ? (cd ? Resources.Messages.Fv() : Resources.Messages.FV()) + cj.Message : cj.Message; UpdateRecordStatus(cf, Resources.Messages.FW(), ce, ck); throw new Exception(ck, cj); } }
/// <summary>
/// Route state is keyed by address, both ports, user and channel, and is created under
/// hikPreviewGate. Monitor.TryEnter does not wait, so a second request for the same route fails at
/// once with InvalidOperationException instead of queueing. The SDK is tried first when the reader
/// setting selects it, or when the route prefers the SDK and has either fewer than 3 failures or is
/// still inside its probe window. An SDK error on this first attempt is rethrown without falling
/// back to HTTP.
/// </summary>
private byte[] FetchPreviewFrame(DeviceConfig bk) { string bm = bk.ip + Resources.Messages.ai() + bk.httpPort + Resources.Messages.ai() + bk.sdkPort + Resources.Messages.ai() + bk.username + Resources.Messages.ai() + bk.channel; PreviewRoute bl; lock (hikPreviewGate) { if (!hikPreviewRoutes.TryGetValue(bm, out bl)) hikPreviewRoutes.Add(bm, bl = new PreviewRoute()); } if (!Monitor.TryEnter(bl)) throw new InvalidOperationException(Resources.Messages.Fw()); try { Exception bn = null; if (bk.reader == Resources.Messages.cs() || (bl.UseSdk && (bl.failures < 3 || DateTime.UtcNow < bl.probeAfter))) try { byte[] bo = NativeBridge.GetPreviewImage(bk.ip, (ushort)bk.sdkPort, bk.username, DecryptSecret(bk), bk.channel); bl.failures = 0; return bo; } catch (InvalidOperationException) { throw; } catch { bl.failures++; throw; }
// Channel candidates are the remembered HTTP channel, or else channel*100+1 followed by the plain
// channel. For example, channel 2 tries 201 and then 2. Only a 400 or 404 response, or a failure
// without an inner WebException, moves on to the next candidate. Any other web failure stops the
// loop.
foreach (int bp in bl.httpChannel > 0 ? new[] { bl.httpChannel } : new[] { bk.channel * 100 + 1, bk.channel }) { try { byte[] bq = FetchChannelSnapshot(bk, bp); bl.httpChannel = bp; bl.UseSdk = false; bl.failures = 0; return bq; } catch (Exception br) { bn = br; WebException bs = br.InnerException as WebException; HttpWebResponse bt = bs == null ? null : bs.Response as HttpWebResponse; if (bs != null && (bt == null || (bt.StatusCode != HttpStatusCode.BadRequest && bt.StatusCode != HttpStatusCode.NotFound))) break; } }
// After HTTP fails, the remembered channel is cleared and the SDK gets a 30-second probe window. A
// failure whose message starts with a particular prefix still marks the route as SDK-preferred.
// The final error combines the HTTP message and the SDK message, and the monitor is always
// released in finally.
bl.httpChannel = 0; bl.probeAfter = DateTime.UtcNow.AddSeconds(30); try { byte[] bu = NativeBridge.GetPreviewImage(bk.ip, (ushort)bk.sdkPort, bk.username, DecryptSecret(bk), bk.channel); bl.UseSdk = true; bl.failures = 0; return bu; } catch (InvalidOperationException) { throw; } catch (Exception bv) { if (bv.Message.StartsWith(Resources.Messages.FX(), StringComparison.Ordinal)) bl.UseSdk = true; bl.failures++; throw new Exception(Resources.Messages.Fx() + (bn == null ? Resources.Messages.FY() : bn.Message) + Resources.Messages.BG() + bv.Message); } } finally { Monitor.Exit(bl); } }
/// <summary>
/// Wraps the context object's FetchSnapshotJpeg in Telemetry.Track under a fixed label. The channel
/// passed in is the HTTP candidate, not bk.channel.
/// </summary>
private byte[] FetchChannelSnapshot(DeviceConfig bk, int bl) { ChannelFetchContext bm = new ChannelFetchContext(); bm.Device = bk; bm.channel = bl; bm.Owner = this; return Telemetry.Track<byte[]>(Resources.Messages.Fy(), bm.FetchSnapshotJpeg); }
/// <summary>
/// Built by concatenating strings. The plate element is added only when a filter is given, and
/// SecurityElement.Escape keeps XML-special characters in the plate from breaking the document.
/// </summary>
private static string BuildSearchRequest(int bk, DateTime bl, DateTime bm, string bn, int bo, string bp)
        { return Resources.Messages.FZ() + bp + Resources.Messages.Fz() + bk + Resources.Messages.fA() + bl.ToString(Resources.Messages.fa()) + Resources.Messages.fB() + bm.ToString(Resources.Messages.fa()) + Resources.Messages.fb() + bo + Resources.Messages.fC() + (bn == Resources.Messages.B() ? Resources.Messages.B() : Resources.Messages.fc() + SecurityElement.Escape(bn) + Resources.Messages.fD()) + Resources.Messages.fd(); }
/// <summary>
/// The window must not be reversed and may span at most 31 days. The plate filter must be at most
/// 31 UTF-8 bytes and must not contain control characters, DEL, / \ " &lt; &gt; or |. The offset
/// must be between 0 and MaxParkingIds. Each search is sent with a new GUID.
/// </summary>
private object ExecuteSearch(DeviceConfig bk, Dictionary<string, object> bl) { DateTime bm, bn; if (!DateTime.TryParse(GetString(bl, Resources.Messages.bs()), out bm) || !DateTime.TryParse(GetString(bl, Resources.Messages.bT()), out bn) || bn < bm || bn - bm > TimeSpan.FromDays(31)) throw new Exception(Resources.Messages.fE()); string bo = GetString(bl, Resources.Messages.Bj()).Trim(); if (Encoding.UTF8.GetByteCount(bo) > 31 || bo.Any(ch => ch < 32 || ch == 127 || ch == 47 || ch == 92 || ch == 34 || ch == 60 || ch == 62 || ch == 124)) throw new Exception(Resources.Messages.BK()); int bp = GetInt(bl, Resources.Messages.K(), 0); if (bp < 0 || bp > MaxParkingIds) throw new Exception(Resources.Messages.fe()); XmlDocument bq = ParseXmlDocument(SendDahuaRequest(bk, Resources.Messages.DL(), Resources.Messages.fF(), BuildSearchRequest(bk.channel, bm, bn, 
        bo, bp, Guid.NewGuid().ToString()), false)); return ParseRecordResponse(bk, bq, bm, bn, bo, bp); }
/// <summary>
/// The root element name and status are checked, and the declared count (0 to 100) must equal the
/// number of match nodes found. Each match is flattened to its leaf text children, and the first
/// occurrence of a name wins. A row outside the window, or one whose plate does not contain the
/// filter (ignoring case), rejects the whole response instead of being skipped.
/// </summary>
private object ParseRecordResponse(DeviceConfig bk, XmlDocument bl, DateTime bm, DateTime bn, string bo, int bp) { if (bl.DocumentElement == null || bl.DocumentElement.LocalName != Resources.Messages.ff()) throw new Exception(Resources.Messages.fG()); string bq = ReadXmlValue(bl.DocumentElement, Resources.Messages.fg()); if (!new[] { Resources.Messages.fH(), Resources.Messages.fh(), Resources.Messages.fI() }.Contains(bq)) throw new Exception(Resources.Messages.fi()); int br; if (!int.TryParse(ReadXmlValue(bl.DocumentElement, Resources.Messages.eQ()), out br) || br < 0 || br > 100) throw new Exception(Resources.Messages.fJ()); XmlNodeList bs = bl.SelectNodes(Resources.Messages.fj()); if (bs.Count != br) throw new Exception(Resources.Messages.fK()); List<Dictionary<string, string>> bt = new List<Dictionary<string, string>>(); foreach (XmlNode bu in bs) { Dictionary<string, string> bv = new Dictionary<string, string>(); foreach (XmlNode bw in bu.SelectNodes(Resources.Messages.fk())) if (bw.ChildNodes.Count == 1 && bw.FirstChild.NodeType == XmlNodeType.Text && !bv.ContainsKey(bw.LocalName)) bv[bw.LocalName] = bw.InnerText; string bx = FirstNonEmpty(bv, Resources.Messages.fL(), Resources.Messages.fl(), Resources.Messages.ei()), by = NormalizeTimestamp(FirstNonEmpty(bv, Resources.Messages.fM(), Resources.Messages.fm(), Resources.Messages.fN())); DateTime bz; if (!DateTime.TryParse(by, out bz) || bz < bm || bz > bn) throw new Exception(Resources.Messages.fn()); if (bo != Resources.Messages.B() && bx.IndexOf(bo, StringComparison.OrdinalIgnoreCase) < 0) throw new Exception(Resources.Messages.fO()); string ca = FirstNonEmpty(bv, Resources.Messages.FG()), cb = FirstNonEmpty(bv, Resources.Messages.fo()); bv[Resources.Messages.bC()] = bx; bv[Resources.Messages.Bc()] = by; bv[Resources.Messages.bA()] = FirstNonEmpty(bv, Resources.Messages.fP(), Resources.Messages.aZ()); bv[Resources.Messages.fp()] = bk.name; bv[Resources.Messages.fQ()] = cb.Split('/').Last(); bv[Resources.Messages.fq()] = FirstNonEmpty(bv, Resources.Messages.fR(), Resources.Messages.fr(), Resources.Messages.fS()); bv[Resources.Messages.fs()] = FirstNonEmpty(bv, Resources.Messages.fT(), Resources.Messages.ft()); bv[Resources.Messages.fU()] = FirstNonEmpty(bv, Resources.Messages.FA()); bv[Resources.Messages.fu()] = FirstNonEmpty(bv, Resources.Messages.fV(), Resources.Messages.fv());
// Each of the two flag fields gets one of two fixed values, depending on whether the row's type
// value is in that flag's set.
bv[Resources.Messages.fW()] = new[] { Resources.Messages.fw(), Resources.Messages.eT(), Resources.Messages.FH() }.Contains(ca) ? Resources.Messages.Bl() : Resources.Messages.Dh(); bv[Resources.Messages.fX()] = new[] { Resources.Messages.fx(), Resources.Messages.et(), Resources.Messages.Fg() }.Contains(ca) ? Resources.Messages.Bl() : Resources.Messages.Dh(); bt.Add(bv); }
// One status combined with a zero count is treated as an error. At most 50 rows are returned. The
// more-rows flag is set when more were parsed or when the status says more exist, and the total
// stays null.
if (bq == Resources.Messages.fh() && br == 0) throw new Exception(Resources.Messages.fY()); return new RecordPage<int?, Dictionary<string, string>[], int, bool, string, string, string, string>(null, bt.Take(50).ToArray(), bp, bt.Count > 50 || bq == Resources.Messages.fh(), bk.name, bk.location, Resources.Messages.fy(), Resources.Messages.CB()); }
/// <summary>
/// Same checks as ExecuteSearch, except there is no 31-day cap and the plate limit is 32 bytes. It
/// asks FetchAllRecords for at most 51 rows after the offset.
/// </summary>
private object SearchRecords(DeviceConfig bk, Dictionary<string, object> bl) { DateTime bm, bn; if (!DateTime.TryParse(GetString(bl, Resources.Messages.bs()), out bm) || !DateTime.TryParse(GetString(bl, Resources.Messages.bT()), out bn) || bn < bm) throw new Exception(Resources.Messages.bv()); string bo = GetString(bl, Resources.Messages.Bj()).Trim(); if (Encoding.UTF8.GetByteCount(bo) > 32 || bo.Any(ch => ch < 32 || ch == 127 || ch == 47 || ch == 92 || ch == 34 || ch == 60 || ch == 62 || ch == 124)) throw new Exception(Resources.Messages.BK()); int bp = GetInt(bl, Resources.Messages.K(), 0); if (bp < 0 || bp > MaxParkingIds) throw new Exception(Resources.Messages.fe()); return QueryRecordsPage(bk, bm, bn, bo, bp, 51); }
/// <summary>
/// Whatever total FetchAllRecords reports, including null when the scan stopped early, is passed
/// straight to BuildPageResult.
/// </summary>
private object QueryRecordsPage(DeviceConfig bk, DateTime bl, DateTime bm, string bn, int bo, int bp) { QueryResult bq = FetchAllRecords(bk, bl, bm, bn, bo, bp, null); return BuildPageResult(bk, bq.records, bo, bq.source, bq.total); }
/// <summary>
/// Pages of 50 are requested at 1-based positions within one session GUID. Repeating a non-empty
/// page, found by hashing its record array, aborts the scan, as does a change in the total between
/// pages. With a limit of 1, the scan stops after 16 pages. The offset counts rows that passed
/// filtering. For example, offset 50 and limit 51 skip the first 50 matches and keep the next 51.
/// The break only leaves the row loop, and bt still advances by the whole page. A total is reported
/// only when the device ran out of rows before the limit was reached.
/// </summary>
private QueryResult FetchAllRecords(DeviceConfig bk, DateTime bl, DateTime bm, string bn, int bo, int bp, Action<int, int> bq) { string br = Guid.NewGuid().ToString(Resources.Messages.af()); int bs = 50, bt = 0, bu = -1, bv = 0, bw = 0; List<Dictionary<string, string>> bx = new List<Dictionary<string, string>>(); bool by = false; HashSet<string> bz = new HashSet<string>(); FetchProgressReporter ca = new FetchProgressReporter(bp == int.MaxValue, bq); ca.ReportProgress(0, 0); do { if (bp == 1 && ++bw > 16) throw new Exception(Resources.Messages.fZ()); RecordSearch<string, int, int, string, int[], string, string> cb = new RecordSearch<string, int, int, string, int[], string, string>(br, bt + 1, bs, bn, new int[0], bl.ToString(Resources.Messages.fa()) + Resources.Messages.fz(), bm.ToString(Resources.Messages.fa()) + Resources.Messages.fz()); string cc = SendDahuaRequest(bk, Resources.Messages.DL(), Resources.Messages.GA() + bk.channel + Resources.Messages.Ga(), CreateSerializer().Serialize(cb), true); Dictionary<string, object> cf = CreateSerializer().Deserialize<Dictionary<string, object>>(cc); int cd, ce; List<Dictionary<string, string>> cg = ParseRecords(bk, cf, bl, bm, bn, bt, out cd, out ce); if (ce > 0 && !bz.Add(ComputeHash(new Dictionary<string, object> { { Resources.Messages.bu(), cf[Resources.Messages.GB()] } }))) throw new Exception(Resources.Messages.Gb()); if (bu >= 0 && bu != cd) throw new Exception(Resources.Messages.GC()); bu = cd; foreach (var ch in cg) { if (bv++ >= bo) { bx.Add(ch); ca.ChargeRow(ch, bx.Count); } if (bx.Count == bp) break; } bt += ce; ca.ReportProgress(bt, bv); by = bt >= cd && bx.Count < bp;
} while (!by && bx.Count < bp); return new QueryResult { records = bx, source = Resources.Messages.Ca(), total = by ? bv : (int?)null }; }
/// <summary>
/// Single-page variant. More rows exist when offset plus returned items is less than the device
/// total.
/// </summary>
private object ParseRecordPage(DeviceConfig bk, Dictionary<string, object> bl, DateTime bm, DateTime bn, string bo, int bp) { int bq, br; List<Dictionary<string, string>> bs = ParseRecords(bk, bl, bm, bn, bo, bp, out bq, out br); return new RecordPage<int, Dictionary<string, string>[], int, bool, string, string, string, string>(bq, bs.ToArray(), bp, bp + br < bq, bk.name, bk.location, Resources.Messages.Ca(), Resources.Messages.CB()); }
/// <summary>
/// The declared count must equal the item count, with one exception for a final page: a count of 50
/// with fewer items is accepted if those items end exactly at the total, or if there are none and
/// the offset is already at the total. Example: total 120, offset 100, 20 items gives 100+20=120
/// and is accepted. A page that is empty before the total is reached, or that runs past the total,
/// is rejected.
/// </summary>
private List<Dictionary<string, string>> ParseRecords(DeviceConfig bk, Dictionary<string, object> bl, DateTime bm, DateTime bn, string bo, int bp, out int bq, out int br) { string bs = GetString(bl, Resources.Messages.Gc()); if (bs != Resources.Messages.fH() && bs != Resources.Messages.fh() && bs != Resources.Messages.fI()) throw new Exception(Resources.Messages.GD()); bq = GetInt(bl, Resources.Messages.ep(), -1); int bt = GetInt(bl, Resources.Messages.eQ(), -1); if (bq < 0 || bt < 0 || bt > 50 || bp < 0) throw new Exception(Resources.Messages.Gd()); object[] bu = bl.ContainsKey(Resources.Messages.GB()) && bl[Resources.Messages.GB()] is IEnumerable ? ((IEnumerable)bl[Resources.Messages.GB()]).Cast<object>().ToArray() : new object[0]; br = bu.Length; bool bv = bt == 50 && br < 50 && (bp + br == bq || br == 0 && bp >= bq); if (br > 50 || br > bt || br > 0 && bp + br > bq || bp < bq && br == 0 || bt != br && !bv) throw new Exception(Resources.Messages.GE()); List<Dictionary<string, string>> bw = new List<Dictionary<string, string>>();
// Items that are not objects, or whose timestamp does not parse, throw. Unlike the XML path, rows
// outside the window or not matching the plate are skipped silently.
foreach (object bx in bu) { Dictionary<string, object> by = bx as Dictionary<string, object>; if (by == null) throw new Exception(Resources.Messages.Ge()); Dictionary<string, string> bz = ToStringDictionary(by); string ca = NormalizeTimestamp(GetString(by, Resources.Messages.fm())), cb = GetString(by, Resources.Messages.fL()); DateTime ce; if (!DateTime.TryParse(ca, out ce)) throw new Exception(Resources.Messages.GF()); if (ce < bm || ce > bn || (bo != Resources.Messages.B() && cb.IndexOf(bo, StringComparison.OrdinalIgnoreCase) < 0)) continue; bz[Resources.Messages.bC()] = cb; bz[Resources.Messages.Bc()] = ca; bz[Resources.Messages.bA()] = GetString(by, Resources.Messages.Gf()); bz[Resources.Messages.fp()] = bk.name; bz[Resources.Messages.fq()] = FirstNonEmpty(bz, Resources.Messages.fS(), Resources.Messages.fR(), Resources.Messages.fr()); bz[Resources.Messages.fs()] = FirstNonEmpty(bz, Resources.Messages.fT(), Resources.Messages.ft()); bz[Resources.Messages.fu()] = FirstNonEmpty(bz, Resources.Messages.fV(), Resources.Messages.GG()); bz[Resources.Messages.ak()] = FirstNonEmpty(by, Resources.Messages.FH(), Resources.Messages.eT(), Resources.Messages.Gg()); bz[Resources.Messages.aL()] = FirstNonEmpty(by, Resources.Messages.Fg(), Resources.Messages.et(), Resources.Messages.GH()); bw.Add(bz); }
return bw; }
/// <summary>
/// For the first present key, it returns one of two fixed values if the key's value matches that
/// value's token (exactly or ignoring case). A present key matching neither token is passed over.
/// When no key decides, a third fixed value is returned.
/// </summary>
private static string FirstNonEmpty(Dictionary<string, object> bk, params string[] keys) { foreach (string bl in keys) { if (!bk.ContainsKey(bl)) continue; string bm = Convert.ToString(bk[bl]); if (bm == Resources.Messages.Gh() || bm.Equals(Resources.Messages.Bl(), StringComparison.OrdinalIgnoreCase)) return Resources.Messages.GI(); if (bm == Resources.Messages.Gi() || bm.Equals(Resources.Messages.Dh(), StringComparison.OrdinalIgnoreCase)) return Resources.Messages.GJ(); } return Resources.Messages.Gj(); }
/// <summary>
/// Interlocked.CompareExchange makes sure threads racing on first use all end up locking the same
/// object.
/// </summary>
private object DecodedHistoryGate { get { if (decodedHistoryGate == null) Interlocked.CompareExchange(ref decodedHistoryGate, new object(), null); return decodedHistoryGate; } }
private static bool IsCacheValid(DecodedFileEntry bk, FileInfo bl)
{
// An entry is reused only while the file still exists with the same byte length and last-write
// ticks.
return bl.Exists && bk.length == bl.Length && bk.ticks == bl.LastWriteTimeUtc.Ticks;
}
private void TrimDecodedHistoryCache()
{
// Trims first to 64 entries, then until the summed file byte lengths are at most 16,777,216. Each
// pass removes whichever key the Dictionary enumerates first.
if (decodedHistoryFiles == null) return;
while (decodedHistoryFiles.Count > 64) decodedHistoryFiles.Remove(decodedHistoryFiles.Keys.First());
while (decodedHistoryFiles.Values.Sum(bk => bk.length) > 16777216) decodedHistoryFiles.Remove(decodedHistoryFiles.Keys.First());
}
private string[] ReadDecodedLines(string bk)
{
// Normalising to a full path, together with the case-insensitive comparer, makes every spelling of
// one file share one cache entry.
bk = Path.GetFullPath(bk);
lock (DecodedHistoryGate)
{
if (decodedHistoryFiles == null) decodedHistoryFiles = new Dictionary<string, DecodedFileEntry>(StringComparer.OrdinalIgnoreCase);
// A copy is returned so callers cannot change the cached list.
FileInfo bl = new FileInfo(bk); if (decodedHistoryFiles.TryGetValue(bk, out DecodedFileEntry bm) && IsCacheValid(bm, bl)) return bm.lines.ToArray();
decodedHistoryFiles.Remove(bk);
// Length and write time are taken before and after decrypting. If they differ, the file changed
// mid-read and a second attempt is made.
for (int bn = 0; bn < 2; bn++)
{
bl.Refresh(); long bo = bl.Length, bp = bl.LastWriteTimeUtc.Ticks; List<string> bq = new List<string>(); long br = 0;
foreach (string bs in File.ReadLines(bk)) if (!string.IsNullOrWhiteSpace(bs)) { string bt = FileProtection.DecryptString(bs); bq.Add(bt); br += bt.Length; }
FileInfo bu = new FileInfo(bk);
if (bu.Length == bo && bu.LastWriteTimeUtc.Ticks == bp)
{
// Files that decode to more than 16,777,216 characters are returned but not cached. Trimming right
// after insert can evict the new entry.
if (br <= 16777216) { decodedHistoryFiles[bk] = new DecodedFileEntry { length = bo, ticks = bp, characters = (int)br, lines = bq }; TrimDecodedHistoryCache(); }
return bq.ToArray();
}
}
// Reached only when both attempts saw the file change while reading.
throw new IOException(Resources.Messages.GK());
}
}
private ParkingEvent[] LoadHistoryEntries2(string bk)
{
bk = Path.GetFullPath(bk);
lock (DecodedHistoryGate)
{
// The inner lock in ReadDecodedLines re-enters the same monitor, so nesting cannot deadlock.
// Parsed entries are kept only for cached files of at most 20,000 lines.
string[] bl = ReadDecodedLines(bk); if (decodedHistoryFiles != null && decodedHistoryFiles.TryGetValue(bk, out DecodedFileEntry bm) && bl.Length <= 20000)
{
// Parsing resumes from the count already stored. A cache miss creates a fresh entry, so a changed
// file is parsed from the start. Every line must deserialize with a non-empty id.
if (bm.entries == null) bm.entries = new List<ParkingEvent>(); for (int bn = bm.entries.Count; bn < bl.Length; bn++)
{ ParkingEvent bo = CreateSerializer().Deserialize<ParkingEvent>(bl[bn]); if (bo == null || string.IsNullOrEmpty(bo.id)) throw new Exception(Resources.Messages.Gk()); bm.entries.Add(bo); }
return bm.entries.ToArray();
}
// Files that are not cached, or are too long to cache, are parsed in full on every call.
return bl.Select(ParseEvent).ToArray();
}
}
private string SerializeSnapshot(string bk)
{
bk = Path.GetFullPath(bk);
lock (DecodedHistoryGate)
{
string[] bl = ReadDecodedLines(bk);
if (decodedHistoryFiles != null && decodedHistoryFiles.TryGetValue(bk, out DecodedFileEntry bm))
{
// The stored JSON is rebuilt whenever the line count it was built from differs from the current
// one.
if (bm.snapshotJson == null || bm.snapshotLines != bl.Length)
{
bm.snapshotJson = CreateSerializer().Serialize(string.Join(Resources.Messages.P(), bl)); bm.snapshotLines = bl.Length;
}
return bm.snapshotJson;
}
return CreateSerializer().Serialize(string.Join(Resources.Messages.P(), bl));
}
}
    }
}
