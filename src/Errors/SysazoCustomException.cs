using System;

namespace Errors
{
    public class SysazoCustomException : Exception
    {
        public SysazoCustomException(String message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Follows the chain of inner exceptions to its end.
        /// </summary>
        public static Exception GetInnermostException(Exception exception)
        {
            while (exception.InnerException != null)
            {
                exception = exception.InnerException;
            }
            return exception;
        }
    }
}
