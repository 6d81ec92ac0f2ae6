namespace Rebex.Net
{
	/// <summary>
	/// Specifies whether and how a connection is secured with TLS.
	/// </summary>
	public enum SslMode
	{
		/// <summary>
		/// No TLS.
		/// </summary>
		None = 0,

		/// <summary>
		/// Explicit TLS: the connection starts plain and the client asks for TLS (FTP's AUTH TLS).
		/// </summary>
		Explicit = 1,

		/// <summary>
		/// Implicit TLS: TLS from the first byte.
		/// </summary>
		Implicit = 2,
	}
}
