using System;

namespace Rebex.Net
{
	/// <summary>
	/// Options of a TLS connection.
	/// </summary>
	[Flags]
	public enum TlsOptions
	{
		/// <summary>No options.</summary>
		None = 0,
		/// <summary>
		/// Require the secure renegotiation extension (RFC 5746). The platform's TLS library always
		/// requires it, so the flag changes nothing.
		/// </summary>
		RequireSecureRenegotiation = 0x1,
		/// <summary>Let the client start a renegotiation (TLS 1.2 and older).</summary>
		AllowClientRenegotiation = 0x2,
	}
}
