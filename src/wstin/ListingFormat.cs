using System;
using System.Globalization;
using System.IO;
using System.Text;
using Rebex.IO;

namespace wstin
{
	/// <summary>
	/// Path and listing text helpers: client path normalisation, escaping of names in replies and
	/// the Unix "ls -l" line of LIST.
	/// </summary>
	internal static class ListingFormat
	{
		/// <summary>
		/// Items modified longer ago than this (or later than now) show the year instead of the
		/// time, as "ls -l" does.
		/// </summary>
		private static readonly TimeSpan RecentSpan = TimeSpan.FromDays(180);

		/// <summary>
		/// Normalises a path sent by the client before it is resolved: with Windows paths
		/// accepted, each backslash becomes the file system's separator, so "a\b" gives "a/b".
		/// A null or empty path is returned as it is.
		/// </summary>
		public static string NormalizePath(string path, PathSemanticsInfo semantics, bool acceptWindowsPaths)
		{
			if (string.IsNullOrEmpty(path))
			{
				return path;
			}

			if (acceptWindowsPaths && semantics.DirectorySeparator != '\\')
			{
				path = path.Replace('\\', semantics.DirectorySeparator);
			}
			return path;
		}

		/// <summary>
		/// Returns true when the name can be written into a reply as it is, that is when it holds
		/// no CR that would have to be escaped.
		/// </summary>
		public static bool IsPlain(string name)
		{
			return name.IndexOf('\r') < 0;
		}

		/// <summary>
		/// Appends the value escaped for a reply line: a CR becomes CR NUL. With quotes, each double
		/// quote is doubled and the whole value is enclosed in double quotes, so a"b gives "a""b".
		/// </summary>
		public static void AppendEscaped(StringBuilder builder, string value, bool quotes)
		{
			if (quotes)
			{
				builder.Append('"');
			}

			for (int i = 0; i < value.Length; i++)
			{
				char c = value[i];
				builder.Append(c);
				if (c == '\r')
				{
					builder.Append('\0');
				}
				else if (c == '"' && quotes)
				{
					builder.Append('"');
				}
			}

			if (quotes)
			{
				builder.Append('"');
			}
		}

		/// <summary>
		/// Appends the "ls -l" line of the item, such as
		/// "-rw-r--r--   1 ftp      ftp          1234 Jan  5 12:34 name". The time is local unless
		/// utc is set; an item changed within the last 180 days shows the time, an older one the
		/// year. Read-only items have no write permission.
		/// </summary>
		/// <param name="builder">Builder the line is appended to.</param>
		/// <param name="item">Item to describe.</param>
		/// <param name="now">Current time, local unless utc is set.</param>
		/// <param name="utc">Whether times are shown in UTC.</param>
		/// <param name="context">Session context of the listing.</param>
		/// <param name="links">Link count shown after the permissions.</param>
		public static void AppendLsLine(StringBuilder builder, ItemInfo item, DateTime now, bool utc, IUserContext context, int links)
		{
			bool directory = item.Type == ItemType.Directory;
			bool readOnly = (item.Attributes & FileAttributes.ReadOnly) != 0;

			builder.Append(directory ? 'd' : '-');
			builder.Append(readOnly ? "r-" : "rw");
			builder.Append(directory ? "xr-xr-x" : "-r--r--");

			DateTime time = item.Modified;
			if (utc)
			{
				time = time.ToUniversalTime();
				now = now.ToUniversalTime();
			}
			else if (time.Kind == DateTimeKind.Utc)
			{
				time = time.ToLocalTime();
			}

			TimeSpan age = now - time;
			string timeText = (age < TimeSpan.Zero || age > RecentSpan)
				? time.ToString("MMM d  yyyy", CultureInfo.InvariantCulture)
				: time.ToString("MMM d HH:mm", CultureInfo.InvariantCulture);
			// The day is padded to two characters, so "Jan 5" becomes "Jan  5".
			if (timeText.IndexOf(' ', 4) == 5)
			{
				timeText = timeText.Insert(4, " ");
			}

			builder.AppendFormat(CultureInfo.InvariantCulture, " {0,3} {1,-8} {2,-8} {3,12} {4} ", links, "ftp", "ftp", directory ? 0L : item.Length, timeText);

			if (IsPlain(item.Name))
			{
				builder.Append(item.Name);
			}
			else
			{
				AppendEscaped(builder, item.Name, false);
			}
		}
	}
}
