/*
 * The desktop token handed to the console page that the desktop window opens, and the presence
 * messages that page sends back: each page says it is open and, once, that it closed.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace CameraArchive
{
    sealed class DesktopLifetime
    {
        readonly HashSet<string> closed = new HashSet<string>(StringComparer.Ordinal);

        public DesktopLifetime()
        {
            var bytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            Token = BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        public string Token { get; }

        /// <summary>
        /// Accepts a message only with this token and a page id; a page that said it closed is not
        /// heard again.
        /// </summary>
        public bool Accept(string token, string page, bool final, DateTime now)
        {
            lock (closed)
            {
                if (token != Token || string.IsNullOrEmpty(page) || page.Length > 128 || closed.Contains(page)) return false;
                if (final) closed.Add(page);
                return true;
            }
        }
    }
}
