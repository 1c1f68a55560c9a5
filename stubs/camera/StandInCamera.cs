/*
 * Stand-in for a licence-plate parking camera of the default vendor (the program's "ct" cameras).
 * It keeps the camera's two vehicle lists ("gf", the red/allow list, and "gF", the black list)
 * and its passage records in memory, seeded from a JSON file, and answers from that state on its
 * three interfaces:
 *   - the key=value web interface, GET /id/<file>?key=value&... with HTTP Basic authentication:
 *     iy (find in a list or in the passage records, paged), iF (insert/update/delete a vehicle),
 *     kV (media-find session over the passage records), Lx (clock), tO (snapshot JPEG);
 *   - the object-style JSON API the program's ApiClient speaks: POST /rpc with
 *     {"method","params","object"}, answered {"result":true,"kj":{...},"object":n} or
 *     {"result":false,"error":"..."}, same authentication;
 *   - the SDK port the NetSDKCS stand-in connects to: one JSON object per line, see ServeSdk.
 * Seed file: {"channels":1, "fields":[...optional: the only record fields this model keeps...],
 *   "gf":[{"id":1,"plateNumber":"A1","EL":"owner","startTime":"...","endTime":"..."}], "gF":[...],
 *   "passages":[{"id":"p1","plateNumber":"A1","time":"yyyy-MM-dd HH:mm:ss",...}]}.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace CameraStandIn
{
    public sealed class StandInCamera : IDisposable
    {
        const string TimeFormat = "yyyy-MM-dd HH:mm:ss";
        static readonly DateTime Epoch = new DateTime(1970, 1, 1);
        readonly object gate = new object();
        readonly Dictionary<string, List<Dictionary<string, object>>> lists = new Dictionary<string, List<Dictionary<string, object>>> { { "gf", new List<Dictionary<string, object>>() }, { "gF", new List<Dictionary<string, object>>() } };
        readonly List<Dictionary<string, object>> passages = new List<Dictionary<string, object>>();
        readonly Dictionary<string, MediaFind> sessions = new Dictionary<string, MediaFind>();
        readonly Dictionary<int, ApiObject> objects = new Dictionary<int, ApiObject>();
        readonly HashSet<string> fields;
        readonly string user, password;
        readonly int channels;
        readonly TcpListener http, sdk;
        int nextId = 1, nextObject = 1;
        volatile bool stopped;

        public int HttpPort { get { return ((IPEndPoint)http.LocalEndpoint).Port; } }
        public int SdkPort { get { return ((IPEndPoint)sdk.LocalEndpoint).Port; } }

        sealed class MediaFind { public bool started; public List<Dictionary<string, object>> rows; public int position; }
        sealed class ApiObject { public string list; public Dictionary<string, object> condition; }

        /// <summary>Loads the seed and listens on 127.0.0.1; a port of 0 takes a free one.</summary>
        public StandInCamera(string seedJson, string user, string password, int httpPort = 0, int sdkPort = 0)
        {
            this.user = user; this.password = password;
            var seed = Json.Deserialize<Dictionary<string, object>>(seedJson) ?? new Dictionary<string, object>();
            channels = seed.ContainsKey("channels") ? Convert.ToInt32(seed["channels"]) : 1;
            if (seed.ContainsKey("fields")) fields = new HashSet<string>(((System.Collections.ArrayList)seed["fields"]).Cast<string>()) { "id" };
            foreach (var name in lists.Keys)
                if (seed.ContainsKey(name))
                    foreach (Dictionary<string, object> row in (System.Collections.ArrayList)seed[name])
                    {
                        var record = Keep(row); record["id"] = row.ContainsKey("id") ? Convert.ToInt32(row["id"]) : nextId;
                        nextId = Math.Max(nextId, (int)record["id"] + 1); lists[name].Add(record);
                    }
            if (seed.ContainsKey("passages"))
                foreach (Dictionary<string, object> row in (System.Collections.ArrayList)seed["passages"])
                {
                    ParseTime(Text(row, "time"));
                    passages.Add(new Dictionary<string, object>(row));
                }
            http = new TcpListener(IPAddress.Loopback, httpPort); http.Start();
            sdk = new TcpListener(IPAddress.Loopback, sdkPort); sdk.Start();
            Run(() => Accept(http, ServeHttp));
            Run(() => Accept(sdk, ServeSdk));
        }

        public void Dispose() { stopped = true; http.Stop(); sdk.Stop(); }

        /// <summary>A copy of one list as it is stored now.</summary>
        public Dictionary<string, object>[] Items(string list) { lock (gate) return lists[list].Select(r => new Dictionary<string, object>(r)).ToArray(); }

        static JavaScriptSerializer Json { get { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; } }
        static string Text(Dictionary<string, object> d, string key) { object v; return d != null && d.TryGetValue(key, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : ""; }
        static DateTime ParseTime(string text) { return DateTime.ParseExact(text, TimeFormat, CultureInfo.InvariantCulture); }
        static long Seconds(string time) { return (long)(ParseTime(time) - Epoch).TotalSeconds; }

        /// <summary>The fields this camera model stores; a model without a field list keeps all.</summary>
        Dictionary<string, object> Keep(Dictionary<string, object> row) { return row.Where(p => fields == null || fields.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value); }

        /// <summary>'*' is a wildcard; without one the whole plate must match. Case is ignored.</summary>
        static bool PlateMatches(string plate, string pattern)
        {
            if (string.IsNullOrEmpty(pattern)) return true;
            return Regex.IsMatch(plate ?? "", "^" + string.Join(".*", pattern.Split('*').Select(Regex.Escape)) + "$", RegexOptions.IgnoreCase);
        }

        List<Dictionary<string, object>> List(string name)
        {
            List<Dictionary<string, object>> list;
            if (name == null || !lists.TryGetValue(name, out list)) throw new CameraError(400, "Error: unknown list " + name);
            return list;
        }

        Dictionary<string, object> FindById(List<Dictionary<string, object>> list, string id) { return list.FirstOrDefault(r => Text(r, "id") == id); }

        string Insert(string name, Dictionary<string, object> values)
        {
            var list = List(name);
            var plate = Text(values, "plateNumber");
            if (plate == "") return "Error: plateNumber is required";
            if (list.Any(r => string.Equals(Text(r, "plateNumber"), plate, StringComparison.OrdinalIgnoreCase))) return "Error: plate already in list";
            var record = Keep(values); record.Remove("id"); record["id"] = nextId++;
            list.Add(record);
            return "OK";
        }

        string Update(string name, string id, Dictionary<string, object> values)
        {
            var record = FindById(List(name), id);
            if (record == null) return "Error: no record " + id;
            foreach (var pair in Keep(values)) if (pair.Key != "id") record[pair.Key] = pair.Value;
            return "OK";
        }

        string Delete(string name, string id)
        {
            var list = List(name); var record = FindById(list, id);
            if (record == null) return "Error: no record " + id;
            list.Remove(record);
            return "OK";
        }

        /// <summary>Passage records within [from, to], in time order, optionally filtered by plate.</summary>
        List<Dictionary<string, object>> Passages(DateTime from, DateTime to, string plate)
        {
            return passages.Where(p => { var t = ParseTime(Text(p, "time")); return t >= from && t <= to && PlateMatches(Text(p, "plateNumber"), plate); })
                .OrderBy(p => ParseTime(Text(p, "time"))).ToList();
        }

        /// <summary>A passage record with its time as seconds since 1970 under JL.</summary>
        static Dictionary<string, object> WithSeconds(Dictionary<string, object> passage)
        {
            var row = passage.Where(p => p.Key != "time").ToDictionary(p => p.Key, p => p.Value);
            row["JL"] = Seconds(Text(passage, "time"));
            return row;
        }

        sealed class CameraError : Exception { public readonly int Code; public CameraError(int code, string message) : base(message) { Code = code; } }

        /// <summary>Own threads, as SDK sessions stay open and would starve the thread pool.</summary>
        static void Run(Action work) { new System.Threading.Thread(() => work()) { IsBackground = true }.Start(); }

        void Accept(TcpListener listener, Action<TcpClient> serve)
        {
            while (!stopped)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); } catch { if (stopped) return; continue; }
                client.NoDelay = true;
                Run(() => { using (client) try { serve(client); } catch { } });
            }
        }

        // ---- web interface and JSON API ----

        void ServeHttp(TcpClient client)
        {
            var stream = client.GetStream();
            var head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n")) { int b = stream.ReadByte(); if (b < 0) return; head.Append((char)b); }
            var lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            var start = lines[0].Split(' ');
            var headers = lines.Skip(1).Select(l => l.Split(new[] { ':' }, 2)).Where(p => p.Length == 2).ToDictionary(p => p[0].Trim(), p => p[1].Trim(), StringComparer.OrdinalIgnoreCase);
            string length;
            var body = new byte[headers.TryGetValue("Content-Length", out length) ? int.Parse(length) : 0];
            for (int read = 0; read < body.Length;) { int n = stream.Read(body, read, body.Length - read); if (n <= 0) return; read += n; }
            int code = 200; string type = "text/plain; charset=utf-8"; byte[] reply;
            string auth;
            if (!headers.TryGetValue("Authorization", out auth) || !Authorized(auth))
            {
                code = 401; reply = Encoding.UTF8.GetBytes("Error: unauthorized");
            }
            else
            {
                try
                {
                    var target = start[1]; var q = target.IndexOf('?');
                    var path = q < 0 ? target : target.Substring(0, q);
                    var query = (q < 0 ? "" : target.Substring(q + 1)).Split('&').Where(p => p != "").Select(p => p.Split(new[] { '=' }, 2))
                        .ToDictionary(p => Uri.UnescapeDataString(p[0]), p => p.Length > 1 ? Uri.UnescapeDataString(p[1]) : "");
                    if (path == "/rpc" && start[0] == "POST") { type = "application/json; charset=utf-8"; reply = Encoding.UTF8.GetBytes(Json.Serialize(Rpc(Encoding.UTF8.GetString(body)))); }
                    else if (path == "/id/tO") { type = "image/jpeg"; reply = Snapshot(query); }
                    else if (path.StartsWith("/id/")) { lock (gate) reply = Encoding.UTF8.GetBytes(Cgi(path.Substring(4), query)); }
                    else throw new CameraError(404, "Error: not found");
                }
                catch (CameraError e) { code = e.Code; reply = Encoding.UTF8.GetBytes(e.Message); }
                catch (Exception e) { code = 400; reply = Encoding.UTF8.GetBytes("Error: " + e.Message); }
            }
            var text = "HTTP/1.1 " + code + " " + (code == 200 ? "OK" : code == 401 ? "Unauthorized" : code == 404 ? "Not Found" : "Bad Request") + "\r\n"
                + (code == 401 ? "WWW-Authenticate: Basic realm=\"camera\"\r\n" : "")
                + "Content-Type: " + type + "\r\nContent-Length: " + reply.Length + "\r\nConnection: close\r\n\r\n";
            var bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length); stream.Write(reply, 0, reply.Length);
        }

        bool Authorized(string header)
        {
            if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return false;
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim())) == user + ":" + password; } catch { return false; }
        }

        static string Get(Dictionary<string, string> q, string key) { string v; return q.TryGetValue(key, out v) ? v : ""; }
        static int GetInt(Dictionary<string, string> q, string key, int fallback) { int v; return int.TryParse(Get(q, key), out v) ? v : fallback; }
        static string Line(object value) { return Convert.ToString(value, CultureInfo.InvariantCulture).Replace("\r", " ").Replace("\n", " "); }

        string Cgi(string file, Dictionary<string, string> q)
        {
            var action = Get(q, "Dv");
            if (file == "iy" && action == "iw") return Find(q);
            if (file == "iF")
            {
                var values = q.Where(p => p.Key != "Dv" && p.Key != "name").ToDictionary(p => p.Key, p => (object)p.Value);
                if (action == "if") return Insert(Get(q, "name"), values);
                if (action == "iG") return Update(Get(q, "name"), Get(q, "id"), values);
                if (action == "ig") return Delete(Get(q, "name"), Get(q, "id"));
            }
            if (file == "kV") return Media(action, q);
            if (file == "Lx" && action == "LY") return "Ly=" + DateTime.Now.ToString(TimeFormat, CultureInfo.InvariantCulture);
            throw new CameraError(400, "Error: unknown request " + file + " " + action);
        }

        /// <summary>
        /// iy: one page of a list (name gf/gF) or of the passage records (name JI, with the time
        /// condition Ji=JJ between Jj and JK seconds). iZ is the rows on this page, iz all matches.
        /// </summary>
        string Find(Dictionary<string, string> q)
        {
            List<Dictionary<string, object>> matches;
            if (Get(q, "name") == "JI")
            {
                var from = Get(q, "Ji") == "JJ" ? Epoch.AddSeconds(long.Parse(Get(q, "Jj"))) : DateTime.MinValue;
                var to = Get(q, "Ji") == "JJ" ? Epoch.AddSeconds(long.Parse(Get(q, "JK"))) : DateTime.MaxValue;
                matches = Passages(from, to, Get(q, "iY")).Select(WithSeconds).ToList();
            }
            else matches = List(Get(q, "name")).Where(r => PlateMatches(Text(r, "plateNumber"), Get(q, "iY"))).ToList();
            int offset = GetInt(q, "ix", 0), count = GetInt(q, "hm", GetInt(q, "iX", 100));
            var page = matches.Skip(offset).Take(count).ToList();
            var text = new StringBuilder("iZ=" + page.Count + "\r\niz=" + matches.Count + "\r\n");
            for (int i = 0; i < page.Count; i++)
                foreach (var pair in page[i]) text.Append("JA" + (offset + i) + "_" + pair.Key + "=" + Line(pair.Value) + "\r\n");
            return text.ToString();
        }

        /// <summary>kV: kv opens a session (dk=token), kX starts it on a channel and window, Lb reads the next rows, jn stops, LG closes.</summary>
        string Media(string action, Dictionary<string, string> q)
        {
            if (action == "kv")
            {
                var token = Guid.NewGuid().ToString("N").Substring(0, 16);
                sessions[token] = new MediaFind();
                return "dk=" + token + "\r\n";
            }
            MediaFind find;
            if (!sessions.TryGetValue(Get(q, "kx"), out find)) throw new CameraError(400, "Error: unknown session");
            if (action == "kX")
            {
                int channel = GetInt(q, "kY", -1);
                if (channel < 0 || channel >= channels) return "Error: no channel " + channel;
                find.rows = Passages(ParseTime(Get(q, "ky")), ParseTime(Get(q, "kZ")), "");
                find.position = 0; find.started = true;
                return "OK";
            }
            if (action == "Lb")
            {
                if (!find.started) throw new CameraError(400, "Error: session not started");
                var page = find.rows.Skip(find.position).Take(Math.Max(0, GetInt(q, "hm", 50))).ToList();
                var text = new StringBuilder("iZ=" + page.Count + "\r\n");
                for (int i = 0; i < page.Count; i++)
                    foreach (var pair in page[i]) text.Append("Lc[" + (find.position + i) + "]." + (pair.Key == "time" ? "iL" : pair.Key) + "=" + Line(pair.Value) + "\r\n");
                find.position += page.Count;
                return text.ToString();
            }
            if (action == "jn") { find.started = false; return "OK"; }
            if (action == "LG") { sessions.Remove(Get(q, "kx")); return "OK"; }
            throw new CameraError(400, "Error: unknown action " + action);
        }

        /// <summary>tO: a JPEG frame of the channel; the bar's position follows the clock's seconds.</summary>
        byte[] Snapshot(Dictionary<string, string> q)
        {
            int channel = GetInt(q, "BP", 0);
            if (channel < 1 || channel > channels) throw new CameraError(404, "Error: no channel " + channel);
            using (var image = new Bitmap(160, 90))
            using (var g = Graphics.FromImage(image))
            using (var output = new MemoryStream())
            {
                g.Clear(Color.FromArgb(30, 30, 30 + 40 * channel % 200));
                g.FillRectangle(Brushes.White, DateTime.Now.Second * 150 / 59, 40, 10, 10);
                image.Save(output, ImageFormat.Jpeg);
                return output.ToArray();
            }
        }

        /// <summary>The JSON API: objects bound to a list or to the passage records, and their calls.</summary>
        Dictionary<string, object> Rpc(string body)
        {
            try
            {
                var request = Json.Deserialize<Dictionary<string, object>>(body);
                var method = Text(request, "method");
                var p = request.ContainsKey("params") ? request["params"] as Dictionary<string, object> ?? new Dictionary<string, object>() : new Dictionary<string, object>();
                lock (gate)
                {
                    ApiObject target = null;
                    if (Text(request, "object") != "" && !objects.TryGetValue(Convert.ToInt32(request["object"]), out target)) return Failed("unknown object");
                    switch (method)
                    {
                        case "recorder.getPlateListCounts":
                        case "kh":
                            var list = Text(p, "list");
                            if (method == "kh" ? list != "kI" : !lists.ContainsKey(list)) return Failed("unknown list " + list);
                            objects[nextObject] = new ApiObject { list = list };
                            return new Dictionary<string, object> { { "result", true }, { "object", nextObject++ }, { "kj", new Dictionary<string, object> { { "hm", list == "kI" ? passages.Count : lists[list].Count } } } };
                        case "recorder.insertPlateListRecord":
                            return Written(target, t => Insert(t.list, p["record"] as Dictionary<string, object> ?? new Dictionary<string, object>()));
                        case "recorder.modifyPlateListRecord":
                            return Written(target, t => Update(t.list, Text(p, "id"), p["record"] as Dictionary<string, object> ?? new Dictionary<string, object>()));
                        case "gK":
                            return Written(target, t => Delete(t.list, Text(p, "id")));
                        case "ki":
                            if (target == null || target.list != "kI") return Failed("no find object");
                            target.condition = p["condition"] as Dictionary<string, object> ?? new Dictionary<string, object>();
                            return Result(new Dictionary<string, object>());
                        case "kJ":
                        case "kk":
                            if (target == null || target.condition == null) return Failed("no find condition");
                            var range = target.condition.ContainsKey("JL") ? ((System.Collections.ArrayList)target.condition["JL"]).Cast<object>().ToArray() : null;
                            if (range != null && Convert.ToString(range[0]) != "JJ") return Failed("unknown condition");
                            var rows = Passages(range == null ? DateTime.MinValue : Epoch.AddSeconds(Convert.ToInt64(range[1])), range == null ? DateTime.MaxValue : Epoch.AddSeconds(Convert.ToInt64(range[2])), Text(target.condition, "plateNumber"));
                            if (method == "kJ") return Result(new Dictionary<string, object> { { "hm", rows.Count } });
                            return Result(new Dictionary<string, object> { { "records", rows.Skip(Convert.ToInt32(p["offset"])).Take(Convert.ToInt32(p["count"])).Select(WithSeconds).ToArray() } });
                        case "DA":
                            return Result(new Dictionary<string, object> { { "time", DateTime.Now.ToString(TimeFormat, CultureInfo.InvariantCulture) } });
                        case "recorder.findPlateListRecords":
                            var found = List(Text(p, "list")).Where(r => (Text(p, "id") == "" || Text(r, "id") == Text(p, "id")) && (Text(p, "plate") == "" || string.Equals(Text(r, "plateNumber"), Text(p, "plate"), StringComparison.OrdinalIgnoreCase))).ToList();
                            return Result(new Dictionary<string, object> { { "hm", found.Count }, { "records", found.Skip(Convert.ToInt32(p["offset"])).Take(Convert.ToInt32(p["count"])).ToArray() } });
                        case "object.destroy":
                            if (target == null) return Failed("no object");
                            objects.Remove(Convert.ToInt32(request["object"]));
                            return Result(new Dictionary<string, object>());
                    }
                    return Failed("unknown method " + method);
                }
            }
            catch (Exception e) { return Failed(e.Message); }
        }

        static Dictionary<string, object> Result(Dictionary<string, object> values) { return new Dictionary<string, object> { { "result", true }, { "kj", values } }; }
        static Dictionary<string, object> Failed(string error) { return new Dictionary<string, object> { { "result", false }, { "error", error } }; }
        Dictionary<string, object> Written(ApiObject target, Func<ApiObject, string> write)
        {
            if (target == null || !lists.ContainsKey(target.list)) return Failed("no list object");
            var status = write(target);
            return status == "OK" ? Result(new Dictionary<string, object>()) : Failed(status);
        }

        // ---- SDK port ----

        /// <summary>
        /// One JSON request per line, one JSON reply per line. login {user,password} must come
        /// first; records {list:"red"|"black", plate, offset, count} reads a vehicle list; files
        /// {channel, start, end, offset, count} reads passage records. Replies carry ok and, on
        /// failure, error.
        /// </summary>
        void ServeSdk(TcpClient client)
        {
            var reader = new StreamReader(client.GetStream(), new UTF8Encoding(false));
            var writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            bool loggedIn = false; string line;
            while ((line = reader.ReadLine()) != null)
            {
                Dictionary<string, object> reply;
                try
                {
                    var request = Json.Deserialize<Dictionary<string, object>>(line);
                    var op = Text(request, "op");
                    if (op == "login")
                    {
                        loggedIn = Text(request, "user") == user && Text(request, "password") == password;
                        reply = loggedIn ? new Dictionary<string, object> { { "ok", true } } : new Dictionary<string, object> { { "ok", false }, { "error", "login refused: wrong user name or password" } };
                    }
                    else if (!loggedIn) reply = new Dictionary<string, object> { { "ok", false }, { "error", "not logged in" } };
                    else lock (gate) reply = SdkQuery(op, request);
                }
                catch (Exception e) { reply = new Dictionary<string, object> { { "ok", false }, { "error", e.Message } }; }
                writer.WriteLine(Json.Serialize(reply));
            }
        }

        Dictionary<string, object> SdkQuery(string op, Dictionary<string, object> request)
        {
            int offset = Convert.ToInt32(request["offset"]), count = Convert.ToInt32(request["count"]);
            if (op == "records")
            {
                var name = Text(request, "list") == "red" ? "gf" : Text(request, "list") == "black" ? "gF" : null;
                var plate = Text(request, "plate");
                var rows = List(name).Where(r => plate == "" || Text(r, "plateNumber").IndexOf(plate, StringComparison.OrdinalIgnoreCase) >= 0).Skip(offset).Take(count)
                    .Select(r => new Dictionary<string, object> { { "no", r["id"] }, { "plate", Text(r, "plateNumber") }, { "owner", Text(r, "EL") }, { "ownerEx", Text(r, "Em") }, { "begin", Text(r, "startTime") }, { "cancel", Text(r, "endTime") } });
                return new Dictionary<string, object> { { "ok", true }, { "records", rows.ToArray() } };
            }
            if (op == "files")
            {
                int channel = Convert.ToInt32(request["channel"]);
                if (channel < 0 || channel >= channels) return new Dictionary<string, object> { { "ok", false }, { "error", "no channel " + channel } };
                var rows = Passages(ParseTime(Text(request, "start")), ParseTime(Text(request, "end")), "");
                return new Dictionary<string, object> { { "ok", true }, { "total", rows.Count }, { "files", rows.Skip(offset).Take(count).Select(r => new Dictionary<string, object> {
                    { "path", Text(r, "id") }, { "plate", Text(r, "plateNumber") }, { "time", Text(r, "time") }, { "plateType", Text(r, "iv") }, { "plateColor", Text(r, "fU") },
                    { "vehicleColor", Text(r, "fs") }, { "vehicleSize", Text(r, "kt") }, { "direction", Text(r, "kq") }, { "event", Text(r, "kO") } }).ToArray() } };
            }
            return new Dictionary<string, object> { { "ok", false }, { "error", "unknown operation " + op } };
        }
    }
}
