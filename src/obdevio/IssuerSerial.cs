using Rebex;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography.Pkcs;
using System.Security.Cryptography;

namespace obdevio
{
	/// <summary>
	/// Represents encoding and decoding of <i>IssuerSerial</i>.
	/// </summary>
	internal class IssuerSerial : IDerSerializable
	{
		private GeneralNames issuer;
		private DerInteger serialNumber;

		/// <summary>
		/// Initializes a new instance of the <see cref="IssuerSerial"/> class.
		/// </summary>
		public IssuerSerial() { }

		/// <summary>
		/// Initializes a new instance of the <see cref="IssuerSerial"/> class using the specified issuer and serial number.
		/// </summary>
		/// <param name="issuer">The issuer distinguished name.</param>
		/// <param name="serialNumber">The certificate serial number.</param>
		public IssuerSerial(DistinguishedName issuer, byte[] serialNumber)
		{
			// The issuer distinguished name is wrapped as the only entry of a general-names
			// collection.
			this.issuer = new GeneralNames();
			this.issuer.Add(new GeneralName(issuer));

			this.serialNumber = new DerInteger(serialNumber);
		}

		/// <summary>
		/// Gets the issuer collection.
		/// </summary>
		/// <value>The issuer collection.</value>
		/// <seealso cref="GeneralNames"/>
		public GeneralNames Issuer
		{
			get
			{
				return issuer;
			}
		}

		/// <summary>
		/// Gets the serial number.
		/// </summary>
		/// <value>The serial number.</value>
		public byte[] SerialNumber
		{
			get
			{
				return serialNumber.Value;
			}
		}

		void IDerSerializable.OnAddComponent(GeneralTag tag, bool constructed, int index)
		{
			DerDecoder.UpdateTag(GeneralTag.Sequence, tag, constructed);
		}

		IDerSerializable IDerSerializable.CreateInnerComponent(GeneralTag tag, bool constructed, int index)
		{
			// Issuer names come first, then the serial number. Encode writes the same order.
			switch (index)
			{
				case 0: // Issuer
					issuer = new GeneralNames();
					return issuer;
				case 1: // SerialNumber
					serialNumber = new DerInteger();
					return serialNumber;
			}

			// Components after the second are ignored.
			return null;
		}

		void IDerSerializable.OnComponentValue(byte[] data, int start, int length)
		{
		}

		void IDerSerializable.OnComponentsRead()
		{
			// Both components are required once decoding ends.
			if (issuer == null)
				throw new CryptographicException("IssuerSerial does not contain an issuer.");
			if (serialNumber == null)
				throw new CryptographicException("IssuerSerial does not contain a serial number.");
		}

		void IDerSerializable.Encode(DerSerializer serializer)
		{
			serializer.WriteSequenceOf(GeneralTag.Sequence, new IDerSerializable[] { issuer, serialNumber });
		}
	}
}
