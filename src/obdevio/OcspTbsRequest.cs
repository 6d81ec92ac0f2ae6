using System.Collections.Generic;
using System.Security.Cryptography;
using Rebex.Security.Certificates.Ocsp;


namespace obdevio
{
	/// <summary>
	/// Request body: an optional version, an optional requestor name, the required list of single
	/// requests, and optional extensions.
	/// </summary>
	internal class OcspTbsRequest : IDerSerializable
	{
		private const int DefaultVersion = 0;

		private rdinh version;
		private migds requestor;
		private OcspSingleRequestCollection requestList;
		private OcspExtensionCollection requestExtensions;

		public OcspSingleRequestCollection RequestList
		{
			get { return requestList; }
		}

		public OcspExtensionCollection RequestExtensions
		{
			get
			{
				if (requestExtensions != null) return requestExtensions;
				// Created on first access so callers can add extensions. Encode leaves out an empty
				// collection, so reading this alone does not change the encoding.
				return requestExtensions = OcspExtensionCollection.Create();
			}
		}


		internal OcspTbsRequest()
		{
		}

		public OcspTbsRequest(migds requestorName, OcspCertId[] certIds, params OcspExtension[] extensions)
		{
			requestor = requestorName;
			requestList = new OcspSingleRequestCollection();
			// A null certIds throws here. Each ID becomes one single request, kept in the given
			// order.
			foreach (var item in certIds)
			{
				requestList.Add(new OcspSingleRequest(item));
			}
			// Extensions are stored only when at least one is given. Otherwise the field stays
			// null until RequestExtensions is read.
			if (extensions != null && extensions.Length != 0)
			{
				requestExtensions = OcspExtensionCollection.Create(extensions);
			}
		}


		void IDerSerializable.OnAddComponent(GeneralTag tag, bool constructed, int index)
		{
			DerDecoder.UpdateTag(GeneralTag.Sequence, tag, constructed);
		}

		IDerSerializable IDerSerializable.CreateInnerComponent(GeneralTag tag, bool constructed, int index)
		{
			switch (index)
			{
				case 0x10000:
					version = new rdinh();
					return new ftrmn(version, 0);

				case 0x10001:
					requestor = new migds();
					return new ftrmn(requestor, 1);

				case 0:
					requestList = new OcspSingleRequestCollection();
					return requestList;

				case 0x10002:
					requestExtensions = new OcspExtensionCollection();
					return new ftrmn(requestExtensions, 2);
			}
			return null;
		}

		void IDerSerializable.OnComponentsRead()
		{
			if (requestList == null)
			{
				// The request list is the only required part. Version, requestor and extensions
				// may be absent.
				throw new CryptographicException("RequestList not found in OcspRequest.");
			}
			if (requestExtensions != null)
			{
				requestExtensions.zfgjh();
			}
		}

		void IDerSerializable.OnComponentValue(byte[] data, int start, int length)
		{
		}

		void IDerSerializable.Encode(DerSerializer serializer)
		{
			var list = new List<IDerSerializable>();
			// The version is written only when it is non-zero, so a version 0 request encodes
			// without it.
			if (version != null && version.cbufq() != DefaultVersion)
			{
				list.Add(new ftrmn(version, 0));
			}
			if (requestor != null)
			{
				list.Add(new ftrmn(requestor, 1));
			}
			// The list is written even when it holds no requests. The order of this list is the
			// order of the encoding.
			list.Add(requestList);
			// An empty extension collection, such as one created lazily by RequestExtensions, is omitted.
			if (requestExtensions != null && requestExtensions.Count > 0)
			{
				list.Add(new ftrmn(requestExtensions, 2));
			}
			serializer.ijdpx(list);
		}
	}
}
