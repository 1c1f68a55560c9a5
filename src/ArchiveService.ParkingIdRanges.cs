/*
 * Handles the car park's vehicle registrations, numbered parking-spot ranges per folder, and
 * history and payment queries, all driven by request dictionaries read through GetString and
 * GetInt. A registration change first rebuilds the vehicle's current state, either from an
 * existing visitor record or from freshly fetched details. It then requires the caller to echo
 * that state's fingerprint before building and submitting the record. Spot ranges live in one
 * encrypted JSON file under dataDir, and every write is fully re-validated by ParseIdRanges first.
 * Event queries filter the latest receipts to one folder id and return 50-row pages, per-currency
 * totals and receipt summaries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using App.Snapshots;
using Messages = Resources.Messages;

namespace CameraArchive
{
internal partial class ArchiveService : IDisposable {

    /// <summary>
    /// Builds and submits an owner/phone change for a plate; the comparison before the record is
    /// built refuses the change unless the caller sends back the same previous-state value computed
    /// here.
    /// </summary>
    private object SubmitOwnerChange(DeviceConfig device, Dictionary<string, object> request, string actor) {
        string list = GetString(request, Messages.cc());
        string id = GetString(request, Messages.DS());
        string previousPlate = GetString(request, Messages.dU());
        ResolveListKey(list);
        StorageModels.VisitorRecord visitor = FindRecord(device, list, id, previousPlate);
        VehicleRecord vehicle;
        string hash;
        string remark = Messages.B();
        // Known visitor: current name, phone and location come from the parked-vehicle entry keyed
        // by device id and the record's plate, and remark keeps the Messages.B() value.
        if (visitor != null) {
            CameraInfo parked = ParkedVehicles()[BuildPlateKey(device.id, visitor.plate)];
            vehicle = new VehicleRecord { plate = visitor.plate, name = parked.name, phone = parked.phone, registrationLocation = parked.location, start = visitor.start, end = visitor.end };
            hash = ComputeRegistrationHash(device, visitor, parked);
        } else {
            // New visitor: ids with the Messages.gg() prefix are refused before any details are
            // fetched.
            if (id.StartsWith(Messages.gg(), StringComparison.Ordinal))
                throw new Exception(Messages.gy());
            Dictionary<string, object> details = FetchRecordDetails(device, list, id, previousPlate);
            vehicle = ParseParkingRecord(ToStringDictionary(details), list);
            // The fetched registration is applied before the change is checked, so the stored
            // state is updated even if the echo check below throws.
            ApplyRegistrations(device, new List<VehicleRecord> { vehicle });
            hash = ComputeHash(details);
            remark = GetString(details, Messages.dW());
        }
        // Both the echoed previous-state value and the Messages.aC() confirmation flag must match,
        // otherwise nothing is submitted.
        if (hash != GetString(request, Messages.DV()) || GetString(request, Messages.aC()) != Messages.Cz())
            throw new Exception(Messages.gh());
        // BuildOwnerChange decides which fields really changed; unchanged owner or phone fields
        // fall back to the current values instead of the submitted text.
        ChangeOptions options = BuildOwnerChange(vehicle, request);
        var record = new Dictionary<string, object> {
            { Messages.aZ(), device.id },
            { Messages.cc(), list },
            { Messages.dV(), list },
            { Messages.DS(), id },
            { Messages.dU(), previousPlate },
            { Messages.DV(), hash },
            { Messages.aC(), Messages.Cz() },
            { Messages.Bj(), GetString(request, Messages.Bj()).Trim() },
            { Messages.z(), options.ownerChanged ? GetString(request, "ownerName").Trim() : vehicle.name ?? Messages.B() },
            { Messages.DT(), options.phoneChanged ? GetString(request, "ownerPhone").Trim() : vehicle.phone ?? Messages.B() },
            { Messages.dn(), vehicle.registrationLocation },
            { Messages.dv(), remark },
            { Messages.bs(), vehicle.start ?? Messages.B() },
            { Messages.bT(), vehicle.end ?? Messages.B() },
        };
        // These two optional fields are copied only when the caller sent them, so absent keys stay
        // absent in the submitted record.
        if (request.ContainsKey(Messages.Gn()))
            record[Messages.Gn()] = request[Messages.Gn()];
        if (request.ContainsKey(Messages.GN()))
            record[Messages.GN()] = request[Messages.GN()];
        return SubmitRecord(device, record, actor, false, false, options);
    }
    /// <summary>
    /// Copies change and payment details onto an event log; null options leave the log
    /// untouched.
    /// </summary>
    private static void ApplyChangeOptions(ParkingEvent log, ChangeOptions options) {
        if (options == null)
            return;
        log.registrationLocation = options.location;
        log.previousRegistrationLocation = options.location;
        log.previousOwnerName = options.previousName;
        log.previousPhoneNumber = options.previousPhone;
        log.price = options.payment;
        log.currency = options.currency;
        // The extra-payment flag is true only when a payment amount is present.
        log.additionalIdPayment = options.payment != null;
    }

    /// <summary>
    /// Loads the stored ranges, or an empty list when the file does not exist yet; stored data is
    /// re-validated but not checked for overlap.
    /// </summary>
    private List<FolderRange> LoadIdRanges(List<FolderEntry> folders) {
        string path = Path.Combine(dataDir, Messages.V());
        if (!FileProtection.EncryptedFileExists(path))
            return new List<FolderRange>();
        return ParseIdRanges(FileProtection.ReadEncryptedFile(path), folders, false);
    }

    /// <summary>
    /// Validates every range and the id budgets, throwing on the first bad one; a null
    /// deserialization result is also an error.
    /// </summary>
    private static List<FolderRange> ParseIdRanges(string json, List<FolderEntry> folders, bool checkOverlap = true) {
        var ranges = CreateSerializer().Deserialize<List<FolderRange>>(json);
        if (ranges == null)
            throw new Exception(Messages.hU());
        var idsByFolder = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        var assigned = new Dictionary<string, int>(StringComparer.Ordinal);
        var folderByKey = folders.ToDictionary(folder => folder.key, StringComparer.Ordinal);
        int totalIds = 0;
        foreach (var range in ranges) {
            // Each range must name a known folder, use short control-free prefix and suffix text
            // with no leading or trailing padding on the outer edges, and keep 0 <= start <= end
            // <= 999999 and width 1..6. Its longest formatted id, joined to the folder key or
            // name, must fit in 160 characters.
            if (range == null || range.folder == null || !folderByKey.TryGetValue(range.folder, out var folder) ||
                !IsSafeText(range.prefix) || !IsSafeText(range.suffix) ||
                range.prefix != range.prefix.TrimStart() || range.suffix != range.suffix.TrimEnd() ||
                range.start < 0 || range.end < range.start || range.end > 999999 ||
                range.width < 1 || range.width > 6 ||
                JoinKey(range.folder, FormatId(range, range.end)).Length > 160 ||
                JoinKey(folder.name, FormatId(range, range.end)).Length > 160)
                throw new Exception(Messages.hu());
            // Range 10..19 gives 10 ids; end is at most 999999, so this cannot overflow.
            int rangeIds = range.end - range.start + 1;
            assigned.TryGetValue(range.folder, out var folderIds);
            // The limits are compared by subtraction so adding to the running counts cannot
            // overflow; deleted folders count against their own folder limit but not the overall
            // MaxParkingIds total.
            if (rangeIds > MaxParkingIdsPerFolder - folderIds ||
                (!folder.deleted && rangeIds > MaxParkingIds - totalIds))
                throw new Exception(Messages.hV());
            // Overlap is checked per folder on normalized formatted ids, so two ranges that
            // produce the same id after normalization are rejected even if their numbers differ.
            if (checkOverlap) {
                if (!idsByFolder.TryGetValue(range.folder, out var ids))
                    idsByFolder[range.folder] = ids = new HashSet<string>(StringComparer.Ordinal);
                for (int id = range.start; id <= range.end; id++) {
                    if (!ids.Add(NormalizeForComparison(FormatId(range, id))))
                        throw new Exception(Messages.hv());
                }
            }
            assigned[range.folder] = folderIds + rangeIds;
            if (!folder.deleted)
                totalIds += rangeIds;
        }
        return ranges;
    }

    /// <summary>
    /// Allows at most 60 characters, no Messages.hW() substring and no control characters; null is
    /// rejected.
    /// </summary>
    private static bool IsSafeText(string value) {
        return value != null && value.Length <= 60 && !value.Contains(Messages.hW()) && !value.Any(char.IsControl);
    }
    /// <summary>
    /// Formats the number with a format string built from Messages.hw() and the range width, then
    /// trims the result, so an empty prefix or suffix adds no spaces.
    /// </summary>
    private static string FormatId(FolderRange range, int id) {
        return (range.prefix + id.ToString(Messages.hw() + range.width, CultureInfo.InvariantCulture) + range.suffix).Trim();
    }
    private static string JoinKey(string folder, string id) {
        return folder + Messages.hO() + id;
    }
    /// <summary>
    /// Returns the ranges, projected with a folder-key lookup, together with the names of active
    /// folders and the keys and names of deleted folders.
    /// </summary>
    private static object BuildFolderListing(List<FolderEntry> folders, List<FolderRange> ranges) {
        var projector = new FolderRangeProjector();
        projector.byKey = folders.ToDictionary(folder => folder.key, StringComparer.Ordinal);
        var adjusted = ranges.Select(projector.Project).ToList();
        var deleted = folders.Where(folder => folder.deleted).ToArray();
        return new FolderRanges<IEnumerable<string>, Dictionary<string, string>, List<FolderRangeQuery<string, string, bool, string, string, int, int, int>>>(
            folders.Where(IsUndeletedFolder).Select(FolderNameOf),
            deleted.ToDictionary(folder => folder.key, folder => folder.name, StringComparer.Ordinal),
            adjusted);
    }
    /// <summary>
    /// Appends one range to a folder and persists it; the new list is fully validated with overlap
    /// checks before it is written, so a rejected range never reaches the file.
    /// </summary>
    private object AddIdRange(Dictionary<string, object> request) {
        var folders = LoadFolders();
        FolderEntry folder = FindFolder(folders, GetString(request, Messages.gb()), GetString(request, Messages.GO()), false) ?? throw new Exception(Messages.hX());
        string start = GetString(request, Messages.bs()).Trim(), end = GetString(request, Messages.bT()).Trim();
        // Both bounds must match the Messages.hx() pattern before int.Parse is reached.
        if (!Regex.IsMatch(start, Messages.hx()) || !Regex.IsMatch(end, Messages.hx()))
            throw new Exception(Messages.hY());
        List<FolderRange> ranges = LoadIdRanges(folders);
        // The width is the longer of the two bounds when that bound starts with Messages.Gi(),
        // otherwise 1.
        ranges.Add(new FolderRange { folder = folder.key, prefix = GetString(request, Messages.hy()).TrimStart(), suffix = GetString(request, Messages.hZ()).TrimEnd(), start = int.Parse(start, CultureInfo.InvariantCulture), end = int.Parse(end, CultureInfo.InvariantCulture), width = Math.Max(start.StartsWith(Messages.Gi(), StringComparison.Ordinal) ? start.Length : 1, end.StartsWith(Messages.Gi(), StringComparison.Ordinal) ? end.Length : 1) });
        string json = CreateSerializer().Serialize(ranges);
        ParseIdRanges(json, folders);
        FileProtection.WriteEncryptedFile(Path.Combine(dataDir, Messages.V()), json);
        return BuildFolderListing(folders, ranges);
    }
    /// <summary>
    /// Looks up an active folder by name and reports whether the id is one of its range ids; an
    /// unknown folder gives false.
    /// </summary>
    private bool HasFolderId(string name, string id) {
        var match = new ActiveFolderByName();
        match.folder = name;
        var folders = LoadFolders();
        var folder = folders.Find(match.Matches);
        return folder != null && IsIdInFolder(LoadIdRanges(folders), folder.key, id);
    }
    /// <summary>
    /// Only ranges whose folder key matches exactly are considered; a null or empty folder never
    /// matches.
    /// </summary>
    private static bool IsIdInFolder(List<FolderRange> ranges, string folder, string parkingId) {
        return !string.IsNullOrEmpty(folder) && MatchesAnyRange(ranges.Where(range => range.folder == folder), parkingId);
    }
    /// <summary>
    /// A parking id matches when it carries the range's prefix and suffix with something between them.
    /// The middle must be plain digits within start..end, and re-formatting that number must
    /// reproduce the id exactly, so differently padded numbers are rejected.
    /// </summary>
    private static bool MatchesAnyRange(IEnumerable<FolderRange> ranges, string parkingId) {
        if (string.IsNullOrEmpty(parkingId))
            return false;
        foreach (var range in ranges) {
            string prefix = range.prefix, suffix = range.suffix;
            if (parkingId.Length <= prefix.Length + suffix.Length || !parkingId.StartsWith(prefix, StringComparison.Ordinal) || !parkingId.EndsWith(suffix, StringComparison.Ordinal))
                continue;
            string number = parkingId.Substring(prefix.Length, parkingId.Length - prefix.Length - suffix.Length);
            // NumberStyles.None accepts digits only, so signs, spaces and separators fail the
            // parse.
            if (int.TryParse(number, NumberStyles.None, CultureInfo.InvariantCulture, out var id) && id >= range.start && id <= range.end && FormatId(range, id) == parkingId)
                return true;
        }
        return false;
    }
    /// <summary>
    /// Rewrites the request's location to the key-based folder form; returns false when the request
    /// names no folder.
    /// </summary>
    private bool TryUpdateLocation(Dictionary<string, object> request) {
        string location = ResolveFolderKey(request, false);
        if (location == null)
            return false;
        request[Messages.dn()] = location;
        return true;
    }
    /// <summary>
    /// Resolves the folder named by the folder-name field, optionally joined with an id from the id
    /// field. The request's location must equal either the key form or the name form, and any id
    /// must lie in the folder's ranges.
    /// </summary>
    private string ResolveFolderKey(Dictionary<string, object> request, bool allowGeneral) {
        string id = GetString(request, Messages.hP()), folderName = GetString(request, Messages.ho());
        if (id == Messages.B() && folderName == Messages.B())
            return null;
        var folders = LoadFolders();
        var folder = FindFolder(folders, folderName, GetString(request, Messages.GO()), allowGeneral);
        string keyForm = folder == null ? Messages.B() : id == Messages.B() ? folder.key : JoinKey(folder.key, id);
        string nameForm = id == Messages.B() ? folderName : JoinKey(folderName, id);
        string location = GetString(request, Messages.dn());
        // A missing folder, a location matching neither form, or an id outside the folder's ranges
        // all throw the same error.
        if (folder == null || (location != keyForm && location != nameForm || id != Messages.B() && !IsIdInFolder(LoadIdRanges(folders), folder.key, id)))
            throw new Exception(Messages.hz());
        return keyForm;
    }
    /// <summary>
    /// Answers history, payment and receipt queries for one folder id; the folder id must lie in
    /// the folder's ranges and the mode must be one of four values.
    /// </summary>
    private object QueryEvents(Dictionary<string, object> request) {
        var filter = new LocationFilter();
        var folders = LoadFolders();
        var folder = FindFolder(folders, GetString(request, Messages.gb()), GetString(request, Messages.GO()), true);
        string id = GetString(request, Messages.aZ());
        if (folder == null || !IsIdInFolder(LoadIdRanges(folders), folder.key, id))
            throw new Exception(Messages.hz());
        filter.location = JoinKey(folder.key, id);
        filter.locations = new LocationResolver(folders, null);
        string mode = GetString(request, Messages.IA());
        if (mode != Messages.B() && mode != Messages.Ia() && mode != Messages.IB() && mode != Messages.Ib())
            throw new Exception(Messages.IC());
        bool fullList = GetString(request, Messages.Ic()) == Messages.Cz();
        // The Messages.Ic() full-list flag is allowed only in the two action modes.
        if (fullList && mode != Messages.IB() && mode != Messages.Ib())
            throw new Exception(Messages.IC());
        // Every mode starts from the latest receipts restricted to this folder-and-id location.
        List<ParkingEvent> all = LoadLatestReceipts().Values.Where(filter.Matches).ToList();
        if (mode == Messages.IB() || mode == Messages.Ib()) {
            var actions = new ActionFilter();
            actions.Parent = filter;
            actions.action = mode == Messages.IB() ? Messages.Cp() : Messages.CQ();
            // Newest first; times that fail to parse sort as DateTimeOffset.MinValue and end up
            // last, and ties fall back to plate in descending ordinal order.
            var selected = all.Where(actions.Matches).OrderByDescending(log => ParseDateOr(log.time, DateTimeOffset.MinValue)).ThenByDescending(log => log.plate, StringComparer.Ordinal).ToList();
            // A full-list request returns every row from offset 0 but is refused once it exceeds
            // MaxParkingIds; otherwise a normal 50-row page is returned.
            if (fullList && selected.Count > MaxParkingIds)
                throw new Exception(Messages.ID());
            int start = fullList ? 0 : PageStart(GetInt(request, Messages.K(), 0), selected.Count);
            var page = selected.Skip(start).Take(fullList ? selected.Count : 50);
            return new PageWindow<object[], int, int>(page.Select(filter.ResolveRegistration).ToArray(), start, selected.Count);
        }
        // Sums prices per currency over events that carry a price.
        var totals = new Dictionary<string, decimal>(StringComparer.Ordinal);
        foreach (var item in all.Where(log => log.price != null)) {
            totals.TryGetValue(item.currency, out var total);
            totals[item.currency] = total + item.price.Value;
        }
        var receipts = BuildReceipts(filter.location, all);
        // A null receipt list means reading failed; the count becomes 0 and the response reports
        // receipts as unavailable and returns a null total.
        int count = receipts == null ? 0 : receipts.Count;
        if (mode == Messages.Ia()) {
            int receiptStart = PageStart(GetInt(request, Messages.K(), 0), count);
            return new PaymentSummary<Dictionary<string, decimal>, bool, int, int, PaymentRecord[], int?>(
                totals,
                receipts != null,
                receiptStart,
                count,
                receipts == null ? new PaymentRecord[0] : receipts.Skip(receiptStart).Take(50).ToArray(),
                receipts != null ? count : (int?)null);
        }
        // Default mode: a history page plus every plate seen in written registrations.
        var ordered = all.OrderByDescending(log => ParseDateOr(log.time, DateTimeOffset.MinValue)).ThenByDescending(log => log.plate, StringComparer.Ordinal).ToList();
        // Case-insensitive, so plates differing only in case are listed once, in the form seen
        // first in newest-first order.
        var plates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var log in ordered.Where(log => IsPlateRegistration(log))) {
            foreach (var item in new[] { log.plate, GetString(AsDictionary(log.before), Messages.bC()), GetNewPlate(log) }) {
                if (!string.IsNullOrWhiteSpace(item))
                    plates.Add(item.Trim());
            }
        }
        int skip = PageStart(GetInt(request, Messages.K(), 0), all.Count);
        var rows = ordered.Skip(skip).Take(50).Select(filter.ResolvePrevious).ToArray();
        return new PaymentBatch<object[], int, int, string[], Dictionary<string, decimal>, int?>(
            rows,
            skip,
            all.Count,
            plates.OrderBy(item => item, StringComparer.Ordinal).ToArray(),
            totals,
            receipts != null ? count : (int?)null);
    }
    /// <summary>
    /// Snaps the requested offset down to a 50-row boundary and clamps it to the last page:
    /// requested 120 with 75 rows gives min(2, 1)*50 = 50; with 0 rows, (0-1)/50 truncates to 0, so
    /// the start is 0.
    /// </summary>
    private static int PageStart(int requested, int count) {
        return Math.Max(0, Math.Min(requested / 50, (count - 1) / 50)) * 50;
    }
    /// <summary>
    /// Parses with the current culture and returns the fallback on failure.
    /// </summary>
    private static DateTimeOffset ParseDateOr(string value, DateTimeOffset fallback) {
        DateTimeOffset parsed; return DateTimeOffset.TryParse(value, out parsed) ? parsed : fallback;
    }
    /// <summary>
    /// Takes the new plate from the after snapshot's Messages.bC() field, falling back to its
    /// Messages.Bj() field.
    /// </summary>
    private static string GetNewPlate(ParkingEvent log) {
        Dictionary<string, object> after = AsDictionary(log.after);
        string plate = GetString(after, Messages.bC());
        return plate != Messages.B() ? plate : GetString(after, Messages.Bj());
    }
    /// <summary>
    /// Builds one history row; the previous owner falls back from the log to the before snapshot's
    /// Messages.Em() and then Messages.EL() fields, and the previous phone falls back to its
    /// Messages.EI() field.
    /// </summary>
    private static object ToEventRow(ParkingEvent log, LocationResolver locations) {
        Dictionary<string, object> before = AsDictionary(log.before);
        string previousPlate = GetString(before, Messages.bC());
        string previousName = log.previousOwnerName;
        if (previousName == Messages.B())
            previousName = GetString(before, Messages.Em());
        if (previousName == Messages.B())
            previousName = GetString(before, Messages.EL());
        return new AuditEvent<string, string, string, string, string, string, decimal?, string, string, string, string, string, string, string, string, string, string, string>(
            log.time, log.action, log.status, log.camera, log.actor, log.plate, log.price, log.currency,
            previousPlate, GetNewPlate(log), previousName, log.ownerName,
            log.previousPhoneNumber == Messages.B() ? GetString(before, Messages.EI()) : log.previousPhoneNumber,
            log.phoneNumber, log.list, log.targetList,
            locations.ResolveName(log.previousRegistrationLocation), locations.ResolveName(log.registrationLocation));
    }
    /// <summary>
    /// Summarizes stored rows per plate, oldest first; any exception yields null, which callers
    /// treat as receipts being unavailable.
    /// </summary>
    private List<PaymentRecord> BuildReceipts(string location, List<ParkingEvent> logs) {
        try {
            var builder = new ReceiptBuilder();
            builder.receipts = BuildReceiptIndex(logs).current;
            // For each plate, matched case-insensitively, the earliest priced event time is chosen
            // by comparing the time strings as text, not as parsed dates.
            builder.originalDates = logs.Where(log => log.price != null).GroupBy(log => log.plate, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.Min(item => item.time), StringComparer.OrdinalIgnoreCase);
            return ReadRows(location).GroupBy(record => record.plate, StringComparer.OrdinalIgnoreCase).Select(builder.Summarize).OrderBy(receipt => ParseDateOr(receipt.registeredAt, DateTimeOffset.MinValue)).ThenBy(receipt => receipt.plate, StringComparer.OrdinalIgnoreCase).ToList();
        } catch (Exception) {
            return null;
        }
    }
    /// <summary>
    /// Maps each normalized plate to the trimmed spelling of its first row; later duplicates are
    /// ignored, and any failure returns null.
    /// </summary>
    private Dictionary<string, string> BuildPlateLookup(string location) {
        try {
            var lookup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var receipt in ReadRows(location)) {
                string key = TrimUpperPlate(receipt.plate);
                if (!lookup.ContainsKey(key)) lookup.Add(key, receipt.plate.Trim());
            }
            return lookup;
        } catch (Exception) {
            return null;
        }
    }
    /// <summary>
    /// Trims and upper-cases with invariant rules, so " ab1 " and "AB1" share a key.
    /// </summary>
    private static string TrimUpperPlate(string plate) {
        string trimmed = plate.Trim();
        return new string(trimmed.Select(char.ToUpperInvariant).ToArray());
    }
    /// <summary>
    /// Requires a non-blank Messages.Id() value and rethrows any failure as ApiException with the
    /// same message.
    /// </summary>
    private void RestoreFromRequest(Dictionary<string, string> config) {
        string data;
        if (!config.TryGetValue(Messages.Id(), out data) || string.IsNullOrWhiteSpace(data))
            throw new global::CameraArchive.ApiException(Messages.IE());
        try { ApplyRegistrationChange(data, false); } catch (Exception ex) { throw new global::CameraArchive.ApiException(ex.Message); }
    }
    public static JavaScriptSerializer CreateSerializer() {
        // Lifts the serializer's default length limit and allows nesting up to 100 levels.
        return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
    }
    /// <summary>
    /// A missing key yields Messages.B(); present values go through Convert.ToString.
    /// </summary>
    internal static string GetString(Dictionary<string, object> values, string key) {
        return !values.ContainsKey(key) ? Messages.B() : Convert.ToString(values[key]);
    }
    /// <summary>
    /// Unparseable or missing values return the fallback; parsing uses the current culture.
    /// </summary>
    internal static int GetInt(Dictionary<string, object> values, string key, int fallback) {
        int number;
        return !int.TryParse(GetString(values, key), out number) ? fallback : number;
    }
    /// <summary>
    /// Maps the URL-safe alphabet back to standard Base64 and restores padding: length 6 gets
    /// (4-2)%4 = 2 '=' characters, and length 8 gets none.
    /// </summary>
    private static byte[] DecodeBase64Url(string value) {
        value = value.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(value + new string('=', (4 - value.Length % 4) % 4));
    }
    /// <summary>
    /// Rejects anything that is not in the short license form, then checks it against the file in
    /// dataDir; readOnly is passed through unchanged.
    /// </summary>
    public object ApplyRegistrationChange(string license, bool readOnly = false) {
        if (!BraranixShortLicense.IsShort(license)) throw new Exception(Messages.Ie());
        return BraranixShortLicense.Check(license, Messages.IF(), Path.Combine(dataDir, Messages.If()), readOnly);
    }
}
}
