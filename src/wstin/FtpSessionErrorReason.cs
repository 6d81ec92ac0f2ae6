namespace wstin
{
	/// <summary>
	/// Reason of an FTP session failure.
	/// </summary>
	internal enum FtpSessionErrorReason
	{
		/// <summary>
		/// Internal server error.
		/// </summary>
		InternalError = 0,

		/// <summary>
		/// A reply could not be sent.
		/// </summary>
		ResponseNotSent = 1,
	}
}
