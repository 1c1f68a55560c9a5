/*
 * Builds backup snapshots and answers camera requests from a shared set of caches and locks.
 * BuildApplicationSnapshot collects camera settings, users, data files, history files and
 * per-camera backups under gate into an ExportHandle, and SerializeSnapshot later turns it into
 * one JSON text. SerializeSnapshot adds the archive entries read under ArchiveLocalStoreGate.
 * Every file read is checked by comparing length and timestamps before and after reading, and
 * decoded text is kept in size-capped dictionaries keyed by full path. The epoch counter and the
 * archiveCameraConfiguration reference mark when a snapshot is out of date, and RunReleasingGate
 * lets slow work run without holding gate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CameraArchive {
    internal partial class ArchiveService : IDisposable {

/// <summary>
/// When LoadBackupFile throws, returns a report with empty records and a message instead of
/// failing. Otherwise it maps each record with folder locations from BuildFolderIndex and counts
/// records matching IsActiveSample and IsAlternateSample into two progress entries.
/// </summary>
private object CaptureCameraSnapshot(DeviceConfig camera) {
    StorageModels.CaptureBatch batch;
    try {
        batch = LoadBackupFile(camera.id);
    } catch {
        return new CameraReport<string, string, string, VehicleRecord[], object[], bool, bool, string[], string, string>(
            camera.id, camera.name, camera.location, new VehicleRecord[0], new object[0], false, true,
            new string[] { Resources.Messages.aj() }, Resources.Messages.aK(), Resources.Messages.B());
    }
    var mapper = new RecordMapper();
    mapper.locations = BuildFolderIndex();
    var records = batch.records.Select(mapper.ToRecord).ToArray();
    return new CameraReport<string, string, string, VehicleRecord[], ListProgress<string, bool, int>[], bool, bool, string[], string, string>(
        camera.id, camera.name, camera.location, records,
        new ListProgress<string, bool, int> [] {
            new ListProgress<string, bool, int>(Resources.Messages.ak(), true, records.Count(IsActiveSample)),
            new ListProgress<string, bool, int>(Resources.Messages.aL(), true, records.Count(IsAlternateSample)) },
        false, true, new string[] { Resources.Messages.al() }, Resources.Messages.aK(), batch.savedUtc);
}

/// <summary>
/// Creates the lock object on first use; CompareExchange ensures racing threads all end up with the
/// same instance, and a losing thread's object is discarded.
/// </summary>
private object ApplicationSnapshotWriteGate {
    get {
        if (applicationSnapshotWriteGate == null)
            Interlocked.CompareExchange(ref applicationSnapshotWriteGate, new object(), null);
        return applicationSnapshotWriteGate;
    }
}

/// <summary>
/// A caller that does not hold ArchiveLocalStoreGate has every hold on gate dropped while the
/// action runs; a caller already inside ArchiveLocalStoreGate runs the action directly, still
/// holding gate.
/// </summary>
private T InvokeWithLocalStoreGate<T>(Func<T> action) {
    if (!Monitor.IsEntered(ArchiveLocalStoreGate)) return RunReleasingGate<T>(action);
    return action();
}

/// <summary>
/// Reads from the sealed variant when one exists. Rejects files over 128 MiB (134217728 bytes),
/// then stats the file again after reading and throws if length, write time or creation time
/// changed, so a file rewritten mid-read is never returned. sealedFile tells ReadSnapshotPartText
/// to unprotect the bytes.
/// </summary>
private FilePart ReadVerifiedFile(string path, bool camera = false) {
    string actual = ResolveSnapshotPath(path);
    var expected = new FileInfo(actual);
    if (!expected.Exists) throw new IOException(Resources.Messages.aM());
    if (expected.Length > 134217728L) throw new Exception(Resources.Messages.q());
    var bytes = File.ReadAllBytes(actual);
    var current = new FileInfo(actual);
    if (!current.Exists || current.Length != expected.Length
        || current.LastWriteTimeUtc != expected.LastWriteTimeUtc
        || current.CreationTimeUtc != expected.CreationTimeUtc) throw new IOException(Resources.Messages.aM());
    return new FilePart { bytes = bytes, sealedFile = actual.EndsWith(Resources.Messages.aH(), StringComparison.Ordinal),
        camera = camera };
}

/// <summary>
/// A cache hit returns a copy of the decoded lines. A miss returns raw lines with historyEncoded
/// set and the file stamp, so ReadSnapshotPartText can decode them and store them in the cache
/// later. FileInfo.Length throws for a missing file.
/// </summary>
private FilePart ReadHistoryFile(string path) {
    lock (DecodedHistoryGate) {
        var info = new FileInfo(path);
        DecodedFileEntry cached;
        if (decodedHistoryFiles != null && decodedHistoryFiles.TryGetValue(Path.GetFullPath(path), out cached)
            && IsCacheValid(cached, info))
            return new FilePart { history = cached.lines.ToArray() };
        if (info.Length > 134217728L) throw new Exception(Resources.Messages.q());
        var lines = File.ReadAllLines(path); var after = new FileInfo(path);
        if (after.Length != info.Length || after.LastWriteTimeUtc != info.LastWriteTimeUtc
            || after.CreationTimeUtc != info.CreationTimeUtc)
            throw new IOException(Resources.Messages.am());
        return new FilePart { history = lines, historyEncoded = true, historyPath = Path.GetFullPath(path),
            historyLength = info.Length, historyTicks = info.LastWriteTimeUtc.Ticks,
            historyCreated = info.CreationTimeUtc.Ticks };
    }
}

/// <summary>
/// Adds an estimated byte size to the snapshot-wide total: raw byte count, UTF-16 bytes of history
/// lines, or two bytes per character of plain text (a 1000-character text adds 2000). Throws once
/// the running total passes 128 MiB.
/// </summary>
private static void AccumulateCharacterCount(ExportHandle snapshot, FilePart part) {
    snapshot.capturedCharacters += part.bytes == null
        ? part.history == null
            ? (part.plain ?? Resources.Messages.B()).Length * 2L
            : part.history.Sum(line => GetUtf16ByteCount(line))
        : part.bytes.Length;
    if (snapshot.capturedCharacters > 134217728L) throw new Exception(Resources.Messages.q());
}

/// <summary>
/// Runs entirely under gate. It captures the epoch and the current configuration array by reference
/// for later checks by VerifySnapshotCurrent. Cameras and users are serialized at once, while file
/// contents are kept as FileParts and decoded only during serialization.
/// </summary>
private ExportHandle BuildApplicationSnapshot() {
    lock (gate) {
        var mapper = new JsonMapper();
        mapper.instance = this;
        var snapshot = new ExportHandle {
            revision = ++applicationSnapshotRevision,
            archiveEpoch = Interlocked.Read(ref archiveLocalEpoch),
            createdUtc = DateTime.UtcNow.ToString(Resources.Messages.p()),
            cameraConfiguration = archiveCameraConfiguration,
            cameraIds = new HashSet<string>(cameras.Select(value => GetCameraId(value)), StringComparer.Ordinal)
        };
        mapper.json = CreateSerializer();
        var portableCameras = cameras.Select(mapper.ToDictionary).ToArray();
        snapshot.portableCameras = mapper.json.Serialize(portableCameras);
        snapshot.users = mapper.json.Serialize(accounts.ExportUsers());
        // Names ending in the history suffix are read as line lists that may be cached; all other
        // names are read as verified raw bytes.
        foreach (var name in AppBackupFiles.Where(FileExistsValid)) {
            string actual = Path.Combine(dataDir, name);
            FilePart part;
            if (name.EndsWith(Resources.Messages.o(), StringComparison.Ordinal)) part = ReadHistoryFile(actual);
            else part = ReadVerifiedFile(actual, false);
            AccumulateCharacterCount(snapshot, part); snapshot.files[name] = part;
        }
        // History files are taken in ordinal order of GetIdentity, so the bundle order is stable
        // between runs.
        if (Directory.Exists(HistoryFolder)) {
            foreach (var path in Directory.GetFiles(HistoryFolder, Resources.Messages.N())
                .OrderBy(value => GetIdentity(value), StringComparer.Ordinal)) {
                var part = ReadHistoryFile(path);
                AccumulateCharacterCount(snapshot, part); snapshot.files[Resources.Messages.aN() + Path.GetFileName(path)] = part;
            }
        }
        var manifest = LoadBackupIndex();
        foreach (var camera in cameras) {
            StorageModels.SourceStatus source;
            // Cameras without a manifest entry contribute no data.
            if (!manifest.entries.TryGetValue(camera.id, out source)) continue;
            string actual = Path.GetFullPath(GetBackupFilePath(camera.id, source.file));
            var actualInfo = new FileInfo(ResolveSnapshotPath(actual));
            FilePart part;
            CachedCameraJson entry;
            // Cached camera JSON is reused only while its length and write ticks still match the
            // file. Only the else assignment is conditional: AccumulateCharacterCount and Add on
            // the same line run for both branches.
            if (snapshotCameraJson != null && snapshotCameraJson.TryGetValue(actual, out entry)
                && actualInfo.Exists && entry.length == actualInfo.Length
                && entry.ticks == actualInfo.LastWriteTimeUtc.Ticks)
                part = new FilePart { plain = entry.text, camera = true };
            else part = ReadVerifiedFile(actual, true); AccumulateCharacterCount(snapshot, part); snapshot.cameraData.Add(part);
        }
        return snapshot;
    }
}

/// <summary>
/// Plain text returns as is. History lines drop blanks and are decoded through PartReader. Raw
/// bytes are unprotected with DPAPI for the current user when sealed, then read as UTF-8 with BOM
/// detection.
/// </summary>
private string ReadSnapshotPartText(FilePart part) {
    var partReader = new PartReader();
    partReader.part = part;
    if (part.plain != null) return part.plain;
    if (part.history != null) {
        var value = part.history.Where(IsNotBlank).Select(partReader.DecodeIfNeeded).ToList();
        // Only lines that came raw from disk are offered to the cache, and only when the decoded
        // total is at most 16777216 characters.
        if (part.historyEncoded && part.historyPath != null) {
            long cachedChars = value.Sum(line => GetLength(line));
            if (cachedChars <= DecodedHistoryCharacterLimit) lock (DecodedHistoryGate) {
                var current = new FileInfo(part.historyPath);
                // The file must still match the stamp taken when it was read; otherwise the
                // decoded lines are returned but not cached.
                if (current.Exists && current.Length == part.historyLength
                    && current.LastWriteTimeUtc.Ticks == part.historyTicks
                    && current.CreationTimeUtc.Ticks == part.historyCreated) {
                    DecodedFileEntry cached;
                    if (decodedHistoryFiles == null
                        || !decodedHistoryFiles.TryGetValue(part.historyPath, out cached)
                        || !IsCacheValid(cached, current)) {
                        // Keys are full paths compared case-insensitively.
                        if (decodedHistoryFiles == null) decodedHistoryFiles = new Dictionary<string, DecodedFileEntry>(StringComparer.OrdinalIgnoreCase);
                        decodedHistoryFiles[part.historyPath] = new DecodedFileEntry { length = current.Length,
                            ticks = current.LastWriteTimeUtc.Ticks, characters = (int)cachedChars,
                            lines = value };
                        TrimDecodedHistoryCache();
                    }
                }
            }
        }
        return string.Join(Resources.Messages.P(), value.ToArray());
    }
    byte[] bytes = part.bytes; if (part.sealedFile) bytes = System.Security.Cryptography.ProtectedData.Unprotect(bytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
    using (var reader = new StreamReader(new MemoryStream(bytes), Encoding.UTF8, true)) return reader.ReadToEnd(); }

/// <summary>
/// Throws if the epoch has moved or the configuration array has been replaced since the snapshot
/// was built. RefreshArchiveCameraConfiguration always assigns a new array, so any refresh
/// invalidates older snapshots.
/// </summary>
private void VerifySnapshotCurrent(ExportHandle snapshot) { if (Interlocked.Read(ref archiveLocalEpoch) != snapshot.archiveEpoch || !System.Object.ReferenceEquals(snapshot.cameraConfiguration, archiveCameraConfiguration))
        throw new IOException(Resources.Messages.an()); }

/// <summary>
/// Holding ArchiveLocalStoreGate for the whole method keeps the list from ListArchiveFiles, which
/// reads the indexes through DeserializeValue, and the reads that follow consistent.
/// </summary>
private Dictionary<string, string> CollectArchiveEntries(ExportHandle snapshot) { lock (ArchiveLocalStoreGate) { VerifySnapshotCurrent(snapshot);
    var result = new Dictionary<string, string>(StringComparer.Ordinal);
    var cameraRoot = Path.Combine(dataDir, Resources.Messages.n());
    if (!Directory.Exists(cameraRoot)) return result;
    // Refuses a camera root that is itself a reparse point or that has a subdirectory matching
    // IsSymlinkFile.
    if ((File.GetAttributes(cameraRoot) & FileAttributes.ReparsePoint) != 0
        || Directory.GetDirectories(cameraRoot).Any(IsSymlinkFile)) throw new IOException(Resources.Messages.O());
    List<string> observed = ListArchiveFiles(DeserializeValue);
    // The +1 counts one slot beyond the observed entries and snapshot files; reaching
    // MaxParkingIdsPerFolder throws.
    if (observed.Count + snapshot.files.Count + 1 > MaxParkingIdsPerFolder) throw new Exception(Resources.Messages.Q());
    long plainChars = 0;
    var fileStamps = new StringBuilder(snapshot.archiveEpoch.ToString());
    // The second '/' segment must name a camera captured in the snapshot; for example, "x/cam1/f"
    // requires cam1 to be in cameraIds.
    foreach (var relative in observed) { if (!snapshot.cameraIds.Contains(relative.Split('/')[1])) throw new IOException(Resources.Messages.aO()); string physical = ReadArchiveJson(relative);
        plainChars += Encoding.UTF8.GetByteCount(physical);
        // Caps the combined UTF-8 size of archive entries at 32 MiB.
        if (plainChars > 33554432L) throw new Exception(Resources.Messages.q());
        result[relative] = physical; var attributes = new FileInfo(ResolveSnapshotPath(Path.Combine(dataDir,
            relative.Replace('/', Path.DirectorySeparatorChar)))); fileStamps.Append('|')
            .Append(relative).Append('|').Append(attributes.Length).Append('|')
            .Append(attributes.LastWriteTimeUtc.Ticks).Append('|')
            .Append(attributes.CreationTimeUtc.Ticks); }
    // The fingerprint covers the epoch and each entry's path, length and write and creation ticks,
    // so VerifyShardReferences repeats only when one of these changes.
    string fingerprint = KeyDerivation.HashToken(fileStamps.ToString());
    if (fingerprint != validatedSnapshotArchiveFingerprint)
    {
        VerifyShardReferences(result.ToDictionary(pair => GetPairKey(pair), pair => GetDeserializedValue(pair)));
        validatedSnapshotArchiveFingerprint = fingerprint;
    }
    return result; } }

/// <summary>
/// Returns the text cached on the handle if there is one. Otherwise it writes the JSON by hand:
/// createdUtc, cameras, data files as JSON strings, archive entries, the camera data array, then
/// users.
/// </summary>
private string SerializeSnapshot(ExportHandle snapshot) { VerifySnapshotCurrent(snapshot);
    if (snapshot.text != null) return snapshot.text;
    var files = CollectArchiveEntries(snapshot); var json = CreateSerializer(); var sb = new StringBuilder();
    sb.Append(Resources.Messages.ao()).Append(json.Serialize(snapshot.createdUtc)).Append(Resources.Messages.aP())
        .Append(json.Serialize(snapshot.portableCameras));
    foreach (var item in snapshot.files) { sb.Append(',').Append(json.Serialize(item.Key)).Append(':')
            .Append(json.Serialize(ReadSnapshotPartText(item.Value))); EnforceBuilderLimit(sb); }
    // Archive values are appended unquoted because ReadArchiveJson already serialized each one as
    // a JSON string literal.
    foreach (var item in files) { sb.Append(',').Append(json.Serialize(item.Key)).Append(':')
            .Append(item.Value); EnforceBuilderLimit(sb); }
    sb.Append(Resources.Messages.ap()); bool firstData = false;
    // Each camera text is checked by ParseBackupFile and inserted raw; firstData puts a comma
    // before every element except the first.
    foreach (var item in snapshot.cameraData) { string text = ReadSnapshotPartText(item); ParseBackupFile(text); if (firstData) sb.Append(','); firstData = true; sb.Append(text); EnforceBuilderLimit(sb); }
    sb.Append(Resources.Messages.aQ()).Append(snapshot.users).Append('}'); EnforceBuilderLimit(sb);
    string result = sb.ToString();
    // The builder limit counts characters; this final check caps the UTF-8 byte size at 32 MiB.
    if (Encoding.UTF8.GetByteCount(result) > 33554432) throw new Exception(Resources.Messages.q());
    // Checking again before caching keeps text built while the configuration changed from being
    // stored on the handle.
    VerifySnapshotCurrent(snapshot); snapshot.text = result;
    return result; }

private string SerializeSnapshotGuarded(ExportHandle snapshot) { var writer = new SnapshotWriter(); writer.instance = this; writer.snapshot = snapshot; return InvokeWithLocalStoreGate<string>(writer.WriteSnapshot); }

/// <summary>
/// Only one deferred import may be open at a time; a second call before TakeDeferredImport throws.
/// </summary>
private void BeginDeferredImport() {
        if (deferImportedApplicationSnapshot) throw new InvalidOperationException(Resources.Messages.aq());
        deferImportedApplicationSnapshot = true;
        importedApplicationSnapshot = null;
        importedApplicationSnapshotError = null;
    }

/// <summary>
/// Hands over the result or error once and clears all three fields, so the next BeginDeferredImport
/// starts clean.
/// </summary>
private ExportHandle TakeDeferredImport(out Exception error) {
        var snapshot = importedApplicationSnapshot;
        error = importedApplicationSnapshotError;
        importedApplicationSnapshot = null;
        importedApplicationSnapshotError = null;
        deferImportedApplicationSnapshot = false;
        return snapshot;
    }

/// <summary>
/// With a deferred import and a transfer job id, stores the built snapshot, or stores the exception
/// and rethrows it; in every other case it calls ExportBackupJson instead.
/// </summary>
private void PrepareImportSnapshot() {
        if (deferImportedApplicationSnapshot && !string.IsNullOrEmpty(importedTransferJobId)) {
            try { importedApplicationSnapshot = BuildApplicationSnapshot(); }
            catch (Exception ex) { importedApplicationSnapshotError = ex; throw; }
        } else ExportBackupJson();
    }

/// <summary>
/// When the path with the sealed suffix exists, it is preferred over the plain path.
/// </summary>
private static string ResolveSnapshotPath(string file) {
        return File.Exists(file + Resources.Messages.aH()) ? file + Resources.Messages.aH() : file;
    }

/// <summary>
/// Removes the old entry first, so text over 16777216 characters leaves no stale copy behind. The
/// stamp comes from the resolved file. Entries are evicted in the dictionary's enumeration order
/// until at most 100 remain and their total text length is within 16777216.
/// </summary>
private void CacheCameraJson(string physicalPath, string json) {
        if (snapshotCameraJson == null) snapshotCameraJson = new Dictionary<string, CachedCameraJson>(StringComparer.OrdinalIgnoreCase);
        physicalPath = Path.GetFullPath(physicalPath);
        snapshotCameraJson.Remove(physicalPath);
        if (json.Length > SnapshotCameraCharacterLimit) return;
        var current = new FileInfo(ResolveSnapshotPath(physicalPath));
        snapshotCameraJson[physicalPath] = new CachedCameraJson { length = current.Length, ticks = current.LastWriteTimeUtc.Ticks, text = json };
        while (snapshotCameraJson.Count > 100) snapshotCameraJson.Remove(snapshotCameraJson.Keys.First());
        while (snapshotCameraJson.Values.Sum(value => GetCameraJsonLength(value)) > SnapshotCameraCharacterLimit)
            snapshotCameraJson.Remove(snapshotCameraJson.Keys.First());
    }

/// <summary>
/// A cached copy is used only while length and write ticks match. Otherwise the file is read at
/// most twice, with its stamp compared before and after each read; text that stayed stable is
/// cached and returned, and two unstable reads throw.
/// </summary>
private string ReadCameraJson(string cameraId, StorageModels.SourceStatus source) {
        string full = Path.GetFullPath(GetBackupFilePath(cameraId, source.file));
        var current = new FileInfo(ResolveSnapshotPath(full));
        CachedCameraJson cached;
        if (snapshotCameraJson != null && snapshotCameraJson.TryGetValue(full, out cached)
            && current.Exists && cached.length == current.Length
            && cached.ticks == current.LastWriteTimeUtc.Ticks)
            return cached.text;
        if (snapshotCameraJson != null) snapshotCameraJson.Remove(full);
        for (int attempt = 0; attempt < 2; attempt++) {
            current = new FileInfo(ResolveSnapshotPath(full));
            long length = current.Length;
            long ticks = current.LastWriteTimeUtc.Ticks;
            string json = FileProtection.ReadEncryptedFile(full);
            // Invalid content makes ParseBackupFile throw before anything is cached.
            ParseBackupFile(json);
            var after = new FileInfo(ResolveSnapshotPath(full));
            if (after.Length == length && after.LastWriteTimeUtc.Ticks == ticks) {
                CacheCameraJson(full, json);
                return json;
            }
        }
        throw new IOException(Resources.Messages.aR());
    }

/// <summary>
/// Requires IsCameraFileName and rejects reparse points. A cache hit also requires the same
/// physical variant, sealed or plain, and the same creation ticks.
/// </summary>
private string ReadArchiveJson(string relative) {
        if (!IsCameraFileName(relative)) throw new IOException(Resources.Messages.ar());
        string path = Path.GetFullPath(Path.Combine(dataDir,
            relative.Replace('/', Path.DirectorySeparatorChar)));
        string physical = ResolveSnapshotPath(path); var current = new FileInfo(physical);
        if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0)
            throw new IOException(Resources.Messages.aS());
        ArchiveSnapshot cached;
        if (snapshotArchiveJson != null && snapshotArchiveJson.TryGetValue(path, out cached)
            && current.Exists && cached.physical == physical && cached.length == current.Length
            && cached.ticks == current.LastWriteTimeUtc.Ticks
            && cached.created == current.CreationTimeUtc.Ticks) return cached.text;
        if (snapshotArchiveJson == null) snapshotArchiveJson = new Dictionary<string, ArchiveSnapshot>(StringComparer.OrdinalIgnoreCase);
        else snapshotArchiveJson.Remove(path);
        // Same two-attempt stable-read loop as ReadCameraJson. The result is the document
        // serialized as a JSON string literal, ready to embed as a value in the bundle.
        for (int attempt = 0; attempt < 2; attempt++) {
            physical = ResolveSnapshotPath(path); current = new FileInfo(physical);
            long length = current.Length, ticks = current.LastWriteTimeUtc.Ticks,
                created = current.CreationTimeUtc.Ticks;
            string bytes = FileProtection.ReadEncryptedFile(path);
            ValidateDocument(relative, bytes);
            string json = CreateSerializer().Serialize(bytes);
            var after = new FileInfo(ResolveSnapshotPath(path));
            if (after.Exists && after.FullName == current.FullName && after.Length == length
                && after.LastWriteTimeUtc.Ticks == ticks
                && after.CreationTimeUtc.Ticks == created) {
                // Oversized text is returned but not cached. Eviction limits the cache to
                // MaxParkingIdsPerFolder entries and 16777216 characters in total.
                if (json.Length <= SnapshotArchiveCharacterLimit) {
                    snapshotArchiveJson[path] = new ArchiveSnapshot { physical = physical, length = length,
                        ticks = ticks, created = created, text = json };
                    while (snapshotArchiveJson.Count > MaxParkingIdsPerFolder) snapshotArchiveJson.Remove(snapshotArchiveJson.Keys.First());
                    while (snapshotArchiveJson.Values.Sum(value => GetArchiveJsonLength(value)) > SnapshotArchiveCharacterLimit)
                        snapshotArchiveJson.Remove(snapshotArchiveJson.Keys.First());
                }
                return json;
            }
        }
        throw new IOException(Resources.Messages.@as());
    }

/// <summary>
/// Measures characters, not bytes; throws past 33554432.
/// </summary>
private static void EnforceBuilderLimit(StringBuilder sb) { if (sb.Length > 33554432) throw new Exception(Resources.Messages.aT()); }

/// <summary>
/// The snapshot is built while holding gate; serialization then runs through holder.LoadSnapshot
/// under InvokeWithLocalStoreGate.
/// </summary>
private string SerializeCurrentSnapshot() {
    var holder = new SnapshotHolder();
    holder.service = this;
    holder.snapshot = BuildApplicationSnapshot();
    return InvokeWithLocalStoreGate<string>(holder.LoadSnapshot);
}

/// <summary>
/// Cloning detaches the archive copy from later edits to cameras, and the new array reference
/// invalidates existing snapshots.
/// </summary>
private void RefreshArchiveCameraConfiguration() {
    archiveCameraConfiguration = cameras.Select(CloneCamera).ToArray();
}

/// <summary>
/// Throws if the configuration has not been built yet or the id is missing. It returns a JSON
/// round-trip copy, so callers cannot change the archived entry.
/// </summary>
private DeviceConfig FindArchiveCamera(string id) {
    var cameras = archiveCameraConfiguration;
    if (cameras == null) throw new Exception(Resources.Messages.at());
    var camera = cameras.FirstOrDefault(value => value != null && value.id == id);
    if (camera == null) throw new Exception(Resources.Messages.aU());
    return CreateSerializer().Deserialize<DeviceConfig>(CreateSerializer().Serialize(camera));
}

/// <summary>
/// A camera counts as archived only while the service runs and an entry with the same id and src
/// has an equal ComputeCacheKey.
/// </summary>
private bool IsCameraArchived(DeviceConfig camera) {
    var cameras = archiveCameraConfiguration;
    var current = cameras == null ? null : cameras.FirstOrDefault(value => value != null
        && value.id == camera.id && value.src == camera.src);
    return !stopped && current != null && ComputeCacheKey(current) == ComputeCacheKey(camera);
}

/// <summary>
/// Checking the flags and incrementing under archiveNativeLeaseGate means no lease starts once
/// PauseNativeArchive has set the pause flag. The entered flag makes sure Exit runs only if Enter
/// succeeded.
/// </summary>
private void EnterNativeLease() {
    bool entered = false;
    try {
        Monitor.Enter(archiveNativeLeaseGate, ref entered);
        if (stopped || archiveNativePaused) throw new Exception(Resources.Messages.au());
        Interlocked.Increment(ref activeCameraReads);
    } finally { if (entered) Monitor.Exit(archiveNativeLeaseGate); }
}

private void ExitNativeLease() { Interlocked.Decrement(ref activeCameraReads); }

/// <summary>
/// Throws if already paused. The returned ArchiveLease is the handle given back for the pause.
/// </summary>
private IDisposable PauseNativeArchive() {
    bool entered = false;
    try {
        Monitor.Enter(archiveNativeLeaseGate, ref entered);
        if (archiveNativePaused) throw new Exception(Resources.Messages.aV());
        archiveNativePaused = true;
        return new ArchiveLease(this);
    } finally { if (entered) Monitor.Exit(archiveNativeLeaseGate); }
}

/// <summary>
/// Exits gate once for each recursive hold on this thread and re-enters the same number of times
/// afterward, even if the action throws. For example, a thread holding gate twice exits twice, runs
/// the action, then enters twice. Other threads may take gate meanwhile.
/// </summary>
internal T RunReleasingGate<T>(Func<T> action) {
    int releases = 0;
    while (Monitor.IsEntered(gate)) { Monitor.Exit(gate); releases++; }
    try {
        return action();
    } finally {
        for (int i = 0; i < releases; i++) Monitor.Enter(gate);
    }
}

/// <summary>
/// Returns false for other actions so the caller can route them elsewhere. It answers 503 when
/// stopped, 401 without a session and 403 without the permission; exceptions from FindArchiveCamera
/// or CreateOrFindJob propagate.
/// </summary>
private bool HandleCameraRequest(string action, Dictionary<string, object> parameters, string sid, NetworkStream stream, bool secure) {
    if (action != Resources.Messages.av() && action != Resources.Messages.aW()) return false;
    if (stopped) { WriteTextResponse(stream, 503, Resources.Messages.aw(), Resources.Messages.aX(), Resources.Messages.B()); return true; }
    UserSession session = accounts.ResolveSession(sid, secure);
    if (session == null) { WriteTextResponse(stream, 401, Resources.Messages.aw(), Resources.Messages.ax(), Resources.Messages.B()); return true; }
    if (!AccountStore.HasPermission(session, Resources.Messages.aY())) { WriteTextResponse(stream, 403, Resources.Messages.aw(), Resources.Messages.ay(), Resources.Messages.B()); return true; }
    var body = action == Resources.Messages.av() ? BuildSnapshotView(FindArchiveCamera(GetString(parameters, Resources.Messages.aZ())), parameters) : CreateOrFindJob(parameters);
    WriteTextResponse(stream, 200, Resources.Messages.az(), CreateSerializer().Serialize(body), accounts.GetSessionCookieValue(sid, secure));
    return true;
}

/// <summary>
/// Serialization and the cookie value are computed first; only the write itself runs with gate
/// released.
/// </summary>
private void WriteJsonResponse(NetworkStream stream, object body, string sid, bool secure) {
    var job = new AgentWriteJob();
    job.stream = stream;
    job.payload = CreateSerializer().Serialize(body);
    job.renewal = accounts.GetSessionCookieValue(sid, secure);
    RunReleasingGate<bool>(job.Write);
}

/// <summary>
/// Returns ComputeHash over a one-entry dictionary holding the serialized camera, not the JSON
/// itself.
/// </summary>
private static string ComputeCameraIdentity(DeviceConfig camera)
{
    return ComputeHash(new Dictionary<string, object> { { Resources.Messages.BA(), CreateSerializer().Serialize(camera) } });
}

/// <summary>
/// A job is stale once the service stops, the job is cancelled, the epoch moves, its camera is no
/// longer archived, or another job object has replaced it under the same key.
/// </summary>
private bool IsAvailabilityJobCurrent(ArchiveAvailabilityJob job) {
        ArchiveAvailabilityJob current;
        return !stopped && !job.cancelled && job.localEpoch == Interlocked.Read(ref archiveLocalEpoch)
            && IsCameraArchived(job.camera)
            && archiveAvailabilityJobs.TryGetValue(job.key, out current) && ReferenceEquals(current, job);
    }
/// <summary>
/// Marks the job finished with the error message and moves days that have the first status to the
/// second.
/// </summary>
private void CancelAvailabilityJob(ArchiveAvailabilityJob job, string message) {
            job.cancelled = true; job.complete = true; job.finishedUtc = DateTime.UtcNow; job.error = message;
            foreach (var day in job.days) if (day.status == Resources.Messages.Ba()) day.status = Resources.Messages.BB();
        }
/// <summary>
/// Starts jobs in creation order with at most two running locally. Reaching the limit returns,
/// leaving the remaining jobs for a later call. Stale jobs are cancelled rather than run. The flags
/// and counter are set before queuing, so a later call will not start the same job again.
/// </summary>
private void StartAvailabilityJobs() {
        if (stopped) return;
        foreach (var job in archiveAvailabilityJobs.Values.OrderBy(GetCreatedAt).ToArray()) {
            var runner = new AvailabilityJobRunner();
            runner.service = this;
            if (archiveAvailabilityLocalActive >= 2) return;
            if (job.localStarted || job.complete || job.cancelled) continue;
            if (!IsAvailabilityJobCurrent(job)) { CancelAvailabilityJob(job, Resources.Messages.Bb()); continue; }
            job.localStarted = true; job.localRunning = true; archiveAvailabilityLocalActive++;
            runner.job = job;
            ThreadPool.QueueUserWorkItem(runner.Run);
        }
    }
}
}
