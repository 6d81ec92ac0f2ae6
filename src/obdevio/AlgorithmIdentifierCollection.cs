using System.Security.Cryptography;
using Rebex.Security.Certificates;
using Rebex;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;

namespace obdevio
{
	/// <summary>
	/// Represents encoding and decoding <i>AlgorithmIdentifier</i> collection.
	/// </summary>
	internal class AlgorithmIdentifierCollection : CryptographicCollection<AlgorithmIdentifier>, IDerSerializable
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="AlgorithmIdentifierCollection"/> class.
		/// </summary>
		public AlgorithmIdentifierCollection() : base(GeneralTag.SetOf) { }

		/// <summary>
		/// Every element becomes a new AlgorithmIdentifier, whatever its tag. Elements are appended
		/// in the order read, and the collection encodes as a SET OF.
		/// </summary>
		IDerSerializable IDerSerializable.CreateInnerComponent(GeneralTag tag, bool constructed, int index)
		{
			AlgorithmIdentifier item = new AlgorithmIdentifier();
			InnerList.Add(item);
			return item;
		}
	}
}
