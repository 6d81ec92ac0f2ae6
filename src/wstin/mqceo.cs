namespace wstin
{
	/// <summary>
	/// A read-only view of part of an array.
	/// </summary>
	internal struct mqceo<T>
	{
		private readonly T[] array;

		private readonly int offset;

		private readonly int count;

		public mqceo(T[] array, int offset, int count)
		{
			this.array = array;
			this.offset = offset;
			this.count = count;
		}

		public T[] Array
		{
			get
			{
				return this.array;
			}
		}

		public int Offset
		{
			get
			{
				return this.offset;
			}
		}

		public int Count
		{
			get
			{
				return this.count;
			}
		}
	}
}
