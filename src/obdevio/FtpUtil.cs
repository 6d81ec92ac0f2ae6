/*
 * Helpers for FTP text handling. They turn wildcard masks into regular expressions and parse
 * timestamps. They also parse the address arguments of PORT style (six comma-separated numbers)
 * and extended style (pipe-delimited fields). BuildResponse writes a reply code and message into
 * one CR LF terminated byte array, marking multi-line replies in the FTP way. It also returns
 * per-line segments that share that array.
 */
using Rebex;
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace obdevio {
internal static class FtpUtil {
	public const byte CR = 13;

	public const byte LF = 10;

	public const byte Space = 32;

	public const byte Dash = 45;

	private static readonly char[] wildcardChars = new char[] { '*', '?' };

	/// <summary>
	/// Returns false without a regex when the mask has no * or ?; "*.txt" becomes "^.*\.txt$",
	/// matched without regard to case.
	/// </summary>
	public static bool TryCreateWildcardRegex(string mask, out Regex regex) {
		if (mask.IndexOfAny(wildcardChars) >= 0) {
			string pattern = Regex.Escape(mask).Replace("\\*", ".*").Replace("\\?", ".");
			regex = new Regex("^" + pattern + "$", RegexOptions.IgnoreCase);
			return true;
		}
		regex = null;
		return false;
	}

	/// <summary>
	/// Expects at least 14 digits as yyyyMMddHHmmss and ignores anything after them; a shorter or
	/// non-numeric value throws.
	/// </summary>
	public static DateTime ParseTimestamp(string value) {
		return new DateTime(int.Parse(value.Substring(0, 4)), int.Parse(value.Substring(4, 2)), int.Parse(value.Substring(6, 2)), int.Parse(value.Substring(8, 2)), int.Parse(value.Substring(10, 2)), int.Parse(value.Substring(12, 2)), DateTimeKind.Utc);
	}

	public static bool ParseExtendedAddress(string argument, out IPAddress address, out int port) {
		address = IPAddress.Any;
		port = 0;
		string[] parts = argument.Split('|');
		if (parts.Length != 5 || !zwsqb.mjkpz(parts[1])) {
			return false;
		}
		if (!IPAddress.TryParse(parts[2], out address)) {
			return false;
		}
		switch (address.AddressFamily) {
		case System.Net.Sockets.AddressFamily.InterNetwork:
			if (parts[1] != "1") {
				return false;
			}
			break;
		case System.Net.Sockets.AddressFamily.InterNetworkV6:
			if (parts[1] != "2") {
				return false;
			}
			break;
		default:
			return false;
		}
		if (!int.TryParse(parts[3], out port)) {
			return false;
		}
		if (port <= 0 || port > IPEndPoint.MaxPort) {
			return false;
		}
		return true;
	}

	public static bool ParsePortAddress(string argument, out IPAddress address, out int port) {
		address = IPAddress.Any;
		port = 0;
		string[] parts = argument.Split(',');
		if (parts.Length != 6 || parts.Any(part => !zwsqb.mjkpz(part))) {
			return false;
		}
		// "10,0,0,1,8,1" gives port 8 * 256 + 1 = 2049; a port of 0 passes here.
		for (int i = 4; i < 6; i++) {
			if (!zwsqb.rjryt(parts[i], out int result) || result > 255) {
				return false;
			}
			port <<= 8;
			port |= result;
		}
		long addressValue = 0L;
		// Octets are shifted in from the last to the first, so the first octet ends in the lowest
		// byte, which IPAddress(long) takes as the first address byte, giving 10.0.0.1.
		for (int index = 3; index >= 0; index--) {
			if (!zwsqb.rjryt(parts[index], out int octet) || octet > 255) {
				return false;
			}
			addressValue <<= 8;
			addressValue |= (uint)octet;
		}
		address = new IPAddress(addressValue);
		return true;
	}

	public static ArraySegment<byte> EncodeResponse(string code, string message, Encoding encoding) {
		ArraySegment<byte>[] lines;
		return BuildResponse(code, message, encoding, out lines);
	}

	public static ArraySegment<byte>[] EncodeResponseLines(string code, string message, Encoding encoding) {
		ArraySegment<byte>[] lines;
		BuildResponse(code, message, encoding, out lines);
		return lines;
	}

	/// <summary>
	/// The first pass sizes the array. Each LF may add a CR and always adds a space after it, the
	/// code repeats on the last line, and CR LF ends the reply. For code "211" and message "a\nb"
	/// that is 14 bytes, "211-a\r\n211 b\r\n". Middle lines start with only a space.
	/// </summary>
	private static ArraySegment<byte> BuildResponse(string code, string message, Encoding encoding, out ArraySegment<byte>[] lines) {
		byte[] bytes = encoding.GetBytes(message);
		byte[] prefix = encoding.GetBytes(code);
		int lineCount = 1;
		int totalLength = prefix.Length + 1;
		for (int i = 0; i < bytes.Length; i++) {
			if (bytes[i] == LF) {
				if (i == 0 || bytes[i - 1] != CR) {
					totalLength++;
				}
				totalLength++;
				lineCount++;
			}
			totalLength++;
		}
		if (lineCount > 1) {
			totalLength += prefix.Length;
		}
		totalLength += 2;
		lines = new ArraySegment<byte>[lineCount];
		int lineIndex = 0;
		int lineStart = 0;
		byte[] buffer = new byte[totalLength];
		prefix.CopyTo(buffer, 0);
		buffer[prefix.Length] = lineCount == 1 ? Space : Dash;
		int position = prefix.Length + 1;
		int j = 0;
		int currentLine = 1;
		for (; j < bytes.Length; j++) {
			if (bytes[j] == LF) {
				// For an LF at the start of the message, the byte before it is the space or dash
				// separator, so a CR is added, as the sizing pass counted.
				if (buffer[position - 1] != CR) {
					buffer[position++] = CR;
				}
				buffer[position++] = LF;
				lines[lineIndex++] = new ArraySegment<byte>(buffer, lineStart, position - lineStart);
				lineStart = position;
				if (++currentLine == lineCount) {
					prefix.CopyTo(buffer, position);
					position += prefix.Length;
				}
				buffer[position++] = Space;
			} else {
				buffer[position++] = bytes[j];
			}
		}
		buffer[position++] = CR;
		buffer[position++] = LF;
		lines[lineIndex++] = new ArraySegment<byte>(buffer, lineStart, position - lineStart);
		return new ArraySegment<byte>(buffer);
	}
}
}
