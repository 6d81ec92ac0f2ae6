using System.Collections.Generic;
using Rebex.Security.Cryptography;

namespace Rebex.Security.Certificates.Ocsp
{
	/// <summary>
	/// List of OCSP single responses (<see cref="OcspSingleResponse"/>). Used internally.
	/// </summary>
	internal class OcspSingleResponseCollection : CryptographicCollection<OcspSingleResponse>, obdevio.IDerSerializable
	{
		/// <summary>
		/// Creates an empty collection.
		/// </summary>
		public OcspSingleResponseCollection()
			: base(obdevio.GeneralTag.Sequence)
		{
		}

		/// <summary>
		/// Every child element, whatever its tag, becomes a new OcspSingleResponse. It is appended
		/// to the list and returned so the parser fills it.
		/// </summary>
		obdevio.IDerSerializable obdevio.IDerSerializable.CreateInnerComponent(obdevio.GeneralTag tag, bool constructed, int index)
		{
			var item = new OcspSingleResponse();
			InnerList.Add(item);
			return item;
		}
	}
}
