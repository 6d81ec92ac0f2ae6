/*
 * Turns FTP reply text into bytes with the current Encoding and sends them over an FtpChannel,
 * logging each line at debug level in the "Response" area. All three write paths encode into one
 * reusable buffer that only grows, so a call must finish before the next one starts.
 * WriteLineAsync sends one line, WriteResponseAsync lets FtpUtil format a coded response into the
 * buffer, and WriteReplyAsync batches the lines of an FtpReply into as few sends as the buffer
 * allows.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Rebex;

namespace wstin
{
    internal class ResponseWriter
    {
        private const int DefaultBufferSize = 2048;
        private readonly FtpChannel channel;

        /// <summary>
        /// Starts at 2048 bytes and is replaced by a larger array when a line may not fit. It is
        /// never shrunk.
        /// </summary>
        private ArraySegment<byte> buffer;

        private Encoding encoding;
        /// <summary>
        /// Can be changed between calls, and every later call encodes and logs with the new value.
        /// </summary>
        public Encoding Encoding { get => encoding; set => encoding = value; }
        public ResponseWriter(FtpChannel channel, Encoding encoding)
        {
            this.channel = channel;
            buffer = new ArraySegment<byte>(new byte[DefaultBufferSize]);
            Encoding = encoding;
        }

        private void LogResponse(string line)
        {
            FtpExtensions.LogDebugInArea(channel.Logger, "Response", line);
        }

        public async Task WriteLineAsync(string line)
        {
            LogResponse(line);
            await SendLineAsync(line).ConfigureAwait(false);
        }

        private async Task SendLineAsync(string line)
        {
            // Reserves room for the line plus the two CRLF characters, using the encoding's worst
            // case, so WriteLineToBuffer cannot overrun the buffer.
            var maxSize = Encoding.GetMaxByteCount(line.Length + 2);
            EnsureBufferSize(maxSize);

            var length = WriteLineToBuffer(line);

            await channel.SendAsync(buffer.Slice(0, length)).ConfigureAwait(false);
        }

        public async Task WriteResponseAsync(string code, string text)
        {
            var logEnabled = LogUtil.IsEnabled(channel.Logger, LogLevel.Debug);
            var data = FtpUtil.EncodeResponse(
                code, text, Encoding, buffer, logEnabled, out var lines);
            if (logEnabled)
            {
                for (var index = 0; index < lines.Length; index++)
                {
                    // Each encoded line is decoded back only to be logged, and only when debug
                    // logging is enabled.
                    LogResponse(Encoding.GetString(lines[index].Array, lines[index].Offset, lines[index].Count));
                }
            }

            await channel.SendAsync(data).ConfigureAwait(false);
        }

        public async Task WriteReplyAsync(FtpReply lines, bool isListing = false)
        {
            // A listing is logged as a single placeholder line instead of line by line.
            if (isListing) LogResponse("...directory listing...");

            int used = 0, maxSize;
            for (int i = 0; i < lines.Count; i++)
            {
                maxSize = Encoding.GetMaxByteCount(lines[i].Length + 2);
                // Before a line that may not fit is added, the bytes gathered so far are sent.
                // Because used is then 0, EnsureBufferSize below may replace the array without
                // losing pending data. When nothing has been buffered yet, no empty chunk is
                // flushed.
                if (used + maxSize > buffer.Count && used > 0)
                {
                    // flush what has been buffered so far
                    await channel.SendAsync(buffer.Slice(0, used)).ConfigureAwait(false);
                    used = 0;
                }

                EnsureBufferSize(maxSize);

                used += WriteLineToBuffer(lines[i], used);
                if (!isListing) LogResponse(lines[i]);
            }

            if (used > 0)
            {
                await channel.SendAsync(buffer.Slice(0, used)).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Encodes the line at offset and appends CR LF. It returns the encoded length plus 2,
        /// which is the number of bytes used.
        /// </summary>
        private int WriteLineToBuffer(string line, int offset = 0)
        {
            var length = Encoding.GetBytes(line, 0, line.Length, buffer.Array, offset);
            buffer.Array[offset+length] = FtpUtil.CR;
            buffer.Array[offset+length+1] = FtpUtil.LF;
            return length + 2;
        }

        private void EnsureBufferSize(int size)
        {
            if (buffer.Count >= size) return;
            // Grows to at least double the current size: with 2048 bytes, a request for 3000 gives
            // 4096, while a request for 5000 gives 5000.
            size = Math.Max(size, buffer.Count * 2);
            buffer = new ArraySegment<byte>(new byte[size]);
        }
    }
}
