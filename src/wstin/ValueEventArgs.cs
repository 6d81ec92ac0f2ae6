using System;

namespace wstin
{
	/// <summary>
	/// Event data with one value.
	/// </summary>
	internal class ValueEventArgs<T> : EventArgs
	{
		private readonly T value;

		public ValueEventArgs(T value)
		{
			this.value = value;
		}

		/// <summary>
		/// The value.
		/// </summary>
		public T Value
		{
			get
			{
				return this.value;
			}
		}
	}
}
