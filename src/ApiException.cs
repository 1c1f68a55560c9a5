/*
 * A request refused by the licence check; its message reaches the caller as is.
 */
using System;

namespace CameraArchive
{
    class ApiException : Exception
    {
        public ApiException(string message) : base(message) { }
    }
}
