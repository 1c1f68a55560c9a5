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
        /// nobody changed the record since the client read it. remove selects deletion.
        /// forceTargetList forces a fixed target list and skips field validation. For plain edits,
        /// a date pair counts as valid only when both values parse and the end is strictly after
        /// the start. Both values may be blank only when the target is one particular list. The
        /// owner is truncated to 48 UTF-8 bytes only when options mark it changed. A new key may
        /// not collide with an existing device record.
        /// </summary>
        private object ApplyRecordingChange(DeviceConfig camera, Dictionary<string, object> request, string actor, bool remove, bool forceTargetList = false, ChangeOptions options = null) { string list = GetString(request, Resources.Messages.cc()); string plate = GetString(request, Resources.Messages.dU()); string recordId = GetString(request, Resources.Messages.DS()); ResolveListKey(list); if (GetString(request, Resources.Messages.aC()) != Resources.Messages.Cz()) throw new Exception(Resources.Messages.Fp()); Dictionary<string, object> original = FindSingleRecord(camera, list, recordId, plate); if (ComputeHash(original) != GetString(request, Resources.Messages.DV())) throw new Exception(Resources.Messages.FQ()); Dictionary<string, object> updated = new Dictionary<string, object>(original); VehicleRecord vehicle = ParseParkingRecord(ToStringDictionary(original), list); ApplyRegistrations(camera, new List<VehicleRecord> { vehicle }); if (string.IsNullOrWhiteSpace(GetString(updated, Resources.Messages.Cy())) && vehicle.start != Resources.Messages.B()) updated[Resources.Messages.Cy()] = vehicle.start; if (string.IsNullOrWhiteSpace(GetString(updated, Resources.Messages.CZ())) && vehicle.end != Resources.Messages.B()) updated[Resources.Messages.CZ()] = vehicle.end; string targetList = forceTargetList ? Resources.Messages.aL() : (GetString(request, Resources.Messages.dV()) == Resources.Messages.B() ? list : GetString(request, Resources.Messages.dV())); ResolveListKey(targetList); DateTime start, end; bool datesBlank, datesValid; if (!remove && !forceTargetList) { start = DateTime.MinValue; end = DateTime.MinValue; datesBlank = string.IsNullOrWhiteSpace(GetString(request, Resources.Messages.bs())) && string.IsNullOrWhiteSpace(GetString(request, Resources.Messages.bT())); datesValid = DateTime.TryParse(GetString(request, Resources.Messages.bs()), out start) && DateTime.TryParse(GetString(request, Resources.Messages.bT()), out end) && end > start; if (datesBlank && targetList == Resources.Messages.ak() && list == Resources.Messages.aL()) throw new Exception(Resources.Messages.Fq()); if ((options == null && string.IsNullOrWhiteSpace(GetString(request, Resources.Messages.DT()))) || string.IsNullOrWhiteSpace(GetString(request, Resources.Messages.Bj())) || (!datesValid && (!datesBlank || targetList != Resources.Messages.aL()))) throw new Exception(Resources.Messages.FR()); updated[Resources.Messages.bC()] = GetString(request, Resources.Messages.Bj()).Trim(); if (options == null) updated[Resources.Messages.EL()] = GetString(request, Resources.Messages.z()); else if (options.ownerChanged) updated[Resources.Messages.EL()] = TruncateUtf8Text(GetString(request, Resources.Messages.z()), 48); if (datesValid) { updated[Resources.Messages.Cy()] = start.ToString(Resources.Messages.Bp()); updated[Resources.Messages.CZ()] = end.ToString(Resources.Messages.Bp()); } if (GetString(updated, Resources.Messages.bC()) != plate && QueryParkingRecords(camera, GetString(updated, Resources.Messages.bC())).Any()) throw new Exception(Resources.Messages.Fr()); }
// The history record is written before any device call, so even a failed attempt leaves a trace.
// Its status is updated at the end or in the catch. When the key changes, the sequence is: add a
// copy under the new key, read it back and match it, re-hash the original to catch an edit made in
// between, then remove the old key and confirm it is gone. The flags addStarted and removeStarted
// pick the error prefix, so the message shows whether the add or the removal had already run.
bool keyChanged = !remove && GetString(updated, Resources.Messages.bC()) != plate; bool addStarted = false, removeStarted = false; Dictionary<string, object> readBack = null; ParkingEvent historyRecord = CreateHistoryRecord(actor, remove ? Resources.Messages.CQ() : (forceTargetList ? Resources.Messages.Cq() : Resources.Messages.Cp()), camera, plate, list, original, remove ? null : updated, null, Resources.Messages.B(), Resources.Messages.B()); UpdateOwnerDetails(historyRecord, request, !remove && !forceTargetList); historyRecord.localPhone = !remove && !forceTargetList; historyRecord.phoneNumber = GetString(request, Resources.Messages.DT()); if (targetList != list || keyChanged) historyRecord.targetList = targetList; if (!remove) historyRecord.preservedRecord = updated; if (options != null) historyRecord.localOwner = GetString(request, Resources.Messages.z()) != GetString(updated, Resources.Messages.EL()); ApplyChangeOptions(historyRecord, options); WriteHistoryRecord(historyRecord); try { if (remove) RemoveParkingRecord(camera, plate); else if (keyChanged) { Dictionary<string, object> moved = new Dictionary<string, object>(updated); moved[Resources.Messages.bA()] = GetString(updated, Resources.Messages.bC()); addStarted = true; PushParkingRecord(camera, moved, targetList, Resources.Messages.dp()); readBack = FindSingleRecord(camera, targetList, GetString(moved, Resources.Messages.bA()), GetString(updated, Resources.Messages.bC())); if (!MatchRecords(updated, readBack, targetList == Resources.Messages.aL())) throw new Exception(Resources.Messages.FS()); Dictionary<string, object> recheck = FindSingleRecord(camera, list, recordId, plate); if (ComputeHash(recheck) != GetString(request, Resources.Messages.DV())) throw new Exception(Resources.Messages.Fs()); removeStarted = true; RemoveParkingRecord(camera, plate); if (QueryParkingRecords(camera, plate).Any()) throw new Exception(Resources.Messages.FT()); } else PushParkingRecord(camera, updated, targetList, Resources.Messages.eY()); bool verified = remove ? !QueryParkingRecords(camera, plate).Any() : MatchRecords(updated, readBack = FindSingleRecord(camera, targetList, keyChanged ? GetString(updated, Resources.Messages.bC()) : GetString(updated, Resources.Messages.bA()), GetString(updated, Resources.Messages.bC())), targetList == Resources.Messages.aL()); UpdateRecordStatus(historyRecord, verified ? Resources.Messages.CS() : Resources.Messages.dD(), readBack, verified ? Resources.Messages.B() : Resources.Messages.Ft()); return new VerifiedMessage<bool, string, string[]>(verified, verified ? Resources.Messages.Fu() : Resources.Messages.FU(), verified ? (readBack != null && GetString(readBack, Resources.Messages.Cy()) == Resources.Messages.B() ? new[] { Resources.Messages.FP() } : new string[0]) : new[] { Resources.Messages.Fo() }); } catch (Exception ex) { string message = keyChanged && addStarted != false ? (removeStarted ? Resources.Messages.Fv() : Resources.Messages.FV()) + ex.Message : ex.Message; UpdateRecordStatus(historyRecord, Resources.Messages.FW(), readBack, message); throw new Exception(message, ex); } }
/// <summary>
/// Route state is keyed by address, both ports, user and channel, and is created under
/// hikPreviewGate. Monitor.TryEnter does not wait, so a second request for the same route fails at
/// once with InvalidOperationException instead of queueing. The SDK is tried first when the reader
/// setting selects it, or when the route prefers the SDK and has either fewer than 3 failures or is
/// still inside its probe window. An SDK error on this first attempt is rethrown without falling
/// back to HTTP.
/// </summary>
private byte[] FetchPreviewFrame(DeviceConfig camera) { string routeKey = camera.ip + Resources.Messages.ai() + camera.httpPort + Resources.Messages.ai() + camera.sdkPort + Resources.Messages.ai() + camera.username + Resources.Messages.ai() + camera.channel; PreviewRoute route; lock (hikPreviewGate) { if (!hikPreviewRoutes.TryGetValue(routeKey, out route)) hikPreviewRoutes.Add(routeKey, route = new PreviewRoute()); } if (!Monitor.TryEnter(route)) throw new InvalidOperationException(Resources.Messages.Fw()); try { Exception httpError = null; if (camera.reader == Resources.Messages.cs() || (route.UseSdk && (route.failures < 3 || DateTime.UtcNow < route.probeAfter))) try { byte[] frame = NativeBridge.GetPreviewImage(camera.ip, (ushort)camera.sdkPort, camera.username, DecryptSecret(camera), camera.channel); route.failures = 0; return frame; } catch (InvalidOperationException) { throw; } catch { route.failures++; throw; }
// Channel candidates are the remembered HTTP channel, or else channel*100+1 followed by the plain
// channel. For example, channel 2 tries 201 and then 2. Only a 400 or 404 response, or a failure
// without an inner WebException, moves on to the next candidate. Any other web failure stops the
// loop.
foreach (int channel in route.httpChannel > 0 ? new[] { route.httpChannel } : new[] { camera.channel * 100 + 1, camera.channel }) { try { byte[] frame = FetchChannelSnapshot(camera, channel); route.httpChannel = channel; route.UseSdk = false; route.failures = 0; return frame; } catch (Exception ex) { httpError = ex; WebException webError = ex.InnerException as WebException; HttpWebResponse response = webError == null ? null : webError.Response as HttpWebResponse; if (webError != null && (response == null || (response.StatusCode != HttpStatusCode.BadRequest && response.StatusCode != HttpStatusCode.NotFound))) break; } }
// After HTTP fails, the remembered channel is cleared and the SDK gets a 30-second probe window. A
// failure whose message starts with a particular prefix still marks the route as SDK-preferred.
// The final error combines the HTTP message and the SDK message, and the monitor is always
// released in finally.
route.httpChannel = 0; route.probeAfter = DateTime.UtcNow.AddSeconds(30); try { byte[] frame = NativeBridge.GetPreviewImage(camera.ip, (ushort)camera.sdkPort, camera.username, DecryptSecret(camera), camera.channel); route.UseSdk = true; route.failures = 0; return frame; } catch (InvalidOperationException) { throw; } catch (Exception sdkError) { if (sdkError.Message.StartsWith(Resources.Messages.FX(), StringComparison.Ordinal)) route.UseSdk = true; route.failures++; throw new Exception(Resources.Messages.Fx() + (httpError == null ? Resources.Messages.FY() : httpError.Message) + Resources.Messages.BG() + sdkError.Message); } } finally { Monitor.Exit(route); } }
/// <summary>
/// Wraps the context object's FetchSnapshotJpeg in Telemetry.Track under a fixed label. The channel
/// passed in is the HTTP candidate, not camera.channel.
/// </summary>
private byte[] FetchChannelSnapshot(DeviceConfig camera, int channel) { ChannelFetchContext context = new ChannelFetchContext(); context.Device = camera; context.channel = channel; context.Owner = this; return Telemetry.Track<byte[]>(Resources.Messages.Fy(), context.FetchSnapshotJpeg); }
/// <summary>
/// Built by concatenating strings. The plate element is added only when a filter is given, and
/// SecurityElement.Escape keeps XML-special characters in the plate from breaking the document.
/// </summary>
private static string BuildSearchRequest(int channel, DateTime start, DateTime end, string plate, int offset, string searchId)
        { return Resources.Messages.FZ() + searchId + Resources.Messages.Fz() + channel + Resources.Messages.fA() + start.ToString(Resources.Messages.fa()) + Resources.Messages.fB() + end.ToString(Resources.Messages.fa()) + Resources.Messages.fb() + offset + Resources.Messages.fC() + (plate == Resources.Messages.B() ? Resources.Messages.B() : Resources.Messages.fc() + SecurityElement.Escape(plate) + Resources.Messages.fD()) + Resources.Messages.fd(); }
/// <summary>
/// The window must not be reversed and may span at most 31 days. The plate filter must be at most
/// 31 UTF-8 bytes and must not contain control characters, DEL, / \ " &lt; &gt; or |. The offset
/// must be between 0 and MaxParkingIds. Each search is sent with a new GUID.
/// </summary>
private object ExecuteSearch(DeviceConfig camera, Dictionary<string, object> request) { DateTime start, end; if (!DateTime.TryParse(GetString(request, Resources.Messages.bs()), out start) || !DateTime.TryParse(GetString(request, Resources.Messages.bT()), out end) || end < start || end - start > TimeSpan.FromDays(31)) throw new Exception(Resources.Messages.fE()); string plate = GetString(request, Resources.Messages.Bj()).Trim(); if (Encoding.UTF8.GetByteCount(plate) > 31 || plate.Any(ch => ch < 32 || ch == 127 || ch == 47 || ch == 92 || ch == 34 || ch == 60 || ch == 62 || ch == 124)) throw new Exception(Resources.Messages.BK()); int offset = GetInt(request, Resources.Messages.K(), 0); if (offset < 0 || offset > MaxParkingIds) throw new Exception(Resources.Messages.fe()); XmlDocument document = ParseXmlDocument(SendDahuaRequest(camera, Resources.Messages.DL(), Resources.Messages.fF(), BuildSearchRequest(camera.channel, start, end, 
        plate, offset, Guid.NewGuid().ToString()), false)); return ParseRecordResponse(camera, document, start, end, plate, offset); }
/// <summary>
/// The root element name and status are checked, and the declared count (0 to 100) must equal the
/// number of match nodes found. Each match is flattened to its leaf text children, and the first
/// occurrence of a name wins. A row outside the window, or one whose plate does not contain the
/// filter (ignoring case), rejects the whole response instead of being skipped.
/// </summary>
private object ParseRecordResponse(DeviceConfig camera, XmlDocument document, DateTime start, DateTime end, string plate, int offset) { if (document.DocumentElement == null || document.DocumentElement.LocalName != Resources.Messages.ff()) throw new Exception(Resources.Messages.fG()); string status = ReadXmlValue(document.DocumentElement, Resources.Messages.fg()); if (!new[] { Resources.Messages.fH(), Resources.Messages.fh(), Resources.Messages.fI() }.Contains(status)) throw new Exception(Resources.Messages.fi()); int count; if (!int.TryParse(ReadXmlValue(document.DocumentElement, Resources.Messages.eQ()), out count) || count < 0 || count > 100) throw new Exception(Resources.Messages.fJ()); XmlNodeList matches = document.SelectNodes(Resources.Messages.fj()); if (matches.Count != count) throw new Exception(Resources.Messages.fK()); List<Dictionary<string, string>> rows = new List<Dictionary<string, string>>(); foreach (XmlNode match in matches) { Dictionary<string, string> row = new Dictionary<string, string>(); foreach (XmlNode leaf in match.SelectNodes(Resources.Messages.fk())) if (leaf.ChildNodes.Count == 1 && leaf.FirstChild.NodeType == XmlNodeType.Text && !row.ContainsKey(leaf.LocalName)) row[leaf.LocalName] = leaf.InnerText; string rowPlate = FirstNonEmpty(row, Resources.Messages.fL(), Resources.Messages.fl(), Resources.Messages.ei()), time = NormalizeTimestamp(FirstNonEmpty(row, Resources.Messages.fM(), Resources.Messages.fm(), Resources.Messages.fN())); DateTime seen; if (!DateTime.TryParse(time, out seen) || seen < start || seen > end) throw new Exception(Resources.Messages.fn()); if (plate != Resources.Messages.B() && rowPlate.IndexOf(plate, StringComparison.OrdinalIgnoreCase) < 0) throw new Exception(Resources.Messages.fO()); string type = FirstNonEmpty(row, Resources.Messages.FG()), path = FirstNonEmpty(row, Resources.Messages.fo()); row[Resources.Messages.bC()] = rowPlate; row[Resources.Messages.Bc()] = time; row[Resources.Messages.bA()] = FirstNonEmpty(row, Resources.Messages.fP(), Resources.Messages.aZ()); row[Resources.Messages.fp()] = camera.name; row[Resources.Messages.fQ()] = path.Split('/').Last(); row[Resources.Messages.fq()] = FirstNonEmpty(row, Resources.Messages.fR(), Resources.Messages.fr(), Resources.Messages.fS()); row[Resources.Messages.fs()] = FirstNonEmpty(row, Resources.Messages.fT(), Resources.Messages.ft()); row[Resources.Messages.fU()] = FirstNonEmpty(row, Resources.Messages.FA()); row[Resources.Messages.fu()] = FirstNonEmpty(row, Resources.Messages.fV(), Resources.Messages.fv());
// Each of the two flag fields gets one of two fixed values, depending on whether the row's type
// value is in that flag's set.
row[Resources.Messages.fW()] = new[] { Resources.Messages.fw(), Resources.Messages.eT(), Resources.Messages.FH() }.Contains(type) ? Resources.Messages.Bl() : Resources.Messages.Dh(); row[Resources.Messages.fX()] = new[] { Resources.Messages.fx(), Resources.Messages.et(), Resources.Messages.Fg() }.Contains(type) ? Resources.Messages.Bl() : Resources.Messages.Dh(); rows.Add(row); }
// One status combined with a zero count is treated as an error. At most 50 rows are returned. The
// more-rows flag is set when more were parsed or when the status says more exist, and the total
// stays null.
if (status == Resources.Messages.fh() && count == 0) throw new Exception(Resources.Messages.fY()); return new RecordPage<int?, Dictionary<string, string>[], int, bool, string, string, string, string>(null, rows.Take(50).ToArray(), offset, rows.Count > 50 || status == Resources.Messages.fh(), camera.name, camera.location, Resources.Messages.fy(), Resources.Messages.CB()); }
/// <summary>
/// Same checks as ExecuteSearch, except there is no 31-day cap and the plate limit is 32 bytes. It
/// asks FetchAllRecords for at most 51 rows after the offset.
/// </summary>
private object SearchRecords(DeviceConfig camera, Dictionary<string, object> request) { DateTime start, end; if (!DateTime.TryParse(GetString(request, Resources.Messages.bs()), out start) || !DateTime.TryParse(GetString(request, Resources.Messages.bT()), out end) || end < start) throw new Exception(Resources.Messages.bv()); string plate = GetString(request, Resources.Messages.Bj()).Trim(); if (Encoding.UTF8.GetByteCount(plate) > 32 || plate.Any(ch => ch < 32 || ch == 127 || ch == 47 || ch == 92 || ch == 34 || ch == 60 || ch == 62 || ch == 124)) throw new Exception(Resources.Messages.BK()); int offset = GetInt(request, Resources.Messages.K(), 0); if (offset < 0 || offset > MaxParkingIds) throw new Exception(Resources.Messages.fe()); return QueryRecordsPage(camera, start, end, plate, offset, 51); }
/// <summary>
/// Whatever total FetchAllRecords reports, including null when the scan stopped early, is passed
/// straight to BuildPageResult.
/// </summary>
private object QueryRecordsPage(DeviceConfig camera, DateTime start, DateTime end, string plate, int offset, int limit) { QueryResult result = FetchAllRecords(camera, start, end, plate, offset, limit, null); return BuildPageResult(camera, result.records, offset, result.source, result.total); }
/// <summary>
/// Pages of 50 are requested at 1-based positions within one session GUID. Repeating a non-empty
/// page, found by hashing its record array, aborts the scan, as does a change in the total between
/// pages. With a limit of 1, the scan stops after 16 pages. The offset counts rows that passed
/// filtering. For example, offset 50 and limit 51 skip the first 50 matches and keep the next 51.
/// The break only leaves the row loop, and position still advances by the whole page. A total is
/// reported only when the device ran out of rows before the limit was reached.
/// </summary>
private QueryResult FetchAllRecords(DeviceConfig camera, DateTime start, DateTime end, string plate, int offset, int limit, Action<int, int> progress) { string session = Guid.NewGuid().ToString(Resources.Messages.af()); int pageSize = 50, position = 0, previousTotal = -1, matched = 0, pages = 0; List<Dictionary<string, string>> records = new List<Dictionary<string, string>>(); bool exhausted = false; HashSet<string> pageHashes = new HashSet<string>(); FetchProgressReporter reporter = new FetchProgressReporter(limit == int.MaxValue, progress); reporter.ReportProgress(0, 0); do { if (limit == 1 && ++pages > 16) throw new Exception(Resources.Messages.fZ()); RecordSearch<string, int, int, string, int[], string, string> search = new RecordSearch<string, int, int, string, int[], string, string>(session, position + 1, pageSize, plate, new int[0], start.ToString(Resources.Messages.fa()) + Resources.Messages.fz(), end.ToString(Resources.Messages.fa()) + Resources.Messages.fz()); string response = SendDahuaRequest(camera, Resources.Messages.DL(), Resources.Messages.GA() + camera.channel + Resources.Messages.Ga(), CreateSerializer().Serialize(search), true); Dictionary<string, object> parsed = CreateSerializer().Deserialize<Dictionary<string, object>>(response); int total, received; List<Dictionary<string, string>> rows = ParseRecords(camera, parsed, start, end, plate, position, out total, out received); if (received > 0 && !pageHashes.Add(ComputeHash(new Dictionary<string, object> { { Resources.Messages.bu(), parsed[Resources.Messages.GB()] } }))) throw new Exception(Resources.Messages.Gb()); if (previousTotal >= 0 && previousTotal != total) throw new Exception(Resources.Messages.GC()); previousTotal = total; foreach (var row in rows) { if (matched++ >= offset) { records.Add(row); reporter.ChargeRow(row, records.Count); } if (records.Count == limit) break; } position += received; reporter.ReportProgress(position, matched); exhausted = position >= total && records.Count < limit;
} while (!exhausted && records.Count < limit); return new QueryResult { records = records, source = Resources.Messages.Ca(), total = exhausted ? matched : (int?)null }; }
/// <summary>
/// Single-page variant. More rows exist when offset plus returned items is less than the device
/// total.
/// </summary>
private object ParseRecordPage(DeviceConfig camera, Dictionary<string, object> response, DateTime start, DateTime end, string plate, int offset) { int total, received; List<Dictionary<string, string>> rows = ParseRecords(camera, response, start, end, plate, offset, out total, out received); return new RecordPage<int, Dictionary<string, string>[], int, bool, string, string, string, string>(total, rows.ToArray(), offset, offset + received < total, camera.name, camera.location, Resources.Messages.Ca(), Resources.Messages.CB()); }
/// <summary>
/// The declared count must equal the item count, with one exception for a final page: a count of 50
/// with fewer items is accepted if those items end exactly at the total, or if there are none and
/// the offset is already at the total. Example: total 120, offset 100, 20 items gives 100+20=120
/// and is accepted. A page that is empty before the total is reached, or that runs past the total,
/// is rejected.
/// </summary>
private List<Dictionary<string, string>> ParseRecords(DeviceConfig camera, Dictionary<string, object> response, DateTime start, DateTime end, string plate, int offset, out int total, out int received) { string status = GetString(response, Resources.Messages.Gc()); if (status != Resources.Messages.fH() && status != Resources.Messages.fh() && status != Resources.Messages.fI()) throw new Exception(Resources.Messages.GD()); total = GetInt(response, Resources.Messages.ep(), -1); int declared = GetInt(response, Resources.Messages.eQ(), -1); if (total < 0 || declared < 0 || declared > 50 || offset < 0) throw new Exception(Resources.Messages.Gd()); object[] items = response.ContainsKey(Resources.Messages.GB()) && response[Resources.Messages.GB()] is IEnumerable ? ((IEnumerable)response[Resources.Messages.GB()]).Cast<object>().ToArray() : new object[0]; received = items.Length; bool finalPage = declared == 50 && received < 50 && (offset + received == total || received == 0 && offset >= total); if (received > 50 || received > declared || received > 0 && offset + received > total || offset < total && received == 0 || declared != received && !finalPage) throw new Exception(Resources.Messages.GE()); List<Dictionary<string, string>> rows = new List<Dictionary<string, string>>();
// Items that are not objects, or whose timestamp does not parse, throw. Unlike the XML path, rows
// outside the window or not matching the plate are skipped silently.
foreach (object item in items) { Dictionary<string, object> fields = item as Dictionary<string, object>; if (fields == null) throw new Exception(Resources.Messages.Ge()); Dictionary<string, string> row = ToStringDictionary(fields); string time = NormalizeTimestamp(GetString(fields, Resources.Messages.fm())), rowPlate = GetString(fields, Resources.Messages.fL()); DateTime seen; if (!DateTime.TryParse(time, out seen)) throw new Exception(Resources.Messages.GF()); if (seen < start || seen > end || (plate != Resources.Messages.B() && rowPlate.IndexOf(plate, StringComparison.OrdinalIgnoreCase) < 0)) continue; row[Resources.Messages.bC()] = rowPlate; row[Resources.Messages.Bc()] = time; row[Resources.Messages.bA()] = GetString(fields, Resources.Messages.Gf()); row[Resources.Messages.fp()] = camera.name; row[Resources.Messages.fq()] = FirstNonEmpty(row, Resources.Messages.fS(), Resources.Messages.fR(), Resources.Messages.fr()); row[Resources.Messages.fs()] = FirstNonEmpty(row, Resources.Messages.fT(), Resources.Messages.ft()); row[Resources.Messages.fu()] = FirstNonEmpty(row, Resources.Messages.fV(), Resources.Messages.GG()); row[Resources.Messages.ak()] = ReadListFlagLabel(fields, Resources.Messages.FH(), Resources.Messages.eT(), Resources.Messages.Gg()); row[Resources.Messages.aL()] = ReadListFlagLabel(fields, Resources.Messages.Fg(), Resources.Messages.et(), Resources.Messages.GH()); rows.Add(row); }
return rows; }
/// <summary>
/// For the first present key, it returns one of two fixed values if the key's value matches that
/// value's token (exactly or ignoring case). A present key matching neither token is passed over.
/// When no key decides, a third fixed value is returned.
/// </summary>
private static string ReadListFlagLabel(Dictionary<string, object> fields, params string[] keys) { foreach (string key in keys) { if (!fields.ContainsKey(key)) continue; string value = Convert.ToString(fields[key]); if (value == Resources.Messages.Gh() || value.Equals(Resources.Messages.Bl(), StringComparison.OrdinalIgnoreCase)) return Resources.Messages.GI(); if (value == Resources.Messages.Gi() || value.Equals(Resources.Messages.Dh(), StringComparison.OrdinalIgnoreCase)) return Resources.Messages.GJ(); } return Resources.Messages.Gj(); }
/// <summary>
/// Interlocked.CompareExchange makes sure threads racing on first use all end up locking the same
/// object.
/// </summary>
private object DecodedHistoryGate { get { if (decodedHistoryGate == null) Interlocked.CompareExchange(ref decodedHistoryGate, new object(), null); return decodedHistoryGate; } }
private static bool IsCacheValid(DecodedFileEntry entry, FileInfo info)
{
// An entry is reused only while the file still exists with the same byte length and last-write
// ticks.
return info.Exists && entry.length == info.Length && entry.ticks == info.LastWriteTimeUtc.Ticks;
}
private void TrimDecodedHistoryCache()
{
// Trims first to 64 entries, then until the summed file byte lengths are at most 16,777,216. Each
// pass removes whichever key the Dictionary enumerates first.
if (decodedHistoryFiles == null) return;
while (decodedHistoryFiles.Count > 64) decodedHistoryFiles.Remove(decodedHistoryFiles.Keys.First());
while (decodedHistoryFiles.Values.Sum(entry => entry.length) > 16777216) decodedHistoryFiles.Remove(decodedHistoryFiles.Keys.First());
}
private string[] ReadDecodedLines(string path)
{
// Normalising to a full path, together with the case-insensitive comparer, makes every spelling of
// one file share one cache entry.
path = Path.GetFullPath(path);
lock (DecodedHistoryGate)
{
if (decodedHistoryFiles == null) decodedHistoryFiles = new Dictionary<string, DecodedFileEntry>(StringComparer.OrdinalIgnoreCase);
// A copy is returned so callers cannot change the cached list.
FileInfo info = new FileInfo(path); if (decodedHistoryFiles.TryGetValue(path, out DecodedFileEntry cached) && IsCacheValid(cached, info)) return cached.lines.ToArray();
decodedHistoryFiles.Remove(path);
// Length and write time are taken before and after decrypting. If they differ, the file changed
// mid-read and a second attempt is made.
for (int attempt = 0; attempt < 2; attempt++)
{
info.Refresh(); long length = info.Length, ticks = info.LastWriteTimeUtc.Ticks; List<string> lines = new List<string>(); long characters = 0;
foreach (string line in File.ReadLines(path)) if (!string.IsNullOrWhiteSpace(line)) { string decoded = FileProtection.DecryptString(line); lines.Add(decoded); characters += decoded.Length; }
FileInfo after = new FileInfo(path);
if (after.Length == length && after.LastWriteTimeUtc.Ticks == ticks)
{
// Files that decode to more than 16,777,216 characters are returned but not cached. Trimming right
// after insert can evict the new entry.
if (characters <= DecodedHistoryCharacterLimit) { decodedHistoryFiles[path] = new DecodedFileEntry { length = length, ticks = ticks, characters = (int)characters, lines = lines }; TrimDecodedHistoryCache(); }
return lines.ToArray();
}
}
// Reached only when both attempts saw the file change while reading.
throw new IOException(Resources.Messages.GK());
}
}
private ParkingEvent[] LoadHistoryFileEvents(string path)
{
path = Path.GetFullPath(path);
lock (DecodedHistoryGate)
{
// The inner lock in ReadDecodedLines re-enters the same monitor, so nesting cannot deadlock.
// Parsed entries are kept only for cached files of at most 20,000 lines.
string[] lines = ReadDecodedLines(path); if (decodedHistoryFiles != null && decodedHistoryFiles.TryGetValue(path, out DecodedFileEntry cached) && lines.Length <= 20000)
{
// Parsing resumes from the count already stored. A cache miss creates a fresh entry, so a changed
// file is parsed from the start. Every line must deserialize with a non-empty id.
if (cached.entries == null) cached.entries = new List<ParkingEvent>(); for (int index = cached.entries.Count; index < lines.Length; index++)
{ ParkingEvent parsed = CreateSerializer().Deserialize<ParkingEvent>(lines[index]); if (parsed == null || string.IsNullOrEmpty(parsed.id)) throw new Exception(Resources.Messages.Gk()); cached.entries.Add(parsed); }
return cached.entries.ToArray();
}
// Files that are not cached, or are too long to cache, are parsed in full on every call.
return lines.Select(ParseEvent).ToArray();
}
}
private string ReadHistoryFileJson(string path)
{
path = Path.GetFullPath(path);
lock (DecodedHistoryGate)
{
string[] lines = ReadDecodedLines(path);
if (decodedHistoryFiles != null && decodedHistoryFiles.TryGetValue(path, out DecodedFileEntry cached))
{
// The stored JSON is rebuilt whenever the line count it was built from differs from the current
// one.
if (cached.snapshotJson == null || cached.snapshotLines != lines.Length)
{
cached.snapshotJson = CreateSerializer().Serialize(string.Join(Resources.Messages.P(), lines)); cached.snapshotLines = lines.Length;
}
return cached.snapshotJson;
}
return CreateSerializer().Serialize(string.Join(Resources.Messages.P(), lines));
}
}
    }
}
