/*
 * Serves one HTTP connection per call. HandleClient reads the raw header block, parses the request
 * line and headers, and then routes the request by method and path. The routes are embedded static
 * files, a status probe, loopback-only desktop and shutdown endpoints, and key-checked JSON API
 * routes. Most account and command routes run under the shared gate lock and read shared fields
 * such as accounts, stopped and accountReplacementPending, while camera fetches work on copies
 * outside the lock. The plate helpers gather matching records across every camera and hash them
 * into a token, and a later confirming call must send that token back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
namespace CameraArchive
{
 internal partial class ArchiveService:IDisposable
 {
  void HandleClient(TcpClient client)
  {
   using(client)
   {
    try
    {
    // The timeouts make a stalled peer throw, and the outer catch then swallows the error while
    // the using block closes the socket.
    string path;client.ReceiveTimeout=15000;client.SendTimeout=20000;
    var stream=client.GetStream();var received=new List<byte>();int suffix=0;
    // The header is read one byte at a time so that no body bytes are consumed. suffix is shifted
    // left by 8 bits per byte, so the int overflows and keeps only the last four bytes. For
    // example, after bytes b1..b4 it holds b1<<24|b2<<16|b3<<8|b4, and the loop stops when this
    // equals the constant.
    while(received.Count<16384)
   {
    int next=stream.ReadByte();
    if(next<0)return;
    received.Add((byte)next);
    suffix=(suffix<<8)|next;
    if(suffix==218762506)break;
   }
   // If 16384 bytes arrive without the terminator, the loop ends by its count and the request gets
   // status 431. If the stream closes early, the handler returns without any reply.
   if(suffix!=218762506)
   {
    WriteTextResponse(stream,431,Resources.Messages.JT(),Resources.Messages.Jt(),Resources.Messages.B());
    return;
   }
    // The request line must split into exactly three space-separated parts, or the connection is
    // dropped without a reply.
    var lines=Encoding.ASCII.GetString(received.ToArray()).Split(new[]{Resources.Messages.JU()},StringSplitOptions.None);var first=lines[0].Split(' ');
    if(first.Length!=3)return;
    var headers=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
    foreach(var line in lines.Skip(1))
    {
     int c=line.IndexOf(':');
     if(c>0)
     {
      var name=line.Substring(0,c);
      // The comparer ignores case, so a repeated name in any casing, such as a pair differing only
      // in capitals, counts as a duplicate and is rejected with 400.
      if(headers.ContainsKey(name))
      {
       WriteTextResponse(stream,400,Resources.Messages.JT(),Resources.Messages.Ju(),Resources.Messages.B());return;
      }
      headers[name]=line.Substring(c+1).Trim();
     }
    }
    if(headers.ContainsKey(Resources.Messages.JV()))
    {
     WriteTextResponse(stream,400,Resources.Messages.JT(),Resources.Messages.Jv(),Resources.Messages.B());return;
    }
    // The query string is cut off before routing. desktopAuthenticated combines the peer address
    // with the optional token header, and later routes use it to decide session handling.
    path=first[1].Split('?')[0];var remoteAddress=((IPEndPoint)client.Client.RemoteEndPoint).Address;headers.TryGetValue(Resources.Messages.JW(),out var desktopToken);var desktopAuthenticated=IsLoopbackHost(remoteAddress,desktopToken);
    if(first[0]==Resources.Messages.cv()&&path==Resources.Messages.Jw())
    {
      // This route answers only loopback peers. The cookie argument is spliced raw into the header
      // block, so here it carries the key and, when desktopLifetime exists, its token.
      if(!IPAddress.IsLoopback(((IPEndPoint)client.Client.RemoteEndPoint).Address))
      {
       WriteTextResponse(stream,403,Resources.Messages.JT(),Resources.Messages.JX(),Resources.Messages.B());
       return;
      }
      WriteTextResponse(stream,302,Resources.Messages.JT(),Resources.Messages.Jx(),Resources.Messages.JY()+key+(desktopLifetime==null?Resources.Messages.B():Resources.Messages.Jy()+desktopLifetime.Token)+Resources.Messages.JU());
      return;
    }
    if(first[0]==Resources.Messages.cv()&&!path.StartsWith(Resources.Messages.JZ()))
    {
     // The path is unescaped and leading slashes are trimmed before the embedded lookup. One fixed
     // path maps to a default file name, and a missing resource gives 404.
     var relative=Uri.UnescapeDataString(path==Resources.Messages.BZ()?Resources.Messages.Jz():path).TrimStart('/');byte[] bytes;try{bytes=LoadEmbeddedResource(relative);}catch(FileNotFoundException){WriteTextResponse(stream,404,Resources.Messages.JT(),Resources.Messages.jA(),Resources.Messages.B());return;}
     string name=relative,ext=Path.GetExtension(name).ToLowerInvariant();
     // The content type comes from the lowercased extension. Unknown extensions fall back to the
     // same type the API replies use.
     string type=ext==Resources.Messages.ja()?Resources.Messages.jJ():ext==Resources.Messages.jB()?Resources.Messages.ji():ext==Resources.Messages.jb()?Resources.Messages.jI():ext==Resources.Messages.jC()?Resources.Messages.jh():ext==Resources.Messages.jc()?Resources.Messages.jH():ext==Resources.Messages.jD()?Resources.Messages.jg():ext==Resources.Messages.jd()?Resources.Messages.jG():ext==Resources.Messages.jE()?Resources.Messages.jf():ext==Resources.Messages.je()?Resources.Messages.jF():Resources.Messages.aw();
     WriteBinaryResponse(stream,200,type,bytes,Resources.Messages.B());return;
    }
    if(first[0]==Resources.Messages.cv()&&path==Resources.Messages.jj())
    {
      // This status probe needs no key. It reports the process id, assembly version, setup state
      // and whether the caller is loopback or desktop-authenticated.
      WriteTextResponse(stream,200,Resources.Messages.aw(),CreateSerializer().Serialize(new{process=Process.GetCurrentProcess().Id,version=Assembly.GetExecutingAssembly().GetName().Version.ToString(),demo,sdkReady,setup=accounts.HasNoEnabledAdmin(),dataRoot=AccountProfileStore.ReadGeneration(dataDir),loopback=IPAddress.IsLoopback(remoteAddress),desktopAuthenticated=desktopAuthenticated}),Resources.Messages.B());
      return;
    }
    // Every remaining route needs one fixed method and a positive integer length header. The size
    // cap is 67108864 bytes (64 MiB) for one path prefix and 1048576 bytes (1 MiB) for everything
    // else.
    if(first[0]!=Resources.Messages.DL()||!headers.ContainsKey(Resources.Messages.jK())||!int.TryParse(headers[Resources.Messages.jK()],out int length)||length<1||length>(path.StartsWith(Resources.Messages.jk())?67108864:1048576))
    {
     WriteTextResponse(stream,400,Resources.Messages.JT(),Resources.Messages.jL(),Resources.Messages.B());return;
    }
    // Exactly length bytes are read, because a single Read may return fewer. If the stream ends
    // first, the handler returns without replying.
    var payload=new byte[length];int read=0;while(read<length)
    {
     int r=stream.Read(payload,read,length-read);if(r==0)return;read+=r;
    }
    if(path==Resources.Messages.jl())
    {
     // Requires a loopback peer and an existing desktopLifetime. When the device header is
     // present, it must equal a fixed prefix plus the token header.
     if(!IPAddress.IsLoopback(((IPEndPoint)client.Client.RemoteEndPoint).Address)||desktopLifetime==null||headers.TryGetValue(Resources.Messages.jM(),out var computer)&&(!headers.TryGetValue(Resources.Messages.JW(),out var token)||computer!=Resources.Messages.ic()+token))
     {
      WriteTextResponse(stream,403,Resources.Messages.JT(),Resources.Messages.jm(),Resources.Messages.B());return;
     }
     try
     {
      var message=CreateSerializer().Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(payload));
      var type=GetString(message,Resources.Messages.Dv());
      // Only two message types are accepted. The reply is 200 only when desktopLifetime.Accept returns
      // true, and any parse or lookup exception gives 400.
      if((type==Resources.Messages.jN()||type==Resources.Messages.jn())&&desktopLifetime.Accept(GetString(message,Resources.Messages.CH()),GetString(message,Resources.Messages.jO()),type==Resources.Messages.jn(),DateTime.UtcNow))WriteTextResponse(stream,200,Resources.Messages.aw(),Resources.Messages.HQ(),Resources.Messages.B());
      else WriteTextResponse(stream,403,Resources.Messages.JT(),Resources.Messages.jo(),Resources.Messages.B());
     }catch{WriteTextResponse(stream,400,Resources.Messages.JT(),Resources.Messages.jP(),Resources.Messages.B());}
     return;
    }
    // All later routes require the key header to equal key, or they get 401.
    if(!headers.TryGetValue(Resources.Messages.jp(),out var got)||got!=key){WriteTextResponse(stream,401,Resources.Messages.aw(),Resources.Messages.jQ(),Resources.Messages.B());return;}
    if(headers.TryGetValue(Resources.Messages.jM(),out var deviceToken))
    {
     // A device header is optional. When present, it must equal the fixed prefix joined to the
     // token header, the same pairing used above.
     if(!headers.TryGetValue(Resources.Messages.JW(),out var current)||deviceToken!=Resources.Messages.ic()+current)
     {
      WriteTextResponse(stream,403,Resources.Messages.aw(),Resources.Messages.jq(),Resources.Messages.B());return;
     }
    }
    try
    {
     var request=CreateSerializer().Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(payload));
     if(path==Resources.Messages.eF()||path==Resources.Messages.jR())
     {
      // Registration runs under gate and is refused while an account replacement is pending. The
      // thrown message reaches the caller through the 400 catch below.
      lock(gate)
      {
       if(accountReplacementPending)throw new Exception(Resources.Messages.jr());
       WriteTextResponse(stream,200,Resources.Messages.aw(),CreateSerializer().Serialize(HandleEmailRegistration(path,request,desktopAuthenticated)),Resources.Messages.B());return;
      }
     }
     // While a replacement is pending, only the shutdown path can proceed.
     if(accountReplacementPending&&path!=Resources.Messages.jS())throw new Exception(Resources.Messages.jr());
     if(path.StartsWith(Resources.Messages.js()))
     {
      // For three recovery paths, session state is restored from the request headers first, but
      // only once an enabled admin exists.
      if(!accounts.HasNoEnabledAdmin()&&(path==Resources.Messages.ER()||path==Resources.Messages.ea()||(path==Resources.Messages.Eu()&&GetString(request,Resources.Messages.EU())==Resources.Messages.DW())))RestoreFromRequest(headers);
      headers.TryGetValue(Resources.Messages.jT(),out var deviceId);
      object response=HandleRecoveryAction(path,request,deviceId,IPAddress.IsLoopback(remoteAddress),desktopAuthenticated);
      WriteTextResponse(stream,200,Resources.Messages.aw(),CreateSerializer().Serialize(response),Resources.Messages.B());
      return;
     }
     if(path==Resources.Messages.jS())
     {
      // Shutdown requires a loopback peer, a subscribed handler and the current process id in the
      // request. The reply is written before the handler runs, so the caller still receives it.
      if(!IPAddress.IsLoopback(((IPEndPoint)client.Client.RemoteEndPoint).Address)||ShutdownRequested==null||GetInt(request,Resources.Messages.jt(),0)!=Process.GetCurrentProcess().Id)
      {
       WriteTextResponse(stream,403,Resources.Messages.JT(),Resources.Messages.jU(),Resources.Messages.B());return;
      }
      WriteTextResponse(stream,200,Resources.Messages.aw(),Resources.Messages.ju(),Resources.Messages.B());
      ShutdownRequested();
      return;
     }
     if(path==Resources.Messages.jV())
     {
      lock(gate)
       {
        if(!IPAddress.IsLoopback(((IPEndPoint)client.Client.RemoteEndPoint).Address))throw new Exception(Resources.Messages.jv());
        // First-admin setup is loopback-only. If an email challenge is supplied, the password must
        // be 8 to 128 characters and match its confirmation, and the verified challenge supplies
        // the admin's email.
        ValidateLoginResponse(request);string setupEmail=Resources.Messages.B();
        if(!string.IsNullOrWhiteSpace(GetString(request,Resources.Messages.Et())))
        {
         if(GetString(request,Resources.Messages.aA()).Length<8||GetString(request,Resources.Messages.aA()).Length>128||GetString(request,Resources.Messages.aA())!=GetString(request,Resources.Messages.Ey()))throw new Exception(Resources.Messages.EZ());
         setupEmail=Recovery.VerifyChallenge(GetString(request,Resources.Messages.Ez()),GetString(request,Resources.Messages.Et()),Resources.Messages.ET(),Resources.Messages.ET(),GetString(request,Resources.Messages.Do()),DateTime.UtcNow);
        }
        var setup=new SetupAccountCommand{Context=new ConnectionScope{parameters=request},Client=new ApiScope{Host=this,client=client},setupEmail=setupEmail};
        // initial is filled through the out parameter inside Execute, so it is read only after
        // ExecuteLogged returns.
        var setupCookie=(string)ExecuteLogged(Resources.Messages.gO(),Resources.Messages.EQ(),setup.Execute);var initial=setup.initial;
        WriteTextResponse(stream,200,Resources.Messages.aw(),CreateSerializer().Serialize(new{admin=new{username=initial.username,role=initial.role,permissions=AccountStore.FilterPermissions(initial.role,initial.permissions)}}),accounts.GetSessionCookie(Resources.Messages.HP()+setupCookie));return;
       }
     }
     if(path==Resources.Messages.jW())
     {
      lock(gate)
      {
       // The license is looked up and ApplyRegistrationChange runs before the invite is redeemed.
       // If either throws, the invite stays unredeemed and the caller gets 400.
       string license=accounts.GetInviteLicense(GetString(request,Resources.Messages.GM()));ApplyRegistrationChange(license,false);
       RedeemLicensedInvite(request,stream,client);return;
      }
     }
     if(path==Resources.Messages.jx())
     {
      // This route runs before any session is resolved, and it returns whatever
      // ApplyRegistrationChange reports under the debug field.
      WriteTextResponse(stream,200,Resources.Messages.aw(),CreateSerializer().Serialize(new{debug=ApplyRegistrationChange(GetString(request,Resources.Messages.Do()),true)}),Resources.Messages.B());return;
     }
     if(desktopAuthenticated)
     {
      // Desktop-authenticated callers reach these three account routes without restoring session
      // state or passing through the permission checks further down.
      if(path==Resources.Messages.Hn()||path==Resources.Messages.HO()||path==Resources.Messages.Hp())
      {
       headers.TryGetValue(Resources.Messages.jT(),out var deviceId);
       lock(gate)
        HandleAccountRoute(path,request,deviceId,true,stream);
       return;
      }
     }
     RestoreFromRequest(headers);
     HandleLicensedRequest(path,request,headers,stream,client,desktopAuthenticated);
    }
    catch(Exception e){WriteTextResponse(stream,400,Resources.Messages.az(),CreateSerializer().Serialize(new{message=e.Message,duplicateUsername=e is global::CameraArchive.ApiException}),Resources.Messages.B());}
    }catch{}
   }
  }
  /// <summary>
  /// Everything after the licence check: camera requests, sessions, permission gates and the router.
  /// </summary>
  internal void HandleLicensedRequest(string path,Dictionary<string,object> request,Dictionary<string,string> headers,NetworkStream stream,TcpClient client,bool desktopAuthenticated)
  {
     // The indexer throws when the license header is absent. The outer catch turns that into a
     // 400.
     var license=headers[Resources.Messages.Id()];
     headers.TryGetValue(Resources.Messages.jT(),out var cookies);
     // Camera requests are tried before taking gate, so slow camera I/O does not block account
     // routes.
     if(HandleCameraRequest(path,request,cookies,stream,desktopAuthenticated))return;
     lock(gate)
     {
      // The check runs under gate, after Dispose has set stopped, so late requests get 503 instead
      // of touching released state.
      if(stopped){WriteTextResponse(stream,503,Resources.Messages.aw(),Resources.Messages.aX(),Resources.Messages.B());return;}
      var current=accounts.ResolveSession(cookies,desktopAuthenticated);
      // Account routes run before the null-session check, so they can serve callers without a
      // session. Everything after that requires one.
      if(HandleAccountRoute(path,request,cookies,desktopAuthenticated,stream))return;
      if(current==null){WriteTextResponse(stream,401,Resources.Messages.aw(),Resources.Messages.ax(),Resources.Messages.B());return;}
      if(path.StartsWith(Resources.Messages.jY())){object accountReply=HandleSyncAction(path.Substring(Resources.Messages.jY().Length),cookies,current,request);WriteTextResponse(stream,200,Resources.Messages.aw(),CreateSerializer().Serialize(accountReply),accounts.GetSessionCookieValue(cookies,desktopAuthenticated));return;}
      // The permission gates run in order and the first failure returns 403 with its own message.
      // Sync routes returned earlier and skip them.
      if(path==Resources.Messages.jy()&&!AccountStore.HasPermission(current,Resources.Messages.dg())||path==Resources.Messages.jZ()&&!AccountStore.HasPermission(current,Resources.Messages.jz())){WriteTextResponse(stream,403,Resources.Messages.aw(),Resources.Messages.KA(),Resources.Messages.B());return;}
      if(path==Resources.Messages.Ka()||path==Resources.Messages.KB()){if(!AccountStore.IsAdmin(current)){WriteTextResponse(stream,403,Resources.Messages.aw(),Resources.Messages.Kb(),Resources.Messages.B());return;}}
      if(path==Resources.Messages.dX()&&!AccountStore.IsAdminSession(current)){WriteTextResponse(stream,403,Resources.Messages.aw(),Resources.Messages.KC(),Resources.Messages.B());return;}
      if((path.StartsWith(Resources.Messages.Kc())||path.StartsWith(Resources.Messages.KD())||path.StartsWith(Resources.Messages.jk())||path.StartsWith(Resources.Messages.Kd())||new[] {Resources.Messages.Gs(),Resources.Messages.GQ(),Resources.Messages.Gq(),Resources.Messages.GR(),Resources.Messages.KE(),Resources.Messages.Gt(),Resources.Messages.Ke(),Resources.Messages.KF(),Resources.Messages.Kf(),Resources.Messages.Gr(),Resources.Messages.KG()}.Contains(path))&&current.role!=Resources.Messages.EQ()){WriteTextResponse(stream,403,Resources.Messages.aw(),Resources.Messages.Kg(),Resources.Messages.B());return;}
      if(new[] {Resources.Messages.hJ(),Resources.Messages.dT(),Resources.Messages.dw(),Resources.Messages.KH(),Resources.Messages.Kh(),Resources.Messages.KI(),Resources.Messages.Ki()}.Contains(path)&&!AccountStore.IsAdmin(current)){WriteTextResponse(stream,403,Resources.Messages.aw(),Resources.Messages.KJ(),Resources.Messages.B());return;}
      if((path==Resources.Messages.av()||path==Resources.Messages.aW())&&!AccountStore.HasPermission(current,Resources.Messages.aY())||(path==Resources.Messages.Kj()||path==Resources.Messages.KK())&&!AccountStore.HasPermission(current,Resources.Messages.Kk())&&!AccountStore.HasPermission(current,Resources.Messages.KL())&&!AccountStore.IsAdmin(current)||path==Resources.Messages.Kl()&&!AccountStore.HasPermission(current,Resources.Messages.KM())&&!AccountStore.HasPermission(current,Resources.Messages.KL())&&!AccountStore.IsAdmin(current)){WriteTextResponse(stream,403,Resources.Messages.aw(),Resources.Messages.ay(),Resources.Messages.B());return;}
      if(path==Resources.Messages.Kl())
      {
       // The camera is copied by a serialize and deserialize round trip, so CameraImageFetcher can
       // run outside the lock on a detached copy. The content type depends on demo.
       var camera=FindCameraById(GetString(request,Resources.Messages.aZ()));var fetcher=new CameraImageFetcher{Api=new ApiScope{Host=this,client=client},cameraCopy=CreateSerializer().Deserialize<DeviceConfig>(CreateSerializer().Serialize(camera))};var image=RunWithoutLock<byte[]>(fetcher.FetchImage);WriteBinaryResponse(stream,200,demo?Resources.Messages.jH():Resources.Messages.Km(),image,accounts.GetSessionCookieValue(cookies,desktopAuthenticated));return;
      }
      if(path==Resources.Messages.dT()||path==Resources.Messages.KH()){ValidateOwnerRequest(request);if(!ParseCapturePeriod(request).HasValue)throw new Exception(Resources.Messages.KN());}
      if(path==Resources.Messages.dw())TryUpdateLocation(request);
      // Commands that passed every gate run through ExecuteAction. The result is written with the
      // caller's session cookie.
      var router=new ApiRouter{Context=new ConnectionScope{parameters=request,license=license},Request=new RequestInfo{path=path},Client=new ApiScope{Host=this,client=client},current=current};var result=ExecuteAction(path,request,current,router.Route);
      WriteJsonResponse(stream,result,cookies,desktopAuthenticated);
     }
  }
  /// <summary>
  /// The invite redeem after its licence check: the phone gets its session cookie and the invited
  /// user's name, read before the invite is redeemed.
  /// </summary>
  internal void RedeemLicensedInvite(Dictionary<string,object> request,NetworkStream stream,TcpClient client)
  {
   string username=accounts.GetInviteUsername(GetString(request,Resources.Messages.GM()));
   string mobileCookie=(string)ExecuteLogged(Resources.Messages.go(),username,new MobileAccountCommand{Context=new ConnectionScope{parameters=request},Client=new ApiScope{Host=this,client=client}}.Execute);WriteTextResponse(stream,200,Resources.Messages.aw(),CreateSerializer().Serialize(new{username=username}),Resources.Messages.jw()+mobileCookie+Resources.Messages.jX());
  }
  static void WriteTextResponse(NetworkStream stream,int code,string type,string text,string cookie="")
  {
   WriteBinaryResponse(stream,code,type,Encoding.UTF8.GetBytes(text),cookie);
  }
  static void WriteBinaryResponse(NetworkStream stream,int code,string type,byte[] body,string cookie="")
  {
   // The status text depends only on whether code is 200. The cookie text follows the first header
   // line, and the length header uses body.Length in bytes, so multi-byte UTF-8 text is counted
   // correctly.
   var headers=Resources.Messages.Kn()+code+Resources.Messages.bp()+(code==200?Resources.Messages.fH():Resources.Messages.KO())+Resources.Messages.JU()+cookie+Resources.Messages.Ko()+type+Resources.Messages.KP()+body.Length+Resources.Messages.Kp();
   var data=Encoding.ASCII.GetBytes(headers);stream.Write(data,0,data.Length);stream.Write(body,0,body.Length);
  }
  /// <summary>
  /// stopped is set first so that handlers waiting on gate answer 503. The two SDK calls each get
  /// at most 2500 ms, so disposal cannot hang on them.
  /// </summary>
  public void Dispose(){stopped=true;if(cloudStop!=null)cloudStop.Cancel();if(desktopUpdater!=null)desktopUpdater.Dispose();listener.Stop();TimedRunner.RunWithTimeout(ShutdownNativeBridge,2500);TimedRunner.RunWithTimeout(ReleaseSdk,2500);}
  ConfirmationInfo BuildProjection(Dictionary<string,object> request,bool confirm)
  {
   // Returns null when a required field is empty, when the camera has no known plates, or when the
   // plate is already among them. In those cases nothing needs confirming.
   if(GetString(request,Resources.Messages.hP())==Resources.Messages.B())return null;
   var camera=GetString(request,Resources.Messages.dn());var plate=TrimUpperPlate(GetString(request,Resources.Messages.Bj()));var existing=BuildPlateLookup(camera);if(existing==null||existing.Count==0||existing.ContainsKey(plate))return null;
   // The token hashes the camera, the uppercased plate, the id and the uppercased plates sorted
   // ordinally ignoring case. Any change to that set yields a different token.
   var plates=existing.Keys.OrderBy(v=>v,StringComparer.OrdinalIgnoreCase).ToArray();var token=ComputeSha256Base64(CreateSerializer().Serialize(new{camera,plate=plate.ToUpperInvariant(),id=GetString(request,Resources.Messages.aZ()),plates=plates.Select(v=>v.ToUpperInvariant()).ToArray()}));
   // In confirm mode, a flag field must hold a fixed value and the echoed token must match, or the
   // call throws.
   if(confirm&&(GetString(request,Resources.Messages.dR())!=Resources.Messages.Cz()||GetString(request,Resources.Messages.ds())!=token))throw new Exception(Resources.Messages.KQ());
   // With 3 existing plates, existing is 3 and projected is 4. The plate list is returned only on
   // the first, non-confirming call.
   return new ConfirmationInfo{existing=existing.Count,projected=existing.Count+1,token=token,plates=confirm?null:plates.Select(v=>existing[v]).ToArray()};
  }
  /// <summary>
  /// SHA-256 always yields 32 bytes, so the Base64 result is always 44 characters.
  /// </summary>
  static string ComputeSha256Base64(string value){using(var sha=System.Security.Cryptography.SHA256.Create())return Convert.ToBase64String(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value)));}
  /// <summary>
  /// Null becomes empty, and the value is trimmed before the pattern replacement and uppercasing.
  /// </summary>
  static string NormalizeForComparison(string value){return Regex.Replace((value??Resources.Messages.B()).Trim(),Resources.Messages.Kq(),Resources.Messages.bp()).ToUpperInvariant();}
  List<VehicleRecord> ReadRecords(DeviceConfig camera)
  {
   // Same-vendor cameras are queried directly, and demo mode copies the samples. Both paths apply
   // registrations before returning.
   if(IsSameVendor(camera)&&!demo){var real=QueryParkingRecords(camera,Resources.Messages.B());ApplyRegistrations(camera,real);return real;}if(demo){var sample=samples[camera.id].ToList();ApplyRegistrations(camera,sample);return sample;}
   var all=new List<VehicleRecord>();
   foreach (var list in new[] {Resources.Messages.ak(), Resources.Messages.aL()})
   {
    // Both lists are read. Cameras with the matching reader use the archive query, and the others
    // use the fallback fetch.
    if(camera.reader==Resources.Messages.cs())all.AddRange(QueryArchivedRecords(camera,list,Resources.Messages.B()));else all.AddRange(FetchRecordsWithFallback(camera,list,out _));
   }
   ApplyRegistrations(camera,all);return all;
  }
  List<VehicleRecord> LoadCameraRecords(DeviceConfig camera)
  {
   if(demo)return ReadRecords(camera);
   // Any load failure gives an empty list. Results pair with backup records by index, because
   // Select keeps order, and an empty registration location is filled from the backup's location.
   StorageModels.CaptureBatch backup;try{backup=LoadBackupFile(camera.id);}catch{return new List<VehicleRecord>();}var result=backup.records.Select(v=>ToVehicleRecord(v)).ToList();ApplyRegistrations(camera,result);for(int i=0;i<result.Count;i++)if(result[i].registrationLocation==Resources.Messages.B())result[i].registrationLocation=backup.records[i].location;return result;
  }
  bool HasPlate(DeviceConfig camera,string plate)
  {
   // Same-vendor cameras are searched by plate directly, skipping the per-list loop.
   if(IsSameVendor(camera)&&!demo)return QueryParkingRecords(camera,plate).Any();
   List<VehicleRecord> records;
   foreach (var list in new[] {Resources.Messages.ak(), Resources.Messages.aL()})
   {
    // If the direct read fails, the archive is queried instead. If both fail, the two error
    // messages are joined into one exception.
    if(demo)records=samples[camera.id];else if(camera.reader==Resources.Messages.cs())records=QueryArchivedRecords(camera,list,plate);else{try{records=ReadParkingRecords(camera,list,plate);}catch(Exception ex){try{records=QueryArchivedRecords(camera,list,plate);}catch(Exception ex2){throw new Exception(Resources.Messages.KR()+ex.Message+Resources.Messages.Eh()+ex2.Message);}}}
    // A match needs the record's list to equal the list being scanned and the normalized plates to
    // be equal.
    if(records.Any(v=>v.list==list&&TrimUpperPlate(v.plate)==TrimUpperPlate(plate)))return true;
   }
   return false;
  }
  object CollectPlateMatches(Dictionary<string,object> request,bool confirm)
  {
   // Rejects an empty plate and validates the location. If the plate already exists on the target
   // camera, that error is wrapped with the camera name, like any other lookup error.
   var camera=FindCameraById(GetString(request,Resources.Messages.aZ()));var plate=GetString(request,Resources.Messages.Bj()).Trim();if(plate==Resources.Messages.B())throw new Exception(Resources.Messages.Kr());if(IsSameVendor(camera))RejectBacktick(plate);ValidateLocation(request);var unavailable=TryResolveFolderLocation(request);try{if(HasPlate(camera,plate))throw new Exception(Resources.Messages.KS());}catch(Exception ex){throw new Exception(Resources.Messages.Ks()+camera.name+Resources.Messages.CT()+ex.Message);}
   // When TryResolveFolderLocation returns true, the cross-camera scan is skipped and only the projection
   // is returned. Otherwise every camera's records are searched for the normalized plate.
   var matches=new List<object>();if(unavailable)return new{cameras=matches,failures=Resources.Messages.B(),disclosure=BuildProjection(request,confirm)};foreach(var candidate in cameras){var records=LoadCameraRecords(candidate);foreach(var record in records.Where(v=>TrimUpperPlate(v.plate)==TrimUpperPlate(plate)))matches.Add(new{id=candidate.id,name=candidate.name,list=record.list,recordId=record.id,localPlate=record.plate,registrationLocation=record.registrationLocation});}
   // Matches are sorted by their own serialized text, so the token stays the same whatever order
   // the cameras are enumerated in.
   var serializer=CreateSerializer();var order=serializer.Serialize(matches.OrderBy(v=>CreateSerializer().Serialize(v),StringComparer.Ordinal).ToArray());var token=ComputeSha256Base64(order);
   // Confirmation is demanded only when another camera has a match. The token is still returned
   // with an empty list.
   if(confirm&&matches.Count>0&&(GetString(request,Resources.Messages.dR())!=Resources.Messages.Cz()||GetString(request,Resources.Messages.ds())!=token))throw new Exception(Resources.Messages.KT());return new{cameras=matches,token=token};
  }
  void ValidateLocation(Dictionary<string,object> request)
  {
   var explicitLocation=GetString(request,Resources.Messages.dn()).Trim();
   // The trimmed location must be 1 to 160 characters with no whitespace. The trimmed value is
   // written back into the request.
   if(explicitLocation.Length<1||explicitLocation.Length>160||explicitLocation.Any(char.IsWhiteSpace))throw new Exception(Resources.Messages.Kt());
   request[Resources.Messages.dn()]=explicitLocation;
  }
  void UpdateOwnerDetails(ParkingEvent parkingEvent,Dictionary<string,object> request,bool hasPlate)
  {
   if(hasPlate)
   {
    // Owner name and phone are assigned before the location is validated. If validation throws,
    // those two fields have already changed.
    parkingEvent.ownerName=GetString(request,Resources.Messages.z());parkingEvent.phoneNumber=GetString(request,Resources.Messages.DT());
   }
   if(hasPlate&&GetString(request,Resources.Messages.dn())!=Resources.Messages.B())
   {
    ValidateLocation(request);
    // The old location is saved and the change flag set before the new value is stored.
    parkingEvent.locationChanged=true;parkingEvent.previousRegistrationLocation=parkingEvent.registrationLocation;parkingEvent.registrationLocation=GetString(request,Resources.Messages.dn());
   }
  }
  string BuildHistoryPath(string[] values)
  {
   string root=Path.GetFullPath(HistoryFolder);
   // Each value becomes one folder segment: every UTF-8 byte maps to two characters from the
   // resource table, high nibble first, and an empty value maps to a fixed placeholder. A 3-byte
   // value therefore becomes a 6-character segment.
   return root+Resources.Messages.P()+string.Join(Resources.Messages.P(),values.Select(v=>v.Length==0?Resources.Messages.KU():string.Concat(Encoding.UTF8.GetBytes(v).Select(b=>Resources.Messages.JA()[b >> 4].ToString()+Resources.Messages.JA()[b & 0xF]))).ToArray());
  }
 }
}
