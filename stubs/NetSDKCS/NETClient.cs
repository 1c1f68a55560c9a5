/*
 * Stand-in for the camera vendor's .NET SDK wrapper (NetSDKCS): the members the program calls,
 * talking to the stand-in camera in stubs/camera over its SDK port.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;

namespace NetSDKCS
{
    public delegate void fDisConnectCallBack(IntPtr lLoginID, IntPtr pchDVRIP, int nDVRPort, IntPtr dwUser);
    public delegate void fHaveReConnectCallBack(IntPtr lLoginID, IntPtr pchDVRIP, int nDVRPort, IntPtr dwUser);

    public enum EM_LOGIN_SPAC_CAP_TYPE { TCP }
    public enum EM_FILE_QUERY_TYPE { TRAFFICCAR }
    public enum EM_NET_RECORD_TYPE { NET_RECORD_TRAFFICREDLIST, NET_RECORD_TRAFFICBLACKLIST }
    public enum EM_NET_PLATE_TYPE { UNKNOWN }
    public enum EM_NET_PLATE_COLOR_TYPE { UNKNOWN }
    public enum EM_NET_VEHICLE_TYPE { UNKNOWN }
    public enum EM_NET_VEHICLE_COLOR_TYPE { UNKNOWN }

    public struct NET_DEVICEINFO_Ex { }

    public struct NET_TIME
    {
        public uint dwYear, dwMonth, dwDay, dwHour, dwMinute, dwSecond;
        public override string ToString() { return string.Format("{0:D4}-{1:D2}-{2:D2} {3:D2}:{4:D2}:{5:D2}", dwYear, dwMonth, dwDay, dwHour, dwMinute, dwSecond); }
    }

    public struct MEDIA_QUERY_TRAFFICCAR_PARAM
    {
        public int nChannelID;
        public NET_TIME StartTime, EndTime;
        public int nMediaType;
        public string szPlateNumber;
        public int nGroupID;
        public int byLane;
        public int nDirection;
        public int[] bReserved;
    }

    public struct MEDIAFILE_TRAFFICCAR_INFO
    {
        public byte[] bReserved, bReserved1;
        public int[] nEvents;
        public int nEventsNum;
        public NET_TIME starttime;
        public string szFilePath, szPlateNumber, szPlateType, szPlateColor, szVehicleColor, szVehicleSize;
        public int nDirection;
    }

    public struct NET_FIND_RECORD_TRAFFICREDLIST_CONDITION
    {
        public uint dwSize;
        public string szPlateNumber;
    }

    public struct NET_AUTHORITY_TYPE { }

    public struct NET_TRAFFIC_LIST_RECORD
    {
        public uint dwSize;
        public NET_AUTHORITY_TYPE[] stAuthrityTypes;
        public int nRecordNo;
        public NET_TIME stBeginTime, stCancelTime;
        public EM_NET_PLATE_TYPE emPlateType;
        public EM_NET_PLATE_COLOR_TYPE emPlateColor;
        public EM_NET_VEHICLE_TYPE emVehicleType;
        public EM_NET_VEHICLE_COLOR_TYPE emVehicleColor;
        public string szPlateNumber, szMasterofCar, szMasterOfCarEx;
    }

    /// <summary>
    /// The SDK calls the program makes. Each login is one TCP connection to the camera's SDK port,
    /// speaking one JSON object per line (see stubs/camera/StandInCamera.cs ServeSdk). Init and
    /// Cleanup are counted, so several services in one process share the SDK. The last error is
    /// kept per thread, as the native SDK does.
    /// </summary>
    public static class NETClient
    {
        sealed class Session { public TcpClient client; public StreamReader reader; public StreamWriter writer; public string ip; public int port; }
        sealed class Find { public Session session; public Dictionary<string, object> query; public int offset, total = -1; }

        static readonly object gate = new object();
        static readonly Dictionary<long, Session> logins = new Dictionary<long, Session>();
        static readonly Dictionary<long, Find> finds = new Dictionary<long, Find>();
        static long next = 1;
        static int initialized;
        static fDisConnectCallBack disconnected;
        static fHaveReConnectCallBack reconnected;
        [ThreadStatic] static string lastError;

        public static bool Init(fDisConnectCallBack onDisconnect, IntPtr user, object options) { lock (gate) { initialized++; disconnected = onDisconnect; } return true; }
        /// <summary>
        /// The reconnect callback is only stored and never called, because this stub never
        /// reconnects a dropped session. With auto-reconnect set, the vendor SDK keeps trying to
        /// reconnect and reports a restored session through this callback.
        /// </summary>
        public static bool SetAutoReconnect(fHaveReConnectCallBack onReconnect, IntPtr user) { lock (gate) reconnected = onReconnect; return true; }

        public static void Cleanup()
        {
            Session[] open;
            lock (gate) { if (initialized == 0 || --initialized > 0) return; open = logins.Values.ToArray(); logins.Clear(); finds.Clear(); }
            foreach (var session in open) session.client.Close();
        }

        public static string GetLastError() { return lastError ?? ""; }

        /// <summary>Connects to ip:port and logs in; a refused login or connection gives IntPtr.Zero and sets the last error.</summary>
        public static IntPtr LoginWithHighLevelSecurity(string ip, ushort port, string user, string password, EM_LOGIN_SPAC_CAP_TYPE type, IntPtr param, ref NET_DEVICEINFO_Ex info)
        {
            lock (gate) if (initialized == 0) { lastError = "SDK not initialised"; return IntPtr.Zero; }
            var session = new Session { client = new TcpClient(), ip = ip, port = port };
            try
            {
                if (!session.client.ConnectAsync(ip, port).Wait(5000)) throw new TimeoutException("connection timed out");
                session.client.ReceiveTimeout = 30000;
                session.reader = new StreamReader(session.client.GetStream(), new UTF8Encoding(false));
                session.writer = new StreamWriter(session.client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                var reply = Send(session, new Dictionary<string, object> { { "op", "login" }, { "user", user }, { "password", password } });
                if (reply == null) { session.client.Close(); return IntPtr.Zero; }
            }
            catch (Exception e) { session.client.Close(); lastError = "cannot connect to " + ip + ":" + port + ": " + (e.InnerException ?? e).Message; return IntPtr.Zero; }
            lock (gate) { logins[next] = session; return new IntPtr(next++); }
        }

        public static bool Logout(IntPtr login)
        {
            Session session;
            lock (gate) { if (!logins.TryGetValue(login.ToInt64(), out session)) return false; logins.Remove(login.ToInt64()); }
            session.client.Close();
            return true;
        }

        /// <summary>Opens a passage-record search on the channel and window of the query; no match gives IntPtr.Zero with the "no data" error Lg.</summary>
        public static IntPtr FindFile(IntPtr login, EM_FILE_QUERY_TYPE type, object query, Type queryType, int waitTime)
        {
            var q = (MEDIA_QUERY_TRAFFICCAR_PARAM)query;
            var find = Open(login, new Dictionary<string, object> { { "op", "files" }, { "channel", q.nChannelID }, { "start", q.StartTime.ToString() }, { "end", q.EndTime.ToString() } });
            if (find == null) return IntPtr.Zero;
            var first = Next(find, 0);
            if (first == null) return IntPtr.Zero;
            find.total = Convert.ToInt32(first["total"]);
            if (find.total == 0) { lastError = "Lg"; return IntPtr.Zero; }
            return Register(find);
        }

        /// <summary>Fills up to count slots of the list in place and returns how many; past the end it returns -1 with the "no data" error LH.</summary>
        public static int FindNextFile(IntPtr find, int count, List<object> items, Type itemType, int waitTime)
        {
            var state = Lookup(find);
            if (state == null) return -1;
            if (state.offset >= state.total) { lastError = "LH"; return -1; }
            var reply = Next(state, Math.Min(count, items.Count));
            if (reply == null) return -1;
            var files = ((System.Collections.ArrayList)reply["files"]).Cast<Dictionary<string, object>>().ToArray();
            for (int i = 0; i < files.Length; i++)
            {
                var slot = (MEDIAFILE_TRAFFICCAR_INFO)items[i]; var f = files[i]; int direction, code;
                slot.szFilePath = Text(f, "path"); slot.szPlateNumber = Text(f, "plate"); slot.starttime = ToNetTime(Text(f, "time"));
                slot.szPlateType = Text(f, "plateType"); slot.szPlateColor = Text(f, "plateColor"); slot.szVehicleColor = Text(f, "vehicleColor"); slot.szVehicleSize = Text(f, "vehicleSize");
                slot.nDirection = int.TryParse(Text(f, "direction"), out direction) ? direction : -1;
                slot.nEventsNum = int.TryParse(Text(f, "event"), out code) ? 1 : 0;
                if (slot.nEventsNum > 0) slot.nEvents[0] = code;
                items[i] = slot;
            }
            state.offset += files.Length;
            return files.Length;
        }

        public static bool FindClose(IntPtr find) { lock (gate) return finds.Remove(find.ToInt64()); }

        /// <summary>Opens a search of the red (allow) or black list, filtered by plate.</summary>
        public static bool FindRecord(IntPtr login, EM_NET_RECORD_TYPE type, object condition, Type conditionType, ref IntPtr find, int waitTime)
        {
            var c = (NET_FIND_RECORD_TRAFFICREDLIST_CONDITION)condition;
            var state = Open(login, new Dictionary<string, object> { { "op", "records" }, { "list", type == EM_NET_RECORD_TYPE.NET_RECORD_TRAFFICREDLIST ? "red" : "black" }, { "plate", c.szPlateNumber ?? "" } });
            if (state == null) return false;
            find = Register(state);
            return true;
        }

        /// <summary>Fills up to count records of the list in place; found is how many were read.</summary>
        public static int FindNextRecord(IntPtr find, int count, ref int found, ref List<object> items, Type itemType, int waitTime)
        {
            var state = Lookup(find);
            if (state == null) return -1;
            var reply = Next(state, Math.Min(count, items.Count));
            if (reply == null) return -1;
            var records = ((System.Collections.ArrayList)reply["records"]).Cast<Dictionary<string, object>>().ToArray();
            for (int i = 0; i < records.Length; i++)
            {
                var slot = (NET_TRAFFIC_LIST_RECORD)items[i]; var r = records[i];
                slot.nRecordNo = Convert.ToInt32(r["no"]); slot.szPlateNumber = Text(r, "plate"); slot.szMasterofCar = Text(r, "owner"); slot.szMasterOfCarEx = Text(r, "ownerEx");
                slot.stBeginTime = ToNetTime(Text(r, "begin")); slot.stCancelTime = ToNetTime(Text(r, "cancel"));
                items[i] = slot;
            }
            state.offset += records.Length;
            found = records.Length;
            return found;
        }

        public static bool FindRecordClose(IntPtr find) { return FindClose(find); }

        static string Text(Dictionary<string, object> d, string key) { object v; return d.TryGetValue(key, out v) && v != null ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : ""; }

        static NET_TIME ToNetTime(string text)
        {
            DateTime t;
            if (!DateTime.TryParseExact(text, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out t)) return new NET_TIME();
            return new NET_TIME { dwYear = (uint)t.Year, dwMonth = (uint)t.Month, dwDay = (uint)t.Day, dwHour = (uint)t.Hour, dwMinute = (uint)t.Minute, dwSecond = (uint)t.Second };
        }

        static Find Open(IntPtr login, Dictionary<string, object> query)
        {
            Session session;
            lock (gate) if (!logins.TryGetValue(login.ToInt64(), out session)) { lastError = "invalid login handle"; return null; }
            return new Find { session = session, query = query };
        }

        static IntPtr Register(Find find) { lock (gate) { finds[next] = find; return new IntPtr(next++); } }

        static Find Lookup(IntPtr find)
        {
            Find state;
            lock (gate) if (!finds.TryGetValue(find.ToInt64(), out state)) { lastError = "invalid find handle"; return null; }
            return state;
        }

        static Dictionary<string, object> Next(Find find, int count)
        {
            var request = new Dictionary<string, object>(find.query) { { "offset", find.offset }, { "count", count } };
            return Send(find.session, request);
        }

        /// <summary>One request and its reply line; a refusal or a broken connection gives null and sets the last error.</summary>
        static Dictionary<string, object> Send(Session session, Dictionary<string, object> request)
        {
            var json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            string line;
            lock (session)
                try { session.writer.WriteLine(json.Serialize(request)); line = session.reader.ReadLine(); }
                catch (Exception e) { line = null; lastError = "connection lost: " + e.Message; }
            if (line == null)
            {
                if (lastError == null || !lastError.StartsWith("connection lost")) lastError = "connection lost";
                var callback = disconnected;
                // The disconnect callback gets IntPtr.Zero for the login handle, the IP pointer
                // and the user value, and only the port is filled in. The vendor SDK passes the
                // session's login handle, its IP and the user value given to Init, which this stub
                // ignores.
                if (callback != null) callback(IntPtr.Zero, IntPtr.Zero, session.port, IntPtr.Zero);
                return null;
            }
            var reply = json.Deserialize<Dictionary<string, object>>(line);
            if (!(reply["ok"] is bool) || !(bool)reply["ok"]) { lastError = Text(reply, "error"); return null; }
            return reply;
        }
    }
}
