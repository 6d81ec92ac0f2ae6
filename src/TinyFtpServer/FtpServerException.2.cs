namespace TinyFtpServer {
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Thrown when an error occurs in Rebex FTP Server or in the underlying components.
    /// </summary>
    [ Serializable() ] 
    internal class FtpServerException : Exception {
        /// <summary>
        /// Constructor provided for the exception class.
        /// </summary>
        protected FtpServerException() : 
                base() {
        }
        
        /// <summary>
        /// Constructor provided for the exception class.
        /// </summary>
        internal FtpServerException(string message) : 
                base(message) {
        }
        
        /// <summary>
        /// Constructor provided for the exception class.
        /// </summary>
        protected FtpServerException(SerializationInfo info, StreamingContext context) : 
                base(info, context) {
        }
    }
}
