using System.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;
using Rebex.Security.Certificates;

namespace obdevio
{
	/// <summary>
	/// Signature block: the algorithm, the signature value, and an optional list of certificates.
	/// </summary>
	internal class OcspSignature : isgga
	{
		private AlgorithmIdentifier signatureAlgorithm;
		private idwgo signature;
		private CertificateCollection certificates;

		internal OcspSignature()
		{
		}


		void isgga.esyhp(gemlk expectedTag, bool constructed, int tagNumber)
		{
			chbrz.gquip(gemlk.tjvym, expectedTag, constructed);
		}

		isgga isgga.aollj(gemlk expectedTag, bool constructed, int tagNumber)
		{
			switch (tagNumber)
			{
				case 0:
					signatureAlgorithm = new AlgorithmIdentifier();
					return signatureAlgorithm;

				case 1:
					signature = new idwgo();
					return signature;

				case 0x10000:
					certificates = new CertificateCollection(false);
					return new ftrmn(certificates, 0);
			}
			return null;
		}

		void isgga.mlhej()
		{
			// The algorithm and the signature are required. The certificate list is optional.
			if (signatureAlgorithm == null)
			{
				throw new CryptographicException("SignatureAlgorithm not found in OcspRequest.");
			}
			if (signature == null)
			{
				throw new CryptographicException("Signature not found in OcspRequest.");
			}
		}

		void isgga.tqmhm(byte[] buffer, int offset, int count)
		{
		}

		void isgga.gaubp(wxngg writer)
		{
			// An absent or empty certificate list is left out rather than written empty.
			if (certificates == null || certificates.Count == 0)
			{
				writer.ihukg(signatureAlgorithm, signature);
			}
			else
			{
				writer.ihukg(signatureAlgorithm, signature, new ftrmn(certificates, 0));
			}
		}
	}
}
