using System;
using Rebex.Net.Protocols.Ssh;

namespace wstin
{
	/// <summary>
	/// Represents an SSH_MSG_USERAUTH_BANNER packet.
	/// </summary>
	internal class lyadw : aejqo
	{
		private string message;

		protected override void tkdal(lvouk writer)
		{
			// The second string is the language tag, always written empty.
			writer.xmhlt(message);
			writer.xmhlt("");
		}

		public lyadw(lvouk reader)
			: base(bmbrv.pxsla)
		{
			try
			{
				this.message = reader.rvdfe();
				// The language tag is read only to move past it, and its value is not kept.
				reader.rvdfe();
			}
			catch(Exception e)
			{
				throw new SshException(false, uvwot.svrwf, "Error while parsing packet.", e);
			}
		}

		public lyadw(string message)
			: base(bmbrv.pxsla)
		{
			this.message = message;
		}

		/// <summary>
		/// Message.
		/// </summary>
		public string mwcxw
		{
			get { return this.message; }
		}
	}
}
