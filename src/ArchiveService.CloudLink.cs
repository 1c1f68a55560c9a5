/*
 * Validates a camera definition and probes it, either over HTTP or by logging in through the
 * NetSDK. It also keeps the cloud connection settings in an encrypted options file, posts JSON to
 * the cloud endpoint with optional HMAC signing, and turns stored backup records plus the newest
 * parking receipts into hashed rows for syncing. Cloud state lives in cloudOptions, which is
 * loaded on first use and read or written under cloudStateGate. HandleCloudAction changes that
 * state, saves it and then makes sure the background sync worker is running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using App.Snapshots;
using Resources;

namespace CameraArchive {
    internal partial class ArchiveService : IDisposable {

        /// <summary>
        /// Builds a DeviceConfig from the request and keeps channel and secret from an existing
        /// camera with the same id. It also keeps that camera's vendor when the request's vendor
        /// value equals Messages.B(), or uses Messages.ct() for a new camera. It then validates and
        /// probes the device, returning success, a message and elapsed milliseconds.
        /// </summary>
        object ProbeCamera(Dictionary<string, object> request) {
            var lookup = new CameraIdMatcher { id = GetString(request, Messages.aZ()) };
            var existing = cameras.Find(lookup.Matches);
            var device = new DeviceConfig {
                reader = GetString(request, Messages.cS()) == Messages.cs() ? Messages.cs() : Messages.cT(),
                vendor = GetString(request, Messages.Bo()) == Messages.B() ? existing == null ? Messages.ct() : existing.vendor : GetString(request, Messages.Bo()),
                ip = GetString(request, Messages.Z()).Trim(),
                username = GetString(request, Messages.cU()).Trim(),
                httpPort = GetInt(request, Messages.aa(), 80),
                sdkPort = GetInt(request, Messages.aB(), 37777),
                channel = existing == null ? 1 : existing.channel,
                secret = existing == null ? Messages.B() : existing.secret
            };
            // Only IPv4 addresses pass, the username must differ from Messages.B(), and both ports
            // must lie in 1..65535, so an httpPort of 0 or 70000 throws before any network use.
            if (!IPAddress.TryParse(device.ip, out var address) || address.AddressFamily != AddressFamily.InterNetwork
                || device.username == Messages.B() || device.httpPort < 1 || device.httpPort > 65535 || device.sdkPort < 1 || device.sdkPort > 65535) throw new Exception(Messages.cu());
            // The secret is re-protected only when the request carries a new one, so editing a
            // camera without retyping its password keeps the stored secret.
            if (GetString(request, Messages.aA()) != Messages.B()) device.secret = ProtectSecret(GetString(request, Messages.aA()));
            // In demo mode the method reports success with 0 ms before any network contact.
            if (demo) return new OperationResult<bool, string, int>(true, Messages.cV(), 0);
            // When IsSameVendor holds, the device is probed over HTTP; every other device goes
            // through an SDK login below.
            if (IsSameVendor(device)) {
                var httpWatch = Stopwatch.StartNew();
                var document = ParseXmlDocument(SendDahuaRequest(device, Messages.cv(), Messages.cW(), null, false));
                // The reply must parse and have the expected root element; anything else is
                // treated as a failed probe.
                if (document.DocumentElement.LocalName != Messages.cw()) throw new Exception(Messages.cX());
                // The return value is discarded; only an exception from this call matters, and it
                // makes the whole check fail.
                GetServerTime(device);
                return new OperationResult<bool, string, long>(true, Messages.cx() + ReadXmlValue(document.DocumentElement, Messages.cY()), httpWatch.ElapsedMilliseconds);
            }
            if (!sdkReady) throw new Exception(Messages.cy());
            // TryEnter does not wait, so if another thread holds the SDK lifecycle gate the check
            // fails at once instead of blocking.
            if (!Monitor.TryEnter(dahuaSdkLifecycleGate)) throw new Exception(Messages.cZ());
            try {
                var sdkWatch = Stopwatch.StartNew();
                var deviceInfo = default(NetSDKCS.NET_DEVICEINFO_Ex);
                var loginId = NetSDKCS.NETClient.LoginWithHighLevelSecurity(device.ip, (ushort)device.sdkPort, device.username, DecryptSecret(device),
                    NetSDKCS.EM_LOGIN_SPAC_CAP_TYPE.TCP, IntPtr.Zero, ref deviceInfo);
                // A zero handle means the login failed; the SDK's last error code is appended to
                // the message.
                if (loginId == IntPtr.Zero) throw new Exception(Messages.cz() + NetSDKCS.NETClient.GetLastError());
                try {
                    // If reading the device time through the session throws, a single ApiClient
                    // call decides the result instead; if that also throws, the exception
                    // propagates after logout and gate release.
                    try {
                        GetDeviceTime(device);
                    } catch {
                        using (var client = new ApiClient(device, DecryptSecret(device))) client.Call(Messages.DA(), null, null);
                    }
                    return new OperationResult<bool, string, long>(true, Messages.Da(), sdkWatch.ElapsedMilliseconds);
                } finally {
                    // Logout runs on every path and inside the gate, so the session is closed
                    // before another thread can enter the SDK lifecycle.
                    NetSDKCS.NETClient.Logout(loginId);
                }
            } finally {
                Monitor.Exit(dahuaSdkLifecycleGate);
            }
        }

        /// <summary>
        /// Returns the configured endpoint, or Messages.DB() while options are not loaded, and
        /// throws IOException for any value other than the two permitted ones, so requests only go
        /// to those addresses.
        /// </summary>
        string CloudEndpoint {
            get {
                var endpoint = cloudOptions == null ? Messages.DB() : cloudOptions.endpoint;
                if (endpoint != Messages.Db() && endpoint != Messages.DB()) throw new IOException(Messages.DC());
                return endpoint;
            }
        }
        string CloudOptionsFile { get { return Path.Combine(dataDir, Messages.Dc()); } }
        string CloudJournalFile { get { return Path.Combine(dataDir, Messages.DD()); } }


        /// <summary>
        /// Reads the encrypted options file, or starts from new defaults when it is absent.
        /// </summary>
        CloudOptions LoadCloudOptions() {
            var options = FileProtection.EncryptedFileExists(CloudOptionsFile) ? CreateSerializer().Deserialize<CloudOptions>(FileProtection.ReadEncryptedFile(CloudOptionsFile)) : new CloudOptions();
            // When the endpoint equals Messages.B(), every connection field and the record,
            // receipt and history lists are reset and written back at once, so the file on disk
            // matches what is returned.
            if (options.endpoint == Messages.B()) {
                options.endpoint = Messages.DB();
                options.tenantId = Messages.B();
                options.deviceKey = Messages.B();
                options.publicUrl = Messages.B();
                options.slug = Messages.B();
                options.usersHash = Messages.B();
                options.settingsHash = Messages.B();
                options.records.Clear();
                options.receipts.Clear();
                options.history.Clear();
                FileProtection.WriteEncryptedFile(CloudOptionsFile, CreateSerializer().Serialize(options));
            }
            if (options.endpoint != Messages.Db() && options.endpoint != Messages.DB()) throw new IOException(Messages.DC());
            return options;
        }

        /// <summary>
        /// Serializes the current cloudOptions to the encrypted options file; callers already
        /// holding cloudStateGate can call it because Monitor locks are re-entrant.
        /// </summary>
        void SaveCloudOptions() {
            lock (cloudStateGate) { FileProtection.WriteEncryptedFile(CloudOptionsFile, CreateSerializer().Serialize(cloudOptions)); }
        }
        /// <summary>
        /// Lowercases the text, replaces pattern matches and trims hyphens, then caps it at 32
        /// characters and trims trailing hyphens again. A 40-character result cut to 32 whose last
        /// kept character is a hyphen ends up 31 long. Results under 3 characters give
        /// Messages.B(); others get the Messages.DE() suffix. Null input uses Messages.bp().
        /// </summary>
        static string ToSlug(string text) {
            var slug = Regex.Replace((text ?? Messages.bp()).ToLowerInvariant(), Messages.Dd(), Messages.aF()).Trim('-');
            if (slug.Length > 32) slug = slug.Substring(0, 32).TrimEnd('-');
            return slug.Length < 3 ? Messages.B() : slug + Messages.DE();
        }
        /// <summary>
        /// Loads options on first use under the lock; waiting is true whenever a cloud journal is
        /// pending.
        /// </summary>
        object BuildCloudStatus() {
            lock (cloudStateGate) {
                if (cloudOptions == null) cloudOptions = LoadCloudOptions();
                return new {
                    cloudOptions.enabled, cloudOptions.onlineState, cloudOptions.onlineExpires, cloudOptions.publicUrl,
                    cloudOptions.slug, cloudOptions.lastContact, cloudOptions.lastError, waiting = cloudJournal != null,
                    registrar = LoadLogoSettings().name, registrarBlueprint = ToSlug(LoadLogoSettings().name), accounts = accounts.GetCloudUsers(), endpoint = CloudEndpoint
                };
            }
        }

        /// <summary>
        /// Handles three actions: status, setting online users, and switching the connection by
        /// mode. Any other action, or a mode outside the two accepted values, throws.
        /// </summary>
        object HandleCloudAction(string action, Dictionary<string, object> request, string license) {
            if (action == Messages.De()) return BuildCloudStatus();
            if (action == Messages.DF()) {
                // The request value is serialized and deserialized to coerce it into a string
                // array; a missing key gives an empty array.
                accounts.SetOnlineUsers(CreateSerializer().Deserialize<string[]>(CreateSerializer().Serialize(request.ContainsKey(Messages.Df()) ? request[Messages.Df()] : new string[0])));
                return BuildCloudStatus();
            }
            if (action != Messages.DG()) throw new Exception(Messages.Dg());
            var mode = GetString(request, Messages.DH());
            if (mode != Messages.Bl() && mode != Messages.Dh()) throw new Exception(Messages.DI());
            lock (cloudStateGate) {
                if (cloudOptions == null) cloudOptions = LoadCloudOptions();
                // The device id is created once and saved with the next write, so later requests
                // keep the same id.
                if (cloudOptions.deviceId == Messages.B()) cloudOptions.deviceId = KeyDerivation.CreateRandomToken();
                if (mode == Messages.Bl()) {
                    // Metadata is fetched only when enabling. An ApiException disables the
                    // connection, records its message, maps its code to an online state, saves and
                    // rethrows. Other exception types propagate without saving.
                    try { RefreshCloudMetadata(license); }
                    catch (ApiException error) {
                        cloudOptions.enabled = false;
                        cloudOptions.lastError = error.Message;
                        cloudOptions.onlineState = error.Code == Messages.Di() ? Messages.Dk() : error.Code == Messages.DJ() ? Messages.DK() : Messages.Dj();
                        SaveCloudOptions();
                        throw;
                    }
                }
                // Disabling also clears the stored license and any previous error.
                cloudOptions.enabled = mode == Messages.Bl(); cloudOptions.license = cloudOptions.enabled ? license : Messages.B(); cloudOptions.lastError = Messages.B();
                SaveCloudOptions();
            }
            // Runs for both modes; StartCloudWorker returns at once when a worker already exists.
            StartCloudWorker();
            return BuildCloudStatus();
        }

        /// <summary>
        /// Starts RunCloudSyncLoop on the thread pool with a fresh cancellation source, but only
        /// when no worker task is recorded.
        /// </summary>
        void StartCloudWorker() {
            if (cloudWorker != null) return;
            cloudStop = new CancellationTokenSource();
            cloudWorker = Task.Run(new Action(RunCloudSyncLoop));
        }

        Dictionary<string, object> PostCloudRequest(Dictionary<string, object> payload, bool signed) {
            // Adds TLS 1.2 to the process-wide enabled protocols without removing others.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            var body = CreateSerializer().Serialize(payload);
            var request = (HttpWebRequest)WebRequest.Create(CloudEndpoint);
            request.Method = Messages.DL(); request.ContentType = Messages.aw(); request.Timeout = 30000; request.ReadWriteTimeout = 30000; request.AllowAutoRedirect = false;
            if (signed) {
                // The tenant id is put into the payload, mutating the caller's dictionary, and the
                // body is re-serialized so the signature covers the exact bytes sent.
                payload[Messages.Dl()] = cloudOptions.tenantId; body = CreateSerializer().Serialize(payload);
                // Whole seconds since the Unix epoch, as decimal text.
                var timestamp = ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds).ToString();
                var nonce = KeyDerivation.CreateRandomToken();
                // The device key is read as hex pairs, so "0a1f" becomes bytes 0x0A and 0x1F; an
                // odd trailing character is ignored.
                var key = Enumerable.Range(0, cloudOptions.deviceKey.Length / 2).Select(index => Convert.ToByte(cloudOptions.deviceKey.Substring(index * 2, 2), 16)).ToArray();
                using (var hmac = new HMACSHA256(key)) {
                    // Signs timestamp, nonce and body joined by Messages.P(). BitConverter gives
                    // separated uppercase hex, which the Replace and lowercasing turn into the
                    // signature text.
                    var signature = BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(timestamp + Messages.P() + nonce + Messages.P() + body))).Replace(Messages.aF(), Messages.B()).ToLowerInvariant();
                    request.Headers[Messages.DM()] = timestamp; request.Headers[Messages.Dm()] = nonce; request.Headers[Messages.DN()] = Messages.Dn() + signature;
                }
            }
            var bytes = Encoding.UTF8.GetBytes(body);
            request.ContentLength = bytes.Length;
            try {
                using (var requestStream = request.GetRequestStream()) requestStream.Write(bytes, 0, bytes.Length);
                using (var response = request.GetResponse())
                using (var responseStream = response.GetResponseStream())
                using (var buffer = new MemoryStream()) {
                    // Reads in 8 KB chunks and aborts once the total would pass 4,194,304 bytes;
                    // exactly 4 MiB is accepted, one byte more throws.
                    var chunk = new byte[8192]; int read;
                    while ((read = responseStream.Read(chunk, 0, chunk.Length)) > 0) {
                        if (buffer.Length + read > 4194304L) throw new IOException(Messages.DO());
                        buffer.Write(chunk, 0, read);
                    }
                    return CreateSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(buffer.ToArray()));
                }
            } catch (WebException failure) {
                using (var errorResponse = failure.Response) {
                    if (errorResponse != null) using (var errorStream = errorResponse.GetResponseStream())
                    using (var reader = new StreamReader(errorStream)) {
                        var text = reader.ReadToEnd();
                        try {
                            var error = CreateSerializer().Deserialize<Dictionary<string, object>>(text);
                            var code = GetString(error, Messages.Do());
                            if (new[] { Messages.Di(), Messages.DP(), Messages.DJ(), Messages.Dp() }.Contains(code)) throw new ApiException(GetString(error, Messages.DQ()), code);
                            throw new IOException(GetString(error, Messages.DQ()));
                        } catch (ArgumentException) { }
                    }
                }
                throw new IOException(Messages.Dq() + failure.Status);
            }
        }

        /// <summary>
        /// Anything that is not a string-keyed dictionary, null included, becomes an empty one, so
        /// callers test keys instead of failing on a cast.
        /// </summary>
        static Dictionary<string, object> AsDictionary(object value) { return value as Dictionary<string, object> ?? new Dictionary<string, object>(); }

        /// <summary>
        /// The row id hashes camera id, list and vehicle id, so one vehicle on one camera list
        /// always maps to the same id. Price stays null without a receipt, and currency falls back
        /// to Messages.b() when missing.
        /// </summary>
        object BuildReceiptRecord(DeviceConfig camera, VehicleRecord vehicle, LocationResolver resolver, ParkingEvent receipt = null, bool sample = false) {
            var record = new Dictionary<string, object> {
                { Messages.aZ(), KeyDerivation.HashToken(camera.id + Messages.ai() + vehicle.list + Messages.ai() + vehicle.id) }, { Messages.DR(), camera.id }, { Messages.BA(), camera.name },
                { Messages.Dr(), camera.location }, { Messages.DS(), vehicle.id }, { Messages.Bj(), vehicle.plate }, { Messages.Ds(), vehicle.name },
                { Messages.DT(), vehicle.phone }, { Messages.Dt(), resolver.ResolveName(vehicle.registrationLocation) ?? Messages.B() }, { Messages.cc(), vehicle.list },
                { Messages.bs(), vehicle.start }, { Messages.bT(), vehicle.end }, { Messages.DU(), vehicle.registeredAt ?? Messages.B() }, { Messages.Du(), sample },
                { Messages.A(), receipt == null ? null : receipt.price },
                { Messages.a(), receipt == null || receipt.currency == Messages.B() ? Messages.b() : receipt.currency }
            };
            // The content hash is taken over a key-sorted copy, so insertion order does not change
            // it, and it is added afterwards so it does not hash itself.
            record[Messages.DV()] = KeyDerivation.HashToken(CreateSerializer().Serialize(new SortedDictionary<string, object>(record)));
            return record;
        }
        /// <summary>
        /// Builds one row per stored vehicle for every camera listed in the backup index, pairing
        /// each with a receipt from the given map or, by default, the latest history receipts.
        /// </summary>
        List<object> BuildReceiptRecords(Dictionary<string, ParkingEvent> receipts = null) {
            var rows = new List<object>();
            var resolver = new LocationResolver(LoadFolders(), null);
            var index = BuildReceiptIndex((receipts ?? LoadLatestReceipts()).Values); var state = LoadBackupIndex();
            // A camera whose backup file is missing is skipped without error.
            foreach (var camera in cameras) if (state.entries.ContainsKey(camera.id)) try {
                foreach (var stored in LoadBackupFile(camera.id).records) {
                    var vehicle = new VehicleRecord { id = stored.id, plate = stored.plate, name = stored.name, phone = stored.phone,
                        list = stored.list, start = stored.start, end = stored.end, registrationLocation = stored.location, registeredAt = stored.registeredAt };
                    // Receipts are matched by camera, list and plate, not vehicle id; when none
                    // matches, the row carries no price.
                    index.current.TryGetValue(BuildCacheKey(camera.id, vehicle.list, vehicle.plate), out var receipt);
                    rows.Add(BuildReceiptRecord(camera, vehicle, resolver, receipt, IsSampleRecord(stored)));
                }
            } catch (FileNotFoundException) {}
            return rows;
        }
        Dictionary<string, ParkingEvent> LoadLatestReceipts() {
            var latest = new Dictionary<string, ParkingEvent>();
            // History files are read in ordinal order of their key and later entries overwrite
            // earlier ones with the same id, so the last entry wins; each is cloned before being
            // stored.
            if (Directory.Exists(HistoryFolder)) foreach (var file in Directory.GetFiles(HistoryFolder, Messages.N()).OrderBy(GetFileNameOnly, StringComparer.Ordinal))
                foreach (var entry in LoadHistoryFileEvents(file)) latest[entry.id] = entry.Clone();
            return latest;
        }
        void RefreshCloudMetadata(string license) {
            // Sent unsigned, since the tenant id and device key come from this response.
            var response = PostCloudRequest(new Dictionary<string, object> { { Messages.Dv(), Messages.DW() }, { Messages.Dw(), license }, { Messages.DX(), cloudOptions.deviceId } }, false);
            var site = AsDictionary(response[Messages.Dx()]);
            // The site flag must be exactly boolean true; a missing or other value throws an
            // ApiException with code Messages.DP().
            if (!site.ContainsKey(Messages.DY()) || !object.Equals(site[Messages.DY()], true)) throw new ApiException(Messages.Dy(), Messages.DP());
            cloudOptions.tenantId = GetString(response, Messages.Dl());
            cloudOptions.deviceKey = GetString(response, Messages.DZ());
            cloudOptions.publicUrl = GetString(site, Messages.Dz());
            cloudOptions.slug = GetString(site, Messages.dA());
            cloudOptions.onlineState = GetString(site, Messages.da());
            cloudOptions.onlineExpires = GetString(site, Messages.dB());
            // Schedules the next metadata refresh five minutes later.
            cloudMetadataNext = DateTime.UtcNow.AddMinutes(5);
        }
        /// <summary>
        /// cloudCycleGate makes sync cycles run one at a time.
        /// </summary>
        void RunCloudCycle() { lock (cloudCycleGate) SynchronizeCloud(); }
    }
}
