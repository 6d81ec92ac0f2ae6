namespace wstin
{
	/// <summary>
	/// Holds either a channel or an error. Each implicit conversion sets only one of them and
	/// leaves the other at its default.
	/// </summary>
	internal struct UnmanagedFtpException
	{
		private mqacr channel;

		private fyuzi error;

		public mqacr Channel
		{
			get
			{
				return this.channel;
			}
			private set
			{
				this.channel = value;
			}
		}

		public fyuzi Error
		{
			get
			{
				return this.error;
			}
			private set
			{
				this.error = value;
			}
		}

		public static implicit operator UnmanagedFtpException(mqacr channel)
		{
			return new UnmanagedFtpException
			{
				Channel = channel
			};
		}

		public static implicit operator UnmanagedFtpException(fyuzi error)
		{
			return new UnmanagedFtpException
			{
				Error = error
			};
		}
	}
}
