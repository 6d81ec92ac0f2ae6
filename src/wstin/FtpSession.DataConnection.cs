using System.Threading.Tasks;

#pragma warning disable 1591

namespace wstin
{
	/// <summary>
	/// Per-session data-connection settings together with the state of the current transfer.
	/// </summary>
	internal class DataConnectionState
	{
		public sjiwo TransferType;

		public pfeoe ConnectionInfo;

		public long RestartOffset;

		public bool IsProtected;

		public bpiuq Format;

		public mqacr DataChannel;

		public Task<UnmanagedFtpException> PendingConnection;

		private Task<bqvha> transferTask;

		private pgcpo transferKind;

		private string item;

		/// <summary>
		/// ResetTransfer sets this back to zero, but the other settings are kept.
		/// </summary>
		public int TransferCounter;

		public Task<bqvha> TransferTask
		{
			get
			{
				return this.transferTask;
			}
			private set
			{
				this.transferTask = value;
			}
		}

		public pgcpo TransferKind
		{
			get
			{
				return this.transferKind;
			}
			private set
			{
				this.transferKind = value;
			}
		}

		public string Item
		{
			get
			{
				return this.item;
			}
			private set
			{
				this.item = value;
			}
		}

		public DataConnectionState()
		{
			this.TransferType = sjiwo.ctgar;
			this.Format = iuyzx.nwqcx;
		}

		public void StartTransfer(pgcpo kind, Task<bqvha> task, string item)
		{
			this.TransferKind = kind;
			this.TransferTask = task;
			this.Item = item;
		}

		/// <summary>
		/// Clears only the transfer fields, so the type, format, protection and restart offset
		/// survive between transfers.
		/// </summary>
		public void ResetTransfer()
		{
			this.TransferKind = pgcpo.lyhkg;
			this.TransferTask = null;
			this.Item = null;
			this.TransferCounter = 0;
		}
	}
}
