/*
 * An open mobile invite: the account and device label it links, the licence it was made under and
 * when it runs out.
 */
using System;

namespace CameraArchive
{
    class License
    {
        public string username, label, license;
        public DateTime expires;
    }
}
