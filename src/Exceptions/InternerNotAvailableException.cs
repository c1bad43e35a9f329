/*
 * An exception subclass with three pass-through constructors, so handlers can filter on this type
 * rather than on message text.
 */
using System;

namespace Common.Installer.Core.Exceptions
{
    public class InternerNotAvailableException : Exception
    {
        /// <summary>
        /// Message falls back to the base default.
        /// </summary>
        public InternerNotAvailableException()
        {
        }

        public InternerNotAvailableException(string message) : base(message)
        {
        }

        public InternerNotAvailableException(string message, Exception exception) : base(message, exception)
        {
        }
    }
}
