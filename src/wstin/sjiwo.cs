namespace wstin
{
	/// <summary>
	/// Transfer type (TYPE).
	/// </summary>
	internal enum sjiwo
	{
		/// <summary>
		/// ASCII.
		/// </summary>
		bibsq = 0,

		/// <summary>
		/// EBCDIC.
		/// </summary>
		igzye = 1,

		/// <summary>
		/// Binary (image), the default.
		/// </summary>
		ctgar = 2,

		/// <summary>
		/// Local byte size.
		/// </summary>
		jrsik = 3,
	}
}
