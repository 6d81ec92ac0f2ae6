using System.Threading;

namespace wstin
{
	/// <summary>
	/// A thread-safe flag.
	/// </summary>
	internal sealed class AtomicFlag
	{
		private int value;

		/// <summary>
		/// Whether the flag is set.
		/// </summary>
		public bool IsSet
		{
			get
			{
				return Volatile.Read(ref this.value) != 0;
			}
		}

		/// <summary>
		/// Sets the flag; true only for the call that set it.
		/// </summary>
		public bool TrySet()
		{
			return Interlocked.Exchange(ref this.value, 1) == 0;
		}

		/// <summary>
		/// Clears the flag.
		/// </summary>
		public void Clear()
		{
			Interlocked.Exchange(ref this.value, 0);
		}
	}
}
