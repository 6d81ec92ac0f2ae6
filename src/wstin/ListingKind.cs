namespace wstin
{
	/// <summary>
	/// Listing kind.
	/// </summary>
	internal enum ListingKind
	{
		/// <summary>
		/// LIST.
		/// </summary>
		List = 0,

		/// <summary>
		/// MLSD.
		/// </summary>
		Mlsd = 1,

		/// <summary>
		/// NLST.
		/// </summary>
		Nlst = 2,
	}
}
