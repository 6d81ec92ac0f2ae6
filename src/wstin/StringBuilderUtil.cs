using System.Globalization;
using System.Text;

namespace wstin
{
	/// <summary>
	/// StringBuilder helpers.
	/// </summary>
	internal static class StringBuilderUtil
	{
		/// <summary>
		/// Appends formatted text in the invariant culture.
		/// </summary>
		public static StringBuilder AppendFormat(StringBuilder builder, string format, params object[] args)
		{
			return builder.AppendFormat(CultureInfo.InvariantCulture, format, args);
		}
	}
}
