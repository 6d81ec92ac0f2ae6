namespace wstin
{
	/// <summary>
	/// Result of opening a data connection: either the channel (Channel) or the error reply
	/// (Error). Each implicit conversion sets only one of them and leaves the other at its
	/// default.
	/// </summary>
	internal struct DataConnectionResult
	{
		private FtpChannel channel;

		private FtpReply error;

		public FtpChannel Channel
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

		public FtpReply Error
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

		public static implicit operator DataConnectionResult(FtpChannel channel)
		{
			return new DataConnectionResult
			{
				Channel = channel
			};
		}

		public static implicit operator DataConnectionResult(FtpReply error)
		{
			return new DataConnectionResult
			{
				Error = error
			};
		}
	}
}
