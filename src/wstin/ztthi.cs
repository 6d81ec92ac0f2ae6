using System;

namespace wstin
{
	/// <summary>
	/// Event data with one value.
	/// </summary>
	internal class ztthi<T> : EventArgs
	{
		private readonly T value;

		public ztthi(T value)
		{
			this.value = value;
		}

		/// <summary>
		/// The value.
		/// </summary>
		public T lndek
		{
			get
			{
				return this.value;
			}
		}
	}
}
