/*
 * Merges locally stored plate records with fresh device queries for the parts of a time window
 * that storage does not cover. It checks fetched pages against stored rows, saves the new ranges
 * as daily slices, and marks which days of a month hold records. Snapshot jobs run on the thread
 * pool in two stages: a local preparation that collects stored rows, then a device fetch that
 * reuses those rows. All job bookkeeping is shared state guarded by ArchiveJobsGate. Each job
 * carries the local epoch, so ResetCaches makes in-flight work discard its results.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Resources;

namespace CameraArchive
{
    internal partial class ArchiveService : IDisposable
    {
        /// <summary>
        /// Returns stored rows merged with rows queried for every uncovered gap, plus a re-query of
        /// the recent tail. A failed query falls back to stored rows only, but only when some
        /// coverage was stored. ArchiveException, thrown by progress callbacks on cancel or
        /// timeout, always propagates.
        /// </summary>
        private FetchResult SyncArchive(DeviceConfig camera, string source, DateTime start, DateTime end, string plate, bool refresh, long localEpoch, Func<DateTime, DateTime, List<Dictionary<string, string>>> queryArchive, Func<DateTime?> serverClock, Action<string, int, int> progress, CameraRangeResult preparedStoredOnly = null)
        {
            // Whole-second bounds keep comparisons with saved coverage and row times consistent.
            start = TruncateToSecond(start);
            end = TruncateToSecond(end);
            // A job whose local preparation already ran passes its collected rows here, so storage
            // is not read twice.
            var stored = preparedStoredOnly ?? CollectRows(camera, source, start, end, plate);
            var result = new FetchResult { rows = stored.rows, storedRecords = stored.rows.Count };
            // These are the uncovered gaps; an empty list means stored coverage spans the whole
            // window.
            var gaps = SubtractWindows(start, end, stored.coverage);
            var clock = GetCameraClock(stored);
            // The tail is treated as still changing when end falls within ten minutes of the
            // camera clock. For example, with clock 12:00:00 and end 11:55:00, 11:55 >= 11:50, so
            // tail is true.
            var tail = clock.HasValue && end >= clock.Value.AddMinutes(-10);
            // Without any clock the range always counts as mutable.
            result.mutableRange = tail || !clock.HasValue;
            // Fully covered, not forced and not near the clock: return stored rows without
            // contacting the device.
            if (gaps.Count == 0 && !refresh && !tail) return result;
            if (gaps.Count > 0)
            {
                // The server clock is queried only when a device call will happen anyway, and it
                // replaces the stored clock.
                var server = serverClock == null ? (DateTime?)null : serverClock();
                if (server != null) clock = server;
            }
            result.mutableRange = !clock.HasValue || end >= clock.Value.AddMinutes(-10);
            var missing = new List<KeyValuePair<DateTime, DateTime>>(gaps);
            // The tail query restarts ten minutes before the latest stored coverage end inside the
            // window. For example, coverage ending at 11:40 with tailEnd 11:55 gives the range
            // 11:30–11:55, clamped to start.
            if (refresh || tail)
            {
                var tailEnd = end;
                if (clock.HasValue && tailEnd > clock.Value) tailEnd = TruncateToSecond(clock.Value);
                var covered = stored.coverage.Where(pair => pair.Value >= start && pair.Key <= tailEnd).Select(pair => pair.Value).ToArray();
                var last = covered.Length == 0 ? tailEnd : covered.Max();
                if (last > tailEnd) last = tailEnd;
                var begin = last.AddMinutes(-10);
                if (begin < start) begin = start;
                if (tailEnd >= start) missing.Add(new KeyValuePair<DateTime, DateTime>(begin, tailEnd));
            }
            // Merging prevents the tail range and an overlapping gap from being queried twice.
            missing = MergeWindows(missing);
            // Ranges are clipped to the clock, and ranges that begin after it are dropped.
            if (clock.HasValue) missing = missing.Select(pair => new KeyValuePair<DateTime, DateTime>(pair.Key, pair.Value > clock.Value ? TruncateToSecond(clock.Value) : pair.Value)).Where(pair => pair.Key <= pair.Value).ToList();
            // Seeding the buffer with stored rows lets queried rows merge with them into one
            // ordered list.
            var merged = new RowBuffer();
            merged.AddRows(stored.rows);
            var queried = new List<string[]>();
            try
            {
                foreach (var range in missing)
                {
                    if (progress != null) progress(Messages.bl(), result.storedRecords, result.fetchedRanges);

                    var fetched = queryArchive(range.Key, range.Value);
                    // A null answer, or any row earlier than the requested start, means the device
                    // ignored the filter. The IOException sends control to the fallback below.
                    if (fetched == null || fetched.Any(row => DateTime.Parse(FirstNonEmpty(row, new[] { Messages.Bc() })) < range.Key)) throw new IOException(Messages.bM());
                    merged.AddRows(fetched);
                    // Plate sets are stored in the same order as missing, so the check after the
                    // loop can index both by i.
                    queried.Add(fetched.Select(row => PlateOf(row)).Where(text => text.Length > 0).Distinct().ToArray());
                    result.fetchedRanges++;
                }
            }
            catch (ArchiveException) { throw; }
            catch (Exception ex)
            {
                // With nothing stored there is no fallback result, so the failure propagates.
                if (stored.coverage.Count == 0) throw;
                result.coverageComplete = gaps.Count == 0;
                result.storedOnly = true;
                result.warning = Messages.bm() + ex.Message;
                return result;
            }

            // Plates stored inside a fetched range must share at least one value with the plates
            // the device returned. When both sets are non-empty but disjoint, the answer is
            // treated as describing other data. This throw is outside the try, so it reaches the
            // caller instead of the fallback.
            for (var i = 0; i < missing.Count; i++)
            {
                var expected = stored.rows.Where(row =>
                {
                    var time = DateTime.Parse(FirstNonEmpty(row, new[] { Messages.Bc() }));
                    return time >= missing[i].Key && time <= missing[i].Value;
                }).Select(row => PlateOf(row)).Where(text => text.Length > 0).Distinct().ToArray();
                var actualPlates = queried[i];
                if (expected.Length > 0 && actualPlates.Length > 0 && !expected.Intersect(actualPlates).Any()) throw new IOException(Messages.bN());
            }

            var queriedRows = merged.GetOrderedRows();
            var coverageRanges = new List<KeyValuePair<DateTime, DateTime>>(stored.coverage);
            // The storage label records whether anything was fetched and saved.
            result.storage = missing.Count == 0 ? Messages.bO() : Messages.bn();
            try
            {
                foreach (var range in missing)
                {
                    // The saved coverage end is derived per range. With a clock it is clipped to
                    // the clock. Without one it starts one second before the range, so nothing is
                    // saved unless rows exist, and it then grows to the latest row. For example,
                    // range 10:00–11:00, no clock, latest row 10:42 saves 10:00–10:42.
                    var saveEnd = range.Value;
                    var rowTimes = queriedRows.Where(row =>
                    {
                        var time = DateTime.Parse(FirstNonEmpty(row, new[] { Messages.Bc() }));
                        return time >= range.Key && time <= range.Value;
                    }).Select(row => DateTime.Parse(FirstNonEmpty(row, new[] { Messages.Bc() }))).ToArray();
                    if (clock.HasValue && saveEnd > clock.Value) saveEnd = TruncateToSecond(clock.Value);
                    else if (!clock.HasValue) saveEnd = range.Key.AddSeconds(-1);
                    if (rowTimes.Length > 0 && rowTimes.Max() > saveEnd) saveEnd = rowTimes.Max();
                    // A saveEnd below the range start means no saveable data, so no slice or
                    // coverage is written.
                    if (saveEnd >= range.Key)
                    {
                        // The lambda captures this copy of saveEnd for use in its filter.
                        var savedRange = saveEnd;
                        WriteDailySlices(camera, source, plate, range.Key, saveEnd, queriedRows.Where(row =>
                        {
                            var time = DateTime.Parse(FirstNonEmpty(row, new[] { Messages.Bc() }));
                            return time >= range.Key && time <= savedRange;
                        }).ToList(), clock, localEpoch);
                        // Coverage grows only for ranges that were written, so the completeness
                        // test below reflects what is now saved.
                        coverageRanges.Add(new KeyValuePair<DateTime, DateTime>(range.Key, saveEnd));
                    }
                }
            }
            catch (ArchiveException) { throw; }
            catch (Exception ex)
            {
                // A save failure still returns the merged rows; only the storage label and the
                // warning change.
                result.storage = Messages.bo();
                result.warning = Messages.bP() + ex.Message;
            }
            result.rows = queriedRows;
            result.coverageComplete = SubtractWindows(start, end, coverageRanges).Count == 0;
            // Without any clock, a further note is appended to the warning. It is joined by a
            // separator unless the warning still equals its Messages.B() value.
            if (clock == null) result.warning = result.warning + (result.warning == Messages.B() ? Messages.B() : Messages.bp()) + Messages.bQ();
            return result;
        }

        /// <summary>
        /// Bumping the epoch makes IsSnapshotCurrent false for every existing job, so running
        /// workers discard their results. The two locks are taken one after the other, never
        /// nested.
        /// </summary>
        private void ResetCaches()
        {
            lock (ArchiveLocalStoreGate)
            {
                Interlocked.Increment(ref archiveLocalEpoch);
                archiveLocalDecoded = null;
            }
            lock (ArchiveJobsGate)
            {
                foreach (var job in archiveSnapshots.Values) CancelSnapshot(job);
                foreach (var job in archiveAvailabilityJobs.Values) CancelAvailabilityJob(job, Messages.bq());
                RemoveStaleSnapshots();
            }
        }

        /// <summary>
        /// Returns one cell per day of the start month. A day with a record gets the Messages.BE()
        /// mark. Otherwise a day whose whole span is covered by storage gets Messages.Bd(). All
        /// other cells stay null. Cell indexes match calendar days only when start is the first day
        /// of the month.
        /// </summary>
        private string[] GetDailyAvailability(DeviceConfig camera, DateTime start, DateTime end, string plate)
        {
            var result = CollectRows(camera, Messages.BI(), start, end, plate);
            var cells = new string[DateTime.DaysInMonth(start.Year, start.Month)];
            var recordDays = new HashSet<int>();
            foreach (var row in result.rows)
            {
                var day = DateTime.Parse(FirstNonEmpty(row, new[] { Messages.Bc() }));
                // Rows outside the window are ignored, even if CollectRows returned them.
                if (day >= start && day <= end) recordDays.Add(day.Day - 1);
            }
            for (int day = 0; day < cells.Length; day++)
            {
                DateTime cellStart = start.AddDays(day), cellEnd = cellStart.AddDays(1).AddSeconds(-1);
                // A record mark takes priority over the covered mark.
                if (recordDays.Contains(day)) cells[day] = Messages.BE();
                else if (SubtractWindows(cellStart, cellEnd, result.coverage).Count == 0) cells[day] = Messages.Bd();
            }
            return cells;
        }
        /// <summary>
        /// CompareExchange ensures concurrent first callers all end up locking the same object.
        /// </summary>
        private object ArchiveJobsGate { get { if (archiveJobsGate == null) Interlocked.CompareExchange(ref archiveJobsGate, new object(), null); return archiveJobsGate; } }
        /// <summary>
        /// The key is a hash of the serialized camera configuration, so any configuration change
        /// yields a new key.
        /// </summary>
        private static string ComputeCacheKey(DeviceConfig camera) { return ComputeHash(new Dictionary<string, object> { { Messages.BA(), CreateSerializer().Serialize(camera) } }); }
        /// <summary>
        /// A job is current only while the service runs, the job is not cancelled, the epoch is
        /// unchanged, and the camera is still archived. The job must also still be the exact object
        /// registered under its id.
        /// </summary>
        private bool IsSnapshotCurrent(ArchiveSnapshotJob job) { return !stopped && !job.cancelled && job.localEpoch == Interlocked.Read(ref archiveLocalEpoch) && IsCameraArchived(job.camera) && archiveSnapshots.TryGetValue(job.id, out ArchiveSnapshotJob current) && ReferenceEquals(job, current); }
        private bool IsSnapshotCameraBusy(string cameraId) { return archiveSnapshotBusyCameras.Contains(cameraId); }
        /// <summary>
        /// Dropping rows frees memory; workers notice the cancelled flag at their next currency
        /// check.
        /// </summary>
        private void CancelSnapshot(ArchiveSnapshotJob job) { job.cancelled = true; job.rows = null; }
        // Callers must hold ArchiveJobsGate.
        private void RemoveStaleSnapshots()
        {
            var now = DateTime.UtcNow;
            foreach (var job in archiveSnapshots.Values.ToArray())
                if (!IsSnapshotCurrent(job) || (!job.running && !job.localRunning && now - job.lastUsedUtc > TimeSpan.FromMinutes(10)))
                {
                    CancelSnapshot(job);
                    if (!job.running && !job.localRunning) archiveSnapshots.Remove(job.id);
                }
        }
        /// <summary>
        /// Starts at most two concurrent local preparations, picking jobs by finished time, or by
        /// last use for unfinished jobs.
        /// </summary>
        private void StartLocalPreparations()
        {
            if (stopped) return;
            foreach (var job in archiveSnapshots.Values.OrderBy(item => item.finishedUtc == DateTime.MinValue ? item.lastUsedUtc : item.finishedUtc).ToArray())
            {
                if (archiveSnapshotLocalActive >= 2) return;
                if (job.localStarted || job.complete || job.cancelled || job.isReplacement) continue;
                if (!IsSnapshotCurrent(job)) { CancelSnapshot(job); continue; }
                job.localStarted = true;
                job.localRunning = true;
                archiveSnapshotLocalActive++;
                ThreadPool.QueueUserWorkItem(_ => RunLocalSnapshotJob(job));
            }
        }
        /// <summary>
        /// Device fetches share a cap of two with availability jobs. A camera busy with either kind
        /// of job is skipped.
        /// </summary>
        private void StartPendingSnapshots()
        {
            if (stopped) return;
            StartLocalPreparations();
            foreach (var job in archiveSnapshots.Values.OrderBy(item => item.finishedUtc == DateTime.MinValue ? item.lastUsedUtc : item.finishedUtc).ToArray())
            {
                if (archiveSnapshotActive + archiveAvailabilityActive >= 2) return;
                if (!job.localComplete || job.started || job.cancelled || job.complete || job.isReplacement || archiveSnapshotBusyCameras.Contains(job.camera.id) || archiveAvailabilityBusyCameras.Contains(job.camera.id)) continue;
                if (!IsSnapshotCurrent(job)) { CancelSnapshot(job); continue; }
                // When no native lease can be obtained, the job finishes with that error instead
                // of waiting.
                try { EnterNativeLease(); }
                catch (Exception ex)
                {
                    job.error = ex.Message;
                    job.complete = true;
                    job.finishedUtc = DateTime.UtcNow;
                    continue;
                }
                job.started = true;
                job.startedUtc = DateTime.UtcNow;
                job.running = true;
                archiveSnapshotActive++;
                archiveSnapshotBusyCameras.Add(job.camera.id);
                ThreadPool.QueueUserWorkItem(_ => RunSnapshotJob(job));
            }
        }
        /// <summary>
        /// Progress callbacks double as abort points: an ArchiveException here stops a fetch that
        /// is stale or has run more than five minutes.
        /// </summary>
        private void ReportProgress(ArchiveSnapshotJob job, int scanned, int matched)
        {
            lock (ArchiveJobsGate)
            {
                if (!IsSnapshotCurrent(job)) throw new ArchiveException(Messages.bR());
                if (job.startedUtc != DateTime.MinValue && DateTime.UtcNow - job.startedUtc > TimeSpan.FromMinutes(5)) throw new ArchiveException(Messages.br());
                job.scanned = scanned;
                job.matched = matched;
            }
        }

        /// <summary>
        /// Each row is key-sorted before serializing, so key order does not change the hash. Rows
        /// are newline-separated and the digest is returned as Base64.
        /// </summary>
        private static string ComputeRowsHash(List<Dictionary<string, string>> rows)
        {
            using (var sha = SHA256.Create()) { foreach (var row in rows) { var bytes = Encoding.UTF8.GetBytes(CreateSerializer().Serialize(new SortedDictionary<string, string>(row))); sha.TransformBlock(bytes, 0, bytes.Length, bytes, 0); var newline = new byte[] { 10 }; sha.TransformBlock(newline, 0, 1, newline, 0); } sha.TransformFinalBlock(new byte[0], 0, 0); return Convert.ToBase64String(sha.Hash); }
        }
        private static void CopySnapshotResult(ArchiveSnapshotJob job, FetchResult result)
        {
            job.storedRecords = result.storedRecords; job.fetchedRanges = result.fetchedRanges; job.archiveStorage = result.storage; job.storageWarning = result.warning; job.coverageComplete = result.coverageComplete; job.storedOnly = result.storedOnly; job.mutableRange = result.mutableRange;
        }
        /// <summary>
        /// Each gap query becomes a temporary job with the gap bounds. Progress from every level is
        /// routed back to the real job.
        /// </summary>
        private FetchResult RunSnapshotFetch(ArchiveSnapshotJob job)
        {
            ReportProgress(job, 0, 0);
            return SyncArchive(job.camera, job.source, job.start, job.end, job.plate, job.refresh, job.localEpoch, (queryStart, queryEnd) =>
            {
                var range = new ArchiveSnapshotJob { camera = job.camera, source = job.source, plate = job.plate, start = queryStart, end = queryEnd };
                return LoadSnapshotRows(range, (scanned, matched) => ReportProgress(job, scanned, matched));
            }, () => QueryCameraClock(job), (text, scanned, matched) => ReportProgress(job, scanned, matched), job.preparedLocal);
        }
        private List<Dictionary<string, string>> FetchSnapshotRows(ArchiveSnapshotJob job)
        {
            FetchResult result = RunSnapshotFetch(job);
            CopySnapshotResult(job, result);
            return result.rows;
        }
        /// <summary>
        /// Demo mode returns no rows. Otherwise it uses the same-vendor path or the paged camera
        /// path. For any other source it tries three interfaces in turn, resetting progress between
        /// attempts. When all three fail, the combined error carries each message.
        /// </summary>
        private List<Dictionary<string, string>> LoadSnapshotRows(ArchiveSnapshotJob job, Action<int, int> progress)
        {
            if (demo) return new List<Dictionary<string, string>>();
            if (IsSameVendor(job.camera)) return FetchAllRecords(job.camera, job.start, job.end, job.plate, 0, int.MaxValue, progress).records;
            if (job.source == Messages.Bs()) return PageThroughCameraRecords(job, progress);
            try
            {
                return FetchRecordPage(job.camera, job.start, job.end, job.plate, 0, int.MaxValue, progress).records;
            }
            catch (ArchiveException) { throw; }
            catch (Exception primary)
            {
                if (progress != null) progress(0, 0);
                try { return FetchRecordsFromWeb(job.camera, job.start, job.end, job.plate, 0, int.MaxValue, progress).records; }
                catch (ArchiveException) { throw; }
                catch (Exception middle)
                {
                    if (progress != null) progress(0, 0);
                    try { return FindRecordsInSdk(job.camera, job.start, job.end, job.plate, 0, int.MaxValue, progress).records; }
                    catch (ArchiveException) { throw; }
                    catch (Exception secondary) { throw new Exception(Messages.bS() + primary.Message + Messages.Bf() + middle.Message + Messages.BG() + secondary.Message); }
                }
            }
        }
        /// <summary>
        /// The page value sent is a row offset, advanced by the number of rows received.
        /// </summary>
        private List<Dictionary<string, string>> PageThroughCameraRecords(ArchiveSnapshotJob job, Action<int, int> progress)
        {
            var records = new List<Dictionary<string, string>>();
            var seenPages = new HashSet<string>();
            var reporter = new FetchProgressReporter(true, progress);
            var page = 0;
            Dictionary<string, object> response;
            while (true)
            {
                // A serializer round trip turns the parsed response into plain dictionaries and
                // lists.
                response = CreateSerializer().Deserialize<Dictionary<string, object>>(CreateSerializer().Serialize(SearchPassageRecords(job.camera, new Dictionary<string, object> { { Messages.bs(), job.start.ToString(Messages.Bp()) }, { Messages.bT(), job.end.ToString(Messages.Bp()) }, { Messages.Bj(), job.plate }, { Messages.K(), page } })));
                var list = response[Messages.Bg()] as IEnumerable;
                if (list == null) throw new Exception(Messages.bt());
                var pageCount = 0;
                foreach (var item in list) { var row = CreateSerializer().Deserialize<Dictionary<string, string>>(CreateSerializer().Serialize(item)); records.Add(row); reporter.ChargeRow(row, records.Count); pageCount++; }
                var hasNext = string.Equals(GetString(response, Messages.BH()), Messages.Bl(), StringComparison.OrdinalIgnoreCase);
                // Pages hold at most 50 rows. A next flag on a page shorter than 50 is rejected.
                // For example, 50 rows with next continues at offset 50, while 30 rows with next
                // throws.
                if (pageCount > 50 || (hasNext && pageCount != 50)) throw new Exception(Messages.bU());
                // A repeated page hash means the device is serving the same page again, which
                // would otherwise loop forever.
                if (pageCount > 0 && !seenPages.Add(ComputeHash(new Dictionary<string, object> { { Messages.bu(), response[Messages.Bg()] } }))) throw new Exception(Messages.bV());
                page += pageCount;
                reporter.ReportProgress(page, records.Count);
                if (!hasNext) break;
            }
            return records;
        }
        /// <summary>
        /// A stored-only result finishes with its warning as the error. When the fetched rows hash
        /// the same as the job's rows, the job is updated in place. Otherwise a finished
        /// replacement entry holds the new rows. It is flagged isReplacement so the schedulers skip
        /// it, and the original points to it through replacementId.
        /// </summary>
        private void CompleteSnapshot(ArchiveSnapshotJob job, FetchResult result, string rowsHash)
        {
            if (!IsSnapshotCurrent(job)) return;
            job.complete = true; job.finishedUtc = DateTime.UtcNow; job.lastUsedUtc = DateTime.UtcNow; job.preparedLocal = null;
            job.fetchedRanges = result.fetchedRanges;
            if (result.storedOnly)
            {
                job.error = result.warning;
                job.storageWarning = result.warning;
                return;
            }
            job.error = Messages.B();
            // Calendars are marked stale only when something was actually fetched.
            if (result.fetchedRanges > 0) MarkStaleCalendars(job, result.rows);
            if (job.rowsHash == rowsHash) { CopySnapshotResult(job, result); job.coldCache = false; job.matched = job.rows.Count; }
            else
            {
                var replacement = new ArchiveSnapshotJob { id = Guid.NewGuid().ToString(Messages.af()), key = job.key, identity = job.identity, source = job.source, plate = job.plate, camera = job.camera, start = job.start, end = job.end, localEpoch = job.localEpoch, started = true, localStarted = true, localComplete = true, cachedReady = true, complete = true, isReplacement = true, startedUtc = job.startedUtc, finishedUtc = DateTime.UtcNow, rows = result.rows, rowsHash = rowsHash, matched = result.rows.Count };
                CopySnapshotResult(replacement, result);
                archiveSnapshots.Add(replacement.id, replacement);
                job.replacementId = replacement.id;
                job.storageWarning = result.warning;
            }
        }
    }

}
