/*
 * Unpacks a gzip archive of native libraries into a per-user folder, loads the main library,
 * registers three folders with it and initializes it. All entry points serialize on `gate`, which
 * also guards the module handles, the `ready` flag and the preview session table. `FetchText` logs
 * in for every call, sends one request through caller-allocated buffers and always logs out again.
 * `GetPreviewImage` keeps up to eight logins keyed by a hash of the connection details and tries
 * the device snapshot export first. If that fails it decodes a live stream through a second player
 * library, and a five-second timer releases sessions idle for thirty seconds. `Shutdown` stops the
 * timer, releases the sessions and clears `ready`.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Messages = Resources.Messages;

namespace CameraArchive
{
    internal static class NativeBridge
    {
        private const string Version = "6.1.11.40";
        /// <summary>
        /// Handle of the main native library, set by `Initialize` and read by `GetExport` for every
        /// export lookup.
        /// </summary>
        private static nint module;
        /// <summary>
        /// True only after `Initialize` has finished every step. `Shutdown` clears it after the
        /// cleanup export runs, so a later `Initialize` repeats extraction, loading and path
        /// registration.
        /// </summary>
        private static bool ready;
        /// <summary>
        /// Loaded the first time a snapshot falls back to stream decoding and never reset, so later
        /// fallbacks reuse it.
        /// </summary>
        private static nint playerModule;
        /// <summary>
        /// Created together with the first preview session and disposed by `Shutdown`.
        /// </summary>
        private static Timer previewExpiry;
        /// <summary>
        /// Single lock for all native calls and shared state. `Monitor` is reentrant, so
        /// `FetchText` and `GetPreviewImage` can call `Initialize` and `ExpireSessions` while
        /// already holding it.
        /// </summary>
        private static readonly object gate = new object();
        /// <summary>
        /// Keyed by `GetSessionKey`, so callers with identical host, port, credentials and channel
        /// share one login.
        /// </summary>
        private static readonly Dictionary<string, PreviewSession> previewSessions = new Dictionary<string, PreviewSession>();

        [DllImport("kernel32", EntryPoint = "LoadLibraryEx", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern nint LoadLibraryEx(string fileName, nint reserved, uint flags);

        [DllImport("kernel32", EntryPoint = "GetProcAddress", CharSet = CharSet.Ansi)]
        private static extern nint GetProcAddress(nint moduleHandle, string procName);

        /// <summary>
        /// Looks the export up by name on every call rather than caching it. A missing export
        /// throws with the name appended to the message.
        /// </summary>
        private static T GetExport<T>(string name) where T : class
        {
            nint address = GetProcAddress(module, name);
            if (address == IntPtr.Zero)
            {
                throw new Exception(Messages.oO() + name);
            }

            return Marshal.GetDelegateForFunctionPointer(address, typeof(T)) as T;
        }

        /// <summary>
        /// Archive layout after gzip: Int32 entry count (1 to 100), then per entry an Int32 name
        /// length (1 to 256), the UTF-8 relative name, an Int32 content length (1 to 83886080,
        /// which is 80 MiB), a 32-byte SHA-256 and the content. Returns the folder, which
        /// `Initialize` and the player load both use as the base for library paths.
        /// </summary>
        internal static string ExtractNativeFiles()
        {
            lock (gate)
            {
                // Three folder segments under LocalApplicationData, taken from `Messages`.
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Messages.T(), Messages.oo(), Messages.oP());
                Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream(Messages.op());
                if (source == null)
                {
                    // Only when the embedded resource is absent is a file path read from the
                    // environment variable named by `Messages.oQ()`. If that variable is also
                    // unset, the method throws.
                    string overridePath = Environment.GetEnvironmentVariable(Messages.oQ());
                    if (overridePath == null)
                    {
                        throw new Exception(Messages.oq());
                    }

                    source = File.OpenRead(overridePath);
                }

                // `owned` makes sure the source stream is disposed even if constructing the
                // `GZipStream` throws.
                using (Stream owned = source)
                using (GZipStream gzip = new GZipStream(source, CompressionMode.Decompress))
                using (BinaryReader reader = new BinaryReader(gzip))
                {
                    int count = reader.ReadInt32();
                    // Any count outside 1 to 100 aborts before anything is created on disk.
                    if (count < 1 || count > 100)
                    {
                        throw new Exception(Messages.oR());
                    }

                    Directory.CreateDirectory(folder);
                    for (int index = 0; index < count; index++)
                    {
                        int nameLength = reader.ReadInt32();
                        if (nameLength < 1 || nameLength > 256)
                        {
                            throw new Exception(Messages.@or());
                        }

                        string relative = Encoding.UTF8.GetString(reader.ReadBytes(nameLength));
                        // Forward slashes are turned into the platform separator, and
                        // `GetFullPath` resolves any ".." segments so the check below sees the
                        // real location.
                        string target = Path.GetFullPath(Path.Combine(folder, relative.Replace('/', Path.DirectorySeparatorChar)));
                        // Appending the separator to the prefix rejects the folder itself and any
                        // sibling whose name merely begins with the folder name. The name must
                        // also end with the `Messages.oS()` suffix, compared case-insensitively.
                        if (!target.StartsWith(Path.GetFullPath(folder) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !target.EndsWith(Messages.oS(), StringComparison.OrdinalIgnoreCase))
                        {
                            throw new Exception(Messages.os());
                        }

                        int length = reader.ReadInt32();
                        if (length < 1 || length > 83886080)
                        {
                            throw new Exception(Messages.oT());
                        }

                        // The hash precedes the content in the stream, so it must be read first.
                        byte[] expectedHash = reader.ReadBytes(32);
                        byte[] content = reader.ReadBytes(length);
                        using (SHA256 sha = SHA256.Create())
                        {
                            // `ReadBytes` returns fewer bytes at the end of the stream, so the
                            // length comparison catches a truncated archive. Content is hashed
                            // before anything is written.
                            if (content.Length != length || !sha.ComputeHash(content).SequenceEqual(expectedHash))
                            {
                                throw new Exception(Messages.ot());
                            }

                            // An existing file whose hash already matches is left untouched, so a
                            // second run with the same archive writes nothing.
                            bool upToDate = false;
                            if (File.Exists(target))
                            {
                                using (FileStream existing = File.OpenRead(target))
                                {
                                    upToDate = sha.ComputeHash(existing).SequenceEqual(expectedHash);
                                }
                            }

                            if (!upToDate)
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(target));
                                // Content goes to a temporary sibling first and is then swapped
                                // in. `File.Replace` needs an existing destination, hence `Move`
                                // when there is none.
                                string temp = target + Messages.oU();
                                File.WriteAllBytes(temp, content);
                                if (File.Exists(target))
                                {
                                    File.Replace(temp, target, null);
                                }
                                else
                                {
                                    File.Move(temp, target);
                                }
                            }
                        }
                    }
                }

                return folder;
            }
        }

        /// <summary>
        /// Does nothing once `ready` is set. `ready` is assigned only at the end, so a throw
        /// anywhere leaves it false and the next call repeats every step, including another
        /// `LoadLibraryEx`.
        /// </summary>
        internal static void Initialize()
        {
            lock (gate)
            {
                if (ready)
                {
                    return;
                }

                string folder = ExtractNativeFiles();
                // The flag value is passed to `LoadLibraryEx` as is. A zero handle throws with the
                // Win32 error code in the message.
                module = LoadLibraryEx(Path.Combine(folder, Messages.ou()), IntPtr.Zero, 4352u);
                if (module == IntPtr.Zero)
                {
                    throw new Exception(Messages.oV() + Marshal.GetLastWin32Error() + Messages.ov());
                }

                RegisterPathDelegate registerPath = GetExport<RegisterPathDelegate>(Messages.oW());
                // Each pair couples a numeric key for the register export with a folder: the
                // extraction folder and two subfolders named by `Messages`.
                var paths = new[]
                {
                    Tuple.Create(2u, folder),
                    Tuple.Create(3u, Path.Combine(folder, Messages.ow())),
                    Tuple.Create(4u, Path.Combine(folder, Messages.oX()))
                };

                foreach (var entry in paths)
                {
                    // The 384-byte buffer is zeroed first. The 256-byte limit on the text leaves
                    // at least 128 trailing zero bytes to end the string, for example a 40-byte
                    // path leaves 344.
                    nint buffer = Marshal.AllocHGlobal(384);
                    try
                    {
                        Marshal.Copy(new byte[384], 0, buffer, 384);
                        // The `Messages.ox()` suffix is appended before encoding, so the length
                        // check counts it.
                        byte[] bytes = Encoding.UTF8.GetBytes(entry.Item2 + Messages.ox());
                        if (bytes.Length > 256)
                        {
                            throw new Exception(Messages.oY());
                        }

                        Marshal.Copy(bytes, 0, buffer, bytes.Length);
                        if (!registerPath(entry.Item1, buffer))
                        {
                            throw new Exception(Messages.oy());
                        }
                    }
                    finally
                    {
                        // Freed on every iteration, including when registration throws.
                        Marshal.FreeHGlobal(buffer);
                    }
                }

                // The init export runs only after all three paths are registered.
                if (!GetExport<InitDelegate>(Messages.oZ()).Invoke())
                {
                    throw new Exception(Messages.oz());
                }

                ready = true;
            }
        }

        /// <summary>
        /// Logs in fresh on every call and never reuses preview sessions. Returns the response
        /// text, or the status text when the response is empty. `finally` logs out only if login
        /// succeeded and frees every buffer that was allocated.
        /// </summary>
        internal static string FetchText(string host, ushort port, string user, string password, string path, string query, string body)
        {
            lock (gate)
            {
                Initialize();
                nint deviceInfo = Marshal.AllocHGlobal(512);
                // -1 and zero pointers mark "not acquired", so `finally` skips anything an earlier
                // throw never reached.
                int login = -1;
                nint url = IntPtr.Zero;
                nint content = IntPtr.Zero;
                nint response = IntPtr.Zero;
                nint status = IntPtr.Zero;
                try
                {
                    // The 512-byte device info block is zeroed before the login export fills it.
                    Marshal.Copy(new byte[512], 0, deviceInfo, 512);
                    login = GetExport<OpenSessionDelegate>(Messages.PA()).Invoke(host, port, user, password, deviceInfo);
                    if (login < 0)
                    {
                        throw new Exception(Messages.Pa() + GetExport<LastErrorDelegate>(Messages.PB()).Invoke() + Messages.Pb());
                    }

                    // Path and query are joined with `Messages.bp()` between them.
                    byte[] urlBytes = Encoding.UTF8.GetBytes(path + Messages.bp() + query);
                    // A null body is replaced by `Messages.B()`.
                    byte[] bodyBytes = Encoding.UTF8.GetBytes(body ?? Messages.B());
                    url = Marshal.AllocHGlobal(urlBytes.Length + 1);
                    Marshal.Copy(urlBytes, 0, url, urlBytes.Length);
                    // An explicit zero terminator is written after the text, while `urlSize`
                    // excludes it: N text bytes go into an N+1 byte allocation.
                    Marshal.WriteByte(url, urlBytes.Length, 0);
                    // `Math.Max` keeps the pointer valid for an empty body, while `bodySize` still
                    // reports 0.
                    content = Marshal.AllocHGlobal(Math.Max(1, bodyBytes.Length));
                    if (bodyBytes.Length > 0)
                    {
                        Marshal.Copy(bodyBytes, 0, content, bodyBytes.Length);
                    }

                    // 8388608 bytes is 8 MiB for the response and 8192 bytes for the status, which
                    // is zeroed so unwritten status bytes read back as zeros.
                    response = Marshal.AllocHGlobal(8388608);
                    status = Marshal.AllocHGlobal(8192);
                    Marshal.Copy(new byte[8192], 0, status, 8192);
                    // Fields not set here (`forceEncrypt`, `multipart`, `mime`, `password`) stay
                    // zero. `size` carries the marshalled struct size.
                    RequestOptions options = new RequestOptions
                    {
                        size = (uint)Marshal.SizeOf(typeof(RequestOptions)),
                        url = url,
                        urlSize = (uint)urlBytes.Length,
                        body = content,
                        bodySize = (uint)bodyBytes.Length,
                        receiveTimeout = 30000,
                        sendTimeout = 10000,
                        tail = new byte[16]
                    };
                    ResponseBuffer result = new ResponseBuffer
                    {
                        size = (uint)Marshal.SizeOf(typeof(ResponseBuffer)),
                        buffer = response,
                        bufferSize = 8388608,
                        status = status,
                        statusSize = 8192,
                        tail = new byte[23]
                    };
                    bool succeeded = GetExport<RequestDelegate>(Messages.PC()).Invoke(login, ref options, ref result);
                    if (!succeeded)
                    {
                        throw new Exception(Messages.Pc() + GetExport<LastErrorDelegate>(Messages.PB()).Invoke() + Messages.PD());
                    }

                    // A reported length above the 8 MiB buffer is rejected before copying, so
                    // `Marshal.Copy` never reads past the allocation.
                    if (result.returned > 8388608)
                    {
                        throw new Exception(Messages.Pd());
                    }

                    // An empty response falls back to the whole status buffer, with trailing zeros
                    // trimmed after decoding.
                    if (result.returned == 0)
                    {
                        byte[] statusBytes = new byte[8192];
                        Marshal.Copy(status, statusBytes, 0, statusBytes.Length);
                        return Encoding.UTF8.GetString(statusBytes).TrimEnd('\0');
                    }

                    byte[] data = new byte[result.returned];
                    Marshal.Copy(response, data, 0, data.Length);
                    return Encoding.UTF8.GetString(data).TrimEnd('\0');
                }
                finally
                {
                    if (login >= 0)
                    {
                        GetExport<CloseDelegate>(Messages.PE()).Invoke(login);
                    }

                    nint[] buffers = new nint[] { deviceInfo, url, content, response, status };
                    for (int index = 0; index < buffers.Length; index++)
                    {
                        nint buffer = buffers[index];
                        if (buffer != IntPtr.Zero)
                        {
                            Marshal.FreeHGlobal(buffer);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same as `GetExport`, but resolves against the player library, so it needs `playerModule`
        /// to be loaded.
        /// </summary>
        private static T GetPlayerExport<T>(string name) where T : class
        {
            nint address = GetProcAddress(playerModule, name);
            if (address == IntPtr.Zero)
            {
                throw new Exception(Messages.Pe() + name);
            }

            return Marshal.GetDelegateForFunctionPointer(address, typeof(T)) as T;
        }

        /// <summary>
        /// The key is the Base64 of a SHA-256 over host, port, user, password and channel joined by
        /// `Messages.ox()`. It is always 44 characters and holds none of the fields as plain text.
        /// </summary>
        private static string GetSessionKey(string host, ushort port, string user, string password, int channel)
        {
            string key;
            using (SHA256 sha = SHA256.Create())
            {
                key = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(host + Messages.ox() + port + Messages.ox() + user + Messages.ox() + password + Messages.ox() + channel)));
            }

            return key;
        }

        /// <summary>
        /// Caller must hold `gate`. Returns true when the key is absent or fully released. Returns
        /// false when the decoder refuses to close; the session then stays in the table, marked
        /// retired. Errors from the logout export are swallowed.
        /// </summary>
        private static bool ReleaseSession(string key)
        {
            PreviewSession session;
            if (!previewSessions.TryGetValue(key, out session))
            {
                return true;
            }

            // `retired` is set before closing, so a session whose decoder fails to close is picked
            // up again by `ExpireSessions` or `GetPreviewImage`.
            session.retired = true;
            if (session.decoder != null && !session.decoder.Close())
            {
                return false;
            }

            previewSessions.Remove(key);
            try
            {
                GetExport<CloseDelegate>(Messages.PE()).Invoke(session.login);
            }
            catch
            {
            }

            return true;
        }

        /// <summary>
        /// Runs on the timer every five seconds and at the start of each `GetPreviewImage`.
        /// `TryEnter` makes a timer tick skip instead of blocking while the lock is busy, and the
        /// keys are copied with `ToArray` because `ReleaseSession` removes entries.
        /// </summary>
        private static void ExpireSessions()
        {
            if (!Monitor.TryEnter(gate))
            {
                return;
            }

            try
            {
                // Example: a session last used at 12:00:00 and checked at 12:00:31 is idle for
                // more than 30 seconds and is released. Retired sessions are released regardless
                // of age.
                foreach (string key in previewSessions.Where(entry => entry.Value.retired || DateTime.UtcNow - entry.Value.used > TimeSpan.FromSeconds(30)).Select(entry => entry.Key).ToArray())
                {
                    ReleaseSession(key);
                }
            }
            catch
            {
            }
            finally
            {
                Monitor.Exit(gate);
            }
        }

        /// <summary>
        /// Throws at once if `gate` is busy instead of waiting. Reuses or opens a login, reads from
        /// an existing decoder if there is one, otherwise tries the snapshot export and then falls
        /// back to stream decoding. Returns JPEG bytes. Any exception inside the try releases the
        /// session, so the next call logs in again.
        /// </summary>
        internal static byte[] GetPreviewImage(string host, ushort port, string user, string password, int channel)
        {
            if (!Monitor.TryEnter(gate))
            {
                throw new InvalidOperationException(Messages.Fw());
            }

            string key = GetSessionKey(host, port, user, password, channel);
            nint frame = IntPtr.Zero;
            try
            {
                Initialize();
                ExpireSessions();
                PreviewSession session;
                // A retired session left over from a failed close gets one more release attempt.
                // If it still refuses, the call fails rather than reusing it.
                if (previewSessions.TryGetValue(key, out session) && session.retired && !ReleaseSession(key))
                {
                    throw new InvalidOperationException(Messages.PF());
                }

                if (!previewSessions.TryGetValue(key, out session))
                {
                    // At most eight sessions are kept; the least recently used is released first.
                    // Example: with eight stored and a new key, the earliest `used` entry goes,
                    // the count drops to seven, and the new login is added.
                    while (previewSessions.Count >= 8)
                    {
                        if (!ReleaseSession(previewSessions.OrderBy(entry => entry.Value.used).First().Key))
                        {
                            throw new InvalidOperationException(Messages.PF());
                        }
                    }

                    nint deviceInfo = Marshal.AllocHGlobal(512);
                    int login = -1;
                    try
                    {
                        Marshal.Copy(new byte[512], 0, deviceInfo, 512);
                        login = GetExport<OpenSessionDelegate>(Messages.PA()).Invoke(host, port, user, password, deviceInfo);
                        if (login < 0)
                        {
                            throw new Exception(Messages.Pa() + GetExport<LastErrorDelegate>(Messages.PB()).Invoke() + Messages.ov());
                        }
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(deviceInfo);
                    }

                    session = new PreviewSession { login = login, used = DateTime.UtcNow };
                    previewSessions.Add(key, session);
                    if (previewExpiry == null)
                    {
                        // Created once with a 5000 ms due time and period. The callback runs on a
                        // thread-pool thread.
                        previewExpiry = new Timer(state => ExpireSessions(), null, 5000, 5000);
                    }
                }

                // One 16 MiB buffer serves both snapshot and stream paths and is freed in
                // `finally`.
                frame = Marshal.AllocHGlobal(16777216);
                // Once a decoder is attached, the snapshot export is skipped and frames come from
                // the stream within 1000 ms.
                if (session.decoder != null)
                {
                    byte[] decoded = session.decoder.ReadFrame(frame, 16777216, 1000);
                    session.used = DateTime.UtcNow;
                    return decoded;
                }

                FrameOptions options = new FrameOptions
                {
                    size = 255,
                    quality = 2
                };
                Stopwatch watch = Stopwatch.StartNew();
                uint returned = 0;
                // At most three attempts. A false return breaks straight to the fallback, and a
                // frame is accepted only if it is 128 bytes to 16 MiB and starts with the JPEG
                // marker 0xFF 0xD8. Between attempts the loop sleeps 100 ms, then 200 ms, and
                // stops early once 1000 ms have elapsed.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    if (!GetExport<FetchFrameDelegate>(Messages.Pf()).Invoke(session.login, channel, ref options, frame, 16777216, out returned))
                    {
                        break;
                    }

                    if (returned >= 128 && returned <= 16777216)
                    {
                        byte[] image = new byte[returned];
                        Marshal.Copy(frame, image, 0, image.Length);
                        if (image[0] == 255 && image[1] == 216)
                        {
                            session.used = DateTime.UtcNow;
                            return image;
                        }
                    }

                    if (attempt == 2 || watch.ElapsedMilliseconds >= 1000)
                    {
                        break;
                    }

                    Thread.Sleep(100 * (attempt + 1));
                }

                // `ExtractNativeFiles` runs again only to get the folder; files with matching
                // hashes are not rewritten.
                if (playerModule == IntPtr.Zero)
                {
                    playerModule = LoadLibraryEx(Path.Combine(ExtractNativeFiles(), Messages.PG()), IntPtr.Zero, 4352u);
                    if (playerModule == IntPtr.Zero)
                    {
                        throw new Exception(Messages.Pg() + Marshal.GetLastWin32Error() + Messages.ov());
                    }
                }

                Exception lastError = null;
                // Stream type 1 is tried before 0. On success the decoder stays on the session for
                // later calls, and the first frame may take up to 3500 ms.
                foreach (uint streamType in new uint[] { 1u, 0u })
                {
                    StreamDecoder decoder = new StreamDecoder();
                    try
                    {
                        decoder.OpenStream(session.login, channel, streamType);
                        byte[] decoded = decoder.ReadFrame(frame, 16777216, 3500);
                        session.decoder = decoder;
                        session.used = DateTime.UtcNow;
                        return decoded;
                    }
                    catch (Exception error)
                    {
                        lastError = error;
                        // A decoder that refuses to close is attached to the session, so the
                        // release in the catch below retries closing it.
                        if (!decoder.Close())
                        {
                            session.decoder = decoder;
                            throw new InvalidOperationException(Messages.PF());
                        }
                    }
                }

                // Only the error from the last stream type is rethrown.
                throw lastError;
            }
            catch
            {
                ReleaseSession(key);
                throw;
            }
            finally
            {
                if (frame != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(frame);
                }

                // Releases the lock taken by `TryEnter` at the top.
                Monitor.Exit(gate);
            }
        }

        /// <summary>
        /// While `gate` is held, a timer callback that is already running fails its `TryEnter` and
        /// returns. The cleanup export runs only when every session was released; otherwise `ready`
        /// stays true.
        /// </summary>
        internal static void Shutdown()
        {
            lock (gate)
            {
                if (previewExpiry != null)
                {
                    previewExpiry.Dispose();
                    previewExpiry = null;
                }

                foreach (string key in previewSessions.Keys.ToArray())
                {
                    ReleaseSession(key);
                }

                if (previewSessions.Count == 0 && ready)
                {
                    GetExport<InitDelegate>(Messages.PH()).Invoke();
                    ready = false;
                }
            }
        }

        /// <summary>
        /// Wraps one stream subscription and one player port. `OnStreamData` can run alongside
        /// `ReadFrame` and `Close`, so all port state is guarded by `sync`. A header (data type 1)
        /// opens and configures the port, payload (type 2) is fed into it, and `ReadFrame` polls it
        /// for a JPEG frame.
        /// </summary>
        private sealed class StreamDecoder
        {
            private readonly object sync = new object();
            /// <summary>
            /// Resolved once at construction, which needs `playerModule` loaded; `GetPreviewImage`
            /// loads it before creating a decoder.
            /// </summary>
            private readonly FeedDelegate feed = GetPlayerExport<FeedDelegate>(Messages.UE());
            /// <summary>
            /// -1 means no subscription is open.
            /// </summary>
            internal int handle = -1;
            /// <summary>
            /// -1 means no player port is open.
            /// </summary>
            private int port = -1;
            private bool opened;
            private bool closing;
            /// <summary>
            /// Time of the last successful feed. `ReadFrame` ignores the port once this is five
            /// seconds old.
            /// </summary>
            private DateTime received;
            /// <summary>
            /// Holds the delegate passed to native code so the garbage collector cannot reclaim it
            /// while the subscription exists.
            /// </summary>
            private FrameCallback callback;

            /// <summary>
            /// Exceptions are swallowed so none propagate into the native caller. After `closing`
            /// is set, every call returns immediately.
            /// </summary>
            private void OnStreamData(int streamHandle, uint dataType, nint buffer, uint size, nint user)
            {
                try
                {
                    lock (sync)
                    {
                        if (closing)
                        {
                            return;
                        }

                        if (dataType == 1u && port < 0)
                        {
                            // `||` short-circuits, so each setup export runs only if the previous
                            // one succeeded. The header's buffer and size are passed along with a
                            // 2097152-byte (2 MiB) value.
                            if (!GetPlayerExport<OpenPortDelegate>(Messages.tY()).Invoke(ref port) || !GetPlayerExport<ConfigureDelegate>(Messages.ty()).Invoke(port, 0u) || !GetPlayerExport<SetBufferDelegate>(Messages.tZ()).Invoke(port, buffer, size, 2097152u) || !GetPlayerExport<AttachDelegate>(Messages.tz()).Invoke(port, IntPtr.Zero))
                            {
                                return;
                            }

                            opened = true;
                        }
                        else if (dataType == 2u && opened && feed.Invoke(port, buffer, size))
                        {
                            received = DateTime.UtcNow;
                        }
                    }
                }
                catch
                {
                }
            }

            /// <summary>
            /// Fills a zeroed 288-byte settings block with the channel at offset 0, the stream type
            /// at 4, and 1 at offsets 24 and 68. A negative handle throws with the last error code
            /// in the message.
            /// </summary>
            internal void OpenStream(int login, int channel, uint streamType)
            {
                nint settings = Marshal.AllocHGlobal(288);
                try
                {
                    Marshal.Copy(new byte[288], 0, settings, 288);
                    Marshal.WriteInt32(settings, 0, channel);
                    Marshal.WriteInt32(settings, 4, (int)streamType);
                    Marshal.WriteInt32(settings, 24, 1);
                    Marshal.WriteInt32(settings, 68, 1);
                    // The delegate is stored in the field before its pointer is handed to native
                    // code.
                    callback = OnStreamData;
                    handle = GetExport<SubscribeDelegate>(Messages.UA()).Invoke(login, settings, callback, IntPtr.Zero);
                    if (handle < 0)
                    {
                        throw new Exception(Messages.Ua() + GetExport<LastErrorDelegate>(Messages.PB()).Invoke() + Messages.ov());
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(settings);
                }
            }

            /// <summary>
            /// Polls every 100 ms until `timeoutMs` has elapsed, then throws. Example: 1000 ms
            /// gives about eleven polls. A frame counts only with an open port, a feed within five
            /// seconds, a length of 128 bytes up to capacity, and a leading 0xFF 0xD8.
            /// </summary>
            internal byte[] ReadFrame(nint buffer, uint capacity, int timeoutMs)
            {
                Stopwatch watch = Stopwatch.StartNew();
                while (true)
                {
                    lock (sync)
                    {
                        if (opened && DateTime.UtcNow - received < TimeSpan.FromSeconds(5) && GetPlayerExport<ReadFrameDelegate>(Messages.UB()).Invoke(port, buffer, capacity, out uint length) && length >= 128 && length <= capacity)
                        {
                            byte[] image = new byte[length];
                            Marshal.Copy(buffer, image, 0, image.Length);
                            if (image[0] == 255 && image[1] == 216)
                            {
                                return image;
                            }
                        }
                    }

                    if (watch.ElapsedMilliseconds >= timeoutMs)
                    {
                        break;
                    }

                    Thread.Sleep(100);
                }

                throw new Exception(Messages.Ub());
            }

            /// <summary>
            /// Returns true only when both the subscription and the port are closed. On false, the
            /// handle or port that is still open keeps its value, so a later `Close` retries just
            /// the remaining steps. `closing` stays set either way.
            /// </summary>
            internal bool Close()
            {
                lock (sync)
                {
                    closing = true;
                }

                if (handle >= 0)
                {
                    try
                    {
                        if (!GetExport<CloseDelegate>(Messages.UC()).Invoke(handle))
                        {
                            return false;
                        }
                    }
                    catch
                    {
                        return false;
                    }

                    handle = -1;
                }

                lock (sync)
                {
                    // Three exports close the port in order. Failures of the first two are
                    // ignored; only the third decides success.
                    if (port >= 0)
                    {
                        try
                        {
                            GetPlayerExport<CloseDelegate>(Messages.Uc()).Invoke(port);
                        }
                        catch
                        {
                        }

                        try
                        {
                            GetPlayerExport<CloseDelegate>(Messages.UD()).Invoke(port);
                        }
                        catch
                        {
                        }

                        try
                        {
                            if (!GetPlayerExport<CloseDelegate>(Messages.Ud()).Invoke(port))
                            {
                                return false;
                            }
                        }
                        catch
                        {
                            return false;
                        }

                        port = -1;
                        opened = false;
                    }
                }

                // Keeps the callback reachable at least until the subscription has been closed.
                GC.KeepAlive(callback);
                return true;
            }
        }

        /// <summary>
        /// One login per session key with its last-use time, an optional attached decoder, and a
        /// flag marking it for release.
        /// </summary>
        private sealed class PreviewSession
        {
            internal int login;
            internal DateTime used;
            internal StreamDecoder decoder;
            internal bool retired;
        }

        /// <summary>
        /// Also used for the cleanup export called by `Shutdown`.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate bool InitDelegate();

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate uint LastErrorDelegate();

        /// <summary>
        /// Shared by logout, subscription close and the three player close exports.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate bool CloseDelegate(int handle);

        /// <summary>
        /// Field order and types define the marshalled layout the request export reads. `size`
        /// carries the marshalled size, and `tail` is allocated at its `SizeConst` length.
        /// </summary>
        internal struct RequestOptions
        {
            public uint size;
            public nint url;
            public uint urlSize;
            public nint body;
            public uint bodySize;
            public uint receiveTimeout;
            public byte forceEncrypt;
            public byte multipart;
            public byte mime;
            public byte reserved;
            public uint sendTimeout;
            public nint password;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] tail;
        }

        /// <summary>
        /// Passed by reference to the snapshot export with values set by `GetPreviewImage`.
        /// </summary>
        private struct FrameOptions
        {
            public ushort size;
            public ushort quality;
        }

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void FrameCallback(int streamHandle, uint dataType, nint buffer, uint size, nint user);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate bool OpenPortDelegate(ref int port);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate bool SetBufferDelegate(int port, nint header, uint size, uint limit);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate bool FeedDelegate(int port, nint data, uint size);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate bool RegisterPathDelegate(uint key, nint path);

        /// <summary>
        /// Strings are marshalled as ANSI.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int OpenSessionDelegate(string host, ushort port, string user, string password, nint deviceInfo);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate bool RequestDelegate(int login, ref RequestOptions options, ref ResponseBuffer result);

        /// <summary>
        /// The native side writes `returned` through the `ref` parameter. `FetchText` checks it
        /// against `bufferSize` before copying.
        /// </summary>
        internal struct ResponseBuffer
        {
            public uint size;
            public nint buffer;
            public uint bufferSize;
            public uint returned;
            public nint status;
            public uint statusSize;
            public nint data;
            public byte multipart;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 23)]
            public byte[] tail;
        }

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate bool FetchFrameDelegate(int login, int channel, ref FrameOptions options, nint buffer, uint size, out uint returned);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int SubscribeDelegate(int login, nint settings, FrameCallback callback, nint user);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate bool ConfigureDelegate(int port, uint mode);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate bool AttachDelegate(int port, nint window);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate bool ReadFrameDelegate(int port, nint buffer, uint capacity, out uint length);
    }
}
