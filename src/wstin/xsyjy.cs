using System;

namespace wstin
{
	/// <summary>
	/// Monotonic clock.
	/// </summary>
	internal static class xsyjy
	{
		/// <summary>
		/// Milliseconds since the system started; never goes back.
		/// </summary>
		public static long vphkw
		{
			get
			{
				return Environment.TickCount64;
			}
		}
	}
}
