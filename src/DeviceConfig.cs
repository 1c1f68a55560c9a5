/*
 * One configured camera as it is kept in the encrypted camera list: its connection settings, the
 * protected password and how its records are read.
 */
namespace CameraArchive
{
    internal class DeviceConfig
    {
        public string id, name, location, ip, username, secret, reader, vendor, phoneField, src;
        public int httpPort, sdkPort, channel;
        public bool online;
    }
}
