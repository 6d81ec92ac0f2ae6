namespace wstin
{
	/// <summary>
	/// The kind of transfer running on the data connection.
	/// </summary>
	internal enum TransferKind
	{
		/// <summary>
		/// No transfer.
		/// </summary>
		None = 0,

		List = 1,

		Upload = 2,

		Download = 3,
	}
}
