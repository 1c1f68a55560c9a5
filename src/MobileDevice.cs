/*
 * A mobile device linked to an account through a redeemed invite; it signs in with its token while
 * it stays enabled.
 */
namespace CameraArchive
{
    class MobileDevice
    {
        public string id, username, label, tokenHash, credentialHash, createdUtc, lastSeenUtc;
        public bool enabled = true;
    }
}
