using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using CameraStandIn;
using Resources;

namespace CameraArchive.Tests
{
    /// <summary>
    /// A stand-in camera (stubs/camera) on free loopback ports, seeded from a dictionary, which
    /// Register adds to a service through the GQ() route like the console does.
    /// </summary>
    sealed class CameraStub : IDisposable
    {
        public const string User = "admin", Password = "cam-pass";
        public readonly StandInCamera Camera;
        public string Id;

        /// <summary>Two allow-list vehicles, one black-list vehicle and two passages on 2024-05-01.</summary>
        public static Dictionary<string, object> DefaultSeed()
        {
            return new Dictionary<string, object>
            {
                { "gf", new[] {
                    new Dictionary<string, object> { { "id", 1 }, { "plateNumber", "AB123" }, { "EL", "Owner One" }, { "startTime", "2024-01-01 00:00:00" }, { "endTime", "2099-12-31 23:59:59" } },
                    new Dictionary<string, object> { { "id", 2 }, { "plateNumber", "CD456" }, { "EL", "Owner Two" }, { "startTime", "2024-01-01 00:00:00" }, { "endTime", "2099-12-31 23:59:59" } } } },
                { "gF", new[] {
                    new Dictionary<string, object> { { "id", 3 }, { "plateNumber", "ZZ999" }, { "EL", "Barred" }, { "startTime", "2024-01-01 00:00:00" }, { "endTime", "2099-12-31 23:59:59" } } } },
                { "passages", new[] {
                    new Dictionary<string, object> { { "id", "p1" }, { "plateNumber", "AB123" }, { "time", "2024-05-01 08:00:00" }, { "kO", "1" } },
                    new Dictionary<string, object> { { "id", "p2" }, { "plateNumber", "QQ777" }, { "time", "2024-05-01 09:30:00" }, { "kO", "2" } } } }
            };
        }

        public CameraStub(Dictionary<string, object> seed = null)
        {
            Camera = new StandInCamera(new JavaScriptSerializer().Serialize(seed ?? DefaultSeed()), User, Password);
        }

        public void Dispose() { Camera.Dispose(); }

        /// <summary>The GQ() request that adds this camera; extra entries override or add fields.</summary>
        public Dictionary<string, object> Settings(string reader = null, params KeyValuePair<string, object>[] extra)
        {
            var settings = new Dictionary<string, object>
            {
                { Messages.z(), "gate-" + Camera.HttpPort }, { Messages.Dt(), "North" }, { Messages.Z(), "127.0.0.1" }, { Messages.cU(), User }, { Messages.aA(), Password },
                { Messages.aa(), Camera.HttpPort }, { Messages.aB(), Camera.SdkPort }, { Messages.Bo(), Messages.ct() }, { Messages.cS(), reader ?? Messages.cT() }, { Messages.ib(), Messages.cT() }
            };
            foreach (var pair in extra) settings[pair.Key] = pair.Value;
            return settings;
        }

        /// <summary>Changes one field of a stored vehicle through the camera's own web interface, as a change made on the device.</summary>
        public void Change(string list, int id, string field, string value)
        {
            using (var web = new System.Net.WebClient { Credentials = new System.Net.NetworkCredential(User, Password) })
                if (web.DownloadString("http://127.0.0.1:" + Camera.HttpPort + "/id/iF?Dv=iG&name=" + list + "&id=" + id + "&" + field + "=" + System.Uri.EscapeDataString(value)) != "OK") throw new InvalidOperationException(field);
        }

        /// <summary>Adds the camera through GQ() with the given reader (web by default) and returns its id.</summary>
        public string Register(TestService host, string cookie, string reader = null, params KeyValuePair<string, object>[] extra)
        {
            var reply = host.Licensed(Messages.GQ(), Settings(reader, extra), cookie);
            if (reply.Status != 200) throw new InvalidOperationException(reply.Body);
            return Id = (string)reply.Json["id"];
        }
    }
}
