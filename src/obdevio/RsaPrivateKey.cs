/*
 * Holds the nine integers of an RSA private key, plus optional other prime infos, and moves them
 * between RSAParameters, an SSH-style pair of readers, and DER. When decoding,
 * CreateInnerComponent returns the preallocated DerInteger fields by position, so the decoder
 * fills them in place. OnComponentsRead then rejects any input that never reached the ninth
 * component. GetRSAParameters turns the integers back into fixed-size arrays sized from the
 * modulus, and Encode writes them back out in the same order.
 */
using System;
using System.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;
using Rebex;
using System.IO;
using Rebex.Security.Certificates;

namespace obdevio
{
	/// <summary>
	/// Represents RSA private key encoding and decoding.
	/// </summary>
	internal class RsaPrivateKey : IDerSerializable
	{
		private readonly DerInteger version, modulus, publicExponent, privateExponent, prime1;
		private readonly DerInteger prime2, exponent1, exponent2, coefficient;
		private RsaOtherPrimeInfos otherPrimeInfos;
		/// <summary>
		/// Set only when the decoder asks for component index 8, the coefficient.
		/// </summary>
		private bool isValid;

		/// <summary>
		/// Initializes a new instance of the <see cref="RsaPrivateKey"/> class.
		/// </summary>
		public RsaPrivateKey()
		{
			version = new DerInteger();
			modulus = new DerInteger();
			publicExponent = new DerInteger();
			privateExponent = new DerInteger();
			prime1 = new DerInteger();
			prime2 = new DerInteger();
			exponent1 = new DerInteger();
			exponent2 = new DerInteger();
			coefficient = new DerInteger();
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="RsaPrivateKey"/> class using the specified <see cref="RSAParameters"/>.
		/// </summary>
		/// <param name="rp">The <see cref="RSAParameters"/> that represent an RSA private key.</param>
		public RsaPrivateKey(RSAParameters rp)
		{
			// Version is always written as 0; only the integer fields are built here, and
			// otherPrimeInfos stays null.
			version = new DerInteger(0);
			modulus = new DerInteger(rp.Modulus, false);
			publicExponent = new DerInteger(rp.Exponent, false);
			privateExponent = new DerInteger(rp.D, false);
			prime1 = new DerInteger(rp.P, false);
			prime2 = new DerInteger(rp.Q, false);

			// When DP or DQ is missing, the values are derived as D mod (P-1) and D mod (Q-1). For
			// example, with P=11, Q=13 and D=103, DP = 103 mod 10 = 3 and DQ = 103 mod 12 = 7.
			if (rp.DP == null || rp.DQ == null)
			{
				BigInteger pMinusOne = BigInteger.FromBytes(rp.P) - (BigInteger)1;
				BigInteger qMinusOne = BigInteger.FromBytes(rp.Q) - (BigInteger)1;
				BigInteger d = BigInteger.FromBytes(rp.D);

				BigInteger dp = d.Mod(pMinusOne);
				BigInteger dq = d.Mod(qMinusOne);

				exponent1 = new DerInteger(dp.ToBytes(false), false);
				exponent2 = new DerInteger(dq.ToBytes(false), false);
			}
			else
			{
				exponent1 = new DerInteger(rp.DP, false);
				exponent2 = new DerInteger(rp.DQ, false);
			}

			// InverseQ is copied as given and never recomputed, even when DP and DQ were derived.
			coefficient = new DerInteger(rp.InverseQ, false);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="RsaPrivateKey"/> class using BinaryReader.
		/// </summary>
		/// <param name="publicKey">A BinaryReader that contains a public key.</param>
		/// <param name="privateKey">A BinaryReader that contains a private key.</param>
		internal RsaPrivateKey(BinaryReader publicKey, BinaryReader privateKey)
		{
			// The public reader must give the 7-byte ASCII name "ssh-rsa" first, then the exponent
			// before the modulus.
			byte[] format = PrivateKeyInfo.ReadString(publicKey);
			if (format.Length != 7 || Rebex.EncodingTools.ASCII.GetString(format, 0, format.Length) != "ssh-rsa")
				throw new CryptographicException("Invalid RSA private key.");

			byte[] exponent = PrivateKeyInfo.ReadString(publicKey);

			byte[] modulus = PrivateKeyInfo.ReadString(publicKey);

			// The private reader gives D, P, Q, then the coefficient. It has no DP or DQ, so those
			// are always derived below.
			byte[] d = PrivateKeyInfo.ReadString(privateKey);
			byte[] p1 = PrivateKeyInfo.ReadString(privateKey);
			byte[] p2 = PrivateKeyInfo.ReadString(privateKey);

			byte[] qInv = PrivateKeyInfo.ReadString(privateKey);

			this.version = new DerInteger(0);
			this.modulus = new DerInteger(modulus, false);
			this.publicExponent = new DerInteger(exponent, false);
			this.privateExponent = new DerInteger(d, false);
			this.prime1 = new DerInteger(p1, false);
			this.prime2 = new DerInteger(p2, false);
			coefficient = new DerInteger(qInv, false);


			BigInteger pMinusOne = BigInteger.FromBytes(p1) - (BigInteger)1;
			BigInteger qMinusOne = BigInteger.FromBytes(p2) - (BigInteger)1;
			BigInteger dValue = BigInteger.FromBytes(d);

			BigInteger dp = dValue.Mod(pMinusOne);
			BigInteger dq = dValue.Mod(qMinusOne);

			this.exponent1 = new DerInteger(dp.ToBytes(false), false);
			this.exponent2 = new DerInteger(dq.ToBytes(false), false);
		}

		/// <summary>
		/// Returns the <see cref="RSAParameters"/> that represent an RSA private key.
		/// </summary>
		/// <returns>The <see cref="RSAParameters"/> that represent an RSA private key.</returns>
		public RSAParameters GetRSAParameters()
		{
			RSAParameters rp = new RSAParameters();

			// The modulus is read first because its byte length sizes every other field.
			rp.Modulus = DerInteger.GetBinary(this.modulus.Value);
			int length = rp.Modulus.Length;

			rp.Exponent = DerInteger.GetBinary(this.publicExponent.Value);
			// D is sized by the modulus length, and the five prime-sized values by half of it. For
			// a 256-byte modulus, IntegerToBytes gets 256 and 257 for D, then 128 and 129 for P,
			// Q, DP, DQ and InverseQ.
			rp.D = DerInteger.IntegerToBytes(this.privateExponent.Value, length, length + 1);
			length /= 2;

			rp.P = DerInteger.IntegerToBytes(this.prime1.Value, length, length + 1);
			rp.Q = DerInteger.IntegerToBytes(this.prime2.Value, length, length + 1);
			rp.DP = DerInteger.IntegerToBytes(this.exponent1.Value, length, length + 1);
			rp.DQ = DerInteger.IntegerToBytes(this.exponent2.Value, length, length + 1);
			rp.InverseQ = DerInteger.IntegerToBytes(this.coefficient.Value, length, length + 1);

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
				case 0: // Version
					return this.version;
				case 1: // Modulus (N)
					return this.modulus;
				case 2: // PublicExponent (E)
					return this.publicExponent;
				case 3: // PrivateExponent (D)
					return this.privateExponent;
				case 4: // Prime1 (P)
					return this.prime1;
				case 5: // Prime2 (Q)
					return this.prime2;
				case 6: // Exponent1 (DP)
					return this.exponent1;
				case 7: // Exponent2 (DQ)
					return this.exponent2;
				case 8: // Coefficient (QInv)
					// Reaching this index marks the key as complete; a sequence with fewer than
					// nine components fails in OnComponentsRead.
					this.isValid = true;
					return this.coefficient;
				case 9: // otherPrimeInfos
					// A tenth component creates the other prime infos, which Encode then writes
					// after the coefficient.
					otherPrimeInfos = new RsaOtherPrimeInfos();
					return otherPrimeInfos;
			}

			// Components past index 9 get no object.
			return null;
		}

		void IDerSerializable.OnComponentValue(byte[] data, int start, int length)
		{
		}

		void IDerSerializable.OnComponentsRead()
		{
			if (!isValid)
				throw new CryptographicException("Invalid RsaPrivateKey.");
		}

		public void Encode(DerSerializer serializer)
		{
			// Other prime infos are written only when a decoded key carried them.
			if (otherPrimeInfos == null)
				serializer.WriteAll(version, modulus, publicExponent, privateExponent,
					prime1, prime2, exponent1, exponent2, coefficient);
			else
				serializer.WriteAll(version, modulus, publicExponent, privateExponent,
					prime1, prime2, exponent1, exponent2, coefficient, otherPrimeInfos);
		}
	}
}
