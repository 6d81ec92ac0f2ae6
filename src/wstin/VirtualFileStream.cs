using System;
using System.IO;

namespace wstin
{
	/// <summary>
	/// Stream of a file opened by IpocFileSystem.OpenFileStream; reads, writes and seeks go to the
	/// underlying stream, which it owns.
	/// </summary>
	internal class VirtualFileStream : Stream
	{
		private readonly Stream inner;

		public VirtualFileStream(Stream inner)
		{
			if (inner == null)
				throw new ArgumentNullException(nameof(inner));

			this.inner = inner;
		}

		public override bool CanRead
		{
			get { return this.inner.CanRead; }
		}

		public override bool CanSeek
		{
			get { return this.inner.CanSeek; }
		}

		public override bool CanWrite
		{
			get { return this.inner.CanWrite; }
		}

		public override long Length
		{
			get { return this.inner.Length; }
		}

		public override long Position
		{
			get { return this.inner.Position; }
			set { this.inner.Position = value; }
		}

		public override void Flush()
		{
			this.inner.Flush();
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			return this.inner.Read(buffer, offset, count);
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			return this.inner.Seek(offset, origin);
		}

		public override void SetLength(long value)
		{
			this.inner.SetLength(value);
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			this.inner.Write(buffer, offset, count);
		}

		/// <summary>
		/// Closes the file; completed tells whether the transfer finished. What was written so
		/// far stays either way, so an interrupted upload can be resumed.
		/// </summary>
		public void Close(bool completed)
		{
			this.Dispose();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				this.inner.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
