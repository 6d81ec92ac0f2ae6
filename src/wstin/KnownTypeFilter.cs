using System;

namespace wstin
{
	internal static class KnownTypeFilter
	{
		/// <summary>
		/// Type under which FTP sessions write to the log.
		/// </summary>
		public static readonly Type SessionType = typeof(KnownTypeFilter.FtpSession);

		[System.Reflection.Obfuscation(Exclude = true)]
		private class FtpSession
		{
		}
	}
}
