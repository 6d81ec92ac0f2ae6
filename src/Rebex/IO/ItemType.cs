namespace Rebex.IO
{
	/// <summary>
	/// Kind of a file-system item.
	/// </summary>
	public enum ItemType
	{
		/// <summary>
		/// A file (the default value: callers test "Type != 0" for "not a file").
		/// </summary>
		File = 0,

		/// <summary>
		/// A directory.
		/// </summary>
		Directory = 1,
	}
}
