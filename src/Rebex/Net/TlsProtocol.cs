namespace Rebex.Net
{
	/// <summary>
	/// The TLS protocol version a connection negotiated.
	/// </summary>
	public enum TlsProtocol
	{
		/// <summary>Not negotiated, or a version not listed here.</summary>
		None = 0,
		/// <summary>TLS 1.0.</summary>
		TLS10,
		/// <summary>TLS 1.1.</summary>
		TLS11,
		/// <summary>TLS 1.2.</summary>
		TLS12,
		/// <summary>TLS 1.3.</summary>
		TLS13,
	}
}
