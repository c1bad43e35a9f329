/*
 * Gives one kind of failure its own type, while the Exception base class stores the message and
 * cause.
 */
using System;

namespace Common.Installer.Core.Exceptions
{
    public class ExtractArchiveException : Exception
    {
        public ExtractArchiveException()
        {
        }

        /// <summary>
        /// The base class stores the text as Message.
        /// </summary>
        public ExtractArchiveException(string message) : base(message)
        {
        }

        public ExtractArchiveException(string message, Exception exception) : base(message, exception)
        {
        }
    }
}
