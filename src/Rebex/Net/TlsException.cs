using System;

namespace Rebex.Net
{
	/// <summary>
	/// Kind of failure of a network session.
	/// </summary>
	public enum NetworkSessionExceptionStatus
	{
		/// <summary>The TLS handshake or a TLS record failed.</summary>
		ProtocolError = 0,
		/// <summary>The connection was closed or reset during the operation.</summary>
		ConnectionClosed,
		/// <summary>The operation timed out.</summary>
		Timeout,
	}

	/// <summary>
	/// A TLS failure; the SslStream exception (AuthenticationException or IOException) is the
	/// inner exception.
	/// </summary>
	public class TlsException : Exception
	{
		private readonly NetworkSessionExceptionStatus status;

		/// <summary>
		/// Creates a TLS exception.
		/// </summary>
		public TlsException(string message, NetworkSessionExceptionStatus status, Exception innerException)
			: base(message, innerException)
		{
			this.status = status;
		}

		/// <summary>
		/// Gets the kind of failure.
		/// </summary>
		public NetworkSessionExceptionStatus Status
		{
			get { return this.status; }
		}
	}
}
