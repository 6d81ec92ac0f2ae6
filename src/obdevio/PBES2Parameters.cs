using Rebex.Security.Cryptography.Pkcs;
using Rebex.Security.Certificates;
using System.Security.Cryptography;

namespace obdevio
{
	/// <summary>
	/// Represents encoding and decoding of <i>PBES2 KDFs</i> key derivation function parameters.
	/// </summary>
	internal class PBES2Parameters : IDerSerializable
	{
		/// <summary>
		/// On the wire the key derivation algorithm comes before the encryption algorithm.
		/// CreateInnerComponent indexes and the WriteAll order in Encode must keep that order.
		/// </summary>
		private AlgorithmIdentifier keyDerivationAlgorithm;
		private AlgorithmIdentifier encryptionAlgorithm;

		/// <summary>
		/// Gets the key derivation algorithm.
		/// </summary>
		/// <value>The key derivation algorithm.</value>
		public AlgorithmIdentifier KeyDerivationAlgorithm
		{
			get
			{
				return keyDerivationAlgorithm;
			}
		}

		/// <summary>
		/// Gets the encryption algorithm.
		/// </summary>
		/// <value>The encryption algorithm.</value>
		public AlgorithmIdentifier EncryptionAlgorithm
		{
			get
			{
				return encryptionAlgorithm;
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="PBES2Parameters"/> class.
		/// </summary>
		public PBES2Parameters() { }

		/// <summary>
		/// Initializes a new instance of the <see cref="PBES2Parameters"/> class using the specified parameters.
		/// </summary>
		/// <param name="keyDerivationAlgorithm">The <see cref="AlgorithmIdentifier"/> that defines key derivation.</param>
		/// <param name="encryptionAlgorithm">The <see cref="AlgorithmIdentifier"/> that defines symmetric key algorithm.</param>
		public PBES2Parameters(AlgorithmIdentifier keyDerivationAlgorithm, AlgorithmIdentifier encryptionAlgorithm)
		{
			// The arguments are stored without null checks.
			this.keyDerivationAlgorithm = keyDerivationAlgorithm;
			this.encryptionAlgorithm = encryptionAlgorithm;
		}

		void IDerSerializable.OnAddComponent(GeneralTag tag, bool constructed, int index)
		{
			DerDecoder.UpdateTag(GeneralTag.Sequence, tag, constructed);
		}

		IDerSerializable IDerSerializable.CreateInnerComponent(GeneralTag tag, bool constructed, int index)
		{
			switch (index)
			{
				case 0: // KeyDerivationAlgorithm
					keyDerivationAlgorithm = new AlgorithmIdentifier();
					return keyDerivationAlgorithm;
				case 1: // EncryptionAlgorithm
					encryptionAlgorithm = new AlgorithmIdentifier();
					return encryptionAlgorithm;
			}

			// Components after the second are ignored.
			return null;
		}

		void IDerSerializable.OnComponentValue(byte[] data, int start, int length)
		{
		}

		void IDerSerializable.OnComponentsRead()
		{
			// These checks run after decoding. A sequence with fewer than two components is
			// therefore rejected here, not while it is being read.
			if (keyDerivationAlgorithm == null)
				throw new CryptographicException("Key derivation algorithm not found in PBES2Parameters.");
			if (encryptionAlgorithm == null)
				throw new CryptographicException("Key encryption algorithm not found in PBES2Parameters.");
		}

		void IDerSerializable.Encode(DerSerializer serializer)
		{
			// Written in the same order as decoding expects: key derivation first.
			serializer.WriteAll(keyDerivationAlgorithm, encryptionAlgorithm);
		}
	}
}
