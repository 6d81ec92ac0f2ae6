using System.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;
using Rebex.Security.Certificates;
using Rebex;

namespace obdevio
{
	/// <summary>
	/// Represents RSA public key encoding and decoding.
	/// </summary>
	internal class RsaPublicKey : IDerSerializable
	{
		/// <summary>
		/// The encoding is a two-component sequence: modulus, then public exponent. Encode writes
		/// them in the same order.
		/// </summary>
		private readonly DerInteger modulus = new DerInteger();
		private readonly DerInteger publicExponent = new DerInteger();
		private bool isValid;

		/// <summary>
		/// Initializes a new instance of the <see cref="RsaPublicKey"/> class.
		/// </summary>
		public RsaPublicKey() { }

		/// <summary>
		/// Initializes a new instance of the <see cref="RsaPublicKey"/> class using the specified <see cref="RSAParameters"/>.
		/// </summary>
		/// <param name="rp">The <see cref="RSAParameters"/> that represent an RSA public key.</param>
		public RsaPublicKey(RSAParameters rp)
		{
			// isValid stays false here. It is checked only after decoding, so encoding is
			// unaffected.
			modulus = new DerInteger(rp.Modulus, false);
			publicExponent = new DerInteger(rp.Exponent, false);
		}

		/// <summary>
		/// Returns the <see cref="RSAParameters"/> that represent an RSA public key.
		/// </summary>
		/// <returns>The <see cref="RSAParameters"/> that represent an RSA public key.</returns>
		public RSAParameters GetRSAParameters()
		{
			RSAParameters rp = new RSAParameters();
			rp.Modulus = DerInteger.GetBinary(this.modulus.Value);
			rp.Exponent = DerInteger.GetBinary(this.publicExponent.Value);
			return rp;
		}

		void IDerSerializable.OnAddComponent(GeneralTag tag, bool constructed, int index)
		{
			DerDecoder.UpdateTag(GeneralTag.Sequence, tag, constructed);
		}

		IDerSerializable IDerSerializable.CreateInnerComponent(GeneralTag tag, bool constructed, int index)
		{
			switch (index)
			{
				case 0: // Modulus (N)
					return this.modulus;
				case 1: // PublicExponent (E)
					// Validity is set on reaching the exponent. A sequence holding only a modulus
					// throws in OnComponentsRead.
					this.isValid = true;
					return this.publicExponent;
			}

			// Components after the second are ignored.
			return null;
		}

		void IDerSerializable.OnComponentValue(byte[] data, int start, int length)
		{
		}

		void IDerSerializable.OnComponentsRead()
		{
			if (!isValid)
				throw new CryptographicException("Invalid RsaPublicKey.");
		}

		public void Encode(DerSerializer serializer)
		{
			serializer.WriteAll(modulus, publicExponent);
		}
	}
}
