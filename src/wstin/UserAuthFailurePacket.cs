using System;
using System.Collections.Generic;
using Rebex.Net.Protocols.Ssh;

namespace wstin
{
	/// <summary>
	/// Represents an SSH_MSG_USERAUTH_FAILURE packet.
	/// </summary>
	internal class UserAuthFailurePacket : aejqo
	{
		private IEnumerable<string> methods;
		private bool partialSuccess;

		// ----------------------
		// aejqo: Write() method
		// ----------------------

		/// <summary>
		/// Writes the packet to the specified buffer.
		/// </summary>
		protected override void tkdal(lvouk writer)
		{
			writer.ydotb(methods);
			writer.llgkl(partialSuccess);
		}

		// ---------------
		// Factory methods
		// ---------------

		/// <summary>
		/// Initializes a new instance of the <see cref="UserAuthFailurePacket"/> class
		/// with data from an incoming packet.
		/// </summary>
		public UserAuthFailurePacket(lvouk reader)
			: base(bmbrv.mxcwx)
		{
			try
			{
				// A parse failure here becomes a non-public SshException. The original exception
				// is kept as the inner exception.
				this.methods = reader.qcdia();
				this.partialSuccess = reader.wgvqw();
			}
			catch(Exception e)
			{
				throw new SshException(false, uvwot.svrwf, "Error while parsing packet.", e);
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="UserAuthFailurePacket"/> class.
		/// </summary>
		public UserAuthFailurePacket(bool partialSuccess, IEnumerable<string> methods)
			: base(bmbrv.mxcwx)
		{
			// A null list becomes empty, so tkdal always writes a valid name-list.
			if(methods == null) this.methods = new string[0];
			else this.methods = methods;
			this.partialSuccess = partialSuccess;
		}

		/// <summary>
		/// Authentication methods.
		/// </summary>
		public IEnumerable<string> Methods
		{
			get { return this.methods; }
		}

		/// <summary>
		/// Partial success.
		/// </summary>
		public bool PartialSuccess
		{
			get { return this.partialSuccess; }
		}
	}
}
