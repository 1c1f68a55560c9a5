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
    private object CreateRegistration(DeviceConfig device, Dictionary<string, object> config, string reader) {
        string plate = GetString(config, Messages.cc());
        string phone = GetString(config, Messages.DS());
        string name = GetString(config, Messages.dU());
        ResolveListKey(plate);
        StorageModels.VisitorRecord active = FindRecord(device, plate, phone, name);
        VehicleRecord info;
        string previousLocation;
        string location = Messages.B();
        // Known visitor: current name, phone and location come from the parked-vehicle entry keyed
        // by device id and the record's plate, and location keeps the Messages.B() value.
        if (active != null) {
            CameraInfo vehicle = ParkedVehicles()[BuildPlateKey(device.id, active.plate)];
            info = new VehicleRecord { plate = active.plate, name = vehicle.name, phone = vehicle.phone, registrationLocation = vehicle.location, start = active.start, end = active.end };
            previousLocation = ToRawRecord(device, active, vehicle);
        } else {
            // New visitor: phones with the Messages.gg() prefix are refused before any details are
            // fetched.
            if (phone.StartsWith(Messages.gg(), StringComparison.Ordinal))
                throw new Exception(Messages.gy());
            Dictionary<string, object> details = FetchRecordDetails(device, plate, phone, name);
            info = ParseParkingRecord(ToStringDictionary(details), plate);
            // The fetched registration is applied before the change is checked, so the stored
            // state is updated even if the echo check below throws.
            ApplyRegistrations(device, new List<VehicleRecord> { info });
            previousLocation = ComputeHash(details);
            location = GetString(details, Messages.dW());
        }
        // Both the echoed previous-state value and the Messages.aC() confirmation flag must match,
        // otherwise nothing is submitted.
        if (previousLocation != GetString(config, Messages.DV()) || GetString(config, Messages.aC()) != Messages.Cz())
            throw new Exception(Messages.gh());
        // BuildOwnerChange decides which fields really changed; unchanged owner or phone fields
        // fall back to the current values instead of the submitted text.
        ChangeOptions payment = BuildOwnerChange(info, config);
        var record = new Dictionary<string, object> {
            { Messages.aZ(), device.id },
            { Messages.cc(), plate },
            { Messages.dV(), plate },
            { Messages.DS(), phone },
            { Messages.dU(), name },
            { Messages.DV(), previousLocation },
            { Messages.aC(), Messages.Cz() },
            { Messages.Bj(), GetString(config, Messages.Bj()).Trim() },
            { Messages.z(), payment.ownerChanged ? GetString(config, "ownerName").Trim() : info.name ?? Messages.B() },
            { Messages.DT(), payment.phoneChanged ? GetString(config, "ownerPhone").Trim() : info.phone ?? Messages.B() },
            { Messages.dn(), info.registrationLocation },
            { Messages.dv(), location },
            { Messages.bs(), info.start ?? Messages.B() },
            { Messages.bT(), info.end ?? Messages.B() },
        };
        // These two optional fields are copied only when the caller sent them, so absent keys stay
        // absent in the submitted record.
        if (config.ContainsKey(Messages.Gn()))
            record[Messages.Gn()] = config[Messages.Gn()];
        if (config.ContainsKey(Messages.GN()))
            record[Messages.GN()] = config[Messages.GN()];
        return SubmitRecord(device, record, reader, false, false, payment);
    }
    /// <summary>
    /// Copies change and payment details onto an event log; a null payment leaves the log
    /// untouched.
    /// </summary>
    private static void ApplyPayment(ParkingEvent log, ChangeOptions payment) {
        if (payment == null)
            return;
        log.registrationLocation = payment.location;
        log.previousRegistrationLocation = payment.location;
        log.previousOwnerName = payment.previousName;
        log.previousPhoneNumber = payment.previousPhone;
        log.price = payment.payment;
        log.currency = payment.currency;
        // The extra-payment flag is true only when a payment amount is present.
        log.additionalIdPayment = payment.payment != null;
    }

    /// <summary>
    /// Loads the stored ranges, or an empty list when the file does not exist yet; stored data is
    /// re-validated but not checked for overlap.
    /// </summary>
    private List<FolderRange> ComputeRowsHash(List<FolderEntry> vehicles) {
        string path = Path.Combine(dataDir, Messages.V());
        if (!FileProtection.EncryptedFileExists(path))
            return new List<FolderRange>();
        return ParseIdRanges(FileProtection.ReadEncryptedFile(path), vehicles, false);
    }

    /// <summary>
    /// Validates every range and the id budgets, throwing on the first bad one; a null
    /// deserialization result is also an error.
    /// </summary>
    private static List<FolderRange> ParseIdRanges(string json, List<FolderEntry> vehicles, bool checkOverlap = true) {
        var ranges = CreateSerializer().Deserialize<List<FolderRange>>(json);
        if (ranges == null)
            throw new Exception(Messages.hU());
        var folders = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        var assigned = new Dictionary<string, int>(StringComparer.Ordinal);
        var vehicleByKey = vehicles.ToDictionary(vehicle => vehicle.key, StringComparer.Ordinal);
        int totalIds = 0;
        foreach (var range in ranges) {
            // Each range must name a known folder, use short control-free prefix and suffix text
            // with no leading or trailing padding on the outer edges, and keep 0 <= start <= end
            // <= 999999 and width 1..6. Its longest formatted id, joined to the folder key or
            // name, must fit in 160 characters.
            if (range == null || range.folder == null || !vehicleByKey.TryGetValue(range.folder, out var vehicle) ||
                !IsSafeText(range.prefix) || !IsSafeText(range.suffix) ||
                range.prefix != range.prefix.TrimStart() || range.suffix != range.suffix.TrimEnd() ||
                range.start < 0 || range.end < range.start || range.end > 999999 ||
                range.width < 1 || range.width > 6 ||
                JoinKey(range.folder, FormatId(range, range.end)).Length > 160 ||
                JoinKey(vehicle.name, FormatId(range, range.end)).Length > 160)
                throw new Exception(Messages.hu());
            // Range 10..19 gives 10 ids; end is at most 999999, so this cannot overflow.
            int rangeIds = range.end - range.start + 1;
            assigned.TryGetValue(range.folder, out var folderIds);
            // The limits are compared by subtraction so adding to the running counts cannot
            // overflow; deleted folders count against their own folder limit but not the overall
            // MaxParkingIds total.
            if (rangeIds > MaxParkingIdsPerFolder - folderIds ||
                (!vehicle.deleted && rangeIds > MaxParkingIds - totalIds))
                throw new Exception(Messages.hV());
            // Overlap is checked per folder on normalized formatted ids, so two ranges that
            // produce the same id after normalization are rejected even if their numbers differ.
            if (checkOverlap) {
                if (!folders.TryGetValue(range.folder, out var plates))
                    folders[range.folder] = plates = new HashSet<string>(StringComparer.Ordinal);
                for (int id = range.start; id <= range.end; id++) {
                    if (!plates.Add(NormalizeForComparison(FormatId(range, id))))
                        throw new Exception(Messages.hv());
                }
            }
            assigned[range.folder] = folderIds + rangeIds;
            if (!vehicle.deleted)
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
    private static string JoinKey(string folder, string plate) {
        return folder + Messages.hO() + plate;
    }
    /// <summary>
    /// Returns the ranges, projected with a folder-key lookup, together with the names of active
    /// folders and the keys and names of deleted folders.
    /// </summary>
    private static object BuildFolderIndex(List<FolderEntry> vehicles, List<FolderRange> ranges) {
        var projector = new FolderRangeProjector();
        projector.byKey = vehicles.ToDictionary(vehicle => vehicle.key, StringComparer.Ordinal);
        var adjusted = ranges.Select(projector.Project).ToList();
        var deleted = vehicles.Where(vehicle => vehicle.deleted).ToArray();
        return new FolderRanges<IEnumerable<string>, Dictionary<string, string>, List<FolderRangeQuery<string, string, bool, string, string, int, int, int>>>(
            vehicles.Where(IsActiveFolder2).Select(FolderNameOf),
            deleted.ToDictionary(vehicle => vehicle.key, vehicle => vehicle.name, StringComparer.Ordinal),
            adjusted);
    }
    /// <summary>
    /// Appends one range to a folder and persists it; the new list is fully validated with overlap
    /// checks before it is written, so a rejected range never reaches the file.
    /// </summary>
    private object AddIdRange(Dictionary<string, object> config) {
        var vehicles = LoadFolders();
        FolderEntry vehicle = FindFolder(vehicles, GetString(config, Messages.gb()), GetString(config, Messages.GO()), false) ?? throw new Exception(Messages.hX());
        string start = GetString(config, Messages.bs()).Trim(), end = GetString(config, Messages.bT()).Trim();
        // Both bounds must match the Messages.hx() pattern before int.Parse is reached.
        if (!Regex.IsMatch(start, Messages.hx()) || !Regex.IsMatch(end, Messages.hx()))
            throw new Exception(Messages.hY());
        List<FolderRange> ranges = ComputeRowsHash(vehicles);
        // The width is the longer of the two bounds when that bound starts with Messages.Gi(),
        // otherwise 1.
        ranges.Add(new FolderRange { folder = vehicle.key, prefix = GetString(config, Messages.hy()).TrimStart(), suffix = GetString(config, Messages.hZ()).TrimEnd(), start = int.Parse(start, CultureInfo.InvariantCulture), end = int.Parse(end, CultureInfo.InvariantCulture), width = Math.Max(start.StartsWith(Messages.Gi(), StringComparison.Ordinal) ? start.Length : 1, end.StartsWith(Messages.Gi(), StringComparison.Ordinal) ? end.Length : 1) });
        string json = CreateSerializer().Serialize(ranges);
        ParseIdRanges(json, vehicles);
        FileProtection.WriteEncryptedFile(Path.Combine(dataDir, Messages.V()), json);
        return BuildFolderIndex(vehicles, ranges);
    }
    /// <summary>
    /// Looks up an active folder by name and reports whether the plate is one of its range ids; an
    /// unknown folder gives false.
    /// </summary>
    private bool HasFolderId(string folder, string plate) {
        var match = new ActiveFolderByName();
        match.folder = folder;
        var vehicles = LoadFolders();
        var vehicle = vehicles.Find(match.Matches);
        return vehicle != null && IsIdInFolder(ComputeRowsHash(vehicles), vehicle.key, plate);
    }
    /// <summary>
    /// Only ranges whose folder key matches exactly are considered; a null or empty folder never
    /// matches.
    /// </summary>
    private static bool IsIdInFolder(List<FolderRange> ranges, string folder, string plate) {
        return !string.IsNullOrEmpty(folder) && MatchesAnyRange(ranges.Where(range => range.folder == folder), plate);
    }
    /// <summary>
    /// A plate matches when it carries the range's prefix and suffix with something between them.
    /// The middle must be plain digits within start..end, and re-formatting that number must
    /// reproduce the plate exactly, so differently padded numbers are rejected.
    /// </summary>
    private static bool MatchesAnyRange(IEnumerable<FolderRange> ranges, string plate) {
        if (string.IsNullOrEmpty(plate))
            return false;
        foreach (var range in ranges) {
            string prefix = range.prefix, suffix = range.suffix;
            if (plate.Length <= prefix.Length + suffix.Length || !plate.StartsWith(prefix, StringComparison.Ordinal) || !plate.EndsWith(suffix, StringComparison.Ordinal))
                continue;
            string number = plate.Substring(prefix.Length, plate.Length - prefix.Length - suffix.Length);
            // NumberStyles.None accepts digits only, so signs, spaces and separators fail the
            // parse.
            if (int.TryParse(number, NumberStyles.None, CultureInfo.InvariantCulture, out var id) && id >= range.start && id <= range.end && FormatId(range, id) == plate)
                return true;
        }
        return false;
    }
    /// <summary>
    /// Rewrites the request's location to the key-based folder form; returns false when the request
    /// names no folder.
    /// </summary>
    private bool TryUpdateLocation(Dictionary<string, object> config) {
        string location = ResolveFolderKey(config, false);
        if (location == null)
            return false;
        config[Messages.dn()] = location;
        return true;
    }
    /// <summary>
    /// Resolves the folder named by the suffix field, optionally joined with an id from the prefix
    /// field. The request's location must equal either the key form or the name form, and any id
    /// must lie in the folder's ranges.
    /// </summary>
    private string ResolveFolderKey(Dictionary<string, object> config, bool allowGeneral) {
        string prefix = GetString(config, Messages.hP()), suffix = GetString(config, Messages.ho());
        if (prefix == Messages.B() && suffix == Messages.B())
            return null;
        var vehicles = LoadFolders();
        var vehicle = FindFolder(vehicles, suffix, GetString(config, Messages.GO()), allowGeneral);
        string folder = vehicle == null ? Messages.B() : prefix == Messages.B() ? vehicle.key : JoinKey(vehicle.key, prefix);
        string plate = prefix == Messages.B() ? suffix : JoinKey(suffix, prefix);
        string location = GetString(config, Messages.dn());
        // A missing folder, a location matching neither form, or an id outside the folder's ranges
        // all throw the same error.
        if (vehicle == null || (location != folder && location != plate || prefix != Messages.B() && !IsIdInFolder(ComputeRowsHash(vehicles), vehicle.key, prefix)))
            throw new Exception(Messages.hz());
        return folder;
    }
    /// <summary>
    /// Answers history, payment and receipt queries for one folder id; the folder id must lie in
    /// the folder's ranges and the mode must be one of four values.
    /// </summary>
    private object QueryEvents(Dictionary<string, object> config) {
        var settings = new LocationFilter();
        var vehicles = LoadFolders();
        var vehicle = FindFolder(vehicles, GetString(config, Messages.gb()), GetString(config, Messages.GO()), true);
        string id = GetString(config, Messages.aZ());
        if (vehicle == null || !IsIdInFolder(ComputeRowsHash(vehicles), vehicle.key, id))
            throw new Exception(Messages.hz());
        settings.location = JoinKey(vehicle.key, id);
        settings.locations = new LocationResolver(vehicles, null);
        string mode = GetString(config, Messages.IA());
        if (mode != Messages.B() && mode != Messages.Ia() && mode != Messages.IB() && mode != Messages.Ib())
            throw new Exception(Messages.IC());
        bool licenseQuery = GetString(config, Messages.Ic()) == Messages.Cz();
        // The Messages.Ic() full-list flag is allowed only in the two action modes.
        if (licenseQuery && mode != Messages.IB() && mode != Messages.Ib())
            throw new Exception(Messages.IC());
        // Every mode starts from the latest receipts restricted to this folder-and-id location.
        List<ParkingEvent> all = LoadLatestReceipts().Values.Where(settings.Matches).ToList();
        if (mode == Messages.IB() || mode == Messages.Ib()) {
            var actions = new ActionFilter();
            actions.Parent = settings;
            actions.action = mode == Messages.IB() ? Messages.Cp() : Messages.CQ();
            // Newest first; times that fail to parse sort as DateTimeOffset.MinValue and end up
            // last, and ties fall back to plate in descending ordinal order.
            var selected = all.Where(actions.Matches).OrderByDescending(log => ParseDateOr(log.time, DateTimeOffset.MinValue)).ThenByDescending(log => log.plate, StringComparer.Ordinal).ToList();
            // A full-list request returns every row from offset 0 but is refused once it exceeds
            // MaxParkingIds; otherwise a normal 50-row page is returned.
            if (licenseQuery && selected.Count > MaxParkingIds)
                throw new Exception(Messages.ID());
            int start = licenseQuery ? 0 : PageStart(GetInt(config, Messages.K(), 0), selected.Count);
            var page = selected.Skip(start).Take(licenseQuery ? selected.Count : 50);
            return new PageWindow<object[], int, int>(page.Select(settings.ResolveRegistration).ToArray(), start, selected.Count);
        }
        // Sums prices per currency over events that carry a price.
        var owners = new Dictionary<string, decimal>(StringComparer.Ordinal);
        foreach (var item in all.Where(log => log.price != null)) {
            owners.TryGetValue(item.currency, out var total);
            owners[item.currency] = total + item.price.Value;
        }
        var receipts = BuildReceipts(settings.location, all);
        // A null receipt list means reading failed; the count becomes 0 and the response reports
        // receipts as unavailable and returns a null total.
        int count = receipts == null ? 0 : receipts.Count;
        if (mode == Messages.Ia()) {
            int receiptStart = PageStart(GetInt(config, Messages.K(), 0), count);
            return new PaymentSummary<Dictionary<string, decimal>, bool, int, int, PaymentRecord[], int?>(
                owners,
                receipts != null,
                receiptStart,
                count,
                receipts == null ? new PaymentRecord[0] : receipts.Skip(receiptStart).Take(50).ToArray(),
                receipts != null ? count : (int?)null);
        }
        // Default mode: a history page plus every plate seen in written registrations.
        var owner = all.OrderByDescending(log => ParseDateOr(log.time, DateTimeOffset.MinValue)).ThenByDescending(log => log.plate, StringComparer.Ordinal).ToList();
        // Case-insensitive, so plates differing only in case are listed once, in the form seen
        // first in newest-first order.
        var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var log in owner.Where(log => IsPlateRegistration(log))) {
            foreach (var item in new[] { log.plate, GetString(AsDictionary(log.before), Messages.bC()), GetNewPlate(log) }) {
                if (!string.IsNullOrWhiteSpace(item))
                    known.Add(item.Trim());
            }
        }
        int skip = PageStart(GetInt(config, Messages.K(), 0), all.Count);
        var value = owner.Skip(skip).Take(50).Select(settings.ResolvePrevious).ToArray();
        return new PaymentBatch<object[], int, int, string[], Dictionary<string, decimal>, int?>(
            value,
            skip,
            all.Count,
            known.OrderBy(item => item, StringComparer.Ordinal).ToArray(),
            owners,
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
            var dates = new ReceiptBuilder();
            dates.receipts = BuildReceiptIndex(logs).current;
            // For each plate, matched case-insensitively, the earliest priced event time is chosen
            // by comparing the time strings as text, not as parsed dates.
            dates.originalDates = logs.Where(log => log.price != null).GroupBy(log => log.plate, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.Min(item => item.time), StringComparer.OrdinalIgnoreCase);
            return ReadRows(location).GroupBy(record => record.plate, StringComparer.OrdinalIgnoreCase).Select(dates.Summarize).OrderBy(receipt => ParseDateOr(receipt.registeredAt, DateTimeOffset.MinValue)).ThenBy(receipt => receipt.plate, StringComparer.OrdinalIgnoreCase).ToList();
        } catch (Exception) {
            return null;
        }
    }
    /// <summary>
    /// Maps each normalized plate to the trimmed spelling of its first row; later duplicates are
    /// ignored, and any failure returns null.
    /// </summary>
    private Dictionary<string, string> BuildPlateLookup(string folder) {
        try {
            var exact = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var receipt in ReadRows(folder)) {
                string key = NormalizePlate2(receipt.plate);
                if (!exact.ContainsKey(key)) exact.Add(key, receipt.plate.Trim());
            }
            return exact;
        } catch (Exception) {
            return null;
        }
    }
    /// <summary>
    /// Trims and upper-cases with invariant rules, so " ab1 " and "AB1" share a key.
    /// </summary>
    private static string NormalizePlate2(string plate) {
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
