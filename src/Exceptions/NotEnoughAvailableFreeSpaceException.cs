/*
 * Adds no data such as sizes to Exception, so any figures must be put into the message string.
 */
using System;

namespace Common.Installer.Core.Exceptions
{
    public class NotEnoughAvailableFreeSpaceException : Exception
    {
        public NotEnoughAvailableFreeSpaceException()
        {
        }

        /// <summary>
        /// The message text is the only detail carried.
        /// </summary>
        public NotEnoughAvailableFreeSpaceException(string message) : base(message)
        {
        }

        public NotEnoughAvailableFreeSpaceException(string message, Exception exception) : base(message, exception)
        {
        }
    }
}
