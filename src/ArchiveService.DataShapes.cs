/*
 * Supplies the nested data shapes and small helpers that ArchiveService uses for backups, archive
 * queries, spreadsheet import jobs, capacity quotas and cloud state. The static one-line methods
 * each read one field or test one condition, so they can be passed to LINQ as selectors and
 * filters. RowBuffer collects fetched rows, drops repeats and charges each kept row to a
 * FetchProgressReporter, which throws once a count, text-size or elapsed-time limit is passed.
 * LocationResolver turns stored folder keys into display names. SnapshotWriter and SnapshotExport
 * turn an ExportHandle into an encrypted file or an encrypted backup payload.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Windows.Forms;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using NetSDKCS;
using Resources;

namespace CameraArchive
{
    internal partial class ArchiveService : IDisposable
    {
        /// <summary>
        /// Copies all six fields into a new issue. Every field is a string or a bool, so changing
        /// the copy never changes the given issue.
        /// </summary>
        private static ExcelJobIssue CloneIssue(ExcelJobIssue issue)
        {
            return new ExcelJobIssue
            {
                cameraId = issue.cameraId,
                camera = issue.camera,
                plate = issue.plate,
                reason = issue.reason,
                verifyCamera = issue.verifyCamera,
                outcome = issue.outcome
            };
        }

        /// <summary>
        /// Returns the stamp as a string, so any ordering by it compares text rather than dates.
        /// </summary>
        private static string GetUpdatedUtc(ExcelJob job)
        {
            return job.updatedUtc;
        }

        /// <summary>
        /// True for a null issue, a null reason or a reason longer than 4096 characters; a reason
        /// of exactly 4096 characters passes. Because issue == null is tested first, the member reads
        /// never run on a null issue.
        /// </summary>
        private static bool HasInvalidReason(ExcelJobIssue issue)
        {
            return issue == null || issue.reason == null || issue.reason.Length > 4096;
        }

        private static bool IsVerified(ExcelJobIssue issue)
        {
            return issue.verifyCamera;
        }

        private static string GetPlate(StorageModels.VisitorRecord record)
        {
            return record.plate;
        }

        /// <summary>
        /// This and ToGroupList below work on GroupBy results: one selects a group's key and the
        /// other turns a group into a list.
        /// </summary>
        private static string GroupKeyOf(IGrouping<string, StorageModels.VisitorRecord> group)
        {
            return group.Key;
        }

        private static List<StorageModels.VisitorRecord> ToGroupList(IGrouping<string, StorageModels.VisitorRecord> group)
        {
            return group.ToList();
        }

        /// <summary>
        /// Any with char.IsControl is true when at least one character is a control character such
        /// as a tab or newline. An empty string gives false, and a null value makes Any throw
        /// ArgumentNullException.
        /// </summary>
        private static bool HasControlCharacters(string value)
        {
            return value.Any(char.IsControl);
        }

        private static string GetCameraId(CameraInfo row)
        {
            return row.cameraId;
        }

        /// <summary>
        /// Joins list and plate with the Messages.ai() separator, so two visitor records get the
        /// same key only when both their list and their plate agree.
        /// </summary>
        private static string BuildKey(StorageModels.VisitorRecord record)
        {
            return record.list + Messages.ai() + record.plate;
        }

        /// <summary>
        /// True once the plan's expiry time has passed. Because expires is compared with
        /// DateTime.UtcNow, it has to hold a UTC time for the test to give the right answer.
        /// </summary>
        private static bool IsExpiredPlan(KeyValuePair<string, ExcelPlan> entry)
        {
            return entry.Value.expires < DateTime.UtcNow;
        }

        private static string GetCacheKey(KeyValuePair<string, ExcelPlan> entry)
        {
            return entry.Key;
        }

        /// <summary>
        /// Reads name directly off the FindCameraById result for the row's cameraId;
        /// ResolveCameraName below does exactly the same.
        /// </summary>
        private string FindCameraName(CameraInfo row)
        {
            return this.FindCameraById(row.cameraId).name;
        }

        private static string CameraIdOf(CameraInfo row)
        {
            return row.cameraId;
        }

        /// <summary>
        /// True when ValidatePlate returns anything other than Messages.B() for this row.
        /// </summary>
        private bool HasInvalidPlate(CameraInfo row)
        {
            return this.ValidatePlate(row) != Messages.B();
        }

        private string ResolveCameraName(CameraInfo row)
        {
            return this.FindCameraById(row.cameraId).name;
        }

        /// <summary>
        /// A job counts as running while its state still equals Messages.lb(). ExcelJob uses that
        /// same value as its initial state, so a freshly built job passes this test.
        /// </summary>
        private static bool IsRunning(ExcelJob job)
        {
            return job.state == Messages.lb();
        }

        /// <summary>
        /// Holds eight names taken from Messages. The array reference is readonly and can't be
        /// replaced, but its elements could still be changed.
        /// </summary>
        private static readonly string[] AppBackupFiles = new[] {
            Messages.R(), Messages.x(), Messages.LQ(), Messages.LV(), Messages.gU(),
            Messages.lA(), Messages.u(), Messages.V()
        };

        /// <summary>
        /// Path.Combine joins the two Messages values once, when the class is first used.
        /// </summary>
        private static readonly string ProfileAccountFile = Path.Combine(Messages.Iw(), Messages.IX());

        /// <summary>
        /// Shape of a plain backup document: format 2, a creation stamp, the user accounts, a map
        /// from file name to content, and the camera data batches. FileNameFilter checks names
        /// against this files map.
        /// </summary>
        internal sealed class BackupArchive
        {
            public string product = Messages.T();
            public string kind = Messages.v();
            public List<UserAccount> users;
            public string createdUtc = Messages.B();
            public int format = 2;
            public Dictionary<string, string> files = new Dictionary<string, string>();
            public List<StorageModels.CaptureBatch> cameraData = new List<StorageModels.CaptureBatch>();
        }

        /// <summary>
        /// Shape of the encrypted form of a backup: format 1, with salt, iv, data and mac held as
        /// strings, and an iterations count that defaults to 100000.
        /// </summary>
        internal sealed class EncryptedBackup
        {
            public string product = Messages.T();
            public string kind = Messages.t();
            public int format = 1;
            public string salt;
            public int iterations = 100000;
            public string iv;
            public string data;
            public string mac;
        }

        /// <summary>
        /// One file captured for export: its plain text or raw bytes, flags marking sealed, camera
        /// and encoded-history files, and the history lines with the length and tick values kept
        /// beside them. PartReader reads historyEncoded to decide whether a history line must be
        /// decrypted.
        /// </summary>
        private sealed class FilePart
        {
            internal string plain;
            internal string historyPath;
            internal byte[] bytes;
            internal bool sealedFile;
            internal bool historyEncoded;
            internal bool camera;
            internal string[] history;
            internal long historyLength;
            internal long historyTicks;
            internal long historyCreated;
        }

        /// <summary>
        /// A snapshot taken for export or for a local write. SnapshotWriter compares its revision
        /// with the last written revision and skips a snapshot that is not newer.
        /// </summary>
        private sealed class ExportHandle
        {
            internal long revision;
            internal long archiveEpoch;
            internal long capturedCharacters;
            internal string text;
            internal string createdUtc;
            internal string portableCameras;
            internal string users;
            internal Dictionary<string, FilePart> files = new Dictionary<string, FilePart>();
            internal List<FilePart> cameraData = new List<FilePart>();
            internal DeviceConfig[] cameraConfiguration;
            internal HashSet<string> cameraIds;
        }

        private sealed class CachedCameraJson
        {
            internal long length;
            internal long ticks;
            internal string text;
        }

        private sealed class ArchiveSnapshot
        {
            internal string physical;
            internal string text;
            internal long length;
            internal long ticks;
            internal long created;
        }

        /// <summary>
        /// A handle whose Dispose clears archiveNativePaused on the ArchiveService it was given.
        /// </summary>
        private sealed class ArchiveLease : IDisposable
        {
            private ArchiveService owner;

            internal ArchiveLease(ArchiveService owner)
            {
                this.owner = owner;
            }

            public void Dispose()
            {
                // Interlocked.Exchange hands the owner to one Dispose call only and leaves null
                // behind. A second or concurrent Dispose then returns at once, so the flag is
                // cleared at most once per lease.
                ArchiveService current = Interlocked.Exchange(ref owner, null);
                if (current == null)
                {
                    return;
                }

                // The flag is changed under archiveNativeLeaseGate, so code that reads or sets it
                // under the same lock sees a consistent value.
                lock (current.archiveNativeLeaseGate)
                {
                    current.archiveNativePaused = false;
                }
            }
        }

        private sealed class ArchiveDay
        {
            public string date = Messages.B();
            public string status = Messages.Ba();
            public string checkedAt = Messages.B();
        }

        /// <summary>
        /// Tracks one month check for one camera. It keeps separate started, running and complete
        /// flags for the camera-side pass and the local pass, plus a localEpoch, timing stamps, an
        /// error text and a per-day status array.
        /// </summary>
        private sealed class ArchiveAvailabilityJob
        {
            internal string key, id, cameraId, identity, month, plate;
            internal DeviceConfig camera;
            internal int year, monthNumber;
            internal bool started, running, complete, cancelled;
            internal bool localStarted, localRunning, localComplete, stale;
            internal long localEpoch;
            internal DateTime startedUtc, finishedUtc, createdUtc = DateTime.UtcNow;
            internal string error = Messages.B();
            internal ArchiveDay[] days;
        }

        private sealed class ArchiveWindow
        {
            public string start = Messages.B(), end = Messages.B(), checkedUtc = Messages.B();
            public List<string> shards = new List<string>();
        }

        private sealed class ArchiveDocument
        {
            public string product = Messages.T(), kind = Messages.B(), cameraId = Messages.B(), identity = Messages.B(),
                source = Messages.B(), plate = Messages.B(), bucket = Messages.B(), cameraClock = Messages.B(), clockCheckedUtc = Messages.B();
            public int format = 1;
            public List<ArchiveWindow> windows = new List<ArchiveWindow>();
            public List<Dictionary<string, string>> rows = new List<Dictionary<string, string>>();
        }

        private sealed class CameraRangeResult
        {
            internal DateTime? clock;
            internal List<ArchiveDocument> indexes = new List<ArchiveDocument>();
            internal List<KeyValuePair<DateTime, DateTime>> coverage = new List<KeyValuePair<DateTime, DateTime>>();
            internal List<Dictionary<string, string>> rows = new List<Dictionary<string, string>>();
            internal DateTime loadedUtc = DateTime.UtcNow;
        }

        private sealed class CacheFile
        {
            internal long length;
            internal long ticks;
            internal long created;
            internal int bytes;
            internal ArchiveDocument document;
        }

        private sealed class FetchResult
        {
            internal List<Dictionary<string, string>> rows;
            internal int storedRecords, fetchedRanges;
            internal bool storedOnly, mutableRange;
            internal string storage = Messages.bO(), warning = Messages.B();
            internal bool coverageComplete = true;
        }

        /// <summary>
        /// Gathers rows from one or more fetches, keeps each id only as many times as allowed, and
        /// hands the rows back in time order.
        /// </summary>
        private sealed class RowBuffer
        {
            internal void AddRows(IEnumerable<Dictionary<string, string>> source)
            {
                // Counts how often each id starting with Messages.bD() appears within this call
                // only. Every other id always gets occurrence 1.
                Dictionary<string, int> dynamicOccurrences = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (Dictionary<string, string> record in source)
                {
                    string id = BuildRowKey(record);
                    int occurrence = 1;
                    if (id.StartsWith(Messages.bD(), StringComparison.Ordinal))
                    {
                        // TryGetValue leaves occurrence at 0 when the id is new in this call. The
                        // first sighting therefore becomes 1, the second 2, and so on.
                        dynamicOccurrences.TryGetValue(id, out occurrence);
                        dynamicOccurrences[id] = ++occurrence;
                    }
                    int previous;
                    // A row is kept if its id was never kept before, or if this is a later
                    // occurrence than any kept so far. Example: a prefixed id X appears twice in a
                    // first call; occurrences 1 and 2 are both kept and seen[X] becomes 2. If a
                    // second call then holds X three times, only the third copy is kept. An
                    // unprefixed id is kept once across all calls.
                    if (!seen.TryGetValue(id, out previous) || previous < occurrence)
                    {
                        // The budget is charged before the row is stored, so a row that breaks the
                        // count or size limit throws ArchiveException and is never added.
                        // rows.Count + 1 is the retained count including this row.
                        budget.ChargeRow(record, rows.Count + 1);
                        seen[id] = occurrence;
                        // Stores a new dictionary built from the record, so later changes to the
                        // caller's dictionary don't alter the buffered row.
                        rows.Add(new Dictionary<string, string>(record));
                    }
                }
            }

            internal List<Dictionary<string, string>> GetOrderedRows()
            {
                // Orders rows by the date read from the Messages.Bc() field, then by id with
                // ordinal comparison, so rows with equal times still come out in a fixed order.
                // DateTime.Parse throws FormatException when that value is not a date.
                return rows.OrderBy(r => DateTime.Parse(FirstNonEmpty(r, new[] { Messages.Bc() })))
                    .ThenBy(r => BuildRowKey(r), StringComparer.Ordinal).ToList();
            }
            private readonly Dictionary<string, int> seen = new Dictionary<string, int>(StringComparer.Ordinal);
            private readonly List<Dictionary<string, string>> rows = new List<Dictionary<string, string>>();
            /// <summary>
            /// Built with complete set to true and no callback, so every row is checked against the
            /// limits and no progress is reported.
            /// </summary>
            private readonly FetchProgressReporter budget = new FetchProgressReporter(true, null);
        }

        /// <summary>
        /// Holds the state of one range fetch: the camera, time bounds, progress counters, cached
        /// and local-pass flags, the rows with their hash, and replacement details. createdUtc and
        /// lastUsedUtc both start at construction time.
        /// </summary>
        private sealed class ArchiveSnapshotJob
        {
            internal string id, key, identity, source, plate;
            internal DeviceConfig camera;
            internal DateTime start, end, startedUtc, finishedUtc;
            internal bool started, running, complete, cancelled, refresh, storedOnly, mutableRange,
                         cachedReady, coldCache, localStarted, localRunning, localComplete;
            internal bool isReplacement, coverageComplete = true;
            internal int scanned, matched, storedRecords, fetchedRanges;
            internal long localEpoch;
            internal List<Dictionary<string, string>> rows;
            internal CameraRangeResult preparedLocal;
            internal string error = Messages.B(), rowsHash = Messages.B(), loadingStage = Messages.ta(),
                         archiveStorage = Messages.B(), storageWarning = Messages.B(),
                         replacementId = Messages.B();
            internal DateTime createdUtc = DateTime.UtcNow;
            internal DateTime lastUsedUtc = DateTime.UtcNow;
        }

        private sealed class ArchiveException : Exception
        {
            internal ArchiveException(string message) : base(message) { }
        }

        /// <summary>
        /// Enforces three limits on a fetch: the number of retained rows, the approximate text
        /// size, and the total time since construction. When complete is false, both methods return
        /// without checking anything.
        /// </summary>
        private sealed class FetchProgressReporter
        {
            private readonly bool complete;
            private readonly Action<int, int> progress;
            private readonly DateTime began = DateTime.UtcNow;
            private long textBytes;

            internal FetchProgressReporter(bool complete, Action<int, int> progress)
            {
                this.complete = complete;
                this.progress = progress;
            }

            internal void ChargeRow(Dictionary<string, string> record, int retainedDocuments)
            {
                if (!complete)
                {
                    return;
                }
                // The count passed in already includes the row being charged, so exactly
                // MaxParkingIds rows are allowed and one more throws.
                if (retainedDocuments > MaxParkingIds)
                {
                    throw new ArchiveException(Messages.tB());
                }
                foreach (KeyValuePair<string, string> field in record)
                {
                    // Each field adds the UTF-8 byte counts of its key and value, plus 64; a null
                    // value is counted as Messages.B(). Example: key "plate" (5 bytes) with value
                    // "AB123" (5 bytes) adds 5 + 5 + 64 = 74.
                    textBytes += Encoding.UTF8.GetByteCount(field.Key) + Encoding.UTF8.GetByteCount(field.Value ?? Messages.B()) + 64;
                }
                // The running total never resets, so the 33554432-byte (32 MiB) cap covers every
                // row charged to this reporter.
                if (textBytes > 33554432L) { throw new ArchiveException(Messages.tb()); }
            }

            internal void ReportProgress(int scanned, int matching)
            {
                if (!complete)
                {
                    return;
                }
                // The five-minute limit is measured from construction, not from the last call. A
                // long fetch therefore fails here even while it keeps reporting progress.
                if (DateTime.UtcNow - began > TimeSpan.FromMinutes(5)) { throw new ArchiveException(Messages.br()); }
                // The callback runs only after the time check has passed, and only when one was
                // supplied.
                if (progress != null) { progress(scanned, matching); }
            }
        }

        private sealed class QueryResult
        {
            internal List<Dictionary<string, string>> records;
            internal int? total;
            internal string source;
        }

        private sealed class BackupPlan
        {
            public string actor;
            public string targetId;
            public string destinationVersion;
            public StorageModels.CaptureBatch source;
            public bool update;
            public DateTime expires;
        }

        /// <summary>
        /// An IOException that carries an extra Code string alongside its message.
        /// </summary>
        private class ApiException : IOException
        {
            public readonly string Code;
            public ApiException(string message, string code) : base(message) { Code = code; }
        }

        private class CloudOptions
        {
            public bool enabled;
            public string endpoint = Messages.B(), onlineState = Messages.B(), onlineExpires = Messages.B(), license = Messages.B(),
                         deviceId = Messages.B(), tenantId = Messages.B(), deviceKey = Messages.B(), publicUrl = Messages.B(), slug = Messages.B(),
                         lastContact = Messages.B(), lastError = Messages.B();
            public Dictionary<string,string> records = new Dictionary<string,string>();
            public Dictionary<string,string> receipts = new Dictionary<string,string>();
            public Dictionary<string, string> history = new Dictionary<string, string>();
            public string usersHash = Messages.B(), settingsHash = Messages.B();
        }

        private class CloudJournal
        {
            public Dictionary<string, object> command;
            public string id = Messages.B(), lease = Messages.B(), phase = Messages.B();
            public string state = Messages.B(), message = Messages.B();
        }

        private sealed class ReceiptIndex
        {
            public List<ParkingEvent> receipts = new List<ParkingEvent>();
            public Dictionary<string, ParkingEvent> current = new Dictionary<string, ParkingEvent>();
        }

        private sealed class ExcelImportCache
        {
            internal long length;
            internal long ticks;
            internal Dictionary<string, CameraInfo> rows;
        }

        private sealed class PreviewRoute
        {
            internal bool UseSdk;
            internal int failures;
            internal int httpChannel;
            internal DateTime probeAfter;
        }

        private sealed class DecodedFileEntry
        {
            internal long length, ticks;
            internal int characters;
            internal List<string> lines;
            internal List<ParkingEvent> entries;
            internal string snapshotJson;
            internal int snapshotLines;
        }

        private class ParkingEvent
        {
            public int schemaVersion;
            public bool localPhone, locationChanged, applicationOnly, paymentChanged, localOwner, importedTransfer, additionalIdPayment;
            public string id = Messages.B(), time = Messages.B(), actor = Messages.B(), action = Messages.B(), camera = Messages.B(),
                         cameraId = Messages.B(), plate = Messages.B(), list = Messages.B(), status = Messages.B(),
                         transferJobId = Messages.B(), currency = Messages.B(), registrationLocation = Messages.B(),
                         previousRegistrationLocation = Messages.B(), previousOwnerName = Messages.B(),
                         previousPhoneNumber = Messages.B(), ownerName = Messages.B(), phoneNumber = Messages.B(),
                         targetList = Messages.B(), originRegisteredAt = Messages.B(), note = Messages.B();
            public object before, after, preservedRecord;
            public decimal? price;
            /// <summary>
            /// MemberwiseClone makes a shallow copy. Strings, flags and the price are copied, but
            /// before, after and preservedRecord still point to the same objects as in the source
            /// event.
            /// </summary>
            public ParkingEvent Clone() { return (ParkingEvent)this.MemberwiseClone(); }
        }

        /// <summary>
        /// Maps folder keys to display names. When ranges are supplied, it also checks the id part
        /// of a location against that folder's ranges.
        /// </summary>
        private sealed class LocationResolver
        {
            private readonly Dictionary<string, string> names;
            private readonly ILookup<string, FolderRange> idRanges;

            internal LocationResolver(List<FolderEntry> folders, List<FolderRange> ranges = null)
            {
                // ToDictionary throws ArgumentException if two folders share a key. Keys are
                // matched case-sensitively because of the ordinal comparer.
                names = folders.ToDictionary(r => r.key, r => r.name, StringComparer.Ordinal);
                // Without ranges, idRanges stays null and ApplyLocation never sets parkingId.
                if (ranges != null) { idRanges = ranges.ToLookup(r => r.folder, StringComparer.Ordinal); }
            }

            /// <summary>
            /// Returns the display form of value and reports through folderKey which folder key
            /// matched, if any.
            /// </summary>
            private string ResolveLocation(string value, out string folderKey)
            {
                folderKey = Messages.B();
                if (string.IsNullOrEmpty(value)) { return value; }
                string exact;
                // A value that is itself a folder key resolves straight to that folder's name.
                if (names.TryGetValue(value, out exact)) { folderKey = value; return exact; }
                // Otherwise the text before the last separator is tried as a key. Example: if key
                // "k1" is named "North", then "k1" + separator + "12" becomes "North" + separator
                // + "12", with folderKey "k1". A separator at position 0, or an unknown prefix,
                // leaves value unchanged.
                int separator = value.LastIndexOf(Messages.hO(), StringComparison.Ordinal);
                if (separator <= 0 || !names.TryGetValue(value.Substring(0, separator), out exact)) { return value; }
                folderKey = value.Substring(0, separator);
                return exact + value.Substring(separator);
            }

            internal string ResolveName(string value)
            {
                string folderKey;
                return ResolveLocation(value, out folderKey);
            }

            /// <summary>
            /// The stored form of a display form that ResolveName gives: a folder's name, alone or
            /// followed by the separator and an id, becomes that folder's key; other text stays.
            /// </summary>
            internal string ResolveKey(string value)
            {
                foreach (var folder in names) if (value == folder.Value || value.StartsWith(folder.Value + Messages.hO(), StringComparison.Ordinal)) return folder.Key + value.Substring(folder.Value.Length);
                return value;
            }

            internal VehicleRecord ApplyLocation(VehicleRecord record)
            {
                string source = record.registrationLocation;
                // The out argument writes the matched folder key directly into
                // record.parkingFolderKey.
                record.registrationLocation = ResolveLocation(source, out record.parkingFolderKey);
                string suffix = record.parkingFolderKey;
                // Folder key length plus separator length, which is the index where the id begins
                // in the original location text.
                int prefix = suffix.Length + Messages.hO().Length;
                // An exact folder-key match has no id after it, so source is never longer than
                // prefix in that case. Only the key-plus-separator form reaches the range check.
                if (idRanges != null && suffix.Length > 0 && source.Length > prefix)
                {
                    string id = source.Substring(prefix);
                    // The id becomes parkingId only if it matches one of the ranges stored for
                    // that folder; otherwise parkingId keeps its previous value.
                    if (MatchesAnyRange(idRanges[suffix], id))
                    {
                        record.parkingId = id;
                    }
                }
                return record;
            }

            internal string GetRegistrationLocation(ParkingEvent record)
            {
                // Events whose action equals Messages.GS() keep their stored location text as is.
                // All other events are resolved to display names.
                return record.action == Messages.GS() ? record.registrationLocation : ResolveName(record.registrationLocation);
            }
        }

        private sealed class FolderEntry
        {
            public string key, name;
            public bool deleted;
        }

        /// <summary>
        /// expires is set twelve hours after the window object is created.
        /// </summary>
        private sealed class CacheWindow
        {
            public bool reading;
            public string configuration = Messages.B();
            public HashSet<string> completed = new HashSet<string>();
            public DateTime expires = DateTime.UtcNow.AddHours(12);
        }

        /// <summary>
        /// Capacity setting for one camera: whether it is on, the limit, whether going over the
        /// limit is allowed, and a version string. QuotaConfig keys these settings by camera id
        /// string.
        /// </summary>
        internal sealed class CameraQuota
        {
            public bool enabled;
            public bool allowOverCapacity;
            public int limit;
            public string version = Messages.B();
        }

        internal sealed class QuotaConfig
        {
            public int schemaVersion = 1;
            public Dictionary<string, CameraQuota> cameras = new Dictionary<string, CameraQuota>();
        }

        internal sealed class QuotaStatus
        {
            public bool enabled;
            public bool allowOverCapacity;
            public bool countKnown;
            public bool needsSync;
            public bool requiresConfirmation;
            public int limit;
            public int count;
            public int remaining;
            public int overBy;
            public int projectedCount;
            public int pendingCount;
            public string cameraId = Messages.B();
            public string version = Messages.B();
            public string token = Messages.B();
            public string confirmationContext = Messages.B();
        }

        private sealed class PendingRows
        {
            public bool known;
            public int pending;
            public List<StorageModels.VisitorRecord> rows = new List<StorageModels.VisitorRecord>();
        }

        private sealed class ChangeKey
        {
            public string camera = Messages.B(), plate = Messages.B(), fingerprint = Messages.B(), expires = Messages.B(),
                         recordId = Messages.B(), list = Messages.B(), oldPlate = Messages.B();
        }

        private sealed class ChangeOptions
        {
            internal bool ownerChanged, phoneChanged;
            internal string previousName, previousPhone, location, currency;
            internal decimal? payment;
        }

        private sealed class FolderRange
        {
            public string folder, prefix, suffix;
            public int start, end, width;
        }

        private sealed class CameraRecord
        {
            public string plate, registeredAt, camera, cameraId, list;
        }

        private sealed class PaymentRecord
        {
            public string plate, registeredAt;
            public string[] cameras;
            public Dictionary<string, decimal> payments;
        }

        private class ArchiveToken
        {
            public string tokenHash = Messages.B();
            public string firstUtc = Messages.B(), expiresUtc = Messages.B(), lastUtc = Messages.B();
        }

        private sealed class ConfirmationInfo
        {
            public int existing, projected;
            public string token;
            public string[] plates;
        }

        private class PlateRecord
        {
            public string plate, location, phone, registeredAt, ownerName, nativeOwnerName;
            public Dictionary<string, object> preserved;
        }

        private sealed class BatchRecord
        {
            internal string identity;
            internal Dictionary<string, PlateRecord> details;
        }

        private sealed class StagedEntry
        {
            internal string original, staged;
            internal bool directory;
        }

        private class AutomaticStatus
        {
            public bool automatic;
            public string status = Messages.LM();
        }

        private class CameraList
        {
            public string name = Messages.B(), address = Messages.B(), phone = Messages.B(), logo = Messages.B();
            public bool showBraranixLogo = true;
        }

        private class LicenseInfo
        {
            public bool enabled;
            public string expiryDate = Messages.B();
            public string version = Messages.B();
        }

        private sealed class CameraInfo
        {
            public string cameraId, plate, name, phone, location, list, start, end;
        }

        /// <summary>
        /// A parsed spreadsheet plan kept until expires. IsExpiredPlan and GetCacheKey pick out
        /// expired entries, and their keys, from a dictionary of these plans.
        /// </summary>
        private sealed class ExcelPlan
        {
            public string actor;
            public string digest;
            public DateTime expires;
            public List<CameraInfo> rows;
            public int skippedDuplicates;
        }

        private sealed class ExcelJobIssue
        {
            public bool verifyCamera;
            public string cameraId = Messages.B(), camera = Messages.B(), plate = Messages.B(), reason = Messages.B(), outcome = Messages.B();
        }

        private sealed class ExcelJob
        {
            /// <summary>
            /// startedUtc is stamped with the creation time in the Messages.p() format when the job
            /// object is built. state starts at Messages.lb(), the value IsRunning treats as
            /// running.
            /// </summary>
            public string id, state = Messages.lb(), error = Messages.B(), plate = Messages.B(),
                          startedUtc = DateTime.UtcNow.ToString(Messages.p()), updatedUtc = Messages.B(), finishedUtc = Messages.B(),
                          lastSuccessfulPlate = Messages.B();
            public int total, processed, added, updated, skipped, failed, issueCount, reportFormat, notSent;
            public bool inFlight, writeDispatched;
            public List<ExcelJobIssue> issues = new List<ExcelJobIssue>();
        }

        private sealed class DateFilter
        {
            public DateTime start, end;
            public LocationResolver locations;

            /// <summary>
            /// Compares calendar dates only, with both ends inclusive, so an event at any time on
            /// the end day still matches. A time that fails to parse puts the event outside the
            /// range.
            /// </summary>
            public bool InRange(ParkingEvent e)
            {
                DateTime t;
                return DateTime.TryParse(e.time, out t) && t.Date >= start.Date && t.Date <= end.Date;
            }

            /// <summary>
            /// locations must be set before this is called, because the location column is resolved
            /// through it. price stays nullable in the row.
            /// </summary>
            public DataRecord<string, string, string, string, string, string, string, string, string, decimal?, string, string> ToExportRow(ParkingEvent e)
            {
                return new DataRecord<string, string, string, string, string, string, string, string, string, decimal?, string, string>(
                    e.id, e.time, e.actor, e.camera, locations.ResolveName(e.registrationLocation), e.ownerName, e.phoneNumber,
                    e.plate, e.list, e.price, e.currency, e.status);
            }
        }

        private sealed class ArchiveFilter
        {
            public string archive;
            public bool MatchesArchive(Dictionary<string, object> row)
            {
                // Compares the Messages.aZ() value with the second '/'-separated part of archive.
                // archive has to contain a '/', or the [1] index throws IndexOutOfRangeException.
                return GetString(row, Messages.aZ()) == archive.Split('/')[1];
            }
        }

        private sealed class BatchFilter
        {
            public StorageModels.CaptureBatch batch;
            public bool MatchesCamera(Dictionary<string, object> row)
            {
                return GetString(row, Messages.aZ()) == batch.sourceId;
            }
        }

        private sealed class SnapshotExport
        {
            public ExportHandle snapshot;
            public ArchiveService instance;
            public Dictionary<string, object> value;

            public FilePayload<string, string> Export()
            {
                // The JSON serialized here is the text that gets encrypted. The ParseBackup and
                // SerializeSnapshotGuarded calls run first, so an exception from either of them
                // stops the export before any payload is built.
                string json = instance.SerializeSnapshot(snapshot);
                instance.ParseBackup(json);
                instance.SerializeSnapshotGuarded(snapshot);
                // The file name puts the local time, formatted with Messages.ae(), between two
                // fixed Messages parts. The key passed to EncryptBackup is read from value under
                // Messages.aA().
                return new FilePayload<string, string>(
                    Messages.tC() + DateTime.Now.ToString(Messages.ae()) + Messages.kF(),
                    EncryptBackup(json, GetString(this.value, Messages.aA())));
            }
        }

        private sealed class FileNameFilter
        {
            public BackupArchive doc;
            /// <summary>
            /// True for names that are not yet a key in doc.files.
            /// </summary>
            public bool IsNewFile(string name)
            {
                return !doc.files.ContainsKey(name);
            }
        }

        private sealed class RecordMapper
        {
            public LocationResolver locations;
            public VehicleRecord ToRecord(StorageModels.VisitorRecord s)
            {
                // Starts from the record parsed out of raw, then overwrites its main fields with
                // the stored columns, so the stored values win over parsed ones.
                VehicleRecord r = ParseParkingRecord(ToStringDictionary(s.raw), s.list);
                r.id = s.id; r.plate = s.plate; r.name = s.name; r.phone = s.phone;
                r.registrationLocation = s.location; r.registeredAt = s.registeredAt; r.start = s.start; r.end = s.end;
                // The status depends only on whether the id starts with Messages.gg().
                r.status = s.id.StartsWith(Messages.gg()) ? Messages.gY() : Messages.iM(); r.raw = s.raw;
                // The location is applied last, so it works on the location just copied from s. It
                // may also set parkingFolderKey and parkingId.
                return locations.ApplyLocation(r);
            }
        }

        private sealed class JsonMapper
        {
            public JavaScriptSerializer json;
            public ArchiveService instance;
            public Dictionary<string, object> ToDictionary(DeviceConfig s)
            {
                // Round-tripping through the serializer turns the config's public members into a
                // dictionary. The two keys set below then replace whatever the serialized config
                // held under them.
                Dictionary<string, object> d = json.Deserialize<Dictionary<string, object>>(json.Serialize(s));
                d[Messages.aA()] = instance.DecryptSecret(s);
                d[Messages.ag()] = Messages.B();
                return d;
            }
        }

        private sealed class PartReader
        {
            public FilePart part;
            public string DecodeIfNeeded(string text)
            {
                // History text is decrypted only when the part is marked as encoded; otherwise the
                // string is returned unchanged.
                return part.historyEncoded ? FileProtection.DecryptString(text) : text;
            }
        }

        private sealed class SnapshotWriter
        {
            public ArchiveService instance;
            public ExportHandle snapshot;

            public string WriteSnapshot()
            {
                // Serializing happens before any lock is taken, so this slow step doesn't hold
                // either gate.
                string structured = instance.SerializeSnapshot(snapshot);
                string file = Path.Combine(instance.ApplicationBackupFolder, Messages.tc());
                // The store gate is taken first, then the write gate. Any code that takes both
                // must keep this order, or two threads could each hold one gate and wait forever
                // for the other.
                lock (instance.ArchiveLocalStoreGate)
                {
                    // The check runs under the store lock, so the store can't change between the
                    // check and the write.
                    instance.VerifySnapshotCurrent(snapshot);
                    lock (instance.ApplicationSnapshotWriteGate)
                    {
                        // A snapshot is written only if its revision is newer than the last one
                        // written. A slower, older snapshot therefore never overwrites a newer
                        // file.
                        if (snapshot.revision > instance.applicationSnapshotWrittenRevision)
                        {
                            FileProtection.WriteEncryptedFile(file, structured);
                            instance.applicationSnapshotWrittenRevision = snapshot.revision;
                        }
                    }
                }
                // The path with Messages.aH() appended is returned even when the write was skipped
                // because the snapshot was not newer.
                return file + Messages.aH();
            }
        }

        private sealed partial class SnapshotHolder
        {
            public ArchiveService service;
            public ExportHandle snapshot;

            public string LoadSnapshot() { return service.SerializeSnapshot(snapshot); }
        }
    }
}
