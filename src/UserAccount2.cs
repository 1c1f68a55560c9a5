/*
 * A mobile device linked to an account through a redeemed invite; it signs in with its token while
 * it stays enabled.
 */
namespace CameraArchive
{
    class UserAccount2
    {
        public string id, username, label, tokenHash, credentialHash, createdUtc, lastSeenUtc;
        public bool enabled = true;
    }
}
