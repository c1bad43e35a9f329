/*
 * A subclass of Exception whose constructors only forward to the matching base constructors,
 * adding no fields.
 */
using System;

namespace Common.Installer.Core.Exceptions
{
    public class DeleteDirectoryException : Exception
    {
        public DeleteDirectoryException()
        {
        }

        public DeleteDirectoryException(string message) : base(message)
        {
        }

        /// <summary>
        /// Keeps the wrapped error reachable.
        /// </summary>
        public DeleteDirectoryException(string message, Exception exception) : base(message, exception)
        {
        }
    }
}
