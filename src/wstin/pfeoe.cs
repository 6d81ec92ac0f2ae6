namespace wstin
{
	/// <summary>
	/// Transfer mode (MODE).
	/// </summary>
	internal enum pfeoe
	{
		/// <summary>
		/// Stream.
		/// </summary>
		jeevc = 0,

		/// <summary>
		/// Compressed.
		/// </summary>
		bffbo = 1,

		/// <summary>
		/// Block.
		/// </summary>
		qeuqt = 2,
	}
}
