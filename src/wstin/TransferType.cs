namespace wstin
{
	/// <summary>
	/// Transfer type (TYPE).
	/// </summary>
	internal enum TransferType
	{
		/// <summary>
		/// ASCII.
		/// </summary>
		Ascii = 0,

		/// <summary>
		/// EBCDIC.
		/// </summary>
		Ebcdic = 1,

		/// <summary>
		/// Binary (image), the default.
		/// </summary>
		Binary = 2,

		/// <summary>
		/// Local byte size.
		/// </summary>
		LocalByte = 3,
	}
}
