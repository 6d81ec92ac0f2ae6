using System;

namespace wstin
{
	/// <summary>
	/// Access requested from hcvwl.OpenFileStream.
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
