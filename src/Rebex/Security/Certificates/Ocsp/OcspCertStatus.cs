using System;
using Rebex.Security.Cryptography.Pkcs;

namespace Rebex.Security.Certificates.Ocsp
{
	/// <summary>
	/// An OCSP response status for a specific certificate.
	/// </summary>
	internal class OcspCertStatus : obdevio.IDerSerializable
	{
		/// <summary>
		/// Holds the selected alternative index and its content. The factories below use 0 for
		/// good, 1 for revoked and 2 for unknown.
		/// </summary>
		private readonly obdevio.eiwhy choice;

		/// <summary>
		/// Gets a value indicating whether this instance represents the good certificate status.
		/// </summary>
		/// <value>
		/// <c>true</c> if this instance represents the good certificate status; otherwise, <c>false</c>.
		/// </value>
		public bool IsValid
		{
			get { return Value == OcspCertStatusValue.Good; }
		}

		/// <summary>
		/// Gets the value of this OSCP response.
		/// </summary>
		/// <value>
		/// The value of this OSCP response.
		/// </value>
		public OcspCertStatusValue Value
		{
			// The alternative index is cast directly, so the enum values must equal the indexes
			// the factory methods pass, or IsValid breaks.
			get { return (OcspCertStatusValue)choice.ychyj; }
		}

		/// <summary>
		/// Gets the revocation information. Only applicable (i.e., non-<see langword="null"/>) if the <see cref="Value"/> is <see cref="OcspCertStatusValue.Revoked"/>.
		/// </summary>
		/// <value>
		/// The revocation information or <see langword="null"/> if the <see cref="Value"/> is not <see cref="OcspCertStatusValue.Revoked"/>.
		/// </value>
		public RevokedInfo RevokedInfo
		{
			// Null for the good and unknown alternatives, whose content is a obdevio.luzwm rather
			// than a RevokedInfo.
			get { return choice.yeecj as RevokedInfo; }
		}


		private OcspCertStatus(obdevio.IDerSerializable inner, int tag, obdevio.GeneralTag type)
		{
			choice = new obdevio.eiwhy(inner, tag, type);
		}


		/// <summary>
		/// Tags 0x10000 to 0x10002 map to alternative indexes 0 to 2, matching the factories. Any
		/// other tag yields null. Only the revoked alternative carries a RevokedInfo.
		/// </summary>
		internal static OcspCertStatus CreateFromTag(
			obdevio.GeneralTag tag, bool constructed, int index
		)
		{
			switch (index)
			{
				case 0x10000:
					return new OcspCertStatus(new obdevio.luzwm(), 0, obdevio.GeneralTag.pmigj);

				case 0x10001:
					return new OcspCertStatus(new RevokedInfo(), 1, obdevio.GeneralTag.Sequence);

				case 0x10002:
					return new OcspCertStatus(new obdevio.luzwm(), 2, obdevio.GeneralTag.pmigj);

				default:
					return null;
			}
		}

		/// <summary>
		/// Creates a new instance of <see cref="OcspCertStatus"/> that represents OCSP response "GOOD".
		/// </summary>
		/// <returns>The new instance.</returns>
		public static OcspCertStatus CreateGoodStatus()
		{
			return new OcspCertStatus(new obdevio.luzwm(), 0, obdevio.GeneralTag.pmigj);
		}

		/// <summary>
		/// Creates a new instance of <see cref="OcspCertStatus"/> that represents OCSP response "REVOKED".
		/// </summary>
		/// <param name="revocationReason">The revocation reason.</param>
		/// <param name="revocationTime">The revocation time.</param>
		/// <returns>The new instance.</returns>
		public static OcspCertStatus CreateRevokedStatus(RevocationReason revocationReason, DateTime revocationTime)
		{
			return new OcspCertStatus(new RevokedInfo(revocationReason, revocationTime), 1, obdevio.GeneralTag.Sequence);
		}

		/// <summary>
		/// Creates a new instance of <see cref="OcspCertStatus"/> that represents OCSP response "UNKNOWN".
		/// </summary>
		/// <returns>The new instance.</returns>
		public static OcspCertStatus CreateUnknownStatus()
		{
			return new OcspCertStatus(new obdevio.luzwm(), 2, obdevio.GeneralTag.pmigj);
		}


		/// <summary>
		/// Parser callbacks go to the choice, so the selected alternative is the one that receives
		/// the content.
		/// </summary>
		void obdevio.IDerSerializable.OnAddComponent(obdevio.GeneralTag tag, bool constructed, int index)
		{
			choice.OnAddComponent(tag, constructed, index);
		}

		obdevio.IDerSerializable obdevio.IDerSerializable.CreateInnerComponent(obdevio.GeneralTag tag, bool constructed, int index)
		{
			return choice.CreateInnerComponent(tag, constructed, index);
		}

		void obdevio.IDerSerializable.OnComponentsRead()
		{
			choice.OnComponentsRead();
		}

		void obdevio.IDerSerializable.OnComponentValue(byte[] data, int start, int length)
		{
			choice.OnComponentValue(data, start, length);
		}

		void obdevio.IDerSerializable.Encode(obdevio.DerSerializer serializer)
		{
			serializer.sfnlh(choice);
		}
	}
}
