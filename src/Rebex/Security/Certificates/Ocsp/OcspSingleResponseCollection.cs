using System.Collections.Generic;
using Rebex.Security.Cryptography;

namespace Rebex.Security.Certificates.Ocsp
{
	/// <summary>
	/// List of OCSP single responses (<see cref="OcspSingleResponse"/>). Used internally.
	/// </summary>
	internal class OcspSingleResponseCollection : CryptographicCollection<OcspSingleResponse>, obdevio.isgga
	{
		/// <summary>
		/// Creates an empty collection.
		/// </summary>
		public OcspSingleResponseCollection()
			: base(obdevio.gemlk.tjvym)
		{
		}

		/// <summary>
		/// Every child element, whatever its tag, becomes a new OcspSingleResponse. It is appended
		/// to the list and returned so the parser fills it.
		/// </summary>
		obdevio.isgga obdevio.isgga.aollj(obdevio.gemlk expectedTag, bool constructed, int tagNumber)
		{
			var item = new OcspSingleResponse();
			ektbm.Add(item);
			return item;
		}
	}
}
