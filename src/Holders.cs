/*
 * Result holders: each takes its values once, through the constructor, and exposes them through
 * read-only properties, so the serializer writes them under these names.
 */
namespace CameraArchive
{
    /// <summary>
    /// Each type argument sets the type of the property with the same name, so one holder can carry
    /// strings in one result and numbers or nulls in another. C# does not infer a class's type
    /// arguments from its constructor, so callers must write them out, as in new
    /// ClientRecord&lt;string, string, string&gt;(id, name, ip).
    /// </summary>
    internal sealed class ClientRecord<TId,TName,TIp>
    {
        /// <summary>
        /// No value is checked here: a null or empty argument is stored and later exposed exactly
        /// as it was passed.
        /// </summary>
        public ClientRecord(TId id, TName name, TIp ip)
        {
            // The parameters share the properties' names, so "this." is what selects the property.
            // Written as "id = id", the parameter would be assigned to itself and the get-only
            // property would keep its default value.
            this.id = id;
            this.name = name;
            this.ip = ip;
        }

        public TId id { get; }
        public TName name { get; }
        public TIp ip { get; }
    }

    /// <summary>
    /// These are plain classes with no Equals override, so two holders built from equal values
    /// compare unequal and hash differently. They do not behave like anonymous objects as
    /// dictionary keys or under Distinct.
    /// </summary>
    internal sealed class DailyStatus<TDate,TStatus,TCheckedAt>
    {
        /// <summary>
        /// Arguments bind by position. When two type arguments are the same type, swapping date and
        /// checkedAt still compiles and silently swaps the two values.
        /// </summary>
        public DailyStatus(TDate date, TStatus status, TCheckedAt checkedAt)
        {
            this.date = date;
            this.status = status;
            this.checkedAt = checkedAt;
        }

        public TDate date { get; }
        public TStatus status { get; }
        public TCheckedAt checkedAt { get; }
    }

    /// <summary>
    /// The constructor call must list its ten arguments in the order id, list, plate, name, phone,
    /// location, start, end, registeredAt, raw. If start and end are given the same type, the
    /// compiler will not notice a swap between them.
    /// </summary>
    internal sealed class RegistrationRecord<TId,TList,TPlate,TName,TPhone,TLocation,TStart,TEnd,TRegisteredAt,TRaw>
    {
        public RegistrationRecord(TId id, TList list, TPlate plate, TName name, TPhone phone, TLocation location, TStart start, TEnd end, TRegisteredAt registeredAt, TRaw raw)
        {
            this.id = id;
            this.list = list;
            this.plate = plate;
            this.name = name;
            this.phone = phone;
            this.location = location;
            this.start = start;
            this.end = end;
            this.registeredAt = registeredAt;
            this.raw = raw;
        }

        public TId id { get; }
        public TList list { get; }
        public TPlate plate { get; }
        public TName name { get; }
        public TPhone phone { get; }
        public TLocation location { get; }
        public TStart start { get; }
        public TEnd end { get; }
        public TRegisteredAt registeredAt { get; }
        /// <summary>
        /// The get-only property stops the value from being replaced, not from being changed. When
        /// TRaw is a mutable type such as a dictionary, any holder of this record can still alter
        /// its contents.
        /// </summary>
        public TRaw raw { get; }
    }

    /// <summary>
    /// needsRefresh, recoveryFile and error are stored like any other value, and nothing here ties
    /// one to another. The caller alone decides, for example, whether error is null when file is
    /// set.
    /// </summary>
    internal sealed class SavedFileInfo<TId,TName,TIp,TFile,TCount,TSavedUtc,TCapturedUtc,TNeedsRefresh,TRecoveryFile,TError,TNativeFields>
    {
        public SavedFileInfo(TId id, TName name, TIp ip, TFile file, TCount count, TSavedUtc savedUtc, TCapturedUtc capturedUtc, TNeedsRefresh needsRefresh, TRecoveryFile recoveryFile, TError error, TNativeFields nativeFields)
        {
            this.id = id;
            this.name = name;
            this.ip = ip;
            this.file = file;
            this.count = count;
            this.savedUtc = savedUtc;
            this.capturedUtc = capturedUtc;
            this.needsRefresh = needsRefresh;
            this.recoveryFile = recoveryFile;
            this.error = error;
            this.nativeFields = nativeFields;
        }

        public TId id { get; }
        public TName name { get; }
        public TIp ip { get; }
        public TFile file { get; }
        public TCount count { get; }
        public TSavedUtc savedUtc { get; }
        public TCapturedUtc capturedUtc { get; }
        public TNeedsRefresh needsRefresh { get; }
        public TRecoveryFile recoveryFile { get; }
        public TError error { get; }
        public TNativeFields nativeFields { get; }
    }

    /// <summary>
    /// The twelve positional arguments follow the order of the properties below. Adding a property
    /// means adding a type argument, a parameter and an assignment, and every construction site
    /// must then pass one more type and one more value.
    /// </summary>
    internal sealed class DataRecord<TId,TTime,TActor,TCamera,TLocation,TOwnerName,TPhoneNumber,TPlate,TList,TPrice,TCurrency,TStatus>
    {
        public DataRecord(TId id, TTime time, TActor actor, TCamera camera, TLocation location, TOwnerName ownerName, TPhoneNumber phoneNumber, TPlate plate, TList list, TPrice price, TCurrency currency, TStatus status)
        {
            this.id = id;
            this.time = time;
            this.actor = actor;
            this.camera = camera;
            this.location = location;
            this.ownerName = ownerName;
            this.phoneNumber = phoneNumber;
            this.plate = plate;
            this.list = list;
            this.price = price;
            this.currency = currency;
            this.status = status;
        }

        public TId id { get; }
        public TTime time { get; }
        public TActor actor { get; }
        public TCamera camera { get; }
        public TLocation location { get; }
        public TOwnerName ownerName { get; }
        public TPhoneNumber phoneNumber { get; }
        public TPlate plate { get; }
        public TList list { get; }
        public TPrice price { get; }
        public TCurrency currency { get; }
        public TStatus status { get; }
    }

    internal sealed class FilePayload<TFileName,TContent>
    {
        public FilePayload(TFileName fileName, TContent content)
        {
            this.fileName = fileName;
            this.content = content;
        }

        public TFileName fileName { get; }
        public TContent content { get; }
    }

    /// <summary>
    /// cameras is held by reference, so if the caller changes a list after passing it in, the
    /// bundle shows the changed list when it is written.
    /// </summary>
    internal sealed class CameraBundle<TSuccess,TCameras,TSafetyCopyPath>
    {
        public CameraBundle(TSuccess success, TCameras cameras, TSafetyCopyPath safetyCopyPath)
        {
            this.success = success;
            this.cameras = cameras;
            this.safetyCopyPath = safetyCopyPath;
        }

        public TSuccess success { get; }
        public TCameras cameras { get; }
        public TSafetyCopyPath safetyCopyPath { get; }
    }

    /// <summary>
    /// Nothing here relates count, offset and hasMore, or checks that rows agrees with count. Those
    /// relations hold only as far as the code that builds the summary keeps them.
    /// </summary>
    internal sealed class ReportSummary<TStart,TEnd,TDefaultTotal,TAlternateTotal,TActions,TPriced,THidden,TCount,TOffset,THasMore,TNote,TRows>
    {
        public ReportSummary(TStart start, TEnd end, TDefaultTotal defaultTotal, TAlternateTotal alternateTotal, TActions actions, TPriced priced, THidden hidden, TCount count, TOffset offset, THasMore hasMore, TNote note, TRows rows)
        {
            this.start = start;
            this.end = end;
            this.defaultTotal = defaultTotal;
            this.alternateTotal = alternateTotal;
            this.actions = actions;
            this.priced = priced;
            this.hidden = hidden;
            this.count = count;
            this.offset = offset;
            this.hasMore = hasMore;
            this.note = note;
            this.rows = rows;
        }

        public TStart start { get; }
        public TEnd end { get; }
        public TDefaultTotal defaultTotal { get; }
        public TAlternateTotal alternateTotal { get; }
        public TActions actions { get; }
        public TPriced priced { get; }
        public THidden hidden { get; }
        public TCount count { get; }
        public TOffset offset { get; }
        public THasMore hasMore { get; }
        public TNote note { get; }
        public TRows rows { get; }
    }

    /// <summary>
    /// records, lists and notices are kept as passed, so an empty collection and a null stay
    /// distinct in what the properties return.
    /// </summary>
    internal sealed class CameraReport<TId,TName,TLocation,TRecords,TLists,TLive,TFromBackup,TNotices,TSource,TSavedUtc>
    {
        public CameraReport(TId id, TName name, TLocation location, TRecords records, TLists lists, TLive live, TFromBackup fromBackup, TNotices notices, TSource source, TSavedUtc savedUtc)
        {
            this.id = id;
            this.name = name;
            this.location = location;
            this.records = records;
            this.lists = lists;
            this.live = live;
            this.fromBackup = fromBackup;
            this.notices = notices;
            this.source = source;
            this.savedUtc = savedUtc;
        }

        public TId id { get; }
        public TName name { get; }
        public TLocation location { get; }
        public TRecords records { get; }
        public TLists lists { get; }
        public TLive live { get; }
        public TFromBackup fromBackup { get; }
        public TNotices notices { get; }
        public TSource source { get; }
        public TSavedUtc savedUtc { get; }
    }

    internal sealed class ListProgress<TList,TComplete,TCount>
    {
        public ListProgress(TList list, TComplete complete, TCount count)
        {
            this.list = list;
            this.complete = complete;
            this.count = count;
        }

        public TList list { get; }
        public TComplete complete { get; }
        public TCount count { get; }
    }

    /// <summary>
    /// Wraps one value so that it appears under the single property name record, giving a result of
    /// the shape { record: ... } rather than the bare value.
    /// </summary>
    internal sealed class RecordHolder<TRecord>
    {
        public RecordHolder(TRecord record)
        {
            this.record = record;
        }

        public TRecord record { get; }
    }
}
