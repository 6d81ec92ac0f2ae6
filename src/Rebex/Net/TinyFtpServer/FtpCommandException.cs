using System;

namespace Rebex.Net.TinyFtpServer
{
    /// <summary>
    /// The exception that is thrown when an FTP command fails.
    /// </summary>
    internal class FtpCommandException : Exception
    {
        /// <summary>
        /// Reuses the cause's message; a null cause throws NullReferenceException here.
        /// </summary>
        public FtpCommandException(Exception e) : this(e.Message, e)
        {
        }

        public FtpCommandException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
