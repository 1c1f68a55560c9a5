/*
 * The client for a camera's object-style web API.
 */
using System;
using System.Collections.Generic;

namespace CameraArchive
{
    sealed class ApiClient : IDisposable
    {
        public ApiClient(DeviceConfig camera, string password) { throw new NotImplementedException(); }
        public object CreateObject(string method, string list) { throw new NotImplementedException(); }
        public Dictionary<string, object> Call(string method, object parameters, object handle) { throw new NotImplementedException(); }
        public Dictionary<string, object> FindItem(string list, string id, string plate) { throw new NotImplementedException(); }
        public IEnumerable<Dictionary<string, object>> ListItems(string list) { throw new NotImplementedException(); }
        public void ReleaseObjects() { throw new NotImplementedException(); }
        public void Dispose() { throw new NotImplementedException(); }
    }
}
