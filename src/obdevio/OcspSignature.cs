/*
 * Holds the signature part of an OCSP structure: an algorithm identifier, the signature value and
 * optional certificates. During decoding, CreateInnerComponent supplies a target for each element,
 * and OnComponentsRead rejects input lacking the algorithm or the signature. Encode writes the
 * elements back in the same order.
 */
using System.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;
using Rebex.Security.Certificates;

namespace obdevio
{
	internal class OcspSignature : IDerSerializable
	{
		private AlgorithmIdentifier signatureAlgorithm;
		private idwgo signature;
		private CertificateCollection certificates;

		internal OcspSignature()
		{
		}


		void IDerSerializable.OnAddComponent(GeneralTag tag, bool constructed, int index)
		{
			DerDecoder.UpdateTag(GeneralTag.Sequence, tag, constructed);
		}

		IDerSerializable IDerSerializable.CreateInnerComponent(GeneralTag tag, bool constructed, int index)
		{
			switch (index)
			{
				case 0:
					signatureAlgorithm = new AlgorithmIdentifier();
					return signatureAlgorithm;

				case 1:
					signature = new idwgo();
					return signature;

				// Index 0x10000 is the optional element, wrapped by ftrmn with tag number 0 both
				// here and in Encode.
				case 0x10000:
					certificates = new CertificateCollection(false);
					return new ftrmn(certificates, 0);
			}
			return null;
		}

		void IDerSerializable.OnComponentsRead()
		{
			if (signatureAlgorithm == null)
			{
				throw new CryptographicException("SignatureAlgorithm not found in OcspRequest.");
			}
			if (signature == null)
			{
				throw new CryptographicException("Signature not found in OcspRequest.");
			}
		}

		void IDerSerializable.OnComponentValue(byte[] data, int start, int length)
		{
		}

		void IDerSerializable.Encode(DerSerializer serializer)
		{
			// An absent or empty certificate list is left out of the encoding entirely.
			if (certificates == null || certificates.Count == 0)
			{
				serializer.WriteAll(signatureAlgorithm, signature);
			}
			else
			{
				serializer.WriteAll(signatureAlgorithm, signature, new ftrmn(certificates, 0));
			}
		}
	}
}
