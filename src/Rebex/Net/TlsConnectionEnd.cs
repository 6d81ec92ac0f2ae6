namespace Rebex.Net
{
	/// <summary>
	/// The side of a TLS connection.
	/// </summary>
	public enum TlsConnectionEnd
	{
		/// <summary>Client side.</summary>
		Client = 0,
		/// <summary>Server side.</summary>
		Server = 1,
	}
}
