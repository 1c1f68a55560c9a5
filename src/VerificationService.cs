/*
 * Manages six-digit verification challenges and password-reset grants in memory and keeps
 * outgoing-mail settings in an encrypted file. IssueChallenge validates the address, applies rate
 * limits and then either stores only a salted hash of a generated code it mails out, or records a
 * remote id from the desktop prompt. VerifyChallenge consumes a challenge after at most five
 * attempts. IssueResetGrant builds on VerifyChallenge, and ConsumeResetGrant later spends the
 * grant once. Saving settings clears every outstanding challenge and grant.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using App.Models;

namespace CameraArchive
{
    internal sealed class VerificationService
    {
        readonly string configPath;
        private readonly Action<string, string> sender;
        /// <summary>
        /// Keyed by the hash of the grant string rather than the grant itself, so the dictionary
        /// never holds a usable grant.
        /// </summary>
        readonly Dictionary<string, ResetGrantRecord> resetGrants = new Dictionary<string, ResetGrantRecord>();
        internal Func<string, string, string> RequestDesktopCode = DesktopCodePrompt.ShowCode;
        internal Action<string, string, string, string> VerifyDesktopCode = DesktopCodePrompt.CheckCode;

        private sealed class ChallengeRecord
        {
            /// <summary>
            /// A record has either remoteId (desktop path) or hash (code path), never both;
            /// VerifyChallenge picks its check by whether remoteId is null.
            /// </summary>
            public string email, purpose, binding, hash, remoteId;
            public DateTime expires;
            public int attempts;
        }

        private sealed class ResetGrantRecord
        {
            public string email, binding;
            public DateTime expires;
        }

        readonly Dictionary<string, ChallengeRecord> challenges = new Dictionary<string, ChallengeRecord>();
        /// <summary>
        /// Last send time per purpose-plus-address key, used for the 60-second resend limit.
        /// </summary>
        readonly Dictionary<string, DateTime> sent = new Dictionary<string, DateTime>();
        /// <summary>
        /// Timestamps of issued challenges across all addresses; IssueChallenge trims those an hour
        /// old or more, so the queue bounds issuance to ten per rolling hour.
        /// </summary>
        readonly Queue<DateTime> requests = new Queue<DateTime>();
        public VerificationService(string dir, Action<string, string> sender = null)
        {
            configPath = Path.Combine(dir, Resources.Messages.oj());
            this.sender = sender;
        }

        internal MailSettings LoadSettings()
        {
            // With no settings file, a fresh default object is returned rather than an error.
            if (!FileProtection.EncryptedFileExists(configPath)) { return new MailSettings(); }
            return ArchiveService.CreateSerializer().Deserialize<MailSettings>(FileProtection.ReadEncryptedFile(configPath));
        }

        public bool Ready { get { return true; } }

        public static string ValidateEmail(string email)
        {
            email = (email ?? Resources.Messages.B()).Trim();
            // Length and character checks run before parsing, and every rejection, including the
            // parse failure below, surfaces as the same generic exception.
            if (email.Length > 254 || email.Any(IsNonAscii) || email.Contains(Resources.Messages.oK()) || email.Contains(Resources.Messages.P())) { throw new Exception(Resources.Messages.ok()); }
            try
            {
                var address = new MailAddress(email);
                // Requiring the parsed address to equal the input exactly rejects display-name
                // forms such as "Name <a@b>", and the index check rejects a leading '@'.
                if (address.Address != email || email.IndexOf('@') < 1) { throw new Exception(); }
                return email.ToLowerInvariant();
            }
            catch
            {
                throw new Exception(Resources.Messages.ok());
            }
        }

        public object GetSettingsSnapshot()
        {
            var settings = LoadSettings();
            // Reports only whether a password is stored, never the password itself.
            return new { host = settings.host, from = settings.from, username = settings.username, port = settings.port, configured = settings.password != Resources.Messages.B(), ready = Ready };
        }

        public void SaveSettings(Dictionary<string, object> values)
        {
            var current = LoadSettings();
            var updated = new MailSettings
            {
                host = ArchiveService.GetString(values, Resources.Messages.oL()).Trim(),
                from = ValidateEmail(ArchiveService.GetString(values, Resources.Messages.ol())),
                username = ArchiveService.GetString(values, Resources.Messages.cU()).Trim(),
                password = ArchiveService.GetString(values, Resources.Messages.aA()),
                port = ArchiveService.GetInt(values, Resources.Messages.oM(), 587)
            };
            // Only ports 465, 587 and 2525 are accepted; an omitted port defaults to 587.
            if (updated.host.Length < 1 || updated.host.Length > 253 || Uri.CheckHostName(updated.host) == UriHostNameType.Unknown || (updated.port != 465 && updated.port != 587 && updated.port != 2525) || updated.username.Length > 254 || updated.password.Length > 512) { throw new Exception(Resources.Messages.om()); }
            // A blank password keeps the stored one, but only when host and username are
            // unchanged, so a stored password is never reused against a different server or
            // account.
            if (updated.password == Resources.Messages.B() && updated.host == current.host && updated.username == current.username) { updated.password = current.password; }
            FileProtection.WriteEncryptedFile(configPath, ArchiveService.CreateSerializer().Serialize(updated));
            // Challenges and grants issued under the old settings are dropped.
            ClearAll();
        }

        static string Hash(string value)
        {
            using (var sha = SHA256.Create()) { return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(value))); }
        }

        static bool FixedTimeEquals(string left, string right)
        {
            var leftBytes = Encoding.UTF8.GetBytes(left); var rightBytes = Encoding.UTF8.GetBytes(right);
            // Starting diff from the length XOR makes strings of different lengths unequal even
            // though the loop only covers the shorter one.
            var diff = leftBytes.Length ^ rightBytes.Length; for (var index = 0; index < Math.Min(leftBytes.Length, rightBytes.Length); index++) { diff |= leftBytes[index] ^ rightBytes[index]; }
            return diff == 0;
        }

        public string IssueChallenge(string email, string purpose, string binding, bool deliver, DateTime now, bool allowEmail = true)
        {
            email = ValidateEmail(email);
            // Expired challenges are purged before the rate checks so the table does not grow
            // without bound.
            foreach (var key in challenges.Where(c => c.Value.expires <= now).Select(c => c.Key).ToArray()) { challenges.Remove(key); }
            while (requests.Count > 0 && requests.Peek() <= now.AddHours(-1)) { requests.Dequeue(); }
            var sentKey = purpose + email;
            // Rejects when ten challenges were issued within the last hour or this purpose and
            // address got one within 60 seconds.
            if (requests.Count >= 10 || sent.TryGetValue(sentKey, out DateTime lastSent) && lastSent > now.AddSeconds(-60)) { throw new Exception(Resources.Messages.Om()); }
            requests.Enqueue(now); sent[sentKey] = now;
            // A new challenge replaces any pending one for the same address and purpose, so only
            // the latest code can succeed.
            foreach (var key in challenges.Where(c => c.Value.email == email && c.Value.purpose == purpose).Select(c => c.Key).ToArray()) { challenges.Remove(key); }
            var token = Guid.NewGuid().ToString(Resources.Messages.af()) + Guid.NewGuid().ToString(Resources.Messages.af());
            // Without delivery the token is returned but no challenge is stored, so
            // VerifyChallenge will reject it.
            if (!deliver) { return token; }
            var settings = LoadSettings();
            // The desktop prompt is used only when no sender delegate was injected and either
            // email is disallowed or no mail password is stored.
            if (sender == null && (!allowEmail || string.IsNullOrEmpty(settings.password)))
            {
                var remoteId = RequestDesktopCode(email, purpose);
                challenges[token] = new ChallengeRecord { email = email, purpose = purpose, binding = binding, remoteId = remoteId, expires = DateTime.UtcNow.AddMinutes(10) };
                return token;
            }
            var buffer = new byte[4];
            uint value;
            using (var rng = RandomNumberGenerator.Create())
            {
                do
                {
                    rng.GetBytes(buffer);
                    value = BitConverter.ToUInt32(buffer, 0);
                } while (value >= 4294000000);
            }
            var code = (value % 1000000).ToString(Resources.Messages.kd(), CultureInfo.InvariantCulture);
            if (sender != null) { sender(email, code); }
            else { SmtpSender.SendMail(settings, email, code); }
            // Hashing the token together with the code ties the code to this one challenge.
            challenges[token] = new ChallengeRecord { email = email, purpose = purpose, binding = binding, hash = Hash(token + code), expires = DateTime.UtcNow.AddMinutes(10) };
            return token;
        }

        public string VerifyChallenge(string token, string email, string purpose, string binding, string code, DateTime now)
        {
            email = ValidateEmail(email);
            if (!challenges.TryGetValue(token ?? Resources.Messages.B(), out ChallengeRecord challenge))
            { throw new Exception(Resources.Messages.oN()); }
            // The attempt is counted before any check, so expired, mismatched or malformed
            // submissions all use up one of the five tries.
            challenge.attempts++;
            if (challenge.expires <= now || challenge.attempts > 5) { challenges.Remove(token); throw new Exception(Resources.Messages.oN()); }
            var valid = challenge.email == email && challenge.purpose == purpose && challenge.binding == binding && code != null && code.Length == 6 && code.All(IsDigit);
            if (valid && challenge.remoteId != null)
            {
                try { VerifyDesktopCode(challenge.remoteId, email, purpose, code); }
                catch (WrongCodeException) { valid = false; }
                catch (DesktopPromptException) { challenge.attempts--; throw; }
            }
            else if (valid) { valid = FixedTimeEquals(challenge.hash, Hash(token + code)); }
            // A fifth failed attempt removes the challenge; earlier failures leave it for another
            // try.
            if (!valid) { if (challenge.attempts >= 5) { challenges.Remove(token); } throw new Exception(Resources.Messages.oN()); }
            // Success also removes the challenge, so each code verifies once.
            challenges.Remove(token);
            return email;
        }

        internal string IssueResetGrant(string token, string email, string binding, string code, DateTime now)
        {
            VerifyChallenge(token, email, Resources.Messages.EW(), binding, code, now);
            // Issuing a grant drops expired grants and any earlier grant for the same binding,
            // leaving at most one live grant per binding.
            foreach (var key in resetGrants.Where(g => g.Value.expires <= now || g.Value.binding == binding).Select(g => g.Key).ToArray()) { resetGrants.Remove(key); }
            var grant = Guid.NewGuid().ToString(Resources.Messages.af()) + Guid.NewGuid().ToString(Resources.Messages.af());
            resetGrants[Hash(grant)] = new ResetGrantRecord { email = email, binding = binding, expires = now.AddMinutes(5) };
            return grant;
        }

        internal void ConsumeResetGrant(string grant, string email, string binding, DateTime now)
        {
            // Malformed grants are rejected before hashing and share one error with every other
            // failure, so the cause is not revealed.
            if (string.IsNullOrEmpty(grant) || grant.Length != 64) { throw new Exception(Resources.Messages.on()); }
            var grantHash = Hash(grant);
            if (!resetGrants.TryGetValue(grantHash, out ResetGrantRecord record) || record.expires <= now || record.email != email || !FixedTimeEquals(record.binding, binding))
            { throw new Exception(Resources.Messages.on()); }
            // Removal after a successful check makes the grant single-use.
            resetGrants.Remove(grantHash);
        }

        public void ClearAll() { challenges.Clear(); resetGrants.Clear(); }
        static bool IsNonAscii(char value) { return value > 127; }
        static bool IsDigit(char value) { return value >= '0' && value <= '9'; }
    }
}
