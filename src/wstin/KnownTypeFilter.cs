using System;

namespace wstin
{
	internal static class krzml
	{
		/// <summary>
		/// Type under which FTP sessions write to the log.
		/// </summary>
		public static readonly Type kdedu = typeof(krzml.FtpSession);

		[System.Reflection.Obfuscation(Exclude = true)]
		private class FtpSession
		{
		}
	}
}
