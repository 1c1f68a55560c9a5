/*
 * Keeps the program's user accounts in an encrypted file and answers sign-in, session, invite and
 * mobile-device requests from it. Most methods take the single lock and then call LoadUsers, which
 * rereads the file but reparses it only when its SHA-256 differs from the stored fingerprint, so
 * changes on disk appear on the next call. A sign-in issues a random token; the token's SHA-256
 * keys both a login record and a UserSession in sessions. Remembered logins are written to a
 * DPAPI-protected file, while the others live only in memory. RebuildSessions regenerates sessions
 * from those records and drops any whose account no longer matches its security stamp, so every
 * SaveUsers that changes an account ends its sessions. Invites are in-memory tokens that, once
 * redeemed, add a MobileDevice to a separate protected device file that is checked on each device
 * request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace CameraArchive
{
    /// <summary>
    /// Everything is read lazily from the account file given to the constructor and from three
    /// files in the same folder: desktop sessions, devices and the cloud cache.
    /// </summary>
    internal class AccountStore
    {
        /// <summary>
        /// Created on first use by AccountStateGate, never assigned elsewhere.
        /// </summary>
        private object accountStateGate;
        private readonly string path;
        /// <summary>
        /// Size and timestamps of the desktop session file as last read or written;
        /// LoadDesktopLogins rereads the file only when this differs.
        /// </summary>
        private string desktopSessionFileIdentity;
        /// <summary>
        /// Null until LoadDevices reads the device file; ImportUsers replaces it with an empty
        /// list.
        /// </summary>
        private List<MobileDevice> devices;
        /// <summary>
        /// CompareExchange installs an object only while the field is still null, so racing threads
        /// all end up locking the same object. Monitor locks are reentrant, which lets locked
        /// methods such as SignInInternal call other locked methods like HasNoEnabledAdmin or
        /// SignIn without deadlock.
        /// </summary>
        private object AccountStateGate
        {
            get
            {
                if (accountStateGate == null)
                {
                    Interlocked.CompareExchange(ref accountStateGate, new object(), null);
                }
                return accountStateGate;
            }
        }

        /// <summary>
        /// Callers get a separate UserSession with its own permissions array, so changing what they
        /// receive leaves the entry stored in sessions untouched. Null in gives null out.
        /// </summary>
        private static UserSession CloneSession(UserSession session)
        {
            if (session != null)
            {
                return new UserSession
                {
                    username = session.username,
                    role = session.role,
                    permissions = session.permissions == null ? null : session.permissions.ToArray(),
                    mobile = session.mobile,
                    expires = session.expires
                };
            }
            return null;
        }

        /// <summary>
        /// Gives a role's effective page permissions. The EQ role always gets the full
        /// PagePermissions list, whatever is passed. With null permissions the result is a role
        /// default: five names for ML, two for any other role. Otherwise KM is dropped, KL is
        /// renamed to Ml and duplicates are removed. For example, { KL, Ml, KM } becomes { Ml },
        /// and { KM } alone becomes an empty array, which callers such as ValidateUsers reject.
        /// </summary>
        public static string[] FilterPermissions(string role, string[] permissions)
        {
            if (role == Resources.Messages.EQ()) { return PagePermissions.ToArray(); }
            if (permissions == null)
            {
                if (role == Resources.Messages.ML()) { return new string[] { Resources.Messages.Ml(), Resources.Messages.Kk(), Resources.Messages.jz(), Resources.Messages.dg(), Resources.Messages.aY() }; }
                return new string[] { Resources.Messages.Kk(), Resources.Messages.aY() };
            }
            return permissions.Where(permission => permission != Resources.Messages.KM()).Select(permission => permission == Resources.Messages.KL() ? Resources.Messages.Ml() : permission).Distinct().ToArray();
        }

        /// <summary>
        /// A null session never has a permission; the EQ role has every permission without
        /// filtering.
        /// </summary>
        public static bool HasPermission(UserSession session, string permission)
        {
            return session != null && (session.role == Resources.Messages.EQ() || FilterPermissions(session.role, session.permissions).Contains(permission));
        }

        /// <summary>
        /// Because filtering renames KL to Ml, an account holding KL also counts as admin here.
        /// </summary>
        public static bool IsAdmin(UserSession session)
        {
            return session != null && (session.role == Resources.Messages.EQ() || FilterPermissions(session.role, session.permissions).Contains(Resources.Messages.Ml()));
        }

        public static bool IsAdminSession(UserSession session) { return IsAdmin(session); }

        /// <summary>
        /// fingerprint is the Base64 SHA-256 of the account text last accepted. failures maps a
        /// trimmed, lowercased name to a failure count and the end of its lockout window.
        /// desktopLogins holds remembered logins and is persisted, while sessionLogins holds the
        /// other logins in memory only; both are keyed by token hash. invites maps an invite
        /// token's hash to its License.
        /// </summary>
        private string fingerprint = Resources.Messages.B(); private List<UserAccount> users = new List<UserAccount>(); private readonly Dictionary<string, UserSession> sessions = new Dictionary<string, UserSession>(); private readonly Dictionary<string, Tuple<int, DateTime>> failures = new Dictionary<string, Tuple<int, DateTime>>(); private Dictionary<string, AccountStore.DesktopLogin> desktopLogins = new Dictionary<string, AccountStore.DesktopLogin>(); private readonly Dictionary<string, AccountStore.DesktopLogin> sessionLogins = new Dictionary<string, AccountStore.DesktopLogin>(); private readonly Dictionary<string, License> invites = new Dictionary<string, License>();
        /// <summary>
        /// Only stores the path; no file is touched until the first call that loads users.
        /// </summary>
        public AccountStore(string path)
        {
            lock (AccountStateGate)
            {
                this.path = path;
            }
        }

        /// <summary>
        /// Validates, normalises and adopts the account file, then refreshes logins against the new
        /// accounts. Every public entry point calls it first.
        /// </summary>
        private void LoadUsers()
        {
            lock (AccountStateGate)
            {
            // A missing account file is an error, not an empty list of users.
            if (!FileProtection.EncryptedFileExists(path)) { throw new Exception(Resources.Messages.MM()); }
            string text = FileProtection.ReadEncryptedFile(path);
            string hash;
            using (SHA256 sha = SHA256.Create())
            {
            // Hash in this class produces the same Base64 SHA-256, so after SaveUsers writes a
            // file, rereading it matches the fingerprint and skips the parse below.
            hash = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(text)));
            }
            // Unchanged text keeps the in-memory list as it is.
            if (hash == fingerprint) { return; }
            List<UserAccount> loaded;
            // Any parse error is replaced by one fixed message; a JSON null list is rejected
            // separately below.
            try { loaded = ArchiveService.CreateSerializer().Deserialize<List<UserAccount>>(text); }
            catch { throw new Exception(Resources.Messages.Mm()); }
            if (loaded == null) { throw new Exception(Resources.Messages.MN()); }
            // Case-insensitive, so "Bob" and "bob" count as duplicates.
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (UserAccount account in loaded)
            {
            // Each username must match pattern Mn and be unique ignoring case, and each role must
            // be one of EQ, Mk, ML or MO; one bad account rejects the whole file.
            if (!Regex.IsMatch(account.username ?? Resources.Messages.B(), Resources.Messages.Mn()) || !names.Add(account.username) || (account.role != Resources.Messages.EQ() && account.role != Resources.Messages.Mk() && account.role != Resources.Messages.ML() && account.role != Resources.Messages.MO())) { throw new Exception(Resources.Messages.Mo()); }
            }
            foreach (UserAccount account in loaded)
            {
            // Explicit permissions must be non-empty and drawn from PagePermissions. Null is
            // allowed and means the role default.
            if (account.permissions != null && (account.permissions.Length == 0 || account.permissions.Any(permission => !PagePermissions.Contains(permission)))) { throw new Exception(Resources.Messages.MP()); }
            }
            bool changed = false;
            // Every non-EQ account is rewritten as role Mk with its filtered permissions. For
            // example, an ML account with null permissions becomes Mk with ML's five defaults, and
            // that change marks the file for saving.
            foreach (UserAccount account in loaded)
            {
            if (account.role != Resources.Messages.EQ())
            {
            string[] permissions = FilterPermissions(account.role, account.permissions);
            if (account.role != Resources.Messages.Mk() || account.permissions == null || !account.permissions.SequenceEqual(permissions))
            {
            account.permissions = permissions;
            account.role = Resources.Messages.Mk();
            changed = true;
            }
            }
            }
            // Before the first normalising rewrite, the file's original text is copied to path
            // plus Mp; an existing copy is never overwritten.
            if (changed && !FileProtection.EncryptedFileExists(path + Resources.Messages.Mp())) { FileProtection.WriteEncryptedFile(path + Resources.Messages.Mp(), text); }
            // Plain-text passwords get hashed here too, which also forces a save.
            if (HashPlainPasswords(loaded)) { changed = true; }
            // users and fingerprint are set before the login refresh because PruneLogins looks
            // accounts up in users.
            users = loaded;
            fingerprint = hash;
            LoadDesktopLogins();
            // Security stamps are recomputed against the new accounts; remembered logins that no
            // longer match are removed from the file.
            if (RebuildSessions())
            {
                SaveDesktopLogins();
            }
            // SaveUsers writes the normalised list back and resets fingerprint to the written
            // text.
            if (changed) { SaveUsers(); }
            }
        }

        public bool HasUser(string username)
        {
            lock (AccountStateGate)
            {
            LoadUsers();
            return users.Any(user => String.Equals(user.username, username, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Counts only enabled EQ accounts whose stored password value has at least 8 characters.
        /// SetupFirstAdmin is allowed only while this is true, and SignInInternal is refused while
        /// it is.
        /// </summary>
        public bool HasNoEnabledAdmin()
        {
            lock (AccountStateGate)
            {
            LoadUsers();
            return !users.Any(user => user.enabled && user.role == Resources.Messages.EQ() && (user.password ?? Resources.Messages.B()).Length >= 8);
            }
        }

        public UserSession GetSession(string cookies) { return ResolveSession(cookies, true); }

        /// <summary>
        /// Looks up the session cookie MQ first and falls back to the device cookie when no session
        /// matches. With allowRemembered false, tokens from remembered logins are ignored. The
        /// result is a copy.
        /// </summary>
        public UserSession ResolveSession(string cookies, bool allowRemembered)
        {
            lock (AccountStateGate)
            {
            LoadUsers();
            LoadDesktopLogins();
            UserSession session = FindSession(ReadCookie(cookies, Resources.Messages.MQ()), allowRemembered);
            if (session == null) { return AuthenticateDevice(cookies); }
            return CloneSession(session);
            }
        }

        public string GetSessionCookie(string cookies) { return GetSessionCookieValue(cookies, true); }

        /// <summary>
        /// Builds a cookie header for the current session token: Mq, the token and MR, then JU. For
        /// remembered logins, Mr and the remaining lifetime in whole seconds go in before JU,
        /// rounded up and clamped to 0..30 days; for example, 100.2 seconds left gives 101. With no
        /// valid session the result is Messages.B().
        /// </summary>
        public string GetSessionCookieValue(string cookies, bool allowRemembered)
        {
            lock (AccountStateGate)
            {
            LoadUsers();
            LoadDesktopLogins();
            string token = ReadCookie(cookies, Resources.Messages.MQ());
            UserSession session = FindSession(token, allowRemembered);
            if (session == null) { return Resources.Messages.B(); }
            string header = Resources.Messages.Mq() + token + Resources.Messages.MR();
            if (desktopLogins.ContainsKey(Hash(token)))
            {
            TimeSpan remaining = session.expires - DateTime.UtcNow;
            double seconds = Math.Ceiling(remaining.TotalSeconds);
            header += Resources.Messages.Mr() + (int)Math.Max(0, Math.Min(seconds, RememberedSignInDuration.TotalSeconds));
            }
            return header + Resources.Messages.JU();
            }
        }

        /// <summary>
        /// Both sides are hashed first, so the loop always XORs two 32-byte arrays with no early
        /// exit, and the result does not depend on where the inputs differ. Null is treated as
        /// Messages.B().
        /// </summary>
        private static bool FixedTimeEquals(string left, string right)
        {
            byte[] leftHash, rightHash;
            using (SHA256 sha = SHA256.Create())
            {
            leftHash = sha.ComputeHash(Encoding.UTF8.GetBytes(left ?? Resources.Messages.B()));
            rightHash = sha.ComputeHash(Encoding.UTF8.GetBytes(right ?? Resources.Messages.B()));
            }
            int diff = 0;
            for (int index = 0; index < leftHash.Length; index++) { diff |= leftHash[index] ^ rightHash[index]; }
            return diff == 0;
        }

        /// <summary>
        /// The stored form of a password: a random Base64 salt and the KeyDerivation.DeriveKey key
        /// of the password with it, after the "pbkdf2" marker, joined by ':'.
        /// </summary>
        private static string HashPassword(string password)
        {
            // A new 16-byte random salt for each call, so equal passwords give different stored
            // values.
            byte[] salt = new byte[16];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) { random.GetBytes(salt); }
            string saltText = Convert.ToBase64String(salt);
            return "pbkdf2:" + saltText + ":" + KeyDerivation.DeriveKey(password, saltText);
        }

        /// <summary>
        /// The marker, salt and key of a password stored by HashPassword; null for any other value.
        /// </summary>
        private static string[] ReadPasswordHash(string stored) { string[] parts = (stored ?? Resources.Messages.B()).Split(':'); return parts.Length == 3 && parts[0] == "pbkdf2" ? parts : null; }

        /// <summary>
        /// Only values in the three-part pbkdf2 form can ever match; anything else, including
        /// legacy plain text, fails. A null password is derived as Messages.B().
        /// </summary>
        private static bool VerifyPassword(string stored, string password) { string[] parts = ReadPasswordHash(stored); return parts != null && FixedTimeEquals(parts[2], KeyDerivation.DeriveKey(password ?? Resources.Messages.B(), parts[1])); }

        /// <summary>
        /// Hashes every password of 8 or more characters that an earlier version kept in plain
        /// text, and tells whether any was.
        /// </summary>
        private static bool HashPlainPasswords(List<UserAccount> accounts)
        {
            bool changed = false;
            // Values already in hashed form are skipped because ReadPasswordHash returns their
            // parts. Values under 8 characters are left as they are.
            foreach (UserAccount account in accounts.Where(candidate => (candidate.password ?? Resources.Messages.B()).Length >= 8 && ReadPasswordHash(candidate.password) == null)) { account.password = HashPassword(account.password); changed = true; }
            return changed;
        }

        public string SignIn(string username, string password, out UserSession session) { return SignInInternal(username, password, out session, false); }

        /// <summary>
        /// Checks the lockout, verifies the password, and issues a new token with its session. The
        /// raw token is returned to the caller, and session receives the new UserSession.
        /// </summary>
        public string SignInInternal(string username, string password, out UserSession session, bool remember)
        {
            lock (AccountStateGate)
            {
            this.LoadUsers();
            // Sign-in is refused until an EQ account with a usable password exists.
            if (this.HasNoEnabledAdmin()) { throw new Exception(Resources.Messages.MS()); }
            // The lockout key is trimmed and lowercased, so variants of the same name share one
            // counter.
            string name = (username ?? Resources.Messages.B()).Trim().ToLowerInvariant();
            Tuple<int, DateTime> failure;
            // Five or more failures whose window has not yet passed block further attempts, even
            // with the right password.
            if (failures.TryGetValue(name, out failure) && failure.Item1 >= 5 && failure.Item2 > DateTime.UtcNow) { throw new Exception(Resources.Messages.Ms()); }
            UserAccount account = users.Find(user => user.enabled && !user.deleted && String.Equals(user.username, name, StringComparison.OrdinalIgnoreCase) && (user.password ?? Resources.Messages.B()).Length >= 8);
            if (account == null || !VerifyPassword(account.password, password))
            {
            // The count grows only while the previous window is still open, and each failure
            // pushes the window to 5 minutes ahead. Five quick failures block attempts until 5
            // minutes after the fifth; after a quiet gap the count restarts at 1. Unknown names
            // are counted and answered the same way.
            int count = failure != null && failure.Item2 > DateTime.UtcNow ? failure.Item1 + 1 : 1;
            failures[name] = Tuple.Create(count, DateTime.UtcNow.AddMinutes(5));
            throw new Exception(Resources.Messages.MT());
            }
            failures.Remove(name);
            this.LoadDesktopLogins();
            // For remembered sign-ins, stale entries are pruned first so expired logins do not
            // count toward the cap.
            if (remember) { this.RebuildSessions(); }
            Dictionary<string, AccountStore.DesktopLogin> logins = remember ? desktopLogins : sessionLogins;
            // Each map holds at most 10000 logins, the same limit LoadDesktopLogins applies when
            // reading the file.
            if (logins.Count >= 10000) { throw new Exception(Resources.Messages.Mt()); }
            byte[] bytes = new byte[32];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
            random.GetBytes(bytes);
            }
            // Only the SHA-256 of the token is stored; the raw value exists only in the caller's
            // cookie.
            string token = BitConverter.ToString(bytes).Replace(Resources.Messages.aF(), Resources.Messages.B());
            string tokenHash = Hash(token);
            // Unremembered sessions never expire by time. They end on sign-out, on account
            // changes, or when the process ends, since sessionLogins is not persisted.
            DateTime expires = remember ? DateTime.UtcNow.Add(RememberedSignInDuration) : DateTime.MaxValue;
            session = CreateSession(account, expires);
            // The security stamp ties the login to the account's current name, password, role,
            // permissions and enabled and deleted flags; any change to these drops it on the next
            // prune.
            logins[tokenHash] = new AccountStore.DesktopLogin { username = account.username, securityStamp = ComputeSecurityStamp(account), expiresUtc = expires };
            sessions[tokenHash] = CloneSession(session);
            // If writing the session file fails, the new entries are removed again so memory
            // matches the file, and the error is rethrown.
            if (remember)
            {
            try
            {
            SaveDesktopLogins();
            }
            catch
            {
            desktopLogins.Remove(tokenHash);
            sessions.Remove(tokenHash);
            throw;
            }
            }
            return token;
            }
        }

        public void SignOut(string cookies) { RevokeSession(cookies, true); }

        /// <summary>
        /// Ends the session named by the MQ cookie. With allowRemembered false, a remembered token
        /// is left alone. The session file is rewritten only when a remembered login was actually
        /// removed.
        /// </summary>
        public void RevokeSession(string cookies, bool allowRemembered)
        {
            lock (AccountStateGate)
            {
            LoadUsers();
            LoadDesktopLogins();
            string token = ReadCookie(cookies, Resources.Messages.MQ());
            // A malformed or missing token is ignored rather than reported.
            if (!IsSessionToken(token)) { return; }
            string tokenHash = Hash(token);
            if (!allowRemembered && desktopLogins.ContainsKey(tokenHash)) { return; }
            sessions.Remove(tokenHash);
            sessionLogins.Remove(tokenHash);
            if (desktopLogins.Remove(tokenHash)) { SaveDesktopLogins(); }
            }
        }

        internal string ResetAccountFile { get { return path; } }

        /// <summary>
        /// Picks the account named EQ with role EQ if there is one; otherwise there must be exactly
        /// one enabled, non-deleted EQ-role account. It throws if the chosen account is disabled,
        /// deleted or has a password value under 8 characters. SingleOrDefault also throws when two
        /// accounts named EQ have that role.
        /// </summary>
        private UserAccount GetOwnerCopy()
        {
            lock (AccountStateGate)
            {
            LoadUsers();
            UserAccount[] admins = users.Where(user => user.role == Resources.Messages.EQ() && user.enabled && !user.deleted).ToArray();
            UserAccount owner = users.SingleOrDefault(user => user.role == Resources.Messages.EQ() && String.Equals(user.username, Resources.Messages.EQ(), StringComparison.OrdinalIgnoreCase));
            if (owner != null && (!owner.enabled || owner.deleted)) { throw new Exception(Resources.Messages.MU()); }
            if (owner == null && admins.Length != 1) { throw new Exception(Resources.Messages.Mu()); }
            if (owner == null) { owner = admins[0]; }
            if ((owner.password ?? Resources.Messages.B()).Length < 8) { throw new Exception(Resources.Messages.MU()); }
            // A JSON round trip returns a deep copy that callers may change without touching
            // users.
            return ArchiveService.CreateSerializer().Deserialize<UserAccount>(ArchiveService.CreateSerializer().Serialize(owner));
            }
        }

        /// <summary>
        /// The copy is forced to be an enabled, non-deleted EQ account with its recovery email
        /// cleared, and is serialised as a one-element list, the same shape as the account file.
        /// </summary>
        internal string ExportPrimaryAdmin()
        {
            lock (AccountStateGate)
            {
            UserAccount owner = GetOwnerCopy();
            owner.recoveryEmail = Resources.Messages.B();
            owner.deleted = false;
            owner.enabled = true;
            owner.role = Resources.Messages.EQ();
            return ArchiveService.CreateSerializer().Serialize(new[] { owner });
            }
        }

        /// <summary>
        /// Deep copies of every non-EQ account, including deleted ones, with stored password
        /// values.
        /// </summary>
        internal List<UserAccount> ExportUsers()
        {
            lock (AccountStateGate)
            {
            LoadUsers();
            return ArchiveService.CreateSerializer().Deserialize<List<UserAccount>>(ArchiveService.CreateSerializer().Serialize(users.Where(user => user.role != Resources.Messages.EQ()).ToList()));
            }
        }

        /// <summary>
        /// Rejects a null list or one with more than 500 accounts. Each account must be non-null,
        /// have a username matching Mn that is not the EQ name and is unique ignoring case, have
        /// role Mk and a password value of 8 to 128 characters, and have permissions that are
        /// non-empty, drawn from PagePermissions and not filtered down to nothing (KM alone fails).
        /// A recovery email may be at most 254 characters. Any failure gives the same message.
        /// </summary>
        internal static void ValidateUsers(List<UserAccount> accounts)
        {
            if (accounts == null || accounts.Count > 500) { throw new Exception(Resources.Messages.MV()); }
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (UserAccount account in accounts)
            {
            if (account == null || !Regex.IsMatch(account.username ?? Resources.Messages.B(), Resources.Messages.Mn()) || string.Equals(account.username, Resources.Messages.EQ(), StringComparison.OrdinalIgnoreCase) || !names.Add(account.username) || account.role != Resources.Messages.Mk() || (account.password ?? Resources.Messages.B()).Length < 8 || account.password.Length > 128 || account.permissions == null || account.permissions.Length == 0 || account.permissions.Any(permission => !PagePermissions.Contains(permission)) || FilterPermissions(Resources.Messages.Mk(), account.permissions).Length == 0 || (account.recoveryEmail ?? Resources.Messages.B()).Length > 254) { throw new Exception(Resources.Messages.Mv()); }
            }
        }

        /// <summary>
        /// Validates the list and makes sure none of it reuses the current owner's name, since
        /// ReplaceUsers puts the owner in separately.
        /// </summary>
        internal void EnsureOwnerNotDuplicated(List<UserAccount> accounts)
        {
            lock (AccountStateGate)
            {
            ValidateUsers(accounts);
            string ownerName = GetOwnerCopy().username;
            if (accounts.Any(account => string.Equals(account.username, ownerName, StringComparison.OrdinalIgnoreCase))) { throw new Exception(Resources.Messages.MW()); }
            }
        }

        /// <summary>
        /// Rewrites the account file as the current owner followed by the given accounts. Passwords
        /// are hashed before writing. ImportUsers then drops all logins, failures, invites and
        /// devices, and SaveDevices writes the now empty device list.
        /// </summary>
        internal void ReplaceUsers(List<UserAccount> accounts)
        {
            lock (AccountStateGate)
            {
            EnsureOwnerNotDuplicated(accounts);
            HashPlainPasswords(accounts);
            List<UserAccount> all = new List<UserAccount> { GetOwnerCopy() };
            all.AddRange(accounts);
            string json = ArchiveService.CreateSerializer().Serialize(all);
            FileProtection.WriteEncryptedFile(path, json);
            ImportUsers(json);
            SaveDevices();
            }
        }

        /// <summary>
        /// Lists files in the account file's folder whose name equals the account file's name,
        /// starts with that name plus Messages.s(), or equals or starts with one of the device,
        /// desktop-session or cloud-cache file names (mb, Mz, Mw) plus s(). A missing folder gives
        /// an empty array.
        /// </summary>
        internal string[] GetResetFiles()
        {
            lock (AccountStateGate)
            {
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            string name = Path.GetFileName(path);
            return !Directory.Exists(folder) ? new string[0] : Directory.GetFiles(folder).Where(file => name.Equals(Path.GetFileName(file), StringComparison.OrdinalIgnoreCase) || Path.GetFileName(file).StartsWith(name + Resources.Messages.s(), StringComparison.OrdinalIgnoreCase) || new[] { Resources.Messages.mb(), Resources.Messages.Mz(), Resources.Messages.Mw() }.Any(current => Path.GetFileName(file).Equals(current, StringComparison.OrdinalIgnoreCase) || Path.GetFileName(file).StartsWith(current + Resources.Messages.s(), StringComparison.OrdinalIgnoreCase))).ToArray();
            }
        }

        /// <summary>
        /// Adopts the given JSON without validating it. Its hash becomes the fingerprint, so a file
        /// holding the same text is not reparsed. ClearAllLogins also writes an empty desktop
        /// session file, and devices become an empty list in memory.
        /// </summary>
        internal void ImportUsers(string json)
        {
            lock (AccountStateGate)
            {
            this.users = ArchiveService.CreateSerializer().Deserialize<List<UserAccount>>(json);
            this.fingerprint = Hash(json);
            this.ClearAllLogins();
            this.failures.Clear();
            this.invites.Clear();
            this.devices = new List<MobileDevice>();
            }
        }

        private string CloudCachePath { get { return Path.Combine(Path.GetDirectoryName(path), Resources.Messages.Mw()); } }

        /// <summary>
        /// Lists non-deleted accounts with name, enabled flag, online flag and effective
        /// permissions.
        /// </summary>
        public object GetCloudUsers()
        {
            lock (AccountStateGate)
            {
            LoadUsers();
            return users.Where(user => !user.deleted).Select(user => new global::App.Models.AccountAccess<string, bool, bool, string[]>(user.username, user.enabled, user.onlineEnabled, FilterPermissions(user.role, user.permissions))).ToArray();
            }
        }

        /// <summary>
        /// The list must be non-null, have at most 500 entries and no duplicates, and name only
        /// non-deleted users by exact, case-sensitive match. It replaces the online flag of every
        /// user, so anyone left out is switched off.
        /// </summary>
        public void SetOnlineUsers(string[] usernames)
        {
            lock (AccountStateGate)
            {
            LoadUsers();
            if (usernames == null || usernames.Length > 500 || usernames.Distinct().Count() != usernames.Length || usernames.Any(name => !users.Any(user => user.username == name && !user.deleted))) { throw new Exception(Resources.Messages.MX()); }
            foreach (UserAccount user in users) { user.onlineEnabled = !user.deleted && usernames.Contains(user.username); }
            SaveUsers();
            }
        }

        /// <summary>
        /// Issues a 10-minute session for an enabled, non-deleted, online user whose name matches
        /// exactly; anyone else gets UnauthorizedAccessException.
        /// </summary>
        public UserSession GetOnlineSession(string username)
        {
            lock (AccountStateGate)
            {
            LoadUsers();
            UserAccount account = users.Find(user => user.username == username && user.enabled && !user.deleted && user.onlineEnabled);
            if (account == null) { throw new UnauthorizedAccessException(Resources.Messages.Mx()); }
            return new UserSession { username = account.username, role = account.role, permissions = FilterPermissions(account.role, account.permissions), expires = DateTime.UtcNow.AddMinutes(10) };
            }
        }

        /// <summary>
        /// Copies the online accounts and the cached verifiers under the lock, builds credentials
        /// outside it, then rechecks the fingerprint under the lock again. If the accounts changed
        /// in between, the work is redone, up to 3 attempts, after which an IOException is thrown.
        /// Only a consistent result writes the cache.
        /// </summary>
        public object[] BuildCloudCache()
        {
            for (int attempt = 0; attempt < 3; attempt++)
            {
            UserAccount[] online;
            string seenFingerprint;
            Dictionary<string, AccountStore.PasswordVerifier> verifiers;
            lock (AccountStateGate)
            {
            LoadUsers();
            seenFingerprint = this.fingerprint;
            online = ArchiveService.CreateSerializer().Deserialize<UserAccount[]>(ArchiveService.CreateSerializer().Serialize(users.Where(user => user.onlineEnabled && !user.deleted).ToArray()));
            // The cache maps username to PasswordVerifier; a missing file starts empty.
            verifiers = FileProtection.EncryptedFileExists(CloudCachePath) ? ArchiveService.CreateSerializer().Deserialize<Dictionary<string, AccountStore.PasswordVerifier>>(FileProtection.ReadEncryptedFile(CloudCachePath)) : new Dictionary<string, AccountStore.PasswordVerifier>();
            }
            List<object> result = new List<object>();
            foreach (UserAccount account in online)
            {
            // A verifier is reused only while the fingerprint of the stored password value is
            // unchanged.
            string passwordFingerprint = KeyDerivation.HashToken(account.password);
            if (!verifiers.TryGetValue(account.username, out AccountStore.PasswordVerifier verifier) || verifier.fingerprint != passwordFingerprint)
            {
            // A stored password hash already holds the salt and key the cloud verifies against.
            string[] stored = ReadPasswordHash(account.password);
            // For a plain-text value, the salt is the 16 bytes of a new Guid in Base64, and the
            // verifier is derived from it.
            verifier = new AccountStore.PasswordVerifier { fingerprint = passwordFingerprint, salt = stored != null ? stored[1] : Convert.ToBase64String(Guid.NewGuid().ToByteArray()) };
            verifier.verifier = stored != null ? stored[2] : KeyDerivation.DeriveKey(account.password, verifier.salt);
            verifiers[account.username] = verifier;
            }
            // Of the effective permissions, only Ml, Kk, jz and dg are passed on, with dN added
            // for admin accounts.
            List<string> permissions = FilterPermissions(account.role, account.permissions).Where(permission => new string[] { Resources.Messages.Ml(), Resources.Messages.Kk(), Resources.Messages.jz(), Resources.Messages.dg() }.Contains(permission)).ToList();
            if (IsAdminSession(new UserSession { role = account.role, permissions = account.permissions })) { permissions.Add(Resources.Messages.dN()); }
            // Disabled online accounts are still listed, with the last flag set to false.
            result.Add(new global::App.Models.AccountCredentials<string, string, string, string[], bool>(account.username, verifier.salt, verifier.verifier, permissions.ToArray(), account.enabled && account.password.Length >= 8));
            }
            lock (AccountStateGate)
            {
            LoadUsers();
            // A changed fingerprint means this snapshot is stale; the loop retries.
            if (fingerprint != seenFingerprint) { continue; }
            FileProtection.WriteEncryptedFile(CloudCachePath, ArchiveService.CreateSerializer().Serialize(verifiers));
            return result.ToArray();
            }
            }
            throw new IOException(Resources.Messages.MY());
        }

        /// <summary>
        /// Marks a non-EQ account as deleted or restores it. Either way the account ends up
        /// disabled and offline. If saving fails, the three flags are restored and the error is
        /// rethrown. After a successful save, the user's logins and invites are removed and their
        /// devices disabled, matching names case-insensitively.
        /// </summary>
        public void SetUserDeleted(string username, bool deleted)
        {
            lock (AccountStateGate)
            {
            LoadUsers();
            UserAccount account = users.Find(user => String.Equals(user.username, username, StringComparison.OrdinalIgnoreCase));
            if (account == null) { throw new Exception(Resources.Messages.My()); }
            if (account.role == Resources.Messages.EQ()) { throw new Exception(Resources.Messages.MZ()); }
            bool wasDeleted = account.deleted;
            bool wasEnabled = account.enabled;
            bool wasOnline = account.onlineEnabled;
            account.deleted = deleted;
            account.enabled = false;
            account.onlineEnabled = false;
            try { SaveUsers(); }
            catch { account.deleted = wasDeleted; account.enabled = wasEnabled; account.onlineEnabled = wasOnline; throw; }
            RemoveUserLogins(account.username);
            foreach (string key in invites.Where(invite => String.Equals(invite.Value.username, account.username, StringComparison.OrdinalIgnoreCase)).Select(invite => invite.Key).ToArray()) { invites.Remove(key); }
            LoadDevices();
            foreach (MobileDevice device in devices.Where(candidate => String.Equals(candidate.username, account.username, StringComparison.OrdinalIgnoreCase))) { device.enabled = false; }
            SaveDevices();
            }
        }

        private string DesktopSessionFile { get { return Path.Combine(Path.GetDirectoryName(path), Resources.Messages.Mz()); } }

        /// <summary>
        /// Accepts exactly 64 hexadecimal characters in either case; anything else is never looked
        /// up.
        /// </summary>
        private static bool IsSessionToken(string token) { return token != null && token.Length == 64 && token.All(ch => ch >= '0' && ch <= '9' || ch >= 'a' && ch <= 'f' || ch >= 'A' && ch <= 'F'); }
        /// <summary>
        /// The permissions are sorted ordinally before hashing, so a change in their order alone
        /// does not invalidate logins. The username is lowercased, so a change of case alone does
        /// not either.
        /// </summary>
        private static string ComputeSecurityStamp(UserAccount account) { return Hash(ArchiveService.CreateSerializer().Serialize(new global::App.Models.UserAccount<string, string, string, string[], bool, bool>(account.username.ToLowerInvariant(), account.password, account.role, FilterPermissions(account.role, account.permissions).OrderBy(permission => permission, StringComparer.Ordinal).ToArray(), account.enabled, account.deleted))); }
        private static UserSession CreateSession(UserAccount account, DateTime expires) { return new UserSession { username = account.username, role = account.role, permissions = FilterPermissions(account.role, account.permissions), expires = expires }; }
        /// <summary>
        /// Joins length, last-write ticks and creation ticks with Messages.ai(), or returns
        /// Messages.mA() when the file is missing; a change in any of them makes LoadDesktopLogins
        /// reread the file.
        /// </summary>
        private string GetDesktopSessionFileIdentity()
        {
            FileInfo file = new FileInfo(DesktopSessionFile);
            return file.Exists ? file.Length + Resources.Messages.ai() + file.LastWriteTimeUtc.Ticks + Resources.Messages.ai() + file.CreationTimeUtc.Ticks : Resources.Messages.mA();
        }

        /// <summary>
        /// Any problem discards every remembered login instead of failing: a file over 4194304
        /// bytes (4 MiB), a decryption or parse error, a null map or one with more than 10000
        /// entries, or an entry with a bad key, user name or stamp. Keys must be 44 characters, the
        /// Base64 length of a 32-byte SHA-256 (ceil(32/3)·4 = 44).
        /// </summary>
        private void LoadDesktopLogins()
        {
            lock (AccountStateGate)
            {
            string identity = GetDesktopSessionFileIdentity();
            if (identity == desktopSessionFileIdentity) { return; }
            Dictionary<string, AccountStore.DesktopLogin> logins = new Dictionary<string, AccountStore.DesktopLogin>();
            if (identity != Resources.Messages.mA()) { try { if (new FileInfo(DesktopSessionFile).Length > 4194304) { throw new Exception(); } logins = ArchiveService.CreateSerializer().Deserialize<Dictionary<string, AccountStore.DesktopLogin>>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(DesktopSessionFile), null, DataProtectionScope.CurrentUser))); if (logins == null || logins.Count > 10000) { throw new Exception(); } foreach (KeyValuePair<string, AccountStore.DesktopLogin> entry in logins) { if (entry.Key == null || entry.Key.Length != 44 || entry.Value == null || string.IsNullOrEmpty(entry.Value.username) || string.IsNullOrEmpty(entry.Value.securityStamp)) { throw new Exception(); } } } catch { logins = new Dictionary<string, AccountStore.DesktopLogin>();} }
            desktopLogins = logins;
            desktopSessionFileIdentity = identity;
            // Logins pruned against the current accounts are written back so the file stops
            // holding them.
            if (RebuildSessions()) { SaveDesktopLogins(); }
            }
        }

        /// <summary>
        /// Rebuilds sessions from both login maps. It reports only whether remembered logins were
        /// removed, because only those need the file rewritten.
        /// </summary>
        private bool RebuildSessions()
        {
            lock (AccountStateGate)
            {
            sessions.Clear();
            DateTime now = DateTime.UtcNow;
            PruneLogins(sessionLogins, now);
            return PruneLogins(desktopLogins, now);
            }
        }

        /// <summary>
        /// Keeps a login only while its account is enabled, not deleted and has a password value of
        /// at least 8 characters, the login has not expired, and its stamp still matches. Iterating
        /// over a ToArray snapshot allows removal inside the loop.
        /// </summary>
        private bool PruneLogins(Dictionary<string, AccountStore.DesktopLogin> logins, DateTime now)
        {
            bool changed = false;
            foreach (KeyValuePair<string, AccountStore.DesktopLogin> entry in logins.ToArray())
            {
            UserAccount account = users.Find(user => user.enabled && !user.deleted && (user.password ?? Resources.Messages.B()).Length >= 8 && string.Equals(user.username, entry.Value.username, StringComparison.OrdinalIgnoreCase));
            if (account == null || entry.Value.expiresUtc <= now || !FixedTimeEquals(entry.Value.securityStamp, ComputeSecurityStamp(account)))
            {
            logins.Remove(entry.Key);
            changed = true;
            }
            else
            {
            sessions[entry.Key] = CreateSession(account, entry.Value.expiresUtc);
            }
            }
            return changed;
        }

        /// <summary>
        /// Returns the stored session itself, not a copy, so callers in this class clone it before
        /// handing it out.
        /// </summary>
        private UserSession FindSession(string token, bool allowRemembered)
        {
            if (!IsSessionToken(token)) { return null; }
            string tokenHash = Hash(token);
            return sessions.TryGetValue(tokenHash, out UserSession session) && session.expires > DateTime.UtcNow && (allowRemembered || !desktopLogins.ContainsKey(tokenHash)) ? session : null;
        }

        /// <summary>
        /// Writes the remembered logins through a staging file, then replaces or moves it into
        /// place. Plain text over 3145728 bytes (3 MiB) is refused before anything is written. The
        /// identity is refreshed so this write does not trigger a reload, and finally removes a
        /// staging file left behind by a failure.
        /// </summary>
        private void SaveDesktopLogins()
        {
            lock (AccountStateGate)
            {
            Directory.CreateDirectory(Path.GetDirectoryName(DesktopSessionFile));
            string staging = DesktopSessionFile + Resources.Messages.IL();
            byte[] bytes = Encoding.UTF8.GetBytes(ArchiveService.CreateSerializer().Serialize(desktopLogins));
            if (bytes.Length > 3145728) { throw new IOException(Resources.Messages.ma()); }
            try
            {
            File.WriteAllBytes(staging, ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser));
            if (File.Exists(DesktopSessionFile)) { File.Replace(staging, DesktopSessionFile, null); }
            else { File.Move(staging, DesktopSessionFile); }
            desktopSessionFileIdentity = GetDesktopSessionFileIdentity();
            }
            finally
            {
            if (File.Exists(staging)) { File.Delete(staging); }
            }
            }
        }

        /// <summary>
        /// Drops every login of the user, in memory and in the file; the file is written only if a
        /// remembered login went.
        /// </summary>
        private void RemoveUserLogins(string username)
        {
            lock (AccountStateGate)
            {
            LoadDesktopLogins();
            RemoveLoginsFor(sessionLogins, username);
            if (RemoveLoginsFor(desktopLogins, username)) { SaveDesktopLogins(); }
            }
        }

        /// <summary>
        /// Matches names ignoring case and also removes the matching sessions; returns whether
        /// anything was removed.
        /// </summary>
        private bool RemoveLoginsFor(Dictionary<string, AccountStore.DesktopLogin> logins, string username)
        {
            string[] keys = logins.Where(entry => String.Equals(entry.Value.username, username, StringComparison.OrdinalIgnoreCase)).Select(entry => entry.Key).ToArray();
            foreach (string key in keys)
            {
            logins.Remove(key);
            sessions.Remove(key);
            }
            return keys.Length > 0;
        }

        /// <summary>
        /// Also overwrites the session file with an empty map, so remembered logins do not return
        /// after a restart.
        /// </summary>
        private void ClearAllLogins()
        {
            lock (AccountStateGate)
            {
            desktopLogins.Clear();
            sessionLogins.Clear();
            sessions.Clear();
            SaveDesktopLogins();
            }
        }

        /// <summary>
        /// Uses the first enabled EQ-role account; with none, or no email, returns Messages.B().
        /// </summary>
        public string GetRecoveryEmail()
        {
            lock (AccountStateGate)
            {
            LoadUsers();
            UserAccount owner = users.Find(user => user.enabled && user.role == Resources.Messages.EQ());
            return owner != null ? owner.recoveryEmail ?? Resources.Messages.B() : Resources.Messages.B();
            }
        }

        /// <summary>
        /// Hashes name, stored password value and recovery email joined by Messages.ai(), so the
        /// result changes whenever any of them does; Messages.B() when there is no enabled EQ
        /// account.
        /// </summary>
        public string GetAdminFingerprint()
        {
            lock (AccountStateGate)
            {
            LoadUsers();
            UserAccount owner = users.Find(user => user.enabled && user.role == Resources.Messages.EQ());
            return owner == null ? Resources.Messages.B() : Hash(owner.username + Resources.Messages.ai() + owner.password + Resources.Messages.ai() + owner.recoveryEmail);
            }
        }

        /// <summary>
        /// The address is stored as given, with no format check.
        /// </summary>
        public void SetRecoveryEmail(string email)
        {
            lock (AccountStateGate)
            {
            LoadUsers();
            UserAccount owner = users.Find(user => user.enabled && user.role == Resources.Messages.EQ());
            if (owner == null) { throw new Exception(Resources.Messages.mB()); }
            owner.recoveryEmail = email;
            SaveUsers();
            }
        }

        /// <summary>
        /// Sets a new password of 8 to 128 characters, equal to its confirmation, on the first
        /// enabled EQ account. Afterwards that account's logins are removed, and the lockout
        /// counters and invites of every user are cleared.
        /// </summary>
        public void ChangePassword(string password, string confirmation)
        {
            lock (AccountStateGate)
            {
            LoadUsers();
            if ((password ?? Resources.Messages.B()).Length < 8 || password.Length > 128 || password != confirmation) { throw new Exception(Resources.Messages.EZ()); }
            UserAccount owner = users.Find(user => user.enabled && user.role == Resources.Messages.EQ());
            if (owner == null) { throw new Exception(Resources.Messages.mB()); }
            owner.password = HashPassword(password);
            SaveUsers();
            RemoveUserLogins(owner.username);
            failures.Clear();
            invites.Clear();
            }
        }

        /// <summary>
        /// Compares full paths ignoring case, so relative and absolute forms of the same file
        /// match.
        /// </summary>
        internal bool IsAccountFile(string dataDir)
        {
            string file = Path.Combine(dataDir, Resources.Messages.Iw(), Resources.Messages.IX());
            return string.Equals(Path.GetFullPath(path), Path.GetFullPath(file), StringComparison.OrdinalIgnoreCase);
        }

        internal bool HasRecoveryEmail(string email)
        {
            lock (AccountStateGate)
            {
            LoadUsers();
            return users.Any(user => user.role == Resources.Messages.EQ() && string.Equals(user.recoveryEmail, email, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Lowercase hex text of 32 random bytes, used for invite and device tokens.
        /// </summary>
        private static string CreateToken()
        {
            byte[] bytes = new byte[32];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) { random.GetBytes(bytes); }
            return BitConverter.ToString(bytes).Replace(Resources.Messages.aF(), Resources.Messages.B()).ToLowerInvariant();
        }

        /// <summary>
        /// Always 44 Base64 characters; null is hashed as Messages.B().
        /// </summary>
        private static string Hash(string value) { using (SHA256 sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? Resources.Messages.B()))); }

        private string DeviceFile { get { return Path.Combine(Path.GetDirectoryName(path), Resources.Messages.mb()); } }

        /// <summary>
        /// Reads the device file once; later calls reuse the in-memory list. A missing file gives
        /// an empty list.
        /// </summary>
        private void LoadDevices()
        {
            lock (AccountStateGate)
            {
            if (devices != null) { return; }
            devices = File.Exists(DeviceFile) ? ArchiveService.CreateSerializer().Deserialize<List<MobileDevice>>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(DeviceFile), null, DataProtectionScope.CurrentUser))) : new List<MobileDevice>();
            }
        }

        /// <summary>
        /// Writes through a staging file; replacing an existing file keeps the previous one as
        /// DeviceFile plus Messages.ah().
        /// </summary>
        private void SaveDevices()
        {
            lock (AccountStateGate)
            {
            string staging = DeviceFile + Resources.Messages.IL();
            File.WriteAllBytes(staging, ProtectedData.Protect(Encoding.UTF8.GetBytes(ArchiveService.CreateSerializer().Serialize(devices)), null, DataProtectionScope.CurrentUser));
            if (File.Exists(DeviceFile)) { File.Replace(staging, DeviceFile, DeviceFile + Resources.Messages.ah()); }
            else { File.Move(staging, DeviceFile); }
            }
        }

        /// <summary>
        /// Writes the account file, updates the fingerprint to match it, then prunes logins, since
        /// changed accounts give new security stamps.
        /// </summary>
        private void SaveUsers()
        {
            lock (AccountStateGate)
            {
            string json = ArchiveService.CreateSerializer().Serialize(users);
            FileProtection.WriteEncryptedFile(path, json);
            fingerprint = Hash(json);
            LoadDesktopLogins();
            if (RebuildSessions()) { SaveDesktopLogins(); }
            }
        }

        /// <summary>
        /// Allowed only while there is no usable EQ account. It reuses an existing account named EQ
        /// or adds one, sets its password and recovery email, saves, and then signs in without
        /// remembering.
        /// </summary>
        public string SetupFirstAdmin(string password, string confirmation, out UserSession session, string recoveryEmail = "")
        {
            lock (AccountStateGate)
            {
            LoadUsers();
            if (!HasNoEnabledAdmin()) { throw new Exception(Resources.Messages.mC()); }
            if ((password ?? Resources.Messages.B()).Length < 8 || password.Length > 128 || password != confirmation) { throw new Exception(Resources.Messages.EZ()); }
            UserAccount owner = users.Find(user => string.Equals(user.username, Resources.Messages.EQ(), StringComparison.OrdinalIgnoreCase));
            if (owner == null) { owner = new UserAccount { username = Resources.Messages.EQ() }; users.Add(owner); }
            owner.recoveryEmail = recoveryEmail;
            owner.password = HashPassword(password);
            owner.role = Resources.Messages.EQ();
            owner.enabled = true;
            SaveUsers();
            return SignIn(Resources.Messages.EQ(), password, out session);
            }
        }

        /// <summary>
        /// Writes the account file of a new profile generation into its staging folder: one
        /// enabled owner with the given name, recovery address and password.
        /// </summary>
        internal void WriteOwnerAccount(string username, string recoveryEmail, string folder, string password)
        {
            // The file goes into a copy of the account file's parent folder under folder: with
            // path a/accounts/users.dat and folder s, it is written to s/accounts/users.dat. The
            // current account list is left unchanged.
            string file = Path.Combine(folder, Path.GetFileName(Path.GetDirectoryName(path)), Path.GetFileName(path));
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            FileProtection.WriteEncryptedFile(file, ArchiveService.CreateSerializer().Serialize(new[] { new UserAccount { username = username, recoveryEmail = recoveryEmail, password = HashPassword(password), role = Resources.Messages.EQ() } }));
        }

        /// <summary>
        /// Devices are loaded first because DescribeUser reads them.
        /// </summary>
        public object GetUserDetails()
        {
            lock (AccountStateGate)
            {
            LoadUsers();
            LoadDevices();
            return users.Select(user => DescribeUser(user)).ToArray();
            }
        }

        /// <summary>
        /// Every account it writes has role Mk; role is read only to reject EQ. The name is
        /// trimmed, lowercased and must match pattern md. A new account needs a password of at
        /// least 8 characters. For an existing account, Messages.B() keeps the current password and
        /// any other value must be 8 to 128 characters. Null permissions keep the current ones.
        /// </summary>
        public void CreateOrUpdateUser(string username, string password, bool enabled, string role = "user", string[] permissions = null)
        {
            lock (AccountStateGate)
            {
            LoadUsers();
            if (permissions != null && (permissions.Length == 0 || permissions.Any(permission => !PagePermissions.Contains(permission))))
            {
            throw new Exception(Resources.Messages.mc());
            }
            if (role == Resources.Messages.EQ()) { throw new Exception(Resources.Messages.mD()); }
            role = Resources.Messages.Mk();
            username = (username ?? Resources.Messages.B()).Trim().ToLowerInvariant();
            if (!Regex.IsMatch(username, Resources.Messages.md())) { throw new Exception(Resources.Messages.mE()); }
            UserAccount account = users.Find(user => string.Equals(user.username, username, StringComparison.OrdinalIgnoreCase));
            // Existing EQ accounts and deleted accounts cannot be changed here.
            if (account != null && account.role == Resources.Messages.EQ()) { throw new Exception(Resources.Messages.me()); }
            if (account != null && account.deleted) { throw new Exception(Resources.Messages.mF()); }
            if (account == null && (password ?? Resources.Messages.B()).Length < 8) { throw new Exception(Resources.Messages.mf()); }
            if ((password ?? Resources.Messages.B()).Length > 128 || password != Resources.Messages.B() && password.Length < 8) { throw new Exception(Resources.Messages.mG()); }
            if (account == null) { account = new UserAccount { username = username, role = Resources.Messages.Mk() }; users.Add(account); }
            bool roleChanged = account.role != role;
            // Permissions that filter down to nothing, such as KM alone, are rejected before
            // anything is changed.
            if (permissions != null) { string[] filtered = FilterPermissions(Resources.Messages.Mk(), permissions); if (filtered.Length == 0) { throw new Exception(Resources.Messages.mg()); } account.permissions = filtered; }
            account.role = role;
            account.enabled = enabled;
            if (password != Resources.Messages.B()) { account.password = HashPassword(password); }
            // Disabling the account, giving it a new password or changing its role disables its
            // devices and drops its invites, matching the name exactly. SaveUsers then prunes its
            // logins through the changed stamp.
            if (!enabled || password != Resources.Messages.B() || roleChanged)
            {
            LoadDevices();
            foreach (MobileDevice device in devices.Where(candidate => candidate.username == username)) { device.enabled = false; }
            SaveDevices();
            foreach (string key in invites.Where(invite => invite.Value.username == username).Select(invite => invite.Key).ToArray()) { invites.Remove(key); }
            }
            SaveUsers();
            }
        }

        /// <summary>
        /// Only an enabled, non-deleted Mk user, named exactly, can be invited. The label ab may be
        /// at most 80 characters and becomes EK when blank. Expired invites and earlier ones for
        /// the same user are removed first, so each user has at most one live invite. The token is
        /// returned raw, but only its hash is kept, for 15 minutes, along with ac.
        /// </summary>
        public string CreateInvite(string aa, string ab, string ac)
        {
            lock (AccountStateGate)
            {
            LoadUsers();
            if (!users.Any(ah => ah.username == aa && ah.role == Resources.Messages.Mk() && ah.enabled && !ah.deleted)) { throw new Exception(Resources.Messages.mH()); }
            if ((ab ?? Resources.Messages.B()).Length > 80) { throw new Exception(Resources.Messages.mh()); }
            foreach (string ad in invites.Where(af => af.Value.expires < DateTime.UtcNow || af.Value.username == aa).Select(ag => ag.Key).ToArray()) { invites.Remove(ad); }
            string ae = CreateToken();
            invites[Hash(ae)] = new License { username = aa, label = String.IsNullOrWhiteSpace(ab) ? Resources.Messages.EK() : ab.Trim(), license = ac, expires = DateTime.UtcNow.AddMinutes(15) };
            return ae;
            }
        }

        /// <summary>
        /// Throws unless the token names an unexpired invite whose user is still an enabled,
        /// non-deleted Mk account, then returns the stored text.
        /// </summary>
        public string GetInviteLicense(string aa)
        {
            lock (AccountStateGate)
            {
            if (!invites.TryGetValue(Hash(aa), out License ab) || ab.expires < DateTime.UtcNow) { throw new Exception(Resources.Messages.mI()); }
            LoadUsers();
            if (!users.Any(ac => ac.username == ab.username && ac.enabled && !ac.deleted && ac.role == Resources.Messages.Mk())) { throw new Exception(Resources.Messages.mi()); }
            return ab.license;
            }
        }

        /// <summary>
        /// Validates first, so an invalid token throws instead of failing on the lookup.
        /// </summary>
        public string GetInviteUsername(string token) { lock (AccountStateGate) { GetInviteLicense(token); return invites[Hash(token)].username; } }

        /// <summary>
        /// Redeems an invite once: it registers a device with a new token and removes the invite.
        /// The device stores the hash of the user's stored password value, so a later password
        /// change stops AuthenticateDevice from accepting it. The session lasts a year and is
        /// marked mobile.
        /// </summary>
        public string RedeemInvite(string token, out UserSession session)
        {
            lock (AccountStateGate)
            {
            GetInviteLicense(token);
            License invite = invites[Hash(token)];
            LoadDevices();
            string deviceToken = CreateToken();
            string now = DateTime.UtcNow.ToString(Resources.Messages.p());
            devices.Add(new MobileDevice { id = Guid.NewGuid().ToString(Resources.Messages.af()), username = invite.username, label = invite.label, tokenHash = Hash(deviceToken), credentialHash = Hash(users.Find(user => user.username == invite.username).password), createdUtc = now, lastSeenUtc = now });
            SaveDevices();
            invites.Remove(Hash(token));
            session = new UserSession { username = invite.username, role = users.Find(user => user.username == invite.username).role, permissions = FilterPermissions(users.Find(user => user.username == invite.username).role, users.Find(user => user.username == invite.username).permissions), expires = DateTime.UtcNow.AddYears(1), mobile = true };
            return deviceToken;
            }
        }

        /// <summary>
        /// Reads the device token from cookie mJ. The device must be enabled, and its user must be
        /// an enabled, non-deleted Mk account whose stored password value still hashes to the
        /// device's credential hash. Otherwise the result is null.
        /// </summary>
        public UserSession AuthenticateDevice(string cookies)
        {
            lock (AccountStateGate)
            {
            LoadUsers();
            LoadDevices();
            string token = ReadCookie(cookies, Resources.Messages.mJ());
            if (token == Resources.Messages.B()) { return null; }
            string tokenHash = Hash(token);
            MobileDevice device = devices.Find(candidate => candidate.enabled && candidate.tokenHash == tokenHash);
            if (device == null || !users.Any(user => user.username == device.username && user.enabled && !user.deleted && user.role == Resources.Messages.Mk() && Hash(user.password) == device.credentialHash)) { return null; }
            // The last-seen time is rewritten at most once an hour, or when the stored value
            // cannot be parsed, so most requests do not write the file.
            if (!DateTime.TryParse(device.lastSeenUtc, out DateTime lastSeen) || lastSeen < DateTime.UtcNow.AddHours(-1)) { device.lastSeenUtc = DateTime.UtcNow.ToString(Resources.Messages.p()); SaveDevices(); }
            return new UserSession { username = device.username, role = users.Find(user => user.username == device.username).role, permissions = FilterPermissions(users.Find(user => user.username == device.username).role, users.Find(user => user.username == device.username).permissions), mobile = true, expires = DateTime.UtcNow.AddYears(1) };
            }
        }

        /// <summary>
        /// Splits on ';' and returns the text after the name and one more character from the first
        /// trimmed part that starts with name plus Messages.MH(). Returns Messages.B() when there
        /// is none.
        /// </summary>
        private static string ReadCookie(string cookies, string name)
        {
            string[] parts = (cookies ?? Resources.Messages.B()).Split(new char[] { ';' });
            for (int index = 0; index < parts.Length; index++)
            {
            string part = parts[index];
            if (part.Trim().StartsWith(name + Resources.Messages.MH())) { return part.Trim().Substring(name.Length + 1); }
            }
            return Resources.Messages.B();
        }

        /// <summary>
        /// Throws for an unknown id; a device that is already disabled is simply saved again.
        /// </summary>
        public void DisableDevice(string id)
        {
            lock (AccountStateGate)
            {
            LoadDevices();
            MobileDevice device = devices.Find(candidate => candidate.id == id);
            if (device == null) { throw new Exception(Resources.Messages.mj()); }
            device.enabled = false;
            SaveDevices();
            }
        }

        /// <summary>
        /// Disables every device whose token matches the device cookie; no match is not an error,
        /// and the file is saved either way.
        /// </summary>
        public void DisableDevicesByToken(string cookies)
        {
            lock (AccountStateGate)
            {
            LoadDevices();
            string tokenHash = Hash(ReadCookie(cookies, Resources.Messages.mJ()));
            foreach (MobileDevice device in devices.Where(candidate => candidate.tokenHash == tokenHash)) { device.enabled = false; }
            SaveDevices();
            }
        }

        /// <summary>
        /// Reads devices, so LoadDevices must have run; only enabled devices are listed.
        /// </summary>
        private global::App.Models.UserRoleSummary<string, string, string[], bool, bool, global::App.Models.DeviceLastSeen<string, string, string>[]> DescribeUser(UserAccount account) { return new global::App.Models.UserRoleSummary<string, string, string[], bool, bool, global::App.Models.DeviceLastSeen<string, string, string>[]>(account.username, account.role, FilterPermissions(account.role, account.permissions), account.enabled, account.deleted, devices.Where(device => device.username == account.username && device.enabled).Select(device => new global::App.Models.DeviceLastSeen<string, string, string>(device.id, device.label, device.lastSeenUtc)).ToArray()); }
        /// <summary>
        /// Seven accepted names. KL and KM pass validation, but FilterPermissions renames or drops
        /// them, except for the EQ role, which gets all seven.
        /// </summary>
        public static readonly string[] PagePermissions = new string[] { Resources.Messages.KL(), Resources.Messages.Ml(), Resources.Messages.Kk(), Resources.Messages.jz(), Resources.Messages.dg(), Resources.Messages.aY(), Resources.Messages.KM() };
        /// <summary>
        /// Lifetime of a remembered sign-in, and the cap on the lifetime reported by
        /// GetSessionCookieValue.
        /// </summary>
        private static readonly TimeSpan RememberedSignInDuration = TimeSpan.FromDays(30);
        /// <summary>
        /// One cloud cache entry per user. fingerprint is HashToken of the stored password value
        /// and decides whether salt and verifier can be reused.
        /// </summary>
        private class PasswordVerifier {
            public string fingerprint = Resources.Messages.B();
            public string salt = Resources.Messages.B();
            public string verifier = Resources.Messages.B();
        }
        /// <summary>
        /// A login record keyed by token hash. It lasts while the account's security stamp matches
        /// and expiresUtc lies ahead.
        /// </summary>
        sealed private class DesktopLogin {
            public DateTime expiresUtc;
            public string username = Resources.Messages.B();
            public string securityStamp = Resources.Messages.B();
        }
    }
}
