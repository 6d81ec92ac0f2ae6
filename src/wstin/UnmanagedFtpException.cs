namespace wstin
{
	/// <summary>
	/// Result of opening a data connection: either the channel (hafgv) or the error reply
	/// (Error). Each implicit conversion sets only one of them and leaves the other at its
	/// default.
	/// </summary>
	internal struct tqifm
	{
		private FtpChannel channel;

		private fyuzi error;

		public FtpChannel hafgv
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

		public static implicit operator tqifm(FtpChannel channel)
		{
			return new tqifm
			{
				hafgv = channel
			};
		}

		public static implicit operator tqifm(fyuzi error)
		{
			return new tqifm
			{
				Error = error
			};
		}
	}
}
