/*
 * Works out, for one camera, plate and month, which days have a matching plate record, keeping one
 * status per day in an ArchiveAvailabilityJob. A job first gets a local pass in
 * RunLocalAvailabilityJob, which uses cached rows or local daily availability. Once localComplete
 * is set, StartPendingJobs may hand the job to RunCameraAvailabilityJob, which asks the camera by
 * searching runs of still-pending days.
 * Job fields, counters and the busy-camera set change only under ArchiveJobsGate, and each
 * worker's finally block frees its slot and calls StartPendingJobs again so queued work goes on.
 * The rest checks, hashes and caches encrypted archive documents on disk.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Resources;

namespace CameraArchive
{
internal partial class ArchiveService
{
    /// <summary>
    /// The callers shown all hold ArchiveJobsGate when calling this. Jobs are tried in the order
    /// given by GetCreatedAtValue.
    /// </summary>
    void StartPendingJobs()
    {
        if (stopped) return;
        StartAvailabilityJobs();
        foreach (ArchiveAvailabilityJob job in archiveAvailabilityJobs.Values.OrderBy<ArchiveAvailabilityJob, DateTime>(GetCreatedAtValue).ToArray())
        {
            // Availability and snapshot work share a limit of two camera lookups. With one of each
            // running, this returns and leaves the other jobs queued.
            if (archiveAvailabilityActive + archiveSnapshotActive >= 2) return;
            // Skips jobs whose local pass is unfinished, that were already started, completed or
            // cancelled, or whose camera is busy with another availability job or a snapshot, so
            // one camera gets at most one of these lookups.
            if (!job.localComplete || job.started || job.complete || job.cancelled || archiveAvailabilityBusyCameras.Contains(job.cameraId) || IsSnapshotCameraBusy(job.cameraId)) continue;
            if (!IsAvailabilityJobCurrent(job)) { CancelAvailabilityJob(job, Messages.Bb()); continue; }
            // The lease is taken before the job is marked started. RunCameraAvailabilityJob's
            // finally releases it, so each successful EnterNativeLease pairs with one
            // ExitNativeLease.
            try { EnterNativeLease(); }
            catch (Exception ex) { CancelAvailabilityJob(job, ex.Message); continue; }
            // startedUtc starts the 90-second budget that IsJobStillValid enforces.
            job.started = true; job.startedUtc = DateTime.UtcNow;
            job.running = true;
            // The counter and the busy-camera entry are undone in RunCameraAvailabilityJob's
            // finally.
            archiveAvailabilityActive++; archiveAvailabilityBusyCameras.Add(job.cameraId);
            ThreadPool.QueueUserWorkItem(delegate { RunCameraAvailabilityJob(job); });
        }
    }
    /// <summary>
    /// Must run under ArchiveJobsGate because it may cancel the job. A startedUtc of
    /// DateTime.MinValue means StartPendingJobs never started the job, so no time limit applies.
    /// </summary>
    bool IsJobStillValid(ArchiveAvailabilityJob job)
    {
        if (!IsAvailabilityJobCurrent(job)) { CancelAvailabilityJob(job, Messages.Bb()); return false; }
        if (job.startedUtc != DateTime.MinValue && DateTime.UtcNow - job.startedUtc > TimeSpan.FromSeconds(90)) { CancelAvailabilityJob(job, Messages.BC()); return false; }
        return true;
    }
    /// <summary>
    /// The local pass. Any exception cancels the job, with the Messages.Bb() reason if the job is
    /// no longer current. The finally always frees the local slot and restarts pending snapshots
    /// and jobs.
    /// </summary>
    void RunLocalAvailabilityJob(ArchiveAvailabilityJob job)
    {
        try
        {
            // end is the month's last second. For February 2024, month is Feb 1 00:00:00 and end
            // is Feb 29 23:59:59.
            DateTime month = new DateTime(job.year, job.monthNumber, 1), end = month.AddMonths(1).AddSeconds(-1);
            bool remote;
            List<Dictionary<string, string>> remoteRows = null;
            // When TryGetCachedRows returns true, the rows are taken to cover the whole month, so
            // every day can be decided without the camera.
            lock (ArchiveJobsGate) { if (!IsJobStillValid(job)) return; remote = TryGetCachedRows(job.camera, month, end, job.plate, out remoteRows); }
            if (remote)
            {
                HashSet<int> matches = new HashSet<int>();
                foreach (Dictionary<string, string> row in remoteRows)
                {
                    DateTime seen;
                    // A row whose time won't parse or falls outside the month aborts the whole job
                    // through the catch; it is not dropped. Day indexes are zero-based, so a row
                    // seen on the 5th marks index 4.
                    if (!DateTime.TryParse(FirstNonEmpty(row, new string[] { Messages.Bc() }), out seen) || seen < month || seen > end) throw new Exception(Messages.BD());
                    matches.Add(seen.Day - 1);
                }
                lock (ArchiveJobsGate)
                {
                    if (!IsJobStillValid(job)) return;
                    DateTime writeTime = DateTime.UtcNow; string checkedAt = writeTime.ToString(Messages.p());
                    // Matched days get Messages.BE() and all others Messages.Bd(), the same
                    // statuses RunCameraAvailabilityJob writes for found and not found.
                    for (int day = 0; day < job.days.Length; day++) { job.days[day].status = matches.Contains(day) ? Messages.BE() : Messages.Bd(); job.days[day].checkedAt = checkedAt; }
                    job.complete = true; job.finishedUtc = DateTime.UtcNow;
                }
                return;
            }
            // One entry per day is read, indexed up to job.days.Length. A null entry leaves that
            // day at its current status for the camera pass.
            string[] localDays = GetDailyAvailability(job.camera, month, end, job.plate);
            lock (ArchiveJobsGate)
            {
                if (!IsJobStillValid(job)) return; string checkedAt = DateTime.UtcNow.ToString(Messages.p());
                for (int day = 0; day < job.days.Length; day++) if (localDays[day] != null) { job.days[day].status = localDays[day]; job.days[day].checkedAt = checkedAt; }
                // localComplete is what lets StartPendingJobs pick the job up. If every day is
                // already set, the job completes here and never queries the camera.
                job.localComplete = true;
                if (job.days.All(IsStatusSet)) { job.complete = true; job.finishedUtc = DateTime.UtcNow; }
            }
        }
        catch (Exception ex) { lock (ArchiveJobsGate) CancelAvailabilityJob(job, IsAvailabilityJobCurrent(job) ? ex.Message : Messages.Bb()); }
        finally { lock (ArchiveJobsGate) { job.localRunning = false; archiveAvailabilityLocalActive--; StartPendingSnapshots(); StartPendingJobs(); } }
    }
    /// <summary>
    /// The camera pass. Like the local pass, it cancels on error and always frees its lease,
    /// counter and busy camera in finally.
    /// </summary>
    void RunCameraAvailabilityJob(ArchiveAvailabilityJob job)
    {
        try
        {
            DateTime month = new DateTime(job.year, job.monthNumber, 1);
            Queue<KeyValuePair<int, int>> queue = new Queue<KeyValuePair<int, int>>();
            // Collects maximal runs of consecutive days still at the initial status Messages.Ba().
            // Pending days 3 to 5 and day 9 give the zero-based ranges (2,4) and (8,8).
            lock (ArchiveJobsGate)
                for (int day = 0; day < job.days.Length; day++)
                    if (job.days[day].status == Messages.Ba()) { int first = day; while (day + 1 < job.days.Length && job.days[day + 1].status == Messages.Ba()) day++; queue.Enqueue(new KeyValuePair<int, int>(first, day)); }
            while (queue.Count > 0)
            {
                // Validity, including the 90-second limit, is checked before each query. The query
                // itself runs outside the lock.
                KeyValuePair<int, int> range; lock (ArchiveJobsGate) { if (!IsJobStillValid(job)) return; range = queue.Dequeue(); }
                // Range (2,4) in March gives start Mar 3 00:00:00 and end Mar 5 23:59:59.
                DateTime start = month.AddDays(range.Key), end = month.AddDays(range.Value + 1).AddSeconds(-1); DateTime? found = FindFirstArchivedDay(job.camera, start, end, job.plate);
                lock (ArchiveJobsGate)
                {
                    // Only currency is checked here, so a result that arrives after the time limit
                    // is still recorded.
                    if (!IsAvailabilityJobCurrent(job)) { CancelAvailabilityJob(job, Messages.Bb()); return; }
                    string checkedAt = DateTime.UtcNow.ToString(Messages.p());
                    // No record anywhere in the range settles every day in it as Messages.Bd().
                    if (found == null) { for (int day = range.Key; day <= range.Value; day++) { job.days[day].status = Messages.Bd(); job.days[day].checkedAt = checkedAt; } }
                    else
                    {
                        // A found date outside the queried range counts as an error and cancels
                        // the job.
                        int day = found.Value.Day - 1; if (found.Value.Year != job.year || found.Value.Month != job.monthNumber || day < range.Key || day > range.Value) throw new Exception(Messages.Be());
                        // Marks the found day and queues the parts on either side of it. Range
                        // (2,4) with a find at index 3 queues (2,2) and (4,4). Each query settles
                        // either a whole range or one day, so the loop ends.
                        job.days[day].status = Messages.BE(); job.days[day].checkedAt = checkedAt; if (range.Key < day) queue.Enqueue(new KeyValuePair<int, int>(range.Key, day - 1)); if (day < range.Value) queue.Enqueue(new KeyValuePair<int, int>(day + 1, range.Value));
                    }
                }
            }
            lock (ArchiveJobsGate) { job.complete = true; job.finishedUtc = DateTime.UtcNow; }
        }
        catch (Exception ex) { lock (ArchiveJobsGate) CancelAvailabilityJob(job, IsAvailabilityJobCurrent(job) ? ex.Message : Messages.Bb()); }
        finally { ExitNativeLease(); lock (ArchiveJobsGate) { job.running = false; archiveAvailabilityActive--; archiveAvailabilityBusyCameras.Remove(job.cameraId); StartPendingSnapshots(); StartPendingJobs(); } }
    }
    /// <summary>
    /// Asks the camera for one record (offset 0, count 1) in the window and returns that record's
    /// date, or null when there is none. In demo mode every range looks empty.
    /// </summary>
    DateTime? FindFirstArchivedDay(DeviceConfig camera, DateTime start, DateTime end, string plate)
    {
        if (demo) return null;
        object response;
        // Same-vendor cameras use QueryRecordsPage. Other cameras try three methods in turn and
        // fail only if all three throw, with all three messages joined into one error.
        if (IsSameVendor(camera)) response = QueryRecordsPage(camera, start, end, plate, 0, 1);
        else
        {
            try { response = QueryRecordPage(camera, start, end, plate, 0, 1); }
            catch (Exception first)
            {
                try { response = BuildRecordResponse(camera, start, end, plate, 0, 1); }
                catch (Exception second)
                {
                    try { response = QueryRecordsSynchronized(camera, start, end, plate, 0, 1); }
                    catch (Exception third) { throw new Exception(Messages.BF() + first.Message + Messages.Bf() + second.Message + Messages.BG() + third.Message); }
                }
            }
        }
        // Serializing and deserializing the response turns any response type into a plain
        // dictionary.
        Dictionary<string, object> parsed = CreateSerializer().Deserialize<Dictionary<string, object>>(CreateSerializer().Serialize(response));
        object rows;
        // A missing or non-enumerable rows entry is an error, not a "no record" result.
        if (!parsed.TryGetValue(Messages.Bg(), out rows) || !(rows is IEnumerable)) throw new Exception(Messages.BD());
        foreach (object item in (IEnumerable)rows)
        {
            Dictionary<string, object> row = item as Dictionary<string, object>;
            DateTime seen;
            // Only the first row is used. It must parse and fall inside the window.
            if (row == null || !DateTime.TryParse(GetString(row, Messages.Bc()), out seen) || seen < start || seen > end) throw new Exception(Messages.Be());
            return seen.Date;
        }
        object more;
        // Empty rows with the Messages.BH() flag set is an error, because no absence can be
        // concluded from it.
        if (parsed.TryGetValue(Messages.BH(), out more) && Convert.ToBoolean(more)) throw new Exception(Messages.Bh());
        return null;
    }
    /// <summary>
    /// Builds a one-day window from 00:00:00 to 23:59:59.
    /// </summary>
    bool HasArchivedDay(DeviceConfig camera, DateTime day, string plate)
    {
        return FindFirstArchivedDay(camera, day.Date, day.Date.AddDays(1).AddSeconds(-1), plate).HasValue;
    }
    /// <summary>
    /// Marks current jobs for the same camera as stale when a Messages.BI()-sourced result overlaps
    /// their month. This applies when either plate equals Messages.B(), the plates are equal, or
    /// any row falls in the month. CreateOrFindJob replaces stale jobs when no expected id is
    /// given.
    /// </summary>
    void MarkStaleCalendars(ArchiveSnapshotJob source, List<Dictionary<string, string>> rows)
    {
        if (source.source != Messages.BI()) return;
        foreach (ArchiveAvailabilityJob calendar in archiveAvailabilityJobs.Values.Where(delegate(ArchiveAvailabilityJob j) { return j.camera.id == source.camera.id && IsAvailabilityJobCurrent(j); }))
        {
            DateTime month = new DateTime(calendar.year, calendar.monthNumber, 1), end = month.AddMonths(1).AddSeconds(-1);
            // Skips calendars whose month does not overlap the source's start and end.
            if (source.end < month || source.start > end) continue;
            if (source.plate == Messages.B() || source.plate == calendar.plate || calendar.plate == Messages.B() || rows.Any(delegate(Dictionary<string, string> row) { DateTime seen; return DateTime.TryParse(FirstNonEmpty(row, new string[] { Messages.Bc() }), out seen) && seen >= month && seen <= end; }))
                calendar.stale = true;
        }
    }
    /// <summary>
    /// Runs entirely under ArchiveJobsGate and returns a snapshot for the caller to poll.
    /// </summary>
    object CreateOrFindJob(Dictionary<string, object> request)
    {
        lock (ArchiveJobsGate) {
        if (stopped) throw new Exception(Messages.Bi());
        // The month must match the Messages.F() format exactly, using the invariant culture.
        DateTime parsedMonth; if (!DateTime.TryParseExact(GetString(request, Messages.e()), Messages.F(), CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedMonth)) throw new Exception(Messages.BJ());
        DeviceConfig camera = FindArchiveCamera(GetString(request, Messages.aZ())); string plate = GetString(request, Messages.Bj()).Trim();
        // The limit is in UTF-8 bytes, 32 for same-vendor cameras and 31 otherwise, so multibyte
        // characters use up more of it. Control characters are rejected.
        if (Encoding.UTF8.GetByteCount(plate) > (IsSameVendor(camera) ? 32 : 31) || plate.Any(delegate(char c) { return char.IsControl(c); })) throw new Exception(Messages.BK());
        DateTime now = DateTime.UtcNow;
        // Housekeeping: cancels incomplete jobs that are no longer current and drops finished,
        // idle jobs after two minutes. ToArray allows removal while looping.
        foreach (ArchiveAvailabilityJob expired in archiveAvailabilityJobs.Values.ToArray())
        {
            if (!IsAvailabilityJobCurrent(expired) && !expired.complete) CancelAvailabilityJob(expired, Messages.Bb());
            if (!expired.running && !expired.localRunning && expired.complete && now - expired.finishedUtc >= TimeSpan.FromMinutes(2)) archiveAvailabilityJobs.Remove(expired.key);
        }
        string identity = ComputeCameraIdentity(camera);
        // The key hashes camera identity, month string and trimmed plate, so a repeated request
        // finds the same job.
        string key = ComputeHash(new Dictionary<string, object> { { Messages.Bk(), identity }, { Messages.e(), GetString(request, Messages.e()) }, { Messages.Bj(), plate } });
        bool replace = string.Equals(GetString(request, Messages.BL()), Messages.Bl(), StringComparison.OrdinalIgnoreCase);
        string expectedId = GetString(request, Messages.BM()), cancel = GetString(request, Messages.Bm());
        ArchiveAvailabilityJob existing; bool found = archiveAvailabilityJobs.TryGetValue(key, out existing);
        // Unless replace is requested, a given expected id must match the job stored under the
        // key; otherwise the request fails.
        if (!replace && expectedId != Messages.B() && (!found || existing.id != expectedId)) throw new Exception(Messages.BN());
        // Cancels every job carrying the given id, which may include the one just found.
        if (cancel != Messages.B()) foreach (ArchiveAvailabilityJob item in archiveAvailabilityJobs.Values.Where(delegate(ArchiveAvailabilityJob j) { return j.id == cancel; }).ToArray()) CancelAvailabilityJob(item, Messages.Bn());
        // Because && binds tighter than ||, a cancelled or stale job is replaced only when no
        // expected id is given. A missing job or a replace request always creates a new one.
        if (!found || replace || (existing.cancelled || existing.stale) && expectedId == Messages.B())
        {
            // existing stays null when TryGetValue found nothing.
            if (existing != null) CancelAvailabilityJob(existing, Messages.Bb());
            // The camera is copied through the serializer, so the job keeps its own DeviceConfig.
            // The month's day count sets the array size, 29 for February 2024, and every day
            // starts at Messages.Ba().
            existing = new ArchiveAvailabilityJob { key = key, id = Guid.NewGuid().ToString(Messages.af()), cameraId = camera.id, identity = identity, camera = CreateSerializer().Deserialize<DeviceConfig>(CreateSerializer().Serialize(camera)), month = GetString(request, Messages.e()), plate = plate, year = parsedMonth.Year, monthNumber = parsedMonth.Month, localEpoch = Interlocked.Read(ref archiveLocalEpoch), days = Enumerable.Range(1, DateTime.DaysInMonth(parsedMonth.Year, parsedMonth.Month)).Select(delegate(int d) { return new ArchiveDay { date = d.ToString(), status = Messages.Ba(), checkedAt = "" }; }).ToArray() };
            archiveAvailabilityJobs[key] = existing;
        }
        // Keeps about 64 jobs. With 70 jobs, the 6 earliest-finished completed jobs other than
        // this one are cancelled and removed.
        foreach (ArchiveAvailabilityJob old in archiveAvailabilityJobs.Values.Where(delegate(ArchiveAvailabilityJob j) { return j != existing && j.complete; }).OrderBy(delegate(ArchiveAvailabilityJob j) { return j.finishedUtc; }).Take(Math.Max(0, archiveAvailabilityJobs.Count - 64)).ToArray()) { CancelAvailabilityJob(old, Messages.Bb()); archiveAvailabilityJobs.Remove(old.key); }
        StartPendingJobs();
        // busy stays true until the job completes or is cancelled; pollMs suggests the polling
        // interval.
        return new { jobId = existing.id, cameraId = existing.cameraId, month = existing.month, plate = existing.plate, busy = !existing.complete && !existing.cancelled, days = existing.days.Select(delegate(ArchiveDay day) { return new { day = day.date, status = day.status, checkedAt = day.checkedAt }; }).ToArray(), error = existing.error, pollMs = 120 };
        }
    }
    /// <summary>
    /// CompareExchange makes sure every thread gets the same lock object, even if two create one at
    /// once.
    /// </summary>
    object ArchiveLocalStoreGate { get { if (archiveLocalStoreGate == null) Interlocked.CompareExchange(ref archiveLocalStoreGate, new object(), null); return archiveLocalStoreGate; } }
    /// <summary>
    /// Replacing '+' and '/' and stripping trailing '=' lets the hash be used in file names and
    /// patterns.
    /// </summary>
    static string ComputeFileSafeHash(string id)
    {
        Dictionary<string, object> material = new Dictionary<string, object>();
        material.Add(Messages.BO(), id);
        return ComputeHash(material).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }
    /// <summary>
    /// Any change to id, vendor, address, ports or channel gives a different key and so a different
    /// bucket.
    /// </summary>
    string BuildCameraKey(DeviceConfig camera)
    {
        return ComputeHash(new Dictionary<string, object> {
            { Messages.aZ(), camera.id },
            { Messages.Bo(), camera.vendor },
            { Messages.Z(), camera.ip },
            { Messages.aa(), camera.httpPort },
            { Messages.aB(), camera.sdkPort },
            { Messages.BP(), camera.channel }
        });
    }
    /// <summary>
    /// Drops sub-second ticks and clears the Kind: 12:00:00.750 becomes 12:00:00.
    /// </summary>
    static DateTime TruncateToSecond(DateTime value)
    {
        return new DateTime(value.Ticks - (value.Ticks % TimeSpan.TicksPerSecond), DateTimeKind.Unspecified);
    }
    static string FormatArchiveTime(DateTime value)
    {
        return TruncateToSecond(value).ToString(Messages.Bp(), CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Throws IOException so a bad time inside a document is reported like any other file error.
    /// </summary>
    static DateTime ParseArchiveTime(string value)
    {
        DateTime parsed;
        if (!DateTime.TryParseExact(value, Messages.Bp(), CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
            throw new IOException(Messages.BQ());
        return parsed;
    }
    /// <summary>
    /// The id must match Messages.Bq() before it becomes a path segment; a null id is tested as
    /// Messages.B().
    /// </summary>
    string GetCameraDirectory(DeviceConfig camera)
    {
        if (!Regex.IsMatch(camera.id ?? Messages.B(), Messages.Bq())) throw new IOException(Messages.BR());
        return Path.Combine(dataDir, Messages.n(), camera.id);
    }
    /// <summary>
    /// ValidateDocument recomputes this same bucket form from a document's identity, source and
    /// plate.
    /// </summary>
    string ComputeBucket(DeviceConfig camera, string source, string plate)
    {
        return ComputeFileSafeHash(BuildCameraKey(camera) + Messages.P() + source + Messages.P() + plate);
    }
    /// <summary>
    /// The path's second segment must equal cameraId and its third is the file name. The text may
    /// be at most 8 MiB. The Messages.Bt() kind holds only windows (at most 4096, each with unique
    /// shard names); the Messages.Bv() kind holds only rows with size limits.
    /// </summary>
    void ValidateDocument(string relative, string json)
    {
        if (!Regex.IsMatch(relative ?? Messages.B(), Messages.M()) || json == null || Encoding.UTF8.GetByteCount(json) > 8 * 1024 * 1024) throw new IOException(Messages.Br());
        ArchiveDocument doc = CreateSerializer().Deserialize<ArchiveDocument>(json);
        string[] parts = relative.Split('/');
        // The bucket must equal the hash of identity, source and plate, so a file placed under
        // another bucket fails.
        if (doc == null || doc.product != Messages.T() || doc.format != 1 || doc.cameraId != parts[1] || string.IsNullOrEmpty(doc.identity) || doc.identity.Length > 128 || !Regex.IsMatch(doc.bucket ?? Messages.B(), Messages.BS()) || (doc.source != Messages.BI() && doc.source != Messages.Bs()) || doc.plate == null || Encoding.UTF8.GetByteCount(doc.plate) > 32 || doc.bucket != ComputeFileSafeHash(doc.identity + Messages.P() + doc.source + Messages.P() + doc.plate) || doc.windows == null || doc.rows == null) throw new IOException(Messages.BT());
        if (doc.kind == Messages.Bt()) {
            if (parts[2] != Messages.BU() + doc.bucket + Messages.aG() || doc.windows.Count > 4096 || doc.rows.Count != 0) throw new IOException(Messages.Bu());
            foreach (ArchiveWindow window in doc.windows) {
                DateTime start = ParseArchiveTime(window.start), end = ParseArchiveTime(window.end);
                // Shard names must be this bucket's shard names, at most 256 of them and no
                // duplicates.
                if (end < start || !DateTime.TryParse(window.checkedUtc, out _) || window.shards == null || window.shards.Count > 256 || window.shards.Distinct(StringComparer.Ordinal).Count() != window.shards.Count || window.shards.Any(item => !Regex.IsMatch(item ?? "", Messages.BW() + doc.bucket + Messages.Bw()))) throw new IOException(Messages.BV());
            }
        } else if (doc.kind == Messages.Bv()) {
            if (!Regex.IsMatch(parts[2], Messages.BW() + doc.bucket + Messages.Bw()) || doc.windows.Count != 0 || doc.rows.Count > MaxParkingIds) throw new IOException(Messages.BX());
            // Each row needs a parseable time, at most 1024 fields, keys up to 160 bytes and
            // values up to 8192 bytes.
            foreach (Dictionary<string, string> row in doc.rows) if (row == null || row.Count > 1024 || !DateTime.TryParse(FirstNonEmpty(row, new string[] { Messages.Bc() }), out _) || row.Any(item => Encoding.UTF8.GetByteCount(item.Key ?? "") > 160 || Encoding.UTF8.GetByteCount(item.Value ?? "") > 8192)) throw new IOException(Messages.Bx());
        } else throw new IOException(Messages.BY());
    }
    static string ResolveExistingPath(string path)
    {
        // Uses the Messages.aH()-suffixed path when that file exists, otherwise the plain path.
        return File.Exists(path + Messages.aH()) ? path + Messages.aH() : path;
    }
    /// <summary>
    /// A cache hit needs length, last-write and creation times all unchanged. The file is checked
    /// before and after reading, and the result is kept only if nothing changed and the text is at
    /// most 4 MiB. The cache holds at most 8 entries and 16 MiB, evicting by key order.
    /// </summary>
    ArchiveDocument LoadCachedDocument(string cameraId, string relative)
    {
        string archiveName = Messages.By() + cameraId + Messages.BZ() + relative;
        string fullPath = Path.Combine(dataDir, archiveName.Replace('/', Path.DirectorySeparatorChar));
        string actualPath = ResolveExistingPath(fullPath);
        FileInfo existing = new FileInfo(actualPath);
        bool existed = existing.Exists;
        long priorLength = existed ? existing.Length : 0, priorWrite = existed ? existing.LastWriteTimeUtc.Ticks : 0, priorCreate = existed ? existing.CreationTimeUtc.Ticks : 0;
        CacheFile cached;
        if (archiveLocalDecoded != null && archiveLocalDecoded.TryGetValue(fullPath, out cached) && existing.Exists && cached.length == existing.Length && cached.ticks == existing.LastWriteTimeUtc.Ticks && cached.created == existing.CreationTimeUtc.Ticks) return cached.document;
        if (archiveLocalDecoded != null) archiveLocalDecoded.Remove(fullPath);
        string json = FileProtection.ReadEncryptedFile(fullPath); ValidateDocument(archiveName, json);
        ArchiveDocument result = CreateSerializer().Deserialize<ArchiveDocument>(json);
        FileInfo completed = new FileInfo(ResolveExistingPath(fullPath));
        int bytes = Encoding.UTF8.GetByteCount(json);
        if (existed && completed.Exists && priorLength == completed.Length && priorWrite == completed.LastWriteTimeUtc.Ticks && priorCreate == completed.CreationTimeUtc.Ticks && bytes <= 4 * 1024 * 1024) {
            if (archiveLocalDecoded == null) archiveLocalDecoded = new Dictionary<string, CacheFile>(StringComparer.OrdinalIgnoreCase);
            archiveLocalDecoded[fullPath] = new CacheFile { length = completed.Length, ticks = completed.LastWriteTimeUtc.Ticks, created = completed.CreationTimeUtc.Ticks, bytes = bytes, document = result };
            while (archiveLocalDecoded.Count > 8) archiveLocalDecoded.Remove(archiveLocalDecoded.Keys.First());
            while (archiveLocalDecoded.Values.Sum(item => (long)item.bytes) > 16 * 1024 * 1024) archiveLocalDecoded.Remove(archiveLocalDecoded.Keys.First());
        }
        return result;
    }
    /// <summary>
    /// Copies header fields and makes a new list of the same window objects, with empty rows.
    /// </summary>
    static ArchiveDocument CloneDocumentHeader(ArchiveDocument doc)
    {
        return new ArchiveDocument { product = doc.product, kind = doc.kind, cameraId = doc.cameraId, identity = doc.identity, source = doc.source, plate = doc.plate, bucket = doc.bucket, cameraClock = doc.cameraClock, clockCheckedUtc = doc.clockCheckedUtc, format = doc.format, windows = doc.windows.ToList(), rows = new List<Dictionary<string, string>>() };
    }
    /// <summary>
    /// Only hands the parameters to an ArchiveRowEnumerator; no rows are read in this method.
    /// </summary>
    IEnumerable<Dictionary<string, string>> ReadArchiveRows(DeviceConfig camera, ArchiveDocument local, ArchiveWindow window, DateTime start, DateTime end, string plate)
    {
        return new ArchiveRowEnumerator(-2) {
            owner = this, camera = camera, local = local, window = window, start = start, end = end, plate = plate
        };
    }
}
}
