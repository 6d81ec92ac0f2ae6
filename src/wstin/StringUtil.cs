using System;
using System.Globalization;

namespace wstin
{
	/// <summary>
	/// String helpers; formatting uses the invariant culture.
	/// </summary>
	internal static class StringUtil
	{
		public static string Format(string format, object arg0)
		{
			return string.Format(CultureInfo.InvariantCulture, format, arg0);
		}

		public static string Format(string format, object arg0, object arg1)
		{
			return string.Format(CultureInfo.InvariantCulture, format, arg0, arg1);
		}

		public static string Format(string format, object arg0, object arg1, object arg2)
		{
			return string.Format(CultureInfo.InvariantCulture, format, arg0, arg1, arg2);
		}

		public static string Format(string format, params object[] args)
		{
			return string.Format(CultureInfo.InvariantCulture, format, args);
		}

		/// <summary>
		/// Whether the strings are equal, ignoring case (ordinal).
		/// </summary>
		public static bool EqualsIgnoreCase(string a, string b)
		{
			return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Whether the string holds count ASCII digits from the index on.
		/// </summary>
		public static bool AreDigits(string value, int index, int count)
		{
			if (value == null || index < 0 || count < 0 || index > value.Length - count)
			{
				return false;
			}
			for (int i = index; i < index + count; i++)
			{
				if (value[i] < '0' || value[i] > '9')
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Whether the string is non-empty and all ASCII digits.
		/// </summary>
		public static bool IsDigits(string value)
		{
			return !string.IsNullOrEmpty(value) && AreDigits(value, 0, value.Length);
		}

		/// <summary>
		/// Parses an integer in the invariant culture.
		/// </summary>
		public static bool TryParseInt(string value, out int result)
		{
			return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
		}
	}
}
