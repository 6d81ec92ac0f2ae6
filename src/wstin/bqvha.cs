namespace wstin
{
	/// <summary>
	/// Outcome of a transfer or of a connection shutdown.
	/// </summary>
	internal enum bqvha
	{
		/// <summary>
		/// Succeeded.
		/// </summary>
		ayfgz = 0,

		/// <summary>
		/// Failed or timed out.
		/// </summary>
		dwogk = 1,

		/// <summary>
		/// Unexpected data arrived while waiting for the shutdown.
		/// </summary>
		xrexx = 2,
	}
}
