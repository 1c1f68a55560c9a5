/*
 * Loads camera settings and demo data, authorizes client devices and reads plate registrations
 * from cameras. The constructor loads or creates a key protected for the current Windows user,
 * loads the encrypted camera list, replaces it with fixed cameras and samples in demo mode, starts
 * the SDK and then starts the TCP listener. AuthorizeSession keeps one protected token file per
 * device. UpsertCamera validates and stores camera edits. Registrations come either from paged
 * HTTP replies (ReadParkingRecords) or from an SDK record search (QueryTrafficRecords). Both paths
 * turn each record into a field map that ParseParkingRecord normalizes, and both reject a repeated
 * id and plate pair.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using NetSDKCS;
using Resources;
#pragma warning disable SYSLIB0014
namespace CameraArchive {
internal partial class ArchiveService : IDisposable {
 string validatedSnapshotArchiveFingerprint=Messages.B();
 /// <summary>
 /// The maps and sets are keyed ordinally, so ids match exactly by case. licenseGate is the lock
 /// AuthorizeSession holds, which serializes reads and writes of the device token files.
 /// </summary>
 List<DeviceConfig> cameras=new List<DeviceConfig>();Dictionary<string,List<VehicleRecord>> samples=new Dictionary<string,List<VehicleRecord>>();object gate=new object(),licenseGate=new object(),archiveNativeLeaseGate=new object();Dictionary<string,ArchiveAvailabilityJob> archiveAvailabilityJobs=new Dictionary<string,ArchiveAvailabilityJob>(StringComparer.Ordinal);HashSet<string> archiveAvailabilityBusyCameras=new HashSet<string>(StringComparer.Ordinal);Dictionary<string,ArchiveSnapshotJob> archiveSnapshots=new Dictionary<string,ArchiveSnapshotJob>(StringComparer.Ordinal);HashSet<string> archiveSnapshotBusyCameras=new HashSet<string>(StringComparer.Ordinal);Dictionary<string,BackupPlan> backupPlans=new Dictionary<string,BackupPlan>(StringComparer.Ordinal);
 DateTime cloudMetadataNext=DateTime.MinValue;string cloudCurrentRequestId=Messages.B();readonly object cloudStateGate=new object(),cloudCycleGate=new object(),dahuaSdkLifecycleGate=new object();
 readonly Dictionary<string,PreviewRoute> hikPreviewRoutes=new Dictionary<string,PreviewRoute>(StringComparer.Ordinal);readonly object hikPreviewGate=new object();
 readonly Dictionary<string,CacheWindow> siteSyncStates=new Dictionary<string,CacheWindow>(StringComparer.Ordinal);
 readonly Dictionary<string,ExcelPlan> excelPlans=new Dictionary<string,ExcelPlan>(StringComparer.Ordinal);readonly Dictionary<string,ExcelJob> excelJobs=new Dictionary<string,ExcelJob>(StringComparer.Ordinal);readonly object excelJobsGate=new object();string latestExcelJobId=Messages.B();
 public ArchiveService(string root,string dataDir,int port,bool loopbackOnly,bool demo){this.root=root;this.dataDir=dataDir;this.demo=demo;
  if(!demo)AccountProfileStore.ReplaceGeneration(dataDir,ProfileAccountFile,FileProtection.EncryptedFileExists);Directory.CreateDirectory(dataDir);FileProtection.ProtectFolder(dataDir);
  string keyFile=Path.Combine(dataDir,Messages.Im());
  // The key file can only be unprotected by the same Windows user. On first run, 24 random bytes
  // are formatted with BitConverter.ToString, Messages.aF() is replaced and the text is
  // lowercased, and the result is stored protected.
  if(File.Exists(keyFile))key=Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(keyFile),null,DataProtectionScope.CurrentUser));
  else {byte[] bytes=new byte[24];using(RandomNumberGenerator random=RandomNumberGenerator.Create())random.GetBytes(bytes);key=BitConverter.ToString(bytes).Replace(Messages.aF(),Messages.B()).ToLowerInvariant();File.WriteAllBytes(keyFile,ProtectedData.Protect(Encoding.UTF8.GetBytes(key),null,DataProtectionScope.CurrentUser));}
  string camerasFile=Path.Combine(dataDir,Messages.R());if(FileProtection.EncryptedFileExists(camerasFile))cameras.AddRange(CreateSerializer().Deserialize<List<DeviceConfig>>(FileProtection.ReadEncryptedFile(camerasFile)));
  // Demo mode discards any loaded cameras and adds two fixed ones. The first camera gets two
  // sample records and the second gets one, and each camera starts with its own sample list.
  if(demo){cameras.Clear();cameras.Add(new DeviceConfig(){id=Messages.IN(),name=Messages.In(),location=Messages.IO(),ip=Messages.Io()});cameras.Add(new DeviceConfig(){id=Messages.IP(),name=Messages.Ip(),location=Messages.IQ(),ip=Messages.Iq()});foreach(DeviceConfig camera in cameras)samples[camera.id]=new List<VehicleRecord>();
   samples[cameras[0].id].Add(CreateSampleRecord(Messages.Gh(),Messages.IR(),Messages.Ir(),Messages.IS(),Messages.ak()));
   samples[cameras[0].id].Add(CreateSampleRecord(Messages.Is(),Messages.IT(),Messages.It(),Messages.IU(),Messages.aL()));
   samples[cameras[1].id].Add(CreateSampleRecord(Messages.Iu(),Messages.IV(),Messages.Iv(),Messages.IW(),Messages.ak()));}
  // The callbacks are kept in fields so they stay referenced while the native library may call
  // them. A failed or throwing Init leaves sdkReady false, and QueryTrafficRecords then refuses to
  // run.
  disconnectCallback=OnDeviceDisconnected;reconnectCallback=OnDeviceReconnected;try{sdkReady=NETClient.Init(disconnectCallback,IntPtr.Zero,null);if(sdkReady)NETClient.SetAutoReconnect(reconnectCallback,IntPtr.Zero);}catch{sdkReady=false;}
  // The account file is seeded with default content only when no encrypted file exists. The camera
  // configuration is refreshed once accounts are loaded.
  string account=Path.Combine(dataDir,Messages.Iw(),Messages.IX());if(!FileProtection.EncryptedFileExists(account))FileProtection.WriteEncryptedFile(account,Messages.Ix());accounts=new AccountStore(account);RefreshArchiveCameraConfiguration();
  // The listener binds either to loopback or to every interface. Clients are accepted on a
  // thread-pool task, so the constructor returns once the update check and cloud worker have been
  // started.
  listener=new TcpListener(loopbackOnly?IPAddress.Loopback:IPAddress.Any,port);listener.Start();Task.Run(new Action(AcceptClients));CheckForUpdates();StartCloudWorker();
 }
 /// <summary>
 /// The raw map repeats the fields under the same keys ParseParkingRecord reads for id, plate,
 /// owner, phone, start and end.
 /// </summary>
 VehicleRecord CreateSampleRecord(string id,string plate,string name,string phone,string list)=>new VehicleRecord(){id=id,plate=plate,name=name,phone=phone,phoneSource=Messages.IY(),list=list,start=Messages.Iy(),end=Messages.IZ(),status=Messages.Iz(),legacyOwner=name,extendedOwner=Messages.B(),raw=new Dictionary<string,string>{{Messages.bA(),id},{Messages.bC(),plate},{Messages.EL(),name},{Messages.Ei(),phone},{Messages.Cy(),Messages.Iy()},{Messages.CZ(),Messages.IZ()}}};
 object AuthorizeSession(string ticket,Dictionary<string,object> p,bool allowNew){
  lock(licenseGate){
   // The device id must match the Messages.IG() pattern and the Messages.Ig() parameter must equal
   // 1, otherwise the request is refused before any file is touched.
   string device=GetString(p,Messages.aZ());if(!Regex.IsMatch(device,Messages.IG())||GetInt(p,Messages.Ig(),0)!=1)throw new Exception(Messages.IH());
   // The ticket is never stored. Only the hex SHA-256 of its UTF-8 bytes is stored and compared.
   string tokenHash;using(SHA256 sha=SHA256.Create())tokenHash=BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(ticket))).Replace(Messages.aF(),Messages.B());
   string devices=Path.Combine(dataDir,Messages.Ih());Directory.CreateDirectory(devices);string file=Path.Combine(devices,device+Messages.II());DateTime now=DateTime.UtcNow;ArchiveToken state;
   // An unreadable or corrupt state file throws Messages.Ii() rather than falling through to
   // create a new token.
   if(File.Exists(file)){try{byte[] raw=ProtectedData.Unprotect(File.ReadAllBytes(file),null,DataProtectionScope.CurrentUser);state=CreateSerializer().Deserialize<ArchiveToken>(Encoding.UTF8.GetString(raw));}catch{throw new Exception(Messages.Ii());}}
   else {if(!allowNew)throw new Exception(Messages.IJ());state=new ArchiveToken{tokenHash=tokenHash,firstUtc=now.ToString(Messages.p()),expiresUtc=now.AddMonths(1).ToString(Messages.p()),lastUtc=now.ToString(Messages.p())};}
   // The stored hash must match this ticket and all three stamps must parse as round-trip dates.
   // The expiry must also be exactly one month after the first use, so a state with an edited
   // expiry is rejected.
   DateTimeStyles styles=DateTimeStyles.RoundtripKind;DateTime first,expires,last;if(state==null||state.tokenHash!=tokenHash||!DateTime.TryParse(state.firstUtc,null,styles,out first)||!DateTime.TryParse(state.expiresUtc,null,styles,out expires)||!DateTime.TryParse(state.lastUtc,null,styles,out last)||expires!=first.AddMonths(1))throw new Exception(Messages.Ij());
   // A clock that runs more than two minutes behind the last use is refused. For example, with a
   // last use at 10:00, a time of 9:57 throws, while 9:59 passes but leaves lastUtc unchanged,
   // because lastUtc only moves forward.
   if(now<last.AddMinutes(-2))throw new Exception(Messages.IK());if(now>=expires)throw new Exception(Messages.Ik());if(now>last)state.lastUtc=now.ToString(Messages.p());
   // The new state is written to a temporary file first. File.Replace keeps a backup, so a failed
   // write does not destroy the previous state.
   string temp=file+Messages.IL();File.WriteAllBytes(temp,ProtectedData.Protect(Encoding.UTF8.GetBytes(CreateSerializer().Serialize(state)),null,DataProtectionScope.CurrentUser));
   if(File.Exists(file))File.Replace(temp,file,file+Messages.ah());else File.Move(temp,file);
   // The caller's own dictionary is returned, with the first-use and expiry stamps added.
   p[Messages.Il()]=state.firstUtc;p[Messages.IM()]=state.expiresUtc;return p;
  }
 }
 string ProtectSecret(string value)=>Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value),null,DataProtectionScope.CurrentUser));
 /// <summary>
 /// A camera with no stored secret yields Messages.B() and skips decryption.
 /// </summary>
 string DecryptSecret(DeviceConfig camera)=>string.IsNullOrEmpty(camera.secret)?Messages.B():Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(camera.secret),null,DataProtectionScope.CurrentUser));
 /// <summary>
 /// The whole camera list is rewritten each time, and the archive configuration is refreshed after
 /// every save.
 /// </summary>
 void SaveCameras(){FileProtection.WriteEncryptedFile(Path.Combine(dataDir,Messages.R()),CreateSerializer().Serialize(cameras));RefreshArchiveCameraConfiguration();} public string AccessKey{get{return key;}}
 /// <summary>
 /// Secrets are never returned. Callers only see whether a password is set.
 /// </summary>
 object ListCameraSummaries()=>cameras.Select((c,i)=>new{id=c.id,name=c.name,location=c.location,ip=c.ip,httpPort=c.httpPort,sdkPort=c.sdkPort,username=c.username,sdkReady=sdkReady,online=c.online,channel=c.channel,reader=c.reader,phoneField=c.phoneField,vendor=c.vendor??Messages.ct(),hasPassword=!string.IsNullOrEmpty(c.secret)}).ToArray();
 /// <summary>
 /// A request id that matches a camera updates that camera, otherwise a new camera is created with
 /// a fresh GUID. The name must be 1 to 80 characters after trimming, the IP must be IPv4 and the
 /// username must not be blank.
 /// </summary>
 DeviceConfig FindCameraById(string id){var camera=cameras.Find(item=>item.id==id);if(camera==null)throw new Exception(Messages.aU());return camera;} object UpsertCamera(Dictionary<string,object> request){DeviceConfig camera=cameras.Find(item=>item.id==GetString(request,Messages.aZ()));if(camera==null)camera=new DeviceConfig{id=Guid.NewGuid().ToString(Messages.af())};string name=GetString(request,Messages.z()).Trim(),ip=GetString(request,Messages.Z()).Trim(),username=GetString(request,Messages.cU()).Trim();IPAddress parsed;if(name.Length<1||name.Length>80||!IPAddress.TryParse(ip,out parsed)||parsed.AddressFamily!=System.Net.Sockets.AddressFamily.InterNetwork||username.Length<1)throw new Exception(Messages.iA());
   // Channel is not taken from the request. Existing cameras keep theirs and new ones get 1. The
   // ports default to 80 and 37777.
   int http=GetInt(request,Messages.aa(),80),sdk=GetInt(request,Messages.aB(),37777),channel=cameras.Contains(camera)?camera.channel:1;if(http<1||http>65535||sdk<1||sdk>65535||channel<1||channel>256)throw new Exception(Messages.ia());
   // If the vendor parameter equals Messages.B(), the camera keeps its vendor, or gets
   // Messages.ct() if it has none. Only Messages.ct() and Messages.eg() are accepted.
   string vendor=GetString(request,Messages.Bo())==Messages.B()?camera.vendor??Messages.ct():GetString(request,Messages.Bo());if(vendor!=Messages.ct()&&vendor!=Messages.eg())throw new Exception(Messages.iB());
   string phoneField=GetString(request,Messages.ib());if(!new[]{Messages.cT(),Messages.EI(),Messages.Ei(),Messages.EJ(),Messages.Ej(),Messages.EK(),Messages.Ek(),Messages.El()}.Contains(phoneField))throw new Exception(Messages.iC());
   // Snapshots held for this camera are released and its mutation revision is raised before any of
   // its fields change.
   ReleaseSnapshots(camera.id);camera.vendor=vendor;IncrementMutationRevision(camera);
   camera.name=name;camera.location=GetString(request,Messages.Dt());camera.ip=ip;camera.username=username;camera.httpPort=http;camera.sdkPort=sdk;camera.channel=channel;camera.reader=GetString(request,Messages.cS())==Messages.cs()?Messages.cs():Messages.cT();
   camera.phoneField=phoneField;
   // The stored secret is replaced only when a password value is supplied, otherwise the existing
   // one is kept.
   if(GetString(request,Messages.aA())!=Messages.B())camera.secret=ProtectSecret(GetString(request,Messages.aA()));
   // New cameras are appended only after every check has passed. Demo changes are never written to
   // disk.
   if(!cameras.Contains(camera))cameras.Add(camera);if(!demo)SaveCameras();else RefreshArchiveCameraConfiguration();return new{id=camera.id,cameras=ListCameraSummaries()};
  }
  string BuildCameraUrl(DeviceConfig camera,string url,Dictionary<string,string> query)=>Messages.ic()+camera.ip+Messages.iD()+camera.httpPort+Messages.id()+url+Messages.iE()+string.Join(Messages.ie(),query.Select(pair=>EncodeQueryPair(pair)));
  /// <summary>
  /// Requests to Messages.iF() with one of three action values pass through InvokeWriteBoundary
  /// before downloading. The telemetry label joins the file name with the action and name
  /// parameters.
  /// </summary>
  byte[] FetchCameraFile(DeviceConfig camera,string file,Dictionary<string,string> query){var request=new ArchiveFileRequest{Account=camera,file=file,queryParams=query,Host=this};if(file==Messages.iF()&&query.ContainsKey(Messages.Dv())&&new[]{Messages.@if(),Messages.iG(),Messages.ig()}.Contains(query[Messages.Dv()]))InvokeWriteBoundary();return Telemetry.Track<byte[]>(Messages.iH()+file+Messages.bp()+(query.ContainsKey(Messages.Dv())?query[Messages.Dv()]:Messages.B())+Messages.bp()+(query.ContainsKey(Messages.z())?query[Messages.z()]:Messages.B()),request.Download);}
  /// <summary>
  /// Keys are tried in the given order. The first value that is not whitespace wins.
  /// </summary>
  static string FirstNonEmpty(Dictionary<string,string> row,params string[] keys){foreach(string key in keys){string value;if(row.TryGetValue(key,out value)&&!string.IsNullOrWhiteSpace(value))return value;}return Messages.B();}
  static bool IsPhoneNumber(string value)=>Regex.IsMatch(value??Messages.B(),Messages.ih());
  /// <summary>
  /// The extended owner takes precedence over the legacy owner as the name. The phone comes from
  /// the first filled phone key, and source records where it came from.
  /// </summary>
  static VehicleRecord ParseParkingRecord(Dictionary<string,string> row,string list){string legacyOwner=FirstNonEmpty(row,Messages.EL(),Messages.iI()),extendedOwner=FirstNonEmpty(row,Messages.Em()),name=extendedOwner!=Messages.B()?extendedOwner:legacyOwner;string phone=FirstNonEmpty(row,Messages.EI(),Messages.Ei(),Messages.EJ(),Messages.Ej(),Messages.EK(),Messages.ii()),source=phone!=Messages.B()?Messages.ij():Messages.iJ();
   // When no phone key is filled and both owner fields differ, the one that passes
   // IsPhoneNumber while the other fails becomes the phone, and the other becomes the name.
   // If both or neither pass, nothing is swapped.
   if(phone==Messages.B()&&legacyOwner!=Messages.B()&&extendedOwner!=Messages.B()&&legacyOwner!=extendedOwner){if(IsPhoneNumber(legacyOwner)&&!IsPhoneNumber(extendedOwner)){phone=legacyOwner;name=extendedOwner;source=Messages.iK();}else if(IsPhoneNumber(extendedOwner)&&!IsPhoneNumber(legacyOwner)){phone=extendedOwner;name=legacyOwner;source=Messages.ik();}}
   // Unparsable dates leave Messages.iM(). Otherwise the local time gives Messages.im() before the
   // start, Messages.Dk() after the end, and Messages.Iz() in between.
   string start=FirstNonEmpty(row,Messages.Cy(),Messages.iL()),end=FirstNonEmpty(row,Messages.CZ(),Messages.il()),status=Messages.iM();DateTime startTime,endTime;if(DateTime.TryParse(start,out startTime)&&DateTime.TryParse(end,out endTime))status=DateTime.Now<startTime?Messages.im():DateTime.Now>endTime?Messages.Dk():Messages.Iz();
   return new VehicleRecord{id=FirstNonEmpty(row,Messages.bA(),Messages.iN()),plate=FirstNonEmpty(row,Messages.bC()),name=name,phone=phone,phoneSource=source,list=list,start=start,end=end,status=status,legacyOwner=legacyOwner,extendedOwner=extendedOwner,vehicleLogo=FirstNonEmpty(row,Messages.@in(),Messages.iO(),Messages.io(),Messages.iP()),vehicleBrand=FirstNonEmpty(row,Messages.fq(),Messages.ip(),Messages.iQ(),Messages.iq(),Messages.iR()),vehicleColor=FirstNonEmpty(row,Messages.fs(),Messages.ir(),Messages.iS()),plateColor=FirstNonEmpty(row,Messages.fU(),Messages.@is()),vehicleModel=FirstNonEmpty(row,Messages.iT(),Messages.it(),Messages.iU(),Messages.iu()),vehicleType=FirstNonEmpty(row,Messages.fu(),Messages.iV()),plateType=FirstNonEmpty(row,Messages.iv(),Messages.iW()),raw=row};
  }
  /// <summary>
  /// Cameras that pass IsSameVendor use QueryParkingRecords and keep only the requested list. The
  /// others are paged over HTTP by offset.
  /// </summary>
  List<VehicleRecord> ReadParkingRecords(DeviceConfig camera,string list,string plate){if(IsSameVendor(camera))return QueryParkingRecords(camera,plate).Where(record=>record.list==list).ToList();
   List<VehicleRecord> result=new List<VehicleRecord>();HashSet<string> ids=new HashSet<string>();int offset=0,found,returned;
   do{
    // The list value chooses between Messages.gf() and Messages.gF() as the name parameter. Offset
    // moves the page forward on each pass.
    Dictionary<string,string> query=new Dictionary<string,string>{{Messages.Dv(),Messages.iw()},{Messages.z(),list==Messages.ak()?Messages.gf():Messages.gF()},{Messages.hm(),Messages.gr()},{Messages.iX(),Messages.gr()},{Messages.ix(),offset.ToString()}};
    if(plate!=Messages.B())query[Messages.iY()]=plate;
    string body=Encoding.UTF8.GetString(FetchCameraFile(camera,Messages.iy(),query));var rows=new SortedDictionary<int,Dictionary<string,string>>();found=-1;returned=-1;
    // The reply is read as key=value lines. Two keys give found and returned, and keys matching
    // Messages.JA() give a row index and a field name. The sorted map keeps rows in index order.
    foreach(string line in body.Split('\n')){int eq=line.IndexOf('=');if(eq<0)continue;string key=line.Substring(0,eq).Trim(),value=line.Substring(eq+1).TrimEnd('\r');if(key==Messages.iZ())int.TryParse(value,out found);if(key==Messages.iz())int.TryParse(value,out returned);Match match=Regex.Match(key,Messages.JA());if(match.Success){int index=int.Parse(match.Groups[1].Value);if(!rows.ContainsKey(index))rows[index]=new Dictionary<string,string>();rows[index][match.Groups[2].Value]=value;}}
    // A reply without a found count, or with a row count that differs from it, is rejected as
    // incomplete.
    if(found<0||found!=rows.Count)throw new Exception(Messages.Ja());
    // A repeated id and plate pair anywhere across the pages throws, rather than being silently
    // merged.
    foreach(var row in rows.Values){VehicleRecord record=ParseParkingRecord(row,list);if(!ids.Add(record.id+Messages.ai()+record.plate))throw new Exception(Messages.JB());result.Add(record);}
    // With found 100 and returned 250, offset goes to 100, 200 and then 300, and the loop stops
    // once 300 is at least 250. Without a returned count, a page of fewer than 100 rows ends the
    // loop. An empty page ends it too, but only after checking that fewer records were promised
    // than were read.
    offset+=found;if(returned>=0&&offset>=returned)break;if(found==0){if(returned>offset)throw new Exception(Messages.Jb());break;}
   }while(returned>=0||found>=100);
   return result;
  }
  /// <summary>
  /// RunWithSdkLock serializes SDK sessions around each query.
  /// </summary>
  List<VehicleRecord> QueryArchivedRecords(DeviceConfig camera,string list,string plate=""){return RunWithSdkLock<List<VehicleRecord>>(()=>QueryTrafficRecords(camera,list,plate));}
  /// <summary>
  /// Each query logs in on its own. The finally block closes the search and logs out even when
  /// reading fails.
  /// </summary>
  List<VehicleRecord> QueryTrafficRecords(DeviceConfig camera,string list,string plate=""){if(!sdkReady)throw new Exception(Messages.JC());NET_DEVICEINFO_Ex info=new NET_DEVICEINFO_Ex();IntPtr login=NETClient.LoginWithHighLevelSecurity(camera.ip,(ushort)camera.sdkPort,camera.username,DecryptSecret(camera),EM_LOGIN_SPAC_CAP_TYPE.TCP,IntPtr.Zero,ref info);if(login==IntPtr.Zero)throw new Exception(NETClient.GetLastError());IntPtr handle=IntPtr.Zero;
   try{
    // The list value selects the record type, and the plate acts as a filter on the search.
    var condition=new NET_FIND_RECORD_TRAFFICREDLIST_CONDITION{dwSize=(uint)Marshal.SizeOf(typeof(NET_FIND_RECORD_TRAFFICREDLIST_CONDITION)),szPlateNumber=plate};if(!NETClient.FindRecord(login,list==Messages.ak()?EM_NET_RECORD_TYPE.NET_RECORD_TRAFFICREDLIST:EM_NET_RECORD_TYPE.NET_RECORD_TRAFFICBLACKLIST,condition,typeof(NET_FIND_RECORD_TRAFFICREDLIST_CONDITION),ref handle,MaxParkingIdsPerFolder))throw new Exception(NETClient.GetLastError());
    var result=new List<VehicleRecord>();var ids=new HashSet<string>();
    while(true){var raw=new List<object>();for(int i=0;i<100;i++)raw.Add(new NET_TRAFFIC_LIST_RECORD{dwSize=(uint)Marshal.SizeOf(typeof(NET_TRAFFIC_LIST_RECORD)),stAuthrityTypes=new NET_AUTHORITY_TYPE[16]});int count=0;if(NETClient.FindNextRecord(handle,100,ref count,ref raw,typeof(NET_TRAFFIC_LIST_RECORD),MaxParkingIdsPerFolder)<0)throw new Exception(NETClient.GetLastError());if(count<0||count>100||count>raw.Count)throw new Exception(Messages.Jc());
     // The SDK fields are mapped onto the same keys that HTTP rows use, so both paths share
     // ParseParkingRecord.
     foreach(object o in raw.Take(count)){var entry=(NET_TRAFFIC_LIST_RECORD)o;var row=new Dictionary<string,string>{{Messages.bA(),entry.nRecordNo.ToString()},{Messages.bC(),entry.szPlateNumber??Messages.B()},{Messages.EL(),entry.szMasterofCar??Messages.B()},{Messages.Em(),entry.szMasterOfCarEx??Messages.B()},{Messages.Cy(),entry.stBeginTime.ToString()},{Messages.CZ(),entry.stCancelTime.ToString()}};row[Messages.iv()]=entry.emPlateType.ToString();row[Messages.fU()]=entry.emPlateColor.ToString();row[Messages.fu()]=entry.emVehicleType.ToString();row[Messages.fs()]=entry.emVehicleColor.ToString();
      VehicleRecord record=ParseParkingRecord(row,list);if(!ids.Add(record.id+Messages.ai()+record.plate))throw new Exception(Messages.JD());result.Add(record);}
     // Only a full batch of 100 asks for more. A shorter batch ends the search.
     if(count<100)break;
    }
    return result;
   }finally{if(handle!=IntPtr.Zero)NETClient.FindRecordClose(handle);NETClient.Logout(login);}
  }
}
}
