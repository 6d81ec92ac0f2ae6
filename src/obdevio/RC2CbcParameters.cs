using System.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;
using Rebex;

namespace obdevio
{
	/// <summary>
	/// Represents encoding and decoding of <i>RC2 cipher</i> parameters.
	/// </summary>
	internal class RC2CbcParameters : IDerSerializable
	{
		private readonly DerInteger rc2ParameterVersion;
		private readonly DerOctetString iv;

		/// <summary>
		/// Initializes a new instance of the <see cref="RC2CbcParameters"/> class.
		/// </summary>
		public RC2CbcParameters()
		{
			rc2ParameterVersion = new DerInteger();
			iv = new DerOctetString();
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="RC2CbcParameters"/> class using the specified parameters.
		/// </summary>
		/// <param name="keyLength">Key length in bits.</param>
		/// <param name="iv">Encryption IV used.</param>
		public RC2CbcParameters(int keyLength, byte[] iv)
		{
			// Only 40, 64 and 128-bit keys are accepted. Each is stored as the matching version
			// value. KeyLength applies the reverse mapping, so both tables must change together.
			switch (keyLength)
			{
				case 40:
					keyLength = 160; break;
				case 64:
					keyLength = 120; break;
				case 128:
					keyLength = 58; break;
				default:
					throw new CryptographicException("Invalid RC2 key length encountered.");
			}
			this.rc2ParameterVersion = new DerInteger(keyLength);
			this.iv = new DerOctetString(iv, true);
		}

		/// <summary>
		/// Gets the key length in bits.
		/// </summary>
		/// <value>The key length in bits.</value>
		public int KeyLength
		{
			get
			{
				// Decoding accepts any version value. An unlisted value only throws when KeyLength
				// is read.
				int version = rc2ParameterVersion.ToInt32();
				switch (version)
				{
					case 120: return 64;
					case 58: return 128;
					case 160: return 40;
				}

				throw new CryptographicException("Invalid RC2 key length encountered.");
			}
		}

		/// <summary>
		/// Gets encryption IV.
		/// </summary>
		/// <value>Encryption IV.</value>
		public byte[] IV
		{
			get
			{
				return iv.Value;
			}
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
					return rc2ParameterVersion;
				case 1:
					return iv;
			}

			// Components after the second are ignored.
			return null;
		}

		void IDerSerializable.OnComponentValue(byte[] data, int start, int length)
		{
		}

		void IDerSerializable.OnComponentsRead()
		{
		}

		void IDerSerializable.Encode(DerSerializer serializer)
		{
			// Unlike the other types here, this Encode writes its own enclosing sequence around
			// the version and IV.
			serializer.BeginSequence();
			serializer.WriteAll(rc2ParameterVersion, iv);
			serializer.EndSequence();
		}
	}
}
