using System;
using Rebex;
using Rebex.Security.Cryptography.Pkcs;
using Rebex.Security.Certificates;
using System.IO;
using obdevio;

namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// Provides means for working with <c>1.2.840.113549.1.9.16.2.47</c> <c>(id-aa-signingCertificateV2)</c> attribute.
	/// </summary>
	internal class SigningCertificateV2 : IDerSerializable
	{
		/// <summary>
		/// Gets the object identifier (OID) for instances of the <see cref="SigningCertificateV2"/>.
		/// </summary>
		/// <value>1.2.840.113549.1.9.16.2.47</value>
		public const string Oid = "1.2.840.113549.1.9.16.2.47";

		private EssCertIdV2Collection essCertIdV2Collection;

		/// <summary>
		/// Initializes a new instance of the <see cref="SigningCertificateV2"/> class using the specified signer and issuer certificates.
		/// </summary>
		/// <param name="signerAndIssuer">The signer and issuer certificates.</param>
		public SigningCertificateV2(CertificateChain signerAndIssuer)
		{
			if (signerAndIssuer == null)
				throw new ArgumentNullException("signerAndIssuer");
			// Accepts a chain of two or more certificates, or one certificate when the chain has a
			// root certificate. With a single certificate, EssCertIdV2 uses that same certificate
			// as the issuer.
			if (signerAndIssuer.RootCertificate == null && signerAndIssuer.Count < 2)
				throw new ArgumentException("The chain does not contain a signer and issuer certificates.", "signerAndIssuer");

			essCertIdV2Collection = new EssCertIdV2Collection();

			// Always produces exactly one certificate ID, hashed with SHA-256.
			EssCertIdV2 essCertIdV2 = new EssCertIdV2(signerAndIssuer, HashingAlgorithmId.SHA256);
			essCertIdV2Collection.Add(essCertIdV2);
		}

		internal SigningCertificateV2() { }

		internal void Read(byte[] value)
		{
			DerDecoder.Read(this, value);
		}

		/// <summary>
		/// Encodes the <see cref="SigningCertificateV2"/> object to byte array.
		/// </summary>
		/// <returns>An array of bytes that represents the encoded object.</returns>
		public byte[] Encode()
		{
			// Adds the enclosing sequence around what IDerSerializable.Encode writes, giving the
			// complete attribute value.
			MemoryStream stream = new MemoryStream();
			DerSerializer serializer = new DerSerializer(stream);
			serializer.BeginSequence();
			serializer.Write(this);
			serializer.EndSequence();
			serializer.Flush();
			return stream.ToArray();
		}

		void IDerSerializable.OnAddComponent(GeneralTag tag, bool constructed, int index)
		{
			DerDecoder.UpdateTag(GeneralTag.Sequence, tag, constructed);
		}

		IDerSerializable IDerSerializable.CreateInnerComponent(GeneralTag tag, bool constructed, int index)
		{
			if (index == 0)
			{
				// Only the first component, the certificate ID list, is read; any later component
				// is ignored.
				essCertIdV2Collection = new EssCertIdV2Collection();
				return essCertIdV2Collection;
			}

			return null;
		}

		void IDerSerializable.OnComponentValue(byte[] data, int start, int length)
		{
		}

		void IDerSerializable.OnComponentsRead()
		{
			// Rejects a decoded value that lacks the first component. An empty ID list still
			// passes.
			if (essCertIdV2Collection == null)
				throw new System.Security.Cryptography.CryptographicException("ESSCertIDv2 does not contain certificate IDs.");
		}

		void IDerSerializable.Encode(DerSerializer serializer)
		{
			serializer.WriteSequenceOf(GeneralTag.Sequence, new IDerSerializable[] { essCertIdV2Collection });
		}
	}
}
