using System;
using Rebex.Security.Cryptography.Pkcs;


namespace Rebex.Security.Certificates.Ocsp
{
	/// <summary>
	/// OCSP information about a revoked certificate.
	/// </summary>
	internal class RevokedInfo : obdevio.isgga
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
			timeValue = new obdevio.kubyd(revocationTime, obdevio.gemlk.zkbvn);
			reason = revocationReason;
			// Unspecified is represented by leaving the reason out of the encoding rather than
			// writing it.
			if (revocationReason != RevocationReason.Unspecified)
			{
				reasonValue = new obdevio.oumqw((int)revocationReason);
			}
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

		void obdevio.isgga.mlhej()
		{
			if (reasonValue != null)
			{
				// Runs after all children are read. A reason element without an integer value
				// gives reason 0. With no reason element at all, reason keeps its field default.
				reason = (RevocationReason)reasonValue.krppu.GetValueOrDefault();
			}
		}

		void obdevio.isgga.tqmhm(byte[] buffer, int offset, int count)
		{
		}

		void obdevio.isgga.gaubp(obdevio.wxngg writer)
		{
			// Writes the time alone, or the time followed by the wrapped reason.
			if (reasonValue == null)
			{
				writer.ihukg(timeValue);
			}
			else
			{
				writer.ihukg(timeValue, new obdevio.ftrmn(reasonValue, 0));
			}
		}
	}
}
