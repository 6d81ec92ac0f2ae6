using System;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Rebex.Net;

namespace Rebex.Security.Certificates
{
	/// <summary>
	/// A certificate chain: the leaf certificate (with its private key for a server) and the
	/// intermediate certificates sent with it.
	/// </summary>
	public class CertificateChain
	{
		private readonly Certificate leaf;
		private readonly X509Certificate2Collection intermediates;
		private readonly object contextLock = new object();
		private SslStreamCertificateContext context;

		/// <summary>
		/// Creates a chain of the leaf certificate and the intermediate certificates (may be null).
		/// </summary>
		public CertificateChain(X509Certificate2 leafCertificate, X509Certificate2Collection intermediateCertificates)
		{
			this.leaf = new Certificate(leafCertificate);
			this.intermediates = intermediateCertificates ?? new X509Certificate2Collection();
		}

		/// <summary>
		/// Gets the leaf certificate.
		/// </summary>
		public Certificate LeafCertificate
		{
			get { return this.leaf; }
		}

		/// <summary>
		/// Loads a chain from a file: PEM holding the certificate and its private key (further
		/// certificates in the file become intermediates), or PFX/PKCS #12 without a password.
		/// </summary>
		/// <param name="path">Path of the file.</param>
		/// <returns>The chain; its leaf has the private key.</returns>
		public static CertificateChain LoadFile(string path)
		{
			if (path == null)
			{
				throw new ArgumentNullException("path");
			}

			if (File.ReadAllText(path).Contains("-----BEGIN "))
			{
				X509Certificate2 pemLeaf = X509Certificate2.CreateFromPemFile(path, path);
				// A key loaded from PEM is ephemeral, which SslStream cannot use on every platform
				// (Linux servers among them); a round trip through PKCS #12 gives it a usable key.
				X509Certificate2 leafCertificate;
				using (pemLeaf)
				{
					leafCertificate = X509CertificateLoader.LoadPkcs12(pemLeaf.Export(X509ContentType.Pkcs12), null);
				}

				X509Certificate2Collection all = new X509Certificate2Collection();
				all.ImportFromPemFile(path);
				X509Certificate2Collection others = new X509Certificate2Collection();
				foreach (X509Certificate2 certificate in all)
				{
					if (certificate.Thumbprint != leafCertificate.Thumbprint)
					{
						others.Add(certificate);
					}
				}
				return new CertificateChain(leafCertificate, others);
			}

			X509Certificate2Collection pfx = X509CertificateLoader.LoadPkcs12CollectionFromFile(path, null);
			X509Certificate2 keyed = null;
			X509Certificate2Collection rest = new X509Certificate2Collection();
			foreach (X509Certificate2 certificate in pfx)
			{
				if (keyed == null && certificate.HasPrivateKey)
				{
					keyed = certificate;
				}
				else
				{
					rest.Add(certificate);
				}
			}
			if (keyed == null)
			{
				throw new InvalidOperationException(TlsMessages.ChainWithoutPrivateKey);
			}
			return new CertificateChain(keyed, rest);
		}

		/// <summary>
		/// Returns the server certificate context SslStream sends this chain with; built once.
		/// </summary>
		internal SslStreamCertificateContext GetContext()
		{
			lock (this.contextLock)
			{
				if (this.context == null)
				{
					X509Certificate2 certificate = this.leaf.Inner;
					if (!certificate.HasPrivateKey)
					{
						throw new InvalidOperationException(TlsMessages.ServerCertificateWithoutPrivateKey);
					}
					// offline: the chain is built from the given intermediates, without fetching any.
					this.context = SslStreamCertificateContext.Create(certificate, this.intermediates, true);
				}
				return this.context;
			}
		}
	}
}
