/*
 * Binds a licence for one product code to this computer and user by hashing the registry
 * MachineGuid together with one physical adapter MAC into a device id. Check is the single entry
 * point. Under a per-folder mutex it loads a DPAPI-protected proof file, or, when none exists,
 * posts an activation request to Authority and keeps the signed envelope that comes back. On every
 * start that envelope is checked again against the pinned RSA key, the product, the code, the
 * device id and the grace period. Only after it passes does Check write the MAC witness and
 * refresh the proof, whose recorded last time may never fall back by more than two minutes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

/// <summary>
/// Everything is static. The adapter cache, guarded by MacsGate, is the only mutable shared state,
/// and file changes are serialized by the mutex taken in Check.
/// </summary>
public static class BraranixMachineLicenseBinding
{
    public const string Authority = "https://license.vendor.example/activation-api.php";
    /// <summary>
    /// Lowercase SHA-256 hex of the DER public key built from PinnedModulus and PinnedExponent.
    /// Verify recomputes this hash and refuses to continue if the constants disagree, and it also
    /// requires the envelope's keyId to equal it.
    /// </summary>
    public const string PinnedKeyId = "20d16421836283afe037b678d4cf55461fd98a69254dc0a3ff530e5bfad349be";
    /// <summary>
    /// Base64 RSA modulus, which Verify requires to decode to at least 256 bytes.
    /// </summary>
    public const string PinnedModulus = "nPabhThwQCZ2WWKL6Me9rw2JBiYcRj7GD4pE/KyxB5UcG5XQkVOHd3jhu/sDcWJyZ/32S4lrUNNRSvqnHHugu/woAhXGCr8sNWQgSSc3op8Y77XQSZU1BqCEaqjUh2mL3DvtEFwFGk0mcDtS/KrpvLgCCRvUUyvnF/9dpR5EYlnMQaHO3jMABraPy+b3C/2a6HvMTwlrQ+uZxv7+m+t1EuCyIgMvwz+qNtERwJnSKT8AfFvoahX08UFa0mm+GXJU8iXcBZPvFEtF581q5WVxQ7l2VC+LJNyVZHd64ff8A/bJlZtPiQ8ujNZuZgTP+iM4a2Fq8ylMJtiLrVU76CKsplwf+1I7X3sleH0viXXqZILQGlq4ADEv+Gq8LDsRMlv+3Hf7W8bISGmaUbM2bA3fJ5CsD6oI50RsvmMDUcjqHs49luk7iMDE0y3ZkPrSbhSkrRO7J0954/2PRIGMZFHaqEitZoWiCYEPzOLzD/6amPOEHBq6//3tiCQ30eDWHYX/";
    public const string PinnedExponent = "AQAB";
    private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// Throws on invalid byte sequences instead of substituting characters, so a corrupted proof,
    /// payload or response fails to decode rather than turning into altered text.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
    private static readonly object MacsGate = new object();
    /// <summary>
    /// Sorted MAC list and the Stopwatch timestamp at which it was built; StableMacs reuses it for
    /// up to one second.
    /// </summary>
    private static List<string> CachedMacs;
    private static long MacsCachedAt;
    /// <summary>
    /// Result of a successful check. ActivatedAt comes from the payload's activationNotBeforeUnix,
    /// and ExpiresAt is null when no grace period applies.
    /// </summary>
    public sealed class Grant { public DateTime ActivatedAt; public DateTime? ExpiresAt; public string DeviceId; }
    /// <summary>
    /// In-memory form of the proof file: the signed envelope JSON and the latest Unix second at
    /// which a start was recorded.
    /// </summary>
    private sealed class LicenseFile { public int Version; public string envelope; public long last; }
    private sealed class BindingFile { public int Version; public string mac; }

    /// <summary>
    /// Returns the lowercase hex SHA-256 digest of the input, not the input's own hex, so every
    /// identifier, file name and key id here is a 64-character digest.
    /// </summary>
    private static string Hex(byte[] d) { using (SHA256 s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(d)).Replace("-", "").ToLowerInvariant(); }
    private static string Hex(string s) { return Hex(Encoding.UTF8.GetBytes(s)); }
    /// <summary>
    /// Creates a new serializer per call, capped at 65536 characters and 16 nesting levels, the
    /// same size cap that Read applies to responses.
    /// </summary>
    private static JavaScriptSerializer J() { return new JavaScriptSerializer { MaxJsonLength = 65536, RecursionLimit = 16 }; }
    /// <summary>
    /// Whole seconds since the Unix epoch, rounded down, with local times converted to UTC first.
    /// The checked cast turns an out-of-range value into an OverflowException.
    /// </summary>
    private static long Sec(DateTime d) { return checked((long)Math.Floor((d.ToUniversalTime() - Epoch).TotalSeconds)); }
    /// <summary>
    /// DPAPI entropy. A blob protected with one suffix cannot be unprotected with another, so the
    /// MAC witness and each product/code proof cannot be swapped.
    /// </summary>
    private static byte[] Prot(string p) { return Encoding.UTF8.GetBytes("BRARANIX-PARKING/v1/MACHINE-DPAPI/" + p); }
    /// <summary>
    /// Replaces a file so it holds either the old or the new content in full; an existing target is
    /// kept as path.bak.
    /// </summary>
    private static void AtomicWrite(string path, byte[] data)
    {
        // The random suffix stops concurrent or leftover temporary files from colliding.
        string temporary = path + ".new." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, data);
            if (File.Exists(path)) File.Replace(temporary, path, path + ".bak");
            else File.Move(temporary, path);
        }
        finally
        {
            // After a successful Replace or Move the temporary name is gone, so only a failed
            // attempt leaves a file to delete here.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
    /// <summary>
    /// Normalizes a MAC to 12 uppercase hex digits or returns null. Example: "00-1a-2b-3c-4d-5e"
    /// becomes "001A2B3C4D5E". All zeros, all F's and any address whose first byte is odd, such as
    /// "01…", return null.
    /// </summary>
    private static string Mac(string raw)
    {
        raw = (raw ?? "").Replace(":", "").Replace("-", "").Trim().ToUpperInvariant();
        if (!Regex.IsMatch(raw, "^[0-9A-F]{12}$") || raw == "000000000000" || raw == "FFFFFFFFFFFF") return null;
        if ((Convert.ToByte(raw.Substring(0, 2), 16) & 1) != 0) return null;
        return raw;
    }
    /// <summary>
    /// Reads from the 64-bit registry view so 32-bit and 64-bit processes get the same value.
    /// Trimming and lowercasing mean formatting differences cannot change the device id.
    /// </summary>
    private static string MachineGuid()
    {
        using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (RegistryKey key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
        {
            string value = key == null ? null : key.GetValue("MachineGuid") as string;
            Guid parsed;
            // A missing key or value, text that is not a GUID, or Guid.Empty all throw, so the
            // device id is never built without a real machine part.
            if (value == null || !Guid.TryParse(value.Trim(), out parsed) || parsed == Guid.Empty) throw new Exception("An administrator must initialize the machine identity witness before BRARANIX-Parking can be activated.");
            return value.Trim().ToLowerInvariant();
        }
    }
    /// <summary>
    /// Accepts an adapter only if its type is wired or Wi-Fi, its description contains none of the
    /// listed words, and its network registry entry names a PCI, PCIe or USB hardware instance.
    /// </summary>
    private static bool RealAdapter(NetworkInterface adapter)
    {
        if (adapter.NetworkInterfaceType != NetworkInterfaceType.Ethernet && adapter.NetworkInterfaceType != NetworkInterfaceType.Wireless80211 && adapter.NetworkInterfaceType != NetworkInterfaceType.GigabitEthernet && adapter.NetworkInterfaceType != NetworkInterfaceType.FastEthernetFx && adapter.NetworkInterfaceType != NetworkInterfaceType.FastEthernetT) return false;
        string text = (adapter.Description ?? "").ToLowerInvariant();
        // Plain substring matching on the lowercased description, so any description containing
        // "tap" anywhere, even inside another word, is excluded.
        foreach (string bad in new[] { "virtual", "hyper-v", "vpn", "tap", "tun", "wan miniport", "bluetooth", "vmware", "virtualbox", "loopback", "teredo", "6to4", "isatap", "miniport" })
            if (text.Contains(bad)) return false;
        using (RegistryKey o = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (RegistryKey n = o.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Network"))
        {
            if (n == null) return false;
            // Only subkeys shaped like a braced GUID are examined. The one whose NetCfgInstanceId
            // equals the adapter Id, ignoring braces and case, decides the result.
            foreach (string c in n.GetSubKeyNames())
                if (Regex.IsMatch(c, @"^\{[0-9A-Fa-f-]{36}\}$"))
                    using (RegistryKey k = n.OpenSubKey(c))
                    {
                        if (k == null) continue;
                        string id = ((k.GetValue("NetCfgInstanceId") as string ?? "").Trim('{', '}'));
                        if (!string.Equals(id, adapter.Id.Trim('{', '}'), StringComparison.OrdinalIgnoreCase)) continue;
                        string v = ((k.GetValue("PnpInstanceID") as string ?? "").ToUpperInvariant());
                        // Falls back to MediaSubType when PnpInstanceID is absent or empty.
                        if (v.Length == 0) v = ((k.GetValue("MediaSubType") as string ?? "").ToUpperInvariant());
                        return v.StartsWith("PCI\\VEN_", StringComparison.Ordinal) || v.StartsWith("PCIEX\\VEN_", StringComparison.Ordinal) || v.StartsWith("USB\\VID_", StringComparison.Ordinal) || v.StartsWith("USBSTOR\\VID_", StringComparison.Ordinal);
                    }
            // An adapter with no matching registry entry counts as not physical.
            return false;
        }
    }
    /// <summary>
    /// Returns a fresh copy of the sorted, de-duplicated MACs of accepted adapters, so callers can
    /// change the list without touching the cache.
    /// </summary>
    private static List<string> StableMacs()
    {
        lock (MacsGate)
        {
            long now = Stopwatch.GetTimestamp();
            // Reuses the cache while less than Stopwatch.Frequency ticks (one second) have passed.
            // The now >= MacsCachedAt test forces a rebuild if the timestamp ever appears to go
            // backwards.
            if (CachedMacs != null && now >= MacsCachedAt && now - MacsCachedAt < Stopwatch.Frequency) return new List<string>(CachedMacs);
            // Ordinal sorting makes the order, and so cur[0] in MacWitness, the same on every
            // call.
            SortedSet<string> result = new SortedSet<string>(StringComparer.Ordinal);
            foreach (NetworkInterface a in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Adapters that cannot be queried for lack of permission are skipped instead of
                // failing the scan; any other exception still propagates.
                try
                {
                    if (!RealAdapter(a)) continue;
                    string m = Mac(a.GetPhysicalAddress().ToString());
                    if (m != null) result.Add(m);
                }
                catch (System.Security.SecurityException) { }
                catch (UnauthorizedAccessException) { }
            }
            CachedMacs = new List<string>(result);
            MacsCachedAt = Stopwatch.GetTimestamp();
            return new List<string>(CachedMacs);
        }
    }
    /// <summary>
    /// Picks the MAC used in the device id. An existing witness must decrypt for the current user
    /// and still match an attached adapter. Without a witness the lowest sorted MAC is chosen,
    /// unless the history check below throws.
    /// </summary>
    private static string MacWitness(string folder)
    {
        List<string> cur = StableMacs(); if (cur.Count == 0) throw new Exception("No stable physical Ethernet or Wi-Fi adapter is available for original hardware activation.");
        string p = Path.Combine(folder, "machine-mac-witness.bin");
        if (File.Exists(p)) {
            BindingFile w;
            // Any failure to read, unprotect, decode or parse the witness, including wrong keys or
            // value types, is reported as the same single error.
            try { Dictionary<string,object> o=Parse(StrictUtf8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(p), Prot("stable-mac-derivative"), DataProtectionScope.CurrentUser)),new[]{"v","mac"}); w=new BindingFile{Version=checked((int)L(o,"v")),mac=S(o,"mac")}; }
            catch { throw new Exception("The hardware adapter factory witness cannot be verified; restore it before starting the administrator maintenance recovery."); }
            // Mac(w.mac) != w.mac rejects a stored value that is not already canonical, and the
            // Contains test rejects it once that adapter is no longer attached.
            if (w == null || w.Version != 1 || Mac(w.mac) != w.mac || !cur.Contains(w.mac)) throw new Exception("The hardware adapter witness does not match any current stable adapter; the master may have been moved.");
            return w.mac;
        }
        string server = Path.Combine(folder, "server");
        // If the server folder already holds files matching witness-*.bin, a missing witness is
        // treated as an error instead of quietly choosing a new adapter.
        if (Directory.Exists(server) && Directory.GetFiles(server,"witness-*.bin").Length>0) throw new Exception("Activation history exists but its hardware adapter factory witness is missing; restore the protected witness before startup.");
        // With several adapters this is the ordinally smallest MAC, e.g. "001A…" ahead of "3C52…".
        return cur[0];
    }
    /// <summary>
    /// Decodes base64url without padding and accepts only its one canonical spelling. Example: "AQ"
    /// is padded to "AQ==", decodes to byte 0x01 and re-encodes to "AQ". "AR" decodes to the same
    /// byte but re-encodes as "AQ", so it is rejected.
    /// </summary>
    private static byte[] Key(string key)
    {
        // Length must be 1 to 32768 and only base64url characters are allowed; a standard '+', '/'
        // or '=' fails here.
        if (key == null || key.Length == 0 || key.Length > 32768 || !Regex.IsMatch(key, "^[A-Za-z0-9_-]+$")) throw new Exception("The license TLV envelope is invalid.");
        string s = key.Replace('-', '+').Replace('_', '/'); while (s.Length % 4 != 0) s += "=";
        byte[] b = Convert.FromBase64String(s); if (Convert.ToBase64String(b).TrimEnd('=').Replace('+','-').Replace('/','_') != key) throw new Exception("The license TLV envelope is invalid.");
        return b;
    }
    /// <summary>
    /// Requires a JSON object whose key set is exactly expected: the count check rejects extra keys
    /// and the loop rejects missing ones.
    /// </summary>
    private static Dictionary<string, object> Parse(string payload, string[] expected)
    {
        Dictionary<string,object> o=J().DeserializeObject(payload) as Dictionary<string,object>; if (o==null || o.Count!=expected.Length) throw new Exception("The license is invalid or forged.");
        foreach(string k in expected) if(!o.ContainsKey(k)) throw new Exception("The license is invalid or forged.");
        return o;
    }
    private static string S(Dictionary<string,object> o,string k) { string v=o[k] as string; if(v==null) throw new Exception("The license is invalid or forged."); return v; }
    /// <summary>
    /// Accepts only numbers the serializer produced as int or long; strings, null, fractions and
    /// booleans throw. For that reason gracePeriodExpiresAt is tested for null before this is
    /// called.
    /// </summary>
    private static long L(Dictionary<string,object> o,string k) { object v=o[k]; if(v is int) return (int)v; if(v is long) return (long)v; throw new Exception("The license is invalid or forged."); }
    private static byte[] B(params byte[][] parts)
    {
        using(MemoryStream m=new MemoryStream()) { foreach(byte[] p in parts) m.Write(p,0,p.Length); return m.ToArray(); }
    }
    /// <summary>
    /// Encodes one DER tag-length-value. A length under 128 takes one byte; a longer one takes 0x80
    /// plus the byte count, followed by big-endian bytes. Example: a 300-byte value gets the length
    /// bytes 0x82 0x01 0x2C.
    /// </summary>
    private static byte[] Tag(byte tag,byte[] value)
    {
        List<byte> meta=new List<byte>(); if(value.Length<128) meta.Add((byte)value.Length); else { int n=value.Length; List<byte> tmp=new List<byte>(); while(n>0){tmp.Insert(0,(byte)(n&255)); n>>=8;} meta.Add((byte)(0x80|tmp.Count)); meta.AddRange(tmp); }
        return B(new byte[]{tag},meta.ToArray(),value);
    }
    /// <summary>
    /// Builds a DER INTEGER from an unsigned big-endian value. Leading zero bytes are stripped down
    /// to one, and 0x00 is put in front when the top bit is set so the number stays positive.
    /// Example: {0x00,0x00,0x81} becomes 02 02 00 81.
    /// </summary>
    private static byte[] Integer(byte[] v)
    {
        int i=0; while(i<v.Length-1 && v[i]==0) i++; byte[] r=new byte[v.Length-i]; Buffer.BlockCopy(v,i,r,0,r.Length); if((r[0]&0x80)!=0) r=B(new byte[]{0},r); return Tag(0x02,r);
    }
    /// <summary>
    /// Rebuilds the key's DER SubjectPublicKeyInfo and returns its SHA-256 hex, so the pinned key
    /// id can be checked against the pinned modulus and exponent.
    /// </summary>
    private static string SpkiSha256(byte[] n,byte[] e)
    {
        byte[] rsa=Tag(0x30,B(Integer(n),Integer(e)));
        byte[] alg=new byte[]{0x30,0x0d,0x06,0x09,0x2a,0x86,0x48,0x86,0xf7,0x0d,0x01,0x01,0x01,0x05,0x00};
        // The BIT STRING content starts with a zero byte giving its unused-bit count, followed by
        // the RSA key sequence.
        byte[] spki=Tag(0x30,B(alg,Tag(0x03,B(new byte[]{0},rsa))));
        return Hex(spki);
    }
    /// <summary>
    /// Checks a stored or freshly received envelope and returns the grant. The signature is
    /// verified over the raw payload bytes before they are parsed, so no field is read until it
    /// holds.
    /// </summary>
    private static Grant Verify(string payload,string code,string product,string deviceId,int days,DateTime now)
    {
        string keyId=BraranixMachineLicenseBinding.PinnedKeyId,mod=BraranixMachineLicenseBinding.PinnedModulus,exp=BraranixMachineLicenseBinding.PinnedExponent;
        if(!Regex.IsMatch(keyId,"^[0-9a-f]{64}$")) throw new Exception("Your original master license trust key is invalid, expired, or forged; contact the software vendor.");
        Dictionary<string,object> env=Parse(payload,new[]{"payload","signature","keyId"});
        if(S(env,"keyId")!=keyId) throw new Exception("Your original master license is invalid, expired, or forged; contact the software vendor.");
        byte[] data=Key(S(env,"payload")),sig=Key(S(env,"signature"));
        // Requiring at least 256 modulus bytes means keys of 2048 bits or more.
        byte[] n=Convert.FromBase64String(mod),e=Convert.FromBase64String(exp);
        if(n.Length<256 || SpkiSha256(n,e)!=keyId) throw new Exception("Your original master license trust key is invalid, expired, or forged; contact the software vendor.");
        using(RSACryptoServiceProvider rsa=new RSACryptoServiceProvider()) {
            // Turning off PersistKeyInCsp keeps the imported public key from being stored in a key
            // container.
            rsa.PersistKeyInCsp=false; rsa.ImportParameters(new RSAParameters{Modulus=n,Exponent=e});
            // VerifyData checks a PKCS#1 v1.5 signature over the SHA-256 of data.
            if(!rsa.VerifyData(data,CryptoConfig.MapNameToOID("SHA256"),sig)) throw new Exception("Your original master license is invalid, expired, or forged; contact the software vendor.");
        }
        Dictionary<string,object> p=Parse(StrictUtf8.GetString(data),new[]{"v","product","activationId","publicId","deviceId","activatedAt","activationNotBeforeUnix","gracePeriodExpiresAt"});
        // Ties the payload to this install: activationId must be the SHA-256 hex of the trimmed,
        // uppercased code, and deviceId must match the one Check computed. A proof copied to
        // another machine or used with another code fails here.
        if(L(p,"v")!=1 || S(p,"product")!=product || S(p,"activationId")!=Hex(code.Trim().ToUpperInvariant()) || S(p,"deviceId")!=deviceId || !Regex.IsMatch(S(p,"publicId"),"^lic_[0-9a-f]{16}$")) throw new Exception("Your original master license is not issued from this machine fingerprint or product code.");
        long activated=L(p,"activatedAt"),nb=L(p,"activationNotBeforeUnix");
        long current=Sec(now);
        long? g=p["gracePeriodExpiresAt"]==null?(long?)null:L(p,"gracePeriodExpiresAt");
        // notBefore must be no earlier than a fixed floor and no later than activatedAt, neither
        // may lie more than 120 seconds ahead of now, and days must be 0 to 9999. With days 0
        // there must be no grace field; otherwise it must equal notBefore plus days × 86400, so
        // days 30 means notBefore + 2592000.
        if(nb<946684800 || nb>activated || activated>current+120 || nb>current+120 || days<0 || days>9999 || (days==0 ? g.HasValue : !g.HasValue || g.Value!=checked(nb+days*86400L))) throw new Exception("Your original master license activation timestamp was forged; contact the software vendor.");
        // Expiry is inclusive: at exactly the grace second the licence has already expired.
        if(g.HasValue && current>=g.Value) throw new Exception("Your original master license grace period has expired; a new license is required.");
        return new Grant { ActivatedAt=Epoch.AddSeconds(nb), ExpiresAt=g.HasValue?(DateTime?)Epoch.AddSeconds(g.Value):null, DeviceId=deviceId };
    }
    /// <summary>
    /// Posts the JSON request to Authority and returns the raw response body; Check and the other
    /// Verify overload check that body afterwards.
    /// </summary>
    private static string Verify(string payload)
    {
        // Adds TLS 1.2 to the process-wide protocol set and leaves the other protocols enabled, so
        // later requests in the process are affected as well.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        HttpWebRequest r=(HttpWebRequest)WebRequest.Create(BraranixMachineLicenseBinding.Authority); r.Method="POST"; r.ContentType="application/json"; r.Timeout=15000; r.ReadWriteTimeout=15000; r.AllowAutoRedirect=false;
        // The server certificate is accepted only when the platform reports no policy errors.
        r.ServerCertificateValidationCallback=delegate(object s,X509Certificate c,X509Chain ch,SslPolicyErrors e){ return e==SslPolicyErrors.None; };
        byte[] data=StrictUtf8.GetBytes(payload); r.ContentLength=data.Length;
        // An HTTP error whose JSON body has Status "already_activated" becomes an
        // InvalidOperationException with a one-machine message. Any other failure, or an
        // unparsable body, becomes a general error, and the error response is disposed in every
        // case.
        try { using(Stream rs=r.GetRequestStream()) rs.Write(data,0,data.Length); using(HttpWebResponse w=(HttpWebResponse)r.GetResponse()) return Read(w); }
        catch(WebException x) { HttpWebResponse h=x.Response as HttpWebResponse; try { if(h!=null) { string b=Read(h); try{var o=J().DeserializeObject(b) as Dictionary<string,object>; if(o!=null && o.ContainsKey("Status")&&o["Status"] as string=="already_activated") throw new InvalidOperationException("This license can activate only one physical machine and one copy of the program.");}catch(InvalidOperationException){throw;}catch{}} throw new Exception("The original-machine activation core is unreachable; a forger or tampered master binary cannot use the wrong hardware."); } finally{ if(h!=null) ((IDisposable)h).Dispose(); } }
    }
    /// <summary>
    /// Reads the body in 4 KB chunks and throws once it would pass 65536 bytes.
    /// </summary>
    private static string Read(HttpWebResponse w) {
        using(Stream s=w.GetResponseStream()) using(MemoryStream m=new MemoryStream()) {
            byte[] b=new byte[4096]; int n;
            while((n=s.Read(b,0,b.Length))>0) { if(m.Length+n>65536) throw new Exception("The activation response is too large."); m.Write(b,0,n); }
            return StrictUtf8.GetString(m.ToArray());
        }
    }
    /// <summary>
    /// Runs once at startup. With no proof file it goes online only when activate is true or
    /// legacyActivatedAt is given, sending that legacy time as activatedAt; otherwise it throws.
    /// </summary>
    public static Grant Check(string code,string product,string folder,int days,bool activate,DateTime now,DateTime? legacyActivatedAt)
    {
        // Normalizing the code first keeps proof names, DPAPI entropy and the request the same
        // whatever the case or surrounding spaces.
        code=(code??"").Trim().ToUpperInvariant();
        folder=Path.GetFullPath(folder);
        Directory.CreateDirectory(folder);
        // The mutex name comes from the uppercased full path, so differently cased spellings of
        // one folder share a lock. The Local prefix limits the lock to the current session.
        string name="Local\\BRARANIX-PARKING-V1-"+Hex(folder.ToUpperInvariant());
        using(Mutex mutex=new Mutex(false,name)) {
            bool owned=false;
            // Waits up to 20 seconds. An abandoned mutex still hands ownership to this thread, so
            // it counts as acquired.
            try { owned=mutex.WaitOne(20000); }
            catch(AbandonedMutexException) { owned=true; }
            if(!owned) throw new Exception("Another BRARANIX-Parking instance is modifying the activation witness.");
            try {
            string device=MacWitness(folder);
            string machine=MachineGuid();
            if(string.IsNullOrWhiteSpace(machine)) throw new Exception("An administrator must initialize the machine identity witness before BRARANIX-Parking can be activated.");
            // The device id hashes a fixed prefix, the machine GUID and the chosen MAC, so
            // changing either part changes the id.
            string deviceId=Hex("braranix-parking-v1:main:"+machine+":"+device);
            string serverFolder=Path.Combine(folder,"server");
            // There is one proof per product and code pair, named by their hash.
            string proofFile=Path.Combine(serverFolder, Hex(product+":"+code)+".proof");
            LicenseFile w=null;
            if(File.Exists(proofFile)) {
                try { Dictionary<string,object> o=Parse(StrictUtf8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(proofFile),Prot(product+":"+code),DataProtectionScope.CurrentUser)),new[]{"v","payload","last"}); w=new LicenseFile{Version=checked((int)L(o,"v")),envelope=S(o,"payload"),last=L(o,"last")}; }
                catch { throw new Exception("The local original-machine activation proof was tampered with; contact the software vendor."); }
                // If last is T, any clock reading earlier than T − 120 seconds is rejected, as is
                // a last below the fixed floor.
                if(w == null || w.Version != 1 || w.last < 946684800 || Sec(now) < w.last - 120) throw new Exception("The original-machine activation proof was moved or the monotonic clock failed; contact the software vendor.");
            }
            else if (!activate && !legacyActivatedAt.HasValue) throw new Exception("This is not the original activated master BRARANIX-Parking and cannot be reinstalled.");
            if (w==null) {
                // machine_fingerprint hashes the MAC alone, whereas deviceId also includes the
                // machine GUID.
                Dictionary<string,object> request=new Dictionary<string,object>{{"Action","activate"},{"product",product},{"licenseKey",code},{"deviceId",deviceId},{"machine_fingerprint",Hex(Encoding.ASCII.GetBytes(device))}};
                if (legacyActivatedAt.HasValue) request["activatedAt"]=Sec(legacyActivatedAt.Value);
                string body=Verify(J().Serialize(request));
                Dictionary<string,object> response=J().DeserializeObject(body) as Dictionary<string,object>;
                // Status must be the integer 1; a string "1" counts as a rejection.
                if(response == null || !response.ContainsKey("Status") || !(response["Status"] is int) || (int)response["Status"] != 1) throw new Exception("The activation server rejected the machine identity request.");
                if(!response.ContainsKey("payload") || !response.ContainsKey("signature") || !response.ContainsKey("keyId")) throw new Exception("Your original master license is invalid, expired, or forged; contact the software vendor.");
                // Only the three envelope fields are kept, so extra response fields never reach
                // the proof and Verify's exact-key check can pass.
                Dictionary<string,object> e=new Dictionary<string,object>{{"payload",response["payload"]},{"signature",response["signature"]},{"keyId",response["keyId"]}};
                w=new LicenseFile{Version=1,envelope=J().Serialize(e),last=Sec(now)};
            }
            // Runs for stored and fresh envelopes alike, so an expired grace period or a changed
            // device id is caught on every start.
            Grant g=Verify(w.envelope,code,product,deviceId,days,now);
            string macFile = Path.Combine(folder, "machine-mac-witness.bin");
            // The witness is created only after a verified grant, and only if the chosen MAC is
            // still attached, so a failed activation leaves no adapter pinned.
            if(!File.Exists(macFile)) {
                if(!StableMacs().Contains(device)) throw new Exception("Original-machine creation refuses a hardware adapter different from the version-1 derivative.");
                AtomicWrite(macFile,ProtectedData.Protect(StrictUtf8.GetBytes(J().Serialize(new Dictionary<string,object>{{"v",1},{"mac",device}})),Prot("stable-mac-derivative"),DataProtectionScope.CurrentUser));
            }
            // Max stops last from moving backwards when the clock lags within the allowed 120
            // seconds.
            w.last=Math.Max(w.last,Sec(now)); Directory.CreateDirectory(serverFolder);
            AtomicWrite(proofFile,ProtectedData.Protect(StrictUtf8.GetBytes(J().Serialize(new Dictionary<string,object>{{"v",1},{"payload",w.envelope},{"last",w.last}})),Prot(product+":"+code),DataProtectionScope.CurrentUser));
            // The finally below releases the mutex only if this thread acquired it.
            return g;
            } finally { if(owned) mutex.ReleaseMutex(); }
        }
    }
}
