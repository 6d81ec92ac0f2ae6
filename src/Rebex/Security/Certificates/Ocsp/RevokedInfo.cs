using System;
using Rebex.Security.Cryptography.Pkcs;


namespace Rebex.Security.Certificates.Ocsp
{
	/// <summary>
	/// OCSP information about a revoked certificate.
	/// </summary>
	internal class RevokedInfo : obdevio.IDerSerializable
	{
		private obdevio.kubyd timeValue;
		private RevocationReason reason;
		/// <summary>
		/// Stays null when no reason is present. The optional reason element is then omitted on
		/// write.
		/// </summary>
		private obdevio.oumqw reasonValue;

		/// <summary>
		/// Gets the time the certificate was revoked.
		/// </summary>
		/// <value>
		/// The time the certificate was revoked.
		/// </value>
		public DateTime RevocationTime
		{
			get { return timeValue.rphuf(); }
		}

		/// <summary>
		/// Gets the reason the certificate was revoked.
		/// </summary>
		/// <value>
		/// The reason the certificate was revoked.
		/// </value>
		public RevocationReason Reason
		{
			get { return reason; }
		}


		internal RevokedInfo()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="RevokedInfo"/> class.
		/// </summary>
		/// <param name="revocationReason">The revocation reason.</param>
		/// <param name="revocationTime">The revocation time.</param>
		public RevokedInfo(RevocationReason revocationReason, DateTime revocationTime)
		{
			timeValue = new obdevio.kubyd(revocationTime, obdevio.GeneralTag.zkbvn);
			reason = revocationReason;
			// Unspecified is represented by leaving the reason out of the encoding rather than
			// writing it.
			if (revocationReason != RevocationReason.Unspecified)
			{
				reasonValue = new obdevio.oumqw((int)revocationReason);
			}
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
					timeValue = new obdevio.kubyd();
					return timeValue;

				// The reason arrives inside an ftrmn wrapper numbered 0. The wrapper is returned
				// so the inner integer gets filled.
				case 0x10000:
					reasonValue = new obdevio.oumqw();
					return new obdevio.ftrmn(reasonValue, 0);
			}
			return null;
		}

		void obdevio.IDerSerializable.OnComponentsRead()
		{
			if (reasonValue != null)
			{
				// Runs after all children are read. A reason element without an integer value
				// gives reason 0. With no reason element at all, reason keeps its field default.
				reason = (RevocationReason)reasonValue.krppu.GetValueOrDefault();
			}
		}

		void obdevio.IDerSerializable.OnComponentValue(byte[] data, int start, int length)
		{
		}

		void obdevio.IDerSerializable.Encode(obdevio.DerSerializer serializer)
		{
			// Writes the time alone, or the time followed by the wrapped reason.
			if (reasonValue == null)
			{
				serializer.WriteAll(timeValue);
			}
			else
			{
				serializer.WriteAll(timeValue, new obdevio.ftrmn(reasonValue, 0));
			}
		}
	}
}
