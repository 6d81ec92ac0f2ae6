using System;
using System.Collections.Generic;
using System.Text;

namespace wstin
{
	/// <summary>
	/// Path semantics of a virtual file system: separators, case sensitivity and the resolution
	/// of a path against a directory.
	/// </summary>
	internal class PathSemanticsInfo
	{
		private readonly char separator;
		private readonly char alternateSeparator;
		private readonly bool caseSensitive;

		public PathSemanticsInfo(char separator, char alternateSeparator, bool caseSensitive)
		{
			this.separator = separator;
			this.alternateSeparator = alternateSeparator;
			this.caseSensitive = caseSensitive;
		}

		/// <summary>
		/// Gets the directory separator.
		/// </summary>
		public char DirectorySeparator
		{
			get { return this.separator; }
		}

		/// <summary>
		/// Gets the alternate directory separator (equal to DirectorySeparator when there is none).
		/// </summary>
		public char AltDirectorySeparator
		{
			get { return this.alternateSeparator; }
		}

		/// <summary>
		/// Gets whether names differing only in case are different items.
		/// </summary>
		public bool IsCaseSensitive
		{
			get { return this.caseSensitive; }
		}

		/// <summary>
		/// Resolves path against directory and returns an absolute path without "." and ".."
		/// parts, empty parts or a trailing separator. A path starting with a separator is taken
		/// from the root; ".." never goes above the root. For example ("/a/b", "../c") gives
		/// "/a/c" and ("/", "../..") gives "/".
		/// </summary>
		public string Resolve(string directory, string path)
		{
			List<string> parts = new List<string>();
			if (string.IsNullOrEmpty(path) || (path[0] != this.separator && path[0] != this.alternateSeparator))
			{
				this.AddParts(parts, directory);
			}
			this.AddParts(parts, path);

			if (parts.Count == 0)
			{
				return this.separator.ToString();
			}

			StringBuilder builder = new StringBuilder();
			foreach (string part in parts)
			{
				builder.Append(this.separator);
				builder.Append(part);
			}
			return builder.ToString();
		}

		private void AddParts(List<string> parts, string path)
		{
			if (string.IsNullOrEmpty(path))
			{
				return;
			}

			foreach (string part in path.Split(this.separator, this.alternateSeparator))
			{
				if (part.Length == 0 || part == ".")
				{
					continue;
				}
				if (part == "..")
				{
					if (parts.Count > 0)
					{
						parts.RemoveAt(parts.Count - 1);
					}
					continue;
				}
				parts.Add(part);
			}
		}
	}
}
