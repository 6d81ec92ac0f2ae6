/*
 * Exception type carrying a message and, optionally, the exception that caused it.
 */
using System;

namespace TinyFtpServer
{

    class FtpCommandException : Exception
    {
        public FtpCommandException(string message)
            : base(message)
        {

        }
        /// <summary>
        /// Passes the cause to the base class, which exposes it as InnerException.
        /// </summary>
        public FtpCommandException(string message, Exception innerex) :
            base(message, innerex)
        {

        }

    }
}
