/*
 * Holds the shared state of a partial archive service: snapshot limits and revision counters,
 * per-thread import slots, caches for cameras, archives, decoded history and parking IDs, handles
 * for cloud sync, the TCP listener and camera SDK callbacks. Locks such as the write, store, jobs
 * and history gate objects guard the dictionaries that several threads reach. The one method shown
 * checks a capture period read from a request body and turns it into a decimal.
 */
using System;
using System.Threading;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using System.Web;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.IO.Compression;
using NetSDKCS;

namespace CameraArchive
{
    internal partial class ArchiveService : IDisposable
    {
        /// <summary>
        /// Both snapshot limits are 16 * 1024 * 1024 = 16,777,216 characters.
        /// </summary>
        private const int SnapshotCameraCharacterLimit = 16 * 1024 * 1024;
        private const int SnapshotArchiveCharacterLimit = 16 * 1024 * 1024;
        private object applicationSnapshotWriteGate;
        private long applicationSnapshotRevision;
        private long applicationSnapshotWrittenRevision;
        /// <summary>
        /// With ThreadStatic, each thread gets its own copy of these statics, so an import running
        /// on one thread never sees another thread's deferred snapshot, error, job ID or write
        /// boundary.
        /// </summary>
        [ThreadStatic]
        private static bool deferImportedApplicationSnapshot;
        [ThreadStatic]
        private static ExportHandle importedApplicationSnapshot;
        [ThreadStatic]
        private static Exception importedApplicationSnapshotError;
        private Dictionary<string, CachedCameraJson> snapshotCameraJson;
        private Dictionary<string, ArchiveSnapshot> snapshotArchiveJson;
        private const string DefaultCloudEndpoint = "https://cloud-service.example/test/api.php";
        private const string NewAccountPurpose = "fresh-account";
        private const int DecodedHistoryCharacterLimit = 16 * 1024 * 1024;
        private const string LocationFoldersFile = "location-folders.json";
        private const int MaximumLocationFolders = 500;
        private const string ParkingIdFile = "parking-ids.json";
        private const string ParkingIdSeparator = " · ";
        /// <summary>
        /// Parking IDs are capped at 10,000 per folder and 50,000 overall.
        /// </summary>
        private const int MaxParkingIdsPerFolder = 10_000;
        private const int MaxParkingIds = 50_000;
        /// <summary>
        /// Because the field is volatile, a reader on another thread sees the newest array
        /// reference assigned, not a stale cached one.
        /// </summary>
        private volatile DeviceConfig[] archiveCameraConfiguration;
        private bool archiveNativePaused;
        private int archiveAvailabilityActive;
        private int archiveAvailabilityLocalActive;
        private Dictionary<string, CacheFile> archiveLocalDecoded;
        private object archiveLocalStoreGate;
        private long archiveLocalEpoch;
        private int archiveSnapshotActive;
        private int archiveSnapshotLocalActive;
        private object archiveJobsGate;
        private bool backupWriting;
        private CloudOptions cloudOptions;
        private CloudJournal cloudJournal;
        private CancellationTokenSource cloudStop;
        private Task cloudWorker;
        private DesktopLifetime desktopLifetime;
        private VerificationService recoveryMail;
        private ExcelImportCache cachedExcelImports;
        private volatile bool accountReplacementPending;
        private object decodedHistoryGate;
        private Dictionary<string, DecodedFileEntry> decodedHistoryFiles;
        [ThreadStatic]
        private static string importedTransferJobId;
        [ThreadStatic]
        private static Action importedCameraWriteBoundary;
        [ThreadStatic]
        private static bool importedCameraMutationStarted;
        private byte[] parkingCapacityTokenSecret;
        private Dictionary<string, long> capacityMutationRevisions;

        private readonly string root;
        private readonly string dataDir;
        private readonly string key;
        private readonly bool demo;
        private readonly AccountStore accounts;
        private readonly TcpListener listener;
        private volatile bool stopped;
        private volatile bool sdkReady;
        private fDisConnectCallBack disconnectCallback;
        private fHaveReConnectCallBack reconnectCallback;
        internal Action ShutdownRequested;
        private Dictionary<string, BatchRecord> localRegistrationViews;
        private int activeCameraReads;
        private DesktopUpdater desktopUpdater;

        /// <summary>
        /// Returns null for a blank period, or else the parsed number as written in the chosen
        /// unit. No conversion to seconds happens here, whatever the key name says.
        /// </summary>
        private decimal? ParseCapturePeriod(Dictionary<string, object> body)
        {
            string raw = GetString(body, "capturePeriodSeconds").Trim();
            string unit = GetString(body, "capturePeriodUnit");
            // A blank period returns null before the unit is checked, so any unit, even an invalid
            // one, is accepted with a blank value.
            if (raw == "") return null;
            // The unit must be exactly "week" or "hour" and is not trimmed. Week values take at
            // most 9 integer digits and hour values at most 12, with no leading zeros, no sign and
            // at most 9 decimal places. So "2.5" with "hour" gives 2.5, while "01", "-3" or "1."
            // throw.
            if (!new[] { "week", "hour" }.Contains(unit) || !Regex.IsMatch(raw, unit == "week" ? @"^(0|1|[1-9][0-9]{0,8})(\.\d{1,9})?$" : @"^(0|[1-9][0-9]{0,11})(\.\d{1,9})?$") || !decimal.TryParse(raw, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out decimal value) || value < 0 || value > 999999999999m) throw new Exception("Capacity period must be blank or a non-negative whole/decimal value");
            // A parsed value has already passed both the regex and the 0 to 999,999,999,999 bound.
            return value;
        }
    }
}
