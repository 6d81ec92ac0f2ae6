using System.Net.Security;

namespace Rebex.Net
{
	/// <summary>
	/// The cipher a TLS connection negotiated.
	/// </summary>
	public sealed class TlsCipher
	{
		private readonly TlsProtocol protocol;
		private readonly TlsCipherSuite cipherSuite;

		internal TlsCipher(TlsProtocol protocol, TlsCipherSuite cipherSuite)
		{
			this.protocol = protocol;
			this.cipherSuite = cipherSuite;
		}

		/// <summary>
		/// Gets the negotiated protocol version.
		/// </summary>
		public TlsProtocol Protocol
		{
			get { return this.protocol; }
		}

		/// <summary>
		/// Returns the protocol and the cipher suite, e.g. "TLS13 TLS_AES_256_GCM_SHA384".
		/// </summary>
		public override string ToString()
		{
			return this.protocol + " " + this.cipherSuite;
		}
	}
}
