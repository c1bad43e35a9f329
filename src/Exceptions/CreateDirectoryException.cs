/*
 * Adds nothing beyond Exception; its value is the type itself, which callers can catch
 * selectively.
 */
using System;

namespace Common.Installer.Core.Exceptions
{
    public class CreateDirectoryException : Exception
    {
        /// <summary>
        /// Uses the base class's default message.
        /// </summary>
        public CreateDirectoryException()
        {
        }

        public CreateDirectoryException(string message) : base(message)
        {
        }

        public CreateDirectoryException(string message, Exception exception) : base(message, exception)
        {
        }
    }
}
