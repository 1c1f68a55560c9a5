/*
 * Stored account record; new accounts start enabled, not deleted, not online, with the Mk() role.
 */
namespace CameraArchive
{
    class UserAccount
    {
		public string username = Resources.Messages.B();
		public string password = Resources.Messages.B();
		public string role = Resources.Messages.Mk();
		public bool enabled = true;
		public string recoveryEmail = Resources.Messages.B();
		public bool deleted;
		public bool onlineEnabled;
		/// <summary>
		/// Left null until assigned.
		/// </summary>
		public string[] permissions;
    }
}
