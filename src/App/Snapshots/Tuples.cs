/*
 * Result holders: each takes its values once, through the constructor, and exposes them through
 * read-only properties, so the serializer writes them under these names.
 */
namespace App.Snapshots
{
    /// <summary>
    /// A three-value holder, usable only inside its assembly. Each combination of type arguments
    /// closes to a separate type, so NamedLocation&lt;string,string,string&gt; and
    /// NamedLocation&lt;int,string,string&gt; are not interchangeable.
    /// </summary>
    internal sealed class NamedLocation<TId,TName,TLocation>
    {
        public NamedLocation(TId id, TName name, TLocation location)
        {
            this.id = id;
            this.name = name;
            this.location = location;
        }

        public TId id { get; }
        public TName name { get; }
        public TLocation location { get; }
    }

    /// <summary>
    /// Eleven type parameters match eleven positional constructor arguments. When most of them are
    /// string, adjacent arguments such as plate and list, or ownerName and phoneNumber, can be
    /// swapped without any compile error.
    /// </summary>
    internal sealed class VehicleSighting<TId,TTime,TAction,TCamera,TPlate,TList,TOwnerName,TPhoneNumber,TPrice,TCurrency,TLocation>
    {
        /// <summary>
        /// The argument order matches the property order below. A caller that reorders arguments
        /// silently moves values to other serialized names.
        /// </summary>
        public VehicleSighting(TId id, TTime time, TAction action, TCamera camera, TPlate plate, TList list, TOwnerName ownerName, TPhoneNumber phoneNumber, TPrice price, TCurrency currency, TLocation location)
        {
            this.id = id;
            this.time = time;
            this.action = action;
            this.camera = camera;
            this.plate = plate;
            this.list = list;
            this.ownerName = ownerName;
            this.phoneNumber = phoneNumber;
            this.price = price;
            this.currency = currency;
            this.location = location;
        }

        public TId id { get; }
        public TTime time { get; }
        public TAction action { get; }
        public TCamera camera { get; }
        public TPlate plate { get; }
        public TList list { get; }
        public TOwnerName ownerName { get; }
        public TPhoneNumber phoneNumber { get; }
        /// <summary>
        /// price and currency are separate values, and nothing here pairs, converts or checks them
        /// against each other.
        /// </summary>
        public TPrice price { get; }
        public TCurrency currency { get; }
        public TLocation location { get; }
    }

    /// <summary>
    /// Unlike AuditEvent, this type has an id and a note but no previous values. The two types
    /// cannot stand in for each other.
    /// </summary>
    internal sealed class ActionLogEntry<TId,TTime,TActor,TAction,TCamera,TPlate,TList,TStatus,TTargetList,TNote>
    {
        public ActionLogEntry(TId id, TTime time, TActor actor, TAction action, TCamera camera, TPlate plate, TList list, TStatus status, TTargetList targetList, TNote note)
        {
            this.id = id;
            this.time = time;
            this.actor = actor;
            this.action = action;
            this.camera = camera;
            this.plate = plate;
            this.list = list;
            this.status = status;
            this.targetList = targetList;
            this.note = note;
        }

        public TId id { get; }
        public TTime time { get; }
        public TActor actor { get; }
        public TAction action { get; }
        public TCamera camera { get; }
        public TPlate plate { get; }
        public TList list { get; }
        public TStatus status { get; }
        public TTargetList targetList { get; }
        public TNote note { get; }
    }

    /// <summary>
    /// The secret argument is stored and exposed by reference exactly like the other eight values.
    /// This type applies no masking or transformation of its own.
    /// </summary>
    internal sealed class ConnectionSettings<TId,TIp,THttpPort,TSdkPort,TUsername,TSecret,TReader,TChannel,TVendor>
    {
        public ConnectionSettings(TId id, TIp ip, THttpPort httpPort, TSdkPort sdkPort, TUsername username, TSecret secret, TReader reader, TChannel channel, TVendor vendor)
        {
            this.id = id;
            this.ip = ip;
            this.httpPort = httpPort;
            this.sdkPort = sdkPort;
            this.username = username;
            // The value assigned here is returned unchanged by the secret property.
            this.secret = secret;
            this.reader = reader;
            this.channel = channel;
            this.vendor = vendor;
        }

        public TId id { get; }
        public TIp ip { get; }
        public THttpPort httpPort { get; }
        public TSdkPort sdkPort { get; }
        public TUsername username { get; }
        public TSecret secret { get; }
        public TReader reader { get; }
        public TChannel channel { get; }
        public TVendor vendor { get; }
    }

    /// <summary>
    /// Holds thirteen values, including hasPassword. number and id are separate arguments, so
    /// nothing here derives one from the other or checks that they agree.
    /// </summary>
    internal sealed class CameraConfig<TNumber,TId,TName,TLocation,TIp,TUsername,THttpPort,TSdkPort,TChannel,TPhoneField,TReader,TVendor,THasPassword>
    {
        /// <summary>
        /// Every property must be assigned in this constructor, because get-only auto-properties
        /// accept values only in a constructor or initializer. A property added without an
        /// assignment would always read its default.
        /// </summary>
        public CameraConfig(TNumber number, TId id, TName name, TLocation location, TIp ip, TUsername username, THttpPort httpPort, TSdkPort sdkPort, TChannel channel, TPhoneField phoneField, TReader reader, TVendor vendor, THasPassword hasPassword)
        {
            this.number = number;
            this.id = id;
            this.name = name;
            this.location = location;
            this.ip = ip;
            this.username = username;
            this.httpPort = httpPort;
            this.sdkPort = sdkPort;
            this.channel = channel;
            this.phoneField = phoneField;
            this.reader = reader;
            this.vendor = vendor;
            this.hasPassword = hasPassword;
        }

        public TNumber number { get; }
        public TId id { get; }
        public TName name { get; }
        public TLocation location { get; }
        public TIp ip { get; }
        public TUsername username { get; }
        public THttpPort httpPort { get; }
        public TSdkPort sdkPort { get; }
        public TChannel channel { get; }
        public TPhoneField phoneField { get; }
        public TReader reader { get; }
        public TVendor vendor { get; }
        /// <summary>
        /// hasPassword is whatever the caller passes; this type holds no password to derive it
        /// from.
        /// </summary>
        public THasPassword hasPassword { get; }
    }

    /// <summary>
    /// The largest holder here. It has no id property, so two events with equal values cannot be
    /// told apart by any member of this type.
    /// </summary>
    internal sealed class AuditEvent<TTime,TAction,TStatus,TCamera,TActor,TPlate,TPrice,TCurrency,TPreviousPlate,TNewPlate,TPreviousName,TOwnerName,TPreviousPhone,TPhoneNumber,TList,TTargetList,TPreviousLocation,TLocation>
    {
        /// <summary>
        /// Previous and new values sit in adjacent pairs: previousPlate then newPlate, previousName
        /// then ownerName, previousPhone then phoneNumber, previousLocation then location.
        /// Reversing a pair compiles when both share a type, so every call must keep the pair
        /// order.
        /// </summary>
        public AuditEvent(TTime time, TAction action, TStatus status, TCamera camera, TActor actor, TPlate plate, TPrice price, TCurrency currency, TPreviousPlate previousPlate, TNewPlate newPlate, TPreviousName previousName, TOwnerName ownerName, TPreviousPhone previousPhone, TPhoneNumber phoneNumber, TList list, TTargetList targetList, TPreviousLocation previousLocation, TLocation location)
        {
            this.time = time;
            this.action = action;
            this.status = status;
            this.camera = camera;
            this.actor = actor;
            this.plate = plate;
            this.price = price;
            this.currency = currency;
            this.previousPlate = previousPlate;
            this.newPlate = newPlate;
            this.previousName = previousName;
            this.ownerName = ownerName;
            this.previousPhone = previousPhone;
            this.phoneNumber = phoneNumber;
            this.list = list;
            this.targetList = targetList;
            this.previousLocation = previousLocation;
            this.location = location;
        }

        public TTime time { get; }
        public TAction action { get; }
        public TStatus status { get; }
        public TCamera camera { get; }
        public TActor actor { get; }
        public TPlate plate { get; }
        public TPrice price { get; }
        public TCurrency currency { get; }
        public TPreviousPlate previousPlate { get; }
        public TNewPlate newPlate { get; }
        public TPreviousName previousName { get; }
        public TOwnerName ownerName { get; }
        public TPreviousPhone previousPhone { get; }
        public TPhoneNumber phoneNumber { get; }
        public TList list { get; }
        public TTargetList targetList { get; }
        public TPreviousLocation previousLocation { get; }
        public TLocation location { get; }
    }

    /// <summary>
    /// success, message and errors are independent arguments. A true success alongside non-empty
    /// errors is not prevented here.
    /// </summary>
    internal sealed class BulkValidationResult<TSuccess,TMessage,TErrors,TTarget,TPlate>
    {
        public BulkValidationResult(TSuccess success, TMessage message, TErrors errors, TTarget target, TPlate plate)
        {
            this.success = success;
            this.message = message;
            this.errors = errors;
            this.target = target;
            this.plate = plate;
        }

        public TSuccess success { get; }
        public TMessage message { get; }
        public TErrors errors { get; }
        public TTarget target { get; }
        public TPlate plate { get; }
    }

    /// <summary>
    /// start, end and width are stored as given. No ordering between start and end, and no relation
    /// to width, is checked in this type.
    /// </summary>
    internal sealed class FolderRangeQuery<TName,TKey,TDeleted,TPrefix,TSuffix,TStart,TEnd,TWidth>
    {
        public FolderRangeQuery(TName name, TKey key, TDeleted deleted, TPrefix prefix, TSuffix suffix, TStart start, TEnd end, TWidth width)
        {
            this.name = name;
            this.key = key;
            this.deleted = deleted;
            this.prefix = prefix;
            this.suffix = suffix;
            this.start = start;
            this.end = end;
            this.width = width;
        }

        public TName name { get; }
        public TKey key { get; }
        public TDeleted deleted { get; }
        public TPrefix prefix { get; }
        public TSuffix suffix { get; }
        public TStart start { get; }
        public TEnd end { get; }
        public TWidth width { get; }
    }

    /// <summary>
    /// Keeps a reference to whatever collections are passed. Later changes the caller makes to
    /// those collections show through the folders and deletedNames properties.
    /// </summary>
    internal sealed class FolderRanges<TFolders,TDeletedNames,TAdjusted>
    {
        public FolderRanges(TFolders folders, TDeletedNames deletedNames, TAdjusted adjusted)
        {
            this.folders = folders;
            this.deletedNames = deletedNames;
            this.adjusted = adjusted;
        }

        public TFolders folders { get; }
        public TDeletedNames deletedNames { get; }
        public TAdjusted adjusted { get; }
    }

    /// <summary>
    /// The four Locked values and applyOwnerUpdate are separate type arguments, so each can be any
    /// type the caller picks. This class attaches no behaviour to them.
    /// </summary>
    internal sealed class FullListingRecord<TPrice,TCurrency,TVehicle,TDynamicOffenceKey,TOffenceDataFetched,TDataSourceAvailable,TFromCamera,TOwnerName,TApplyOwnerUpdate,TPlateLocked,TNameLocked,TPhoneLocked,TListLocked>
    {
        /// <summary>
        /// Thirteen positional arguments, several likely of the same type. The constructor order,
        /// not the names, decides which property receives each value.
        /// </summary>
        public FullListingRecord(TPrice price, TCurrency currency, TVehicle vehicle, TDynamicOffenceKey dynamicOffenceKey, TOffenceDataFetched offenceDataFetched, TDataSourceAvailable dataSourceAvailable, TFromCamera fromCamera, TOwnerName ownerName, TApplyOwnerUpdate applyOwnerUpdate, TPlateLocked plateLocked, TNameLocked nameLocked, TPhoneLocked phoneLocked, TListLocked listLocked)
        {
            this.price = price;
            this.currency = currency;
            this.vehicle = vehicle;
            this.dynamicOffenceKey = dynamicOffenceKey;
            this.offenceDataFetched = offenceDataFetched;
            this.dataSourceAvailable = dataSourceAvailable;
            this.fromCamera = fromCamera;
            this.ownerName = ownerName;
            this.applyOwnerUpdate = applyOwnerUpdate;
            this.plateLocked = plateLocked;
            this.nameLocked = nameLocked;
            this.phoneLocked = phoneLocked;
            this.listLocked = listLocked;
        }

        public TPrice price { get; }
        public TCurrency currency { get; }
        public TVehicle vehicle { get; }
        public TDynamicOffenceKey dynamicOffenceKey { get; }
        public TOffenceDataFetched offenceDataFetched { get; }
        public TDataSourceAvailable dataSourceAvailable { get; }
        public TFromCamera fromCamera { get; }
        public TOwnerName ownerName { get; }
        public TApplyOwnerUpdate applyOwnerUpdate { get; }
        public TPlateLocked plateLocked { get; }
        public TNameLocked nameLocked { get; }
        public TPhoneLocked phoneLocked { get; }
        public TListLocked listLocked { get; }
    }

    /// <summary>
    /// enabled and expiryDate are stored independently, and the class never compares expiryDate
    /// with the current time.
    /// </summary>
    internal sealed class ExpiringOption<TEnabled,TExpiryDate,TVersion>
    {
        public ExpiringOption(TEnabled enabled, TExpiryDate expiryDate, TVersion version)
        {
            this.enabled = enabled;
            this.expiryDate = expiryDate;
            this.version = version;
        }

        public TEnabled enabled { get; }
        public TExpiryDate expiryDate { get; }
        public TVersion version { get; }
    }

    /// <summary>
    /// elapsed is whatever the caller measured; nothing here computes it.
    /// </summary>
    internal sealed class OperationResult<TSuccess,TMessage,TElapsed>
    {
        public OperationResult(TSuccess success, TMessage message, TElapsed elapsed)
        {
            this.success = success;
            this.message = message;
            this.elapsed = elapsed;
        }

        public TSuccess success { get; }
        public TMessage message { get; }
        public TElapsed elapsed { get; }
    }

    /// <summary>
    /// hasMore is supplied by the caller rather than computed from total, page and
    /// requestedPageSize, so the caller must keep it consistent with them.
    /// </summary>
    internal sealed class PagedResult<TPageItems,TTotal,TPage,THasMore,TRequestedPageSize>
    {
        public PagedResult(TPageItems pageItems, TTotal total, TPage page, THasMore hasMore, TRequestedPageSize requestedPageSize)
        {
            this.pageItems = pageItems;
            this.total = total;
            this.page = page;
            this.hasMore = hasMore;
            this.requestedPageSize = requestedPageSize;
        }

        public TPageItems pageItems { get; }
        public TTotal total { get; }
        public TPage page { get; }
        public THasMore hasMore { get; }
        public TRequestedPageSize requestedPageSize { get; }
    }

    /// <summary>
    /// generatedUtc is taken as an argument and not read from the clock, so two configs built from
    /// the same arguments carry the same timestamp.
    /// </summary>
    internal sealed class ParkingConfig<TCameras,TVehicle,TPrivacy,TDevices,TMode,TGeneratedUtc>
    {
        public ParkingConfig(TCameras cameras, TVehicle vehicle, TPrivacy privacy, TDevices devices, TMode mode, TGeneratedUtc generatedUtc)
        {
            this.cameras = cameras;
            this.vehicle = vehicle;
            this.privacy = privacy;
            this.devices = devices;
            this.mode = mode;
            this.generatedUtc = generatedUtc;
        }

        public TCameras cameras { get; }
        public TVehicle vehicle { get; }
        public TPrivacy privacy { get; }
        public TDevices devices { get; }
        public TMode mode { get; }
        public TGeneratedUtc generatedUtc { get; }
    }

    /// <summary>
    /// value, skip and total are independent arguments. Nothing checks skip against total, or
    /// receiptCount against the plates or owners values.
    /// </summary>
    internal sealed class PaymentBatch<TValue,TSkip,TTotal,TPlates,TOwners,TReceiptCount>
    {
        public PaymentBatch(TValue value, TSkip skip, TTotal total, TPlates plates, TOwners owners, TReceiptCount receiptCount)
        {
            this.value = value;
            this.skip = skip;
            this.total = total;
            this.plates = plates;
            this.owners = owners;
            this.receiptCount = receiptCount;
        }

        public TValue value { get; }
        public TSkip skip { get; }
        public TTotal total { get; }
        public TPlates plates { get; }
        public TOwners owners { get; }
        public TReceiptCount receiptCount { get; }
    }

    /// <summary>
    /// Shares owners and receiptCount with PaymentBatch but is a separate type, so one cannot be
    /// assigned to the other even with matching type arguments.
    /// </summary>
    internal sealed class PaymentSummary<TOwners,TReceiptsAvailable,TReceiptStart,TCount,TReceipts,TReceiptCount>
    {
        public PaymentSummary(TOwners owners, TReceiptsAvailable receiptsAvailable, TReceiptStart receiptStart, TCount count, TReceipts receipts, TReceiptCount receiptCount)
        {
            this.owners = owners;
            this.receiptsAvailable = receiptsAvailable;
            this.receiptStart = receiptStart;
            this.count = count;
            this.receipts = receipts;
            this.receiptCount = receiptCount;
        }

        public TOwners owners { get; }
        public TReceiptsAvailable receiptsAvailable { get; }
        public TReceiptStart receiptStart { get; }
        public TCount count { get; }
        public TReceipts receipts { get; }
        public TReceiptCount receiptCount { get; }
    }

    /// <summary>
    /// A three-value paging window. start and total are stored as given, with no bounds check of
    /// start against total.
    /// </summary>
    internal sealed class PageWindow<TItems,TStart,TTotal>
    {
        public PageWindow(TItems items, TStart start, TTotal total)
        {
            this.items = items;
            this.start = start;
            this.total = total;
        }

        public TItems items { get; }
        public TStart start { get; }
        public TTotal total { get; }
    }

    internal sealed class RecordNumber<TRecordNo>
    {
        /// <summary>
        /// The type parameter is TRecordNo, but the parameter and the property are both named id,
        /// so the value appears under id.
        /// </summary>
        public RecordNumber(TRecordNo id)
        {
            this.id = id;
        }

        public TRecordNo id { get; }
    }

    /// <summary>
    /// limit and limited are separate arguments. limited is not derived by comparing total with
    /// limit, so the caller must keep them consistent.
    /// </summary>
    internal sealed class RecordPage<TTotal,TRecords,TLimit,TLimited,TTableId,TLocation,TNote,TError>
    {
        public RecordPage(TTotal total, TRecords records, TLimit limit, TLimited limited, TTableId tableId, TLocation location, TNote note, TError error)
        {
            this.total = total;
            this.records = records;
            this.limit = limit;
            this.limited = limited;
            this.tableId = tableId;
            this.location = location;
            this.note = note;
            this.error = error;
        }

        public TTotal total { get; }
        public TRecords records { get; }
        public TLimit limit { get; }
        public TLimited limited { get; }
        public TTableId tableId { get; }
        public TLocation location { get; }
        public TNote note { get; }
        public TError error { get; }
    }

    /// <summary>
    /// Holds search inputs. page and pageSize are stored as given, with no check for zero or
    /// negative values.
    /// </summary>
    internal sealed class RecordSearch<TSession,TPage,TPageSize,TPlate,TLanes,TStartTime,TEndTime>
    {
        public RecordSearch(TSession session, TPage page, TPageSize pageSize, TPlate plate, TLanes lanes, TStartTime startTime, TEndTime endTime)
        {
            this.session = session;
            this.page = page;
            this.pageSize = pageSize;
            this.plate = plate;
            this.lanes = lanes;
            this.startTime = startTime;
            this.endTime = endTime;
        }

        public TSession session { get; }
        public TPage page { get; }
        public TPageSize pageSize { get; }
        public TPlate plate { get; }
        public TLanes lanes { get; }
        public TStartTime startTime { get; }
        public TEndTime endTime { get; }
    }

    /// <summary>
    /// A two-value pair. Like every type in this file it has a single constructor, so both values
    /// must be supplied together.
    /// </summary>
    internal sealed class SetupUserPair<TSetup,TUser>
    {
        public SetupUserPair(TSetup setup, TUser user)
        {
            this.setup = setup;
            this.user = user;
        }

        public TSetup setup { get; }
        public TUser user { get; }
    }

    /// <summary>
    /// expiresMinutes is stored as passed and is not applied to the urls in any way by this type.
    /// </summary>
    internal sealed class ShareLinkInfo<TUrls,TExpiresMinutes>
    {
        public ShareLinkInfo(TUrls urls, TExpiresMinutes expiresMinutes)
        {
            this.urls = urls;
            this.expiresMinutes = expiresMinutes;
        }

        public TUrls urls { get; }
        public TExpiresMinutes expiresMinutes { get; }
    }

    /// <summary>
    /// A single-value wrapper that nests the user under a user key in the serialized output.
    /// </summary>
    internal sealed class UserBox<TUser>
    {
        public UserBox(TUser user)
        {
            this.user = user;
        }

        public TUser user { get; }
    }

    /// <summary>
    /// Same wrapper shape as UserBox, for a users collection. The collection reference is kept, not
    /// copied.
    /// </summary>
    internal sealed class UserList<TUsers>
    {
        public UserList(TUsers users)
        {
            this.users = users;
        }

        public TUsers users { get; }
    }

    /// <summary>
    /// Has three members under the same names as UserRoleSummary, but it is a separate type and is
    /// not convertible from it.
    /// </summary>
    internal sealed class UserPermissions<TUsername,TRole,TPermissions>
    {
        public UserPermissions(TUsername username, TRole role, TPermissions permissions)
        {
            this.username = username;
            this.role = role;
            this.permissions = permissions;
        }

        public TUsername username { get; }
        public TRole role { get; }
        public TPermissions permissions { get; }
    }

    /// <summary>
    /// changed is stored beside success without being derived from it, so a failed result may still
    /// carry any changed value.
    /// </summary>
    internal sealed class ChangeResult<TSuccess,TChanged,TMessage>
    {
        public ChangeResult(TSuccess success, TChanged changed, TMessage message)
        {
            this.success = success;
            this.changed = changed;
            this.message = message;
        }

        public TSuccess success { get; }
        public TChanged changed { get; }
        public TMessage message { get; }
    }

    /// <summary>
    /// warnings sits beside success, so a successful result can still carry warnings.
    /// </summary>
    internal sealed class VerifiedMessage<TSuccess,TMessage,TWarnings>
    {
        public VerifiedMessage(TSuccess success, TMessage message, TWarnings warnings)
        {
            this.success = success;
            this.message = message;
            this.warnings = warnings;
        }

        public TSuccess success { get; }
        public TMessage message { get; }
        public TWarnings warnings { get; }
    }

    /// <summary>
    /// Three values; CameraPreferences holds the same three plus update.
    /// </summary>
    internal sealed class CameraLocationSettings<TCameras,TLogo,TLicense>
    {
        public CameraLocationSettings(TCameras cameras, TLogo logo, TLicense license)
        {
            this.cameras = cameras;
            this.logo = logo;
            this.license = license;
        }

        public TCameras cameras { get; }
        public TLogo logo { get; }
        public TLicense license { get; }
    }

    internal sealed class CameraPreferences<TCameras,TUpdate,TLogo,TLicense>
    {
        /// <summary>
        /// update comes second in the constructor, between cameras and logo. Code moving from
        /// CameraLocationSettings must insert the extra argument in that position.
        /// </summary>
        public CameraPreferences(TCameras cameras, TUpdate update, TLogo logo, TLicense license)
        {
            this.cameras = cameras;
            this.update = update;
            this.logo = logo;
            this.license = license;
        }

        public TCameras cameras { get; }
        public TUpdate update { get; }
        public TLogo logo { get; }
        public TLicense license { get; }
    }
}
