using Rebex.Security.Cryptography;

namespace Rebex.Security.Certificates.Ocsp
{
	/// <summary>
	/// An OCSP request for a specific certificate.
	/// </summary>
	internal class OcspSingleRequest : obdevio.IDerSerializable
	{
		private OcspCertId requestCertId;
		private OcspExtensionCollection requestExtensions;

		/// <summary>
		/// Gets the single request's OCSP certificate ID.
		/// </summary>
		/// <value>
		/// The single request's OCSP certificate ID.
		/// </value>
		public OcspCertId CertId
		{
			get { return requestCertId; }
		}

		/// <summary>
		/// Gets the single request's extensions.
		/// </summary>
		/// <value>
		/// The single request's extensions.
		/// </value>
		public OcspExtensionCollection Extensions
		{
			get
			{
				if (requestExtensions != null) return requestExtensions;
				// Created on first access. Encode leaves out an empty collection, so merely reading
				// this property does not change the encoding.
				return requestExtensions = OcspExtensionCollection.Create();
			}
		}


		internal OcspSingleRequest()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="OcspSingleRequest"/> class.
		/// </summary>
		/// <param name="certId">The certificate ID.</param>
		public OcspSingleRequest(OcspCertId certId)
		{
			// Not checked for null here. Only parsing enforces that a CertId is present.
			requestCertId = certId;
		}


		void obdevio.IDerSerializable.OnAddComponent(obdevio.GeneralTag tag, bool constructed, int index)
		{
			obdevio.DerDecoder.UpdateTag(obdevio.GeneralTag.Sequence, tag, constructed);
		}

		obdevio.IDerSerializable obdevio.IDerSerializable.CreateInnerComponent(obdevio.GeneralTag tag, bool constructed, int index)
		{
			switch (index)
			{
				case 0:
					requestCertId = new OcspCertId();
					return requestCertId;

				case 0x10000:
					requestExtensions = new OcspExtensionCollection();
					return new obdevio.ftrmn(requestExtensions, 0);
			}
			return null;
		}

		void obdevio.IDerSerializable.OnComponentsRead()
		{
			if (requestCertId == null)
			{
				// CertId is required. Extensions are optional.
				throw new System.Security.Cryptography.CryptographicException("CertID not found in OcspRequest.");
			}
			if (requestExtensions != null)
			{
				requestExtensions.zfgjh();
			}
		}

		void obdevio.IDerSerializable.OnComponentValue(byte[] data, int start, int length)
		{
		}

		void obdevio.IDerSerializable.Encode(obdevio.DerSerializer serializer)
		{
			// Extensions are written only when there is at least one.
			if (requestExtensions == null || requestExtensions.Count == 0)
			{
				serializer.WriteAll(requestCertId);
			}
			else
			{
				serializer.WriteAll(requestCertId, new obdevio.ftrmn(requestExtensions, 0));
			}
		}
	}
}
