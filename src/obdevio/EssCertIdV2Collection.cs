using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;

namespace obdevio
{
	/// <summary>
	/// Represents encoding and decoding of a <i>EssCertIdV2</i> collection.
	/// </summary>
	internal class EssCertIdV2Collection : CryptographicCollection<EssCertIdV2>, IDerSerializable
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="EssCertIdV2Collection"/> class.
		/// </summary>
		public EssCertIdV2Collection()
			: base(GeneralTag.Sequence)
		{
		}

		/// <summary>
		/// Each element becomes a new EssCertIdV2, appended in the order read. The collection
		/// encodes as a sequence, so that order is kept.
		/// </summary>
		IDerSerializable IDerSerializable.CreateInnerComponent(GeneralTag tag, bool constructed, int index)
		{
			EssCertIdV2 essCertIdV2 = new EssCertIdV2();
			InnerList.Add(essCertIdV2);
			return essCertIdV2;
		}
	}
}
