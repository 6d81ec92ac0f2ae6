namespace wstin
{
	/// <summary>
	/// Session state as the server sees it.
	/// </summary>
	internal enum xyfar
	{
		/// <summary>
		/// Starting.
		/// </summary>
		zkviv = 0,

		/// <summary>
		/// Running.
		/// </summary>
		iybsh = 1,

		/// <summary>
		/// Closing.
		/// </summary>
		yyzpx = 2,

		/// <summary>
		/// Closed.
		/// </summary>
		knknu = 3,

		/// <summary>
		/// Negotiating TLS.
		/// </summary>
		prsbx = 4,

		/// <summary>
		/// Authenticating.
		/// </summary>
		pqxyc = 5,
	}
}
