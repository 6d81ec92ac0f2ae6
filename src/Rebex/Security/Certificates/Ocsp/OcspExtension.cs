using Rebex.Security.Cryptography;
using obdevio;

namespace Rebex.Security.Certificates.Ocsp
{
	/// <summary>
	/// OCSP X.509v3 extension.
	/// </summary>
	internal class OcspExtension : CertificateExtension
	{
		/// <summary>
		/// Nonce extension OID.
		/// </summary>
		public const string NonceExtensionOid = "1.3.6.1.5.5.7.48.1.2";

		/// <summary>
		/// Extension OID for a delegated OCSP signer to specify that no revocation checking should be done as long
		/// as the OCSP signing certificate is within its validity period.
		/// </summary>
		public const string OcspNoCheckExtensionOid = "1.3.6.1.5.5.7.48.1.5";


		/// <summary>
		/// Initializes a new instance of the <see cref="OcspExtension"/> class.
		/// </summary>
		internal OcspExtension()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="OcspExtension"/> class with the specified <see cref="CertificateExtension.Oid"/>, critical flag, and extension data.
		/// </summary>
		/// <param name="oid">The <see cref="CertificateExtension.Oid"/> specifying the extension being created.</param>
		/// <param name="critical">Flag indicating whether the extension is critical.</param>
		/// <param name="data">The extension-specific data.</param>
		public OcspExtension(string oid, bool critical, byte[] data)
			: base(new ObjectIdentifier(oid), critical, data)
		{
		}

		/// <summary>
		/// Creates an OCSP nonce extension.
		/// </summary>
		/// <param name="nonce">The nonce.</param>
		/// <returns>The new <see cref="OcspExtension"/> instance.</returns>
		public static OcspExtension CreateNonceExtension(byte[] nonce)
		{
			// The nonce bytes are wrapped in zwxdv and encoded, and the result becomes the
			// extension value. The nonce extension is always marked non-critical.
			return new OcspExtension(NonceExtensionOid, false, new zwxdv(nonce).ihslz());
		}
	}
}
