/*
 * Identifies an OCSP responder either by distinguished name (eqgne) or by key hash (zwxdv); each
 * public constructor sets just one.
 */
using Rebex.Security.Certificates;


namespace obdevio
{
	internal class OcspResponderId
	{
		private eqgne byName;
		private zwxdv byKey;

		internal OcspResponderId()
		{
		}

		public OcspResponderId(DistinguishedName name)
		{
			byName = new eqgne(name);
		}

		public OcspResponderId(byte[] keyHashSha1)
		{
			byKey = new zwxdv(keyHashSha1);
		}


		/// <summary>
		/// Any index other than 0x10001 or 0x10002 yields null.
		/// </summary>
		public static IDerSerializable CreateComponent(GeneralTag tag, bool constructed, int index)
		{
			switch (index)
			{
				case 0x10001:
					return new eqgne();

				case 0x10002:
					return new zwxdv();

				default:
					return null;
			}
		}
	}
}
