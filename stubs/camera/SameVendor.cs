/*
 * The stand-in camera as a same-vendor camera (the program's "eg" cameras), reached through the
 * native stand-in (stubs/native) on the SDK port after a login:
 *   {"op":"request","request":"<method> <path>","body":...} -> {"ok":true,"reply":...}:
 *     GET /cW            device info <cw><cY>model</cY></cw>
 *     GET /eW            clock <eW><ew>yyyy-MM-ddTHH:mm:ss</ew></eW>
 *     POST /en           vehicle list page: body <eL><el>offset</el>[<eM>plate</eM>]</eL>,
 *                        reply <eO><eP><ep>total</ep><eQ>rows</eQ><er>row</er>...</eP></eO>, a
 *                        row holding es (eT allow list, et2 black list), id, ei plate, eJ owner,
 *                        ej start, eK end and the other fields the card had
 *     PUT /Fk            card push {"cards":[{id, ei, eJ, ej, eK, FG: FH allow / Fg black,
 *                        Fh: dp add / eY change, ...}]}, reply {"Fl":1} or {"Fl":0,"Fm":why}
 *     PUT /FL            delete {"plates":[...]} from both lists, same reply
 *     POST /GA<ch>Ga     passage search {session, page (1-based position), pageSize, plate,
 *                        startTime, endTime}, reply {"Gc":OK|fh (more)|fI (none), "ep":total,
 *                        "eQ":rows, "GB":[{Gf id, fL plate, fm time, other passage fields}]}
 *   {"op":"snapshot","channel"} -> {"ok":true,"jpeg":base64} (refused when the seed says
 *     "snapshots":false);
 *   {"op":"stream","channel","type"} -> {"ok":true,"header":base64 "MJPG" header}, then a line
 *     {"ok":true,"frame":base64 JPEG} every 200 ms until the connection closes.
 * The vehicle lists are the same gf/gF lists the default-vendor interfaces use; times are kept
 * as "yyyy-MM-dd HH:mm:ss" and sent in the T form.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace CameraStandIn
{
    public sealed partial class StandInCamera
    {
        /// <summary>Edits the reply to a same-vendor request (request text, reply) before it is sent, as a faulty device would.</summary>
        public Func<string, string, string> ReplyEdit;

        /// <summary>Card fields the camera keeps under its own record names.</summary>
        static readonly Dictionary<string, string> CardFields = new Dictionary<string, string> { { "id", "id" }, { "ei", "plateNumber" }, { "eJ", "EL" }, { "ej", "startTime" }, { "eK", "endTime" } };

        static string WireTime(string time) { return time.Replace(' ', 'T'); }

        static string StoredTime(string time)
        {
            if (time == "") return "";
            return ParseTime(time.Substring(0, Math.Min(19, time.Length)).Replace('T', ' ')).ToString(TimeFormat, CultureInfo.InvariantCulture);
        }

        static Dictionary<string, object> Refused(string error) { return new Dictionary<string, object> { { "ok", false }, { "error", error } }; }

        Dictionary<string, object> SameVendor(string op, Dictionary<string, object> request)
        {
            if (op == "snapshot")
            {
                if (!snapshots) return Refused("no snapshot command on this model");
                return new Dictionary<string, object> { { "ok", true }, { "jpeg", Convert.ToBase64String(Frame(Convert.ToInt32(request["channel"]))) } };
            }
            var text = Text(request, "request");
            var parts = text.Split(new[] { ' ' }, 2);
            if (parts.Length < 2) return Refused("bad request " + text);
            string reply;
            try { lock (gate) reply = Answer(parts[0], parts[1], Text(request, "body")); }
            catch (CameraError e) { return Refused(e.Message); }
            if (ReplyEdit != null) reply = ReplyEdit(text, reply);
            return new Dictionary<string, object> { { "ok", true }, { "reply", reply } };
        }

        string Answer(string method, string path, string body)
        {
            if (method == "GET" && path == "/cW") return new XElement("cw", new XElement("cY", "stand-in camera")).ToString();
            if (method == "GET" && path == "/eW") return new XElement("eW", new XElement("ew", WireTime(DateTime.Now.ToString(TimeFormat, CultureInfo.InvariantCulture)))).ToString();
            if (method == "POST" && path == "/en") return ListPage(XElement.Parse(body));
            if (method == "PUT" && path == "/Fk") return Json.Serialize(PushCards(Json.Deserialize<Dictionary<string, object>>(body)));
            if (method == "PUT" && path == "/FL") return Json.Serialize(DeletePlates(Json.Deserialize<Dictionary<string, object>>(body)));
            var search = Regex.Match(path, "^/GA([0-9]+)Ga$");
            if (method == "POST" && search.Success) return Json.Serialize(SearchPassages(int.Parse(search.Groups[1].Value), Json.Deserialize<Dictionary<string, object>>(body)));
            throw new CameraError(404, "Error: unknown request " + method + " " + path);
        }

        /// <summary>Up to 100 rows of both lists (allow list first) from the offset, optionally one plate only.</summary>
        string ListPage(XElement request)
        {
            int offset = int.Parse((string)request.Element("el") ?? "0");
            var plate = (string)request.Element("eM") ?? "";
            var rows = lists["gf"].Select(r => Tuple.Create("eT", r)).Concat(lists["gF"].Select(r => Tuple.Create("et2", r)))
                .Where(t => plate == "" || PlateMatches(Text(t.Item2, "plateNumber"), plate)).ToList();
            var page = rows.Skip(offset).Take(100).ToList();
            var status = new XElement("eP", new XElement("ep", rows.Count), new XElement("eQ", page.Count));
            foreach (var row in page)
                status.Add(new XElement("er", new XElement("es", row.Item1), row.Item2.Select(p => new XElement(CardFields.FirstOrDefault(f => f.Value == p.Key).Key ?? p.Key,
                    p.Key == "startTime" || p.Key == "endTime" ? WireTime(Text(row.Item2, p.Key)) : Text(row.Item2, p.Key)))));
            return new XElement("eO", status).ToString();
        }

        static Dictionary<string, object> CardReply(string error) { return error == null ? new Dictionary<string, object> { { "Fl", 1 } } : new Dictionary<string, object> { { "Fl", 0 }, { "Fm", error } }; }

        /// <summary>Fh dp adds a card (its id and, in its list, its plate must be new); eY replaces the card with that id and moves it to the list FG names.</summary>
        Dictionary<string, object> PushCards(Dictionary<string, object> body)
        {
            foreach (Dictionary<string, object> card in (System.Collections.ArrayList)body["cards"])
            {
                var list = Text(card, "FG") == "FH" ? "gf" : Text(card, "FG") == "Fg" ? "gF" : null;
                var id = Text(card, "id"); var plate = Text(card, "ei");
                if (list == null || id == "" || plate == "") return CardReply("card needs id, ei and FG");
                var record = card.Where(p => p.Key != "FG" && p.Key != "Fh").ToDictionary(p => CardFields.ContainsKey(p.Key) ? CardFields[p.Key] : p.Key, p => p.Value);
                try { record["startTime"] = StoredTime(Text(card, "ej")); record["endTime"] = StoredTime(Text(card, "eK")); }
                catch (FormatException) { return CardReply("bad time"); }
                var existing = lists.Values.SelectMany(l => l).FirstOrDefault(r => Text(r, "id") == id);
                if (Text(card, "Fh") == "dp")
                {
                    if (existing != null || lists[list].Any(r => string.Equals(Text(r, "plateNumber"), plate, StringComparison.OrdinalIgnoreCase))) return CardReply("card exists");
                }
                else if (Text(card, "Fh") == "eY")
                {
                    if (existing == null) return CardReply("no card " + id);
                    foreach (var l in lists.Values) l.Remove(existing);
                }
                else return CardReply("unknown Fh " + Text(card, "Fh"));
                lists[list].Add(Keep(record));
            }
            return CardReply(null);
        }

        Dictionary<string, object> DeletePlates(Dictionary<string, object> body)
        {
            foreach (var plate in ((System.Collections.ArrayList)body["plates"]).Cast<object>().Select(Convert.ToString))
                if (lists.Values.Sum(l => l.RemoveAll(r => string.Equals(Text(r, "plateNumber"), plate, StringComparison.OrdinalIgnoreCase))) == 0) return CardReply("no card for " + plate);
            return CardReply(null);
        }

        /// <summary>Passages of the window whose plate contains the filter, up to 50 from the 1-based position.</summary>
        Dictionary<string, object> SearchPassages(int channel, Dictionary<string, object> search)
        {
            if (channel < 1 || channel > channels) throw new CameraError(404, "Error: no channel " + channel);
            var plate = Text(search, "plate");
            var rows = Passages(ParseTime(StoredTime(Text(search, "startTime"))), ParseTime(StoredTime(Text(search, "endTime"))), "")
                .Where(p => Text(p, "plateNumber").IndexOf(plate, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            int position = Math.Max(1, Convert.ToInt32(search["page"]));
            var page = rows.Skip(position - 1).Take(Math.Min(50, Convert.ToInt32(search["pageSize"]))).Select(p =>
            {
                var row = p.Where(f => f.Key != "id" && f.Key != "plateNumber" && f.Key != "time").ToDictionary(f => f.Key, f => f.Value);
                row["Gf"] = Text(p, "id"); row["fL"] = Text(p, "plateNumber"); row["fm"] = WireTime(Text(p, "time"));
                return row;
            }).ToArray();
            var status = rows.Count == 0 ? "fI" : position - 1 + page.Length < rows.Count ? "fh" : "OK";
            return new Dictionary<string, object> { { "Gc", status }, { "ep", rows.Count }, { "eQ", page.Length }, { "GB", page } };
        }

        /// <summary>A live stream of the channel: the header, then a JPEG frame every 200 ms while the reader stays.</summary>
        void StreamFrames(StreamWriter writer, Dictionary<string, object> request)
        {
            int channel = Convert.ToInt32(request["channel"]);
            if (channel < 1 || channel > channels) { writer.WriteLine(Json.Serialize(Refused("no channel " + channel))); return; }
            var header = new byte[40];
            Encoding.ASCII.GetBytes("MJPG").CopyTo(header, 0);
            header[4] = (byte)channel; header[5] = (byte)Convert.ToInt32(request["type"]);
            writer.WriteLine(Json.Serialize(new Dictionary<string, object> { { "ok", true }, { "header", Convert.ToBase64String(header) } }));
            try
            {
                while (!stopped)
                {
                    writer.WriteLine(Json.Serialize(new Dictionary<string, object> { { "ok", true }, { "frame", Convert.ToBase64String(Frame(channel)) } }));
                    System.Threading.Thread.Sleep(200);
                }
            }
            catch (IOException) { }
        }
    }
}
