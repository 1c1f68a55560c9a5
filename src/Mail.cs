/*
 * Outgoing mail for verification codes: the stored settings (MailSettings), the sender over
 * MailKit, and the desktop prompt (DesktopCodePrompt) that shows a code to the person at this
 * machine when no mail server is set up. WrongCodeException is a wrong code;
 * DesktopPromptException a failure that is not the caller's fault, so the try is not counted.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace CameraArchive
{
    class MailSettings
    {
        public string host = Resources.Messages.B(), from = Resources.Messages.B(), username = Resources.Messages.B(), password = Resources.Messages.B();
        public int port;
    }

    class WrongCodeException : Exception { }

    class DesktopPromptException : Exception { public DesktopPromptException(string message) : base(message) { } }

    static class SmtpSender
    {
        internal static void SendMail(MailSettings settings, string to, string code)
        {
            var message = new MimeMessage { Subject = "Verification code", Body = new TextPart("plain") { Text = "Your verification code is " + code + ". It is valid for 10 minutes." } };
            message.From.Add(MailboxAddress.Parse(settings.from));
            message.To.Add(MailboxAddress.Parse(to));
            using (var client = new SmtpClient())
            {
                // Implicit TLS on 465, STARTTLS on 587, and on 2525 STARTTLS where the server offers it.
                client.Connect(settings.host, settings.port, settings.port == 465 ? SecureSocketOptions.SslOnConnect : settings.port == 587 ? SecureSocketOptions.StartTls : SecureSocketOptions.StartTlsWhenAvailable);
                if (!string.IsNullOrEmpty(settings.username) && client.Capabilities.HasFlag(SmtpCapabilities.Authentication)) client.Authenticate(settings.username, settings.password);
                client.Send(message);
                client.Disconnect(true);
            }
        }
    }

    static class DesktopCodePrompt
    {
        static readonly Dictionary<string, string[]> pending = new Dictionary<string, string[]>();

        /// <summary>
        /// Makes a six-digit code, shows it in the desktop window and returns the id to check it by.
        /// </summary>
        internal static string ShowCode(string email, string purpose)
        {
            var bytes = new byte[4];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            var code = (BitConverter.ToUInt32(bytes, 0) % 1000000).ToString("D6");
            var id = Guid.NewGuid().ToString("N");
            lock (pending) pending[id] = new[] { email, purpose, code };
            Launcher.LogMessage("Verification code for " + email + " (" + purpose + "): " + code);
            return id;
        }

        internal static void CheckCode(string remoteId, string email, string purpose, string code)
        {
            string[] entry;
            lock (pending) if (!pending.TryGetValue(remoteId, out entry)) throw new DesktopPromptException("The desktop prompt holds no such code.");
            if (entry[0] != email || entry[1] != purpose || entry[2] != code) throw new WrongCodeException();
            lock (pending) pending.Remove(remoteId);
        }
    }
}
