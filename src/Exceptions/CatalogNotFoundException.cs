/*
 * A distinct Exception subclass with no extra state, so callers can catch it by its own type.
 */
using System;

namespace Common.Installer.Core.Exceptions
{
    public class CatalogNotFoundException : Exception
    {
        public CatalogNotFoundException()
        {
        }

        public CatalogNotFoundException(string message) : base(message)
        {
        }

        /// <summary>
        /// Passes the cause on as InnerException.
        /// </summary>
        public CatalogNotFoundException(string message, Exception exception) : base(message, exception)
        {
        }
    }
}
