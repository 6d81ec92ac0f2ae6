namespace wstin
{
	/// <summary>
	/// Outcome of a transfer or of a connection shutdown.
	/// </summary>
	internal enum TransferResult
	{
		/// <summary>
		/// Succeeded.
		/// </summary>
		Success = 0,

		/// <summary>
		/// Failed or timed out.
		/// </summary>
		Failed = 1,

		/// <summary>
		/// Unexpected data arrived while waiting for the shutdown.
		/// </summary>
		UnexpectedData = 2,
	}
}
