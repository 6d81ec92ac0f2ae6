using System.Threading.Tasks;

#pragma warning disable 1591

namespace wstin
{
	/// <summary>
	/// Per-session data-connection settings together with the state of the current transfer.
	/// </summary>
	internal class dtrmg
	{
		public sjiwo kiffl;

		public pfeoe ConnectionInfo;

		public long oxxju;

		public bool qhotw;

		public NamedMlsxFacts whlya;

		public FtpChannel xbgcj;

		public Task<tqifm> eqvqm;

		private Task<bqvha> transferTask;

		private pgcpo transferKind;

		private string item;

		/// <summary>
		/// ResetTransfer sets this back to zero, but the other settings are kept.
		/// </summary>
		public int TransferCounter;

		public Task<bqvha> ustic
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

		public dtrmg()
		{
			this.kiffl = sjiwo.ctgar;
			this.ConnectionInfo = pfeoe.jeevc;
			this.whlya = iuyzx.nwqcx;
		}

		public void StartTransfer(pgcpo kind, Task<bqvha> task, string item)
		{
			this.TransferKind = kind;
			this.ustic = task;
			this.Item = item;
		}

		/// <summary>
		/// Clears only the transfer fields, so the type, format, protection and restart offset
		/// survive between transfers.
		/// </summary>
		public void ResetTransfer()
		{
			this.TransferKind = pgcpo.lyhkg;
			this.ustic = null;
			this.Item = null;
			this.TransferCounter = 0;
		}
	}
}
