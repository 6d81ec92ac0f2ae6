using System;

namespace wstin
{
	/// <summary>
	/// Access requested from IpocFileSystem.OpenFileStream.
	/// </summary>
	[Flags]
	internal enum ItemPermission
	{
		/// <summary>
		/// Read access.
		/// </summary>
		Read = 1,

		/// <summary>
		/// Write access.
		/// </summary>
		Write = 2,
	}
}
