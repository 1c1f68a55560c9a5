/*
 * Maintains an encrypted on-disk archive of camera rows, with index documents per camera, source
 * and plate and row shards that the windows inside each index point to. CollectRows loads the
 * matching indexes for a range and returns the overlapping rows, coverage windows and an estimated
 * camera clock. SubtractWindows and NeedsCameraFetch use that coverage to find the parts of a
 * range that are still missing. WriteDailySlices splits new rows into calendar days, and
 * WriteIndex merges each day with nearby existing windows, re-shards the rows, checks the quota and
 * writes shards before the index. VerifyShardReferences and ListArchiveFiles check sets of archive
 * files for broken shard references, and all disk access happens under ArchiveLocalStoreGate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Messages = Resources.Messages;

namespace CameraArchive
{
    internal partial class ArchiveService : IDisposable
    {
        /// <summary>
        /// Reads every index for the camera while holding the gate, so a concurrent write cannot
        /// swap shards out mid-read; returns an empty result when the camera directory does not
        /// exist.
        /// </summary>
        private CameraRangeResult CollectRows(
            DeviceConfig camera, string source, DateTime begin, DateTime finish, string wanted)
        {
            lock (ArchiveLocalStoreGate)
            {
                var result = new CameraRangeResult();
                var rows = new RowBuffer();
                var directory = GetCameraDirectory(camera);
                var identity = BuildCameraKey(camera);
                if (!Directory.Exists(directory))
                    return result;
                // Duplicate names are removed with ordinal comparison, so each index is loaded and
                // counted only once.
                var files = Directory.GetFiles(directory, Messages.Bz())
                    .Select(StripSuffix)
                    .Where(HasArchiveExtension)
                    .Select(GetFileNameOnly)
                    .Distinct(StringComparer.Ordinal)
                    .ToArray();
                foreach (var file in files)
                {
                    var index = LoadCachedDocument(camera.id, file);
                    // Documents of another kind, another camera key or another source are skipped
                    // entirely and add nothing to indexes, rows or coverage.
                    if (index.kind != Messages.Bt() || index.identity != identity ||
                        index.source != source) continue;
                    result.indexes.Add(index);
                    // Coverage is recorded only for indexes whose plate equals Messages.B() or
                    // appears case-insensitively inside wanted; rows are still read for the other
                    // indexes.
                    var match = index.plate == Messages.B() ||
                        wanted.IndexOf(index.plate, StringComparison.OrdinalIgnoreCase) >= 0;
                    DateTime cameraMoment;
                    DateTime checkedUtc;
                    if (DateTime.TryParse(index.cameraClock, out cameraMoment) &&
                        DateTime.TryParse(index.clockCheckedUtc, null,
                        DateTimeStyles.RoundtripKind, out checkedUtc))
                    {
                        // Projects the stored camera time forward by the time elapsed since it was
                        // checked, e.g. camera 10:00:00 checked five minutes ago gives 10:05:00;
                        // the latest projection across all indexes wins.
                        var projected = cameraMoment.Add(DateTime.UtcNow - checkedUtc.ToUniversalTime());
                        if (!result.clock.HasValue || projected > result.clock.Value)
                            result.clock = projected;
                    }
                    foreach (var window in index.windows)
                    {
                        var first = ParseArchiveTime(window.start);
                        var last = ParseArchiveTime(window.end);
                        // A window is skipped only when it lies wholly outside the range; a window
                        // from 09:50 to 10:10 against a range of 10:00 to 11:00 is read, and
                        // ReadArchiveRows is given the range bounds.
                        if (last < begin || first > finish) continue;
                        rows.AddRows(ReadArchiveRows(camera, index, window, begin, finish, wanted));
                        // Coverage keeps the window's full stored bounds, not bounds clipped to
                        // begin/finish.
                        if (match) result.coverage.Add(new KeyValuePair<DateTime, DateTime>(first, last));
                    }
                }
                result.rows = rows.GetOrderedRows();
                return result;
            }
        }

        /// <summary>
        /// Builds a comparison key for a row: record id, time in ticks and plate when a record id
        /// field is present, otherwise a prefixed serialization of the filtered fields. DateTime.Parse
        /// throws when the time field cannot be parsed.
        /// </summary>
        private static string BuildRowKey(Dictionary<string, string> row)
        {
            var recordId = FirstNonEmpty(row, new[] {
                Messages.bA(), Messages.ba(), Messages.aZ(),
                Messages.bB(), Messages.bb() });
            var time = DateTime.Parse(FirstNonEmpty(row, new[] { Messages.Bc() }))
                .Ticks.ToString(CultureInfo.InvariantCulture);
            var plate = FirstNonEmpty(row, new[] { Messages.bC() });
            if (recordId != Messages.B())
                return Messages.bc() + recordId + Messages.ai() + time + Messages.ai() + plate;
            var prefix = Messages.bD();
            var serializer = CreateSerializer();
            // SortedDictionary fixes the key order, so two rows with equal fields serialize to the
            // same text regardless of insertion order.
            return prefix + ComputeFileSafeHash(serializer.Serialize(new SortedDictionary<string, string>(
                row.Where(IsNotExcludedKey)
                    .ToDictionary(p => p.Key, p => p.Value))));
        }

        /// <summary>
        /// Returns Messages.B() when no record id field has a value, otherwise one of two codes
        /// depending on whether the id parses as a long.
        /// </summary>
        private static string RecordIdKind(Dictionary<string, string> row)
        {
            var recordId = FirstNonEmpty(row, new[] {
                Messages.bA(), Messages.ba(), Messages.aZ(),
                Messages.bB(), Messages.bb() });
            if (recordId == Messages.B()) return Messages.B();
            long number;
            return long.TryParse(recordId, out number) ? Messages.bE() : Messages.bd();
        }

        /// <summary>
        /// Combines several row lists through one RowBuffer, so the result follows RowBuffer's
        /// ordering across all inputs.
        /// </summary>
        private static List<Dictionary<string, string>> MergeRowLists(
            IEnumerable<List<Dictionary<string, string>>> rowLists)
        {
            var rows = new RowBuffer();
            foreach (var list in rowLists) rows.AddRows(list);
            return rows.GetOrderedRows();
        }

        /// <summary>
        /// Merges intervals sorted by start, joining any whose start is at most one second after
        /// the previous end; [10:00:00,10:00:09] and [10:00:10,10:00:20] become
        /// [10:00:00,10:00:20], while a start of 10:00:11 opens a new interval.
        /// </summary>
        private static List<KeyValuePair<DateTime, DateTime>> MergeWindows(
            IEnumerable<KeyValuePair<DateTime, DateTime>> windows)
        {
            var merged = new List<KeyValuePair<DateTime, DateTime>>();
            foreach (var value in windows.OrderBy(x => x.Key))
            {
                if (merged.Count == 0 || value.Key > merged[merged.Count - 1].Value.AddSeconds(1))
                {
                    merged.Add(value);
                    continue;
                }
                var last = merged[merged.Count - 1];
                merged[merged.Count - 1] = new KeyValuePair<DateTime, DateTime>(
                    last.Key, last.Value > value.Value ? last.Value : value.Value);
            }
            return merged;
        }

        /// <summary>
        /// Returns the one-second-granular gaps of [begin,finish] not covered by coverage; coverage
        /// [10:10:00,10:20:00] over 10:00:00–10:59:59 yields [10:00:00,10:09:59] and
        /// [10:20:01,10:59:59], and empty coverage yields the whole range.
        /// </summary>
        private static List<KeyValuePair<DateTime, DateTime>> SubtractWindows(
            DateTime begin, DateTime finish, IEnumerable<KeyValuePair<DateTime, DateTime>> coverage)
        {
            var holes = new List<KeyValuePair<DateTime, DateTime>>();
            var cursor = begin;
            foreach (var value in MergeWindows(coverage))
            {
                // Intervals ending before the cursor or starting after finish cannot affect the
                // result.
                if (value.Value < cursor || value.Key > finish) continue;
                if (value.Key > cursor)
                    holes.Add(new KeyValuePair<DateTime, DateTime>(cursor, value.Key.AddSeconds(-1)));
                // Returning here avoids adding a trailing hole once coverage reaches finish.
                if (value.Value >= finish) return holes;
                cursor = value.Value.AddSeconds(1);
            }
            if (cursor <= finish)
                holes.Add(new KeyValuePair<DateTime, DateTime>(cursor, finish));
            return holes;
        }

        /// <summary>
        /// Calls WriteIndex once per calendar day: the first day starts at begin, later days at
        /// midnight, and each ends at 23:59:59 or finish; 22:00 to 01:30 next day becomes
        /// 22:00–23:59:59 and 00:00–01:30. Each call receives only the rows that IsWithinFilter
        /// places in that slice.
        /// </summary>
        private void WriteDailySlices(DeviceConfig camera, string source, string plate, DateTime begin, DateTime finish,
            List<Dictionary<string, string>> rows, DateTime? clockMoment, long epoch)
        {
            lock (ArchiveLocalStoreGate)
            {
                for (var day = begin.Date; day <= finish.Date; day = day.AddDays(1))
                {
                    var dayBegin = day < begin ? begin : day;
                    var dayFinish = day.AddDays(1).AddSeconds(-1);
                    if (dayFinish > finish) dayFinish = finish;
                    this.WriteIndex(
                        camera,
                        source,
                        plate,
                        dayBegin,
                        dayFinish,
                        rows.Where(row => IsWithinFilter(row, dayBegin, dayFinish, plate)).ToList(),
                        clockMoment,
                        epoch);
                }
            }
        }

        /// <summary>
        /// Replaces all same-day windows that overlap or touch [begin,finish] with a single window
        /// holding their rows plus the new rows, then writes fresh shards and the index.
        /// </summary>
        private void WriteIndex(DeviceConfig camera, string source, string plate, DateTime begin, DateTime finish,
            List<Dictionary<string, string>> rows, DateTime? clockMoment, long epoch)
        {
            lock (ArchiveLocalStoreGate)
            {
                // Aborts before touching disk when archiveLocalEpoch has moved past the epoch the
                // caller captured.
                if (Interlocked.Read(ref archiveLocalEpoch) != epoch)
                    throw new ArchiveException(Messages.be());
                var directory = GetCameraDirectory(camera);
                var bucket = ComputeBucket(camera, source, plate);
                var file = Messages.BU() + bucket + Messages.aG();
                var identity = BuildCameraKey(camera);
                Directory.CreateDirectory(directory);
                var index = FileProtection.EncryptedFileExists(Path.Combine(directory, file)) ?
                    CloneDocumentHeader(LoadCachedDocument(camera.id, file)) :
                    new ArchiveDocument { kind = Messages.Bt(), cameraId = camera.id,
                        identity = identity, source = source, plate = plate, bucket = bucket };
                // The bucket hash is used as a file name, so an existing index with a different
                // camera key, plate or source at that name is rejected rather than overwritten.
                if (index.identity != identity || index.plate != plate || index.source != source)
                    throw new IOException(Messages.bF());
                var absorbed = new List<ArchiveWindow>();
                bool changed;
                // Repeats the scan until no new window is absorbed, because each absorbed window
                // can widen begin/finish enough to reach another one; windows from 10:00–10:30 and
                // 10:30:01–11:00 both join a write for 10:20–10:25.
                do
                {
                    changed = false;
                    foreach (var window in index.windows.Except(absorbed))
                    {
                        var first = ParseArchiveTime(window.start);
                        var last = ParseArchiveTime(window.end);
                        if (first.Date != begin.Date || last < begin.AddSeconds(-1) ||
                            first > finish.AddSeconds(1)) continue;
                        absorbed.Add(window);
                        if (first < begin) begin = first;
                        if (last > finish) finish = last;
                        changed = true;
                    }
                } while (changed);
                // Rows from the absorbed windows are re-read over the widened range and combined
                // with the new rows, so existing data survives the rewrite; read failures surface
                // as IOException.
                var preserved = new RowBuffer();
                try
                {
                    foreach (var window in absorbed)
                        preserved.AddRows(ReadArchiveRows(camera, index, window, begin, finish, plate));
                    preserved.AddRows(rows);
                    rows = preserved.GetOrderedRows();
                }
                catch (ArchiveException error)
                {
                    throw new IOException(Messages.bf() + error.Message);
                }
                var keep = index.windows.Except(absorbed).ToList();
                if (keep.Count >= 4096)
                    throw new IOException(Messages.bG());
                // This single window replaces every absorbed window and spans the widened
                // begin/finish.
                var newWindow = new ArchiveWindow
                {
                    start = FormatArchiveTime(begin),
                    end = FormatArchiveTime(finish),
                    checkedUtc = DateTime.UtcNow.ToString(Messages.p())
                };
                var plan = new Dictionary<string, string>();
                var shardDoc = new ArchiveDocument { kind = Messages.Bv(), cameraId = camera.id,
                    identity = identity, source = source, plate = plate, bucket = bucket };
                var size = 0;
                var shard = 0;
                // A random salt per write gives the new shards names that differ from those of the
                // absorbed windows, so old shards remain intact until the new index is written.
                var salt = Guid.NewGuid().ToString(Messages.af());
                foreach (var row in rows)
                {
                    if (!IsWithinFilter(row, begin, finish, plate))
                        throw new IOException(Messages.bg());
                    // Size is the UTF-8 length of the serialized row. A row over 4 MiB is
                    // rejected, and a shard is closed once the next row would push it past 1 MiB,
                    // so only a shard holding a single row can exceed that size.
                    var encoded = Encoding.UTF8.GetByteCount(CreateSerializer().Serialize(row));
                    if (encoded > 4 * 1024 * 1024)
                        throw new IOException(Messages.bH());
                    if (size + encoded > 1024 * 1024 && shardDoc.rows.Count > 0)
                    {
                        var name = Messages.bh() + bucket + Messages.bI()
                            + salt + Messages.bI() + (shard++).ToString(Messages.bi())
                            + Messages.aG();
                        plan[name] = CreateSerializer().Serialize(shardDoc);
                        newWindow.shards.Add(name);
                        shardDoc.rows.Clear();
                        size = 0;
                    }
                    shardDoc.rows.Add(new Dictionary<string, string>(row));
                    size += encoded;
                }
                // Flushes the final partial shard; with no rows the window is stored with no
                // shards.
                if (shardDoc.rows.Count > 0)
                {
                    var name = Messages.bh() + bucket + Messages.bI()
                        + salt + Messages.bI() + (shard++).ToString(Messages.bi())
                        + Messages.aG();
                    plan[name] = CreateSerializer().Serialize(shardDoc);
                    newWindow.shards.Add(name);
                }
                keep.Add(newWindow);
                index.windows = keep;
                // The stored camera clock is updated only when the caller supplied one, so an
                // existing value is otherwise kept.
                if (clockMoment.HasValue)
                {
                    index.cameraClock = FormatArchiveTime(clockMoment.Value);
                    index.clockCheckedUtc = DateTime.UtcNow.ToString(Messages.p());
                }
                plan[file] = CreateSerializer().Serialize(index);
                // Quota check: bytes already on disk under the archive directory plus the planned
                // text must stay within 512 MiB, and files about to be replaced still count at
                // their current size.
                var retained = Directory.GetFiles(Path.Combine(dataDir, Messages.n()),
                    Messages.bJ(), SearchOption.AllDirectories).Sum(path => new FileInfo(path).Length);
                var pending = plan.Values.Sum(value => EstimateTextBytes(value));
                if (retained + pending > 536870912L)
                    throw new IOException(Messages.bj());
                // Every planned document is validated under its archive-relative name before
                // anything is written.
                foreach (var entry in plan)
                    this.ValidateDocument(Messages.By() + camera.id + Messages.BZ() + entry.Key, entry.Value);
                // Shards are written before the index so the index never points to a shard that
                // does not exist yet.
                foreach (var entry in plan.Where(pair => pair.Key != file)) FileProtection.WriteEncryptedFile(Path.Combine(directory, entry.Key), entry.Value);
                FileProtection.WriteEncryptedFile(Path.Combine(directory, file), plan[file]);
                // Shards of absorbed windows that the new index no longer references are deleted
                // with each suffix variant; a failed delete is ignored and the file is left on
                // disk.
                var used = new HashSet<string>(index.windows.SelectMany(window => window.shards), StringComparer.Ordinal);
                foreach (var retired in absorbed.SelectMany(window => window.shards)
                    .Where(candidate => !used.Contains(candidate)).Distinct())
                {
                    foreach (var extension in new[] {
                        Messages.B(), Messages.aH(),
                        Messages.ah(), Messages.aI() })
                    {
                        var derived = Path.Combine(directory, retired + extension);
                        if (File.Exists(derived))
                            try { File.Delete(derived); } catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Checks a set of archive files keyed by relative name: each document is validated, and
        /// each shard referenced by an index must be present with the shard kind, the same camera
        /// key, source, plate and bucket, and rows within its window. The first mismatch throws
        /// IOException.
        /// </summary>
        private void VerifyShardReferences(Dictionary<string, string> files)
        {
            var documents = new Dictionary<string, ArchiveDocument>(StringComparer.Ordinal);
            foreach (var entry in files.Where(HasReservedPrefix))
            {
                this.ValidateDocument(entry.Key, entry.Value);
                documents[entry.Key] = CreateSerializer().Deserialize<ArchiveDocument>(entry.Value);
            }
            ArchiveDocument shardDoc;
            string shardKey;
            ArchiveDocument index;
            foreach (var entry in documents.Where(pair => IsIndexDocument(pair)))
            {
                index = entry.Value;
                foreach (var window in index.windows)
                {
                    foreach (var shard in window.shards)
                    {
                        shardKey = Messages.By() + index.cameraId +
                            Messages.BZ() + shard;
                        if (!documents.TryGetValue(shardKey, out shardDoc) ||
                            shardDoc.kind != Messages.Bv() ||
                            shardDoc.identity != index.identity ||
                            shardDoc.source != index.source ||
                            shardDoc.plate != index.plate ||
                            shardDoc.bucket != index.bucket ||
                            shardDoc.rows.Any(row => !IsWithinFilter(row,
                                ParseArchiveTime(window.start), ParseArchiveTime(window.end), index.plate)))
                            throw new IOException(Messages.bK());
                    }
                }
            }
        }

        /// <summary>
        /// Collects the names of all index documents and the shards they reference, validating each
        /// one; text comes from opener when given, otherwise from the encrypted file on disk. The
        /// result is sorted by ordinal comparison so the order is stable.
        /// </summary>
        private List<string> ListArchiveFiles(Func<string, string> opener)
        {
            lock (ArchiveLocalStoreGate)
            {
                var names = new HashSet<string>(StringComparer.Ordinal);
                var directory = Path.Combine(dataDir, Messages.n());
                if (!Directory.Exists(directory)) return names.ToList();
                foreach (var path in Directory.GetFiles(directory, Messages.Bz(), SearchOption.AllDirectories))
                {
                    // Builds a name relative to dataDir with forward slashes; names with the aH
                    // suffix lose their last four characters so both file forms map to one name.
                    var name = path.Substring(dataDir.Length + 1).Replace('\\', '/');
                    if (name.EndsWith(Messages.aH(), StringComparison.Ordinal))
                        name = name.Substring(0, name.Length - 4);
                    else if (!name.EndsWith(Messages.aG(), StringComparison.Ordinal)) continue;
                    if (names.Contains(name)) continue;
                    var text = opener == null
                        ? FileProtection.ReadEncryptedFile(Path.Combine(dataDir, name.Replace('/', Path.DirectorySeparatorChar)))
                        : opener(name);
                    this.ValidateDocument(name, text);
                    var index = CreateSerializer().Deserialize<ArchiveDocument>(text);
                    // Any matched document that is not an index kind aborts the whole listing.
                    if (index.kind != Messages.Bt()) throw new IOException(Messages.bk());
                    names.Add(name);
                    foreach (var shard in index.windows.SelectMany(window =>
                        window.shards))
                    {
                        var shardName = Messages.By() + index.cameraId +
                            Messages.BZ() + shard;
                        // Shard presence is always checked on disk, even when opener supplies the
                        // index text.
                        if (!FileProtection.EncryptedFileExists(Path.Combine(dataDir,
                            shardName.Replace('/', Path.DirectorySeparatorChar))))
                            throw new IOException(Messages.bL());
                        names.Add(shardName);
                    }
                }
                return names.OrderBy(value => value, StringComparer.Ordinal).ToList();
            }
        }

        /// <summary>
        /// Advances the stored clock estimate by the time elapsed since the result was loaded;
        /// returns null when no index carried a usable clock.
        /// </summary>
        private static DateTime? GetCameraClock(CameraRangeResult result)
        {
            if (!result.clock.HasValue) return null;
            return result.clock.Value.Add(DateTime.UtcNow - result.loadedUtc);
        }

        /// <summary>
        /// Returns true when refresh is set, when SubtractWindows finds any gap in the
        /// second-truncated range, or when finish is no more than ten minutes before the estimated
        /// camera clock; with the clock at 12:00, a finish of 11:55 returns true.
        /// </summary>
        private static bool NeedsCameraFetch(CameraRangeResult result, DateTime begin,
            DateTime finish, bool refresh)
        {
            var clock = GetCameraClock(result);
            return refresh || SubtractWindows(TruncateToSecond(begin), TruncateToSecond(finish), result.coverage).Count > 0 ||
                (clock.HasValue && finish >= clock.Value.AddMinutes(-10));
        }
    }
}
