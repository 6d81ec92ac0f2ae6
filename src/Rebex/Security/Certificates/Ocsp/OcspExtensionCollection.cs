using System;
using System.Linq;
using Rebex.Security.Cryptography;

namespace Rebex.Security.Certificates.Ocsp
{
	/// <summary>
	/// List of OCSP extensions (<see cref="OcspExtension"/> class). Useful for lookup operations.
	/// </summary>
	internal class OcspExtensionCollection : CryptographicCollection<OcspExtension>, obdevio.IDerSerializable
	{
		internal OcspExtensionCollection()
			: base(obdevio.GeneralTag.Sequence)
		{
		}


		/// <summary>
		/// A null or empty argument gives an empty collection. zfgjh runs once all items are added,
		/// as the request parsers also do after reading extensions.
		/// </summary>
		internal static OcspExtensionCollection Create(
			params OcspExtension[] extensions)
		{
			var collection = new OcspExtensionCollection();
			if (extensions != null)
			{
				foreach (var item in extensions)
				{
					collection.Add(item);
				}
			}
			collection.zfgjh();
			return collection;
		}


		obdevio.IDerSerializable obdevio.IDerSerializable.CreateInnerComponent(obdevio.GeneralTag tag, bool constructed, int index)
		{
			var item = new OcspExtension();
			InnerList.Add(item);
			return item;
		}

		/// <summary>
		/// Returns the first <see cref="OcspExtension"/> with the specified <see cref="CertificateExtension.Oid"/> or <see langword="null"/>.
		/// </summary>
		public OcspExtension this[string oid]
		{
			get
			{
				if (oid == null) throw new ArgumentNullException("oid");
				// Only the first match is returned. Later extensions with the same OID cannot be
				// reached through this indexer.
				return InnerList.FirstOrDefault(p => p.Oid == oid);
			}
		}
	}
}
