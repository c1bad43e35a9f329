/*
 * A distinct exception type with no added fields; a catch on Exception also catches it, since it
 * derives directly from Exception.
 */
using System;

namespace Common.Installer.Core.Exceptions
{
    public class RemoteResourceNotFoundException : Exception
    {
        public RemoteResourceNotFoundException()
        {
        }

        public RemoteResourceNotFoundException(string message) : base(message)
        {
        }

        public RemoteResourceNotFoundException(string message, Exception exception) : base(message, exception)
        {
        }
    }
}
