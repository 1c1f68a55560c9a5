/*
 * Supplies the archive service with small selectors, predicates and converters for LINQ queries
 * over events, visitor records, snapshots, folders, cache windows and device settings, plus the
 * background cloud sync loop and SDK teardown. Many converters turn a typed object into a plain
 * dictionary by serializing it and deserializing it again, so values look the same as the parsed
 * JSON. The change tests compare a hash of each serialized item with the hashes kept in the cloud
 * options for records, receipts and history. Cloud state is changed under cloudStateGate, and SDK
 * state under dahuaSdkLifecycleGate.
 */
using System;
using System.Threading;
using System.Linq;
using System.Collections.Generic;
using NetSDKCS;
namespace CameraArchive{internal partial class ArchiveService: IDisposable{
/// <summary>
/// A character is rejected if it is a control character or appears anywhere in the Mf character
/// set; IndexOf returning 0 or more means it was found.
/// </summary>
private static bool IsDisallowedChar(char c){return char.IsControl(c)||!(Resources.Messages.Mf().IndexOf(c)<0);}
private static DateTime GetJobCreatedUtc(ArchiveAvailabilityJob job){return job.createdUtc;}
private static DailyStatus<string,string,string> ToDailyStatus(ArchiveDay day){return new DailyStatus<string,string,string>(day.date,day.status,day.checkedAt);}
/// <summary>
/// A null key always counts as oversized, while a null value is allowed. Otherwise the limits are
/// more than 1024 characters in the key or more than 1,048,576 characters in the value, counted in
/// chars, not bytes.
/// </summary>
private static bool IsOversizedEntry(KeyValuePair<string,string> pair){return pair.Key==null||pair.Key.Length>1024||pair.Value!=null&&pair.Value.Length>1048576;}
private static long GetCacheFileBytes(CacheFile file){return file.bytes;} private static string GetFileNameOnly(string path){return System.IO.Path.GetFileName(path);}
/// <summary>
/// Both suffix tests use ordinal comparison, so case and culture matter: a suffix in different
/// letter case does not match.
/// </summary>
private static bool HasArchiveExtension(string path){return path.EndsWith(Resources.Messages.aG(),StringComparison.Ordinal)||path.EndsWith(Resources.Messages.MG(),StringComparison.Ordinal);}
/// <summary>
/// When the ordinal suffix matches, exactly four characters are dropped from the end, whatever the
/// suffix text is; other strings come back unchanged.
/// </summary>
private static string StripSuffix(string path){return path.EndsWith(Resources.Messages.aH(),StringComparison.Ordinal)?path.Substring(0,path.Length-4):path;}
private static bool IsNotExcludedKey(KeyValuePair<string,string> pair){return pair.Key!=Resources.Messages.fp();}
private static string GetEntryKey(KeyValuePair<string,string> pair){return pair.Key;}
private static string GetEntryValue(KeyValuePair<string,string> pair){return pair.Value;}
private static DateTime GetPairKey(KeyValuePair<DateTime,DateTime> range){return range.Key;}
private static long GetFileLength(string path){return new System.IO.FileInfo(path).Length;}
/// <summary>
/// The estimate doubles the UTF-8 byte count and adds a fixed 4096. For example "abc" is 3 bytes,
/// so 3*2+4096 = 4102.
/// </summary>
private static long EstimateTextBytes(string text){return (long)System.Text.Encoding.UTF8.GetByteCount(text)*2+4096;}
private static IEnumerable<string> GetShards(ArchiveWindow window){return window.shards;}private static IEnumerable<string> GetShardFiles(ArchiveWindow window){return window.shards;}
private static bool HasReservedPrefix(KeyValuePair<string,string> pair){return pair.Key.StartsWith(Resources.Messages.By(),StringComparison.Ordinal);}
private static bool IsIndexDocument(KeyValuePair<string,ArchiveDocument> entry){return entry.Value.kind==Resources.Messages.Bt();}private static IEnumerable<string> GetShardPaths(ArchiveWindow window){return window.shards;}
private static string SameText(string text){return text;}
/// <summary>
/// The range is valid when its end (Value) is not earlier than its start (Key), so a zero-length
/// range passes.
/// </summary>
private static bool IsValidRange(KeyValuePair<DateTime,DateTime> range){return range.Value>=range.Key;}
private static bool IsNotBlank2(string text){return text!=Resources.Messages.B();}
/// <summary>
/// DateTime.Parse throws FormatException when the chosen field does not hold a parseable date, so
/// one bad row stops the whole query that uses this selector.
/// </summary>
private static DateTime ParseRowTime(Dictionary<string,string> row){return DateTime.Parse(FirstNonEmpty(row,new string[]{Resources.Messages.Bc()}));}
private static DateTime GetSnapshotCreatedUtc(ArchiveSnapshotJob snapshot){return snapshot.createdUtc;}private static DateTime GetSnapshotCreatedUtc2(ArchiveSnapshotJob snapshot){return snapshot.createdUtc;}
private static bool IsDisallowedChar2(char c){return char.IsControl(c)||!(Resources.Messages.Mf().IndexOf(c)<0);}
/// <summary>
/// A pending original is neither complete nor a replacement. A cached original is ready in cache
/// and has an empty replacement id.
/// </summary>
private static bool IsPendingOriginal(ArchiveSnapshotJob snapshot){return!snapshot.complete&&!snapshot.isReplacement;}private static bool IsCachedOriginal(ArchiveSnapshotJob snapshot){return snapshot.cachedReady&&snapshot.replacementId==Resources.Messages.B();}
/// <summary>
/// A snapshot counts as finished and idle only when neither the remote run nor the local run is
/// active and it is complete.
/// </summary>
private static DateTime GetSnapshotCreatedUtc3(ArchiveSnapshotJob snapshot){return snapshot.createdUtc;}private static bool IsFinishedIdle(ArchiveSnapshotJob snapshot){return!snapshot.running&&!snapshot.localRunning&&snapshot.complete;}
private static DateTime GetSnapshotLastUsedUtc(ArchiveSnapshotJob snapshot){return snapshot.lastUsedUtc;}
private static Dictionary<string,string> CopyFields(Dictionary<string,string> fields){return new Dictionary<string,string>(fields);}
/// <summary>
/// Enumerable.Last keeps the final element in the group's order. When events are grouped by id, the
/// latest occurrence of a duplicate id wins.
/// </summary>
private static string SameText2(string text){return text;}private static string EventIdOf(ParkingEvent record){return record.id;}private static ParkingEvent LastInGroup(IGrouping<string,ParkingEvent> group){return System.Linq.Enumerable.Last(group);}
private static string EventTimeOf(ParkingEvent record){return record.time;}private static bool HasSourceError(StorageModels.SourceStatus source){return source.error!=Resources.Messages.B();}
private static string FormatSourceError(StorageModels.SourceStatus source){return source.name+Resources.Messages.CT()+source.error;}private static string SourceNameOf(StorageModels.SourceStatus source){return source.name;}
private static SavedFileInfo<string,string,string,string,int,string,string,bool,string,string,bool> ToSavedFileInfo(StorageModels.SourceStatus source){return new SavedFileInfo<string,string,string,string,int,string,string,bool,string,string,bool>(source.id,source.name,source.ip,source.file,source.count,source.savedUtc,source.capturedUtc,source.needsRefresh,source.recoveryFile,source.error,source.nativeFields);}
private static ClientRecord<string,string,string> ToClientRecord(DeviceConfig camera){return new ClientRecord<string,string,string>(camera.id,camera.name,camera.ip);}
private static bool HasSourceError2(StorageModels.SourceStatus source){return source.error!=Resources.Messages.B();}private static string FormatSourceError2(StorageModels.SourceStatus source){return source.name+Resources.Messages.CT()+source.error;}
private static string VisitorListOf(StorageModels.VisitorRecord visitor){return visitor.list;}private static string VisitorPlateOf(StorageModels.VisitorRecord visitor){return visitor.plate;}
private RegistrationRecord<string,string,string,string,string,string,string,string,string,object> ToRegistrationRecord(StorageModels.VisitorRecord visitor){return new RegistrationRecord<string,string,string,string,string,string,string,string,string,object>(visitor.id,visitor.list,visitor.plate,visitor.name,visitor.phone,visitor.location,visitor.start,visitor.end,visitor.registeredAt,NormalizeJson(visitor.raw));}
private static string VisitorPlateOf2(StorageModels.VisitorRecord visitor){return visitor.plate;}private static bool HasDuplicates(IGrouping<string,StorageModels.VisitorRecord> group){return System.Linq.Enumerable.Count(group)>1;}private static string DuplicateKeyOf(IGrouping<string,StorageModels.VisitorRecord> group){return group.Key;}
private static string VisitorPlateOf3(StorageModels.VisitorRecord visitor){return visitor.plate;}
private static bool IsExpired(KeyValuePair<string,BackupPlan> entry){return entry.Value.expires<DateTime.UtcNow;}private static string GetCacheKey(KeyValuePair<string,BackupPlan> entry){return entry.Key;}
/// <summary>
/// The key is compared by exact, case-sensitive equality against a fixed list of ten field names.
/// Any matching field is treated as excluded.
/// </summary>
private static bool IsExcludedField(KeyValuePair<string,object> field){return System.Linq.Enumerable.Contains(new string[]{Resources.Messages.bC(),Resources.Messages.EL(),Resources.Messages.Em(),Resources.Messages.EI(),Resources.Messages.Ei(),Resources.Messages.EJ(),Resources.Messages.Ej(),Resources.Messages.EK(),Resources.Messages.Cy(),Resources.Messages.CZ()},field.Key);}
private static string GetFieldKey(KeyValuePair<string,object> field){return field.Key;}private static object GetFieldValue(KeyValuePair<string,object> field){return field.Value;}
private static string VisitorPlateOf4(StorageModels.VisitorRecord visitor){return visitor.plate;}private static bool HasDuplicates2(IGrouping<string,StorageModels.VisitorRecord> group){return System.Linq.Enumerable.Count(group)>1;}
private static string DuplicateKeyOf2(IGrouping<string,StorageModels.VisitorRecord> group){return group.Key;}private static string VisitorPlateOf5(StorageModels.VisitorRecord visitor){return visitor.plate;}
/// <summary>
/// Runs cloud cycles until the service stops or cancellation is requested, waiting 6000 ms between
/// cycles. Waiting on the token's handle lets a stop end the wait at once and return. Any exception
/// is stored as lastError under cloudStateGate. An ApiException also disables cloud sync and maps
/// its code to one of three online states. A camera access check then runs, and its own errors are
/// swallowed so the loop keeps going.
/// </summary>
private void RunCloudSyncLoop(){while(!stopped&&!cloudStop.IsCancellationRequested){try{RunCloudCycle();}catch(Exception ex){lock(cloudStateGate){if(cloudOptions!=null){cloudOptions.lastError=ex.Message;ApiException apiError=ex as ApiException;if(apiError!=null){cloudOptions.enabled=false;cloudOptions.onlineState=apiError.Code==Resources.Messages.Di()?Resources.Messages.Dk():apiError.Code==Resources.Messages.DJ()?Resources.Messages.DK():Resources.Messages.Dj();}try{SaveCloudOptions();}catch{}}}}if(cloudStop.Token.WaitHandle.WaitOne(6000))return;}}
/// <summary>
/// Reads the byte at the given index from the hex device key by taking two characters at offset
/// index*2. With a key "0a1f", index 1 takes "1f", which gives 31. An index past the key's end
/// throws.
/// </summary>
private byte ReadDeviceKeyByte(int index){return Convert.ToByte(cloudOptions.deviceKey.Substring(index*2,2),16);}
private static string SameText3(string text){return text;}private static global::App.Snapshots.NamedLocation<string,string,string> ToNamedLocation(DeviceConfig camera){return new global::App.Snapshots.NamedLocation<string,string,string>(camera.id,camera.name,camera.location);}
/// <summary>
/// The capacity status is serialized and deserialized to get a plain dictionary, and then one key
/// is removed. Each call builds two serializers.
/// </summary>
private Dictionary<string,object> BuildDeviceRecord(DeviceConfig camera){Dictionary<string,object> record=AsDictionary(CreateSerializer().DeserializeObject(CreateSerializer().Serialize(BuildCapacityStatus(camera,new Dictionary<string,object>(), GetCameraCapacity(camera),BuildCapacitySnapshot(camera)))));record.Remove(Resources.Messages.CH());return record;}
private static Dictionary<string,object> ToJsonDictionary(object value){return AsDictionary(CreateSerializer().DeserializeObject(CreateSerializer().Serialize(value)));}
private static string GetKeyField(Dictionary<string,object> item){return GetString(item,Resources.Messages.aZ());}
/// <summary>
/// A record counts as changed when its key has no stored hash or when the hash of its current
/// serialization differs. Any change in a field value therefore causes it to be sent again.
/// </summary>
private bool IsChangedRecord(KeyValuePair<string,Dictionary<string,object>> entry){return!cloudOptions.records.ContainsKey(entry.Key)||cloudOptions.records[entry.Key]!=KeyDerivation.HashToken(CreateSerializer().Serialize(entry.Value));}
private static Dictionary<string,object> GetRecordValue(KeyValuePair<string,Dictionary<string,object>> entry){return entry.Value;}private static bool IsCompletedAction(ParkingEvent record){return record.action==Resources.Messages.CP()&&record.status==Resources.Messages.CS();}
private static Dictionary<string,object> ToSightingDictionary(global::App.Snapshots.VehicleSighting<string,string,string,string,string,string,string,string,decimal?,string,string> sighting){return AsDictionary(CreateSerializer().DeserializeObject(CreateSerializer().Serialize(sighting)));}
/// <summary>
/// Does the same test as for records, but keyed by the aZ field of the receipt dictionary and
/// checked against the receipt hashes.
/// </summary>
private bool IsChangedReceipt(Dictionary<string,object> receipt){return!cloudOptions.receipts.ContainsKey(GetString(receipt,Resources.Messages.aZ()))||cloudOptions.receipts[GetString(receipt,Resources.Messages.aZ())]!=KeyDerivation.HashToken(CreateSerializer().Serialize(receipt));}
private static bool IsNotImported(ParkingEvent record){return!IsImportedRecord(record);}
private static Dictionary<string,object> ToActionLogDictionary(global::App.Snapshots.ActionLogEntry<string,string,string,string,string,string,string,string,string,string> logEntry){return AsDictionary(CreateSerializer().DeserializeObject(CreateSerializer().Serialize(logEntry)));}
/// <summary>
/// Does the same hash comparison, but against the history hashes, keyed by the aZ field.
/// </summary>
private bool IsChangedHistory(Dictionary<string,object> entry){return!cloudOptions.history.ContainsKey(GetString(entry,Resources.Messages.aZ()))||cloudOptions.history[GetString(entry,Resources.Messages.aZ())]!=KeyDerivation.HashToken(CreateSerializer().Serialize(entry));}
private static Dictionary<string,object> ObjectToDictionary(object value){return AsDictionary(value);}
/// <summary>
/// Joins four fields with the ai separator in a fixed order. Two entries get the same key only when
/// all four parts match.
/// </summary>
private static string BuildHistoryKey(Dictionary<string,object> entry){return GetString(entry,Resources.Messages.DR())+Resources.Messages.ai()+GetString(entry,Resources.Messages.cc())+Resources.Messages.ai()+GetString(entry,Resources.Messages.aZ())+Resources.Messages.ai()+GetString(entry,Resources.Messages.Bj());}
private static string SameText4(string text){return text;}
private static bool IsSpecialValue(string value){return value==Resources.Messages.Mg()||value==Resources.Messages.s();}
private static string EventIdOf2(ParkingEvent record){return record.id;}private static ParkingEvent LastInGroup2(IGrouping<string,ParkingEvent> group){return System.Linq.Enumerable.Last(group);}private static string EventTimeOf2(ParkingEvent record){return record.time;}
private static string GetPairKey(KeyValuePair<string,CameraInfo> entry){return entry.Key;}
/// <summary>
/// Builds a new CameraInfo and copies each field across. Changing the result does not touch the
/// dictionary entry it came from.
/// </summary>
private static CameraInfo CloneCameraEntry(KeyValuePair<string,CameraInfo> entry){return new CameraInfo(){cameraId=entry.Value.cameraId,plate=entry.Value.plate,name=entry.Value.name,phone=entry.Value.phone,location=entry.Value.location,list=entry.Value.list,start=entry.Value.start,end=entry.Value.end};}
private static bool IsDisallowedChar3(char c){return char.IsControl(c)||!(Resources.Messages.Mf().IndexOf(c)<0);}
private static bool IsDisallowedChar4(char c){return char.IsControl(c)||!(Resources.Messages.Mf().IndexOf(c)<0);}
/// <summary>
/// A JSON event that deserializes to null or has an empty id throws instead of yielding a partial
/// event.
/// </summary>
private static long GetDecodedCharacters(DecodedFileEntry entry){return entry.characters;}private static ParkingEvent ParseEvent(string json){ParkingEvent parsed=CreateSerializer().Deserialize<ParkingEvent>(json);if(parsed==null||string.IsNullOrEmpty(parsed.id))throw new Exception(Resources.Messages.Gk());return parsed;}
private static string GetFieldKey2(KeyValuePair<string,object> field){return field.Key;}private static string GetFieldText(KeyValuePair<string,object> field){return Convert.ToString(field.Value);}
private static string SameText5(string text){return text;}private static string EventTimeOf3(ParkingEvent record){return record.time;}private static string EventIdOf3(ParkingEvent record){return record.id;}
private static bool ContainsControlChar(string text){return System.Linq.Enumerable.Any(text,char.IsControl);}
private static string GetFieldKey3(KeyValuePair<string,object> field){return field.Key;}private object NormalizeFieldValue(KeyValuePair<string,object> field){return NormalizeJson(field.Value);}
/// <summary>
/// A bare string becomes a folder whose key and name are both that string. Any other value is
/// converted to FolderEntry by the serializer.
/// </summary>
private static FolderEntry ToFolderEntry(object value){return value is string?new FolderEntry(){key=(string)value,name=(string)value}:CreateSerializer().ConvertToType<FolderEntry>(value);}private static bool IsActiveFolder(FolderEntry folder){return!folder.deleted;}
private static string TrimText(string text){return text.Trim();}
private static global::App.Snapshots.ConnectionSettings<string,string,int,int,string,string,string,int,string> ToConnectionSettings(DeviceConfig camera){return new global::App.Snapshots.ConnectionSettings<string,string,int,int,string,string,string,int,string>(camera.id,camera.ip,camera.httpPort,camera.sdkPort,camera.username,camera.secret,camera.reader,camera.channel,camera.vendor);}
private static string ConnectionIdOf(global::App.Snapshots.ConnectionSettings<string,string,int,int,string,string,string,int,string> settings){return settings.id;}
private static bool IsExpired(KeyValuePair<string,CacheWindow> entry){return entry.Value.expires<DateTime.UtcNow;}
private static string GetCacheKey(KeyValuePair<string,CacheWindow> entry){return entry.Key;}
/// <summary>
/// Sample records are filtered out. Plates are compared only in their normalized form.
/// </summary>
private static bool IsRealVisitor(StorageModels.VisitorRecord visitor){return!IsSampleRecord(visitor);}private static string NormalizedPlateOf(StorageModels.VisitorRecord visitor){return NormalizePlate(visitor.plate);}
private static bool IsNotBlank3(string text){return text!=Resources.Messages.B();}private static bool HasBlankPlate(StorageModels.VisitorRecord visitor){return NormalizePlate(visitor.plate)==Resources.Messages.B();}
private static string NormalizedPlateOf2(StorageModels.VisitorRecord visitor){return NormalizePlate(visitor.plate);}private static bool IsNotBlank4(string text){return text!=Resources.Messages.B();}
private static string SameText6(string text){return text;}private static string NormalizedPlateOf3(StorageModels.VisitorRecord visitor){return NormalizePlate(visitor.plate);}private static bool IsNotBlank5(string text){return text!=Resources.Messages.B();}
private static string NormalizedPlateOf4(StorageModels.VisitorRecord visitor){return NormalizePlate(visitor.plate);}private static bool IsNotBlank6(string text){return text!=Resources.Messages.B();}
private static string FolderKeyOf(FolderEntry folder){return folder.key;}private static string FolderKeyOf2(FolderEntry folder){return folder.key;}private static bool IsUndeletedFolder(FolderEntry folder){return!folder.deleted;}
private static string FolderNameOf(FolderEntry folder){return folder.name;}private static string FolderNameOf2(FolderEntry folder){return folder.name;}private static string FolderKeyOf3(FolderEntry folder){return folder.key;}
/// <summary>
/// An event time that cannot be parsed becomes DateTimeOffset.MinValue, so such events sort before
/// all dated ones.
/// </summary>
private static DateTimeOffset EventTimestampOf(ParkingEvent record){return ParseDateOr(record.time,DateTimeOffset.MinValue);}
private static string EventIdOf4(ParkingEvent record){return record.id;}
/// <summary>
/// A payment counts only when it is completed, is either a CP action or flagged as an additional id
/// payment, has a price, and has a non-empty currency. All four conditions are required.
/// </summary>
private static bool IsPricedPayment(ParkingEvent record){if(record.status==Resources.Messages.CS()&&(record.action==Resources.Messages.CP()||record.additionalIdPayment)&&record.price.HasValue)return record.currency!=Resources.Messages.B();return false;}
private static DateTimeOffset EventTimestampOf2(ParkingEvent record){return ParseDateOr(record.time,DateTimeOffset.MinValue);}
private static string EventIdOf5(ParkingEvent record){return record.id;}private static bool IsCompleted(ParkingEvent record){return record.status==Resources.Messages.CS();}
private static string SameText7(string text){return text;}
private static bool IsPlateRegistration(ParkingEvent record){return(record.action==Resources.Messages.CP()||record.action==Resources.Messages.CR())&&record.status==Resources.Messages.CS()&&!string.IsNullOrWhiteSpace(record.plate);}
private static string NormalizedEventPlateOf(ParkingEvent record){return TrimUpperPlate(record.plate);}
private static string GroupKeyOf(IGrouping<string,ParkingEvent> group){return group.Key;}
/// <summary>
/// Each event's registration text is ordered by its parsed time, and the earliest text is returned
/// as it was written. Unparseable times become MaxValue and sort last. First throws if the group
/// has no elements.
/// </summary>
private static string EarliestRegistration(IGrouping<string,ParkingEvent> group){return System.Linq.Enumerable.First(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Select(group,RegisteredTextOf),ParseRegisteredAt));}
/// <summary>
/// A payment time that cannot be parsed becomes DateTimeOffset.MaxValue, so undated payments sort
/// after all dated ones, the opposite of event times.
/// </summary>
private static string CameraRecordPlateOf(CameraRecord record){return TrimUpperPlate(record.plate);}private static DateTimeOffset PaymentRegisteredAtOf(PaymentRecord payment){return ParseDateOr(payment.registeredAt,DateTimeOffset.MaxValue);}
private static string PaymentPlateOf(PaymentRecord payment){return payment.plate;}
/// <summary>
/// Uses the original registration time when present and falls back to the event's own time when
/// that field is blank.
/// </summary>
private static string RegisteredTextOf(ParkingEvent record){return record.originRegisteredAt==Resources.Messages.B()?record.time:record.originRegisteredAt;}
private static DateTimeOffset ParseRegisteredAt(string text){return ParseDateOr(text,DateTimeOffset.MaxValue);}
/// <summary>
/// Maps Unicode Arabic-Indic digits (U+0660 to U+0669) and Extended Arabic-Indic digits (U+06F0 to
/// U+06F9) to ASCII. Both ranges start at a code point whose low four bits are zero, so c&amp;0xf
/// is the digit value. For example U+0663 (1635) gives 1635&amp;0xf = 3, which is '3'. Every other
/// character is returned unchanged.
/// </summary>
private static char NormalizeDigit(char c){return c>=1632&&c<=1641||c>=1776&&c<=1785?(char)('0'+(c&0xf)):c;}
/// <summary>
/// Both callbacks ignore their arguments and return at once.
/// </summary>
private static void OnDeviceDisconnected(IntPtr loginId,IntPtr dvrIp,int dvrPort,IntPtr user){}private static void OnDeviceReconnected(IntPtr loginId,IntPtr dvrIp,int dvrPort,IntPtr user){}
/// <summary>
/// The camera number is one-based: list index 0 becomes 1. The last flag is true when a secret is
/// set or when the service runs in demo mode.
/// </summary>
private global::App.Snapshots.CameraConfig<int,string,string,string,string,string,int,int,int,string,string,string,bool> ToCameraConfig(DeviceConfig camera,int index){return new global::App.Snapshots.CameraConfig<int,string,string,string,string,string,int,int,int,string,string,string,bool>(index+1,camera.id,camera.name,camera.location,camera.ip,camera.username,camera.httpPort,camera.sdkPort,camera.channel,camera.phoneField,camera.reader,camera.vendor,!string.IsNullOrEmpty(camera.secret)||demo);}
/// <summary>
/// Key and value are each escaped with Uri.EscapeDataString before the separator is added. A null
/// key or value makes EscapeDataString throw.
/// </summary>
private static string EncodeQueryPair(KeyValuePair<string,string> pair){return Uri.EscapeDataString(pair.Key)+Resources.Messages.MH()+Uri.EscapeDataString(pair.Value);}
private static void ShutdownNativeBridge(){NativeBridge.Shutdown();}
/// <summary>
/// The flag is cleared before Cleanup, under the lock, so repeated or concurrent calls run Cleanup
/// at most once for each time the SDK is set up.
/// </summary>
private void ReleaseSdk(){lock(dahuaSdkLifecycleGate){if(sdkReady){sdkReady=false;NETClient.Cleanup();}}}
private static string SameText8(string text){return text;}private static string ToUpperText(string text){return text.ToUpperInvariant();}
/// <summary>
/// The raw fields are parsed first, and then the identity and contact fields are overwritten from
/// the visitor record. The record's own values win over whatever the raw data held.
/// </summary>
private static VehicleRecord ToVehicleRecord(StorageModels.VisitorRecord visitor){VehicleRecord vehicle=ParseParkingRecord(ToStringDictionary(visitor.raw),visitor.list);vehicle.id=visitor.id;vehicle.plate=visitor.plate;vehicle.name=visitor.name;vehicle.phone=visitor.phone;vehicle.registrationLocation=visitor.location;return vehicle;}
private static string ToJson(object value){return CreateSerializer().Serialize(value);}
private static bool IsControlChar(char c){return char.IsControl(c);}
/// <summary>
/// Joins the path, length, last write ticks and creation ticks, so a change to any of them gives a
/// new signature. FileInfo.Length throws if the file does not exist.
/// </summary>
private static string BuildFileSignature(string path){System.IO.FileInfo info=new System.IO.FileInfo(path);return path+Resources.Messages.ai()+info.Length+Resources.Messages.ai()+info.LastWriteTimeUtc.Ticks+Resources.Messages.ai()+info.CreationTimeUtc.Ticks;}
private static string SameText9(string text){return text;}private static string SameText10(string text){return text;}
private static long GetDetailCount(BatchRecord batch){return batch.details.Count;}
private static bool IsCompletedNonApplication(ParkingEvent record){return record.status==Resources.Messages.CS()&&!record.applicationOnly;}private static string EventTimeOf4(ParkingEvent record){return record.time;}
private static bool IsReading(CacheWindow window){return window.reading;}
private static bool HasJobState(ExcelJob job){return job.state==Resources.Messages.lb();}
/// <summary>
/// Loads the update state again on each call instead of caching it.
/// </summary>
private bool IsAutomatic(){return LoadUpdateState().automatic;}
private static bool HasJobState2(ExcelJob job){return job.state==Resources.Messages.lb();}}}
