namespace wstin
{
	/// <summary>
	/// Represents an SSH_MSG_USERAUTH_SUCCESS packet.
	/// </summary>
	internal class xalpj : aejqo
	{
		// ----------------------
		// aejqo: Write() method
		// ----------------------

		protected override void tkdal(lvouk writer)
		{
			// ignored
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="xalpj"/> class.
		/// </summary>
		public xalpj()
			: base(bmbrv.xmfse)
		{
		}
	}
}
