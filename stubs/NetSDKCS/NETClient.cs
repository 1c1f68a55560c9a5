/*
 * Stand-in for the camera vendor's .NET SDK wrapper (NetSDKCS): the members the program calls,
 * talking to the stand-in camera in stubs/camera over its SDK port.
 */
using System;
using System.Collections.Generic;

namespace NetSDKCS
{
    public delegate void fDisConnectCallBack(IntPtr lLoginID, IntPtr pchDVRIP, int nDVRPort, IntPtr dwUser);
    public delegate void fHaveReConnectCallBack(IntPtr lLoginID, IntPtr pchDVRIP, int nDVRPort, IntPtr dwUser);

    public enum EM_LOGIN_SPAC_CAP_TYPE { TCP }
    public enum EM_FILE_QUERY_TYPE { TRAFFICCAR }
    public enum EM_NET_RECORD_TYPE { NET_RECORD_TRAFFICREDLIST, NET_RECORD_TRAFFICBLACKLIST }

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
        public string emPlateType, emPlateColor, emVehicleType, emVehicleColor;
        public string szPlateNumber, szMasterofCar, szMasterOfCarEx;
    }

    public static class NETClient
    {
        public static bool Init(fDisConnectCallBack onDisconnect, IntPtr user, object options) { throw new NotImplementedException(); }
        public static bool SetAutoReconnect(fHaveReConnectCallBack onReconnect, IntPtr user) { throw new NotImplementedException(); }
        public static void Cleanup() { throw new NotImplementedException(); }
        public static IntPtr LoginWithHighLevelSecurity(string ip, ushort port, string user, string password, EM_LOGIN_SPAC_CAP_TYPE type, IntPtr param, ref NET_DEVICEINFO_Ex info) { throw new NotImplementedException(); }
        public static string GetLastError() { throw new NotImplementedException(); }
        public static bool Logout(IntPtr login) { throw new NotImplementedException(); }
        public static IntPtr FindFile(IntPtr login, EM_FILE_QUERY_TYPE type, object query, Type queryType, int waitTime) { throw new NotImplementedException(); }
        public static int FindNextFile(IntPtr find, int count, List<object> items, Type itemType, int waitTime) { throw new NotImplementedException(); }
        public static bool FindClose(IntPtr find) { throw new NotImplementedException(); }
        public static bool FindRecord(IntPtr login, EM_NET_RECORD_TYPE type, object condition, Type conditionType, ref IntPtr find, int waitTime) { throw new NotImplementedException(); }
        public static int FindNextRecord(IntPtr find, int count, ref int found, ref List<object> items, Type itemType, int waitTime) { throw new NotImplementedException(); }
        public static bool FindRecordClose(IntPtr find) { throw new NotImplementedException(); }
    }
}
