/*
 * Validates short license codes. The first three characters and the trailing number map back to a
 * value whose low part must match a hash checksum and whose high part gives the product and a term
 * in days. Check then keeps first and last use in a DPAPI-encrypted per-code file, under a mutex
 * shared by all processes using the same folder. It rejects records whose clock runs backwards or
 * whose term has ended, and lets the machine binding set the stored activation and expiry dates.
 */
using System;using System.Collections.Generic;using System.Globalization;using System.IO;using System.Security.Cryptography;using System.Text;using System.Text.RegularExpressions;using System.Threading;using System.Web.Script.Serialization;
public static class BraranixShortLicense {
  /// <summary>
  /// Capacity equals 17576 three-letter slots times 100000.
  /// </summary>
  public const long Capacity=1757600000,Multiplier=104729,Offset=48721639,Inverse=557795369;
  public static readonly string[] Products=new[]{Resources.Messages.IF(),Resources.Messages.nG(),Resources.Messages.ng()};
  /// <summary>
  /// The first two hash bytes, read big-endian, are reduced modulo 500, so the result always lies
  /// in 0..499, like encoded % 500.
  /// </summary>
  public static int Checksum(int payload){using(var sha=System.Security.Cryptography.SHA256.Create()){var h=sha.ComputeHash(Encoding.ASCII.GetBytes(Resources.Messages.na()+payload.ToString(CultureInfo.InvariantCulture)));return(h[0]*256+h[1])%500;}}
  public static string Normalize(string code){return(code??Resources.Messages.B()).Trim().ToUpperInvariant();}
  public static bool IsShort(string code){return Regex.IsMatch(Normalize(code),Resources.Messages.nB());}
  public static Dictionary<string,object> Decode(string code, string product){
    code=Normalize(code);if(!IsShort(code))throw new Exception(Resources.Messages.nb());
    // Example: letters ABC give slot 0*676+1*26+2 = 28, and number 12345 then gives output
    // 2812345.
    long slot=(code[0]-'A')*676+(code[1]-'A')*26+code[2]-'A';
    long output=slot*100000+int.Parse(code.Substring(3));
    // Adding Capacity before the modulo keeps the value non-negative when output is below Offset;
    // the product stays under about 9.8e17, inside long range.
    long encoded=(((output-Offset+Capacity)%Capacity)*Inverse)%Capacity;
    int attempt=(int)(encoded/500); if(attempt>=3000000||encoded%500!=Checksum(attempt))throw new Exception(Resources.Messages.nC());
    // Example: attempt 1003000 gives product index 1 and days 10030 % 10000 = 30; since attempt is
    // below 3000000, the index is always 0..2.
    int productIndex=attempt/1000000,days=(attempt/100)%10000;
    if(Products[productIndex]!=product)throw new Exception(Resources.Messages.nc());
    return new Dictionary<string,object>{{Resources.Messages.aZ(),code},{Resources.Messages.Nm(),product},{Resources.Messages.es(),days==0?Resources.Messages.nd():Resources.Messages.nD()},{Resources.Messages.nD(),days}};
  }
  /// <summary>
  /// Both public entry points reach the private overload with publishMachineBinding set to true.
  /// </summary>
  public static Dictionary<string,object> Check(string code, string product, string folder, bool activate){return CheckAt(code,product,folder,activate,DateTime.UtcNow);}
  public static Dictionary<string,object> CheckAt(string code, string product, string folder, bool activate, DateTime now){return Check(code,product,folder,activate,now,true);}
  static Dictionary<string,object> Check(string code,string product,string folder,bool activate,DateTime now,bool publishMachineBinding){
    var info=Decode(code,product);code=(string)info[Resources.Messages.aZ()];folder=Path.GetFullPath(folder);
    string mutex;
    // The name hashes the upper-cased full path, so every process checking the same folder, in any
    // letter case, waits on one lock.
    using(var sha=SHA256.Create())mutex=Resources.Messages.nE()+BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(folder.ToUpperInvariant()))).Replace(Resources.Messages.aF(),Resources.Messages.B());
    using(var gate=new System.Threading.Mutex(false,mutex)){bool held=false;try{
      // Waits up to ten seconds; an abandoned mutex still counts as acquired, and held decides
      // whether finally releases it.
      try{held=gate.WaitOne(10000);}catch(AbandonedMutexException){held=true;}
      if(!held)throw new Exception(Resources.Messages.ne());
      Directory.CreateDirectory(folder);
      string path=Path.Combine(folder,code+Resources.Messages.II());
      var json=new JavaScriptSerializer();
      bool existed=File.Exists(path);
      LicenseRecord record;
      // An unreadable record fails with one message; a missing one is created with first and last
      // set to now, but only when activate is true.
      if(existed){try{record=json.Deserialize<LicenseRecord>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path),null,DataProtectionScope.CurrentUser)));}catch{throw new Exception(Resources.Messages.nF());}}
      else{if(!activate)throw new Exception(Resources.Messages.nf());record=new LicenseRecord{code=code,first=now.ToString(Resources.Messages.p()),last=now.ToString(Resources.Messages.p())};}
      DateTime firstUsed,lastUsed;var styles=DateTimeStyles.RoundtripKind;
      // Rejects a record for another code, unparseable or reversed dates, or a clock more than two
      // minutes behind the last use.
      if(record==null||record.code!=code||!DateTime.TryParse(record.first,null,styles,out firstUsed)||!DateTime.TryParse(record.last,null,styles,out lastUsed)||firstUsed>lastUsed||now<lastUsed.AddMinutes(-2))throw new Exception(Resources.Messages.NW());
      int days=(int)info[Resources.Messages.nD()]; DateTime? expires=days==0?(DateTime?)null:firstUsed.AddDays(days);
      if(expires.HasValue&&now>=expires.Value)throw new Exception(Resources.Messages.Nq());
      if(publishMachineBinding){
        var binding=BraranixMachineLicenseBinding.Check(code,product,folder,days,activate,now,existed?(DateTime?)firstUsed:null);
        firstUsed=binding.ActivatedAt;expires=binding.ExpiresAt;record.first=firstUsed.ToString(Resources.Messages.p());
      }
      // lastUsed only moves forward and never lies before firstUsed.
      if(firstUsed>lastUsed)lastUsed=firstUsed;if(now>lastUsed)lastUsed=now;record.last=lastUsed.ToString(Resources.Messages.p());
      string staging=path+Resources.Messages.IL();
      File.WriteAllBytes(staging,ProtectedData.Protect(Encoding.UTF8.GetBytes(json.Serialize(record)),null,DataProtectionScope.CurrentUser));
      // The record is staged first, then swapped in with File.Replace keeping a backup, or moved
      // into place on first write.
      if(File.Exists(path))File.Replace(staging,path,path+Resources.Messages.ah());else File.Move(staging,path);
      info[Resources.Messages.Il()]=record.first;info[Resources.Messages.IM()]=expires.HasValue?expires.Value.ToString(Resources.Messages.p()):null;return info;}finally{if(held)gate.ReleaseMutex();}}
  }
  class LicenseRecord {public string code,first,last;}
}
