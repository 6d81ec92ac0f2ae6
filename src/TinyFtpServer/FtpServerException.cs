using System;
using System.Runtime.Serialization;


namespace TinyFtpServer
{

    /// <summary>
    /// Thrown when an error occurs in Rebex FTP Server or in the underlying components.
    /// </summary>
    [ Serializable() ] 
    internal class FtpServerException : Exception
    {
        /// <summary>
        /// Constructor provided for the exception class.
        /// </summary>
        protected FtpServerException() : 
                base() {
        }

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

        /// <summary>
        /// Constructor provided for the exception class.
        /// </summary>
        protected FtpServerException(SerializationInfo info, StreamingContext context) : 
                base(info, context) {
        }
    }

}
