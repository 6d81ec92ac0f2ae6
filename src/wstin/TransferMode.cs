namespace wstin
{
	/// <summary>
	/// Transfer mode (MODE).
	/// </summary>
	internal enum TransferMode
	{
		/// <summary>
		/// Stream.
		/// </summary>
		Stream = 0,

		/// <summary>
		/// Compressed.
		/// </summary>
		Compressed = 1,

		/// <summary>
		/// Block.
		/// </summary>
		Block = 2,
	}
}
