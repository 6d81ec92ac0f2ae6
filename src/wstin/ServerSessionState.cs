namespace wstin
{
	/// <summary>
	/// Session state as the server sees it.
	/// </summary>
	internal enum ServerSessionState
	{
		/// <summary>
		/// Starting.
		/// </summary>
		Starting = 0,

		/// <summary>
		/// Running.
		/// </summary>
		Running = 1,

		/// <summary>
		/// Closing.
		/// </summary>
		Closing = 2,

		/// <summary>
		/// Closed.
		/// </summary>
		Closed = 3,

		/// <summary>
		/// Negotiating TLS.
		/// </summary>
		NegotiatingTls = 4,

		/// <summary>
		/// Authenticating.
		/// </summary>
		Authenticating = 5,
	}
}
