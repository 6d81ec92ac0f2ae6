namespace wstin
{
	/// <summary>
	/// Owner of a channel: told of activity, knows whether a timeout has expired.
	/// </summary>
	internal interface ezwhk
	{
		/// <summary>
		/// Records activity on the control or data channel.
		/// </summary>
		void egkwz(lxmwi channel);

		/// <summary>
		/// Whether the data connection timed out.
		/// </summary>
		bool vgwzt { get; }

		/// <summary>
		/// Whether the session timed out while idle.
		/// </summary>
		bool qtzzd { get; }
	}
}
