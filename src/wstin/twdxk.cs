using System;

namespace wstin
{
	/// <summary>
	/// Array segment slicing.
	/// </summary>
	internal static class twdxk
	{
		/// <summary>
		/// The segment without its first count items.
		/// </summary>
		public static ArraySegment<T> kstvp<T>(ArraySegment<T> segment, int count)
		{
			return segment.Slice(count);
		}

		/// <summary>
		/// The first count items of the segment.
		/// </summary>
		public static ArraySegment<T> xptwg<T>(ArraySegment<T> segment, int count)
		{
			return segment.Slice(0, count);
		}

		/// <summary>
		/// A read-only view of count items from offset within the segment.
		/// </summary>
		public static mqceo<T> xrgvu<T>(ArraySegment<T> segment, int offset, int count)
		{
			ArraySegment<T> part = segment.Slice(offset, count);
			return new mqceo<T>(part.Array, part.Offset, part.Count);
		}
	}
}
