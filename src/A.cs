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
private static bool IsDisallowedChar(char bk){return char.IsControl(bk)||!(Resources.Messages.Mf().IndexOf(bk)<0);}
private static DateTime GetJobCreatedUtc(ArchiveAvailabilityJob bk){return bk.createdUtc;}
private static DailyStatus<string,string,string> ToDailyStatus(ArchiveDay bk){return new DailyStatus<string,string,string>(bk.date,bk.status,bk.checkedAt);}
/// <summary>
/// A null key always counts as oversized, while a null value is allowed. Otherwise the limits are
/// more than 1024 characters in the key or more than 1,048,576 characters in the value, counted in
/// chars, not bytes.
/// </summary>
private static bool IsOversizedEntry(KeyValuePair<string,string> bk){return bk.Key==null||bk.Key.Length>1024||bk.Value!=null&&bk.Value.Length>1048576;}
private static long GetCacheFileBytes(CacheFile bk){return bk.bytes;} private static string GetFileNameOnly(string bk){return System.IO.Path.GetFileName(bk);}
/// <summary>
/// Both suffix tests use ordinal comparison, so case and culture matter: a suffix in different
/// letter case does not match.
/// </summary>
private static bool HasArchiveExtension(string bk){return bk.EndsWith(Resources.Messages.aG(),StringComparison.Ordinal)||bk.EndsWith(Resources.Messages.MG(),StringComparison.Ordinal);}
/// <summary>
/// When the ordinal suffix matches, exactly four characters are dropped from the end, whatever the
/// suffix text is; other strings come back unchanged.
/// </summary>
private static string StripSuffix(string bk){return bk.EndsWith(Resources.Messages.aH(),StringComparison.Ordinal)?bk.Substring(0,bk.Length-4):bk;}
private static bool IsNotExcludedKey(KeyValuePair<string,string> bk){return bk.Key!=Resources.Messages.fp();}
private static string GetEntryKey(KeyValuePair<string,string> bk){return bk.Key;}
private static string GetEntryValue(KeyValuePair<string,string> bk){return bk.Value;}
private static DateTime GetPairKey(KeyValuePair<DateTime,DateTime> bk){return bk.Key;}
private static long GetFileLength(string bk){return new System.IO.FileInfo(bk).Length;}
/// <summary>
/// The estimate doubles the UTF-8 byte count and adds a fixed 4096. For example "abc" is 3 bytes,
/// so 3*2+4096 = 4102.
/// </summary>
private static long EstimateTextBytes(string bk){return (long)System.Text.Encoding.UTF8.GetByteCount(bk)*2+4096;}
private static IEnumerable<string> GetShards(ArchiveWindow bk){return bk.shards;}private static IEnumerable<string> GetShardFiles(ArchiveWindow bk){return bk.shards;}
private static bool HasReservedPrefix(KeyValuePair<string,string> bk){return bk.Key.StartsWith(Resources.Messages.By(),StringComparison.Ordinal);}
private static bool IsDocumentOfKind(KeyValuePair<string,ArchiveDocument> bk){return bk.Value.kind==Resources.Messages.Bt();}private static IEnumerable<string> GetShardPaths(ArchiveWindow bk){return bk.shards;}
private static string SameText(string bk){return bk;}
/// <summary>
/// The range is valid when its end (Value) is not earlier than its start (Key), so a zero-length
/// range passes.
/// </summary>
private static bool IsValidRange(KeyValuePair<DateTime,DateTime> bk){return bk.Value>=bk.Key;}
private static bool IsNotBlank2(string bk){return bk!=Resources.Messages.B();}
/// <summary>
/// DateTime.Parse throws FormatException when the chosen field does not hold a parseable date, so
/// one bad row stops the whole query that uses this selector.
/// </summary>
private static DateTime ParseRowTime(Dictionary<string,string> bk){return DateTime.Parse(FirstNonEmpty(bk,new string[]{Resources.Messages.Bc()}));}
private static DateTime GetSnapshotCreatedUtc(ArchiveSnapshot2 bk){return bk.createdUtc;}private static DateTime GetSnapshotCreatedUtc2(ArchiveSnapshot2 bk){return bk.createdUtc;}
private static bool IsDisallowedChar2(char bk){return char.IsControl(bk)||!(Resources.Messages.Mf().IndexOf(bk)<0);}
/// <summary>
/// A pending original is neither complete nor a replacement. A cached original is ready in cache
/// and has an empty replacement id.
/// </summary>
private static bool IsPendingOriginal(ArchiveSnapshot2 bk){return!bk.complete&&!bk.isReplacement;}private static bool IsCachedOriginal(ArchiveSnapshot2 bk){return bk.cachedReady&&bk.replacementId==Resources.Messages.B();}
/// <summary>
/// A snapshot counts as finished and idle only when neither the remote run nor the local run is
/// active and it is complete.
/// </summary>
private static DateTime GetSnapshotCreatedUtc3(ArchiveSnapshot2 bk){return bk.createdUtc;}private static bool IsFinishedIdle(ArchiveSnapshot2 bk){return!bk.running&&!bk.localRunning&&bk.complete;}
private static DateTime GetSnapshotLastUsedUtc(ArchiveSnapshot2 bk){return bk.lastUsedUtc;}
private static Dictionary<string,string> CopyFields(Dictionary<string,string> bk){return new Dictionary<string,string>(bk);}
/// <summary>
/// Enumerable.Last keeps the final element in the group's order. When events are grouped by id, the
/// latest occurrence of a duplicate id wins.
/// </summary>
private static string SameText2(string bk){return bk;}private static string EventIdOf(ParkingEvent bk){return bk.id;}private static ParkingEvent LastInGroup(IGrouping<string,ParkingEvent> bk){return System.Linq.Enumerable.Last(bk);}
private static string EventTimeOf(ParkingEvent bk){return bk.time;}private static bool HasSourceError(StorageModels.SourceStatus bk){return bk.error!=Resources.Messages.B();}
private static string FormatSourceError(StorageModels.SourceStatus bk){return bk.name+Resources.Messages.CT()+bk.error;}private static string SourceNameOf(StorageModels.SourceStatus bk){return bk.name;}
private static SavedFileInfo<string,string,string,string,int,string,string,bool,string,string,bool> ToSavedFileInfo(StorageModels.SourceStatus bk){return new SavedFileInfo<string,string,string,string,int,string,string,bool,string,string,bool>(bk.id,bk.name,bk.ip,bk.file,bk.count,bk.savedUtc,bk.capturedUtc,bk.needsRefresh,bk.recoveryFile,bk.error,bk.nativeFields);}
private static ClientRecord<string,string,string> ToClientRecord(DeviceConfig bk){return new ClientRecord<string,string,string>(bk.id,bk.name,bk.ip);}
private static bool HasSourceError2(StorageModels.SourceStatus bk){return bk.error!=Resources.Messages.B();}private static string FormatSourceError2(StorageModels.SourceStatus bk){return bk.name+Resources.Messages.CT()+bk.error;}
private static string VisitorListOf(StorageModels.VisitorRecord bk){return bk.list;}private static string VisitorPlateOf(StorageModels.VisitorRecord bk){return bk.plate;}
private RegistrationRecord<string,string,string,string,string,string,string,string,string,object> ToRegistrationRecord(StorageModels.VisitorRecord bk){return new RegistrationRecord<string,string,string,string,string,string,string,string,string,object>(bk.id,bk.list,bk.plate,bk.name,bk.phone,bk.location,bk.start,bk.end,bk.registeredAt,NormalizeJson((object)bk.raw));}
private static string VisitorPlateOf2(StorageModels.VisitorRecord bk){return bk.plate;}private static bool HasDuplicates(IGrouping<string,StorageModels.VisitorRecord> bk){return System.Linq.Enumerable.Count(bk)>1;}private static string DuplicateKeyOf(IGrouping<string,StorageModels.VisitorRecord> bk){return bk.Key;}
private static string VisitorPlateOf3(StorageModels.VisitorRecord bk){return bk.plate;}
private static bool IsExpired(KeyValuePair<string,BackupPlan> bk){return bk.Value.expires<DateTime.UtcNow;}private static string GetCacheKey(KeyValuePair<string,BackupPlan> bk){return bk.Key;}
/// <summary>
/// The key is compared by exact, case-sensitive equality against a fixed list of ten field names.
/// Any matching field is treated as excluded.
/// </summary>
private static bool IsExcludedField(KeyValuePair<string,object> bk){return System.Linq.Enumerable.Contains(new string[]{Resources.Messages.bC(),Resources.Messages.EL(),Resources.Messages.Em(),Resources.Messages.EI(),Resources.Messages.Ei(),Resources.Messages.EJ(),Resources.Messages.Ej(),Resources.Messages.EK(),Resources.Messages.Cy(),Resources.Messages.CZ()},bk.Key);}
private static string GetFieldKey(KeyValuePair<string,object> bk){return bk.Key;}private static object GetFieldValue(KeyValuePair<string,object> bk){return bk.Value;}
private static string VisitorPlateOf4(StorageModels.VisitorRecord bk){return bk.plate;}private static bool HasDuplicates2(IGrouping<string,StorageModels.VisitorRecord> bk){return System.Linq.Enumerable.Count(bk)>1;}
private static string DuplicateKeyOf2(IGrouping<string,StorageModels.VisitorRecord> bk){return bk.Key;}private static string VisitorPlateOf5(StorageModels.VisitorRecord bk){return bk.plate;}
/// <summary>
/// Runs cloud cycles until the service stops or cancellation is requested, waiting 6000 ms between
/// cycles. Waiting on the token's handle lets a stop end the wait at once and return. Any exception
/// is stored as lastError under cloudStateGate. An ApiException also disables cloud sync and maps
/// its code to one of three online states. A camera access check then runs, and its own errors are
/// swallowed so the loop keeps going.
/// </summary>
private void RunCloudSyncLoop(){while(!stopped&&!cloudStop.IsCancellationRequested){try{RunCloudCycle();}catch(Exception bk){lock(cloudStateGate){if(cloudOptions!=null){cloudOptions.lastError=bk.Message;ApiException bl=bk as ApiException;if(bl!=null){cloudOptions.enabled=false;cloudOptions.onlineState=bl.Code==Resources.Messages.Di()?Resources.Messages.Dk():bl.Code==Resources.Messages.DJ()?Resources.Messages.DK():Resources.Messages.Dj();}try{SaveCloudOptions();}catch{}}}}if(cloudStop.Token.WaitHandle.WaitOne(6000))return;}}
/// <summary>
/// Reads the byte at the given index from the hex device key by taking two characters at offset
/// index*2. With a key "0a1f", index 1 takes "1f", which gives 31. An index past the key's end
/// throws.
/// </summary>
private byte ReadDeviceKeyByte(int bk){return Convert.ToByte(cloudOptions.deviceKey.Substring(bk*2,2),16);}
private static string SameText3(string bk){return bk;}private static global::App.Snapshots.NamedLocation<string,string,string> ToNamedLocation(DeviceConfig bk){return new global::App.Snapshots.NamedLocation<string,string,string>(bk.id,bk.name,bk.location);}
/// <summary>
/// The capacity status is serialized and deserialized to get a plain dictionary, and then one key
/// is removed. Each call builds two serializers.
/// </summary>
private Dictionary<string,object> BuildDeviceRecord(DeviceConfig bk){Dictionary<string,object> bl=AsDictionary(CreateSerializer().DeserializeObject(CreateSerializer().Serialize(BuildCapacityStatus(bk,new Dictionary<string,object>(), GetCameraCapacity(bk),BuildCapacitySnapshot(bk)))));bl.Remove(Resources.Messages.CH());return bl;}
private static Dictionary<string,object> ToJsonDictionary(object bk){return AsDictionary(CreateSerializer().DeserializeObject(CreateSerializer().Serialize(bk)));}
private static string GetKeyField(Dictionary<string,object> bk){return GetString(bk,Resources.Messages.aZ());}
/// <summary>
/// A record counts as changed when its key has no stored hash or when the hash of its current
/// serialization differs. Any change in a field value therefore causes it to be sent again.
/// </summary>
private bool IsChangedRecord(KeyValuePair<string,Dictionary<string,object>> bk){return!cloudOptions.records.ContainsKey(bk.Key)||cloudOptions.records[bk.Key]!=KeyDerivation.HashToken(CreateSerializer().Serialize(bk.Value));}
private static Dictionary<string,object> GetRecordValue(KeyValuePair<string,Dictionary<string,object>> bk){return bk.Value;}private static bool IsCompletedAction(ParkingEvent bk){return bk.action==Resources.Messages.CP()&&bk.status==Resources.Messages.CS();}
private static Dictionary<string,object> ToSightingDictionary(global::App.Snapshots.VehicleSighting<string,string,string,string,string,string,string,string,decimal?,string,string> bk){return AsDictionary(CreateSerializer().DeserializeObject(CreateSerializer().Serialize(bk)));}
/// <summary>
/// Does the same test as for records, but keyed by the aZ field of the receipt dictionary and
/// checked against the receipt hashes.
/// </summary>
private bool IsChangedReceipt(Dictionary<string,object> bk){return!cloudOptions.receipts.ContainsKey(GetString(bk,Resources.Messages.aZ()))||cloudOptions.receipts[GetString(bk,Resources.Messages.aZ())]!=KeyDerivation.HashToken(CreateSerializer().Serialize(bk));}
private static bool IsNotImported(ParkingEvent bk){return!IsImportedRecord(bk);}
private static Dictionary<string,object> ToActionLogDictionary(global::App.Snapshots.ActionLogEntry<string,string,string,string,string,string,string,string,string,string> bk){return AsDictionary(CreateSerializer().DeserializeObject(CreateSerializer().Serialize(bk)));}
/// <summary>
/// Does the same hash comparison, but against the history hashes, keyed by the aZ field.
/// </summary>
private bool IsChangedHistory(Dictionary<string,object> bk){return!cloudOptions.history.ContainsKey(GetString(bk,Resources.Messages.aZ()))||cloudOptions.history[GetString(bk,Resources.Messages.aZ())]!=KeyDerivation.HashToken(CreateSerializer().Serialize(bk));}
private static Dictionary<string,object> ObjectToDictionary(object bk){return AsDictionary(bk);}
/// <summary>
/// Joins four fields with the ai separator in a fixed order. Two entries get the same key only when
/// all four parts match.
/// </summary>
private static string BuildHistoryKey(Dictionary<string,object> bk){return GetString(bk,Resources.Messages.DR())+Resources.Messages.ai()+GetString(bk,Resources.Messages.cc())+Resources.Messages.ai()+GetString(bk,Resources.Messages.aZ())+Resources.Messages.ai()+GetString(bk,Resources.Messages.Bj());}
private static string SameText4(string bk){return bk;}
private static bool IsSpecialValue(string bk){return bk==Resources.Messages.Mg()||bk==Resources.Messages.s();}
private static string EventIdOf2(ParkingEvent bk){return bk.id;}private static ParkingEvent LastInGroup2(IGrouping<string,ParkingEvent> bk){return System.Linq.Enumerable.Last(bk);}private static string EventTimeOf2(ParkingEvent bk){return bk.time;}
private static string GetPairKey(KeyValuePair<string,CameraInfo> bk){return bk.Key;}
/// <summary>
/// Builds a new CameraInfo and copies each field across. Changing the result does not touch the
/// dictionary entry it came from.
/// </summary>
private static CameraInfo CloneCameraEntry(KeyValuePair<string,CameraInfo> bk){return new CameraInfo(){cameraId=bk.Value.cameraId,plate=bk.Value.plate,name=bk.Value.name,phone=bk.Value.phone,location=bk.Value.location,list=bk.Value.list,start=bk.Value.start,end=bk.Value.end};}
private static bool IsDisallowedChar3(char bk){return char.IsControl(bk)||!(Resources.Messages.Mf().IndexOf(bk)<0);}
private static bool IsDisallowedChar4(char bk){return char.IsControl(bk)||!(Resources.Messages.Mf().IndexOf(bk)<0);}
/// <summary>
/// A JSON event that deserializes to null or has an empty id throws instead of yielding a partial
/// event.
/// </summary>
private static long GetDecodedCharacters(DecodedFileEntry bk){return bk.characters;}private static ParkingEvent ParseEvent(string bk){ParkingEvent bl=CreateSerializer().Deserialize<ParkingEvent>(bk);if(bl==null||string.IsNullOrEmpty(bl.id))throw new Exception(Resources.Messages.Gk());return bl;}
private static string GetFieldKey2(KeyValuePair<string,object> bk){return bk.Key;}private static string GetFieldText(KeyValuePair<string,object> bk){return Convert.ToString(bk.Value);}
private static string SameText5(string bk){return bk;}private static string EventTimeOf3(ParkingEvent bk){return bk.time;}private static string EventIdOf3(ParkingEvent bk){return bk.id;}
private static bool ContainsControlChar(string bk){return System.Linq.Enumerable.Any(bk,char.IsControl);}
private static string GetFieldKey3(KeyValuePair<string,object> bk){return bk.Key;}private object NormalizeFieldValue(KeyValuePair<string,object> bk){return NormalizeJson(bk.Value);}
/// <summary>
/// A bare string becomes a folder whose key and name are both that string. Any other value is
/// converted to FolderEntry by the serializer.
/// </summary>
private static FolderEntry ToFolderEntry(object bk){return bk is string?new FolderEntry(){key=(string)bk,name=(string)bk}:CreateSerializer().ConvertToType<FolderEntry>(bk);}private static bool IsActiveFolder(FolderEntry bk){return!bk.deleted;}
private static string TrimText(string bk){return bk.Trim();}
private static global::App.Snapshots.ConnectionSettings<string,string,int,int,string,string,string,int,string> ToConnectionSettings(DeviceConfig bk){return new global::App.Snapshots.ConnectionSettings<string,string,int,int,string,string,string,int,string>(bk.id,bk.ip,bk.httpPort,bk.sdkPort,bk.username,bk.secret,bk.reader,bk.channel,bk.vendor);}
private static string ConnectionIdOf(global::App.Snapshots.ConnectionSettings<string,string,int,int,string,string,string,int,string> bk){return bk.id;}
private static bool IsExpired(KeyValuePair<string,CacheWindow> bk){return bk.Value.expires<DateTime.UtcNow;}
private static string GetCacheKey(KeyValuePair<string,CacheWindow> bk){return bk.Key;}
/// <summary>
/// Sample records are filtered out. Plates are compared only in their normalized form.
/// </summary>
private static bool IsRealVisitor(StorageModels.VisitorRecord bk){return!IsSampleRecord(bk);}private static string NormalizedPlateOf(StorageModels.VisitorRecord bk){return NormalizePlate(bk.plate);}
private static bool IsNotBlank3(string bk){return bk!=Resources.Messages.B();}private static bool HasBlankPlate(StorageModels.VisitorRecord bk){return NormalizePlate(bk.plate)==Resources.Messages.B();}
private static string NormalizedPlateOf2(StorageModels.VisitorRecord bk){return NormalizePlate(bk.plate);}private static bool IsNotBlank4(string bk){return bk!=Resources.Messages.B();}
private static string SameText6(string bk){return bk;}private static string NormalizedPlateOf3(StorageModels.VisitorRecord bk){return NormalizePlate(bk.plate);}private static bool IsNotBlank5(string bk){return bk!=Resources.Messages.B();}
private static string NormalizedPlateOf4(StorageModels.VisitorRecord bk){return NormalizePlate(bk.plate);}private static bool IsNotBlank6(string bk){return bk!=Resources.Messages.B();}
private static string FolderKeyOf(FolderEntry bk){return bk.key;}private static string FolderKeyOf2(FolderEntry bk){return bk.key;}private static bool IsActiveFolder2(FolderEntry bk){return!bk.deleted;}
private static string FolderNameOf(FolderEntry bk){return bk.name;}private static string FolderNameOf2(FolderEntry bk){return bk.name;}private static string FolderKeyOf3(FolderEntry bk){return bk.key;}
/// <summary>
/// An event time that cannot be parsed becomes DateTimeOffset.MinValue, so such events sort before
/// all dated ones.
/// </summary>
private static DateTimeOffset EventTimestampOf(ParkingEvent bk){return ParseDateOr(bk.time,DateTimeOffset.MinValue);}
private static string EventIdOf4(ParkingEvent bk){return bk.id;}
/// <summary>
/// A payment counts only when it is completed, is either a CP action or flagged as an additional id
/// payment, has a price, and has a non-empty currency. All four conditions are required.
/// </summary>
private static bool IsPricedPayment(ParkingEvent bk){if(bk.status==Resources.Messages.CS()&&(bk.action==Resources.Messages.CP()||bk.additionalIdPayment)&&bk.price.HasValue)return bk.currency!=Resources.Messages.B();return false;}
private static DateTimeOffset EventTimestampOf2(ParkingEvent bk){return ParseDateOr(bk.time,DateTimeOffset.MinValue);}
private static string EventIdOf5(ParkingEvent bk){return bk.id;}private static bool IsCompleted(ParkingEvent bk){return bk.status==Resources.Messages.CS();}
private static string SameText7(string bk){return bk;}
private static bool IsPlateRegistration(ParkingEvent bk){return(bk.action==Resources.Messages.CP()||bk.action==Resources.Messages.CR())&&bk.status==Resources.Messages.CS()&&!string.IsNullOrWhiteSpace(bk.plate);}
private static string NormalizedEventPlateOf(ParkingEvent bk){return TrimUpperPlate(bk.plate);}
private static string GroupKeyOf(IGrouping<string,ParkingEvent> bk){return bk.Key;}
/// <summary>
/// Each event's registration text is ordered by its parsed time, and the earliest text is returned
/// as it was written. Unparseable times become MaxValue and sort last. First throws if the group
/// has no elements.
/// </summary>
private static string EarliestRegistration(IGrouping<string,ParkingEvent> bk){return System.Linq.Enumerable.First(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Select(bk,RegisteredTextOf),ParseRegisteredAt));}
/// <summary>
/// A payment time that cannot be parsed becomes DateTimeOffset.MaxValue, so undated payments sort
/// after all dated ones, the opposite of event times.
/// </summary>
private static string CameraRecordPlateOf(CameraRecord bk){return TrimUpperPlate(bk.plate);}private static DateTimeOffset PaymentRegisteredAtOf(PaymentRecord bk){return ParseDateOr(bk.registeredAt,DateTimeOffset.MaxValue);}
private static string PaymentPlateOf(PaymentRecord bk){return bk.plate;}
/// <summary>
/// Uses the original registration time when present and falls back to the event's own time when
/// that field is blank.
/// </summary>
private static string RegisteredTextOf(ParkingEvent bk){return bk.originRegisteredAt==Resources.Messages.B()?bk.time:bk.originRegisteredAt;}
private static DateTimeOffset ParseRegisteredAt(string bk){return ParseDateOr(bk,DateTimeOffset.MaxValue);}
/// <summary>
/// Maps Unicode Arabic-Indic digits (U+0660 to U+0669) and Extended Arabic-Indic digits (U+06F0 to
/// U+06F9) to ASCII. Both ranges start at a code point whose low four bits are zero, so bk&amp;0xf
/// is the digit value. For example U+0663 (1635) gives 1635&amp;0xf = 3, which is '3'. Every other
/// character is returned unchanged.
/// </summary>
private static char NormalizeDigit(char bk){return bk>=1632&&bk<=1641||bk>=1776&&bk<=1785?(char)('0'+(bk&0xf)):bk;}
/// <summary>
/// Both callbacks ignore their arguments and return at once.
/// </summary>
private static void OnDeviceDisconnected(IntPtr bk,IntPtr bl,int bm,IntPtr bn){}private static void OnDeviceReconnected(IntPtr bk,IntPtr bl,int bm,IntPtr bn){}
/// <summary>
/// The camera number is one-based: list index 0 becomes 1. The last flag is true when a secret is
/// set or when the service runs in demo mode.
/// </summary>
private global::App.Snapshots.CameraConfig<int,string,string,string,string,string,int,int,int,string,string,string,bool> ToCameraConfig(DeviceConfig bk,int bl){return new global::App.Snapshots.CameraConfig<int,string,string,string,string,string,int,int,int,string,string,string,bool>(bl+1,bk.id,bk.name,bk.location,bk.ip,bk.username,bk.httpPort,bk.sdkPort,bk.channel,bk.phoneField,bk.reader,bk.vendor,!string.IsNullOrEmpty(bk.secret)||demo);}
/// <summary>
/// Key and value are each escaped with Uri.EscapeDataString before the separator is added. A null
/// key or value makes EscapeDataString throw.
/// </summary>
private static string EncodeQueryPair(KeyValuePair<string,string> bk){return Uri.EscapeDataString(bk.Key)+Resources.Messages.MH()+Uri.EscapeDataString(bk.Value);}
private static void InitSdk(){NativeBridge.Shutdown();}
/// <summary>
/// The flag is cleared before Cleanup, under the lock, so repeated or concurrent calls run Cleanup
/// at most once for each time the SDK is set up.
/// </summary>
private void ReleaseSdk(){lock(dahuaSdkLifecycleGate){if(sdkReady){sdkReady=false;NETClient.Cleanup();}}}
private static string SameText8(string bk){return bk;}private static string ToUpperText(string bk){return bk.ToUpperInvariant();}
/// <summary>
/// The raw fields are parsed first, and then the identity and contact fields are overwritten from
/// the visitor record. The record's own values win over whatever the raw data held.
/// </summary>
private static VehicleRecord ToVehicleRecord(StorageModels.VisitorRecord bk){VehicleRecord bl=ParseParkingRecord(ToStringDictionary(bk.raw),bk.list);bl.id=bk.id;bl.plate=bk.plate;bl.name=bk.name;bl.phone=bk.phone;bl.registrationLocation=bk.location;return bl;}
private static string ToJson(object bk){return CreateSerializer().Serialize(bk);}
private static bool IsControlChar(char bk){return char.IsControl(bk);}
/// <summary>
/// Joins the path, length, last write ticks and creation ticks, so a change to any of them gives a
/// new signature. FileInfo.Length throws if the file does not exist.
/// </summary>
private static string BuildFileSignature(string bk){System.IO.FileInfo bl=new System.IO.FileInfo(bk);return bk+Resources.Messages.ai()+bl.Length+Resources.Messages.ai()+bl.LastWriteTimeUtc.Ticks+Resources.Messages.ai()+bl.CreationTimeUtc.Ticks;}
private static string SameText9(string bk){return bk;}private static string SameText10(string bk){return bk;}
private static long GetDetailCount(BatchRecord bk){return bk.details.Count;}
private static bool IsCompletedNonApplication(ParkingEvent bk){return bk.status==Resources.Messages.CS()&&!bk.applicationOnly;}private static string EventTimeOf4(ParkingEvent bk){return bk.time;}
private static bool IsReading(CacheWindow bk){return bk.reading;}
private static bool HasJobState(ExcelJob bk){return bk.state==Resources.Messages.lb();}
/// <summary>
/// Loads the update state again on each call instead of caching it.
/// </summary>
private bool IsAutomatic(){var bk=LoadUpdateState();return bk.automatic;}
private static bool HasJobState2(ExcelJob bk){return bk.state==Resources.Messages.lb();}}}
