using System.Text;

namespace Rebex
{
	/// <summary>
	/// Encoding helpers.
	/// </summary>
	internal static class EncodingTools
	{
		private static readonly Encoding utf8 = new UTF8Encoding(false);

		/// <summary>
		/// UTF-8 without a byte order mark.
		/// </summary>
		public static Encoding UTF8
		{
			get
			{
				return utf8;
			}
		}

		/// <summary>
		/// Whether the encoding is UTF-8.
		/// </summary>
		public static bool IsUtf8(Encoding encoding)
		{
			return encoding != null && encoding.CodePage == 65001;
		}

		/// <summary>
		/// Whether a multi-byte encoding can be used: commands are split at CR LF bytes, so CR
		/// and LF must encode as the single bytes 13 and 10 (UTF-8 yes, UTF-16 no).
		/// </summary>
		public static bool IsMultiByteSupported(Encoding encoding)
		{
			byte[] lineEnd = encoding.GetBytes("\r\n");
			return lineEnd.Length == 2 && lineEnd[0] == 13 && lineEnd[1] == 10;
		}
	}
}
