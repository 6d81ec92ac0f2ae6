namespace wstin
{
	/// <summary>
	/// The kind of transfer running on the data connection.
	/// </summary>
	internal enum pgcpo
	{
		/// <summary>
		/// No transfer.
		/// </summary>
		lyhkg = 0,

		List = 1,

		Upload = 2,

		Download = 3,
	}
}
