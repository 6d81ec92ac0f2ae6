using System.Collections.Generic;
using Rebex.Security.Cryptography;

namespace Rebex.Security.Certificates.Ocsp
{
	/// <summary>
	/// List of OCSP single requests (<see cref="OcspSingleRequest"/>). Used internally.
	/// </summary>
	internal class OcspSingleRequestCollection : CryptographicCollection<OcspSingleRequest>, obdevio.IDerSerializable
	{
		/// <summary>
		/// Creates an empty collection.
		/// </summary>
		public OcspSingleRequestCollection()
			: base(obdevio.GeneralTag.Sequence)
		{
		}

		/// <summary>
		/// Every child element, whatever its tag, becomes a new OcspSingleRequest. It is appended
		/// to the list and returned so the parser fills it.
		/// </summary>
		obdevio.IDerSerializable obdevio.IDerSerializable.CreateInnerComponent(obdevio.GeneralTag tag, bool constructed, int index)
		{
			var item = new OcspSingleRequest();
			InnerList.Add(item);
			return item;
		}
	}
}
