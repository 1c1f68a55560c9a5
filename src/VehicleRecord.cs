/*
 * One vehicle of a camera's lists, as read from the camera or a backup and shown to the user. raw
 * keeps the fields the camera sent, as a string or object dictionary.
 */
using Resources;
namespace CameraArchive
{
    internal class VehicleRecord
    {
        public string id = Messages.B(), plate = Messages.B(), name = Messages.B(), phone = Messages.B(), phoneSource = Messages.B(),
                      list = Messages.B(), start = Messages.B(), end = Messages.B(), status = Messages.B(), location = Messages.B(),
                      registrationLocation = Messages.B(), registeredAt = Messages.B(), legacyOwner = Messages.B(), extendedOwner = Messages.B(),
                      parkingId = Messages.B(), vehicleLogo = Messages.B(), vehicleBrand = Messages.B(), vehicleColor = Messages.B(),
                      vehicleModel = Messages.B(), vehicleType = Messages.B(), plateColor = Messages.B(), plateType = Messages.B();
        public string parkingFolderKey = Messages.B();
        public object raw;
        public VehicleRecord Clone() { return (VehicleRecord)this.MemberwiseClone(); }
    }
}
