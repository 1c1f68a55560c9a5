/*
 * The client for a camera's object-style web API: each call is one HTTP POST of
 * {"method","params","object"} as JSON to /rpc on the camera's web port, with the camera's user
 * and password as HTTP Basic credentials. The camera answers {"result":true, kj():{...}} (plus
 * "object" when a call creates one) or {"result":false,"error":"..."}. Objects created through
 * CreateObject live on the camera until Dispose destroys them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace CameraArchive
{
    sealed class ApiClient : IDisposable
    {
        readonly string url, authorization;
        readonly List<object> created = new List<object>();

        public ApiClient(DeviceConfig camera, string password)
        {
            url = Resources.Messages.ic() + camera.ip + Resources.Messages.iD() + camera.httpPort + "/rpc";
            authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(camera.username + ":" + password));
        }

        /// <summary>Creates a camera object of the given kind over one list and returns its handle.</summary>
        public object CreateObject(string method, string list)
        {
            var reply = Send(method, new Dictionary<string, object> { { "list", list } }, null);
            created.Add(reply["object"]);
            return reply["object"];
        }

        public Dictionary<string, object> Call(string method, object parameters, object handle) { return Send(method, parameters, handle); }

        /// <summary>The record of the list with this plate and, unless id is empty, this id; null when there is none.</summary>
        public Dictionary<string, object> FindItem(string list, string id, string plate)
        {
            var page = Page(list, id, plate, 0, 1);
            return page.Count == 0 ? null : (Dictionary<string, object>)page[0];
        }

        /// <summary>Every record of the list, read in pages of 100.</summary>
        public IEnumerable<Dictionary<string, object>> ListItems(string list)
        {
            var items = new List<Dictionary<string, object>>();
            System.Collections.ArrayList page;
            do { page = Page(list, Resources.Messages.B(), Resources.Messages.B(), items.Count, 100); foreach (Dictionary<string, object> item in page) items.Add(item); } while (page.Count == 100);
            return items;
        }

        /// <summary>
        /// Releases what lookups hold open; FindItem holds nothing here. Objects made by CreateObject
        /// stay usable until Dispose, since ConfirmRestore keeps one per list across its lookups.
        /// </summary>
        public void ReleaseObjects() { }

        public void Dispose()
        {
            try { foreach (var handle in created) Send("object.destroy", null, handle); } catch { }
            created.Clear();
        }

        System.Collections.ArrayList Page(string list, string id, string plate, int offset, int count)
        {
            var result = (Dictionary<string, object>)Send("recorder.findPlateListRecords", new Dictionary<string, object> { { "list", list }, { "id", id }, { "plate", plate }, { "offset", offset }, { "count", count } }, null)[Resources.Messages.kj()];
            return (System.Collections.ArrayList)result[Resources.Messages.Bg()];
        }

        Dictionary<string, object> Send(string method, object parameters, object handle)
        {
            var json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            var body = Encoding.UTF8.GetBytes(json.Serialize(new Dictionary<string, object> { { "method", method }, { "params", parameters }, { "object", handle } }));
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = Resources.Messages.DL();
            request.Proxy = null;
            request.ContentType = Resources.Messages.aw();
            request.Headers[HttpRequestHeader.Authorization] = authorization;
            Telemetry.ConfigureRequest(request);
            using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
            string text;
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) text = reader.ReadToEnd();
            var reply = json.Deserialize<Dictionary<string, object>>(text);
            if (!Equals(reply["result"], true)) throw new Exception(method + ": " + reply["error"]);
            return reply;
        }
    }
}
