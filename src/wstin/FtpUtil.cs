using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace wstin
{
	/// <summary>
	/// Defines helper methods.
	/// </summary>
	internal static class FtpUtil
	{
		// carriage return, line feed, space and dash bytes
		public const byte CR = 13;
		public const byte LF = 10;
		public const byte Space = 32;
		public const byte Dash = 45;

		// FTP globbing characters - * and ?
		private static readonly char[] GlobbingChars = new[] { '*', '?' };

		// empty array segment
		public static readonly ArraySegment<byte> EmptySegment = new ArraySegment<byte>(new byte[0]);

		/// <summary>
		/// Parses path containing globbing characters into a directory and item filter.
		/// </summary>
		/// <param name="host">Host providing the directory separators.</param>
		/// <param name="path">Filesystem path to parse.</param>
		/// <param name="directory">Filesystem directory part.</param>
		/// <param name="filter">Directory item name filter.</param>
		/// <returns><c>true</c> if all globbing characters were in the last path part, <c>false</c> otherwise.</returns>
		public static bool ParseGlobPath(PathSemanticsInfo host, string path, out string directory, out Regex filter)
		{
			// store regex transformed from the filter string in 'filter'
			filter = null;

			// if the filter contains any globbing characters
			if (path.IndexOfAny(GlobbingChars) >= 0)
			{
				// to check whether the string contains globbing characters only within the item name,
				// split the string to directory and item name
				string fileName;
				// Only the last path part may hold '*' or '?'; SplitPath cuts at the last
				// separator, so any glob left in the directory part rejects the whole path.
				SplitPath(host, path, out directory, out fileName);

				// no globbing characters are allowed within directories names
				if (directory.IndexOfAny(GlobbingChars) >= 0)
				{
					// On false, 'filter' stays null and 'directory' holds the split directory, so
					// callers must check the result before using either.
					return false;
				}

				// escape all special characters in the string and change '*' to '.*' and '?' to '.'
				string pattern = Regex.Escape(fileName)
					.Replace("\\*", ".*")
					.Replace("\\?", ".");

				// compile a regexp from the filter
				filter = new Regex("^" + pattern + "$", RegexOptions.IgnoreCase);
				// The pattern is anchored at both ends and ignores case, so "*.TXT" becomes
				// "^.*\.TXT$" and matches "a.txt" but not "a.txt.bak".
				return true;
			}
			else
			{
				// does not contain globbing characters, directly copy the parameters
				directory = path;
				// With no globbing characters 'filter' stays null, and callers must treat null as
				// "no filtering".
				return true;
			}
		}

		/// <summary>
		/// Splits the given path to a directory and item name.
		/// </summary>
		/// <param name="host">Host providing the directory separators.</param>
		/// <param name="path">Path to split.</param>
		/// <param name="directory">Directory part of the given path.</param>
		/// <param name="fileName">Item name part of the given path.</param>
		private static void SplitPath(PathSemanticsInfo host, string path, out string directory, out string fileName)
		{
			// find the last directory separator, if any
			int separatorIndex = path.LastIndexOf(host.DirectorySeparator);

			// if ambiguous, also search for an alternate slash
			if (host.DirectorySeparator != host.AltDirectorySeparator)
			{
				// Both separators are searched, so "a\b/c" splits at the later '/' and gives
				// directory "a\b" and name "c".
				int altIndex = path.LastIndexOf(host.AltDirectorySeparator);

				// select the one closer to the end if two were found
				if (altIndex > separatorIndex)
				{
					separatorIndex = altIndex;
				}
			}

			// no slashes in path, or only a leading one
			if (separatorIndex <= 0)
			{
				// A separator at index 0 means the item sits at the root: "/x" gives an empty
				// directory and the name "x", not "/x".
				directory = string.Empty;

				// if the item is at the root directory, return only its name, without the slash
				fileName = (separatorIndex == 0) ? path.Substring(1) : path;
			}
			else
			{
				// cut off both parts
				directory = path.Substring(0, separatorIndex);
				// A trailing separator gives an empty name: "a/b/" splits into "a/b" and "".
				fileName = path.Substring(separatorIndex + 1);
			}
		}

		/// <summary>
		/// Parses a UTC timestamp in yyyyMMddHHmmss format.
		/// </summary>
		/// <param name="value">String containing the timestamp.</param>
		/// <param name="dateTime">Parsed UTC date and time.</param>
		/// <returns><c>true</c> if the value was parsed, <c>false</c> otherwise.</returns>
		public static bool ParseTimestamp(string value, out DateTime dateTime)
		{
			dateTime = DateTime.MinValue;

			// Only the first 14 characters are read, so fractional seconds or a suffix after them
			// are ignored.
			if (value == null || value.Length < 14)
			{
				return false;
			}

			// check the first 14 characters before parsing them
			if (!StringUtil.AreDigits(value, 0, 14))
			{
				// The digit check runs first so that int.Parse below cannot throw on non-digit
				// input.
				return false;
			}

			// Out-of-range parts such as month 13 make the DateTime constructor throw; such a value
			// is reported as not parsed.
			try
			{
				dateTime = new DateTime(int.Parse(value.Substring(0, 4)), //year
					int.Parse(value.Substring(4, 2)), //month
					int.Parse(value.Substring(6, 2)), //day
					int.Parse(value.Substring(8, 2)), //hour
					int.Parse(value.Substring(10, 2)), //minute
					int.Parse(value.Substring(12, 2)), //second
					DateTimeKind.Utc);
			}
			catch (ArgumentOutOfRangeException)
			{
				dateTime = DateTime.MinValue;
				return false;
			}

			return true;
		}

		/// <summary>
		/// Parses data string to IP address and port (for EPRT command).
		/// </summary>
		/// <param name="value">EPRT argument to be parsed.</param>
		/// <param name="address">IP address.</param>
		/// <param name="port">Port number.</param>
		public static bool ParseExtendedAddress(string value, out IPAddress address, out int port)
		{
			address = IPAddress.Any;
			port = 0;

			// format of active data connection endpoint: |af|address|port|
			// where af is protocol ID (1 - IPv4, 2 - IPv6)
			string[] parts = value.Split('|');

			// general check
			if (parts.Length != 5
				|| !StringUtil.IsDigits(parts[1]))
			{
				return false;
			}

			// just try to parse IP address
			if (!IPAddress.TryParse(parts[2], out address))
			{
				return false;
			}

			// protocol ID and IP address must correspond
			switch (address.AddressFamily)
			{
				case AddressFamily.InterNetwork:
					if (parts[1] != "1")
					{
						return false;
					}
					break;
				case AddressFamily.InterNetworkV6:
					if (parts[1] != "2")
					{
						return false;
					}
					break;
				default:
					// protocol ID is neither IPv4 nor IPv6
					return false;
			}

			// port
			if (!int.TryParse(parts[3], out port))
			{
				return false;
			}

			// positive non-zero number
			if (port <= 0 || port > IPEndPoint.MaxPort)
			{
				// 0 and anything above 65535 are outside the TCP port range.
				return false;
			}

			return true;
		}

		/// <summary>
		/// Parses data string in PORT format (h1,h2,h3,h4,p1,p2).
		/// </summary>
		/// <param name="value">PORT argument to be parsed.</param>
		/// <param name="address">IP address.</param>
		/// <param name="port">Port number.</param>
		public static bool ParsePortAddress(string value, out IPAddress address, out int port)
		{
			address = IPAddress.Any;
			port = 0;

			// convert the address to array of strings
			string[] parts = value.Split(',');

			// there must be exactly 6 strings in the array and each must be valid
			if (parts.Length != 6 || parts.Any(p => !StringUtil.IsDigits(p)))
			{
				return false;
			}

			// try to parse port
			for (int i = 4; i < 6; i++)
			{
				int number;
				// Each port byte must be 0-255; a larger value would spill into the high byte when
				// shifted.
				if (!StringUtil.TryParseInt(parts[i], out number) || number > 255)
				{
					return false;
				}
				// The port is p1*256+p2, so "...,7,208" gives 7*256+208 = 2000.
				port <<= 8;
				port |= number;
			}

			// try to parse IP address
			long ip = 0;
			// The loop runs backwards because IPAddress(long) takes the first octet in the lowest
			// byte: "10,0,0,1" builds 0x0100000A.
			for (int i = 3; i >= 0; i--)
			{
				int number;
				if (!StringUtil.TryParseInt(parts[i], out number) || number > 255)
				{
					return false;
				}
				ip <<= 8;
				ip |= (uint)number;
			}
			// create IPAddress object from the value
			address = new IPAddress(ip);

			return true;
		}

		/// <summary>
		/// Encodes the response line into a bytearray
		/// </summary>
		/// <param name="code">Response code.</param>
		/// <param name="text">Detail text of the response.</param>
		/// <param name="encoding">Encoding.</param>
		/// <returns>Response encoded.</returns>
		public static ArraySegment<byte> EncodeResponse(string code, string text, Encoding encoding)
		{
			ArraySegment<byte>[] segments;
			return EncodeResponse(code, text, encoding, EmptySegment, false, out segments);
		}

		/// <summary>
		/// Encodes the response line into a bytearray and optionally fills the segments parameter with response line segments.
		/// </summary>
		/// <param name="code">Response code.</param>
		/// <param name="text">Detail text of the response.</param>
		/// <param name="encoding">Encoding.</param>
		/// <param name="buffer">Buffer to put the data in. A new array is allocated if it is not large enough.</param>
		/// <param name="fillSegments">Boolean value to specify whether segments should be filled with response lines.</param>
		/// <param name="segments">Response lines without their line endings.</param>
		/// <returns>Response encoded.</returns>
		public static ArraySegment<byte> EncodeResponse(string code, string text, Encoding encoding, ArraySegment<byte> buffer, bool fillSegments, out ArraySegment<byte>[] segments)
		{
			segments = null;

			// A bare LF is enough to switch to the multi-line "code-text ... code text" form.
			bool singleLine = text.IndexOf('\n') < 0;
			byte[] data;
			int start, position;

			// simple response line written directly into the buffer
			if (singleLine && buffer.Count > 0
				&& (code.Length + encoding.GetMaxByteCount(text.Length) + 3 <= buffer.Count))
			{
				data = buffer.Array;
				start = position = buffer.Offset;

				// response code
				position += encoding.GetBytes(code, 0, code.Length, data, position);

				data[position++] = Space;

				// response text
				position += encoding.GetBytes(text, 0, text.Length, data, position);

				// response line
				if (fillSegments)
				{
					segments = new ArraySegment<byte>[1];
					// The segment excludes the CRLF appended just after it.
					segments[0] = new ArraySegment<byte>(data, start, position - start);
				}

				data[position++] = CR;
				data[position++] = LF;

				// The result shares the caller's buffer, so that buffer must not be reused until
				// the reply has been sent.
				return new ArraySegment<byte>(data, start, position - start);
			}

			// convert to bytearray
			byte[] codeBytes = encoding.GetBytes(code);
			byte[] textBytes = encoding.GetBytes(text);

			// compute the total length of the response
			int lineCount = 1;
			int length = codeBytes.Length + 1;

			if (singleLine)
			{
				length += textBytes.Length + 2;
			}
			else
			{
				for (int i = 0; i < textBytes.Length; i++)
				{
					if (textBytes[i] == LF)
					{
						// reserve one space for CR
						if (i == 0 || textBytes[i - 1] != CR)
						{
							// A CR is added only before a bare LF, so CRLF text is kept as it is
							// and LF-only text still ends up as CRLF.
							length++;
						}
						// reserve one space for the line indent
						length++;
						// Each LF starts another line, so 'lineCount' ends at one more than the
						// number of LFs.
						lineCount++;
					}
					length++;
				}
				// code of the last line and final CRLF
				length += codeBytes.Length;
				length += 2;
			}

			if (buffer.Count < length)
			{
				// A buffer that is too small is left untouched and a new array is returned, so
				// callers must use the returned segment and not their buffer.
				data = new byte[length];
				start = position = 0;
			}
			else
			{
				data = buffer.Array;
				start = position = buffer.Offset;
			}

			int segmentIndex = 0;
			int segmentStart = position;

			if (fillSegments)
			{
				segments = new ArraySegment<byte>[lineCount];
			}

			// append code
			codeBytes.CopyTo(data, position);
			position += codeBytes.Length;

			if (singleLine)
			{
				data[position++] = Space;
				Array.Copy(textBytes, 0, data, position, textBytes.Length);
				position += textBytes.Length;
			}
			else
			{
				// first line of a multi-line response: 'code-text'
				data[position++] = Dash;

				// append text
				int line = 1;
				for (int i = 0; i < textBytes.Length; i++)
				{
					if (textBytes[i] == LF)
					{
						// This mirrors the length count above: no second CR is written when the
						// text already had CRLF.
						if (data[position - 1] != CR)
						{
							data[position++] = CR;
						}
						data[position++] = LF;

						if (fillSegments)
						{
							// saves segments
							segments[segmentIndex++] = new ArraySegment<byte>(data, segmentStart, position - segmentStart - 2);
							segmentStart = position;
						}

						// the last line starts with the code
						if (++line == lineCount)
						{
							codeBytes.CopyTo(data, position);
							position += codeBytes.Length;
						}

						data[position++] = Space;
					}
					else
					{
						data[position++] = textBytes[i];
					}
				}
			}

			if (fillSegments)
			{
				// save segment
				segments[segmentIndex++] = new ArraySegment<byte>(data, segmentStart, position - segmentStart);
			}

			// A multi-line text ending in LF still gets this final CRLF, after an empty last line
			// made of the code and a space.
			data[position++] = CR;
			data[position++] = LF;

			return new ArraySegment<byte>(data, start, position - start);
		}
	}
}
