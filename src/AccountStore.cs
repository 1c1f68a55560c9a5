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
    internal class AccountStore
    {
        private object accountStateGate;
        private readonly string path;
        private string desktopSessionFileIdentity;
        private List<MobileDevice> devices;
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

        private static UserSession CloneSession(UserSession aa)
        {
            if (aa != null)
            {
                return new UserSession
                {
                    username = aa.username,
                    role = aa.role,
                    permissions = aa.permissions == null ? null : aa.permissions.ToArray(),
                    mobile = aa.mobile,
                    expires = aa.expires
                };
            }
            return null;
        }

        public static string[] FilterPermissions(string aa, string[] ab)
        {
            if (aa == Resources.Messages.EQ()) { return PagePermissions.ToArray(); }
            if (ab == null)
            {
                if (aa == Resources.Messages.ML()) { return new string[] { Resources.Messages.Ml(), Resources.Messages.Kk(), Resources.Messages.jz(), Resources.Messages.dg(), Resources.Messages.aY() }; }
                return new string[] { Resources.Messages.Kk(), Resources.Messages.aY() };
            }
            return ab.Where(ac => ac != Resources.Messages.KM()).Select(ad => ad == Resources.Messages.KL() ? Resources.Messages.Ml() : ad).Distinct().ToArray();
        }

        public static bool HasPermission(UserSession aa, string ab)
        {
            return aa != null && (aa.role == Resources.Messages.EQ() || FilterPermissions(aa.role, aa.permissions).Contains(ab));
        }

        public static bool IsAdmin(UserSession aa)
        {
            return aa != null && (aa.role == Resources.Messages.EQ() || FilterPermissions(aa.role, aa.permissions).Contains(Resources.Messages.Ml()));
        }

        public static bool IsAdminSession(UserSession aa) { return IsAdmin(aa); }

        private string fingerprint = Resources.Messages.B(); private List<UserAccount> users = new List<UserAccount>(); private readonly Dictionary<string, UserSession> sessions = new Dictionary<string, UserSession>(); private readonly Dictionary<string, Tuple<int, DateTime>> failures = new Dictionary<string, Tuple<int, DateTime>>(); private Dictionary<string, AccountStore.DesktopLogin> desktopLogins = new Dictionary<string, AccountStore.DesktopLogin>(); private readonly Dictionary<string, AccountStore.DesktopLogin> sessionLogins = new Dictionary<string, AccountStore.DesktopLogin>(); private readonly Dictionary<string, License> invites = new Dictionary<string, License>();
        public AccountStore(string aa)
        {
            lock (AccountStateGate)
            {
                path = aa;
            }
        }

        private void LoadUsers()
        {
            lock (AccountStateGate)
            {
            if (!FileProtection.EncryptedFileExists(path)) { throw new Exception(Resources.Messages.MM()); }
            string aa = FileProtection.ReadEncryptedFile(path);
            string ab;
            using (SHA256 ac = SHA256.Create())
            {
            ab = Convert.ToBase64String(ac.ComputeHash(Encoding.UTF8.GetBytes(aa)));
            }
            if (ab == fingerprint) { return; }
            List<UserAccount> ad;
            try { ad = ArchiveService.CreateSerializer().Deserialize<List<UserAccount>>(aa); }
            catch { throw new Exception(Resources.Messages.Mm()); }
            if (ad == null) { throw new Exception(Resources.Messages.MN()); }
            HashSet<string> ae = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (UserAccount af in ad)
            {
            if (!Regex.IsMatch(af.username ?? Resources.Messages.B(), Resources.Messages.Mn()) || !ae.Add(af.username) || (af.role != Resources.Messages.EQ() && af.role != Resources.Messages.Mk() && af.role != Resources.Messages.ML() && af.role != Resources.Messages.MO())) { throw new Exception(Resources.Messages.Mo()); }
            }
            foreach (UserAccount ag in ad)
            {
            if (ag.permissions != null && (ag.permissions.Length == 0 || ag.permissions.Any(ak => !PagePermissions.Contains(ak)))) { throw new Exception(Resources.Messages.MP()); }
            }
            bool ah = false;
            foreach (UserAccount ai in ad)
            {
            if (ai.role != Resources.Messages.EQ())
            {
            string[] aj = FilterPermissions(ai.role, ai.permissions);
            if (ai.role != Resources.Messages.Mk() || ai.permissions == null || !ai.permissions.SequenceEqual(aj))
            {
            ai.permissions = aj;
            ai.role = Resources.Messages.Mk();
            ah = true;
            }
            }
            }
            if (ah && !FileProtection.EncryptedFileExists(path + Resources.Messages.Mp())) { FileProtection.WriteEncryptedFile(path + Resources.Messages.Mp(), aa); }
            if (HashPlainPasswords(ad)) { ah = true; }
            users = ad;
            fingerprint = ab;
            LoadDesktopLogins();
            if (RebuildSessions())
            {
                SaveDesktopLogins();
            }
            if (ah) { SaveUsers(); }
            }
        }

        public bool HasUser(string aa)
        {
            lock (AccountStateGate)
            {
            LoadUsers();
            return users.Any(ad => String.Equals(ad.username, aa, StringComparison.OrdinalIgnoreCase));
            }
        }

        public bool HasNoEnabledAdmin()
        {
            lock (AccountStateGate)
            {
            LoadUsers();
            return !users.Any(ab => ab.enabled && ab.role == Resources.Messages.EQ() && (ab.password ?? Resources.Messages.B()).Length >= 8);
            }
        }

        public UserSession GetSession(string aa) { return ResolveSession(aa, true); }

        public UserSession ResolveSession(string aa, bool ab)
        {
            lock (AccountStateGate)
            {
            LoadUsers();
            LoadDesktopLogins();
            UserSession ac = FindSession(ReadCookie(aa, Resources.Messages.MQ()), ab);
            if (ac == null) { return AuthenticateDevice(aa); }
            return CloneSession(ac);
            }
        }

        public string GetSessionCookie(string aa) { return GetSessionCookieValue(aa, true); }

        public string GetSessionCookieValue(string aa, bool ab)
        {
            lock (AccountStateGate)
            {
            LoadUsers();
            LoadDesktopLogins();
            string ac = ReadCookie(aa, Resources.Messages.MQ());
            UserSession ad = FindSession(ac, ab);
            if (ad == null) { return Resources.Messages.B(); }
            string ae = Resources.Messages.Mq() + ac + Resources.Messages.MR();
            if (desktopLogins.ContainsKey(Hash(ac)))
            {
            TimeSpan aj = ad.expires - DateTime.UtcNow;
            double af = Math.Ceiling(aj.TotalSeconds);
            ae += Resources.Messages.Mr() + (int)Math.Max(0, Math.Min(af, RememberedSignInDuration.TotalSeconds));
            }
            return ae + Resources.Messages.JU();
            }
        }

        private static bool FixedTimeEquals(string aa, string ab)
        {
            byte[] ac, ad;
            using (SHA256 ae = SHA256.Create())
            {
            ac = ae.ComputeHash(Encoding.UTF8.GetBytes(aa ?? Resources.Messages.B()));
            ad = ae.ComputeHash(Encoding.UTF8.GetBytes(ab ?? Resources.Messages.B()));
            }
            int af = 0;
            for (int ag = 0; ag < ac.Length; ag++) { af |= ac[ag] ^ ad[ag]; }
            return af == 0;
        }

        /// <summary>
        /// The stored form of a password: a random Base64 salt and the KeyDerivation.DeriveKey key
        /// of the password with it, after the "pbkdf2" marker, joined by ':'.
        /// </summary>
        private static string HashPassword(string aa)
        {
            byte[] ab = new byte[16];
            using (RandomNumberGenerator ac = RandomNumberGenerator.Create()) { ac.GetBytes(ab); }
            string ad = Convert.ToBase64String(ab);
            return "pbkdf2:" + ad + ":" + KeyDerivation.DeriveKey(aa, ad);
        }

        /// <summary>
        /// The marker, salt and key of a password stored by HashPassword; null for any other value.
        /// </summary>
        private static string[] ReadPasswordHash(string aa) { string[] ab = (aa ?? Resources.Messages.B()).Split(':'); return ab.Length == 3 && ab[0] == "pbkdf2" ? ab : null; }

        private static bool VerifyPassword(string aa, string ab) { string[] ac = ReadPasswordHash(aa); return ac != null && FixedTimeEquals(ac[2], KeyDerivation.DeriveKey(ab ?? Resources.Messages.B(), ac[1])); }

        /// <summary>
        /// Hashes every password of 8 or more characters that an earlier version kept in plain
        /// text, and tells whether any was.
        /// </summary>
        private static bool HashPlainPasswords(List<UserAccount> aa)
        {
            bool ab = false;
            foreach (UserAccount ac in aa.Where(ad => (ad.password ?? Resources.Messages.B()).Length >= 8 && ReadPasswordHash(ad.password) == null)) { ac.password = HashPassword(ac.password); ab = true; }
            return ab;
        }

        public string SignIn(string aa, string ab, out UserSession ac) { return SignInInternal(aa, ab, out ac, false); }

        public string SignInInternal(string aa, string ab, out UserSession ac, bool ad)
        {
            lock (AccountStateGate)
            {
            this.LoadUsers();
            if (this.HasNoEnabledAdmin()) { throw new Exception(Resources.Messages.MS()); }
            string ae = (aa ?? Resources.Messages.B()).Trim().ToLowerInvariant();
            Tuple<int, DateTime> af;
            if (failures.TryGetValue(ae, out af) && af.Item1 >= 5 && af.Item2 > DateTime.UtcNow) { throw new Exception(Resources.Messages.Ms()); }
            UserAccount ag = users.Find(ah => ah.enabled && !ah.deleted && String.Equals(ah.username, ae, StringComparison.OrdinalIgnoreCase) && (ah.password ?? Resources.Messages.B()).Length >= 8);
            if (ag == null || !VerifyPassword(ag.password, ab))
            {
            int ai = af != null && af.Item2 > DateTime.UtcNow ? af.Item1 + 1 : 1;
            failures[ae] = Tuple.Create(ai, DateTime.UtcNow.AddMinutes(5));
            throw new Exception(Resources.Messages.MT());
            }
            failures.Remove(ae);
            this.LoadDesktopLogins();
            if (ad) { this.RebuildSessions(); }
            Dictionary<string, AccountStore.DesktopLogin> aj = ad ? desktopLogins : sessionLogins;
            if (aj.Count >= 10000) { throw new Exception(Resources.Messages.Mt()); }
            byte[] ak = new byte[32];
            using (RandomNumberGenerator al = RandomNumberGenerator.Create())
            {
            al.GetBytes(ak);
            }
            string am = BitConverter.ToString(ak).Replace(Resources.Messages.aF(), Resources.Messages.B());
            string an = Hash(am);
            DateTime ao = ad ? DateTime.UtcNow.Add(RememberedSignInDuration) : DateTime.MaxValue;
            ac = CreateSession(ag, ao);
            aj[an] = new AccountStore.DesktopLogin { username = ag.username, securityStamp = ComputeSecurityStamp(ag), expiresUtc = ao };
            sessions[an] = CloneSession(ac);
            if (ad)
            {
            try
            {
            SaveDesktopLogins();
            }
            catch
            {
            desktopLogins.Remove(an);
            sessions.Remove(an);
            throw;
            }
            }
            return am;
            }
        }

        public void SignOut(string aa) { RevokeSession(aa, true); }

        public void RevokeSession(string aa, bool ab)
        {
            lock (AccountStateGate)
            {
            LoadUsers();
            LoadDesktopLogins();
            string ac = ReadCookie(aa, Resources.Messages.MQ());
            if (!IsSessionToken(ac)) { return; }
            string ad = Hash(ac);
            if (!ab && desktopLogins.ContainsKey(ad)) { return; }
            sessions.Remove(ad);
            sessionLogins.Remove(ad);
            if (desktopLogins.Remove(ad)) { SaveDesktopLogins(); }
            }
        }

        internal string ResetAccountFile { get { return path; } }

        private UserAccount GetOwnerCopy()
        {
            lock (AccountStateGate)
            {
            LoadUsers();
            UserAccount[] aa = users.Where(ac => ac.role == Resources.Messages.EQ() && ac.enabled && !ac.deleted).ToArray();
            UserAccount ab = users.SingleOrDefault(ad => ad.role == Resources.Messages.EQ() && String.Equals(ad.username, Resources.Messages.EQ(), StringComparison.OrdinalIgnoreCase));
            if (ab != null && (!ab.enabled || ab.deleted)) { throw new Exception(Resources.Messages.MU()); }
            if (ab == null && aa.Length != 1) { throw new Exception(Resources.Messages.Mu()); }
            if (ab == null) { ab = aa[0]; }
            if ((ab.password ?? Resources.Messages.B()).Length < 8) { throw new Exception(Resources.Messages.MU()); }
            return ArchiveService.CreateSerializer().Deserialize<UserAccount>(ArchiveService.CreateSerializer().Serialize(ab));
            }
        }

        internal string ExportPrimaryAdmin()
        {
            lock (AccountStateGate)
            {
            UserAccount aa = GetOwnerCopy();
            aa.recoveryEmail = Resources.Messages.B();
            aa.deleted = false;
            aa.enabled = true;
            aa.role = Resources.Messages.EQ();
            return ArchiveService.CreateSerializer().Serialize(new[] { aa });
            }
        }

        internal List<UserAccount> ExportUsers()
        {
            lock (AccountStateGate)
            {
            LoadUsers();
            return ArchiveService.CreateSerializer().Deserialize<List<UserAccount>>(ArchiveService.CreateSerializer().Serialize(users.Where(ab => ab.role != Resources.Messages.EQ()).ToList()));
            }
        }

        internal static void ValidateUsers(List<UserAccount> aa)
        {
            if (aa == null || aa.Count > 500) { throw new Exception(Resources.Messages.MV()); }
            HashSet<string> ab = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (UserAccount ac in aa)
            {
            if (ac == null || !Regex.IsMatch(ac.username ?? Resources.Messages.B(), Resources.Messages.Mn()) || string.Equals(ac.username, Resources.Messages.EQ(), StringComparison.OrdinalIgnoreCase) || !ab.Add(ac.username) || ac.role != Resources.Messages.Mk() || (ac.password ?? Resources.Messages.B()).Length < 8 || ac.password.Length > 128 || ac.permissions == null || ac.permissions.Length == 0 || ac.permissions.Any(ad => !PagePermissions.Contains(ad)) || FilterPermissions(Resources.Messages.Mk(), ac.permissions).Length == 0 || (ac.recoveryEmail ?? Resources.Messages.B()).Length > 254) { throw new Exception(Resources.Messages.Mv()); }
            }
        }

        internal void EnsureOwnerNotDuplicated(List<UserAccount> aa)
        {
            lock (AccountStateGate)
            {
            ValidateUsers(aa);
            string ab = GetOwnerCopy().username;
            if (aa.Any(ad => string.Equals(ad.username, ab, StringComparison.OrdinalIgnoreCase))) { throw new Exception(Resources.Messages.MW()); }
            }
        }

        internal void ReplaceUsers(List<UserAccount> aa)
        {
            lock (AccountStateGate)
            {
            EnsureOwnerNotDuplicated(aa);
            HashPlainPasswords(aa);
            List<UserAccount> ab = new List<UserAccount> { GetOwnerCopy() };
            ab.AddRange(aa);
            string ac = ArchiveService.CreateSerializer().Serialize(ab);
            FileProtection.WriteEncryptedFile(path, ac);
            ImportUsers(ac);
            SaveDevices();
            }
        }

        internal string[] GetResetFiles()
        {
            lock (AccountStateGate)
            {
            string aa = Path.GetDirectoryName(Path.GetFullPath(path));
            string ab = Path.GetFileName(path);
            return !Directory.Exists(aa) ? new string[0] : Directory.GetFiles(aa).Where(ac => ab.Equals(Path.GetFileName(ac), StringComparison.OrdinalIgnoreCase) || Path.GetFileName(ac).StartsWith(ab + Resources.Messages.s(), StringComparison.OrdinalIgnoreCase) || new[] { Resources.Messages.mb(), Resources.Messages.Mz(), Resources.Messages.Mw() }.Any(current => Path.GetFileName(ac).Equals(current, StringComparison.OrdinalIgnoreCase) || Path.GetFileName(ac).StartsWith(current + Resources.Messages.s(), StringComparison.OrdinalIgnoreCase))).ToArray();
            }
        }

        internal void ImportUsers(string aa)
        {
            lock (AccountStateGate)
            {
            this.users = ArchiveService.CreateSerializer().Deserialize<List<UserAccount>>(aa);
            this.fingerprint = Hash(aa);
            this.ClearAllLogins();
            this.failures.Clear();
            this.invites.Clear();
            this.devices = new List<MobileDevice>();
            }
        }

        private string CloudCachePath { get { return Path.Combine(Path.GetDirectoryName(path), Resources.Messages.Mw()); } }

        public object GetCloudUsers()
        {
            lock (AccountStateGate)
            {
            LoadUsers();
            return users.Where(ab => !ab.deleted).Select(ac => new global::App.Models.AccountAccess<string, bool, bool, string[]>(ac.username, ac.enabled, ac.onlineEnabled, FilterPermissions(ac.role, ac.permissions))).ToArray();
            }
        }

        public void SetOnlineUsers(string[] aa)
        {
            lock (AccountStateGate)
            {
            LoadUsers();
            if (aa == null || aa.Length > 500 || aa.Distinct().Count() != aa.Length || aa.Any(ac => !users.Any(ad => ad.username == ac && !ad.deleted))) { throw new Exception(Resources.Messages.MX()); }
            foreach (UserAccount ab in users) { ab.onlineEnabled = !ab.deleted && aa.Contains(ab.username); }
            SaveUsers();
            }
        }

        public UserSession GetOnlineSession(string aa)
        {
            lock (AccountStateGate)
            {
            LoadUsers();
            UserAccount ab = users.Find(ac => ac.username == aa && ac.enabled && !ac.deleted && ac.onlineEnabled);
            if (ab == null) { throw new UnauthorizedAccessException(Resources.Messages.Mx()); }
            return new UserSession { username = ab.username, role = ab.role, permissions = FilterPermissions(ab.role, ab.permissions), expires = DateTime.UtcNow.AddMinutes(10) };
            }
        }

        public object[] BuildCloudCache()
        {
            for (int aa = 0; aa < 3; aa++)
            {
            UserAccount[] ab;
            string ac;
            Dictionary<string, AccountStore.PasswordVerifier> ad;
            lock (AccountStateGate)
            {
            LoadUsers();
            ac = this.fingerprint;
            ab = ArchiveService.CreateSerializer().Deserialize<UserAccount[]>(ArchiveService.CreateSerializer().Serialize(users.Where(ag => ag.onlineEnabled && !ag.deleted).ToArray()));
            ad = FileProtection.EncryptedFileExists(CloudCachePath) ? ArchiveService.CreateSerializer().Deserialize<Dictionary<string, AccountStore.PasswordVerifier>>(FileProtection.ReadEncryptedFile(CloudCachePath)) : new Dictionary<string, AccountStore.PasswordVerifier>();
            }
            List<object> ae = new List<object>();
            foreach (UserAccount af in ab)
            {
            string ag = KeyDerivation.HashToken(af.password);
            if (!ad.TryGetValue(af.username, out AccountStore.PasswordVerifier ah) || ah.fingerprint != ag)
            {
            // A stored password hash already holds the salt and key the cloud verifies against.
            string[] al = ReadPasswordHash(af.password);
            AccountStore.PasswordVerifier ai = new AccountStore.PasswordVerifier { fingerprint = ag, salt = al != null ? al[1] : Convert.ToBase64String(Guid.NewGuid().ToByteArray()) };
            ah = ai;
            ah.verifier = al != null ? al[2] : KeyDerivation.DeriveKey(af.password, ah.salt);
            ad[af.username] = ah;
            }
            List<string> aj = FilterPermissions(af.role, af.permissions).Where(ak => new string[] { Resources.Messages.Ml(), Resources.Messages.Kk(), Resources.Messages.jz(), Resources.Messages.dg() }.Contains(ak)).ToList();
            if (IsAdminSession(new UserSession { role = af.role, permissions = af.permissions })) { aj.Add(Resources.Messages.dN()); }
            ae.Add(new global::App.Models.AccountCredentials<string, string, string, string[], bool>(af.username, ah.salt, ah.verifier, aj.ToArray(), af.enabled && af.password.Length >= 8));
            }
            lock (AccountStateGate)
            {
            LoadUsers();
            if (fingerprint != ac) { continue; }
            FileProtection.WriteEncryptedFile(CloudCachePath, ArchiveService.CreateSerializer().Serialize(ad));
            return ae.ToArray();
            }
            }
            throw new IOException(Resources.Messages.MY());
        }

        public void SetUserDeleted(string aa, bool ab)
        {
            lock (AccountStateGate)
            {
            LoadUsers();
            UserAccount aaa = users.Find(aaaa => String.Equals(aaaa.username, aa, StringComparison.OrdinalIgnoreCase));
            if (aaa == null) { throw new Exception(Resources.Messages.My()); }
            if (aaa.role == Resources.Messages.EQ()) { throw new Exception(Resources.Messages.MZ()); }
            bool aab = aaa.deleted;
            bool aac = aaa.enabled;
            bool aad = aaa.onlineEnabled;
            aaa.deleted = ab;
            aaa.enabled = false;
            aaa.onlineEnabled = false;
            try { SaveUsers(); }
            catch { aaa.deleted = aab; aaa.enabled = aac; aaa.onlineEnabled = aad; throw; }
            RemoveUserLogins(aaa.username);
            foreach (string aae in invites.Where(aaf => String.Equals(aaf.Value.username, aaa.username, StringComparison.OrdinalIgnoreCase)).Select(Q => Q.Key).ToArray()) { invites.Remove(aae); }
            LoadDevices();
            foreach (MobileDevice aaf in devices.Where(aag => String.Equals(aag.username, aaa.username, StringComparison.OrdinalIgnoreCase))) { aaf.enabled = false; }
            SaveDevices();
            }
        }

        private string DesktopSessionFile { get { return Path.Combine(Path.GetDirectoryName(path), Resources.Messages.Mz()); } }

        private static bool IsSessionToken(string aa) { return aa != null && aa.Length == 64 && aa.All(ab => ab >= '0' && ab <= '9' || ab >= 'a' && ab <= 'f' || ab >= 'A' && ab <= 'F'); }
        private static string ComputeSecurityStamp(UserAccount aa) { return Hash(ArchiveService.CreateSerializer().Serialize(new global::App.Models.UserAccount<string, string, string, string[], bool, bool>(aa.username.ToLowerInvariant(), aa.password, aa.role, FilterPermissions(aa.role, aa.permissions).OrderBy(ab => ab, StringComparer.Ordinal).ToArray(), aa.enabled, aa.deleted))); }
        private static UserSession CreateSession(UserAccount aa, DateTime ab) { return new UserSession { username = aa.username, role = aa.role, permissions = FilterPermissions(aa.role, aa.permissions), expires = ab }; }
        private string GetDesktopSessionFileIdentity()
        {
            FileInfo aa = new FileInfo(DesktopSessionFile);
            return aa.Exists ? aa.Length + Resources.Messages.ai() + aa.LastWriteTimeUtc.Ticks + Resources.Messages.ai() + aa.CreationTimeUtc.Ticks : Resources.Messages.mA();
        }

        private void LoadDesktopLogins()
        {
            lock (AccountStateGate)
            {
            string aa = GetDesktopSessionFileIdentity();
            if (aa == desktopSessionFileIdentity) { return; }
            Dictionary<string, AccountStore.DesktopLogin> ab = new Dictionary<string, AccountStore.DesktopLogin>();
            if (aa != Resources.Messages.mA()) { try { if (new FileInfo(DesktopSessionFile).Length > 4194304) { throw new Exception(); } ab = ArchiveService.CreateSerializer().Deserialize<Dictionary<string, AccountStore.DesktopLogin>>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(DesktopSessionFile), null, DataProtectionScope.CurrentUser))); if (ab == null || ab.Count > 10000) { throw new Exception(); } foreach (KeyValuePair<string, AccountStore.DesktopLogin> ac in ab) { if (ac.Key == null || ac.Key.Length != 44 || ac.Value == null || string.IsNullOrEmpty(ac.Value.username) || string.IsNullOrEmpty(ac.Value.securityStamp)) { throw new Exception(); } } } catch { ab = new Dictionary<string, AccountStore.DesktopLogin>();} }
            desktopLogins = ab;
            desktopSessionFileIdentity = aa;
            if (RebuildSessions()) { SaveDesktopLogins(); }
            }
        }

        private bool RebuildSessions()
        {
            lock (AccountStateGate)
            {
            sessions.Clear();
            DateTime aa = DateTime.UtcNow;
            PruneLogins(sessionLogins, aa);
            return PruneLogins(desktopLogins, aa);
            }
        }

        private bool PruneLogins(Dictionary<string, AccountStore.DesktopLogin> aa, DateTime ab)
        {
            bool ac = false;
            foreach (KeyValuePair<string, AccountStore.DesktopLogin> ad in aa.ToArray())
            {
            UserAccount ae = users.Find(af => af.enabled && !af.deleted && (af.password ?? Resources.Messages.B()).Length >= 8 && string.Equals(af.username, ad.Value.username, StringComparison.OrdinalIgnoreCase));
            if (ae == null || ad.Value.expiresUtc <= ab || !FixedTimeEquals(ad.Value.securityStamp, ComputeSecurityStamp(ae)))
            {
            aa.Remove(ad.Key);
            ac = true;
            }
            else
            {
            sessions[ad.Key] = CreateSession(ae, ad.Value.expiresUtc);
            }
            }
            return ac;
        }

        private UserSession FindSession(string aa, bool ab)
        {
            if (!IsSessionToken(aa)) { return null; }
            string ac = Hash(aa);
            return sessions.TryGetValue(ac, out UserSession ad) && ad.expires > DateTime.UtcNow && (ab || !desktopLogins.ContainsKey(ac)) ? ad : null;
        }

        private void SaveDesktopLogins()
        {
            lock (AccountStateGate)
            {
            Directory.CreateDirectory(Path.GetDirectoryName(DesktopSessionFile));
            string aa = DesktopSessionFile + Resources.Messages.IL();
            byte[] ab = Encoding.UTF8.GetBytes(ArchiveService.CreateSerializer().Serialize(desktopLogins));
            if (ab.Length > 3145728) { throw new IOException(Resources.Messages.ma()); }
            try
            {
            File.WriteAllBytes(aa, ProtectedData.Protect(ab, null, DataProtectionScope.CurrentUser));
            if (File.Exists(DesktopSessionFile)) { File.Replace(aa, DesktopSessionFile, null); }
            else { File.Move(aa, DesktopSessionFile); }
            desktopSessionFileIdentity = GetDesktopSessionFileIdentity();
            }
            finally
            {
            if (File.Exists(aa)) { File.Delete(aa); }
            }
            }
        }

        private void RemoveUserLogins(string aa)
        {
            lock (AccountStateGate)
            {
            LoadDesktopLogins();
            RemoveLoginsFor(sessionLogins, aa);
            if (RemoveLoginsFor(desktopLogins, aa)) { SaveDesktopLogins(); }
            }
        }

        private bool RemoveLoginsFor(Dictionary<string, AccountStore.DesktopLogin> aa, string ab)
        {
            string[] ac = aa.Where(ad => String.Equals(ad.Value.username, ab, StringComparison.OrdinalIgnoreCase)).Select(ae => ae.Key).ToArray();
            foreach (string ad in ac)
            {
            aa.Remove(ad);
            sessions.Remove(ad);
            }
            return ac.Length > 0;
        }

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

        public string GetRecoveryEmail()
        {
            lock (AccountStateGate)
            {
            LoadUsers();
            UserAccount aa = users.Find(ab => ab.enabled && ab.role == Resources.Messages.EQ());
            return aa != null ? aa.recoveryEmail ?? Resources.Messages.B() : Resources.Messages.B();
            }
        }

        public string GetAdminFingerprint()
        {
            lock (AccountStateGate)
            {
            LoadUsers();
            UserAccount aa = users.Find(ab => ab.enabled && ab.role == Resources.Messages.EQ());
            return aa == null ? Resources.Messages.B() : Hash(aa.username + Resources.Messages.ai() + aa.password + Resources.Messages.ai() + aa.recoveryEmail);
            }
        }

        public void SetRecoveryEmail(string aa)
        {
            lock (AccountStateGate)
            {
            LoadUsers();
            UserAccount ab = users.Find(ac => ac.enabled && ac.role == Resources.Messages.EQ());
            if (ab == null) { throw new Exception(Resources.Messages.mB()); }
            ab.recoveryEmail = aa;
            SaveUsers();
            }
        }

        public void ChangePassword(string aa, string ab)
        {
            lock (AccountStateGate)
            {
            LoadUsers();
            if ((aa ?? Resources.Messages.B()).Length < 8 || aa.Length > 128 || aa != ab) { throw new Exception(Resources.Messages.EZ()); }
            UserAccount ac = users.Find(ad => ad.enabled && ad.role == Resources.Messages.EQ());
            if (ac == null) { throw new Exception(Resources.Messages.mB()); }
            ac.password = HashPassword(aa);
            SaveUsers();
            RemoveUserLogins(ac.username);
            failures.Clear();
            invites.Clear();
            }
        }

        internal bool IsAccountFile(string aa)
        {
            string ab = Path.Combine(aa, Resources.Messages.Iw(), Resources.Messages.IX());
            return string.Equals(Path.GetFullPath(path), Path.GetFullPath(ab), StringComparison.OrdinalIgnoreCase);
        }

        internal bool HasRecoveryEmail(string aa)
        {
            lock (AccountStateGate)
            {
            LoadUsers();
            return users.Any(hh => hh.role == Resources.Messages.EQ() && string.Equals(hh.recoveryEmail, aa, StringComparison.OrdinalIgnoreCase));
            }
        }

        private static string CreateToken()
        {
            byte[] aa = new byte[32];
            using (RandomNumberGenerator ab = RandomNumberGenerator.Create()) { ab.GetBytes(aa); }
            return BitConverter.ToString(aa).Replace(Resources.Messages.aF(), Resources.Messages.B()).ToLowerInvariant();
        }

        private static string Hash(string aa) { using (SHA256 ab = SHA256.Create()) return Convert.ToBase64String(ab.ComputeHash(Encoding.UTF8.GetBytes(aa ?? Resources.Messages.B()))); }

        private string DeviceFile { get { return Path.Combine(Path.GetDirectoryName(path), Resources.Messages.mb()); } }

        private void LoadDevices()
        {
            lock (AccountStateGate)
            {
            if (devices != null) { return; }
            devices = File.Exists(DeviceFile) ? ArchiveService.CreateSerializer().Deserialize<List<MobileDevice>>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(DeviceFile), null, DataProtectionScope.CurrentUser))) : new List<MobileDevice>();
            }
        }

        private void SaveDevices()
        {
            lock (AccountStateGate)
            {
            string aa = DeviceFile + Resources.Messages.IL();
            File.WriteAllBytes(aa, ProtectedData.Protect(Encoding.UTF8.GetBytes(ArchiveService.CreateSerializer().Serialize(devices)), null, DataProtectionScope.CurrentUser));
            if (File.Exists(DeviceFile)) { File.Replace(aa, DeviceFile, DeviceFile + Resources.Messages.ah()); }
            else { File.Move(aa, DeviceFile); }
            }
        }

        private void SaveUsers()
        {
            lock (AccountStateGate)
            {
            string aa = ArchiveService.CreateSerializer().Serialize(users);
            FileProtection.WriteEncryptedFile(path, aa);
            fingerprint = Hash(aa);
            LoadDesktopLogins();
            if (RebuildSessions()) { SaveDesktopLogins(); }
            }
        }

        public string SetupFirstAdmin(string aa, string ab, out UserSession ac, string ad = "")
        {
            lock (AccountStateGate)
            {
            LoadUsers();
            if (!HasNoEnabledAdmin()) { throw new Exception(Resources.Messages.mC()); }
            if ((aa ?? Resources.Messages.B()).Length < 8 || aa.Length > 128 || aa != ab) { throw new Exception(Resources.Messages.EZ()); }
            UserAccount ae = users.Find(af => string.Equals(af.username, Resources.Messages.EQ(), StringComparison.OrdinalIgnoreCase));
            if (ae == null) { ae = new UserAccount { username = Resources.Messages.EQ() }; users.Add(ae); }
            ae.recoveryEmail = ad;
            ae.password = HashPassword(aa);
            ae.role = Resources.Messages.EQ();
            ae.enabled = true;
            SaveUsers();
            return SignIn(Resources.Messages.EQ(), aa, out ac);
            }
        }

        /// <summary>
        /// Writes the account file of a new profile generation into its staging folder: one
        /// enabled owner with the given name, recovery address and password.
        /// </summary>
        internal void WriteOwnerAccount(string aa, string ab, string ac, string ad)
        {
            string ae = Path.Combine(ac, Path.GetFileName(Path.GetDirectoryName(path)), Path.GetFileName(path));
            Directory.CreateDirectory(Path.GetDirectoryName(ae));
            FileProtection.WriteEncryptedFile(ae, ArchiveService.CreateSerializer().Serialize(new[] { new UserAccount { username = aa, recoveryEmail = ab, password = HashPassword(ad), role = Resources.Messages.EQ() } }));
        }

        public object GetUserDetails()
        {
            lock (AccountStateGate)
            {
            LoadUsers();
            LoadDevices();
            return users.Select(ab => DescribeUser(ab)).ToArray();
            }
        }

        public void CreateOrUpdateUser(string aa, string ab, bool ac, string ad = "user", string[] ae = null)
        {
            lock (AccountStateGate)
            {
            LoadUsers();
            if (ae != null && (ae.Length == 0 || ae.Any(ap => !PagePermissions.Contains(ap))))
            {
            throw new Exception(Resources.Messages.mc());
            }
            if (ad == Resources.Messages.EQ()) { throw new Exception(Resources.Messages.mD()); }
            ad = Resources.Messages.Mk();
            aa = (aa ?? Resources.Messages.B()).Trim().ToLowerInvariant();
            if (!Regex.IsMatch(aa, Resources.Messages.md())) { throw new Exception(Resources.Messages.mE()); }
            UserAccount af = users.Find(ah => string.Equals(ah.username, aa, StringComparison.OrdinalIgnoreCase));
            if (af != null && af.role == Resources.Messages.EQ()) { throw new Exception(Resources.Messages.me()); }
            if (af != null && af.deleted) { throw new Exception(Resources.Messages.mF()); }
            if (af == null && (ab ?? Resources.Messages.B()).Length < 8) { throw new Exception(Resources.Messages.mf()); }
            if ((ab ?? Resources.Messages.B()).Length > 128 || ab != Resources.Messages.B() && ab.Length < 8) { throw new Exception(Resources.Messages.mG()); }
            if (af == null) { af = new UserAccount { username = aa, role = Resources.Messages.Mk() }; users.Add(af); }
            bool ag = af.role != ad;
            if (ae != null) { string[] ai = FilterPermissions(Resources.Messages.Mk(), ae); if (ai.Length == 0) { throw new Exception(Resources.Messages.mg()); } af.permissions = ai; }
            af.role = ad;
            af.enabled = ac;
            if (ab != Resources.Messages.B()) { af.password = HashPassword(ab); }
            if (!ac || ab != Resources.Messages.B() || ag)
            {
            LoadDevices();
            foreach (MobileDevice aj in devices.Where(ak => ak.username == aa)) { aj.enabled = false; }
            SaveDevices();
            foreach (string ak in invites.Where(al => al.Value.username == aa).Select(am => am.Key).ToArray()) { invites.Remove(ak); }
            }
            SaveUsers();
            }
        }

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

        public string GetInviteUsername(string aa) { lock (AccountStateGate) { GetInviteLicense(aa); return invites[Hash(aa)].username; } }

        public string RedeemInvite(string aa, out UserSession ab)
        {
            lock (AccountStateGate)
            {
            GetInviteLicense(aa);
            License ac = invites[Hash(aa)];
            LoadDevices();
            string ad = CreateToken();
            string ae = DateTime.UtcNow.ToString(Resources.Messages.p());
            devices.Add(new MobileDevice { id = Guid.NewGuid().ToString(Resources.Messages.af()), username = ac.username, label = ac.label, tokenHash = Hash(ad), credentialHash = Hash(users.Find(af => af.username == ac.username).password), createdUtc = ae, lastSeenUtc = ae });
            SaveDevices();
            invites.Remove(Hash(aa));
            ab = new UserSession { username = ac.username, role = users.Find(ag => ag.username == ac.username).role, permissions = FilterPermissions(users.Find(ah => ah.username == ac.username).role, users.Find(ai => ai.username == ac.username).permissions), expires = DateTime.UtcNow.AddYears(1), mobile = true };
            return ad;
            }
        }

        public UserSession AuthenticateDevice(string aa)
        {
            lock (AccountStateGate)
            {
            LoadUsers();
            LoadDevices();
            string ab = ReadCookie(aa, Resources.Messages.mJ());
            if (ab == Resources.Messages.B()) { return null; }
            string ac = Hash(ab);
            MobileDevice ad = devices.Find(ae => ae.enabled && ae.tokenHash == ac);
            if (ad == null || !users.Any(af => af.username == ad.username && af.enabled && !af.deleted && af.role == Resources.Messages.Mk() && Hash(af.password) == ad.credentialHash)) { return null; }
            if (!DateTime.TryParse(ad.lastSeenUtc, out DateTime ai) || ai < DateTime.UtcNow.AddHours(-1)) { ad.lastSeenUtc = DateTime.UtcNow.ToString(Resources.Messages.p()); SaveDevices(); }
            return new UserSession { username = ad.username, role = users.Find(af => af.username == ad.username).role, permissions = FilterPermissions(users.Find(ag => ag.username == ad.username).role, users.Find(ah => ah.username == ad.username).permissions), mobile = true, expires = DateTime.UtcNow.AddYears(1) };
            }
        }

        private static string ReadCookie(string aa, string ab)
        {
            string[] ac = (aa ?? Resources.Messages.B()).Split(new char[] { ';' });
            for (int ad = 0; ad < ac.Length; ad++)
            {
            string ae = ac[ad];
            if (ae.Trim().StartsWith(ab + Resources.Messages.MH())) { return ae.Trim().Substring(ab.Length + 1); }
            }
            return Resources.Messages.B();
        }

        public void DisableDevice(string aa)
        {
            lock (AccountStateGate)
            {
            LoadDevices();
            MobileDevice ab = devices.Find(ac => ac.id == aa);
            if (ab == null) { throw new Exception(Resources.Messages.mj()); }
            ab.enabled = false;
            SaveDevices();
            }
        }

        public void DisableDevicesByToken(string aa)
        {
            lock (AccountStateGate)
            {
            LoadDevices();
            string ab = Hash(ReadCookie(aa, Resources.Messages.mJ()));
            foreach (MobileDevice ac in devices.Where(ae => ae.tokenHash == ab)) { ac.enabled = false; }
            SaveDevices();
            }
        }

        private global::App.Models.UserRoleSummary<string, string, string[], bool, bool, global::App.Models.DeviceLastSeen<string, string, string>[]> DescribeUser(UserAccount aa) { string ab = aa.username, ac = aa.role; string[] ad = FilterPermissions(aa.role, aa.permissions); bool ae = aa.enabled; bool af = aa.deleted; return new global::App.Models.UserRoleSummary<string, string, string[], bool, bool, global::App.Models.DeviceLastSeen<string, string, string>[]>(ab, ac, ad, ae, af, devices.Where(ag => ag.username == aa.username && ag.enabled).Select(ah => new global::App.Models.DeviceLastSeen<string, string, string>(ah.id, ah.label, ah.lastSeenUtc)).ToArray()); }
        public static readonly string[] PagePermissions = new string[] { Resources.Messages.KL(), Resources.Messages.Ml(), Resources.Messages.Kk(), Resources.Messages.jz(), Resources.Messages.dg(), Resources.Messages.aY(), Resources.Messages.KM() };
        private static readonly TimeSpan RememberedSignInDuration = TimeSpan.FromDays(30);
        private class PasswordVerifier {
            public string fingerprint = Resources.Messages.B();
            public string salt = Resources.Messages.B();
            public string verifier = Resources.Messages.B();
        }
        sealed private class DesktopLogin {
            public DateTime expiresUtc;
            public string username = Resources.Messages.B();
            public string securityStamp = Resources.Messages.B();
        }
    }
}
