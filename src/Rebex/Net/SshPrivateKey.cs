using Rebex.Security.Certificates;

namespace Rebex.Net
{
	/// <summary>
	/// A server key. The FTP host only asks it for a certificate and its chain; nothing in this
	/// build creates one, so <see cref="Servers.Core.Server.Keys"/> stays empty.
	/// </summary>
	public class SshPrivateKey
	{
		private CertificateChain chain;

		/// <summary>
		/// Gets the certificate of the key, or null when the key has none.
		/// </summary>
		public Certificate Certificate
		{
			get
			{
				return (this.chain != null) ? this.chain.LeafCertificate : null;
			}
		}

		/// <summary>
		/// Gets the certificate chain of the key, or null when the key has none.
		/// </summary>
		public CertificateChain GetCertificateChain()
		{
			return this.chain;
		}
	}
}
