using Rebex.Security.Cryptography;

namespace Rebex.Security.Certificates.Ocsp
{
	/// <summary>
	/// An OCSP request for a specific certificate.
	/// </summary>
	internal class OcspSingleRequest : obdevio.isgga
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
				// Created on first access. gaubp leaves out an empty collection, so merely reading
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


		void obdevio.isgga.esyhp(obdevio.gemlk expectedTag, bool constructed, int tagNumber)
		{
			obdevio.chbrz.gquip(obdevio.gemlk.tjvym, expectedTag, constructed);
		}

		obdevio.isgga obdevio.isgga.aollj(obdevio.gemlk expectedTag, bool constructed, int tagNumber)
		{
			switch (tagNumber)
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

		void obdevio.isgga.mlhej()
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

		void obdevio.isgga.tqmhm(byte[] buffer, int offset, int count)
		{
		}

		void obdevio.isgga.gaubp(obdevio.wxngg writer)
		{
			// Extensions are written only when there is at least one.
			if (requestExtensions == null || requestExtensions.Count == 0)
			{
				writer.ihukg(requestCertId);
			}
			else
			{
				writer.ihukg(requestCertId, new obdevio.ftrmn(requestExtensions, 0));
			}
		}
	}
}
