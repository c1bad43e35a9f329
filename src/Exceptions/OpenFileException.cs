/*
 * A type-only exception whose constructors forward to Exception, so catch clauses can match it by
 * type.
 */
using System;

namespace Common.Installer.Core.Exceptions
{
    public class OpenFileException : Exception
    {
        public OpenFileException()
        {
        }

        public OpenFileException(string message) : base(message)
        {
        }

        /// <summary>
        /// Retains the cause.
        /// </summary>
        public OpenFileException(string message, Exception exception) : base(message, exception)
        {
        }
    }
}
