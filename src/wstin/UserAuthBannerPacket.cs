/*
 * Holds the text of a user authentication banner and converts it to and from packet form.
 */
using System;
using Rebex.Net.Protocols.Ssh;

namespace wstin
{
	/// <summary>
	/// Represents an SSH_MSG_USERAUTH_BANNER packet.
	/// </summary>
	internal class UserAuthBannerPacket : aejqo
	{
		private string message;

		protected override void tkdal(lvouk writer)
		{
			writer.xmhlt(message);
			// A second string follows the message on every write: it is written empty here and
			// skipped when parsing.
			writer.xmhlt("");
		}

		public UserAuthBannerPacket(lvouk reader)
			: base(bmbrv.pxsla)
		{
			try
			{
				this.message = reader.rvdfe();
				reader.rvdfe();
			}
			catch(Exception e)
			{
				throw new SshException(false, uvwot.svrwf, "Error while parsing packet.", e);
			}
		}

		public UserAuthBannerPacket(string message)
			: base(bmbrv.pxsla)
		{
			this.message = message;
		}

		/// <summary>
		/// Message.
		/// </summary>
		public string Message
		{
			get { return this.message; }
		}
	}
}
