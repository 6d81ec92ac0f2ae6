namespace wstin
{
	/// <summary>
	/// Represents an SSH_MSG_USERAUTH_SUCCESS packet.
	/// </summary>
	internal class UserAuthSuccessPacket : aejqo
	{
		// ----------------------
		// aejqo: Write() method
		// ----------------------

		protected override void tkdal(lvouk writer)
		{
			// ignored
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="UserAuthSuccessPacket"/> class.
		/// </summary>
		public UserAuthSuccessPacket()
			: base(bmbrv.xmfse)
		{
		}
	}
}
