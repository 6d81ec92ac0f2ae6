using System;


namespace TinyFtpServer
{

    class FtpServerException : Exception
    {
        public FtpServerException(string message)
            : base(message)
        {

        }
        /// <summary>
        /// Keeps the causing exception as InnerException so its stack trace survives.
        /// </summary>
        public FtpServerException(string message, Exception innerex) :
            base(message, innerex)
        {

        }
    }

}
