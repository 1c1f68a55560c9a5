using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Resources;
using Xunit;

namespace CameraArchive.Tests
{
    /// <summary>One HTTP reply: status, raw header lines and body.</summary>
    sealed class Reply
    {
        public int Status;
        public string[] Headers = new string[0];
        public byte[] Bytes = new byte[0];
        public string Body { get { return Encoding.UTF8.GetString(Bytes); } }
        public Dictionary<string, object> Json { get { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(Body); } }
        /// <summary>The message of an error reply.</summary>
        public string Message { get { return (string)Json["message"]; } }
        public string Header(string name) { return Headers.Where(h => h.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase)).Select(h => h.Substring(name.Length + 1).Trim()).FirstOrDefault(); }
        /// <summary>The session cookie the reply sets, as the Cookie header sends it back.</summary>
        public string Cookie { get { return string.Join("; ", Headers.Where(h => h.StartsWith("Set-Cookie:")).Select(h => h.Substring(11).Split(';')[0].Trim())); } }
    }

    /// <summary>A service on a free loopback port with its own data folder, disposed with the test.</summary>
    sealed class TestService : IDisposable
    {
        public readonly ArchiveService Service;
        public readonly string DataDir;
        public readonly int Port;

        public TestService(bool demo = false, string dataDir = null, string root = null, int port = 0)
        {
            DataDir = dataDir ?? Path.Combine(Path.GetTempPath(), "ca-" + Guid.NewGuid().ToString("N"));
            Port = port == 0 ? FreePort() : port;
            Service = new ArchiveService(root ?? AppDomain.CurrentDomain.BaseDirectory, DataDir, Port, true, demo);
        }

        public void Dispose() { Service.Dispose(); }

        /// <summary>The service's account store, for the steps no route reaches without a licence.</summary>
        public AccountStore Accounts { get { return (AccountStore)typeof(ArchiveService).GetField("accounts", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Service); } }

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>Sends one raw request and reads the whole reply.</summary>
        public Reply Send(string method, string path, string body = null, params string[] headers)
        {
            using (var client = new TcpClient("127.0.0.1", Port))
            {
                var stream = client.GetStream();
                var bytes = body == null ? new byte[0] : Encoding.UTF8.GetBytes(body);
                var head = new StringBuilder(method + " " + path + " HTTP/1.1\r\nHost: 127.0.0.1:" + Port + "\r\n");
                foreach (var h in headers) head.Append(h + "\r\n");
                if (body != null) head.Append("Content-Length: " + bytes.Length + "\r\n");
                head.Append("\r\n");
                var raw = Encoding.ASCII.GetBytes(head.ToString());
                stream.Write(raw, 0, raw.Length);
                stream.Write(bytes, 0, bytes.Length);
                return Read(stream);
            }
        }

        /// <summary>POSTs a JSON body with the access key.</summary>
        public Reply Post(string path, object body, params string[] headers)
        {
            return Send("POST", path, new JavaScriptSerializer().Serialize(body), new[] { Messages.jp() + ": " + Service.AccessKey }.Concat(headers).ToArray());
        }

        /// <summary>
        /// Runs a request through the dispatch that follows the licence check, as HandleClient does
        /// after RestoreFromRequest; a thrown error comes back as the 400 HandleClient would write.
        /// The connection runs over loopback unless another local address is given.
        /// </summary>
        public Reply Licensed(string path, object body, string cookie = null, IPAddress via = null)
        {
            return Behind((request, headers, stream, client) => Service.HandleLicensedRequest(path, request, headers, stream, client, false), body, cookie, via);
        }

        /// <summary>Runs one step that follows a licence check over a real connection, as Licensed does.</summary>
        public Reply Behind(Action<Dictionary<string, object>, Dictionary<string, string>, NetworkStream, TcpClient> step, object body, string cookie = null, IPAddress via = null)
        {
            var listener = new TcpListener(via ?? IPAddress.Loopback, 0);
            listener.Start();
            using (var client = new TcpClient((via ?? IPAddress.Loopback).ToString(), ((IPEndPoint)listener.LocalEndpoint).Port))
            using (var server = listener.AcceptTcpClient())
            {
                listener.Stop();
                var request = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(new JavaScriptSerializer().Serialize(body));
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { Messages.Id(), "test-licence" } };
                if (cookie != null) headers[Messages.jT()] = cookie;
                var work = Task.Run(() =>
                {
                    try { step(request, headers, server.GetStream(), server); }
                    catch (Exception e) { return e.Message; }
                    finally { server.Client.Shutdown(SocketShutdown.Send); }
                    return null;
                });
                var reply = Read(client.GetStream());
                if (work.Result != null) return new Reply { Status = 400, Bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new { message = work.Result })) };
                return reply;
            }
        }

        /// <summary>Sets up the first administrator without e-mail (kG) and returns the session cookie it is given.</summary>
        public string SetUpAdmin(string password = "first-admin-pass")
        {
            var reply = Post(Messages.jV(), new Dictionary<string, object> { { Messages.aA(), password }, { Messages.Ey(), password }, { Messages.kG(), true } });
            if (reply.Status != 200) throw new InvalidOperationException(reply.Body);
            return reply.Cookie;
        }

        static Reply Read(NetworkStream stream)
        {
            var all = new MemoryStream();
            stream.CopyTo(all);
            var data = all.ToArray();
            var text = Encoding.ASCII.GetString(data);
            var end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (end < 0) return new Reply { Status = 0 };
            var lines = text.Substring(0, end).Split(new[] { "\r\n" }, StringSplitOptions.None);
            return new Reply { Status = int.Parse(lines[0].Split(' ')[1]), Headers = lines.Skip(1).ToArray(), Bytes = data.Skip(end + 4).ToArray() };
        }
    }

    /// <summary>
    /// The outgoing-mail server for the tests: netDumbster, a fake SMTP server, on 127.0.0.1 at
    /// 2525 (one of the ports the mail settings accept), started once per test run.
    /// </summary>
    static class MailSink
    {
        public const int Port = 2525;
        static netDumbster.smtp.SimpleSmtpServer server;
        static readonly List<netDumbster.smtp.SmtpMessage> received = new List<netDumbster.smtp.SmtpMessage>();

        public static void Start()
        {
            lock (typeof(MailSink))
                for (int tries = 0; server == null; tries++)
                {
                    // Another test run on this machine may hold the port for a while.
                    try
                    {
                        server = netDumbster.smtp.Configuration.Configure().WithAddress(IPAddress.Loopback).WithPort(Port).Build();
                        server.MessageReceived += (sender, e) => { lock (received) received.Add(e.Message); };
                    }
                    catch (SocketException) { if (tries > 240) throw; Thread.Sleep(500); }
                }
        }

        /// <summary>Waits for the message after the first seen ones sent to an address and returns its six-digit code.</summary>
        public static string CodeFor(string address, int seen = 0)
        {
            for (int i = 0; i < 100; i++)
            {
                netDumbster.smtp.SmtpMessage[] mails;
                lock (received) mails = received.Where(m => m.ToAddresses.Any(a => a.Address == address)).ToArray();
                if (mails.Length > seen) return Regex.Match(mails[seen].MessageParts[0].BodyData, "[0-9]{6}").Value;
                Thread.Sleep(100);
            }
            throw new TimeoutException("no mail for " + address);
        }
    }

    /// <summary>Request bodies and reply checks the tests share.</summary>
    static class Api
    {
        /// <summary>A request body from key, value pairs.</summary>
        public static Dictionary<string, object> D(params object[] pairs)
        {
            var d = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2) d[(string)pairs[i]] = pairs[i + 1];
            return d;
        }

        /// <summary>The JSON of a 200 reply; any other status fails with the reply's text.</summary>
        public static Dictionary<string, object> Ok(Reply reply)
        {
            Assert.True(reply.Status == 200, reply.Body);
            return reply.Json;
        }

        public static string CookieHeader(string cookie) { return Messages.jT() + ": " + cookie; }
    }
}
