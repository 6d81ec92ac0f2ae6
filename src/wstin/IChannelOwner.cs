namespace wstin
{
	/// <summary>
	/// Owner of a channel: told of activity, knows whether a timeout has expired.
	/// </summary>
	internal interface IChannelOwner
	{
		/// <summary>
		/// Records activity on the control or data channel.
		/// </summary>
		void OnActivity(ChannelKind channel);

		/// <summary>
		/// Whether the data connection timed out.
		/// </summary>
		bool IsDataTimedOut { get; }

		/// <summary>
		/// Whether the session timed out while idle.
		/// </summary>
		bool IsIdleTimedOut { get; }
	}
}
