using System;
using System.Security.Cryptography;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;

namespace obdevio
{
	/// <summary>
	/// Represents encoding and decoding of <c>ESSCertIDv2</c>.
	/// </summary>
	internal class EssCertIdV2 : IDerSerializable
	{
		private AlgorithmIdentifier hashAlgorithm;
		private DerOctetString certHash;
		private IssuerSerial issuerSerial;

		/// <summary>
		/// Initializes a new instance of the <see cref="EssCertIdV2"/> class using the specified signer and issuer certificates.
		/// </summary>
		/// <param name="signerAndIssuer">The signer and issuer certificates.</param>
		/// <param name="hashingAlgorithmId">The hashing algorithm to use.</param>
		public EssCertIdV2(CertificateChain signerAndIssuer, HashingAlgorithmId hashingAlgorithmId)
		{
			// The leaf is the signer. The issuer is the second certificate, or the leaf itself
			// when the chain holds one certificate, since Math.Min keeps the index at 0.
			Certificate signer = signerAndIssuer.LeafCertificate;
			Certificate issuer = signerAndIssuer[Math.Min(1, signerAndIssuer.Count - 1)];

			this.hashAlgorithm = AlgorithmIdentifier.Create(hashingAlgorithmId, true);
			this.certHash = new DerOctetString(signer.GetHash(hashingAlgorithmId));
			// The issuer name comes from the issuer certificate's subject, but the serial number
			// is the signer's.
			this.issuerSerial = new IssuerSerial(issuer.GetSubject(), signer.GetSerialNumber());
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="EssCertIdV2"/> class.
		/// </summary>
		public EssCertIdV2() { }

		void IDerSerializable.OnAddComponent(GeneralTag tag, bool constructed, int index)
		{
			DerDecoder.UpdateTag(GeneralTag.Sequence, tag, constructed);
		}

		/// <summary>
		/// The order hash algorithm, hash, issuer serial must match the array order in Encode.
		/// </summary>
		IDerSerializable IDerSerializable.CreateInnerComponent(GeneralTag tag, bool constructed, int index)
		{
			switch (index)
			{
				case 0: // HashAlgorithm, left out when it is the default SHA-256
					if (tag == GeneralTag.OctetString)
						goto case 1;
					hashAlgorithm = new AlgorithmIdentifier();
					return hashAlgorithm;
				case 1: // CertHash
					if (certHash != null)
						goto case 2;
					certHash = new DerOctetString();
					return certHash;
				case 2: // IssuerSerial
					issuerSerial = new IssuerSerial();
					return issuerSerial;
			}

			// Components after the third are ignored.
			return null;
		}

		void IDerSerializable.OnComponentValue(byte[] data, int start, int length)
		{
		}

		void IDerSerializable.OnComponentsRead()
		{
			// Only the hash is required; an absent hash algorithm is the default SHA-256, and the
			// issuer serial is optional.
			if (hashAlgorithm == null)
				hashAlgorithm = AlgorithmIdentifier.Create(HashingAlgorithmId.SHA256, true);
			if (certHash == null)
				throw new CryptographicException("ESSCertIDv2 does not contain a hash.");
		}

		void IDerSerializable.Encode(DerSerializer serializer)
		{
			if (issuerSerial == null)
				serializer.WriteSequenceOf(GeneralTag.Sequence, new IDerSerializable[] { hashAlgorithm, certHash });
			else
				serializer.WriteSequenceOf(GeneralTag.Sequence, new IDerSerializable[] { hashAlgorithm, certHash, issuerSerial });
		}
	}
}
