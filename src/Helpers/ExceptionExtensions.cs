using System;

namespace Common.Installer.Core.Helpers
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// The message followed by the messages of the inner exceptions.
        /// </summary>
        public static string ExceptionMessage(this Exception exception)
        {
            string message = exception.Message;
            for (var inner = exception.InnerException; inner != null; inner = inner.InnerException)
            {
                message += " " + inner.Message;
            }
            return message;
        }
    }
}
