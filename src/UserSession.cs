/*
 * Session data held for one login, including its expiry time.
 */
using System;

namespace CameraArchive
{
	class UserSession
	{
		public bool mobile;
		public string username;
		public string role;
		public string[] permissions;
		public DateTime expires;
	}
}
