using System.Collections.Generic;
using Rebex.Security.Cryptography;

namespace Rebex.Security.Certificates.Ocsp
{
	/// <summary>
	/// List of OCSP single requests (<see cref="OcspSingleRequest"/>). Used internally.
	/// </summary>
	internal class OcspSingleRequestCollection : CryptographicCollection<OcspSingleRequest>, obdevio.isgga
	{
		/// <summary>
		/// Creates an empty collection.
		/// </summary>
		public OcspSingleRequestCollection()
			: base(obdevio.gemlk.tjvym)
		{
		}

		/// <summary>
		/// Every child element, whatever its tag, becomes a new OcspSingleRequest. It is appended
		/// to the list and returned so the parser fills it.
		/// </summary>
		obdevio.isgga obdevio.isgga.aollj(obdevio.gemlk expectedTag, bool constructed, int tagNumber)
		{
			var item = new OcspSingleRequest();
			ektbm.Add(item);
			return item;
		}
	}
}
