/*
 * An exception subclass whose constructors mirror those of Exception, so it can be raised with no
 * message, a message, or a message plus cause.
 */
using System;

namespace Common.Installer.Core.Exceptions
{
    public class SaveCatalogException : Exception
    {
        public SaveCatalogException()
        {
        }

        public SaveCatalogException(string message) : base(message)
        {
        }

        public SaveCatalogException(string message, Exception exception) : base(message, exception)
        {
        }
    }
}
