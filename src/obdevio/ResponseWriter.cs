using System;
using System.Text;
using System.Threading.Tasks;

namespace obdevio
{
	/// <summary>
	/// Represents a class that provides the ability to write FTP responses to a data channel.
	/// </summary>
	class ResponseWriter 
	{
		private const int DefaultBufferSize = 2048;

		/// <summary>
		/// The underlying binary channel.
		/// </summary>
		readonly drofv channel;

		ArraySegment<byte> buffer;
		Encoding encoding;

		/// <summary>
		/// Gets or sets the encoding used to encode characters.
		/// </summary>
		public Encoding Encoding
		{
			get { return encoding; }
			set { encoding = value; }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ResponseWriter"/> class on the specified channel using the specified encoding and buffer.
		/// </summary>
		/// <param name="channel">The underlying binary channel.</param>
		/// <param name="encoding">The encoding to use when encoding characters.</param>
		/// <param name="buffer">The buffer.</param>
		public ResponseWriter(drofv channel, Encoding encoding, ArraySegment<byte> buffer)
		{
			this.channel = channel;
			Encoding = encoding;
			this.buffer = buffer;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ResponseWriter"/> class on the specified channel using the specified encoding.
		/// </summary>
		/// <param name="channel">The underlying binary channel.</param>
		/// <param name="encoding">The encoding to use when encoding characters.</param>
		public ResponseWriter(drofv channel, Encoding encoding) : this(channel, encoding, new ArraySegment<byte>(new byte[DefaultBufferSize]))
		{
		}

		void LogResponse(string message )
		{
			FtpExtensions.LogDebugInArea(channel.vzunw, "Response", message);
		}

		/// <summary>
		/// Writes an FTP response into the underlying channel.
		/// </summary>
		/// <param name="line">The value to write.</param>
		public async Task WriteLineAsync(string line)
		{
			// The response is logged before it is sent, so it appears in the log even if the write
			// fails.
			LogResponse(line);
			await SendLineAsync(line).ConfigureAwait(false);
		}

		async Task SendLineAsync(string line )
		{
			// The worst-case byte count for the text plus CRLF is reserved, so encoding never
			// overruns the buffer; for UTF-8, 12 characters give (12 + 1) * 3 = 39 bytes.
			int size = Encoding.GetMaxByteCount(line.Length + 2);
			EnsureBufferSize(size);
			int length = WriteLineToBuffer(line, 0);
			await channel.umekt(FtpExtensions.Take(buffer, length)).ConfigureAwait(false);
		}

		/// <summary>
		/// Writes a multi-line text into the underlying channel.
		/// </summary>
		/// <param name="code">The reply code.</param>
		/// <param name="text">The reply text; each line of it becomes a reply line.</param>
		/// <param name="isListing">True to log a placeholder instead of the content.</param>
		public async Task WriteResponseAsync(string code,string text,bool isListing = false)
		{
			if (isListing)
				LogResponse("...directory listing...");

			ArraySegment<byte>[] segments = FtpUtil.EncodeResponseLines(code, text, Encoding);
			foreach (ArraySegment<byte> segment in segments)
			{
				// The Debug-level check avoids decoding every segment when it would not be logged;
				// Count - 2 drops the trailing CRLF from the logged text.
				if (!isListing && pixba.jgahj(channel.vzunw, Rebex.LogLevel.Debug))
					LogResponse(Encoding.GetString(segment.Array, segment.Offset, segment.Count - 2));

				await channel.umekt(segment).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Writes a directory listing into the underlying channel.
		/// </summary>
		/// <param name="lines">The lines to write.</param>
		/// <param name="isListing">True to log a placeholder instead of the content.</param>
		public async Task WriteReplyAsync(FtpListCollection lines,bool isListing=false)
		{
			if (isListing)
				LogResponse("...directory listing...");

			int length = 0;
			for (int i = 0; i < lines.Count; i++)
			{
				int size = Encoding.GetMaxByteCount(lines[i].Length + 2);
				// A line that would not fit is never split: the pending lines are sent first and
				// the line starts a fresh buffer.
				if (length + size > buffer.Count)
				{
					if (length > 0)
					{
						await channel.umekt(FtpExtensions.Take(buffer, length)).ConfigureAwait(false);
						length = 0;
					}

					// Growing replaces the array, which is only done after the pending bytes are
					// sent and length is 0, so nothing queued is lost.
					EnsureBufferSize(size);
				}

				// The offset advances by the encoded bytes including CRLF, keeping lines back to
				// back in one write.
				length += WriteLineToBuffer(lines[i], length);
				if (!isListing)
					LogResponse(lines[i]);
			}

			// Lines left over after the loop are sent here; an empty list sends nothing.
			if (length > 0)
				await channel.umekt(FtpExtensions.Take(buffer, length)).ConfigureAwait(false);
		}

		int WriteLineToBuffer(string value, int offset=0 )
		{
			int b = Encoding.GetBytes(value, 0, value.Length, buffer.Array, offset);
			// CR and LF are written as raw bytes 13 and 10 whatever the encoding, and the return
			// value counts them.
			buffer.Array[offset+b  ] = FtpUtil.CR;
			buffer.Array[offset+b+1] = FtpUtil.LF;

			return b + 2;
		}

		private void EnsureBufferSize(int size)
		{
			if ( buffer.Count >= size )
				return;

			// The buffer at least doubles to limit reallocations; with 2048 bytes and a 3000-byte
			// line it becomes 4096.
			size = Math.Max(size, buffer.Count * 2);
			buffer = new ArraySegment<byte> (new byte[size]);
		}
	}
}
