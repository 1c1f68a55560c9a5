/*
 * FileProtection keeps files and strings encrypted with DPAPI for the current user. It migrates
 * plain files on first read and converts settings folders in place, writing a marker last so the
 * conversion runs once. KeyDerivation wraps the Windows CNG PBKDF2 call and builds random and
 * hashed hex tokens. Telemetry sets HTTP timeouts and appends start, success and failure lines
 * with elapsed time to a log under local application data. PackageIntegrity checks a signed
 * manifest of file hashes against the install folder and rejects unlisted files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
namespace CameraArchive {
  static class FileProtection {
    static byte[] Protect(byte[] data)=>ProtectedData.Protect(data,null,DataProtectionScope.CurrentUser);
    static byte[] Unprotect(byte[] data)=>ProtectedData.Unprotect(data,null,DataProtectionScope.CurrentUser);
    /// <summary>
    /// True when either the encrypted copy or the plain file exists, so ReadEncryptedFile will find
    /// something to read.
    /// </summary>
    public static bool EncryptedFileExists(string path)=>File.Exists(path+Resources.Messages.aH())||File.Exists(path);
    public static string ReadEncryptedFile(string path) {
      // The encrypted copy wins when present. Otherwise the plain text is read, an encrypted copy
      // is written beside it, and the plain file stays on disk.
      string secure=path+Resources.Messages.aH(); if(File.Exists(secure))return Encoding.UTF8.GetString(Unprotect(File.ReadAllBytes(secure)));
      string plain=File.ReadAllText(path); WriteEncryptedFile(path,plain); return plain; // one-way migration, never rewrites a newer secure copy
    }
    public static void WriteEncryptedFile(string path,string content) {
      // The encrypted suffix is appended here, so callers pass the plain name; the directory is
      // created first so the staging write has a folder.
      Directory.CreateDirectory(Path.GetDirectoryName(path)); path+=Resources.Messages.aH(); byte[] bytes=Protect(Encoding.UTF8.GetBytes(content));
      string staging=path+Resources.Messages.IL(); File.WriteAllBytes(staging,bytes);
      // Replace keeps the previous encrypted file as a backup, and Move covers the first write.
      if(File.Exists(path))File.Replace(staging,path,path+Resources.Messages.ah()); else File.Move(staging,path);
    }
    /// <summary>
    /// A fixed prefix before the Base64 of the DPAPI bytes marks a line as already encrypted.
    /// </summary>
    public static string EncryptString(string content)=>Resources.Messages.nO()+Convert.ToBase64String(Protect(Encoding.UTF8.GetBytes(content)));
    public static string DecryptString(string token) {
      if(!token.StartsWith(Resources.Messages.nO()))throw new Exception(Resources.Messages.no());
      // Substring(5) drops five characters, so this relies on the nO() prefix being exactly five
      // characters long.
      return Encoding.UTF8.GetString(Unprotect(Convert.FromBase64String(token.Substring(5))));
    }
    /// <summary>
    /// Runs once per root: a marker with the expected content means the work is done, while a
    /// marker with any other content throws instead of converting again.
    /// </summary>
    public static void ProtectFolder(string root) {
      string marker=Path.Combine(root,Resources.Messages.nP());
      if(EncryptedFileExists(marker)){ if(ReadEncryptedFile(marker)!=Resources.Messages.np())throw new Exception(Resources.Messages.nQ()); return;} 
      var files=new List<string>(); string settings=Path.Combine(root,Resources.Messages.dg()); if(Directory.Exists(settings))files.AddRange(Directory.GetFiles(settings,Resources.Messages.N()));
      string cameras=Path.Combine(root,Resources.Messages.gU()); if(File.Exists(cameras))files.Add(cameras);
      // Blank lines are dropped and prefixed lines decrypted, so a file partly done by an
      // interrupted run is not encrypted twice. Each line goes through the ArchiveService
      // serializer before anything is written, and an exception there stops the pass. An encrypted
      // copy of the plain lines is saved beside the file, then the file is replaced with one token
      // per line and no backup. The marker comes only after every file, so a failure leaves the
      // whole pass to repeat.
      foreach(string source in files){var lines=File.ReadAllLines(source);var stored=lines.Where(l=>!string.IsNullOrWhiteSpace(l)).ToArray();var plain=stored.Select(l=>l.StartsWith(Resources.Messages.nO())?DecryptString(l):l).ToArray();foreach(var payload in plain)ArchiveService.CreateSerializer().DeserializeObject(payload);WriteEncryptedFile(source+Resources.Messages.nq(),string.Join(Environment.NewLine,plain));var protectedLines=plain.Select(EncryptString);string staging=source+Resources.Messages.IL();File.WriteAllLines(staging,protectedLines.ToArray(),new UTF8Encoding(false));File.Replace(staging,source,null);}WriteEncryptedFile(marker,Resources.Messages.np());
    }
  }
  static class KeyDerivation {
    [DllImport("bcrypt.dll",CharSet=CharSet.Unicode)]static extern int BCryptOpenAlgorithmProvider(out IntPtr provider,string algorithm,string implementation,uint flags);
    [DllImport("bcrypt.dll")]static extern int BCryptDeriveKeyPBKDF2(IntPtr provider,byte[]password,int passwordLength,byte[]salt,int saltLength,ulong iterations,byte[]key,int keyLength,uint flags);
    [DllImport("bcrypt.dll")]static extern int BCryptCloseAlgorithmProvider(IntPtr provider,uint flags);
    /// <summary>
    /// Derives a 32-byte key from the UTF-8 password and the Base64 salt with 210000 iterations,
    /// using the provider for the algorithm named by Nl(), and returns it as Base64. A nonzero
    /// status throws IOException, and the provider is closed only after a successful open.
    /// </summary>
    internal static string DeriveKey(string password,string saltBase64) {
      IntPtr provider;int status=BCryptOpenAlgorithmProvider(out provider,Resources.Messages.Nl(),null,8);if(status!=0)throw new IOException(Resources.Messages.nN());
      try{byte[]secret=Encoding.UTF8.GetBytes(password);byte[]salt=Convert.FromBase64String(saltBase64);byte[]key=new byte[32];
      if(BCryptDeriveKeyPBKDF2(provider,secret,secret.Length,salt,salt.Length,210000,key,key.Length,0)!=0)throw new IOException(Resources.Messages.nn());return Convert.ToBase64String(key);}
      finally{BCryptCloseAlgorithmProvider(provider,0);}
    }
    /// <summary>
    /// Fills 32 bytes from the system random generator and returns them as lower-case hex text.
    /// </summary>
    internal static string CreateRandomToken(){byte[]bytes=new byte[32];using(var random=RandomNumberGenerator.Create())random.GetBytes(bytes);return BitConverter.ToString(bytes).Replace(Resources.Messages.aF(),Resources.Messages.B()).ToLowerInvariant();}
    /// <summary>
    /// A null value is hashed as the B() string instead of throwing.
    /// </summary>
    internal static string HashToken(string value){using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value??Resources.Messages.B()))).Replace(Resources.Messages.aF(),Resources.Messages.B()).ToLowerInvariant();}
  }
  static class Telemetry {
    /// <summary>
    /// Both timeouts are 30 seconds; the shared service point's connection limit rises to at least
    /// 8 and is never lowered.
    /// </summary>
    public static void ConfigureRequest(HttpWebRequest request) {
      request.Timeout=30000;
      request.ReadWriteTimeout=30000;
      request.ServicePoint.Expect100Continue=false;
      request.ServicePoint.ConnectionLimit=Math.Max(8,request.ServicePoint.ConnectionLimit);
    }
    /// <summary>
    /// Serializes appends from threads in this process so log lines do not interleave.
    /// </summary>
    static readonly object gate=new object();
    /// <summary>
    /// Appends one delimited line to a file whose name includes the current local time formatted by
    /// I(). Every failure is ignored so logging never breaks the tracked operation.
    /// </summary>
    static void Journal(string correlation,string operation,string outcome,long elapsed){try{lock(gate){Directory.CreateDirectory(Folder);File.AppendAllText(Path.Combine(Folder,Resources.Messages.nh()+DateTime.Now.ToString(Resources.Messages.I())+Resources.Messages.nI()),DateTimeOffset.Now.ToString(Resources.Messages.p())+Resources.Messages.ni()+correlation+Resources.Messages.ni()+operation+Resources.Messages.ni()+outcome+Resources.Messages.ni()+elapsed+Resources.Messages.nJ()+Environment.NewLine,Encoding.UTF8);}}catch{}}
    public static string Folder{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),Resources.Messages.T(),Resources.Messages.nH());}}
    /// <summary>
    /// Logs a start line with elapsed 0, then the outcome with milliseconds. A WebException is
    /// logged with its status, plus the HTTP code when a response exists, and is rethrown wrapped
    /// with the operation, correlation id, optional extra text for certain operation names and the
    /// log folder. Example: a protocol error with a 404 response records ProtocolError, nK() and
    /// 404. Other exceptions are logged by type name and rethrown unchanged.
    /// </summary>
    public static T Track<T>(string operation,Func<T> action){string correlation=Guid.NewGuid().ToString(Resources.Messages.af()).Substring(0,12);Stopwatch stopwatch=Stopwatch.StartNew();Journal(correlation,operation,Resources.Messages.nj(),0);try{T value=action();Journal(correlation,operation,Resources.Messages.fH(),stopwatch.ElapsedMilliseconds);return value;}catch(WebException ex){string status=ex.Status.ToString();var response=ex.Response as HttpWebResponse;if(response!=null)status+=Resources.Messages.nK()+(int)response.StatusCode;Journal(correlation,operation,status,stopwatch.ElapsedMilliseconds);throw new Exception(Resources.Messages.nk()+operation+Resources.Messages.CU()+status+Resources.Messages.nL()+correlation+Resources.Messages.ha()+(operation.Contains(Resources.Messages.@if())||operation.Contains(Resources.Messages.iG())||operation.Contains(Resources.Messages.ig())?Resources.Messages.nl():Resources.Messages.B())+Resources.Messages.nM()+Folder,ex);}catch(Exception ex){Journal(correlation,operation,Resources.Messages.nm()+ex.GetType().Name,stopwatch.ElapsedMilliseconds);throw;}}
  }
  /// <summary>
  /// String fields default to B(), so a newly built object carries no null strings.
  /// </summary>
  class StorageModels {public sealed class SyncState{public bool automatic;public string lastError=Resources.Messages.B();public Dictionary<string,SourceStatus>entries=new Dictionary<string,SourceStatus>();}
    public sealed class SourceStatus{public int count;public string id=Resources.Messages.B(),name=Resources.Messages.B(),ip=Resources.Messages.B(),file=Resources.Messages.B(),savedUtc=Resources.Messages.B(),capturedUtc=Resources.Messages.B(),recoveryFile=Resources.Messages.B(),error=Resources.Messages.B();public bool needsRefresh,nativeFields;}
    public sealed class CaptureBatch{public string product=Resources.Messages.T(),kind=Resources.Messages.Cl(),sourceId=Resources.Messages.B(),cameraName=Resources.Messages.B(),cameraIp=Resources.Messages.B(),cameraLocation=Resources.Messages.B(),capacityIdentity=Resources.Messages.B(),capturedUtc=Resources.Messages.B(),savedUtc=Resources.Messages.B();public int format=1;public bool complete,nativeFields,capacityBaseline;public List<VisitorRecord>records=new List<VisitorRecord>();public object applicationSettings,history;}
    public sealed class VisitorRecord{public string id=Resources.Messages.B(),plate=Resources.Messages.B(),name=Resources.Messages.B(),phone=Resources.Messages.B(),location=Resources.Messages.B(),list=Resources.Messages.B(),start=Resources.Messages.B(),end=Resources.Messages.B(),registeredAt=Resources.Messages.B();public Dictionary<string,object>raw=new Dictionary<string,object>();}
  }
}
public static class PackageIntegrity {
  /// <summary>
  /// The envelope's payload must verify against its signature with the embedded RSA public key
  /// before any manifest entry is used; a failure throws, which stops startup.
  /// </summary>
  public static void Verify(){
    string root=AppDomain.CurrentDomain.BaseDirectory; var serializer=new JavaScriptSerializer();
    var envelope=serializer.Deserialize<Dictionary<string,string>>(File.ReadAllText(Path.Combine(root,Resources.Messages.nR())));
    byte[] payload=Convert.FromBase64String(envelope[Resources.Messages.ad()]),signature=Convert.FromBase64String(envelope[Resources.Messages.Nj()]);
    using(var key=new RSACryptoServiceProvider()){key.PersistKeyInCsp=false;key.FromXmlString(Resources.Messages.nr());if(!key.VerifyData(payload,CryptoConfig.MapNameToOID(Resources.Messages.Nl()),signature))throw new Exception(Resources.Messages.nS());}
    var manifest=serializer.Deserialize<Dictionary<string,string>>(Encoding.UTF8.GetString(payload));
    foreach(var item in manifest){
      // Each entry must resolve inside the install folder, so a key using .. cannot reach outside
      // it.
      string full=Path.GetFullPath(Path.Combine(root,item.Key)); if(!full.StartsWith(root,StringComparison.OrdinalIgnoreCase))throw new Exception(Resources.Messages.ns());
      // The comparison is ordinal, so manifest hashes must match the casing BitConverter produces;
      // a missing file fails the same way as a changed one.
      using(var sha=SHA256.Create()) if(!File.Exists(full)||BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(full))).Replace(Resources.Messages.aF(),Resources.Messages.B())!=item.Value)throw new Exception(Resources.Messages.nT());
    }
    // Only files directly in the install folder that match nt() are scanned, and each file name
    // must be a manifest key, so an extra such file stops startup.
    foreach(var path in Directory.GetFiles(root,Resources.Messages.nt())) if(!manifest.ContainsKey(Path.GetFileName(path)))throw new Exception(Resources.Messages.nU());
  }
}
