/*
 * Outgoing mail for verification codes: the stored settings (j), the sender over System.Net.Mail,
 * and the desktop prompt (i) that shows a code to the person at this machine when no mail server
 * is set up. I is a wrong code; h a failure that is not the caller's fault, so the try is not
 * counted.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;
using System.Security.Cryptography;

namespace CameraArchive
{
    class j
    {
        public string host = Resources.Messages.B(), from = Resources.Messages.B(), username = Resources.Messages.B(), password = Resources.Messages.B();
        public int port;
    }

    class I : Exception { }

    class h : Exception { public h(string message) : base(message) { } }

    static class SmtpSender
    {
        internal static void SendMail(j settings, string to, string code)
        {
            // SmtpClient speaks STARTTLS only; the implicit TLS of port 465 is out of its reach.
            if (settings.port == 465) throw new NotSupportedException("Port 465 needs implicit TLS; use 587 or 2525.");
            using (var client = new SmtpClient(settings.host, settings.port) { EnableSsl = settings.port == 587, Credentials = new NetworkCredential(settings.username, settings.password) })
                client.Send(settings.from, to, "Verification code", "Your verification code is " + code + ". It is valid for 10 minutes.");
        }
    }

    static class i
    {
        static readonly Dictionary<string, string[]> pending = new Dictionary<string, string[]>();

        /// <summary>
        /// Makes a six-digit code, shows it in the desktop window and returns the id to check it by.
        /// </summary>
        internal static string A(string email, string purpose)
        {
            var bytes = new byte[4];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            var code = (BitConverter.ToUInt32(bytes, 0) % 1000000).ToString("D6");
            var id = Guid.NewGuid().ToString("N");
            lock (pending) pending[id] = new[] { email, purpose, code };
            Launcher.LogMessage("Verification code for " + email + " (" + purpose + "): " + code);
            return id;
        }

        internal static void A(string remoteId, string email, string purpose, string code)
        {
            string[] entry;
            lock (pending) if (!pending.TryGetValue(remoteId, out entry)) throw new h("The desktop prompt holds no such code.");
            if (entry[0] != email || entry[1] != purpose || entry[2] != code) throw new I();
            lock (pending) pending.Remove(remoteId);
        }
    }
}
