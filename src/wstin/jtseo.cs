using System.Threading;

namespace wstin
{
	/// <summary>
	/// A thread-safe flag.
	/// </summary>
	internal sealed class jtseo
	{
		private int value;

		/// <summary>
		/// Whether the flag is set.
		/// </summary>
		public bool hasmq
		{
			get
			{
				return Volatile.Read(ref this.value) != 0;
			}
		}

		/// <summary>
		/// Sets the flag; true only for the call that set it.
		/// </summary>
		public bool xhhsm()
		{
			return Interlocked.Exchange(ref this.value, 1) == 0;
		}

		/// <summary>
		/// Clears the flag.
		/// </summary>
		public void hfrst()
		{
			Interlocked.Exchange(ref this.value, 0);
		}
	}
}
