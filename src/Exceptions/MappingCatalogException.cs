/*
 * A plain exception type whose behaviour, including Message and InnerException, all comes from the
 * Exception base class.
 */
using System;

namespace Common.Installer.Core.Exceptions
{
    public class MappingCatalogException : Exception
    {
        public MappingCatalogException()
        {
        }

        public MappingCatalogException(string message) : base(message)
        {
        }

        /// <summary>
        /// Chains the cause so it is not lost.
        /// </summary>
        public MappingCatalogException(string message, Exception exception) : base(message, exception)
        {
        }
    }
}
