namespace wstin
{
	/// <summary>
	/// Reason of an FTP session failure.
	/// </summary>
	internal enum garuq
	{
		/// <summary>
		/// Internal server error.
		/// </summary>
		lduos = 0,

		/// <summary>
		/// A reply could not be sent.
		/// </summary>
		ytwub = 1,
	}
}
