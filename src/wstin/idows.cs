namespace wstin
{
	/// <summary>
	/// Listing kind.
	/// </summary>
	internal enum idows
	{
		/// <summary>
		/// LIST.
		/// </summary>
		pnlaf = 0,

		/// <summary>
		/// MLSD.
		/// </summary>
		vqjid = 1,

		/// <summary>
		/// NLST.
		/// </summary>
		qgguk = 2,
	}
}
