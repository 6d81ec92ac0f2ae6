using System;
using System.Security.Cryptography.X509Certificates;

namespace Rebex.Security.Certificates
{
	/// <summary>
	/// An X.509 certificate, over .NET's <see cref="X509Certificate2"/>.
	/// </summary>
	public class Certificate
	{
		private readonly X509Certificate2 certificate;

		/// <summary>
		/// Wraps the given certificate.
		/// </summary>
		public Certificate(X509Certificate2 certificate)
		{
			if (certificate == null)
			{
				throw new ArgumentNullException("certificate");
			}
			this.certificate = certificate;
		}

		/// <summary>
		/// Gets the SHA-1 thumbprint as upper-case hexadecimal text.
		/// </summary>
		public string Thumbprint
		{
			get { return this.certificate.Thumbprint; }
		}

		/// <summary>
		/// Gets the wrapped .NET certificate.
		/// </summary>
		internal X509Certificate2 Inner
		{
			get { return this.certificate; }
		}

		/// <summary>
		/// Returns the subject name.
		/// </summary>
		public override string ToString()
		{
			return this.certificate.Subject;
		}
	}
}
