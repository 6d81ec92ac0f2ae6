using System;

namespace wstin
{
	internal static class KnownTypeFilter
	{
		public static readonly Type SessionType = typeof(KnownTypeFilter.FtpSession);

		[System.Reflection.Obfuscation(Exclude = true)]
		private class FtpSession
		{
		}
	}
}
