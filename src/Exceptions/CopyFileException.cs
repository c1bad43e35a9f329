/*
 * A separate exception type that carries only a message and an optional cause, just like
 * Exception.
 */
using System;

namespace Common.Installer.Core.Exceptions
{
    public class CopyFileException : Exception
    {
        public CopyFileException()
        {
        }

        public CopyFileException(string message) : base(message)
        {
        }

        /// <summary>
        /// The cause becomes InnerException.
        /// </summary>
        public CopyFileException(string message, Exception exception) : base(message, exception)
        {
        }
    }
}
